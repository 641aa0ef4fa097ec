using System;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.SurfaceCurve;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// Curves on a surface, checked on a flat unit grid where the shortest route is known (job 14).
    /// </summary>
    public class SurfaceCurveTests
    {
        static ObbTree Grid() => new ObbTree(MeshFactory.GetPlaneMesh(new HVector(1, 0, 0, 0), new HVector(0, 1, 0, 0), new HVector(0, 0, 0, 1), new HVector(10, 10, 0, 1), 1));

        [Fact]
        public void DijkstraFindsShortestEdgeRoute()
        {
            // The grid's diagonals run along (1, 1): three straight edges, and two diagonals plus
            // five straight edges.
            var f = new DijkstraCurveFactory(Grid());
            Assert.Equal(3, f.GetDistance(new HVector(-4, -4, 0, 1), new HVector(-1, -4, 0, 1)), 4);
            Assert.Equal(3, f.GetCurve(new HVector(-4, -4, 0, 1), new HVector(-1, -4, 0, 1)).Length, 4);
            Assert.Equal(5 + 2 * Math.Sqrt(2), f.GetDistance(new HVector(-4, -3, 0, 1), new HVector(3, -1, 0, 1)), 4);
        }
    }
}
