/*
 * Adds to DxFactoryBase the segmentation view model method, which returns a D3dViewModel built
 * from the main view model, scene and node factory.
 */
using BrileDor.Graphics.Model;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.ViewModel;
using BrileDor.Segmentation.Model;
using BrileDor.Segmentation.ViewModel;


namespace BrileDor.Segmentation.DataAccess
{
    public class DxFactory : DxFactoryBase, IAppObjFactory
    {
        public IVolumeViewModel GenerateViewModel(IScene scene, INodeFactory factory, ISegmentationProjectViewModel mainViewModel)
        {
            return new BrileDor.Segmentation.ViewModel.D3dViewModel(mainViewModel, scene, factory);
        }
    }
}
