/*
 * Contract for model-list entries: hover handlers that restyle the entry, a visibility toggle for
 * its model, and removal of the entry.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Orthodontic_Archiving.Controls
{
    internal interface IModelManagerControl
    {
        #region MouseActions

        void control_MouseEnter(object sender, MouseEventArgs e);

        void control_MouseLeave(object sender, MouseEventArgs e);

        #endregion MouseActions

        /// <summary>
        /// 顯示Model
        /// </summary>
        void ShowModel(bool isVisible);

        /// <summary>
        /// 刪除Model
        /// </summary>
        void RemoveModel();
    }
}
