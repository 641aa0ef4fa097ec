/*
 * A computed value with its unit and a norm mean and SD, which raises change notifications.
 */
using System.ComponentModel;

namespace BrileDor.CephLib.Model
{
    public interface IMeasurement : INotifyPropertyChanged
    {
        double Value { get; }

        string Unit { get; }

        float Mean { get; }
        float SD { get; }
    }
}
