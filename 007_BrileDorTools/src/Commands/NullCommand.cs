namespace BrileDor.Tools.Commands
{
    /// <summary>
    /// The command that does nothing, for script entries that name no command.
    /// </summary>
    public class NullCommand : IMetaCommand2
    {
        public static NullCommand Default { get; } = new NullCommand();

        public string Name => "Null";

        public void Execute(object parameter) { }
        public void Undo() { }
        public void Redo() { }
        public void Log() { }
    }
}
