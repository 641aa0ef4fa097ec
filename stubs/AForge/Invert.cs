// Stand-in for AForge.NET's Invert filter (not served): each colour channel becomes 255 minus itself.
namespace AForge.Imaging.Filters
{
    public class Invert : PixelFilter
    {
        protected override byte Map(byte v) => (byte)(255 - v);
    }
}
