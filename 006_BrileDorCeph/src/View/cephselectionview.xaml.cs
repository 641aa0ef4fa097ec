/*
 * Code-behind for a user control whose constructor only loads the layout declared in its XAML; it
 * adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.View
{
    /// <summary>
    /// Логика взаимодействия для CephSelectionView.xaml
    /// </summary>
    public partial class CephSelectionView : UserControl
    {
        public CephSelectionView()
        {
            InitializeComponent();           
        }
    }
}
