using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    /// Hole filling algorithm
    /// </summary>
    public interface IHoleFiller
    {
        /// <summary>
        /// Fill a hole with optimal triangle set
        /// </summary>
        /// <param name="hole">A polyline defining boundary of a hole</param>
        /// <returns>a mesh that has triangles filling that hole</returns>
        IMesh FillHole(IPolyline2 hole);

        /// <summary>
        /// Fill a polygon with optimal triangle set for 3D printing.
        /// </summary>
        /// <param name="polygon">A polyline defining boundary of a polygon</param>
        /// <returns>a mesh that has triangles filling that polygon</returns>
        IMesh FillPolygon(IPolyline2 polygon);

    }
}
