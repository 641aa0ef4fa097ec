/*
 * Main view model contract: loads a script from a reader, looks up child view models by name, and
 * handles open and close.
 */
using System.IO;

namespace BrileDor.Tools.ViewModel
{
    public interface IMainVM : IViewModel
    {
        void LoadScript(StreamReader stream);
        IViewModel GetChildVm(string name);

        void AppCmdsCloseExecuted(object obj);
        void AppCmdsOpenExecuted(object obj);
    }
}
