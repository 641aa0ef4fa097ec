using System.Collections.Generic;

namespace BrileDor.Ceph.ViewModel
{
    /// <summary>
    /// First step of adding an analysis method: the existing method to start from and the new
    /// method's name.
    /// </summary>
    public class CustomAnalysisPreVM
    {
        public CustomAnalysisPreVM(IList<string> methods)
        {
            Methods = methods;
        }

        public IList<string> Methods { get; }
        public string SelectedLoadMethod { get; set; }
        public string NewMethodFileName { get; set; }
    }
}
