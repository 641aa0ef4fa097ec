using System.Globalization;
using System.Windows;

namespace OrthodonticPhotoGallery.Method
{
    /// <summary>
    /// Process-wide singleton shared by the gallery windows.
    /// </summary>
    public class MyData
    {
        private static MyData data = new MyData();

        public CultureInfo CurrentCultureInfo { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>
        /// Owner of the dialogs the galleries open.
        /// </summary>
        public Window Window { get; set; }

        /// <summary>
        /// Upper and lower guide lines, as fractions (0..1) of the guided height.
        /// </summary>
        public double HU_Ratio { get; set; } = 0.3;
        public double HB_Ratio { get; set; } = 0.7;

        private MyData()
        {
        }

        public static MyData GetInstance()
        {
            return data;
        }
    }
}
