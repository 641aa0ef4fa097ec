using System.Collections.Generic;
using System.Windows.Input;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.Model.Model;
using BrileDor.Tools;
using BrileDor.Tools.Commands;

namespace BrileDor.Ceph.ViewModel
{
    /// <summary>
    /// The add-image dialog: the file, scan date and treatment phase of a new X-ray. OK is enabled
    /// through Image.AddImageBool once a file and a phase are chosen.
    /// </summary>
    public class AddImageVM : CommonBase
    {
        private string selectedPhase;

        public AddImageVM()
        {
            BrowseCmd = new RelayCommand(o =>
            {
                var file = MainWindowVM.DlgService.OpenFileDialog("Image Files(*.jpg, *.bmp, *.png)|*.jpg;*.bmp;*.png");
                if (!string.IsNullOrEmpty(file)) Image.Filename = file;
            });
        }

        public CephImage Image { get; } = new CephImage();

        /// <summary>The phases in the order of their sort numbers.</summary>
        public IList<string> Phases { get; } = new[] { "Initial", "Under-Processing", "Before-OP", "After-OP" };

        public string SelectedPhase
        {
            get => selectedPhase;
            set
            {
                selectedPhase = value;
                Image.ImagePhase = new Phase { phase = value, number = Phases.IndexOf(value) };
                // Re-setting the name re-evaluates AddImageBool now that a phase is chosen.
                Image.Filename = Image.Filename;
                NotifyPropertyChanged("SelectedPhase");
            }
        }

        public ICommand BrowseCmd { get; }
    }
}
