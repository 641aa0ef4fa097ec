/*
 * Contract for a Windows Forms dialog that can be shown modal or modeless, and closed.
 */
using System.Windows.Forms;

namespace BrileDor.Tools.UI
{
    public interface IFormDlg
    {
        DialogResult ShowDialog();
        void Show();
        void Close();
    }
}
