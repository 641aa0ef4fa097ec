/*
 * Draws a translucent yellow quad in a HelixToolkit WPF viewport from four caller-given corners,
 * which are stored unchanged and split into two triangles.
 */
using HelixToolkit.Wpf;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Orthodontic_Archiving.Models
{
    public class SagittalModel : MeshGeometryVisual3D
    {
        Point3D[] SagittalPos = new Point3D[4];
        /// <summary>
        /// arr must hold at least four points, given in order around the quad.
        /// </summary>
        public SagittalModel(Point3D[] arr)
        {
            init(arr);
        }
        private void init(Point3D[] arr)
        {
            initPosList(arr);
            initTriangle();
        }
        private void initPosList(Point3D[] arr)
        {
            SagittalPos[0] = arr[0];
            SagittalPos[1] = arr[1];
            SagittalPos[2] = arr[2];
            SagittalPos[3] = arr[3];
        }
        private void initTriangle()
        {
            MeshBuilder meshbuilder = new MeshBuilder();
            // Both triangles share the 1-3 diagonal, so corners 0 and 2 must lie on opposite sides
            // of it for the quad to come out whole.
            meshbuilder.AddTriangle(SagittalPos[0], SagittalPos[1], SagittalPos[3]);
            meshbuilder.AddTriangle(SagittalPos[3], SagittalPos[1], SagittalPos[2]);
            MeshGeometry = meshbuilder.ToMesh();
            Material = MaterialHelper.CreateMaterial(Colors.LightYellow, 0.6);
            // A zero translation, so the quad shows at the coordinates it was given.
            Transform = new TranslateTransform3D(0,0,0);
        }
        /// <summary>
        /// Returns the mesh built in the constructor.
        /// </summary>
        protected override MeshGeometry3D Tessellate()
        {
            return MeshGeometry;
        }
    }
}
