// Stand-in for AForge.NET's ContrastCorrection filter (not served): stretches (factor > 0) or narrows (< 0) channels around mid-grey.
namespace AForge.Imaging.Filters
{
    public class ContrastCorrection : PixelFilter
    {
        private readonly int factor;
        public ContrastCorrection(int factor) { this.factor = factor; }
        protected override byte Map(byte v)
        {
            double f = factor < 0 ? (127.0 + factor) / 127.0 : 127.0 / System.Math.Max(1, 127 - factor);
            return Clamp(127.5 + (v - 127.5) * f);
        }
    }
}
