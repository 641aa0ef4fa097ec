/*
 * Checks that two vector lists sharing an end point within JunctionThreshold are linked. Writing
 * that point in one list moves the matching point in the other, while the other points stay
 * independent.
 */
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;
using BrileDor.Segmentation.Model;
using Xunit;

namespace BrileDor.Tests.Segmentation
{
    public class VectorCollectionGroupTests
    {
        [Fact]
        public void MovingAJunctionMovesItsPartnerOnly()
        {
            var a = new VectorList(new[] { new HVector(0, 0, 0), new HVector(1, 0, 0), new HVector(2, 0, 0) });
            var b = new VectorList(new[] { new HVector(2, 0, 0), new HVector(2, 1, 0), new HVector(3, 1, 0) });
            var group = new VectorCollectionGroup { JunctionThreshold = 1e-2 };
            group.AddCollection(a);
            group.AddCollection(b);

            // a[2] and b[0] both start at (2, 0, 0), closer than 1e-2, so they form a junction.
            a[2] = new HVector(2.5, 0.5, 0);
            Assert.Equal(2.5, b[0].X, 9);
            Assert.Equal(0.5, b[0].Y, 9);
            b[1] = new HVector(5, 5, 0);
            // b[1] is not a junction, so neither point of a changes.
            Assert.Equal(1, a[1].X, 9);
            Assert.Equal(2.5, a[2].X, 9);
        }
    }
}
