using System.Windows;

namespace BrileDor.Ceph.View
{
    /// <summary>Edits and saves a new analysis method (CustomAnalysisVM).</summary>
    public partial class CostomAnalysis : Window
    {
        public CostomAnalysis()
        {
            InitializeComponent();
        }
    }
}
