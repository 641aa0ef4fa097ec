using System;
using System.ComponentModel;

namespace BrileDor.Tools
{
    /// <summary>
    /// Base of the model and view model classes: raises property changes and is disposed by its owner.
    /// </summary>
    public class CommonBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
