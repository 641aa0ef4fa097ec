/*
 * Fills a closed 3D loop with a triangle mesh. The loop's points are projected into a frame built
 * from the loop normal, a scalar height function is fitted to the projected points, and
 * HeightFuncFiller meshes the loop using that function and the Project/Unproject delegates.
 * SetupAuxData must run before the default delegates are used, because they read the uDir, vDir
 * and nor that it sets. FillHole reverses the loop first, while FillPolygon uses the loop as
 * given.
 */
using System.Collections.Generic;
using BrileDor.MathLib;
using BrileDor.MathLib.ImplicitFunc;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;

namespace BrileDor.Geometry.Tessellation
{
    public class PolynomialFiller : IHoleFiller
    {
        /// <summary>
        /// Uses twice the model's average edge length, as computed by TriSetQuery, as
        /// AvgEdgeLength, and uses the model's ExtendBox as ExtBox.
        /// </summary>
        public PolynomialFiller(IMesh model) : this(new TriSetQuery(model).GetAvgEdgeLength() * 2, model.ExtendBox)
        {
        }

        public bool UseSpring { get; set; } = true;

        /// <summary>
        /// Project and Unproject default to the two methods below, which read the frame set by
        /// SetupAuxData. Callers may replace either delegate, and SetupAuxData then projects
        /// through the replacement.
        /// </summary>
        public PolynomialFiller(double avgLen, BoundingBox extBox)
        {
            ExtBox = extBox;
            ExtBox.Expand(1);
            AvgEdgeLength = avgLen;
            Project = new ConvertTo2D(Project_default);
            Unproject = new ConvertTo3D(Convert3D_default);
        }

        public double AvgEdgeLength { get; set; }
        public BoundingBox ExtBox { get; }
        public HVector uDir { get; private set; }
        public HVector vDir { get; private set; }
        public HVector nor { get; private set; }
        public IScalarField func { get; private set; }

        public ConvertTo2D Project { get; set; }
        public ConvertTo3D Unproject { get; set; }

        public IMesh FillHole(IPolyline2 hole)
        {
            // build reversed polygon, to avoid the 'triangle folding' bug.
            var revPolygon = hole.GetReversePolyline();
            SetupAuxData(revPolygon);
            return new HeightFuncFiller(revPolygon, func, (float)AvgEdgeLength, Unproject, Project) { Spring = UseSpring }.GetMesh();
        }

        public IMesh FillPolygon(IPolyline2 hole)
        {
            SetupAuxData(hole);
            return new HeightFuncFiller(hole, func, (float)AvgEdgeLength, Unproject, Project) { Spring = UseSpring }.GetMesh();
        }

        /// <summary>
        /// Builds the frame from the loop normal and maps each loop point to (u, v, height) with
        /// Project. It then fits func to those points and their bounding box. Both fill methods
        /// call this just before meshing, so func and the frame always describe the last loop
        /// filled.
        /// </summary>
        private void SetupAuxData(IPolyline2 loop)
        {
            (HVector DirU, HVector DirV) = HVector.GetOrthoDirs(loop.Normal);

            uDir = DirU;
            vDir = DirV;
            nor = loop.Normal;
            BoundingBox box = new BoundingBox();
            List<HVector> pointSet = new List<HVector>();
            foreach (HVector pt in loop)
            {
                (Point2D pt2d, double height) = Project(pt);
                HVector trans = new HVector(pt2d.X, pt2d.Y, height, 1);
                box.AddPoint(trans);
                pointSet.Add(trans);
            }
            func = HeightFuncFactory.GenerateFunc(pointSet,box,1);
        }

        /// <summary>
        /// Inverse of Project_default when uDir, vDir and nor are mutually perpendicular unit
        /// vectors. Example: with the frame equal to x, y and z, u = 2, v = 3, depth = 5 maps back
        /// to the point (2, 3, 5).
        /// </summary>
        public HVector Convert3D_default(double u, double v, double depth)
        {
            return new HVector(uDir.X * u + vDir.X * v + nor.X * depth,
                uDir.Y * u + vDir.Y * v + nor.Y * depth,
                uDir.Z * u + vDir.Z * v + nor.Z * depth, 1);
        }

        /// <summary>
        /// Each coordinate is a dot product with one frame axis, so the result is measured from the
        /// origin rather than from any loop point.
        /// </summary>
        public (Point2D point, double depth) Project_default(HVector point)
        {
            return (new Point2D(uDir.Dot(point), vDir.Dot(point)), nor.Dot(point));
        }
    }
}
