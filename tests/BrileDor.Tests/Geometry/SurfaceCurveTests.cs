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

        [Fact]
        public void GeodesicOnGridIsStraight()
        {
            // Both routes pass windows whose source lies on their edge's line, so d0 - d1 equals
            // the window width up to rounding.
            var f = (ISurfaceCurveFactory)Activator.CreateInstance(typeof(DijkstraCurveFactory).Assembly.GetType("BrileDor.Geometry.SurfaceCurve.GeodesicsCurveFactory"), Grid());
            Assert.Equal(10.5, f.GetCurve(new HVector(-2.93, 4.44, 0, 1), new HVector(3.37, -3.96, 0, 1)).Length, 4);
            Assert.Equal(10.5, f.CurveLength, 4);
            HVector a = new HVector(-1.96, 1.04, 0, 1), b = new HVector(1.84, 1.82, 0, 1);
            Assert.Equal((b - a).Length, f.GetCurve(a, b).Length, 4);
            Assert.Equal((b - a).Length, f.CurveLength, 4);
        }
    }
}
