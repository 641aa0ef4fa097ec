using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.MathLib
{
    public class SmokeTests
    {
        [Fact]
        public void Corner()
        {
            Assert.Equal(Utilities.twopi, 2 * System.Math.PI);
        }
    }
}
