/*
 * Exposes a Unity container and a generic Resolve that returns typed instances.
 */
using Unity;

namespace BrileDor.Tools
{
	public interface IDependencyFactory 
	{
		IUnityContainer Container { get; }
		T Resolve<T>();
	}
}
