/*
 * Declares command contracts: IMetaCommand with undo, redo, execute and a display name, an
 * extension of it that adds logging, and ICommand-based variants for undo/redo and for logging.
 */
using System.Windows.Input;

namespace BrileDor.Tools.Commands {
    // Commands to be listed in Undo/Redo menu system
    public interface IMetaCommand {
        void Undo();
        void Redo();
        void Execute(object parameter);
        string Name { get; }
    }

    public interface IMetaCommand2 : IMetaCommand {
        void Log();
    }


    public interface IUndoableCommand : ICommand {
        void Undo();
        void Redo();
    }

    public interface Logging : ICommand {
        void Log();
    }
}
