namespace BrileDor.Geometry.SurfaceCurve
{
    using MeshLib;
    using Geometry;
    using MathLib;
    using System.Collections.Generic;

    /// <summary>
    /// Interface object to support the interaction between the AE objects and the Core object.
    /// </summary>
    public interface ISurfaceCurveFactory
    {
        /// <summary>
        /// Creates a new curve mesh object that connects the specified AE objects. The
        /// mesh is tesselated only when it is requested. This allows the resolution of the
        /// tesselated mesh to be dynamically changed.
        /// </summary>
        /// <param name="source">Location to start the curve. This should be a surface
        /// location, but there is currently <b>no</b> checking or projection done to check
        /// whether this is true.</param>
        /// <param name="destination">Location to end the curve. As with the source, this
        /// should be a surface location, but there is <b>no</b> check or projection done
        /// to verify that this is the case.</param>
        /// <returns>An enumerable mesh connecting the points that lie on the
        /// specified surface. The surface that the points lie on is defined when this
        /// object is created. This is because the underlying object that this is
        /// based on is non-dynamic and all objects have to be known and set at surface
        /// creation time. The mesh can be tesselated at a later date to represent the
        /// relevant mesh detail required</returns>
        IPolyline2 GetCurve(HVector source, HVector destination);

        /// <summary>
        /// Gets the model that the curve lies on
        /// </summary>
        IMesh Model { get; }

        /// <summary>
        /// Gets the source seed point for the curve
        /// </summary>
        HVector Source { get; }

        /// <summary>
        /// Gets the destination seed point for the curve
        /// </summary>
        HVector Destination { get; }

        /// <summary>
        /// Gets the length of the curve
        /// </summary>
        float CurveLength { get; }

        /// <summary>
        /// The curve that has been created for this surface curve object.
        /// </summary>
        IDictionary<uint, IList<IPolyline2>> CurveSegments { get; }

        /// <summary>
        /// Converts the curve to a curve segment, that will produce the smallest number of
        /// segments for the supplied curve
        /// </summary>
        /// <param name="curve">Curve to convert</param>
        /// <param name="segmentCount">The number of segments to use to represent the curve. If
        /// -1 will use all available segments. Is constrained to be greater than 1.</param>
        /// <returns>Line segment collection representing this particular area of the mesh</returns>
        IPolyline2 GetCurve(NurbsCurve curve, int segmentCount);
    }
}
