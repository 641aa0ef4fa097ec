/*
 * Turns a string into a triangle mesh of extruded letters. GetGraphicsPath renders the text with
 * GDI+ at em size 128 and flattens its curves into straight segments. The flattened points are
 * then placed in one of two ways: GetTextContours shifts and scales them to sit at
 * locationUpperLeft, while GetStandardLabelContours centers and rotates them with
 * GetStandardPosMatrix. ConvertPointDataToPolyline then cuts the points into closed loops using
 * the path's point-type bytes. SimplePolygonFactory turns the loops into polygons,
 * MakeMeshFromPlanePolygon triangulates them and MakeThickAndBottomMesh extrudes the result by
 * thicknessMesh. GetTextMesh finally rotates the solid about locationUpperLeft toward dirFacing,
 * while GetStandardLabelMesh translates it along the contour normal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using BrileDor.Geometry.Utilities;

namespace BrileDor.Geometry
{
    public class TextMesher
    {
        /// <summary>
        /// Passed as the tolerance to PolylineFactory and Polyline whenever loops are built.
        /// </summary>
        private static float tolerance = 1e-10f;

        internal string textToMesh;
        internal HVector locationUpperLeft;
        internal HVector dirFacing;
        internal float thicknessMesh;
        /// <summary>
        /// The contours from GetTextContours lie in a plane parallel to XY, so +Z is their normal
        /// until AdjustFacingDirection turns the mesh toward dirFacing.
        /// </summary>
        internal static HVector DirectionFacingDefault = new HVector(0, 0, 1, 1);
        internal static float ThicknessDefault = 10;

        private FontFamily typeFont;

        public float MeshThickness
        {
            // Zero or negative thicknesses are ignored, keeping the previous value.
            set { if (value > 0) { thicknessMesh = value; } }
        }
        public string FontType
        {
            get { return typeFont.Name.ToString(); }
            // The FontFamily constructor throws ArgumentException when no installed family has
            // this name, and the current font then stays unchanged.
            set { typeFont = new FontFamily(value); }
        }

        /// <summary>
        /// Passed as the int style argument of GraphicsPath.AddString, so it holds FontStyle flags;
        /// 0 is regular.
        /// </summary>
        public int Style { get; set; }

        public TextMesher(string textGiven, HVector locationUpperLeftGiven = default(HVector), HVector dirFacingGiven = default(HVector))
        {
            // Default settings
            textToMesh = textGiven;
            locationUpperLeft = locationUpperLeftGiven;
            // An omitted location falls back to the origin point.
            if (locationUpperLeftGiven.Equals(default(HVector)))
            {
                locationUpperLeft = new HVector(0, 0, 0, 1);
            }
            // A zero-length facing vector cannot be normalized, so +Z is used instead; dirFacing
            // is always stored divided by its length.
            if (dirFacingGiven.Length == 0)
            {
                dirFacingGiven = DirectionFacingDefault;
            }
            dirFacing = dirFacingGiven / dirFacingGiven.Length;
            thicknessMesh = ThicknessDefault;
            typeFont = new FontFamily("Arial Black");
        }

        private HVector[] AdjustLocationAndSize(GraphicsPath pathTractorLocal, SizeF sizeGiven)
        {
            // The text's own bounding box supplies the top-left corner that gets moved onto
            // locationUpperLeft and the original size used for scaling.
            RectangleF boundingBox = pathTractorLocal.GetBounds();
            PointF tractorLeft = boundingBox.Location;
            SizeF sizeOrg = boundingBox.Size;

            // Calculate Scaling Factor
            float ratioWidth = 1;
            float ratioHeight = 1;
            // SizeF.IsEmpty is true only when width and height are both zero, and then the glyphs
            // keep their em-size-128 scale. Example: bounds of 200x100 with a requested size of
            // 50x25 give ratios of 0.25 and 0.25.
            if (!sizeGiven.IsEmpty)
            {
                ratioWidth = sizeGiven.Width / sizeOrg.Width;
                ratioHeight = sizeGiven.Height / sizeOrg.Height;
            }

            List<HVector> pts3D = new List<HVector>();
            foreach (PointF p2D in pathTractorLocal.PathPoints)
            {
                // Moves the box's top-left to the origin, scales, then shifts to
                // locationUpperLeft; GDI+ Y grows downward and is kept that way. Example: bounds
                // at (10,20), ratio 0.25 and point (110,70) give (25, 12.5, 0) plus the location.
                HVector pt3D = new HVector(ratioWidth * (p2D.X - tractorLeft.X), ratioHeight * (p2D.Y - tractorLeft.Y), 0, 1) + locationUpperLeft;
                pts3D.Add(pt3D);
            }
            return pts3D.ToArray();
        }
        /// <summary>
        /// Builds a single LineSet of edges rather than separate loops. Each non-start point adds
        /// an edge from the previous point, and a point that ends a subpath also adds the closing
        /// edge back to that subpath's start.
        /// </summary>
        [Obsolete]
        private IPolyline ConvertPointDataToContours(HVector[] pts3D, byte[] types2D)
        {
            BoundingBox boundingbox = new BoundingBox(new HVector(0, 0, 0, 1));
            boundingbox.Dimension = new HVector(0.1, 0.1, 0.1, 1);
            LineSet contourNew = new LineSet(0, boundingbox);
            HVector startPt = new HVector();
            HVector prevPt = new HVector();
            for (int i = 0; i < pts3D.Length; i++)
            {
                // The cast maps the GDI+ point-type byte: 0 starts a subpath and 1 is a line
                // point. Any other value, such as a line point carrying the close-subpath flag, is
                // treated as the last point of a subpath.
                PointType type = (PointType)types2D[i];
                HVector pt3D = pts3D[i];
                if (type == PointType.Start)
                {
                    startPt = pt3D;
                }
                else
                {
                    contourNew.AddEdge(new LineSeg(prevPt, pt3D));
                    if (type != PointType.Middle)
                    {
                        contourNew.AddEdge(new LineSeg(pt3D, startPt));
                    }
                }
                prevPt = pt3D;
            }
            contourNew.Close();
            return contourNew;
        }
        private ICollection<IPolyline2> ConvertPointDataToPolyline(HVector[] pts3D, byte[] types2D)
        {
            BoundingBox box = new BoundingBox(new HVector(0, 0, 0, 1)); box.Dimension = new HVector(0.1, 0.1, 0.1, 1);
            List<IPolyline2> polylines = new List<IPolyline2>();
            List<HVector> polylineToMake = new List<HVector>();
            HVector startPt = new HVector();
            for (int i = 0; i < pts3D.Length; i++)
            {
                PointType type = (PointType)types2D[i];
                HVector pt3D = pts3D[i];
                // Every point is collected, including the start point, so each loop begins with
                // its start point.
                polylineToMake.Add(pt3D);
                if (type == PointType.Start)
                {
                    startPt = pt3D;
                }
                else
                {
                    // On a subpath's last point, the start point is appended again to close the
                    // loop. The loop then goes to its own PolylineFactory, bounded by just its
                    // points, and the list is reset. Example: types 0, 1, 1 and 0x81 over A, B, C,
                    // D give the loop A, B, C, D, A.
                    if (type != PointType.Middle)
                    {
                        polylineToMake.Add(startPt);
                        PolylineFactory plf1 = new PolylineFactory(new BoundingBox(polylineToMake), tolerance);
                        plf1.AddLoop(polylineToMake);
                        polylines.AddRange(plf1.Close());
                        polylineToMake = new List<HVector>();
                    }
                }
            }
            return polylines;
        }
        private GraphicsPath GetGraphicsPath()
        {
            GraphicsPath pathTractor = new GraphicsPath();
            pathTractor.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
            // Drawing at em size 128 from origin (0,0) fixes the raw coordinate scale that later
            // steps rescale from.
            pathTractor.AddString(textToMesh, typeFont, Style, 128, new Point(0, 0), StringFormat.GenericDefault);
            // Flatten replaces Bezier curves with line segments, so the types left are start and
            // line points, possibly with close flags, which ConvertPointDataToPolyline relies on.
            pathTractor.Flatten();
            return pathTractor;
        }
        public ICollection<IPolyline2> GetTextContours(SizeF sizeGiven = default(SizeF))
        {
            // Empty text yields null rather than an empty collection, and GetTextMesh relies on
            // that.
            if (textToMesh.Length == 0) { return null; }
            GraphicsPath pathTractor = GetGraphicsPath();
            HVector[] pts3D = AdjustLocationAndSize(pathTractor, sizeGiven);
            // PathData.Types lines up index for index with PathPoints, which AdjustLocationAndSize
            // transformed in the same order.
            Byte[] types2D = pathTractor.PathData.Types;
            return ConvertPointDataToPolyline(pts3D, types2D);
        }

        public IMesh GetStandardLabelMesh(float heightGiven = 0, float ratioWidthOverHeight = 1)
        {
            ICollection<IPolyline2> contours = GetStandardLabelContours(heightGiven, ratioWidthOverHeight);
            // Missing text or no loops gives an empty mesh rather than null.
            if (contours == null || contours.Count == 0) { return MeshAndPolylineTool.CreateEmptyMesh(); }

            // All loops are taken to share the plane of the first loop, whose normal orients the
            // polygon factory.
            HVector normal = contours.First().Normal;
            SimplePolygonFactory polyFct = new SimplePolygonFactory(normal);
            foreach (IPolyline2 ctr in contours)
            {
                polyFct.AddLoop(ctr);
            }
            IMesh meshOld = MeshAndPolylineTool.CreateEmptyMesh();
            ICollection<PlanePolygon> polyGones = polyFct.GenerateSimplePolygons();
            IMesh meshTemp = MakeMeshFromPlanePolygon(polyGones);
            // MakeMeshFromPlanePolygon extrudes backward by thicknessMesh along the front
            // triangles' normal. When that normal matches this one, the translation puts the back
            // face on the contours' plane and the front face thicknessMesh ahead of it.
            return MeshAndPolylineTool.TransformMesh(meshTemp, XForm.Translate(thicknessMesh * normal));
        }

        public ICollection<IPolyline2> GetStandardLabelContours(float heightGiven = 0, float ratioWidthOverHeight = 1)
        {
            // Unlike GetTextContours, null text is handled here too.
            if (textToMesh == null || textToMesh.Length == 0) { return null; }
            // A non-positive ratio falls back to 1.
            if (ratioWidthOverHeight <= 0) { ratioWidthOverHeight = 1; }

            // Get path and rectF
            GraphicsPath pathTractor = GetGraphicsPath();
            RectangleF rectF = pathTractor.GetBounds();
            PointF[] pts2D = pathTractor.PathPoints;
            // Target width assumes each character is ratio times the height wide. Example: "AB"
            // with height 10 and ratio 1 gives a 20x10 target. A height of 0 gives a zero size, so
            // the matrix only centers and rotates.
            XForm matrix = GetStandardPosMatrix(rectF, new SizeF(ratioWidthOverHeight * textToMesh.Length * heightGiven, heightGiven));

            List<HVector> pts3D = new List<HVector>();
            foreach (PointF p2D in pts2D)
            {
                pts3D.Add(matrix * new HVector(p2D.X, p2D.Y, 0, 1));
            }
            Byte[] types2D = pathTractor.PathData.Types;
            return ConvertPointDataToPolyline(pts3D.ToArray(), types2D);
        }
        /// <summary>
        /// This matrix brings the points [rectF.Left, rectF.Right]X[rectF.Bottom, rectF.Top]
        /// to the XY plane with the center at the origin.
        /// </summary>
        internal XForm GetStandardPosMatrix(RectangleF rectF_org, SizeF sizeF_target = default(SizeF))
        {
            SizeF sizeF_org = rectF_org.Size;
            HVector scale_xyz = new HVector(1, 1, 1, 0);
            // Scaling applies only when both target sides are positive; otherwise the scale stays
            // 1. Example: a 200x100 source with a 20x10 target gives a scale of 0.1 in both X and
            // Y.
            if (sizeF_target.Height > 0 && sizeF_target.Width > 0) // scaled to size_target
            {
                scale_xyz.X = sizeF_target.Width / sizeF_org.Width;
                scale_xyz.Y = sizeF_target.Height / sizeF_org.Height;
            }
            // This is the center of the source rectangle, for example (100, 50) for a rectangle at
            // (0,0) of size 200x100.
            HVector translateCenter = new HVector(0.5f * Convert.ToSingle(rectF_org.Left + rectF_org.Right),
                0.5f * Convert.ToSingle(rectF_org.Top + rectF_org.Bottom), 0, 1);

            // Points are multiplied as matrix * point, so the rightmost factor acts first. The
            // order is: center to the origin, scale, a quarter turn about Z, then a quarter turn
            // about -Y.
            return XForm.Rotate(0, -1, 0, Math.PI / 2) * XForm.Rotate(0, 0, 1, Math.PI / 2) * XForm.Scale(scale_xyz) * XForm.Translate(-translateCenter);
        }

        private IMesh MakeMeshFromPlanePolygon(ICollection<PlanePolygon> polygons)
        {
            BoundingBox bbox = new BoundingBox(locationUpperLeft);
            bbox.Dimension = new HVector(0.1, 0.1, 0.1, 1);
            IMesh mesh = MeshFactory.MakeMesh(bbox, 0);
            foreach (PlanePolygon pg in polygons)
            {
                try
                {
                    // GetTriangles returns a flat list in which each run of three points is one
                    // triangle; any leftover points after the last full group are dropped by the
                    // integer division.
                    ICollection<HVector> poly_points = pg.GetTriangles();
                    int numOfPolys = poly_points.Count / 3;
                    for (int j = 0; j < numOfPolys; j++)
                    {
                        mesh.AddTriangle(poly_points.ElementAt(3 * j),
                            poly_points.ElementAt(3 * j + 1), poly_points.ElementAt(3 * j + 2));
                    }
                }
                catch (Exception e)
                {
                    // A polygon that throws is logged to the console and skipped, so one bad piece
                    // does not abort the mesh; triangles added from it before the failure stay in
                    // the mesh.
                    Console.WriteLine(String.Format("[ MakeMeshFromPlanePolygon: {0}, {1} ]", e.Message, e.Source));
                }
            }
            mesh.Close();
            // Every result is extruded, so callers receive a solid rather than a single face.
            mesh = MakeThickAndBottomMesh(mesh);
            return mesh;
        }

        private IMesh MakeThickAndBottomMesh(IMesh meshFront)
        {
            BoundingBox boundingBox = meshFront.ExtendBox;
            BoundingBox boundingBoxThick = boundingBox;
            boundingBoxThick.Dimension += new HVector(0, 0, 0.1, 1); // Need to extend thickness.
            IMesh meshThick = MeshFactory.MakeMesh(boundingBox, 0);
            // The open loop is the boundary of the front face, and its edges are where the side
            // walls join the front and back.
            IPolyline openLoop = new MeshDiagnosis(meshFront).GetOpenLoop();
            // The whole face is taken as planar, so the first triangle's normal sets the extrusion
            // direction. Example: thickness 10 and normal (0,0,1) give a shift of (0,0,-10).
            HVector backwardShift = -thicknessMesh * meshFront.TriNormal(0);

            // Front
            for (uint f = 0; f < meshFront.NumOfTriangles; f++)
            {
                meshThick.AddTriangle(meshFront[f, 0], meshFront[f, 1], meshFront[f, 2]); // Add original mesh
                // Swapping the first two vertices reverses the winding, so the back copy faces
                // away from the front.
                meshThick.AddTriangle(meshFront[f, 1] + backwardShift,
                    meshFront[f, 0] + backwardShift, meshFront[f, 2] + backwardShift); // Add bottom
            }
            // Side walls along the open loop
            for (uint e = 0; e < openLoop.NumOfEdges; e++)
            {
                LineSeg curve = openLoop.Edgelets(e);
                // Each boundary edge becomes a quad of two triangles spanning the edge and its
                // shifted copy.
                meshThick.AddTriangle(curve.Org, curve.Dest + backwardShift, curve.Dest);
                meshThick.AddTriangle(curve.Dest + backwardShift, curve.Org, curve.Org + backwardShift);
            }
            meshThick.Close();
            return meshThick;
        }
        #region Additional Processing
        private IMesh AdjustFacingDirection(IMesh meshGiven)
        {
            // Rotating +Z onto dirFacing uses their cross product as the axis and the angle
            // between them as the amount.
            HVector rotateAxis = DirectionFacingDefault.Cross(dirFacing);
            double rotateAngle = DirectionFacingDefault.IncludedAngle(dirFacing);
            XForm rotateFinal = XForm.Rotate(rotateAxis, rotateAngle);
            // If Cross product of two vectors are zero and angle is not zero, that means two vectors are pointing the opposite direction with each other.
            if (rotateAxis.Length == 0 && rotateAngle != 0)
            {
                // A half turn about X maps +Z onto -Z.
                rotateFinal = XForm.Rotate(new HVector(1, 0, 0, 1), Math.PI);
            }
            // Translating to the origin and back makes the rotation pivot on locationUpperLeft
            // instead of the world origin.
            XForm XFormFinal = XForm.Translate(locationUpperLeft) * rotateFinal * XForm.Translate(-locationUpperLeft);
            IMesh meshNew = MeshFactory.MakeMesh(meshGiven.ExtendBox, 0);
            for (uint i = 0; i < meshGiven.NumOfTriangles; i++)
            {
                meshNew.AddTriangle(XFormFinal * meshGiven[i, 0], XFormFinal * meshGiven[i, 1], XFormFinal * meshGiven[i, 2]);
            }
            meshNew.Close();
            return meshNew;
        }
        #endregion
        /// <summary>
        /// Turn texts into IMesh
        /// </summary>
        /// <returns>IMesh</returns>
        public IMesh GetTextMesh(SizeF sizeGiven = default(SizeF))
        {
            ICollection<IPolyline2> contourText = GetTextContours(sizeGiven);
            // Null here means the text was empty.
            if (contourText == null ) { return null; }
            // To Get PlanePolygons
            ICollection<PlanePolygon> allPolygons = GetPlanePolygon(contourText);
            IMesh meshTemp = MakeMeshFromPlanePolygon(allPolygons);
            // Contours are built facing +Z, so the facing rotation is applied last to the finished
            // solid.
            meshTemp = AdjustFacingDirection(meshTemp);
            return meshTemp;
        }
        /// <summary>
        /// Copies each polygon of an IPolyline, vertex by vertex, into its own Polyline using the
        /// shared tolerance.
        /// </summary>
        private ICollection<IPolyline2> TransformToIPolyline2(IPolyline contourText)
        {
            List<IPolyline2> contourText2 = new List<IPolyline2>();
            for (int i = 0; i < contourText.NumOfPolys; i++)
            {
                List<HVector> points = new List<HVector>();
                for (int j = 0; j < contourText.NumOfVertices(i); j++)
                {
                    points.Add(contourText.Pos(i, j));
                }
                contourText2.Add(new Polyline(points, tolerance));
            }
            return contourText2;
        }

        private ICollection<PlanePolygon> GetPlanePolygon(ICollection<IPolyline2> contourText)
        {
            // +Z is used as the normal because GetTextContours places every point in a plane
            // parallel to XY.
            SimplePolygonFactory simplePolyFac = new SimplePolygonFactory(DirectionFacingDefault);
            foreach (IPolyline2 ctr in contourText)
            {
                simplePolyFac.AddLoop(ctr);
            }
            return simplePolyFac.GenerateSimplePolygons();
        }

        /// <summary>
        /// Values 0 and 1 match the GDI+ start and line point types, so raw type bytes can be cast
        /// and compared directly.
        /// </summary>
        private enum PointType
        {
            Start,
            Middle
        };
    }
}
