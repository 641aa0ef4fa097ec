using System.Collections.Generic;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Tessellation
{
    /// <summary>
    ///     Represents an algorithm that breaks a polygon into simpler shapes (e.g. triangles or quads).
    /// </summary>
    public interface IPolygonDecomposition
    {
        #region Public Properties

        IPolyline2 Original { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// </summary>
        /// <param name="v0">Index of one vertex.</param>
        /// <param name="v1">Index of another vertex.</param>
        /// <returns>
        ///     A collection of <see cref="IPolygonDecomposition" /> representing the new polygons. One will be the part
        ///     of the original polygon left of the spliting edge, other other one to the right.
        /// </returns>
        ICollection<IPolygonDecomposition> Split(int v0, int v1);

        #endregion
    }
}
