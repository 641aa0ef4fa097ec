// Stand-in for AForge.NET's ContrastCorrection filter (not served): stretches (factor > 0) or narrows (< 0) channels around mid-grey.
namespace AForge.Imaging.Filters
{
    public class ContrastCorrection : PixelFilter
    {
        public int Factor { get; set; }
        public ContrastCorrection(int factor) { Factor = factor; }
        protected override byte Map(byte v)
        {
            double f = Factor < 0 ? (127.0 + Factor) / 127.0 : 127.0 / System.Math.Max(1, 127 - Factor);
            return Clamp(127.5 + (v - 127.5) * f);
        }
    }
}
