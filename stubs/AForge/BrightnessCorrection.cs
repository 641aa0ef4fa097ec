// Stand-in for AForge.NET's BrightnessCorrection filter (not served): adds the adjustment (-255..255) to each channel.
namespace AForge.Imaging.Filters
{
    public class BrightnessCorrection : PixelFilter
    {
        public int AdjustValue { get; set; }
        public BrightnessCorrection(int adjustValue) { AdjustValue = adjustValue; }
        protected override byte Map(byte v) => Clamp(v + AdjustValue);
    }
}
