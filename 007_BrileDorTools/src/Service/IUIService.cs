/*
 * Internal contract for showing a pop-up and a Windows Forms dialog.
 */
using System.Windows;
using System.Windows.Forms;

namespace BrileDor.Tools.Service
{
    interface IUIService
    {
        bool ShowPopUp();
        DialogResult ShowDialog();
    }
}
