// Stand-in for AForge.NET (AForge.Imaging.Filters), which no served package provides: the base of the per-pixel filters.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging.Filters
{
    public abstract class PixelFilter
    {
        // Maps one 0..255 channel value; alpha is left as it is.
        protected abstract byte Map(byte v);

        public void ApplyInPlace(Bitmap image)
        {
            var table = new byte[256];
            for (int i = 0; i < 256; i++) table[i] = Map((byte)i);
            int bpp = Image.GetPixelFormatSize(image.PixelFormat) / 8;
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, image.PixelFormat);
            var buf = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            int channels = bpp == 4 ? 3 : bpp;
            for (int y = 0; y < data.Height; y++)
                for (int x = 0; x < data.Width; x++)
                    for (int c = 0, o = y * data.Stride + x * bpp; c < channels; c++)
                        buf[o + c] = table[buf[o + c]];
            Marshal.Copy(buf, 0, data.Scan0, buf.Length);
            image.UnlockBits(data);
        }

        protected static byte Clamp(double v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v + 0.5);
    }
}
