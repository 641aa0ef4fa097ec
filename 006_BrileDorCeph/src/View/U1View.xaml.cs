/*
 * Shows an upper-incisor bitmap from the project resources and recolors it through the ColorSetter
 * dependency property. When the color changes, ChagePicColor writes that color into a new bitmap
 * at every position where imgsourse has nonzero alpha. It then stores the new bitmap in imgsourse
 * and raises PropertyChanged under that spelling. Successive changes each start from the last
 * result.
 */
namespace BrileDor.Ceph.View
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using BrileDor.Ceph;

    /// <summary>
    /// Interaction logic for U1View.xaml
    /// </summary>
    public partial class U1View : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// The name is spelled imgsourse here, and the strings passed to NotifyPropertyChanged use
        /// the same spelling, so the name and those strings must change together.
        /// </summary>
        public Bitmap imgsourse { get; set; }

        public U1View()
        {
            this.InitializeComponent();
            this.imgsourse = BrileDor.Ceph.Properties.Resources.incisorU1;
            NotifyPropertyChanged("imgsourse");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string aPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(aPropertyName));
        }
        /// <summary>
        /// No default is supplied, so the property starts as an all-zero Color. The callback runs
        /// only when the value changes.
        /// </summary>
        public static readonly DependencyProperty ColorsetProperty =
    DependencyProperty.Register("ColorSetter", typeof(System.Windows.Media.Color),
        typeof(U1View), new PropertyMetadata(ChagePicColor));
        public System.Windows.Media.Color ColorSetter
        {
            get { return (System.Windows.Media.Color)GetValue(ColorsetProperty); }
            set { SetValue(ColorsetProperty, value); }
        }

        public static void ChagePicColor(DependencyObject doj, DependencyPropertyChangedEventArgs dp)
        {
            System.Windows.Media.Color realcolor = (System.Windows.Media.Color)dp.NewValue;
            System.Drawing.Color wpfcolor = System.Drawing.Color.FromArgb(realcolor.A, realcolor.R, realcolor.G, realcolor.B);

            U1View userControl = doj as U1View;
            System.Drawing.Color colorimg;
            Bitmap finaImage = new Bitmap(userControl.imgsourse.Width, userControl.imgsourse.Height);
            for (int i = 0; i < userControl.imgsourse.Width; i++)
            {
                for (int j = 0; j < userControl.imgsourse.Height; j++)
                {
                    colorimg = userControl.imgsourse.GetPixel(i, j);
                    // Only alpha decides: with color (255,255,255,0), a pixel (90,5,5,5) becomes
                    // (255,255,255,0), and a pixel with alpha 0 is not touched.
                    if (colorimg.A > 0)
                    {
                        finaImage.SetPixel(i, j, wpfcolor);
                    }
                }
            }
            userControl.imgsourse = new System.Drawing.Bitmap(finaImage);
            userControl.NotifyPropertyChanged("imgsourse");
        }
    }
}
