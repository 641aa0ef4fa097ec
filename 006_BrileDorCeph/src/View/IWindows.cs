using BrileDor.Tools.UI;

namespace BrileDor.Ceph.View
{
    // The dialogs MainWindowVM and PASelectionViewModel resolve through the DependencyFactory.
    public interface IAddImageWnd : IWpfWindow { }
    public interface IDigitizeSetupWnd : IWpfWindow { }
    public interface IPickupLmWnd : IWpfWindow { }
    public interface IShowMeasurementWnd : IWpfWindow { }
    public interface ISuperpositionWnd : IWpfWindow { }
}
