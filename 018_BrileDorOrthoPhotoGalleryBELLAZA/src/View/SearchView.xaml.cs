/*
 * Window whose code-behind only loads its XAML-defined layout.
 */
using System.Windows;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.View
{
    public partial class SearchView : Window
    {
        public SearchView()
        {
            InitializeComponent();
        }
    }
}
