/*
 * Form dialog contract with a readable and writable integer work progress value.
 */
using System.Windows;
using System.Windows.Threading;

namespace BrileDor.Tools.UI
{
    public interface IProgressDlg : IFormDlg 
    {
        int WorkProgress { set; get; }
    }
}
