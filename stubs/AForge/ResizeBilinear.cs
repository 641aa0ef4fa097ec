// Stand-in for AForge.NET's ResizeBilinear filter (not served): a new 24bpp bitmap of the given size, bilinear sampled.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// Any input is drawn onto a 24bpp RGB copy, so alpha is dropped and the result is always
    /// 24bpp; AForge's ResizeBilinear keeps the source pixel format and rejects formats it does not
    /// support.
    /// </summary>
    public class ResizeBilinear
    {
        private readonly int newWidth, newHeight;
        public ResizeBilinear(int newWidth, int newHeight) { this.newWidth = newWidth; this.newHeight = newHeight; }

        public Bitmap Apply(Bitmap image)
        {
            int w = image.Width, h = image.Height;
            var src = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(src)) g.DrawImageUnscaled(image, 0, 0);
            var sd = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var s = new byte[sd.Stride * h];
            Marshal.Copy(sd.Scan0, s, 0, s.Length);
            src.UnlockBits(sd);
            var dst = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            var dd = dst.LockBits(new Rectangle(0, 0, newWidth, newHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var d = new byte[dd.Stride * newHeight];
            double xr = (double)w / newWidth, yr = (double)h / newHeight;
            for (int y = 0; y < newHeight; y++)
            {
                double sy = y * yr;
                int y0 = (int)sy, y1 = System.Math.Min(y0 + 1, h - 1);
                double fy = sy - y0;
                for (int x = 0; x < newWidth; x++)
                {
                    double sx = x * xr;
                    int x0 = (int)sx, x1 = System.Math.Min(x0 + 1, w - 1);
                    double fx = sx - x0;
                    for (int c = 0; c < 3; c++)
                    {
                        double top = s[y0 * sd.Stride + x0 * 3 + c] * (1 - fx) + s[y0 * sd.Stride + x1 * 3 + c] * fx;
                        double bottom = s[y1 * sd.Stride + x0 * 3 + c] * (1 - fx) + s[y1 * sd.Stride + x1 * 3 + c] * fx;
                        d[y * dd.Stride + x * 3 + c] = (byte)(top * (1 - fy) + bottom * fy + 0.5);
                    }
                }
            }
            Marshal.Copy(d, 0, dd.Scan0, d.Length);
            dst.UnlockBits(dd);
            src.Dispose();
            return dst;
        }
    }
}
