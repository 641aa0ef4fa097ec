/*
 * Counterpart of DxFactory built on GlFactoryBase: GenerateViewModel returns a TkViewModel built
 * from the main view model, scene and node factory, so either factory serves through
 * IAppObjFactory.
 */
using BrileDor.Graphics.Model;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.ViewModel;
using BrileDor.Graphics.TkWrapper.DataAccess;
using BrileDor.Segmentation.Model;
using BrileDor.Segmentation.ViewModel;

namespace BrileDor.Segmentation.DataAccess
{
    public class TkFactory : GlFactoryBase, IAppObjFactory
    {
        public IVolumeViewModel GenerateViewModel(IScene scene, INodeFactory factory, ISegmentationProjectViewModel mainViewModel)
        {
            return new BrileDor.Segmentation.ViewModel.TkViewModel(mainViewModel, scene, factory);
        }
    }
}
