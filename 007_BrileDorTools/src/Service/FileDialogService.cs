/*
 * Wraps the Windows Forms open and save file dialogs and the message box behind
 * IFileDialogService. Callers get back a chosen path, null on cancel, or the button that was
 * pressed.
 */
using System.Windows.Forms;

namespace BrileDor.Tools.Service
{
    public interface IFileDialogService
    {
        string OpenFileDialog(string filter);
        string SaveFileDialog(string filter);
        DialogResult ShowMessageBox(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None);
    }

    /// <summary>
    /// Asks the user through the standard file dialogs and message box.
    /// </summary>
    public class FileDialogService : IFileDialogService
    {
        public string OpenFileDialog(string filter)
        {
            using (var dialog = new OpenFileDialog { Filter = filter })
            {
                // Cancelling or closing the dialog returns null, so callers check the result with
                // IsNullOrEmpty.
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public string SaveFileDialog(string filter)
        {
            // SaveFileDialog's default settings ask before overwriting an existing file.
            using (var dialog = new SaveFileDialog { Filter = filter })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public DialogResult ShowMessageBox(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // Returns the button pressed; for example, with buttons set to YesNo and Yes clicked,
            // it returns DialogResult.Yes.
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
