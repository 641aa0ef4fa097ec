/*
 * Displays the PA_L6 resource bitmap, tinted by the color bound to ColorSetter. Each time that
 * property changes, ChagePicColor copies the shape of the current imgSource into a fresh bitmap
 * filled with the new color. It assigns the result back and raises PropertyChanged so the
 * displayed image updates. Since only alpha is read, repeated recolors on the previous output keep
 * the same outline.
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
    /// Interaction logic for PAL6View.xaml
    /// </summary>
    public partial class PAL6View : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// There is no notification inside this property; a binding learns of a new bitmap only
        /// through the NotifyPropertyChanged("imgSource") calls made after assignment.
        /// </summary>
        public Bitmap imgSource { get; set; }

        public PAL6View()
        {
            this.InitializeComponent();
            this.imgSource = BrileDor.Ceph.Properties.Resources.PA_L6;
            NotifyPropertyChanged("imgSource");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string aPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(aPropertyName));
        }

        /// <summary>
        /// The default is an all-zero Color because none is given. ChagePicColor is invoked by WPF
        /// only when the effective value changes.
        /// </summary>
        public static readonly DependencyProperty ColorsetProperty =
    DependencyProperty.Register("ColorSetter", typeof(System.Windows.Media.Color),
        typeof(PAL6View), new PropertyMetadata(ChagePicColor));
        public System.Windows.Media.Color ColorSetter
        {
            get { return (System.Windows.Media.Color)GetValue(ColorsetProperty); }
            set { SetValue(ColorsetProperty, value); }
        }

        public static void ChagePicColor(DependencyObject doj, DependencyPropertyChangedEventArgs dp)
        {
            System.Windows.Media.Color realcolor = (System.Windows.Media.Color)dp.NewValue;
            System.Drawing.Color wpfcolor = System.Drawing.Color.FromArgb(realcolor.A, realcolor.R, realcolor.G, realcolor.B);

            PAL6View userControl = doj as PAL6View;
            System.Drawing.Color colorimg;
            Bitmap finaImage = new Bitmap(userControl.imgSource.Width, userControl.imgSource.Height);
            for (int i = 0; i < userControl.imgSource.Width; i++)
            {
                for (int j = 0; j < userControl.imgSource.Height; j++)
                {
                    colorimg = userControl.imgSource.GetPixel(i, j);
                    // For a new color (200,255,0,0), a source pixel (50,0,0,255) becomes
                    // (200,255,0,0), and a pixel with alpha 0 is skipped, so it keeps the new
                    // bitmap's initial value.
                    if (colorimg.A > 0)
                    {
                        finaImage.SetPixel(i, j, wpfcolor);
                    }
                }
            }
            userControl.imgSource = new System.Drawing.Bitmap(finaImage);
            userControl.NotifyPropertyChanged("imgSource");
        }
    }
}
