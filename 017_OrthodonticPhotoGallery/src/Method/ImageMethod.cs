/*
 * Moves pixels between WPF WriteableBitmaps and GDI+ Bitmaps by copying raw rows through locked
 * buffers in 32-bit BGRA order. It also applies per-channel contrast stretching and mirroring,
 * each writing to a new 32-bit ARGB clone so the source stays unchanged.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace OrthodonticPhotoGallery.Method
{
    /// <summary>
    /// Conversions between WPF and GDI+ bitmaps (32-bit BGRA both ways) and the editor's GDI+ filters.
    /// </summary>
    public static class ImageMethod
    {
        public static Bitmap WriteableBitmapToBitmap(WriteableBitmap wb)
        {
            // Converting to Bgra32 first matches the byte order of GDI+ Format32bppArgb, so rows
            // copy without reordering.
            var src = new FormatConvertedBitmap(wb, PixelFormats.Bgra32, null, 0);
            var bmp = new Bitmap(src.PixelWidth, src.PixelHeight, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            // Int32Rect.Empty copies the whole source into a buffer of stride × height of the
            // locked bitmap.
            src.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
            bmp.UnlockBits(data);
            return bmp;
        }

        public static WriteableBitmap BitmapToWriteableBitmap(Bitmap bmp)
        {
            // The new bitmap is fixed at 96 DPI whatever the source's resolution.
            var wb = new WriteableBitmap(bmp.Width, bmp.Height, 96, 96, PixelFormats.Bgra32, null);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            wb.WritePixels(new Int32Rect(0, 0, bmp.Width, bmp.Height), data.Scan0, data.Stride * data.Height, data.Stride);
            bmp.UnlockBits(data);
            return wb;
        }

        /// <summary>
        /// Stretches each colour channel linearly so its darkest value becomes 0 and its brightest 255.
        /// </summary>
        public static void ContrastStretch(Bitmap src, out Bitmap dst)
        {
            dst = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppArgb);
            var data = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // Each pixel's four bytes run blue, green, red, alpha, so channels 0-2 are stepped by
            // 4 and alpha is kept.
            var buf = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            for (int c = 0; c < 3; c++)
            {
                int min = 255, max = 0;
                for (int i = c; i < buf.Length; i += 4) { if (buf[i] < min) min = buf[i]; if (buf[i] > max) max = buf[i]; }
                // A channel holding a single value is left as it is, which also avoids dividing by
                // zero.
                if (max <= min) continue;
                // With min 50 and max 150, a value of 100 becomes (100 − 50) × 255 / 100 = 127 by
                // integer division.
                for (int i = c; i < buf.Length; i += 4) buf[i] = (byte)((buf[i] - min) * 255 / (max - min));
            }
            Marshal.Copy(buf, 0, data.Scan0, buf.Length);
            dst.UnlockBits(data);
        }

        /// <summary>
        /// x flips left and right, y flips top and bottom.
        /// </summary>
        public static void Mirror(Bitmap src, out Bitmap dst, bool x, bool y)
        {
            dst = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppArgb);
            // Both flags together flip on both axes, the same as a half-turn.
            dst.RotateFlip(x && y ? RotateFlipType.RotateNoneFlipXY : x ? RotateFlipType.RotateNoneFlipX : y ? RotateFlipType.RotateNoneFlipY : RotateFlipType.RotateNoneFlipNone);
        }
    }
}
