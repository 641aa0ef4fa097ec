// Stand-in for WriteableBitmapEx (not served): Crop, RotateFree and Resize on WriteableBitmap,
// doing the pixel work on 32-bit premultiplied BGRA copies.
using System;

namespace System.Windows.Media.Imaging
{
    public static class WriteableBitmapExtensions
    {
        public enum Interpolation { Bilinear }

        /// <summary>The rectangle is clipped to the bitmap.</summary>
        public static WriteableBitmap Crop(this WriteableBitmap bmp, int x, int y, int width, int height)
        {
            int w0 = bmp.PixelWidth, h0 = bmp.PixelHeight;
            int x2 = Math.Min(w0, x + width), y2 = Math.Min(h0, y + height);
            x = Math.Max(0, Math.Min(x, w0 - 1));
            y = Math.Max(0, Math.Min(y, h0 - 1));
            width = Math.Max(1, x2 - x);
            height = Math.Max(1, y2 - y);
            var src = Pixels(bmp);
            var dst = new int[width * height];
            for (int r = 0; r < height; r++) Array.Copy(src, (y + r) * w0 + x, dst, r * width, width);
            return Create(dst, width, height, bmp);
        }

        /// <summary>Rotates clockwise by angle degrees about the centre; crop keeps the size, else the result grows to hold the whole image.</summary>
        public static WriteableBitmap RotateFree(this WriteableBitmap bmp, double angle, bool crop = true)
        {
            int w0 = bmp.PixelWidth, h0 = bmp.PixelHeight;
            double a = angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            int w = crop ? w0 : (int)Math.Round(Math.Abs(w0 * cos) + Math.Abs(h0 * sin));
            int h = crop ? h0 : (int)Math.Round(Math.Abs(w0 * sin) + Math.Abs(h0 * cos));
            var src = Pixels(bmp);
            var dst = new int[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    double dx = i + 0.5 - w / 2.0, dy = j + 0.5 - h / 2.0;
                    dst[j * w + i] = Sample(src, w0, h0, dx * cos + dy * sin + w0 / 2.0 - 0.5, -dx * sin + dy * cos + h0 / 2.0 - 0.5);
                }
            return Create(dst, w, h, bmp);
        }

        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            int w0 = bmp.PixelWidth, h0 = bmp.PixelHeight;
            var src = Pixels(bmp);
            var dst = new int[width * height];
            double sx = (double)w0 / width, sy = (double)h0 / height;
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                {
                    double x = (i + 0.5) * sx - 0.5, y = (j + 0.5) * sy - 0.5;
                    dst[j * width + i] = Sample(src, w0, h0, Math.Max(0, Math.Min(w0 - 1, x)), Math.Max(0, Math.Min(h0 - 1, y)));
                }
            return Create(dst, width, height, bmp);
        }

        /// <summary>Bilinear sample; points outside the image are transparent.</summary>
        static int Sample(int[] p, int w, int h, double x, double y)
        {
            if (x < -0.5 || y < -0.5 || x > w - 0.5 || y > h - 0.5) return 0;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            int At(int xi, int yi) => p[Math.Max(0, Math.Min(h - 1, yi)) * w + Math.Max(0, Math.Min(w - 1, xi))];
            int c00 = At(x0, y0), c10 = At(x0 + 1, y0), c01 = At(x0, y0 + 1), c11 = At(x0 + 1, y0 + 1);
            int result = 0;
            for (int s = 0; s < 32; s += 8)
            {
                double v = ((c00 >> s) & 255) * (1 - fx) * (1 - fy) + ((c10 >> s) & 255) * fx * (1 - fy)
                         + ((c01 >> s) & 255) * (1 - fx) * fy + ((c11 >> s) & 255) * fx * fy;
                result |= ((int)Math.Round(v) & 255) << s;
            }
            return result;
        }

        static int[] Pixels(BitmapSource bmp)
        {
            var src = bmp.Format == PixelFormats.Pbgra32 ? bmp : new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
            var p = new int[src.PixelWidth * src.PixelHeight];
            src.CopyPixels(p, src.PixelWidth * 4, 0);
            return p;
        }

        static WriteableBitmap Create(int[] p, int w, int h, BitmapSource like)
        {
            var wb = new WriteableBitmap(w, h, like.DpiX, like.DpiY, PixelFormats.Pbgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, w, h), p, w * 4, 0);
            return wb;
        }
    }
}
