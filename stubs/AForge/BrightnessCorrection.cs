// Stand-in for AForge.NET's BrightnessCorrection filter (not served): adds the adjustment (-255..255) to each channel.
namespace AForge.Imaging.Filters
{
    public class BrightnessCorrection : PixelFilter
    {
        private readonly int adjustValue;
        public BrightnessCorrection(int adjustValue) { this.adjustValue = adjustValue; }
        protected override byte Map(byte v) => Clamp(v + adjustValue);
    }
}
