using BrileDor.Tools.ViewModel;

namespace BrileDor.CephLib.ViewModel
{
	/// <summary>
	/// Main window view model of a ceph client.
	/// </summary>
	public interface IMainCephVM : IMainVM
	{
	}
}
