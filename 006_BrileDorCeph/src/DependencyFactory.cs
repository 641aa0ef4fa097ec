using BrileDor.Ceph.View;
using BrileDor.Tools;
using Unity;

namespace BrileDor.Ceph
{
    /// <summary>
    /// The Unity container that hands the ceph windows to their view models; each Resolve gives a
    /// new window.
    /// </summary>
    public class DependencyFactory : IDependencyFactory
    {
        public DependencyFactory()
        {
            Container.RegisterType<IAddImageWnd, AddImage>();
            Container.RegisterType<IDigitizeSetupWnd, DigitizeSetupWindow>();
            Container.RegisterType<IPickupLmWnd, PickupLandmarkWindow>();
            Container.RegisterType<IShowMeasurementWnd, ShowMeasurementWindow>();
            Container.RegisterType<ISuperpositionWnd, SuperpositionWindow>();
        }

        public IUnityContainer Container { get; } = new UnityContainer();

        public T Resolve<T>() => Container.Resolve<T>();
    }
}
