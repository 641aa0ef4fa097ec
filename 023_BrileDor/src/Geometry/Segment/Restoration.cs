/*
 * Builds a root mesh below an open tooth mesh and merges it with the tooth. The constructor first
 * cuts sharp concave corners off the longest open boundary by adding triangles. It then fixes a
 * root direction with two orthogonal axes and records the opening's centroid and average edge
 * length. GenerateRoot keys gum boundaries by opening index, fits a closed NURBS gum line through
 * them, places a 32-point bottom disc offset along the root direction, joins disc and gum line
 * with strips and a tube, and fills the holes left after merging. Shared fields such as opening,
 * center, curveSamples and GumLine carry results from step to step, so the calls must run in that
 * order. reconstructBottom and SpringMassMinimization form a separate path that maps the samples
 * into cylindrical coordinates around a lingual-buccal axis and smooths a height grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Segment
{
    /// <summary>
    /// all the routines operate on the Tooth's local-coordinated system unless they are explicitly stated to be world-coordinated.
    /// </summary>
    public 
        class Restoration
    {
        /// <summary>
        /// Backing store for RootDirection; assign through the property so uDir and vDir stay
        /// orthogonal to it.
        /// </summary>
        private HVector nor;
        /// <summary>
        /// Two directions orthogonal to the root direction, from HVector.GetOrthoDirs;
        /// GenBottomPlate lays the bottom circle in their plane and genVerticalStrip measures polar
        /// angles in it.
        /// </summary>
        private HVector uDir, vDir;
        /// <summary>
        /// Offset along RootDirection from center to the bottom plate, fixed at -6 in the
        /// constructor, so the plate centre is center + RootDirection * -6.
        /// </summary>
        private double rootDepth;
        /// <summary>
        /// Mean triangle edge length of the tooth; it sets the gum line fit tolerance (0.5x), the
        /// resampling step (1.5x) and the hole filler edge length.
        /// </summary>
        private double avgEdgeLen;
        /// <summary>
        /// Mesh that GenBottomPlate and GenWall append triangles to; GenerateRoot closes and
        /// returns it.
        /// </summary>
        private IMesh restoredRoot;
        private Plane bottomPlane;
        /// <summary>
        /// Gum line samples, filled by GetSmoothGumLine (first the raw fit input, then the
        /// resampled loop) and later read by GenWall and reconstructBottom.
        /// </summary>
        private IList<HVector> curveSamples = new List<HVector>();

        /// <summary>
        /// Longest open boundary of Tooth, re-read after FixOpening changes the mesh; its indices
        /// are the keys of sortedBoundaries.
        /// </summary>
        private IPolyline2 opening;
        /// <summary>
        /// Closest-point query over Tooth, built in FixOpening; the W of each result holds a
        /// triangle index.
        /// </summary>
        private Mesh2PointDistance toothMeasure;
        /// <summary>
        /// Origin of the bottom plate and of the cylindrical mapping; first the opening centroid,
        /// later replaced by the centroid of the resampled gum samples.
        /// </summary>
        private HVector center;
        private HVector lingualBuccal;
        private Line lbLine;
        /// <summary>
        /// Gum boundaries keyed by the opening index nearest their first point, so iteration
        /// follows the opening order.
        /// </summary>
        private IDictionary<int, IPolyline2> sortedBoundaries = new SortedDictionary<int, IPolyline2>();
        
        public Restoration(ToothSeed seed, IMesh tooth, HVector lingualBuccal)
        {
            // Only tooth is checked; seed and lingualBuccal are used as given.
            if (tooth == null)
                throw new ArgumentNullException();

            Tooth = tooth;
            this.lingualBuccal = lingualBuccal;

            // Must run before the opening and centre are computed below, because it adds triangles
            // to Tooth and removes corners from the opening.
            FixOpening();
            
            restoredRoot = MeshFactory.MakeMesh(Tooth.ExtendBox, 0);
            rootDepth = -6;// means the plate is lower than the center along normal direction

            // A near-zero seed direction counts as missing and is replaced by the summed triangle
            // normals.
            if (seed.RootDirection.Length < Constants.SingleEpsilon)
            {
                InitializeRootDirection();
            }
            else
                RootDirection = seed.RootDirection;

            TriSetQuery qry = new TriSetQuery(tooth);
            avgEdgeLen = qry.GetAvgEdgeLength();

            // Re-read from the edited mesh so the centroid below reflects the triangles FixOpening
            // added.
            opening = GetMainOpening();

            // Provisional centre until GetSmoothGumLine replaces it with the centroid of the gum
            // samples.
            center = new HVector(0, 0, 0, 1);
            for (int i = 0; i < opening.Count; i++)
                center += opening[i];
            center /= opening.Count;

            lbLine = new Line(center, lingualBuccal);
        }

        /// <summary>
        /// if the seed orientation is not provided, 
        /// the root direction is the normalized sum of the triangle normals of the tooth.
        /// </summary>
        private void InitializeRootDirection()
        {
            // Each cross product is the triangle normal scaled by twice its area, so large
            // triangles weigh more; on a closed surface these would cancel, so the sum is driven
            // by the open part.
            RootDirection = new HVector(0, 0, 0, 0);
            for (uint i = 0; i < Tooth.NumOfTriangles; i++)
            {
                RootDirection += (Tooth[i, 1] - Tooth[i, 0])
                               .Cross(Tooth[i, 2] - Tooth[i, 0]);
            }
            RootDirection = RootDirection.Normal;
        }

        /// <summary>
        /// Setting this also recomputes uDir and vDir, so writing nor directly would leave them
        /// stale.
        /// </summary>
        public HVector RootDirection
        {
            get { return nor; }
            set
            {
                nor = value;
                (uDir, vDir) = HVector.GetOrthoDirs(nor);
            }
        }

        public double RootDepth
        {
            get { return rootDepth; }
        }
        public IMesh RestoredRoot
        {
            get { return restoredRoot; }
        }
        public IMesh Tooth { get; }
        /// <summary>
        /// Set by GenerateRoot from GetSmoothGumLine; GenBottomPlate and genVerticalStrip read it,
        /// so it must be set before they run.
        /// </summary>
        public NurbsCurve GumLine { get; set; }

        /// <summary>
        /// Axes of the local frame used while reconstructing the bottom:
        /// DirZ follows the lingual-buccal direction, DirX points against the root direction.
        /// </summary>
        public HVector DirX { get; private set; }
        public HVector DirY { get; private set; }
        public HVector DirZ { get; private set; }
        /// <summary>
        /// Tooth merged with restoredRoot and the patches for leftover holes; set only by
        /// GenerateRoot.
        /// </summary>
        public IMesh Merged { get; private set; }

        // there is an concave edge, but the surface concerning it can not result in any concave edge. 
        private void FixOpening()
        {
            // Starts from the longest open boundary and edits that list in place as corners are
            // cut off.
            opening = GetMainOpening();
            var addOn = MeshFactory.MakeMesh(Tooth.ExtendBox, 0);

            // Edits to Tooth are bracketed by EnterEditMode and Close.
            Tooth.EnterEditMode();
            toothMeasure = new Mesh2PointDistance(Tooth);
            // Walks interior corners only; the first and last points are never tested as the
            // middle of a triple.
            for (int i = 1; i < opening.Count - 1; i++)
            {
                HVector p0 = opening[i - 1];
                HVector p1 = opening[i];
                HVector p2 = opening[i + 1];

                // The W of each closest point holds the index of the triangle it lies on, so
                // comparing the two W values tells whether the two boundary edges touch different
                // triangles.
                HVector center2p0p1 = toothMeasure.GetClosestSurfacePt(0.5 * (p0 + p1));
                HVector center2p1p2 = toothMeasure.GetClosestSurfacePt(0.5 * (p1 + p2));
                HVector boundary2TriangleNor = Tooth.TriNormal((uint)center2p1p2.W);

                // A corner is cut only when its edges lie on different triangles, it turns concave
                // against the normal of the second edge's triangle, and the turn is at least 45
                // degrees.
                if (center2p0p1.W != center2p1p2.W && IsConcave(p0, p1, p2, boundary2TriangleNor))
                {
                    if ((p1 - p0).IncludedAngle(p2 - p1) >= Math.PI / 4.0)
                    {
                        // The triangle (p0, p2, p1) bridges the corner, and p1 leaves the opening
                        // so p0 and p2 become neighbours.
                        addOn.AddTriangle(p0, p2, p1);
                        Tooth.AddTriangle(p0, p2, p1);
                        opening.RemoveAt(i);

                        // Steps back so the loop increment revisits the changed corner at p0; e.g.
                        // removing at i = 5 sets i = 3, and the next pass at i = 4 tests the
                        // triple (old point 3, p0, p2). At i of 2 or less there is no step back,
                        // so the corner at p0 is not rechecked.
                        if (i > 2)
                            i -= 2;
                    }
                }
            }
            Tooth.Close();
        }
        private bool IsConcave(HVector p0, HVector p1, HVector p2, HVector nor)
        {
            // Cross product of incoming and outgoing edge; its sign along nor gives the turn
            // direction, and a negative dot counts as concave.
            HVector np = (p1 - p0).Cross(p2 - p1);
            return nor.Dot(np) < 0;
        }

        public IPolyline2 GetMainOpening()
        {
            // Open boundaries of Tooth come from GetBadContour; the longest by Length is the main
            // opening.
            var md = new MeshDiagnosis(Tooth);

            var polylines = md.GetBadContour();

            // First() throws InvalidOperationException when there is no open boundary; if every
            // length is zero, the first polyline is returned.
            IPolyline2 maxPolyline = polylines.First();
            double max = 0;

            foreach (var polyline in polylines)
            {
                var length = polyline.Length;
                if (max < length)
                {
                    max = length;
                    maxPolyline = polyline;
                }
            }

            return maxPolyline;
        }

        /// <summary>
        /// samples the gum boundaries along the opening and approximates a closed gum line through them
        /// </summary>
        /// <returns></returns> 
        public NurbsCurve GetSmoothGumLine()
        {
            List<IPolyline2> broken = new List<IPolyline2>();

            // Turns each gum boundary into the run of opening points it spans: a looped boundary
            // takes the whole opening, an open one runs from its key index to the opening index
            // nearest its last point.
            foreach (var item in sortedBoundaries)
            {
                List<HVector> vList = new List<HVector>();
                if (item.Value.IsLooped)
                {
                    for (int i = 0; i < opening.Count; i++)
                        vList.Add(opening[i]);
                }
                else
                {
                    int p0 = item.Key;
                    int p1 = opening.GetClosestIndex(item.Value.Last());
                    // Wraps past the end of the opening; e.g. with 100 points, key 90 and end
                    // index 10 give p1 = 110, so indices 90 to 110 are taken modulo 100.
                    if (p0 > p1)
                        p1 += opening.Count;

                    for (int i = p0; i <= p1; i++)
                    {
                        vList.Add(opening[i % opening.Count]);
                    }
                }

                broken.Add(new Polyline(vList, 0));
            }

            for (int i = 0; i < broken.Count; ++i)
            {
                foreach (var item in broken[i])
                {
                    curveSamples.Add(item);
                }

                // aug stays all zero, so each of the 8 gap points lies on the straight chord from
                // this run's end to the next run's start, at d/9 of the way.
                double[] aug = new double[9];
                for (int d = 1; d < 9; d++)
                {
                    // The modulo wraps so the last run connects back to the first.
                    curveSamples.Add(broken[i].Last()
                        + (broken[(i + 1) % broken.Count].First() - broken[i].Last()) * d / 9
                        + aug[d] * RootDirection);
                }
            }

            // Repeats the first sample so the point list is closed before the loop fit.
            curveSamples.Add(curveSamples.First());

            NurbsCurve gumLine;

            gumLine = NurbsCurve.ApproximateLoop(4, curveSamples, 0.5 * avgEdgeLen);
            double len = gumLine.GetLength(0, 1);

            // Turns a spacing of 1.5 average edge lengths into a parameter step, treating the [0,
            // 1] parameter as roughly proportional to arc length.
            var uStep = 1.5 * avgEdgeLen / len;

            // Rebuilds the samples: run points are kept, but gaps are now filled with points on
            // the fitted curve instead of chords.
            curveSamples.Clear();
            for (int i = 0; i < broken.Count; ++i)
            {
                foreach (var item in broken[i])
                {
                    curveSamples.Add(item);
                }

                if (broken[i].IsLooped == false)
                {
                    double param0, param1;
                    gumLine.DistanceTo(broken[i].Last(), out param0);
                    gumLine.DistanceTo(broken[(i + 1) % broken.Count].First(), out param1);

                    // Moves param1 past 1 when the gap crosses the curve's start; e.g. param0 =
                    // 0.9 and param1 = 0.1 become a span from 0.9 to 1.1.
                    if (param0 > param1)
                        param1 += 1;

                    // With that span of 0.2 and uStep 0.05, count is 4 and d = 1..3 gives u =
                    // 0.95, 1.0 and 1.05, the last wrapped to 0.05.
                    double count = Math.Ceiling((param1 - param0) / uStep);

                    for (int d = 1; d < count; d++)
                    {
                        double u = param0 + d * (param1 - param0) / count;
                        if (u > 1)
                            u -= (int)u;
                        curveSamples.Add(gumLine.Position(u));
                    }
                }
            }

            // Later steps (bottom plate, strips, cylindrical mapping) use this centroid of the
            // resampled loop.
            center = new HVector(0, 0, 0, 1);
            for (int i = 0; i < curveSamples.Count; i++)
                center += curveSamples[i];
            center /= curveSamples.Count;

            lbLine = new Line(center, lingualBuccal);
            return gumLine;
        }

        private IMesh reconstructBottom()
        {
            IMesh bottom = MeshFactory.MakeMesh(Tooth.ExtendBox, 0);

            List<HVector> samplesC = new List<HVector>();
            BoundingBox box = new BoundingBox();

            // Builds an orthonormal frame: DirX against the root, DirY from DirZ cross DirX, then
            // DirZ recomputed so it is exactly perpendicular even when lingualBuccal is not
            // perpendicular to the root.
            DirZ = lingualBuccal.Normal;
            DirX = -RootDirection;
            DirY = DirZ.Cross(DirX).Normal;
            DirZ = DirX.Cross(DirY).Normal;
            // Axis of the cylindrical mapping; Convert2D measures radial distance from this line.
            lbLine = new Line(center, DirZ);

            // Each sample becomes (angle around DirZ, offset along DirZ, distance from the axis),
            // and the box spans these values.
            for (int i = 0; i < curveSamples.Count; i++)
            {
                HVector pos = Convert2D(curveSamples[i]);
                samplesC.Add(pos);
                box.AddPoint(pos);
            }

            // Relaxes a 51 x 51 radius grid over the box while holding the samples fixed.
            double[,] bottomDepth = SpringMassMinimization(samplesC, box, 1e-4);

            // Each of the 50 x 50 cells becomes two triangles; node (i, j) maps to fractions i /
            // 50 and j / 50 of the box.
            for (int i = 0; i < 50; i++)
            {
                for (int j = 0; j < 50; j++)
                {
                    var x0 = GetPointFrom2D(box, 1.0f * i / 50, 1.0f * j / 50, bottomDepth[i, j]);
                    var x10 = GetPointFrom2D(box, 1.0f * (i + 1) / 50, 1.0f * j / 50, bottomDepth[i + 1,j]);
                    var x01 = GetPointFrom2D(box, 1.0f * i / 50, 1.0f * (j + 1) / 50, bottomDepth[i,j + 1]);
                    var x11 = GetPointFrom2D(box, 1.0f * (i + 1) / 50, 1.0f * (j + 1) / 50, bottomDepth[i + 1, j + 1]);

                    bottom.AddTriangle(x0, x11, x10);
                    bottom.AddTriangle(x0, x01, x11);
                }
            }

            bottom.Close();

            ConvertTo2D pfn =(ip)=> Project(ip);

            ConvertTo3D pi3f = (u, v, h) => UnProject(u, v, h);

            // The returned bottom is the filler's patch over the sample loop, using Project and
            // UnProject for the same cylindrical mapping; it replaces the grid mesh built above.
            bottom = new PolynomialFiller(Tooth)
            {
                Unproject = pi3f,
                Project = pfn
            }
            .FillHole(new Polyline(curveSamples, 0));

            return bottom;
        }

        private static double[,] SpringMassMinimization(List<HVector> samples, BoundingBox box, double tolerence)
        {
            // 51 nodes per axis; x and y swap roles as source and target each iteration.
            var x = new double[51,51];
            var y = new double[51,51];

            for (int i = 0; i <= 50; i++)
            {
                for (int j = 0; j <= 50; j++)
                {
                    // Unconstrained nodes start at the mean Z of box corners 0 and 7.
                    y[i,j] = 0.5 * (box.GetCorner(0).Z + box.GetCorner(7).Z);
                }
            }

            for (int i = 0; i < samples.Count; i++)
            {
                // Snaps a sample to the nearest node; e.g. an X halfway across the box gives ci =
                // 25.
                int ci = (int)Math.Round((samples[i].X - box.GetCorner(0).X) * 50 / box.Dimension.X);
                int cj = (int)Math.Round((samples[i].Y - box.GetCorner(0).Y) * 50 / box.Dimension.Y);
                y[ci,cj] = samples[i].Z;
            }

            double previousDiff = float.MaxValue;
            for (int its = 0; its < 5000; its++)
            {
                double diff = 0;
                for (int i = 1; i < 50; i++)
                    for (int j = 1; j < 50; j++)
                    {
                        // Jacobi step: each interior node takes the mean of its 8 neighbours in
                        // the previous grid.
                        x[i,j] = (y[i - 1,j - 1] + y[i,j - 1] + y[i + 1,j - 1] + y[i - 1,j] + y[i + 1,j] + y[i - 1,j + 1] + y[i,j + 1] + y[i + 1,j + 1]) / 8;
                    }
                for (int i = 1; i < 50; i++)
                {
                    // Edge nodes average their 5 in-grid neighbours and corners their 3.
                    x[i,0] = (y[i - 1,0] + y[i + 1,0] + y[i - 1,1] + y[i,1] + y[i + 1,1]) / 5;
                    x[i,50] = (y[i - 1,49] + y[i,49] + y[i + 1,49] + y[i - 1,50] + y[i + 1,50]) / 5;
                }
                for (int j = 1; j < 50; j++)
                {
                    x[0,j] = (y[0,j - 1] + y[1,j - 1] + y[1,j] + y[0,j + 1] + y[1,j + 1]) / 5;
                    x[50,j] = (y[49,j - 1] + y[50,j - 1] + y[49,j] + y[49,j + 1] + y[50,j + 1]) / 5;
                }
                x[0,0] = (y[1,0] + y[0,1] + y[1,1]) / 3;
                x[0,50] = (y[0,49] + y[1,49] + y[1,50]) / 3;
                x[50,0] = (y[49,0] + y[49,1] + y[50,1]) / 3;
                x[50,50] = (y[49,49] + y[50,49] + y[49,50]) / 3;

                // diff is the largest change this iteration, measured over rows and columns 1 to
                // 50 only.
                for (int i = 1; i < 51; i++)
                    for (int j = 1; j < 51; j++)
                    {
                        if (diff < Math.Abs(x[i,j] - y[i,j]))
                        {
                            diff = Math.Abs(x[i,j] - y[i,j]);
                        }
                    }

                // After the swap y holds the new grid and x the grid from the start of this
                // iteration.
                double[,] t = y;
                y = x;
                x = t;

                // typed points must only adjust a tiny bit.
                for (int i = 1; i <= samples.Count; ++i)
                {
                    // Running i from 1 to Count pairs each sample with its predecessor and,
                    // through i % Count, the last with the first, so the closed loop is re-imposed
                    // after every smoothing step.
                    var v0 = samples[i % samples.Count];
                    var v1 = samples[i - 1];

                    int ci0 = (int)Math.Round((v0.X - box.GetCorner(0).X) * 50 / box.Dimension.X);
                    int cj0 = (int)Math.Round((v0.Y - box.GetCorner(0).Y) * 50 / box.Dimension.Y);

                    y[ci0,cj0] = v0.Z;

                    // do interpolation
                    int ci1 = (int)Math.Round((v1.X - box.GetCorner(0).X) * 50 / box.Dimension.X);
                    int cj1 = (int)Math.Round((v1.Y - box.GetCorner(0).Y) * 50 / box.Dimension.Y);

                    y[ci1,cj1] = v1.Z;

                    // mold is the grid distance between the two snapped nodes; k from 0 to
                    // round(mold) - 1 sets one node per unit step from v1, with Z linearly
                    // interpolated.
                    double mold = Math.Sqrt((ci0 - ci1) * (ci0 - ci1) + (cj0 - cj1) * (cj0 - cj1));
                    for (int k = 0; k < Math.Round(mold); k++)
                    {
                        // E.g. from (10, 10) to (13, 14), mold = 5 and k = 0..4 sets (10,10),
                        // (11,11), (11,12), (12,12), (12,13); (13,14) was set just above.
                        int cix = (int)Math.Round(ci1 + k * (ci0 - ci1) / mold);
                        int cjx = (int)Math.Round(cj1 + k * (cj0 - cj1) / mold);

                        y[cix,cjx] = v1.Z + k * (v0.Z - v1.Z) / mold;
                    }
                }

                // Stops when the maximum change itself settles, i.e. consecutive diff values
                // differ relatively by less than tolerence, or else after 5000 iterations.
                if (Math.Abs(previousDiff - diff) / diff < tolerence)
                {
                    break;
                }

                previousDiff = diff;
            }

            // After the last swap x holds the grid as it stood at the start of the final
            // iteration, including the sample stamps from the one before.
            return x;
        }

        /// <summary>
        /// calculate the point in 2D from the project of the 3D space
        /// the input point will be in interval [0, 1] * [0, 1]
        /// </summary>
        /// <param name="box"></param>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        private HVector GetPointFrom2D(BoundingBox box, float i, float j, double depth)
        {
            // i and j are fractions of the box, so the point is corner 0 plus that share of each
            // extent; its X is read as an angle and its Y as an offset along DirZ.
            var lalo = box.GetCorner(0) + new HVector(i * box.Dimension.X, j * box.Dimension.Y, 0, 1);
            return Convert3D(lalo.X, lalo.Y, depth);
        }

        /// <summary>
        /// Inverse of Convert2D: u is the angle from DirX toward DirY, height the distance from the
        /// axis, v the offset along DirZ; e.g. u = pi/2, height 2, v = 0 gives center + 2 * DirY.
        /// </summary>
        private HVector Convert3D(double u, double v, double height)
        {
            double DirRound = height * Math.Cos(u);
            double DirArc = height * Math.Sin(u);
            double DirHeight = v;

            return center + new HVector(DirX.X * DirRound + DirY.X * DirArc + DirZ.X * DirHeight,
                                       DirX.Y * DirRound + DirY.Y * DirArc + DirZ.Y * DirHeight,
                                       DirX.Z * DirRound + DirY.Z * DirArc + DirZ.Z * DirHeight,
                                       1);

        }

        private HVector Convert2D(HVector point)
        {
            // The angle from Atan2 lies in (-pi, pi]; the radius is the distance from lbLine, so
            // Convert3D undoes this only while lbLine runs through center along DirZ, as set in
            // reconstructBottom.
            return new HVector(Math.Atan2(DirY.Dot(point - center), DirX.Dot(point - center)),
                                 DirZ.Dot(point - center),
                                lbLine.DistanceTo(point),
                                1);
        }

        /// <summary>
        /// Same mapping as Convert2D, split into a 2D point and a height for the filler's delegate.
        /// </summary>
        private (Point2D, double) Project(HVector point)
        {
            return (new Point2D(Math.Atan2(DirY.Dot(point - center), DirX.Dot(point - center)),
                                 DirZ.Dot(point - center)), lbLine.DistanceTo(point));
        }

        private HVector UnProject(double u, double v, double height)
        {
            double DirRound = height * Math.Cos(u);
            double DirArc = height * Math.Sin(u);
            double DirHeight = v;

            return center + new HVector(DirX.X * DirRound + DirY.X * DirArc + DirZ.X * DirHeight,
                                       DirX.Y * DirRound + DirY.Y * DirArc + DirZ.Y * DirHeight,
                                       DirX.Z * DirRound + DirY.Z * DirArc + DirZ.Z * DirHeight,
                                       1);
        }

        private void GenWall(IList<HVector> bottoms)
        {
            // Each strip runs from a bottom circle point toward the gum line; neighbouring strips
            // are joined as triangle strips, and i = 32 reuses bottoms[0] to close the ring.
            IList<HVector> reference = genVerticalStrip(center, bottoms[0]);
            IList<HVector> other = null;
            IList<HVector> limitedCurve = new List<HVector>();
            // limitedCurve gathers the top point of each strip; AddTube then joins that ring to
            // the gum samples.
            limitedCurve.Add(reference.Last());
            for (int i = 1; i <= 32; i++)
            {
                other = genVerticalStrip(center, bottoms[i % bottoms.Count]);
                limitedCurve.Add(reference.Last());
                MeshFactory.AddTriangleStrip(restoredRoot, other, reference);
                reference = other;
            }

            MeshFactory.AddTube(restoredRoot, limitedCurve, curveSamples);
        }

        private IList<HVector> genVerticalStrip(HVector center, HVector startPoint)
        {
            // With RootDepth -6, the bottom centre lies 6 units against RootDirection from center.
            HVector bottomCenter = center + RootDirection * RootDepth;
            HVector endPt = GumLine.Position(0);
            double minimal = float.MaxValue;
            // Polar angle of the start point in the uDir/vDir plane around the bottom centre; of
            // 300 gum line samples, the one with the closest angle becomes the strip's end.
            double angle = Math.Atan2((startPoint - bottomCenter).Dot(vDir),
               (startPoint - bottomCenter).Dot(uDir));
            for (int i = 0; i < 300; i++)
            {
                var v = GumLine.Position(i / 300.0);
                double thetaV = Math.Atan2((v - bottomCenter).Dot(vDir),
                  (v - bottomCenter).Dot(uDir));
                if (minimal > Math.Abs(thetaV - angle))
                {
                    minimal = Math.Abs(thetaV - angle);
                    endPt = v;
                }
            }

            List<HVector> ret = new List<HVector>();
            double space = 0.5; // this is important for generating a tube.
            // Points run 0.5 apart from startPoint toward endPt, endPt itself excluded; e.g. a
            // length of 3.2 gives 6 points from 0 to 2.5. A distance under 0.5 gives an empty
            // list, and the Last() calls in GenWall then throw.
            int count = (int)((startPoint - endPt).Length / space);
            var nor = (endPt - startPoint).Normal;
            for (int i = 0; i < count; i++)
            {
                ret.Add(startPoint + i * space * nor);
            }

            return ret;
        }

        public IMesh GenerateRoot(IList<IPolyline2> gumBoundaries)
        {
            // Order matters: sorting needs the opening, the gum line needs the sorted boundaries
            // and refreshes center and curveSamples, the plate needs GumLine and center, and the
            // wall needs the plate points and samples.
            SortBoundaries(gumBoundaries);

            GumLine = GetSmoothGumLine();

            var bottoms = GenBottomPlate();
            GenWall(bottoms);
            restoredRoot.Close();

            // Post Process

            Merged = MeshFactory.Merge(Tooth, restoredRoot, 0);
            // Open boundaries left after merging the tooth with the new root are filled one by
            // one.
            MeshDiagnosis md = new MeshDiagnosis(Merged);
            var boundaries = md.GetBadContour();
            IMesh filler = MeshFactory.MakeMesh(Merged.ExtendBox, 0);
            foreach (var boundary in boundaries)
            {
                try
                {
                    // Loops with fewer than 10 points stay open, and a loop whose filling throws
                    // is skipped, so Merged can still have holes.
                    if (boundary.Count < 10)
                        continue;

                    var fill = new PolynomialFiller(Merged)
                    {
                        AvgEdgeLength = avgEdgeLen
                    }
                        .FillHole(boundary);

                    for (uint t = 0; t < fill.NumOfTriangles; t++)
                        filler.AddTriangle(fill[t, 0], fill[t, 1], fill[t, 2]);
                }
                catch (Exception)
                {

                }
            }

            filler.Close();
            Merged = MeshFactory.Merge(Merged, filler, Merged.Epsilon*2);

            // Only the new root is returned; the merged and filled result is read through Merged.
            return restoredRoot;
        }

        private IList<HVector> GenBottomPlate()
        {
            
            // The plate lies in the plane normal to RootDirection through the bottom centre.
            bottomPlane = new BrileDor.MathLib.Plane(RootDirection, center + RootDirection * RootDepth);
            List<HVector> projectedPlanes = new List<HVector>();
            List<HVector> circumPts = new List<HVector>();

            double max = 0;
            // The radius comes from the widest of 32 gum line samples projected onto the plate,
            // measured from the bottom centre.
            for (short s = 0; s < 32; s++)
            {
                var gp = GumLine.Position(s / 32.0);
                projectedPlanes.Add(gp);
                var diff = bottomPlane.Project(gp) - (center + RootDirection * RootDepth);
                if (max < diff.Length)
                {
                    max = diff.Length;
                }
            }

            // Radius is 40 percent of that width, capped at 20; e.g. 30 gives 12 and 60 gives 20.
            max *= 0.4;
            max = Math.Min(20, max); // must be less than 20mm

            for (short s = 0; s < 32; s++)
            {
                var theta = s * 2 * Math.PI / 32;
                // 32 evenly spaced points on a circle in the uDir/vDir plane, the same plane
                // genVerticalStrip uses for its angles.
                var rp = center + RootDirection * RootDepth + max * Math.Cos(theta) * uDir + max * Math.Sin(theta) * vDir;
                circumPts.Add(rp);
            }
           
            for (int i = 0; i < circumPts.Count; i++)
            {
                // Fan triangles from the centre, wound (centre, next, current).
                restoredRoot.AddTriangle(center + RootDirection * RootDepth, circumPts[(i + 1) % circumPts.Count], circumPts[i]);
            }

            return circumPts;
        }

        private void SortBoundaries(IList<IPolyline2> gumBoundaries)
        {
            sortedBoundaries.Clear();
            foreach (var item in gumBoundaries)
            {
                // SortedDictionary.Add throws ArgumentException when two boundaries are nearest
                // the same opening index.
                int index = opening.GetClosestIndex(item[0]);
                sortedBoundaries.Add(index, item);
            }
        }
    }
}
