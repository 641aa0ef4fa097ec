/*
 * Computes a surface path between two points on a triangle mesh by propagating windows, which are
 * intervals on mesh edges each carrying an unfolded 2D source plus an added distance Sigma, from a
 * priority queue of windows that compare by minimum distance. GetCurve snaps both points to the
 * surface and takes a graph distance as the first bound. It then runs a merging pass from
 * Destination to tighten that bound and fill a per-triangle table, and finally an unmerged pass
 * from Source pruned by both. Both passes share the queue, the window lists and the pseudo source
 * table, which SetSeeds clears. The path is rebuilt by walking parent windows back from the window
 * holding the goal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.SurfaceCurve
{
    /// <summary>
    /// Each instance keeps the state of its latest run: Source, Destination, UpperBound, the window
    /// tables, path, SurfacePath and CurveSegments are all overwritten by the next GetCurve call.
    /// </summary>
    class GeodesicsCurveFactory : ISurfaceCurveFactory
    {
        #region constructor
        /// <summary>
        /// Builds the bounding tree from the mesh and defers to the tree constructor, so Model is
        /// always the tree's own mesh.
        /// </summary>
        public GeodesicsCurveFactory(IMesh model)
            : this(new ObbTree(model, 0))
        {

        }

        /// <summary>
        /// The mesh argument is dropped; Model is taken from obbTree.MeshModel, so a mesh that
        /// differs from the tree's has no effect.
        /// </summary>
        [Obsolete("Use GeodesicsCurveFactory(ObbTree obbTree)")]
        public GeodesicsCurveFactory(IMesh model, ObbTree obbTree)
            : this(obbTree)
        {

        }

        public GeodesicsCurveFactory(ObbTree obbTree)
        {
            // A null tree is rejected here, before Model, the distance helper and the triangle
            // query are built from it.
            Obbtree = obbTree ?? throw new ArgumentNullException("obbTree is null");
            Model = obbTree.MeshModel;
            Mea = new Mesh2PointDistance(Obbtree);
            Query = new TriSetQuery(Model);
            // Placeholders until real points arrive: vertex 0 of triangle 0, with W set to 0,
            // since the class reads W as a point's host triangle index. The fields are written
            // directly, so no surface snapping or result reset runs here.
            source = Model[0, 0];
            source.W = 0;
            destination = Model[0, 0];
            destination.W = 0;
            // Must stay a Dictionary: the Source and Destination setters cast CurveSegments to
            // Dictionary to clear it.
            CurveSegments = new Dictionary<uint, IList<IPolyline2>>();
        }

        #endregion

        #region fields
        /// <summary>
        /// length of the last computed curve
        /// </summary>
        private float curveLength = float.MaxValue;

        /// <summary>
        /// winows to propagate
        /// </summary>
        IPriorityQueue<Window> propagateQueue { get; } = new PriorityQueue<Window>();

        /// <summary>
        /// key: index of triangle, value: Windows on this triangle
        /// </summary>
        IDictionary<int, List<Window>> windowOnTriangle { get; }
            = new Dictionary<int, List<Window>>();

        /// <summary>
        /// key: index of triangle, value: min(w in value, w.minD) 
        /// </summary>
        IDictionary<int, float> lowerBoundLookup { get; }
            = new Dictionary<int, float>();

        /// <summary>
        /// key: index of pseudo source, value: source triangle index
        /// </summary>
        IDictionary<int, int> pseudoSourceOrigin { get; }
            = new Dictionary<int, int>();

        /// <summary>
        /// back track path of geodesics
        /// </summary>
        IDictionary<uint, LineSeg> path { get; }
            = new Dictionary<uint, LineSeg>();

        private IDictionary<uint, PolylineFactory> segmentFactory = new Dictionary<uint, PolylineFactory>();

        #endregion

        #region properties
        /// <summary>
        /// Window priority queue to propagate
        /// </summary>
        internal IPriorityQueue<Window> PropagateQueue => propagateQueue;

        /// <summary>
        /// key: index of triangle
        /// value: window list on the triangle
        /// </summary>
        internal IDictionary<int, List<Window>> WindowOnTriangle => windowOnTriangle;

        /// <summary>
        /// key: index of pseudo source
        /// value: index of source triangle
        /// </summary>
        internal IDictionary<int, int> PseudoSourceOrigin => pseudoSourceOrigin;

        /// <summary>
        /// Pruning limit for ProProcess. GetCurve first sets it to the graph-based bound, then to
        /// the length of the merged reverse-pass path before the exact pass runs.
        /// </summary>
        public double UpperBound { get; internal set; }

        public IMesh Model { get; }

        public ObbTree Obbtree { get; }

        /// <summary>
        /// Snaps arbitrary points onto the surface in the Source and Destination setters.
        /// </summary>
        Mesh2PointDistance Mea { get; }
        /// <summary>
        /// Answers the edge-vertex question in SaddleOrEdge.
        /// </summary>
        TriSetQuery Query { get; }

        /// <summary>
        /// Same queue object as PropagateQueue, seen as a collection.
        /// </summary>
        internal ICollection<Window> SQueue => propagateQueue;

        /// <summary>
        /// Stored surface point; its W component is read throughout as the index of the triangle
        /// holding it.
        /// </summary>
        HVector source;
        public HVector Source
        {
            get => source;
            set
            {
                // The given point is replaced by the nearest surface point. The old length and
                // segments are dropped so that no result from the previous pair is reported.
                source = Mea.GetClosestSurfacePt(value);
                curveLength = float.MaxValue;
                (CurveSegments as Dictionary<uint, IList<IPolyline2>>).Clear();
            }
        }

        HVector destination;
        public HVector Destination
        {
            get => destination;
            set
            {
                // Same snapping and reset as Source; the W of the stored point selects the
                // triangle where ProProcess stops in the exact pass.
                destination = Mea.GetClosestSurfacePt(value);
                curveLength = float.MaxValue;
                (CurveSegments as Dictionary<uint, IList<IPolyline2>>).Clear();
            }
        }

        /// <summary>
        /// Keyed by triangle index, with one two-point polyline per triangle. Every BackTrackPath
        /// call rebuilds it, and both setters empty it.
        /// </summary>
        public IDictionary<uint, IList<IPolyline2>> CurveSegments { get; }
        /// <summary>
        /// float.MaxValue until SecondPass finishes summing a path, and again after Source or
        /// Destination changes.
        /// </summary>
        public float CurveLength => curveLength;

        /// <summary>
        /// Set first from the merged reverse pass in GetTighterUpperEst, then replaced by the exact
        /// pass in GetCurve. The first value is what GetCurve returns if the exact pass throws.
        /// </summary>
        public IPolyline2 SurfacePath { get; private set; }
        #endregion

        #region functions for propagation
        /// <summary>
        /// get an upper bound for the geodesics distance using the dijkstra distance on the mesh graph
        /// </summary>
        /// <returns></returns>
        internal double GetDijkstraUpperBound()
        {

            // The straight hops from each endpoint to the nearest corner of its triangle are added
            // to the distance returned by the graph search; hops of 0.4 and 0.7 with a graph
            // distance of 10 give 11.1.
            float distSource = GetClosestVertexDistance(Source);
            float distDestin = GetClosestVertexDistance(Destination);
            DijkstraCurveFactory dijkstra = new DijkstraCurveFactory(Obbtree);
            double dijDist = dijkstra.GetDistance(Source, Destination);
            return distSource + distDestin + dijDist;
        }

        /// <summary>
        /// For a surface point on surface, it has three candidate nearest vertices. 
        /// This function returns the minimum distance to those three vertices
        /// </summary>
        /// <param name="pt">on surface</param>
        /// <returns>minimum distance to the three nearest vertices</returns>
        private float GetClosestVertexDistance(HVector pt)
        {
            // Starts at float.MaxValue so the first corner always replaces it.
            float closest = float.MaxValue;
            // W is the host triangle index, so Model[index, j] yields its three corners; corner
            // distances 2, 5 and 3 give 2.
            var index = (uint)pt.W;
            for (byte j = 0; j < 3; j++)
            {
                float dist = (float)(pt - Model[index, j]).Length;
                closest = Math.Min(closest, dist);
            }

            return closest;
        }

        /// <summary>
        /// first propagate through the graph till find the destination. the result geodesics path has turning vertex in its turning path
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <returns></returns>
        public IPolyline2 GetCurve(HVector source, HVector destination)
        {
            // Both setters snap to the surface and clear the earlier length and segments before
            // any pass starts.
            Source = source;
            Destination = destination;
            UpperBound = GetDijkstraUpperBound();
            // A bound at or above float.MaxValue counts as no route. An empty polyline is returned
            // without creating any window, and SurfacePath keeps its earlier value.
            if (UpperBound >= float.MaxValue)
            {
                return new Polyline(new List<HVector>());
            }

            // The table must be empty during the reverse pass so that GetLowerEst falls back to
            // its geometric estimate instead of using entries from an earlier call.
            lowerBoundLookup.Clear();
            // The merged reverse pass replaces the graph bound with its own path length. It runs
            // outside the try block, so if it reaches no goal window, the exception from
            // BackTrackPath leaves GetCurve.
            UpperBound = GetTighterUpperEst();

            // Must run between the two passes. It reads the window lists left by the reverse pass,
            // and SecondPass's SetSeeds clears those lists.
            SetupEstLowerBoundLookup();

            try
            {
                // Exact pass from Source, pruned by the tighter bound and the per-triangle table.
                SecondPass();
                // Joins the per-triangle segments of the exact pass; SurfacePath is reassigned
                // only if this succeeds.
                SurfacePath = PolylineFactory.ConnectLineSegs(path.Values, Model.Epsilon).First();
                return SurfacePath;
            }
            catch (Exception)
            {
                // Any failure of the exact pass yields the reverse-pass path set in
                // GetTighterUpperEst. CurveLength stays float.MaxValue when the failure comes
                // before SecondPass sums its segments.
                return SurfacePath;
            }
        }

        /// <summary>
        /// Estimate the lower bound of the geodesics distance from the leading window to any point on destination triangle specified by target
        /// </summary>
        /// <param name="win"></param>
        /// <param name="target"></param>
        /// <param name="neighbor"></param>
        /// <returns></returns>
        private float GetLowerEst(Window win, HVector target, int neighbor)
        {
            //keep an updated table for minimum distance on each triangle
            if (lowerBoundLookup.ContainsKey(neighbor))
            {
                // Table branch: the window's minimum, plus the reverse-pass minimum on the
                // neighbor, less the reverse-pass minimum on the destination triangle; MinD 3,
                // neighbor 5 and destination 1 give 7. Destination's triangle has an entry because
                // the reverse pass seeds there. The target point is not used in this branch.
                return win.MinD + lowerBoundLookup[neighbor] - lowerBoundLookup[(int)Destination.W];
            }

            // Geometric branch, used while the table is empty. The window's span is rebuilt in 3D
            // from P0 along the edge direction using End0.B and End1.B, and the straight distance
            // from that segment to the target is added to MinD.
            HVector unitx = Model[(uint)win.P1] - Model[(uint)win.P0];
            HVector unity = unitx.Normal;
            HVector p0 = Model[(uint)win.P0] + unity * win.End0.B;
            HVector p1 = Model[(uint)win.P0] + unity * win.End1.B;
            LineSeg window = new LineSeg(p0, p1);
            LineSeg connection = window.GetClosestConnection(target);
            double distance = connection.Length;
            return win.MinD + (float)distance;
        }
        #endregion

        #region functions for creating windows
        /// <summary>
        /// MMP algorithm: trim two overlapping windows on the same edge
        /// </summary>
        internal void ResolveOverlap(Window win0, Window win1)
        {

            // Windows hosted by different triangles are both stopped instead of trimmed.
            // CheckExisting never reaches this branch, since it passes only pairs with equal Tou.
            if (win0.Tou != win1.Tou)
            {
                win0.ToPropagate = false;
                win1.ToPropagate = false;
                return;
            }

            // Windows on different edges, and windows that only touch at an end, are left
            // unchanged.
            if (!win0.Overlaps(win1))
            {
                return;
            }

            double start, end, cut;

            // Overlap interval: win0 on [0, 4] and win1 on [2, 6] give start 2 and end 4.
            start = Math.Max(win0.End0.B, win1.End0.B);
            end = Math.Min(win0.End1.B, win1.End1.B);
            // The point where the two distance functions are equal. It may be +∞ when no such
            // point exists, which sends the pair to the first scenario.
            cut = win0.GetEqualDistancePoint(win1);

            if (cut < start || end < cut)
            {
                //Scenario 1: one window dominates the other on the whole overlapping range
                double s, o;
                // Ties favor win0; when called from CheckExisting, win0 is the stored window and
                // win1 the incoming one.
                s = win0.GetDistance(start);
                o = win1.GetDistance(start);
                // CompareTo treats ends closer than LooseEps as equal, so the zero cases also
                // cover nearly shared ends.
                switch (win0.End0.CompareTo(win1.End0))
                {
                    case -1:
                        switch (win0.End1.CompareTo(win1.End1))
                        {
                            case -1:
                                if (s <= o)
                                {
                                    // win0 starts first, ends first and is nearer, so win1's start
                                    // moves to the end of the overlap: win0 [0, 4] and win1 [2, 6]
                                    // leave win1 on [4, 6].
                                    win1.End0 = new WindowBoundary(end);
                                }
                                else
                                {
                                    win0.End1 = new WindowBoundary(start);
                                }
                                break;
                            case 0:
                                if (s <= o)
                                {
                                    win1.End0 = new WindowBoundary(end);
                                }
                                else
                                {
                                    win0.End1 = new WindowBoundary(start);
                                }
                                break;
                            case 1:
                                if (s <= o)
                                {
                                    // Here win0 covers win1, so moving win1's start to end, which
                                    // is win1's own End1, closes win1.
                                    win1.End0 = new WindowBoundary(end);
                                }
                                else
                                {
                                    // win1 is nearer inside win0, so win0 is split. The part after
                                    // the overlap is queued as a copy carrying win0's source,
                                    // Sigma, edge, triangle and error, and win0 keeps only the
                                    // part before the overlap.
                                    Window right = new Window(new Point2D(win0.Source.X, win0.Source.Y), end, win0.End1.B, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    if (right.IsOpen())
                                    {
                                        AddToQueue(right, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(start);
                                }
                                break;
                        }
                        break;
                    case 0:
                        if (s <= o)
                        {
                            win1.End0 = new WindowBoundary(end);
                        }
                        else
                        {
                            win0.End1 = new WindowBoundary(start);
                        }
                        break;
                    case 1:
                        switch (win0.End1.CompareTo(win1.End1))
                        {
                            case -1:
                                if (s <= o)
                                {
                                    // Mirror case where win1 covers win0 and win0 is nearer.
                                    // win1's part past the overlap is queued through
                                    // CheckExisting, so it is resolved again against the stored
                                    // windows and can call back into ResolveOverlap; win1 keeps
                                    // its part before the overlap.
                                    Window left = new Window(new Point2D(win1.Source.X, win1.Source.Y), end, win1.End1.B, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, CheckExisting);
                                    }
                                    win1.End1 = new WindowBoundary(start);
                                }
                                else
                                {
                                    win0.End0 = new WindowBoundary(end);
                                }
                                break;
                            case 0:
                                if (s <= o)
                                {
                                    win1.End1 = new WindowBoundary(start);
                                }
                                else
                                {
                                    win0.End0 = new WindowBoundary(end);
                                }
                                break;
                            case 1:
                                if (s <= o)
                                {
                                    win1.End1 = new WindowBoundary(start);
                                }
                                else
                                {
                                    win0.End0 = new WindowBoundary(end);
                                }
                                break;
                        }
                        break;
                }
            }
            else
            {
                //Scenario 2: the windows split the overlapping range at the cut point

                switch (win0.End0.CompareTo(win1.End0))
                {
                    case -1:
                        switch (win0.End1.CompareTo(win1.End1))
                        {
                            case -1:
                                // Scenario 2: if win0 is nearer at start and win1 at end, they
                                // split at cut. With win0 [0, 4], win1 [2, 6] and cut 3, win0
                                // becomes [0, 3] and win1 [3, 6].
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(cut);
                                }
                                else
                                {
                                    // Reversed nearness. win0 keeps [its End0, start] plus a
                                    // queued piece [cut, end], and win1 keeps [end, its End1] plus
                                    // a queued piece [start, cut]. Each piece reuses its own
                                    // window's source and Sigma.
                                    Window left = new Window(new Point2D(win0.Source.X, win0.Source.Y), cut, end, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    Window right = new Window(new Point2D(win1.Source.X, win1.Source.Y), start, cut, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    if (right.IsOpen())
                                    {
                                        AddToQueue(right, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(start);
                                    win1.End0 = new WindowBoundary(end);
                                }
                                break;
                            case 0:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(cut);
                                }
                                else
                                {
                                    // Same right end: win0 keeps its part before the overlap plus
                                    // a queued piece from cut to end, while win1, which starts at
                                    // start, now ends at cut.
                                    Window left = new Window(new Point2D(win0.Source.X, win0.Source.Y), cut, end, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(start);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                            case 1:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    // win0 covers win1 and wins on the left. win0's part after the
                                    // overlap is queued, then win0 ends at cut and win1 starts
                                    // there.
                                    Window left = new Window(new Point2D(win0.Source.X, win0.Source.Y), end, win0.End1.B, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(cut);
                                }
                                else
                                {
                                    // win1 is nearer at start inside win0. win0 keeps its part
                                    // before the overlap plus a queued piece from cut to its own
                                    // end, and win1 ends at cut.
                                    Window left = new Window(new Point2D(win0.Source.X, win0.Source.Y), cut, win0.End1.B, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(start);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                        }
                        break;
                    case 0:
                        switch (win0.End1.CompareTo(win1.End1))
                        {
                            case -1:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(cut);
                                }
                                else
                                {
                                    // Shared start with win1 nearer there. win1's [start, cut] is
                                    // queued as a piece, win0 keeps [cut, end], and win1 keeps the
                                    // rest past end.
                                    Window right = new Window(new Point2D(win1.Source.X, win1.Source.Y), start, cut, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (right.IsOpen())
                                    {
                                        AddToQueue(right, NullCheckExisting);
                                    }
                                    win0.End0 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(end);
                                }
                                break;
                            case 0:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(cut);
                                }
                                else
                                {
                                    // Identical spans: the window nearer at start keeps [start,
                                    // cut] and the other keeps [cut, end].
                                    win0.End0 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                            case 1:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    Window left = new Window(new Point2D(win0.Source.X, win0.Source.Y), end, win0.End1.B, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End0 = new WindowBoundary(cut);
                                }
                                else
                                {
                                    win0.End0 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                        }
                        break;
                    case 1:
                        switch (win0.End1.CompareTo(win1.End1))
                        {
                            case -1:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    // win1 covers win0, and win0 is nearer at start. win1 keeps
                                    // its part before win0 plus a piece from cut to its end, which
                                    // is queued through CheckExisting, while win0 ends at cut.
                                    Window left = new Window(new Point2D(win1.Source.X, win1.Source.Y), cut, win1.End1.B, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, CheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(start);
                                }
                                else
                                {
                                    // Otherwise win1 keeps everything up to cut plus its part
                                    // after win0 as a queued piece, and win0 keeps [cut, end].
                                    Window left = new Window(new Point2D(win1.Source.X, win1.Source.Y), end, win1.End1.B, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, CheckExisting);
                                    }
                                    win0.End0 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                            case 0:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    Window left = new Window(new Point2D(win1.Source.X, win1.Source.Y), cut, win1.End1.B, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(start);
                                }
                                else
                                {
                                    win0.End0 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                            case 1:
                                if (win0.GetDistance(start) <= win1.GetDistance(start) && win0.GetDistance(end) >= win1.GetDistance(end))
                                {
                                    // win0 ends at cut and win1 stops at start. win0's part after
                                    // end and win1's span from cut to its end are queued as
                                    // pieces, both without further overlap checks.
                                    Window left = new Window(new Point2D(win0.Source.X, win0.Source.Y), end, win0.End1.B, win0.Sigma, win0.P0, win0.P1, win0.Tou, win0.AccErr);
                                    if (left.IsOpen())
                                    {
                                        AddToQueue(left, NullCheckExisting);
                                    }
                                    Window right = new Window(new Point2D(win1.Source.X, win1.Source.Y), cut, win1.End1.B, win1.Sigma, win1.P0, win1.P1, win1.Tou, win1.AccErr);
                                    if (right.IsOpen())
                                    {
                                        AddToQueue(right, NullCheckExisting);
                                    }
                                    win0.End1 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(start);
                                }
                                else
                                {
                                    // Otherwise the shared range is split at cut, with win1 on the
                                    // left and win0 on the right.
                                    win0.End0 = new WindowBoundary(cut);
                                    win1.End1 = new WindowBoundary(cut);
                                }
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Setup initial seeds: two(or three when it's a vertex) windows per seed
        /// </summary>
        /// <param name="start"></param>
        internal void SetSeeds(HVector start)
        {
            // Resets the per-pass state. lowerBoundLookup is not touched, so the table built after
            // the reverse pass survives into the exact pass.
            propagateQueue.Clear();
            pseudoSourceOrigin.Clear();
            windowOnTriangle.Clear();
            uint index = (uint)start.W;
            // For each corner i: the straight distance from the start to it, and the length of
            // edge i→i+1 of the host triangle.
            double[] distSource = new double[3];
            double[] distFarthest = new double[3];
            for (byte i = 0; i < 3; i++)
            {
                distSource[i] = (start - Model[index, i]).Length;
                distFarthest[i] = Model.EdgeLength((uint)Model.IndexArray[(int)(index * 3 + i)], (uint)Model.IndexArray[(int)(index * 3 + (i + 1) % 3)]);
            }
            for (byte i = 0; i < 3; i++)
            {
                // One window per edge, covering the whole edge from 0 to its length with Sigma 0.
                // The Window constructor places the start in the edge frame from the two
                // distances: edge 4, d0 3 and d1 5 put it at (0, 3). The three seeds lie on
                // different edges, so no overlap check is made.
                Window newWindow = new Window(new WindowBoundary(0), new WindowBoundary(distFarthest[i]), distSource[i], distSource[(i + 1) % 3], 0, Model.IndexArray[(int)(index * 3 + i)], Model.IndexArray[(int)(index * 3 + (i + 1) % 3)], (int)index, 0);
                AddToQueue(newWindow, NullCheckExisting);
            }
        }

        /// <summary>
        /// Add to queue: first check whether there is overlap, use the specified strategy for checking the window
        /// </summary>
        /// <param name="newWindow"></param>
        /// <param name="check">specified strategy for checking same window</param>
        internal void AddToQueue(Window newWindow, CheckStrategy check)
        {
            
            // The list is created before the check, so a triangle can keep an empty list when its
            // only window is dropped; SetupEstLowerBoundLookup turns such a list into
            // float.MaxValue.
            if (!windowOnTriangle.ContainsKey(newWindow.Tou))
            {
                windowOnTriangle.Add(newWindow.Tou, new List<Window>());
            }
            // May trim newWindow and stored windows, and may queue extra pieces, before newWindow
            // itself is stored.
            check(newWindow);

            // Windows trimmed to less than LooseEps width are dropped without being stored or
            // queued.
            if (!newWindow.IsOpen())
            {
                return;
            }
            windowOnTriangle[newWindow.Tou].Add(newWindow);
            propagateQueue.Add(newWindow);
        }

        /// <summary>
        /// public window check when adding to queue
        /// </summary>
        /// <param name="newWindow"></param>
        internal void CheckExisting(Window newWindow)
        {
            // Lists are keyed by Tou and only equal-Tou pairs are resolved, so only the list of
            // newWindow's own triangle can produce overlaps.
            foreach (uint triIndex in Model.GetCommonTriangles((uint)newWindow.P0, (uint)newWindow.P1))
            {
                if (windowOnTriangle.ContainsKey((int)triIndex))
                {
                    // Works on a copy because ResolveOverlap can queue pieces into this same list
                    // during the loop. Pieces added now are not compared in this pass over the
                    // list.
                    var windows = new Window[windowOnTriangle[(int)triIndex].Count];
                    windowOnTriangle[(int)triIndex].CopyTo(windows);
                    foreach (Window old in windows)
                    {
                        if (old.AreSameDirection(newWindow))
                        {
                            ResolveOverlap(old, newWindow);
                        }
                    }
                    // A closed window needs no further comparison.
                    if (!newWindow.IsOpen())
                    {
                        break;
                    }
                    // A window marked not to propagate ends the whole check.
                    if (!newWindow.ToPropagate)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Strategy that skips overlap checks. It is used for seeds, for pieces that ResolveOverlap
        /// splits off, and for the goal window that ProProcess returns at once.
        /// </summary>
        internal void NullCheckExisting(Window newWindow)
        {

        }
        #endregion


        #region first pass propagation

        /// <summary>
        /// Develops the triangle across the given edge into the parent's frame. e[1] is the apex's
        /// distance from the origin, so vertex edge+1 lands at (0, 0), vertex edge at (e[0], 0),
        /// and the apex below the axis, opposite window sources, which have y ≥ 0. PropagateStep
        /// passes P1's slot, so when the neighbor stores the shared edge as P1 then P0, P0 is at
        /// the origin as in the parent.
        /// </summary>
        internal Point2D DevelopTriangleForPropagate(uint triIndex, byte edge)
        {
            double[] e = new double[3];
            e[0] = Model.EdgeLength((uint)Model.IndexArray[(int)(triIndex * 3 + edge)], (uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 1) % 3)]);
            e[1] = Model.EdgeLength((uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 1) % 3)], (uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 2) % 3)]);
            e[2] = Model.EdgeLength((uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 2) % 3)], (uint)Model.IndexArray[(int)(triIndex * 3 + edge)]);
            double x2 = 0.5 * (e[0] + (e[1] * e[1] - e[2] * e[2]) / e[0]);
            double y2 = -Math.Sqrt(e[1] * e[1] - x2 * x2);
            return new Point2D(x2, y2);
        }

        /// <summary>
        /// Places a surface point in the frame of the given edge of tri: vertex edge at (0, 0), the
        /// next vertex at (e[0], 0) and the point at y ≥ 0. For edge length 4, distance 3 to the
        /// first vertex and 5 to the second, GetV2ForBT gives (0, 3).
        /// </summary>
        public Point2D GetTriangleCoordinate(uint tri, byte edge, HVector surfacePt)
        {
            double[] e = new double[3];
            e[0] = Model.EdgeLength((uint)Model.IndexArray[(int)(tri * 3 + edge)], (uint)Model.IndexArray[(int)(tri * 3 + (edge + 1) % 3)]);
            e[1] = (surfacePt - Model[tri, (byte)((edge + 1) % 3)]).Length;
            e[2] = (surfacePt - Model[tri, edge]).Length;
            return GetV2ForBT(e);
        }
        #endregion


        #region second pass propagation
        /// <summary>
        /// Second pass of MMP algorithm: overlapping windows are merged to reduce computation
        /// </summary>
        internal float GetTighterUpperEst()
        {
            // Reverse pass with approximate merging, started from Destination; the returned window
            // lies on Source's triangle and holds Source.
            Window fin = ProProcess(Destination, Source, SearchMergableWindow);
            // Walks from Source back to Destination's triangle, refilling path and CurveSegments.
            BackTrackPath(fin, Source, Destination);
            // Kept as the fallback result that GetCurve returns when the exact pass fails.
            SurfacePath = PolylineFactory.ConnectLineSegs(path.Values, Model.Epsilon).First();
            float length = 0;
            // The bound is the sum of the per-triangle segment lengths; segments of 1.5, 2 and 0.5
            // give 4.
            foreach (LineSeg s in path.Values)
            {
                length += (float)s.Length;
            }
            return length;
        }

        /// <summary>
        /// Propagation dominantly used by GeodesicsCurveFactory
        /// </summary>
        /// <param name="start">Source</param>
        /// <param name="goal">Destintion</param>
        /// <param name="mergeAttempt">Use merge or not, call NoMergeAttempt or SearchMergableWindow</param>
        /// <returns>The last window</returns>
        internal Window ProProcess(HVector start, HVector goal, MergeStrategy mergeAttempt)
        {

            // Clears the queue, the window lists and the pseudo source table, then queues three
            // seeds on start's triangle.
            SetSeeds(start);
            // When both points share a triangle, a seed that contains the goal is returned before
            // any propagation; if no seed does, propagation continues.
            if (start.W == goal.W)
            {
                foreach (Window win in propagateQueue)
                {
                    if (WindowContains(win, goal))
                    {
                        return win;
                    }
                }
            }

            while (propagateQueue.Count > 0)
            {
                // Windows compare by MinD.
                Window parent = propagateQueue.PopHead();
                // Skips windows trimmed shut after being queued, and windows stopped by an overlap
                // or already merged.
                if (parent.IsOpen() && parent.ToPropagate)
                {
                    // In the reverse pass this may replace the window with a merged one built from
                    // neighbors on the same triangle; the merged window is then propagated in its
                    // place.
                    parent = mergeAttempt(parent);
                    // Each triangle across the window's edge, other than its own, receives
                    // children.
                    foreach (var neighbor in Model.GetCommonTriangles((uint)parent.P0, (uint)parent.P1))
                    {
                        if (neighbor != parent.Tou)
                        {
                            // eliminate windows too far away to be on shortest path
                            if (GetLowerEst(parent, goal, (int)neighbor) <= UpperBound)
                            {
                                foreach (Window child in PropagateStep(parent, (int)neighbor))
                                {
                                    // A child on the goal triangle that holds the goal ends the
                                    // pass at once, leaving the rest of the queue unprocessed.
                                    if (child.Tou == goal.W)
                                    {
                                        if (WindowContains(child, goal))
                                        {
                                            AddToQueue(child, NullCheckExisting);
                                            return child;
                                        }
                                        else
                                        {
                                            AddToQueue(child, CheckExisting);
                                        }
                                    }
                                    else
                                    {
                                        // A child on the goal triangle was queued once above; a
                                        // second AddToQueue would resolve it against itself and
                                        // close it.
                                        AddToQueue(child, CheckExisting);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The queue ran dry without reaching the goal. SecondPass then throws, and when called
            // from GetTighterUpperEst, BackTrackPath throws.
            return null;
        }

        /// <summary>
        /// The delegate function for no merge strategy.
        /// </summary>
        /// <param name="current"></param>
        /// <returns></returns>
        internal Window NoMergeAttempt(Window current)
        {
            // Identity strategy used by the exact pass.
            return current;
        }

        /// <summary>
        /// The delegate function for windows approximate merging strategy
        /// </summary>
        /// <param name="current"></param>
        /// <returns></returns>
        internal Window SearchMergableWindow(Window current)
        {
            // Tries every other window on the same triangle. Each successful ApproMerge replaces
            // current, so later candidates are merged against the growing window, and both inputs
            // of each merge stop propagating.
            foreach (Window inQueue in windowOnTriangle[current.Tou])
            {
                //Do not merge with itself
                if (inQueue != current)
                {
                    // if can merge, merge with current
                    if (MergedWindow.ApproMerge(inQueue, current) is MergedWindow merge)
                    {
                        current = merge;
                    }
                }
            }
            return current;
        }

        /// <summary>
        /// Check whether a window contains a point on surface model
        /// </summary>
        /// <param name="win"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        internal bool WindowContains(Window win, HVector pt)
        {

            // Only a window hosted by the point's own triangle can contain it.
            if (win.Tou != pt.W)
            {
                return false;
            }

            // The point's coordinates in the window's edge frame, with P0 at the origin and y ≥ 0.
            Point2D coord = GetTriangleCoordinate((uint)win.Tou, Model.GetOrderInTriangle((uint)win.P0, (uint)win.Tou), pt);

            // A source on the edge line lights only the edge itself, so a point off that line is
            // outside.
            if (win.Source.Y < Window.LooseEps && coord.Y > Window.LooseEps)
            {
                return false;
            }
            // Both lie on the line, so containment reduces to the window's parameter range.
            if (win.Source.Y < Window.LooseEps && coord.Y < Window.LooseEps)
            {
                return win.WithinBound(coord.X);
            }
            // Otherwise the point must lie inside both rays from the source through the two window
            // ends. OnSameSide uses only the sign of b2 minus b, so the offsets of +1 and −1 pick
            // the interior side whatever the window's width.
            bool sameSideLeft = OnSameSide(win.Source.X, win.Source.Y, (double)win.End0.B, coord.X, coord.Y, (double)win.End0.B + 1);
            bool sameSideRight = OnSameSide(win.Source.X, win.Source.Y, (double)win.End1.B, coord.X, coord.Y, (double)win.End1.B - 1);
            return sameSideLeft && sameSideRight;
        }

        #region WindowContains' HELPER
        /// <summary>
        /// helper: on the same side of a line
        /// </summary>
        /// <returns></returns>
        private bool OnSameSide(double sx, double sy, double b, double px, double py, double b2)
        {
            // The line through (sx, sy) and (b, 0) is written as sy·x − a·y + c = 0; at (b2, 0) it
            // equals sy·(b2 − b). For source (2, 2) and b 1, point (2, 1) gives 1 and reference
            // (2, 0) gives 2, so the result is true; points on the line give 0 and pass through
            // the LooseEps slack.
            double a = sx - b;
            double c = -sy * b;

            return (sy * b2 + c) * (sy * px - a * py + c) >= -Window.LooseEps;
        }

        #endregion

        ///<summary>
        ///one parent window propagate to its neighbor triangle
        ///one window with two boundaries are propagated into two sides of its neighbor triangle
        /// </summary>
        /// <returns>windows on the neibhor triangle, corresponds to pseudo source points</returns>
        internal ICollection<Window> PropagateStep(Window parent, int neighbor)
        {
            List<Window> results = new List<Window>();
            // The neighbor's third vertex, used as the far end of the left child edge and the near
            // end of the right child edge.
            int a0 = Model.GetVertexIndex((uint)neighbor, (uint)parent.P1, (uint)parent.P0);
            byte edgeA0 = Model.GetOrderInTriangle((uint)parent.P1, (uint)neighbor);
            // Apex position in the parent's frame, below the shared edge.
            Point2D v2D = DevelopTriangleForPropagate((uint)neighbor, edgeA0);
            // P1's position in the parent's frame, with P0 at the origin.
            Point2D v1 = new Point2D(Model.EdgeLength((uint)parent.P0, (uint)parent.P1), 0);
            // The left child edge runs P0→a0, from (0, 0) to the apex, and the right child edge
            // runs a0→P1, from the apex to v1. Either child is null when the window's rays miss
            // its edge.
            Window left = parent.PropagateToLeftEdge(neighbor, parent.P0, a0, new Point2D(0, 0), v2D);
            if (left != null)
            {
                results.Add(left);
            }
            Window right = parent.PropagateToRightEdge(neighbor, a0, parent.P1, v2D, v1);
            if (right != null)
            {
                results.Add(right);
            }

            // A window reaching an end vertex of its edge can bend around it, so that vertex may
            // become a pseudo source at the window's distance to it.
            if (parent.End0.B < Window.LooseEps)
            {
                AddPseudoSource(parent, results, parent.P0, parent.End0.B);
            }
            // End1 counts as reaching P1 when it lies within LooseEps of the edge length.
            if (Math.Abs(Model.EdgeLength((uint)parent.P0, (uint)parent.P1) - parent.End1.B) < Window.LooseEps)
            {
                AddPseudoSource(parent, results, parent.P1, parent.End1.B);
            }
            return results;
        }

        private void AddPseudoSource(Window parent, ICollection<Window> results, int vertexIndex, double b)
        {
            // Only saddle vertices and edge vertices seed new fronts; other vertices add nothing.
            if (!SaddleOrEdge(vertexIndex))
            {
                return;
            }

            // Each vertex becomes a pseudo source at most once per pass, through the first window
            // that reaches it; later windows reaching it add nothing. The origin triangle is kept
            // for GetParentWindow.
            if (!pseudoSourceOrigin.ContainsKey(vertexIndex))
            {
                pseudoSourceOrigin.Add(vertexIndex, parent.Tou);
                // Every triangle around the vertex, except the origin triangle, gets one window
                // spanning the whole edge between the vertex's two other corners v0 and v1.
                foreach (uint parentTouSide in Model.ReverseLookup[vertexIndex])
                {
                    if (parentTouSide != parent.Tou)
                    {
                        Model.GetVertexIndex(parentTouSide, (uint)vertexIndex, out uint vertex0, out uint vertex1);
                        WindowBoundary left = new WindowBoundary(0);
                        var rightPos = Model.EdgeLength(vertex0, vertex1);
                        WindowBoundary right = new WindowBoundary(rightPos);
                        var leftDist = Model.EdgeLength((uint)vertexIndex, vertex0);
                        var rightDist = Model.EdgeLength((uint)vertexIndex, vertex1);
                        // d0 and d1 are the edge lengths from the vertex, so the constructor puts
                        // the source at the vertex itself, which is what GetParentWindow checks to
                        // detect a pseudo source. Sigma is the parent's distance to the vertex.
                        results.Add(new Window(left, right, leftDist, rightDist, parent.GetDistance(b), (int)vertex0, (int)vertex1, (int)parentTouSide, parent.AccErr));
                    }
                }
            }
        }

        /// <summary>
        /// A vertex qualifies if the mesh reports it as a saddle point or the triangle query
        /// reports it as an edge vertex.
        /// </summary>
        private bool SaddleOrEdge(int vertexIndex)
        {
            if (Model.IsSaddlePoint((uint)vertexIndex))
            {
                return true;
            }

            if (Query.IsEdgeVertex((uint)vertexIndex))
            {
                return true;
            }

            return false;
        }

        private IDictionary<uint, LineSeg> SecondPass()
        {
            // Exact pass without merging, pruned by UpperBound and lowerBoundLookup.
            Window fin = ProProcess(Source, Destination, NoMergeAttempt);
            if (fin != null)
            {
                // Walks from Destination back to Source's triangle; CurveLength becomes the sum of
                // the segment lengths.
                BackTrackPath(fin, Destination, Source);
                curveLength = 0;
                foreach (LineSeg s in path.Values)
                {
                    curveLength += (float)s.Length;
                }

                return path;
            }

            // No window reached Destination; GetCurve catches this and returns the reverse-pass
            // path.
            throw new InvalidOperationException("GeodesicsCurveFactory.SecondPass()");
        }

        /// <summary>
        /// Back tracking the parent windows to reconstruct the final path
        /// </summary>
        /// <param name="lead"></param>
        /// <returns></returns>
        internal IDictionary<uint, LineSeg> BackTrackPath(Window lead, HVector start, HVector end)
        {
            // A null lead means the pass found no goal window.
            if (lead == null)
            {
                throw new ArgumentNullException("BackTrackPath with no window");
            }
            // Keyed by triangle index, so a triangle crossed twice makes Dictionary.Add throw an
            // ArgumentException.
            path.Clear();
            // n0 is the current segment end and starts at the point inside the lead's triangle; p0
            // receives each crossing point found on a parent edge.
            HVector n0 = start, p0 = start;
            while (lead != null)
            {
                int n = lead.Tou;
                // The triangle of end has been reached, so the last segment joins end to the
                // previous crossing point.
                if (lead.Tou == end.W)
                {
                    path.Add((uint)n, new LineSeg(end, n0));
                    break;
                }

                // p0 is both input and output: GetParentWindow reads the last point and writes the
                // crossing point on the parent edge.
                lead = GetParentWindow(lead, ref p0);
                if (lead == null)
                {
                    throw new InvalidOperationException("broken back track");
                }
                // Segment inside the lead's triangle, from the new crossing point to the previous
                // one.
                path.Add((uint)n, new LineSeg(p0, n0));
                n0 = p0;
            }
            // CurveSegments mirrors path, with one two-point polyline per triangle.
            CurveSegments.Clear();
            foreach (var item in path)
            {
                CurveSegments.Add(item.Key, new IPolyline2[] { new Polyline(new HVector[] { item.Value.Org, item.Value.Dest }, Model.Epsilon) });
            }
            return path;
        }

        /// <summary>
        /// Set up the minimum distance of all the windows on one triangle: for estimate purpose
        /// </summary>
        internal void SetupEstLowerBoundLookup()
        {
            // Rebuilt from whatever windows the last pass stored, so GetCurve calls it right after
            // the reverse pass.
            lowerBoundLookup.Clear();
            foreach (int i in windowOnTriangle.Keys)
            {
                // Minimum MinD over the triangle's windows; an empty list leaves float.MaxValue.
                float temp = float.MaxValue;
                foreach (Window win in windowOnTriangle[i])
                {
                    temp = Math.Min(temp, win.MinD);
                }
                lowerBoundLookup.Add(i, temp);
            }

        }

        /// <summary>
        /// Propagate backwards to get the parent window and the position on parent window
        /// One window with two boundary positions corresponds to two points on the parent window.
        /// Loop thru all the neighbors of the child window and get the correct intersection position
        /// </summary>
        /// <param name="win"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        internal Window GetParentWindow(Window win, ref HVector pos)
        {
            //edge index of current window
            byte edgeIdx = Model.GetOrderInTriangle((uint)win.P0, (uint)win.Tou);

            //the position of intersection of the two parameter lines after one is propagated backwards
            Point2D intersect = DevelopeTriangleForBT((uint)win.Tou, edgeIdx);

            //the index of the source position on the child window, which is the last vertex in the triangle
            int srcIdx = Model.GetVertexIndex((uint)win.Tou, (uint)win.P0, (uint)win.P1);

            //edge length of the current window
            double edgeLength = Model.EdgeLength((uint)win.P0, (uint)win.P1);

            //left and right end points coordinates
            Point2D left = new Point2D(0, 0), right = new Point2D(edgeLength, 0);

            //window source coincides with the opposite vertex: pseudo source window
            if (Math.Abs(win.Source.X - intersect.X) < Window.LooseEps)
            {
                // Together with the X match above, a Y match means the source sits on the third
                // vertex srcIdx, as it does for windows built by AddPseudoSource; otherwise
                // tracing continues below.
                if (Math.Abs(win.Source.Y - intersect.Y) < Window.LooseEps)
                {
                    //still pseudo source point, find root window
                    if (PseudoSourceOrigin.ContainsKey(srcIdx))
                    {
                        //surface position of pseudo source point
                        pos = Model[(uint)srcIdx];

                        //iterate all the windows on the hosting triangle, find the one with window equals this position
                        foreach (Window rootCand in WindowOnTriangle[PseudoSourceOrigin[srcIdx]])
                        {
                            // Only open windows of the origin triangle qualify. The parent must
                            // end at srcIdx, with End0 at 0 when srcIdx is its P0, and the
                            // crossing point becomes the vertex itself.
                            if (rootCand.IsOpen())
                            {
                                if (rootCand.P0 == srcIdx)
                                {
                                    if (Math.Abs(rootCand.End0.B) < Window.LooseEps)
                                    {
                                        if (win.Tou != rootCand.Tou) //in case the score point lies on the half edge from own source triangle 
                                        {
                                            return rootCand;
                                        }
                                        else
                                        {
                                            throw new Exception("wrong parent window");
                                        }
                                    }
                                }
                                if (rootCand.P1 == srcIdx)
                                {
                                    // At the P1 end the match uses a tolerance scaled by the edge
                                    // length, while the P0 end uses LooseEps directly.
                                    if (Math.Abs(rootCand.End1.B - Model.EdgeLength((uint)rootCand.P0, (uint)rootCand.P1)) < Model.EdgeLength((uint)rootCand.P0, (uint)rootCand.P1) * Window.LooseEps)
                                    {
                                        if (win.Tou != rootCand.Tou)
                                        {
                                            return rootCand;
                                        }
                                        else
                                        {
                                            throw new Exception("wrong parent window");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No parent was found; BackTrackPath treats null as a broken trace and throws.
                    return null;
                }
            }

            // Frame of the child's edge: P0 at (0, 0), P1 at (edgeLength, 0), and the third vertex
            // at intersect with y ≥ 0. pos, the last path point, is placed in this frame, and the
            // line from it through the window source is extended back to the triangle's two other
            // edges.
            Point2D localCoord = GetTriangleCoordinate((uint)win.Tou, edgeIdx, pos);
            double px = localCoord.X, py = localCoord.Y;

            //intersection of line from window source to the end 0 
            HVector pEnd0 = EdgeTrackIntersection(px, py, win.Source.X, win.Source.Y, left.X, intersect.X, intersect.Y);

            //convert the new Point2D into b parameter which is the position on the edge
            HVector v = intersect - left;
            // b0 is the left edge's extent along n, and b is the crossing's, both measured from
            // P0.
            HVector n = v.Normal;
            //b0 and b
            double nrml0 = n.Dot(left);
            double b0 = n.Dot(intersect) - nrml0;
            double b = n.Dot(pEnd0) - nrml0;

            //propagate backwards is within suitable range
            if (IsParameterInsideBound(b0, b))
            {
                // The crossing lies on edge P0→srcIdx. pos moves to the 3D point at distance b
                // from P0 along that edge, and the parent is the window across this edge on the
                // other triangle whose range holds b.
                pos = Model[(uint)win.P0] + (Model[(uint)srcIdx] - Model[(uint)win.P0]).Normal * b;

                //check common faces for the parent window
                foreach (uint parTri in Model.GetCommonTriangles((uint)win.P0, (uint)srcIdx))
                {
                    if (parTri != win.Tou)
                    {
                        //find the window which contains the bounds found
                        Window parent = GetWindow(parTri, Model.GetOrderInTriangle((uint)win.P0, parTri), b);

                        if (parent != null)
                        {
                            return parent;
                        }
                    }
                }
            }

            //intersection of line from window source to the end 1
            HVector pEnd1 = EdgeTrackIntersection(px, py, win.Source.X, win.Source.Y, right.X, intersect.X, intersect.Y);

            //convert the new Point2D into b parameter which is the position on the edge
            HVector v2 = right - intersect;
            HVector n2 = v2.Normal;
            //b0 and b
            double nrml2 = n2.Dot(intersect);
            double b02 = n2.Dot(right) - nrml2;
            double b2 = n2.Dot(pEnd1) - nrml2;

            //propagate backwards is within suitable range
            if (IsParameterInsideBound(b02, b2))
            {
                // Otherwise the crossing lies on edge srcIdx→P1, measured from srcIdx. The parent
                // lookup starts the edge at srcIdx's slot in the other triangle, so b2 is measured
                // from the same end as the parent's parameter.
                pos = Model[(uint)srcIdx] + (Model[(uint)win.P1] - Model[(uint)srcIdx]).Normal * b2;

                //check common faces for the parent window
                foreach (uint parTri in Model.GetCommonTriangles((uint)win.P1, (uint)srcIdx))
                {
                    if (parTri != win.Tou)
                    {
                        //find the window which contains the bounds found
                        Window parent = GetWindow(parTri, Model.GetOrderInTriangle((uint)srcIdx, parTri), b2);

                        if (parent != null)
                        {
                            return parent;
                        }
                    }
                }
            }
            // Neither edge yields a parent window holding the crossing.
            return null;
        }

        /// <summary>
        /// Closed range [0, end], widened by LooseEps on both sides.
        /// </summary>
        private static bool IsParameterInsideBound(double end, double parameter)
        {
            return -Window.LooseEps <= parameter && parameter <= end + Window.LooseEps;
        }

        /// <summary>
        /// the intersection of line from px, py to sx, sy and line threw e0,0 and tx, ty
        /// </summary>
        /// <param name="px"></param>
        /// <param name="py"></param>
        /// <param name="sx"></param>
        /// <param name="sy"></param>
        /// <param name="e0"></param>
        /// <param name="tx"></param>
        /// <param name="ty"></param>
        /// <returns></returns>
        internal static HVector EdgeTrackIntersection(double px, double py, double sx, double sy, double e0, double tx, double ty)
        {

            //convert point and line to ax + by = c
            double a = sy - py;
            double b = -(sx - px);
            double c = -py * sx + px * sy;

            double a1 = ty;
            double b1 = -(tx - e0);
            double c1 = e0 * ty; // since ty*x - (tx - e0)*y = ty*e0

            double determinant = a * b1 - a1 * b;
            if (determinant == 0) // no intersect, should not happen
            {
                // Parallel lines return a point at Single.MaxValue in both x and y.
                return new HVector(Single.MaxValue, Single.MaxValue, 0, 1);
            }

            // Cramer's rule on the two line equations. For p (2, −2), s (2, 2), e0 0 and t (4, 4),
            // the lines x = 2 and y = x meet at (2, 2).
            return new HVector((c * b1 - c1 * b) / determinant, (a * c1 - a1 * c) / determinant, 0, 1);

        }

        internal Window GetWindow(uint triIndex, byte edge, double b)
        {
            // Vertex indices of the given edge in the triangle's stored order. A window matches
            // only with P0 and P1 in that same order and with b inside its range within LooseEps;
            // the first match is returned.
            int vertexIdx0 = Model.IndexArray[(int)(triIndex * 3 + edge)], vertexIdx1 = Model.IndexArray[(int)(triIndex * 3 + (edge + 1) % 3)];
            if (windowOnTriangle.ContainsKey((int)triIndex))
            {
                foreach (Window win in windowOnTriangle[(int)triIndex])
                {
                    if (win.P0 == vertexIdx0 && win.P1 == vertexIdx1)
                    {
                        if (win.WithinBound(b))
                        {
                            return win;
                        }
                    }
                }
            }

            return null;
        }
        #endregion

        #region helper funtions
        /// <summary>
        /// Get triangle cooridnate of parent j_{i-1} given: global coord of j_i, local coord of j_i, local coord of intersection point p_i
        /// </summary>
        /// <param name="triIndex"></param>
        /// <param name="edge"></param>
        /// <returns></returns>
        public Point2D DevelopeTriangleForBT(uint triIndex, byte edge)
        {
            //the three edges, in the ascending order,
            double[] e = new double[3];
            // e[2] is the apex's distance from vertex edge, so GetV2ForBT places vertex edge at
            // (0, 0), the next vertex at (e[0], 0), and the third vertex above the axis, on the
            // side where window sources lie.
            e[0] = Model.EdgeLength((uint)Model.IndexArray[(int)(triIndex * 3 + edge)], (uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 1) % 3)]);
            e[1] = Model.EdgeLength((uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 1) % 3)], (uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 2) % 3)]);
            e[2] = Model.EdgeLength((uint)Model.IndexArray[(int)(triIndex * 3 + (edge + 2) % 3)], (uint)Model.IndexArray[(int)(triIndex * 3 + edge)]);

            return GetV2ForBT(e);
        }

        private Point2D GetV2ForBT(IList<double> e)
        {
            // Law of cosines: x is the foot of the apex on the base and y its height. Base 4 with
            // e[2] 3 and e[1] 5 gives (0, 3).
            double x = 0.5 * (e[0] + (e[2] * e[2] - e[1] * e[1]) / e[0]);
            double temp = e[2] * e[2] - x * x;
            // Squared heights slightly below zero from rounding, which occur for points on the
            // base line, are set to 0.
            if (-Window.LooseEps <= temp && temp < 0)
            {
                temp = 0;
            }
            double y = Math.Sqrt(temp);
            return new Point2D(x, y);
        }
        #endregion

        #region unsupported
        public IPolyline2 GetCurve(NurbsCurve curve, int segmentCount)
        {
            // NURBS input is not supported by this factory.
            throw new NotSupportedException();
        }
        #endregion


        #region inner class WindowBoundary
        /// <summary>
        /// class to represent an end of a window 
        /// </summary>
        internal struct WindowBoundary : IComparable
        {
            /// <summary>
            /// the void warped distance from pseudo source to this end
            /// </summary>
            public double B { get; }

            /// <summary>
            /// create a new WindowBoundary instance with specified b
            /// </summary>
            public WindowBoundary(double b)
            {
                B = b;
            }

            public WindowBoundary(WindowBoundary boundary)
                : this(boundary.B)
            {
            }

            public override string ToString()
            {
                return string.Format("b = {0:G6}", B);
            }

            public override bool Equals(object obj)
            {
                // Equality is tolerance-based, through CompareTo.
                return CompareTo(obj) == 0;
            }

            public override int GetHashCode()
            {
                return B.GetHashCode();
            }

            public static explicit operator double(WindowBoundary boundary)
            {
                return boundary.B;
            }

            public int CompareTo(object obj)
            {
                // obj is unboxed, so only WindowBoundary arguments are accepted.
                var w = (WindowBoundary)obj;

                // Values closer than LooseEps compare equal, for example 1.0 and 1.0 + 1e-12;
                // otherwise the smaller B sorts first.
                if (Math.Abs(B - w.B) < Window.LooseEps)
                {
                    return 0;
                }

                return (B < w.B) ? -1 : 1;
            }

            public static bool operator ==(WindowBoundary end0, WindowBoundary end1)
            {
                return end0.CompareTo(end1) == 0;
            }

            public static bool operator !=(WindowBoundary end0, WindowBoundary end1)
            {
                return end0.CompareTo(end1) != 0;
            }

            public static bool operator >(WindowBoundary end0, WindowBoundary end1)
            {
                return end0.CompareTo(end1) == 1;
            }

            public static bool operator <=(WindowBoundary end0, WindowBoundary end1)
            {
                // Defined as "not greater", so a value within LooseEps above the other still
                // counts as <=.
                return !(end0 > end1);
            }

            public static bool operator <(WindowBoundary end0, WindowBoundary end1)
            {
                return end0.CompareTo(end1) == -1;
            }

            public static bool operator >=(WindowBoundary end0, WindowBoundary end1)
            {
                return !(end0 < end1);
            }

        }

        #endregion

        #region inner class Window
        internal class Window : IComparable
        {
            #region private constant
            /// <summary>
            /// Tolerance shared by all windows and by the factory's geometric tests; as a static
            /// mutable field, changing it affects every comparison.
            /// </summary>
            internal static double LooseEps = 1e-10;
            #endregion

            #region private fields
            private WindowBoundary end0, end1;
            private float minD, maxD;
            #endregion

            #region constructor

            public Window(int p0, int p1, int tou)
            {
                // A window needs two distinct edge vertices.
                if (p0 == p1)
                {
                    throw new ArgumentException("Window: p0 == p1");
                }

                P0 = p0;
                P1 = p1;
                Tou = tou;
            }

            public Window(WindowBoundary end0, WindowBoundary end1, double d0,
                double d1, double sigma, int p0, int p1, int tou, double accumlatedErr)
                : this(p0, p1, tou)
            {
                CheckDistanceValidity(end0.B, end1.B, d0, d1);
                End0 = end0;
                End1 = end1;
                Sigma = sigma;
                // Source x from the two distances: with ends 0 and 4, d0 3 and d1 5, x = 0.5·(4 +
                // (9 − 25)/4) = 0. Equal distances short-cut to the midpoint.
                double x = (Math.Abs(d0 - d1) <= LooseEps) ?
                   0.5f * (End0.B + End1.B) :
                   0.5f * (End0.B + End1.B + (d0 * d0 - d1 * d1) / (End1.B - End0.B));
                // Height from d0. Abs keeps the root real when rounding makes the square slightly
                // negative, and the source always gets y ≥ 0; the example gives (0, 3).
                double y = Math.Sqrt(Math.Abs(d0 * d0 - (x - End0.B) * (x - End0.B)));
                Source = new Point2D(x, y);
                SetMinMax();
                AccumlatedErr = accumlatedErr;
            }

            /// <summary>
            /// Takes an already known source, as used for split pieces that keep their window's
            /// source; no triangle check is made.
            /// </summary>
            public Window(Point2D source, double b0, double b1, double sigma, int p0, int p1, int tou, double accumlatedErr) : this(p0, p1, tou)
            {
                End0 = new WindowBoundary(b0);
                End1 = new WindowBoundary(b1);
                Sigma = sigma;
                Source = source;
                SetMinMax();
                AccumlatedErr = accumlatedErr;
            }

            /// <summary>
            /// Check whether new windows can form a triangle
            /// </summary>
            /// <param name="b0"></param>
            /// <param name="b1"></param>
            /// <param name="d0"></param>
            /// <param name="d1"></param>
            public static void CheckDistanceValidity(double b0, double b1, double d0, double d1)
            {
                // Throws unless d0, d1 and the window width satisfy the triangle inequality within
                // LooseEps, so a source on the edge's line passes despite rounding; 1, 1 and 3 fails.
                double[] results = new double[] { d0, d1, Math.Abs(b1 - b0) };
                double max = results.Max();
                if (results.Sum() - max < max - LooseEps)
                {
                    string error = $"b0:{b0}, b1:{b1}, d0:{d0}, d1:{d1} don't form a triangle";
                    throw new ArgumentException(error);
                }
            }

            private void SetMinMax()
            {
                // Cached because CompareTo and the bound estimates read MinD; the End setters call
                // this again after every trim.
                minD = GetMin();
                maxD = GetMax();
            }
            private float GetMax()
            {
                // The end farther from the source's foot gives the maximum: ends 0 and 4 with
                // source x 3 give the distance at End0.
                if (Source.X > 0.5 * (End0.B + End1.B))
                {
                    return (float)GetDistance(End0.B);
                }
                return (float)GetDistance(End1.B);
            }
            private float GetMin()
            {
                // If the foot lies left of the window, the nearest point is End0; if right of it,
                // End1; otherwise the perpendicular height plus Sigma. Source (5, 3) on [0, 4]
                // gives √10 + Sigma.
                if (Source.X < End0.B)
                {
                    return (float)GetDistance(End0.B);
                }
                if (Source.X > End1.B)
                {
                    return (float)GetDistance(End1.B);
                }
                return (float)(Source.Y + Sigma);
            }

            #endregion

            #region public properties
            internal double Sigma { get; }
            internal int P0 { get; }
            internal int P1 { get; }
            internal int Tou { get; }
            /// <summary>
            /// Cleared when an overlap or merge supersedes this window; ProProcess skips such
            /// windows and CheckExisting stops on them.
            /// </summary>
            public bool ToPropagate { get; set; } = true;
            public Point2D Source { get; }

            /// <summary>
            /// Every assignment recomputes MinD and MaxD.
            /// </summary>
            public WindowBoundary End0
            {
                get => end0;
                set
                {
                    end0 = value;
                    SetMinMax();
                }
            }

            public WindowBoundary End1
            {
                get => end1;
                set
                {
                    end1 = value;
                    SetMinMax();
                }
            }

            /// <summary>
            /// accumulated mergering error
            /// </summary>
            public double AccErr => AccumlatedErr;
            public double AccumlatedErr { get; protected set; }
            public float MaxD => maxD;
            public float MinD => minD;
            #endregion

            public override bool Equals(object obj)
            {
                // First test: ends within LooseEps, and distance functions agreeing within
                // LooseEps at 11 evenly spaced points from 0% to 100% of the span.
                Window other = (Window)obj;
                if (Math.Abs(End0.B - other.End0.B) <= LooseEps && Math.Abs(End1.B - other.End1.B) <= LooseEps)
                {
                    bool same = true;
                    for (short i = 0; i <= 10; i++)
                    {
                        //compare at 10% increment of distance to guess they are same window for 10 times
                        double eqChk = End0.B + (End1.B - End0.B) * i * .1;
                        if (Math.Abs(GetDistance(eqChk) - other.GetDistance(eqChk)) > LooseEps)
                        {
                            same = false;
                            break;
                        }
                    }
                    if (same)
                    {
                        return true;
                    }
                }
                // Fallback: the same edge in either vertex order, tolerance-equal ends, and Sigma
                // within LooseEps.
                if (!OnSameEdge(other))
                {
                    return false;
                }
                if (!End0.Equals(other.End0))
                {
                    return false;
                }
                if (!End1.Equals(other.End1))
                {
                    return false;
                }
                if (Math.Abs(Sigma - other.Sigma) > LooseEps)
                {
                    return false;
                }

                return true;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// distance from source (global position) to point on the window (one dimentional local position, on window line)
            /// </summary>
            /// <param name="px"></param>
            /// <returns></returns>
            public double GetDistance(double px)
            {
                // Straight distance from the unfolded source to (px, 0), plus Sigma; source (0,
                // 3), px 4 and Sigma 1 give 6.
                return Math.Sqrt((Source.X - px) * (Source.X - px) + Source.Y * Source.Y) + Sigma;
            }

            /// <summary>
            /// whether new window is a neighbor window, which is propagated to access the same edge but not share any parameter space
            /// </summary>
            /// <param name="neighbor">neighbor window</param>
            /// <returns></returns>
            public bool Overlaps(Window neighbor)
            {
                if (OnSameEdge(neighbor))
                {
                    // Strict comparison, so windows sharing only an end point do not overlap: [0,
                    // 2] and [2, 5] give false.
                    return Math.Max(End0.B, neighbor.End0.B) < Math.Min(End1.B, neighbor.End1.B);
                }
                return false;
            }

            /// <summary>
            /// check non-trivial window
            /// </summary>
            /// <returns></returns>
            public bool IsOpen()
            {
                // Uses the tolerant comparison, so a window narrower than LooseEps counts as
                // closed.
                return End1 > End0;
            }

            /// <summary>
            /// whether two windows are propagated from the same edge instead of same position
            /// </summary>
            /// <param name="neighbor"></param>
            /// <returns></returns>
            public bool OnSameEdge(Window neighbor)
            {
                // Same edge, in either vertex order.
                return P0 == neighbor.P0 && P1 == neighbor.P1 || P0 == neighbor.P1 && P1 == neighbor.P0;
            }
            /// <summary>
            /// check whether a surface hit is within current parameter space
            /// </summary>
            /// <param name="px"></param>
            /// <returns></returns>
            public bool WithinBound(double px)
            {
                // Closed range, with LooseEps slack at each end.
                if (End0.B <= px && px <= End1.B)
                {
                    return true;
                }

                if (Math.Abs(End0.B - px) < LooseEps)
                {
                    return true;
                }

                if (Math.Abs(px - End1.B) < LooseEps)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// check whether two windows are from the same source triangle
            /// </summary>
            /// <param name="neighbor"></param>
            /// <returns></returns>
            public bool AreSameDirection(Window neighbor)
            {
                // Same host triangle.
                return Tou == neighbor.Tou;
            }

            /// <summary>
            /// check whether two windows can be merged
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool EligibleToMerge(Window other)
            {
                if (!OnSameEdge(other))
                {
                    return false;
                }

                if (!AreSameDirection(other))
                {
                    return false;
                }
                //must merge in the same order
                if (P0 != other.P0 || P1 != other.P1)
                {
                    return false;
                }

                // Adjacent in order: this window must end where the other starts, within LooseEps.
                if (End1 != other.End0)
                {
                    return false;
                }

                if (!ToPropagate || !other.ToPropagate)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// get max error of _merged range, for window 'this', fail quickly if error > _max Dist 
            /// both this and _merged have same parent windows, and sigma
            /// </summary>
            /// <param name="merged"></param>
            /// <param name="maxErr"></param>
            /// <returns></returns>
            internal bool CheckMergerError(Window merged, ref double maxErr)
            {
                //max error occurrs at either of 3 spots
                //caclulate these positions
                double r0, r1;
                // r0 and r1 are the candidate spots where the gap between the two distance
                // functions peaks; they are sampled only when they fall inside this window, in
                // addition to both ends.
                GetMaxDiscrepancy(merged, out r0, out r1);
                double errDist = 0;
                GetErrorAt(merged, End0.B, ref maxErr, ref errDist);
                GetErrorAt(merged, End1.B, ref maxErr, ref errDist);
                if (End0.B <= r0 && r0 <= End1.B)
                {
                    GetErrorAt(merged, r0, ref maxErr, ref errDist);
                }
                if (End0.B <= r1 && r1 <= End1.B)
                {
                    GetErrorAt(merged, r1, ref maxErr, ref errDist);
                }
                //accumulate merge error
                if ((merged.AccumlatedErr + maxErr) / errDist > 0.5)
                {
                    // Rejects when the stored error plus the largest gap exceeds half of this
                    // window's distance at that gap. maxErr is shared across calls, so the second
                    // window's check starts from the first window's largest gap.
                    return false;
                }
                return true;
            }

            /// <summary>
            /// min distance between 'this' window and _merged window at locus px 
            /// </summary>
            /// <param name="merged"></param>
            /// <param name="x"></param>
            /// <param name="maxErr"></param>
            /// <param name="Dist"></param>
            private void GetErrorAt(Window merged, double x, ref double maxErr, ref double Dist)
            {
                // Records the larger absolute gap, together with this window's distance where it
                // occurs.
                double temp1 = GetDistance(x);
                double temp2 = merged.GetDistance(x);
                if (maxErr < Math.Abs(temp1 - temp2))
                {
                    maxErr = Math.Abs(temp1 - temp2);
                    Dist = temp1;
                }
            }

            /// <summary>
            /// Safe distances equal: distance between these two windows is at least LooseEps
            /// </summary>
            /// <param name="other"></param>
            /// <param name="r1"></param>
            /// <param name="r2"></param>
            internal void GetMaxDiscrepancy(Window other, out double r1, out double r2)
            {
                // Closed-form roots r1 and r2 of a quadratic in x whose coefficients come from
                // both sources.
                double ba = other.Source.Y * other.Source.Y - Source.Y * Source.Y;
                double bb = other.Source.X * Source.Y * Source.Y - Source.X * other.Source.Y * other.Source.Y;
                double bc = Math.Abs((other.Source.X - Source.X) * other.Source.Y * Source.Y);
                r1 = (-bb - bc) / ba;
                r2 = (-bb + bc) / ba;
            }

            /// <summary>
            /// Find the point where the distance function of on surface source point changes: 
            /// aka the piont x on the window width that any point in front of x choose curSource as the parent and 
            /// any point behind x choose other as the parent
            /// </summary>
            public double GetEqualDistancePoint(Window other)
            {
                //if sigma is same, there there can be only one number, which the functions are equal
                double x1;
                // Exact equality of Sigma selects the linear case.
                if (Sigma == other.Sigma)
                {
                    if (other.Source.X - Source.X == 0)
                    {
                        if (Source.Y == other.Source.Y)
                        {
                            // Identical sources: the distance functions agree everywhere, and the
                            // source x is returned.
                            return Source.X;
                        }
                        else
                        {
                            // Same foot but different heights gives no crossing, and +∞ places the
                            // cut outside every overlap.
                            return double.PositiveInfinity;
                        }
                    }
                    else
                    {
                        // Equal Sigma: solves |x − s0|² = |x − s1|² for x; sources (0, 3) and (4,
                        // 3) give (25 − 9)/8 = 2.
                        x1 = -(Source.X * Source.X + Source.Y * Source.Y - (other.Source.X * other.Source.X + other.Source.Y * other.Source.Y)) /
                            (2 * (other.Source.X - Source.X));
                        return x1;
                    }
                }
                double a = other.Source.X - Source.X;
                double b = other.Sigma - Sigma;
                double c = Source.X * Source.X + Source.Y * Source.Y -
                    (other.Source.X * other.Source.X + other.Source.Y * other.Source.Y) -
                    b * b;
                // Different Sigma: the equality, with its square roots removed, becomes a
                // quadratic in x with these coefficients.
                double quadA = (a + b) * (a - b);
                double quadB = c * a + 2 * other.Source.X * b * b;
                double quadC = 0.25 * c * c - (other.Source.X * other.Source.X + other.Source.Y * other.Source.Y) * b * b;
                if (quadA != 0)
                {
                    var quad = new QuadraticSolver(quadA, quadB, quadC);
                    x1 = quad.Root0.Real;
                    double x2 = quad.Root1.Real;

                    // Removing roots can add a false solution, so Root0 is kept if the distances
                    // agree there within LooseEps; otherwise Root1 is taken.
                    if (Math.Abs(GetDistance(x1) - other.GetDistance(x1)) < LooseEps)
                    {
                        x2 = x1;
                    }
                    else
                    {
                        x1 = x2;
                    }
                }
                else
                {
                    // Degenerate quadratic: the linear root is used.
                    x1 = -quadC / quadB;
                }
                return x1;
            }

            public override string ToString()
            {
                return $"End0: {End0}\tEnd1: {End1}\tSigma: {Sigma:G6}\tp0: {P0}, p1: {P1}, Tou: {Tou}";
            }

            /// <summary>
            /// t0 t1 local coord on edge in 2d coordinate b: parameter on window logged into window line
            /// </summary>
            /// <param name="t0"></param>
            /// <param name="t1"></param>
            /// <param name="b"></param>
            internal Point2D GetIntersection(Point2D t0, Point2D t1, WindowBoundary b, byte side)
            {
                if (Source.Y != 0)
                {
                    // t is the target edge's endpoint on the parent's axis: (0, 0) for the left
                    // edge and (edge length, 0) for the right edge.
                    double t = 0 == t0.Y ? t0.X : t1.X;
                    double a = Source.X - b.B;
                    double d = t1.Y - t0.Y;
                    double f = t1.X - t0.X;
                    double denom = a / Source.Y - f / d;
                    if (denom != 0)
                    {
                        double temp = (t - b.B) / denom;
                        // Where the line from the source through (b, 0) meets the target edge's
                        // line. Source (2, 2), b 1 and a left edge from (0, 0) to (2, −2) give
                        // denom 1.5, y −2/3 and x 2/3.
                        return new Point2D((Source.Y * b.B + a * temp) / Source.Y, temp);
                    }
                    else
                    {
                        // Parallel lines: the target end matching this boundary is returned.
                        if (b == End0)
                        {
                            return t0;
                        }
                        return t1;
                    }
                }
                else
                {
                    // Source on the axis: the ray runs along it, so the chosen end depends on
                    // which side of b the source lies.
                    if (Source.X > b.B)
                    {
                        return t0;
                    }
                    return t1;
                }
            }

            /// <summary>
            /// sign of the parameter line through window source and a boundary _b, zero if line through the source position and the boundary position
            /// </summary>
            /// <param name="pt"></param>
            /// <param name="b"></param>
            /// <returns></returns>
            internal double SignFunction(Point2D pt, WindowBoundary b)
            {
                // Cross-product sign of pt against the line through (b, 0) and the source; zero on
                // the line.
                return (pt.X - b.B) * Source.Y - (Source.X - b.B) * pt.Y;
            }

            internal bool CheckSameSide(Point2D pt, WindowBoundary b, double another)
            {
                // True when pt lies on the same side of that line as the axis point (another, 0),
                // or on the line, given a source above the axis.
                return ((pt.X - b.B) * Source.Y - (Source.X - b.B) * pt.Y) * (another - b.B) >= 0;
            }

            /// <summary>
            /// propagate window to left, window knows which vertices is on the left and right
            /// input are the 2D position for vertex of the neighbor triangle
            /// </summary>
            /// <param name="t0">start point of the target edge in PARENT's coordinate</param>
            /// <param name="t1">end point of the target edge in PARENT's coordinate</param>
            public Window PropagateToLeftEdge(int newTou, int newP0, int newP1, Point2D t0, Point2D t1)
            {
                //get local 2d position of end0 and end1 on the window on bridge line
                Point2D end0 = GetIntersection(t0, t1, End0, 0), end1 = GetIntersection(t0, t1, End1, 0);

                //b and v's local 2d position on the axis through t0 and t1
                double b = (t1 - t0).Length;
                // Children are parameterized along the target edge from t0; b0 and b1 are the
                // projections of the two ray crossings onto it.
                HVector dir = (t1 - t0).Normal;
                double b0 = (end0 - t0).Dot(dir);
                //let b to be the position on the bridge for the propagated window
                double b1 = (end1 - t0).Dot(dir);

                // The End0 ray must hit the left edge within LooseEps; otherwise no part of the
                // window reaches that edge.
                if (b0 < -LooseEps || b0 > b + LooseEps)
                {
                    return null;
                }


                // The End1 ray misses. If the apex t1 lies on End1's side of the End0 ray, the
                // window covers the edge up to the apex and b1 is clamped to the edge length;
                // otherwise there is no child.
                if (b1 < 0 || b1 > b)
                {
                    double temp = SignFunction(new Point2D(End1.B, 0), End0);
                    temp = SignFunction(t1, End0);
                    if (CheckSameSide(t1, End0, End1.B))
                    {
                        b1 = b;
                    }
                    else
                    {
                        return null;
                    }
                }

                // End points are rebuilt on the edge from the clamped parameters.
                end0 = t0 + dir * b0;
                end1 = t0 + dir * b1;
                if (b1 > b0)
                {
                    WindowBoundary f = new WindowBoundary(b0), g = new WindowBoundary(b1);
                    double h = (end0 - Source).Length, id = (end1 - Source).Length;
                    try
                    {
                        CheckDistanceValidity(f.B, g.B, h, id);
                    }
                    catch (Exception)
                    {
                    }
                    // The distances from the unfolded source to the new ends let the constructor
                    // re-place the source in the child edge's frame, above its axis; Sigma and the
                    // error carry over.
                    return new Window(f, g, (end0 - Source).Length, (end1 - Source).Length, Sigma, newP0, newP1, newTou, AccErr);
                }

                return null;
            }

            /// <summary>
            /// propagate window to right, window knows which vertices is on the left and right
            /// input are the 2D position for vertex of the neighbor triangle
            /// </summary>
            /// <param name="t0">start point of the target edge in PARENT's coordinate</param>
            /// <param name="t1">end point of the target edge in PARENT's coordinate</param>
            public Window PropagateToRightEdge(int newTou, int newP0, int newP1, Point2D t0, Point2D t1)
            {
                // Mirror of PropagateToLeftEdge, for the edge from the apex t0 to P1's position
                // t1.
                Point2D end0 = GetIntersection(t0, t1, End0, 1), end1 = GetIntersection(t0, t1, End1, 1);
                double length = (t1 - t0).Length;
                HVector dir = (t1 - t0).Normal;
                double b0 = (end0 - t0).Dot(dir), b1 = (end1 - t0).Dot(dir);

                // The End0 ray misses. If the apex t0 lies on End0's side of the End1 ray, b0 is
                // clamped to 0; otherwise there is no child.
                if (b0 < 0 || b0 > length)
                {
                    double temp = SignFunction(new Point2D(End0.B, 0), End1);
                    temp = SignFunction(t0, End1);
                    if (CheckSameSide(t0, End1, End0.B))
                    {
                        b0 = 0;
                    }
                    else
                    {
                        return null;
                    }
                }

                // The End1 ray must hit the right edge within LooseEps.
                if (b1 < -LooseEps || b1 > length + LooseEps)
                {
                    return null;
                }

                end0 = t0 + dir * b0;
                end1 = t0 + dir * b1;
                // Only a child of positive width is created.
                if (b1 > b0)
                {
                    WindowBoundary b = new WindowBoundary(b0), c = new WindowBoundary(b1);
                    double temp1 = (end0 - Source).Length, temp2 = (end1 - Source).Length;
                    try
                    {
                        CheckDistanceValidity(b.B, c.B, temp1, temp2);
                    }
                    catch (Exception)
                    {

                    }
                    return new Window(b, c, temp1, temp2, Sigma, newP0, newP1, newTou, AccErr);
                }

                return null;
            }

            public bool EqualBoundary(Window win1)
            {
                // Both ends equal within LooseEps.
                return End0 == win1.End0 && win1.End1 == End1;
            }

            public bool FullyContains(Window win1)
            {
                // Strictly inside at both ends, by more than LooseEps.
                return End0 < win1.End0 && win1.End1 < End1;
            }

            public int CompareTo(object obj)
            {
                // Orders windows by their cached minimum distance.
                return minD.CompareTo(((Window)obj).MinD);
            }
        }

        #endregion

        #region MergedWindow

        /// <summary>
        /// A window that replaces two adjacent windows with one approximate source; it keeps both
        /// inputs as Parent0 and Parent1.
        /// </summary>
        internal class MergedWindow : Window
        {

            #region Initialization

            public MergedWindow(Window parent0, Window parent1, WindowBoundary end0, WindowBoundary end1,
                       double d0, double d1, double mergedSigma, int p0, int p1, int tou, double accError) :
                       base(end0, end1, d0, d1, mergedSigma, p0, p1, tou, accError)
            {
                Parent0 = parent0;
                Parent1 = parent1;
            }


            public Window Parent0 { get; }

            public Window Parent1 { get; }
            #endregion

            #region Approximately Merge 
            /// <summary>
            /// With NewBB and NewCC, gives the coefficients of sy² = aa·σ² + bb·σ + cc for a source
            /// whose distances match d0 and d1 at the merged ends, where invAlpha = (d1 − d0)/(b1 −
            /// b0).
            /// </summary>
            internal static double NewAA(double invAlpha)
            {
                return (1.0 - invAlpha * invAlpha);
            }

            internal static double NewBB(double b0, double b1, double d0, double d1, double invAlpha)
            {
                return (d1 + d0) * (-1.0 + invAlpha * invAlpha);
            }

            internal static double NewCC(double b0, double b1, double d0, double d1, double invAlpha)
            {
                return -0.25 * (b1 - b0) * (b1 - b0) + 0.5 * (d1 * d1 + d0 * d0) - 0.25 * (d1 + d0) * (d1 + d0) * (invAlpha * invAlpha);
            }

            /// <summary>
            /// Returns the smallest σ ≥ 0 at which that quadratic is non-negative, so that sy is
            /// real: for a &gt; 0 the quadratic is non-negative outside [root0, root1], and for a
            /// &lt; 0 inside it. With a &gt; 0, roots 1 and 5 give 0, and roots −1 and 5 give 5.
            /// </summary>
            internal static double FindSmallestSigma(double a, double b, double sqrtDelta)
            {
                double root0, root1;
                if (a > 0.0)
                {
                    root0 = (-b - sqrtDelta) / (2.0 * a);
                    root1 = (-b + sqrtDelta) / (2.0 * a);
                    if (root0 >= 0.0)
                    {
                        return 0.0;
                    }
                    else
                    {
                        if (root0 < 0.0 && root1 > 0.0)
                        {
                            return root1;
                        }
                        else
                        {
                            return 0.0;
                        }
                    }
                }
                else
                {
                    root0 = (-b + sqrtDelta) / (2.0 * a);
                    root1 = (-b - sqrtDelta) / (2.0 * a);
                    if (root0 >= 0.0)
                    {
                        return root0;
                    }
                    else
                    {
                        if (root0 < 0.0 && 0.0 < root1)
                        {
                            return 0.0;
                        }
                        else
                        {
                            // a < 0 with both roots negative: no σ ≥ 0 works, and ApproMerge
                            // catches this and skips the merge.
                            throw new InvalidOperationException("No suitable sigma found");
                        }
                    }
                }
            }

            //for both SigmaMinusB > 0 and < 0
            internal static double mergedSqrtDelta(double b0, double b1, double d0, double d1)
            {
                // Square root of bb² − 4·aa·cc, which simplifies to (b1 − b0)²·(1 − invAlpha²)²,
                // hence |(b1 − b0) − (d1 − d0)²/(b1 − b0)|.
                return Math.Abs(b1 - b0 - (d1 - d0) * (d1 - d0) / (b1 - b0));
            }

            internal static void FindMergedSxSySigma(double b0, double b1, double d0, double d1, out Point2D s, out double sigma)
            {
                //invariance: (b1 - b0) != 0
                double invAlpha = (d1 - d0) / (b1 - b0);
                double aa = NewAA(invAlpha);
                double bb = NewBB(b0, b1, d0, d1, invAlpha);
                double cc = NewCC(b0, b1, d0, d1, invAlpha);
                sigma = FindSmallestSigma(aa, bb, mergedSqrtDelta(b0, b1, d0, d1));
                // Merged source: ends 0 and 4 with d0 = d1 = 3 give aa 1, bb −6, cc 5, roots 1 and
                // 5, σ 0, and source (2, √5), which is 3 from both ends.
                s = new Point2D((sigma - 0.5 * (d1 + d0)) * (d1 - d0) / (b1 - b0) + 0.5 * (b1 + b0), Math.Sqrt(aa * sigma * sigma + bb * sigma + cc));
            }

            internal static double betaOverAlpha(double b0, double b1, double d0, double d1)
            {
                // Offset m used by ApproMerge's range test; for the example above it is −2.
                return -0.5 * (b1 + b0) + 0.5 * (d1 + d0) * (d1 - d0) / (b1 - b0);
            }

            /// <summary>
            /// merge two windows to a new window
            /// </summary>
            /// <param name="left"></param>
            /// <param name="right"></param>
            /// <returns></returns>
            internal static MergedWindow ApproMerge(Window left, Window right)
            {
                //get refined geodesics curve:minimize traveling path in each window
                if (left.End0 > right.End0)
                {
                    // Orders the pair so that left starts first.
                    return ApproMerge(right, left);
                }

                // Only adjacent windows on the same edge, in the same order and on the same
                // triangle, with both still propagating, are merged.
                if (!left.EligibleToMerge(right))
                {
                    return null;
                }

                // The merged window must reproduce the outer distances: left's at its start and
                // right's at its end.
                double d0 = left.GetDistance(left.End0.B);
                double d1 = right.GetDistance(right.End1.B);
                try
                {
                    Point2D s;
                    double sigma;
                    FindMergedSxSySigma(left.End0.B, right.End1.B, d0, d1, out s, out sigma);
                    double m = betaOverAlpha(left.End0.B, right.End1.B, d0, d1);
                    double invAlpha = (d1 - d0) / (right.End1.B - left.End0.B);
                    // The merged source's x must lie between −m and d0·invAlpha − m; the example
                    // gives 2 for both bounds and s.X 2, so it passes.
                    double maxIntersectionPtoEnd0 = Math.Max(-m, (d0 * invAlpha - m));
                    double minIntersectionPtoEnd0 = Math.Min(-m, (d0 * invAlpha - m));
                    //if interesection not involve in the merged window, merging rays not occurs. the three cases in paper
                    if (minIntersectionPtoEnd0 > s.X || s.X > maxIntersectionPtoEnd0)
                    {
                        return null;
                    }

                    //refresh end0 and end1, d0 and d1 for merged window                                  
                    WindowBoundary leftEnd = new WindowBoundary(left.End0), rightEnd = new WindowBoundary(right.End1);
                    // Spans from left's start to right's end on left's edge and triangle. The
                    // distances from s let the constructor rebuild s, and the error starts at the
                    // larger of the two inputs' errors.
                    var merged = new MergedWindow(left, right, leftEnd, rightEnd,
                        Math.Sqrt((s.X - left.End0.B) * (s.X - left.End0.B) + s.Y * s.Y),
                        Math.Sqrt((s.X - right.End1.B) * (s.X - right.End1.B) + s.Y * s.Y), sigma, left.P0, left.P1, left.Tou, Math.Max(left.AccumlatedErr, right.AccumlatedErr));
                    double temp = 0;
                    // temp carries the largest gap from the left check into the right check, and
                    // its final value is added to the merged window's error.
                    if (!left.CheckMergerError(merged, ref temp))
                    {
                        return null;
                    }
                    if (!right.CheckMergerError(merged, ref temp))
                    {
                        return null;
                    }
                    merged.AccumlatedErr += temp;

                    // Both inputs stop propagating once the merge is accepted, but they stay in
                    // the window lists.
                    left.ToPropagate = false;
                    right.ToPropagate = false;

                    return merged;

                }
                //catch quadratic error
                catch (InvalidOperationException)
                {
                    // No valid σ was found, so the windows stay separate.
                    return null;
                }
            }
            #endregion

        }
        #endregion

        /// <summary>
        /// Called by AddToQueue before a window is stored; CheckExisting and NullCheckExisting are
        /// the two strategies.
        /// </summary>
        internal delegate void CheckStrategy(Window input);
        /// <summary>
        /// Applied by ProProcess to each popped window; SearchMergableWindow and NoMergeAttempt are
        /// the two strategies.
        /// </summary>
        internal delegate Window MergeStrategy(Window input);
    }

}
