/*
 * Main window; the code-behind only loads its XAML-defined layout.
 */
using System.Windows;

namespace BrileDor.OrthoPhotoGalleryBELLAZA
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
