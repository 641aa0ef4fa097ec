using System.Windows;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.View
{
    /// <summary>Asks for the method to start from and the new method's name (CustomAnalysisPreVM).</summary>
    public partial class CostomAnalysisPre : Window
    {
        public CostomAnalysisPre()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var vm = (CustomAnalysisPreVM)DataContext;
            if (vm.SelectedLoadMethod != null && !string.IsNullOrWhiteSpace(vm.NewMethodFileName))
                DialogResult = true;
        }
    }
}
