namespace BrileDor.Geometry.Tessellation
{
    using System.Collections.Generic;
    using MathLib;
    using MeshLib;
    using Geometry;

    /// <summary>
    /// The interface class used to provide 3D triangle tessellation services.
    /// </summary>
    /// <remarks>
    /// The anticipated use for this tessellator is to convert all mesh topologies
    /// <seealso cref="MeshTopology"/> into triangle geometry. The 
    /// tessellator object is not currently implemented as an OPCIO. To avoid
    /// the complications of late binding to the dynamic link libraries (since
    /// they are effectively statically bound) the class has been implemented
    /// as a static object inheriting from a dynamically-defined class.
    /// </remarks>
    public interface ITessellator
    {
        /// <summary>
        /// Gets the triangle list from the tessellator
        /// </summary>
        /// <returns>The list of 3D points in double precision that
        /// represent the triangle list.</returns>
        IList<HVector> GetCcwTriangleList();

        /// <summary>
        /// Gets the triangle list from the tessellator
        /// </summary>
        /// <returns>The list of 3D points in double precision that
        /// represent the triangle list.</returns>
        IList<HVector> GetCwTriangleList();

        /// <summary>
        /// The function returns a triangle mesh which is the result of setting the current
        /// orientation of the clipped mesh
        /// </summary>
        /// <param name="mode">Whether counter clock-wise or clockwise triangle v1 v2 v3 direction for the triangle</param>
        /// <returns>List of points which are three HVectors representing each triangle</returns>
        ICollection<HVector> GetTriangles(TriangleTessellator.TriDirection mode);


        /// <summary>
        /// The edge classification list for the tessellated objects.
        /// </summary>
        IList<TriangleTessellator.IntersectionFlags> EdgeClassification { get; }
    }
}
