/*
 * A dialog window implementing IAddImageWnd that closes with a positive result when its OK handler
 * runs.
 */
using System.Windows;

namespace BrileDor.Ceph.View
{
    /// <summary>
    /// Логика взаимодействия для AddImage.xaml
    /// </summary>
    public partial class AddImage : Window, IAddImageWnd
    {
        public AddImage()
        {
            InitializeComponent();           
        }       

        private void ok_Click(object sender, RoutedEventArgs e)
        {            
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;            
        }
    }
}
