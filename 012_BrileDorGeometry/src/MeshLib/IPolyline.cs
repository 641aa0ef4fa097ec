using BrileDor.MathLib;
using System.Collections.Generic;
using System;

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    ///     Provides an abstraction of polyline.
    /// </summary>
    /// <remarks>
    ///     Should handle cases that two segments cross with each other.
    /// </remarks>
    [Obsolete]
    public interface IPolyline
    {
        #region Methods

        void AddEdges(IEnumerable<MathLib.LineSeg> segs);
        /// <summary>
        /// Add a <see cref="MathLib.LineSeg"/> to the polyline. Not effective if polyline is loop!
        /// </summary>
        /// <param name="seg">The segment to be added.</param>
        /// <returns>The total number of edges.</returns>
        int AddEdge(LineSeg seg);

        void AddStrip(IList<HVector> pts);

        void AddLoop(IList<HVector> pts);

        LineSeg Edgelets(uint index);

        void Close();

        bool IsPolyLineLoop(int index);

        HVector Pos(int poly, int index);

        int NumOfVertices(int index);

        #endregion

        #region Properties

        int NumOfEdges { get; }
        int NumOfPoints { get; }
        float Tolerance { get; }
        int NumOfPolys { get; }

        HVector this[int poly, int index] { get; set; }

        #endregion
    }
}
