/*
 * Shows a molar bitmap from the project resources and repaints it in the color given through the
 * ColorSetter dependency property. On each change, ChagePicColor builds a same-sized bitmap in
 * which every pixel that had nonzero alpha takes the new color. It stores that bitmap in
 * imgSources and announces the change so bound images refresh. Later changes start from that
 * stored bitmap.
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
    /// Interaction logic for L6View.xaml
    /// </summary>
    public partial class L6View : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Setting this alone notifies nobody, and the name string "imgSources" passed to
        /// NotifyPropertyChanged must match it for bindings to update.
        /// </summary>
        public Bitmap imgSources { get; set; }

        public L6View()
        {
            this.InitializeComponent();
            this.imgSources = BrileDor.Ceph.Properties.Resources.Molar_tooth;
            NotifyPropertyChanged("imgSources");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string aPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(aPropertyName));
        }

        /// <summary>
        /// With no explicit default, the first value is an all-zero Color. ChagePicColor runs only
        /// on an actual value change, so assigning the same color again does nothing.
        /// </summary>
        public static readonly DependencyProperty ColorsetProperty =
    DependencyProperty.Register("ColorSetter", typeof(System.Windows.Media.Color),
        typeof(L6View), new PropertyMetadata(ChagePicColor));
        public System.Windows.Media.Color ColorSetter
        {
            get { return (System.Windows.Media.Color)GetValue(ColorsetProperty); }
            set { SetValue(ColorsetProperty, value); }
        }

        public static void ChagePicColor(DependencyObject doj, DependencyPropertyChangedEventArgs dp)
        {
            System.Windows.Media.Color realcolor = (System.Windows.Media.Color)dp.NewValue;
            System.Drawing.Color wpfcolor = System.Drawing.Color.FromArgb(realcolor.A, realcolor.R, realcolor.G, realcolor.B);

            L6View userControl = doj as L6View;
            System.Drawing.Color colorimg;
            Bitmap finaImage = new Bitmap(userControl.imgSources.Width, userControl.imgSources.Height);
            for (int i = 0; i < userControl.imgSources.Width; i++)
            {
                for (int j = 0; j < userControl.imgSources.Height; j++)
                {
                    colorimg = userControl.imgSources.GetPixel(i, j);
                    // Example: new color (255,0,128,0) turns a pixel (40,200,200,200) into
                    // (255,0,128,0), while pixels with alpha 0 are skipped and keep the new
                    // bitmap's initial value.
                    if (colorimg.A > 0)
                    {
                        finaImage.SetPixel(i, j, wpfcolor);
                    }
                }
            }
            userControl.imgSources = new System.Drawing.Bitmap(finaImage);
            userControl.NotifyPropertyChanged("imgSources");
        }
    }
}
