namespace BrileDor.Geometry.TreeStructure
{
    using MathLib;

    /// <summary>
    /// Structure to represent per mesh triangle data
    /// </summary>
    public struct TriangleData
    {
        /// <summary>
        /// Normal of the triangle
        /// </summary>
        public HVector nor;

        /// <summary>
        /// Centroid of the triangle
        /// </summary>
        public HVector cent;

        /// <summary>
        /// Area of the triangle
        /// </summary>
        public float area;
    }
}
