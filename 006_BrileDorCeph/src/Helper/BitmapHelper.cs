using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BrileDor.Ceph.Helper
{
    public static class BitmapHelper
    {
        /// <summary>The bitmap encoded in the given format, as the PDF writer takes images.</summary>
        public static byte[] ToBytes(this Bitmap bitmap, ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }
    }
}
