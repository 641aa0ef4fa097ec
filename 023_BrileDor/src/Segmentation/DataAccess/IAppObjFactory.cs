/*
 * Extends INodeFactory with a GenerateViewModel that also receives the segmentation main view
 * model, so callers can use DxFactory or TkFactory through one type.
 */
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.ViewModel;
using BrileDor.Segmentation.Model;
using BrileDor.Segmentation.ViewModel;

namespace BrileDor.Segmentation.DataAccess
{
    public interface IAppObjFactory : INodeFactory
    {
        new IVolumeViewModel GenerateViewModel(IScene scene, INodeFactory factory, ISegmentationProjectViewModel mainViewModel);

    }
}
