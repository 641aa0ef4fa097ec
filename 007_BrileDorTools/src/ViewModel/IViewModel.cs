/*
 * Defines a SizeMode enum and the base view model contract, which notifies property changes, is
 * disposable, yields IMetaCommand2 commands and runs script entries.
 */
using System;
using System.ComponentModel;

using BrileDor.Tools.Commands;

namespace BrileDor.Tools.ViewModel
{
    public enum SizeMode { Minimized, Regular, Maximized };
    public interface IViewModel : INotifyPropertyChanged, IDisposable
    {
        IMetaCommand2 GetCommand(params object[] parameter);
        void RunScript(string logEntry);
    }
}
