using System;
using System.Collections.Generic;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.SurfaceCurve;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshOps
{
    /// <summary>
    /// Cuts a mesh along closed polygons drawn on it: each side of a polygon is laid on the
    /// surface by the curve factory of CurveType, the crossed triangles are split along it, and
    /// the rest is sorted by flooding from the cut. Inside is the part on the right of the
    /// polygons' direction, Outside the part on the left and whatever no cut reaches.
    /// </summary>
    public class MeshClipper : IMeshClipper
    {
        private readonly ObbTree tree;
        private Type curveType;

        public MeshClipper(ObbTree tree, Type curveType)
        {
            this.tree = tree ?? throw new ArgumentNullException(nameof(tree));
            CurveType = curveType;
        }

        public ISurfaceCurveFactory CurveFactory { get; private set; }

        public Type CurveType
        {
            get { return curveType; }
            set
            {
                curveType = value;
                CurveFactory = (ISurfaceCurveFactory)Activator.CreateInstance(value, tree);
            }
        }

        public IMesh Inside { get; private set; }

        public IMesh Outside { get; private set; }

        public void SetClippingPolygon(ICollection<IPolyline2> polygons)
        {
            var mesh = tree.MeshModel;
            var data = new BooleanInterimData(mesh);
            foreach (var polygon in polygons)
            {
                for (int i = 1; i < polygon.Count; i++)
                {
                    CurveFactory.GetCurve(polygon[i - 1], polygon[i]);
                    foreach (var kv in CurveFactory.CurveSegments)
                        foreach (var line in kv.Value)
                            for (int k = 1; k < line.Count; k++)
                                if ((line[k] - line[k - 1]).Length > 0)
                                    data.AddIntersectionSegment(kv.Key, new LineSeg(line[k - 1], line[k]));
                }
            }
            Inside = MeshFactory.MakeMesh(mesh.ExtendBox, 0);
            Outside = MeshFactory.MakeMesh(mesh.ExtendBox, 0);
            data.SplitMeshByPropagation(Inside, Outside);
            for (uint t = 0; t < mesh.NumOfTriangles; t++)
            {
                sbyte category = data.prop.Category[t];
                if (category == BooleanInterimData.InsideCategory)
                    Inside.AddTriangle(mesh[t, 0], mesh[t, 1], mesh[t, 2]);
                else if (category != BooleanInterimData.SectionedCategory)
                    Outside.AddTriangle(mesh[t, 0], mesh[t, 1], mesh[t, 2]);
            }
            Inside.Close();
            Outside.Close();
        }
    }
}
