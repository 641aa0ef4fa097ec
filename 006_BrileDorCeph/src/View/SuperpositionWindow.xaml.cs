/*
 * Hosts the superposition dialog. It hands each new size of the image cell to SuperpositionVM, and
 * before a PDF export it captures the window content as a bitmap and stores it on the view model.
 * OK closes the dialog with a true result.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.View
{
    /// <summary>Aligns the films' traced structures (SuperpositionVM).</summary>
    public partial class SuperpositionWindow : Window, ISuperpositionWnd
    {
        public SuperpositionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each resize of the cell passes the new size to the view model.
        /// </summary>
        private void Cell_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ((SuperpositionVM)DataContext).CellSize = e.NewSize;
        }

        // Runs before the button's command: the export's second page is the whole window content.
        private void SavePdf_Click(object sender, RoutedEventArgs e)
        {
            // Width and height are truncated to whole pixels at 96 DPI, so an element 800.6 units
            // wide gives an 800-pixel-wide bitmap.
            var target = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            // The stream is not disposed, because the System.Drawing bitmap built from it reads
            // from that stream.
            var stream = new MemoryStream();
            encoder.Save(stream);
            ((SuperpositionVM)DataContext).ContentImg = new System.Drawing.Bitmap(stream);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
