using BrileDor.Geometry.BooleanOps;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Geometry
{
    /// <summary>
    /// Triangle helpers of the boolean operations (003 BooleanOps).
    /// </summary>
    public class BooleanOpsTests
    {
        [Fact]
        public void SeparateTrianglesGiveTheirShortestConnection()
        {
            // Triangle 1 hangs below the x axis in the plane y = 0; triangle 2 stands on a skew
            // edge one unit above it in the plane x - y = 5. They come closest at x = 5, far from
            // the first vertex of triangle 1.
            var seg = TriIntersection.GetClosestConnection(new HVector(0, 0, 0), new HVector(10, 0, 0), new HVector(5, 0, -5),
                new HVector(0, -5, 1), new HVector(10, 5, 1), new HVector(5, 0, 6));
            Assert.Equal(1, seg.Length, 6);
            Assert.Equal(0, (seg.Org - new HVector(5, 0, 1)).Length, 6);
            Assert.Equal(0, (seg.Dest - new HVector(5, 0, 0)).Length, 6);

            // A vertex of triangle 2 right above the face of triangle 1.
            seg = TriIntersection.GetClosestConnection(new HVector(0, 0, 0), new HVector(10, 0, 0), new HVector(0, 10, 0),
                new HVector(3, 3, 2), new HVector(20, 3, 9), new HVector(3, 20, 9));
            Assert.Equal(2, seg.Length, 6);
            Assert.Equal(0, (seg.Dest - new HVector(3, 3, 0)).Length, 6);
        }
    }
}
