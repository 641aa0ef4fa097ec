/*
 * Undo/redo service contract: observable undo and redo lists for binding, commands that trigger
 * undo and redo, a log4net logger, and methods to add or clear commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

using BrileDor.Tools.Commands;

namespace BrileDor.Tools.Service
{
    public interface IUndoService
    {
        ICommand AppCommandsRedo { get; }
        ICommand AppCommandsUndo { get; }
        ObservableCollection<IMetaCommand> RedoList { get; }
        ObservableCollection<IMetaCommand> UndoList { get; }

        log4net.ILog Logger { get; }
        void AddCommand(IMetaCommand cmd);
        void Clear();
    }
}
