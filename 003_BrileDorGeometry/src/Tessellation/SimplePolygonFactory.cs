/*
 * Builds simple polygons from planar vertex loops, then splits them into convex pieces and
 * triangles for a mesh. SimplePolygonFactory cleans each added loop and splits it wherever a
 * vertex repeats. It files each piece as an outer or a hole loop by comparing the piece's normal
 * with the factory normal, then merges each hole into its nearest enclosing outer loop.
 * PlanePolygon projects a 3D loop into 2D plane coordinates and runs every geometric test on those
 * projected points, while Split, Eat and the triangle output copy the 3D Original points.
 * ConvexDecomposition cuts repeatedly at reflex vertices, and GetTriangles fans each convex piece
 * around its vertex average.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
namespace BrileDor.Geometry.Tessellation{
    [Obsolete("Use BrileDor.Geometry.Tessellation.TwoDPolygon", false)]
    public class PlanePolygon : Polyline, IPolygonDecomposition {
        /// <summary>
        /// Projects each vertex onto the two directions HVector.GetOrthoDirs returns for normal and
        /// stores the same projected points in the base list and in ProjectedSample. A null loop or
        /// one with fewer than 3 vertices throws.
        /// </summary>
        public PlanePolygon(IPolyline2 data, HVector normal) :
            base(new List<HVector>(), 0) {
            if ((Original = data) == null) {
                throw new ArgumentNullException("PolygonPartitioner" +
                    " polygon is null");
            }
            if (Original.Count < 3) {
                throw new ArgumentException("polygon has less than 3 vertices");
            }

            var (udir, vdir) = HVector.GetOrthoDirs(normal);
            UDir = udir;
            VDir = vdir;
            Nor = normal;
            ReflexIndices = new List<int>();
            ProjectedSample = new List<HVector>();
            foreach (var item in Original) {
                Add(new HVector(UDir.Dot(item), VDir.Dot(item), 0, 1));
                ProjectedSample.Add(new HVector(UDir.Dot(item), VDir.Dot(item), 0, 1));
            }
            // Must follow the projection, since IsReflexPoint reads the projected points through
            // the indexer.
            SearchReflexPoints();
        }
        public IPolyline2 Original { get; }
        public IList<HVector> ProjectedSample { get; }
        protected HVector UDir { get; }
        protected HVector VDir { get; }
        protected HVector Nor { get; }
        /// <summary>
        /// Ascending indices of vertices where the projected boundary turns clockwise; when empty,
        /// RecursiveDecomposition treats the loop as convex.
        /// </summary>
        public IList<int> ReflexIndices { get; }
        public HVector UpVector { get { return new HVector(0, 0, 1, 1); } }
        private void SearchReflexPoints() {
            for (var i = 0; i < Count; i++) {
                if (IsReflexPoint(i)) {
                    ReflexIndices.Add(i);
                }
            }
        }
        /// <summary>
        /// Takes the z of the cross product of the incoming and outgoing edges, wrapping indices
        /// around the loop. Example: (0,0)-&gt;(1,0)-&gt;(1,-1) gives z = -1, so (1,0) is reflex.
        /// </summary>
        internal bool IsReflexPoint(int i) {
            var prev = this[(i - 1 + Count) % Count];
            var dir0 = this[i] - prev;
            var dir1 = this[(i + 1) % Count] - this[i];
            var cross = dir0.Cross(dir1);
            return cross.Dot(UpVector) < 0;
        }
        /// <summary>
        /// Decides by the other loop's first vertex only.
        /// </summary>
        public bool Encloses(PlanePolygon planePolygon) {
            return Encloses(planePolygon.Original[0]);
        }
        /// <summary>
        /// Tests the segment reflexIndex-&gt;candidate against the Count-2 edges that do not touch
        /// reflexIndex, skipping edges that end at candidate. An intersection point inside both
        /// segments' bounding boxes rejects it. candidate may exceed Count and is reduced modulo
        /// Count.
        /// </summary>
        internal bool IsDiagonalViable(int reflexIndex, int candidate) {
            for (var i = reflexIndex + 1; i <= Count + reflexIndex - 2; i++) {
                if (candidate % Count == i % Count ||
                    candidate % Count == (i + 1) % Count) {
                    continue;
                }
                var vertex0 = this[i % Count];
                var vertex1 = this[(i + 1) % Count];
                var pt = TwoDOperation.GetIntersection(vertex0, vertex1,
                    this[reflexIndex], this[candidate % Count]);
                if (TwoDOperation.IsBetweenSegment(vertex0, vertex1, pt) &&
                    TwoDOperation.IsBetweenSegment(this[reflexIndex],
                    this[candidate % Count], pt)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Scans every vertex except reflex and its two neighbours, keeps those left of either edge
        /// meeting at reflex, and returns the closest one IsDiagonalViable accepts. If none
        /// qualifies, result stays -1, and -1 % Count is still -1 in C#, which FindDiagonalPair
        /// checks.
        /// </summary>
        public int GetDiagonalIndex(int reflex) {
            var result = -1;
            double min = float.MaxValue;
            for (var i = reflex + 2; i <= Count + reflex - 2; i++) {
                if (!TwoDOperation.LeftOf(this[i % Count], this[reflex],
                    this[(reflex + 1) % Count])) {
                    if (!TwoDOperation.LeftOf(this[i % Count],
                        this[(reflex - 1 + Count) % Count], this[reflex])) {
                        continue;
                    }
                }
                var norm = (this[i % Count] - this[reflex]).Length;
                if (min > norm && IsDiagonalViable(reflex, i)) {
                    min = norm;
                    result = i;

                }
            }
            return result % Count;
        }
        /// <summary>
        /// Bridges a hole into this loop at the closest pair of projected vertices. The output is
        /// this loop up to minI, the whole hole from minJ back to minJ, then this loop from minI
        /// on. Example: 4 outer and 3 hole vertices with minI=1, minJ=2 give
        /// o0,o1,h2,h0,h1,h2,o1,o2,o3, so 9 vertices with both bridge ends repeated.
        /// </summary>
        public PlanePolygon Eat(PlanePolygon cwLoop) {
            var minI = 0;
            var minJ = 0;
            double min = float.MaxValue;
            for (var i = 0; i < Count; i++) {
                for (var j = 0; j < cwLoop.Count; j++) {
                    var norm = (this[i] - cwLoop[j]).Length;
                    if (min > norm) {
                        min = norm;
                        minI = i;
                        minJ = j;
                    }
                }
            }

            IPolyline2 
                result = new Polyline(new List<HVector>(), Tolerance);
            for (var i = 0; i <= minI; i++) {
                result.Add(Original[i]);
            }
            for (var j = minJ; j <= cwLoop.Count + minJ; j++) {
                result.Add(cwLoop.Original[j % cwLoop.Count]);
            }
            for (var i = minI; i < Count; i++) {
                result.Add(Original[i]);
            }
            return new PlanePolygon(result, Nor);
        }
        /// <summary>
        /// Sums the signed angle each edge sweeps around the projected point, taking the sign from
        /// the cross product against Normal. When an edge spans more than a right angle, the
        /// arcsine is pushed by pi/2. |sum| &gt; |sum - 2*pi| holds exactly when sum &gt; pi, so
        /// only a winding near +2*pi counts as inside.
        /// </summary>
        public bool Encloses(HVector pt) {
            var point = new HVector(UDir.Dot(pt), VDir.Dot(pt), 0, 1);
            var sum = 0.0;
            for (var i = 1; i <= Count; i++) {
                var v0 = (this[i - 1] - point).Normal;
                var v1 = (this[i % Count] - point).Normal;
                var cross = v0.Cross(v1);
                var arcSin = Math.Asin(MathLib.Utilities.Clamp(cross.Dot(Normal) > 0 ?
                    cross.Length : -cross.Length, -1.0, 1.0));
                if (v0.IncludedAngle(v1) > Math.PI / 2) {
                    if (arcSin > 0) {
                        arcSin += Math.PI / 2;
                    } else {
                        arcSin -= Math.PI / 2;
                    }
                }
                sum += arcSin;
            }
            return Math.Abs(sum) > Math.Abs(sum - 2 * Math.PI);
        }
        /// <summary>
        /// Cuts along the diagonal v0-v1, and both endpoints appear in both pieces. Example: Count
        /// 6 and Split(4,1) give vertices 0,1,4,5 and 1,2,3,4. Each piece is a new PlanePolygon
        /// from Original points, so its reflex vertices are recomputed.
        /// </summary>
        public virtual ICollection<IPolygonDecomposition> Split(
            int v0, int v1
        ) {
            if (v0 < 0 || v0 >= Count) {
                throw new ArgumentOutOfRangeException(
                    $"PlanePolygon.Split(v0: {v0})"
                );
            }
            if (v1 < 0 || v1 >= Count) {
                throw new ArgumentOutOfRangeException(
                    $"PlanePolygon.Split(v1: {v1})"
                );
            }
            IList<HVector>
                result0 = new List<HVector>(),
                result1 = new List<HVector>();

            // min and max
            var mi = Math.Min(v0, v1);
            var ma = Math.Max(v0, v1);
            for (var i = 0; i <= mi; i++) {
                result0.Add(Original[i]);
            }
            for (var i = ma; i < Count; i++) {
                result0.Add(Original[i]);
            }
            for (var i = mi; i <= ma; i++) {
                result1.Add(Original[i]);
            }
            return new PlanePolygon[] {
                new PlanePolygon(new Polyline(result0, Tolerance), Nor),
                new PlanePolygon(new Polyline(result1, Tolerance), Nor)
            };
        }
        public ICollection<IPolyline2> ConvexDecomposition() {
            return RecursiveDecomposition();
        }
        /// <summary>
        /// Returns the loop itself when it has no reflex vertex or has 3 vertices. Otherwise it
        /// splits at the first viable diagonal and recurses only into pieces that still have reflex
        /// vertices.
        /// </summary>
        protected virtual ICollection<IPolyline2> RecursiveDecomposition() {
            var result = new List<IPolyline2>();
            if (ReflexIndices.Count > 0 && Count > 3) {
                var pair = FindDiagonalPair();
                foreach (PlanePolygon item in Split(pair.Item1, pair.Item2)) {
                    if (item.ReflexIndices.Count > 0) {
                        foreach (var loop in item.RecursiveDecomposition()) {
                            result.Add(loop);
                        }
                        continue;
                    }
                    result.Add(item.Original);
                }
            } else {
                result.Add(Original);
            }
            return result;
        }
        /// <summary>
        /// Tries reflex vertices in ascending index order and throws when none has a viable
        /// diagonal.
        /// </summary>
        protected Tuple<int, int> FindDiagonalPair() {
            foreach (var reflex in ReflexIndices) {
                var index = GetDiagonalIndex(reflex);
                if (index != -1) {
                    return Tuple.Create(reflex, index);
                }
            }
            throw new InvalidOperationException(
                $"FindDiagonalPair(): cannont find viable diagonal");
        }
        /// <summary>
        /// Returns a flat list in which each three consecutive points form one triangle. Triangles
        /// pass through as they are, and a larger convex loop of n vertices becomes n triangles
        /// around its vertex average. Example: a square piece yields 4 triangles, 12 points.
        /// </summary>
        public IList<HVector> GetTriangles() {
            IList<HVector> result = new List<HVector>();
            foreach (var loop in ConvexDecomposition()) {
                if (loop.Count == 3) {
                    result.Add(loop[0]);
                    result.Add(loop[1]);
                    result.Add(loop[2]);
                    continue;
                }
                var center = new HVector(0, 0, 0, 1);
                foreach (var item in loop) {
                    center = item + center;
                }
                center /= loop.Count;
                for (var i = 0; i < loop.Count; i++) {
                    result.Add(center);
                    result.Add(loop[i]);
                    result.Add(loop[(i + 1) % loop.Count]);
                }
            }
            return result;
        }
        public IMesh GetMesh() {
            var points = GetTriangles();
            // The mesh is created from the bounding box of all triangle points, and Close runs
            // only after the triangles are added.
            var bbox = new BoundingBox();
            for (var i = 0; i < points.Count; i++) {
                bbox.AddPoint(points[i]);
            }
            var result = Geometry.DataAccess.MeshFactory
                .MakeMesh(bbox, 0);
            Geometry.DataAccess.MeshFactory
                .AddTriangleList(result, points);
            result.Close();
            return result;
        }
    }
    /// <summary>
    /// Orders loops by ascending Area; SimplePolygonFactory keeps both of its lists sorted with it.
    /// </summary>
    public class PolygonAreaComparer : IComparer<IPolyline2> {
        int IComparer<IPolyline2>.Compare(IPolyline2 x, IPolyline2 y) {
            return x.Area.CompareTo(y.Area);
        }
    }
    [Obsolete]
    public class SimplePolygonFactory
    {
        /// <summary>
        /// Outer loops, those whose normal has a positive dot product with Normal.
        /// </summary>
        List<PlanePolygon> ccwLoops = new List<PlanePolygon>();
        /// <summary>
        /// Hole loops, meaning every loop not filed as outer.
        /// </summary>
        List<PlanePolygon> cwLoops = new List<PlanePolygon>();

        public SimplePolygonFactory(HVector nor) {
            Normal = nor;
        }
        public HVector Normal { get; }
        internal ICollection<PlanePolygon> CcwLoops {
            get { return ccwLoops; }
        }
        internal ICollection<PlanePolygon> CwLoops {
            get { return cwLoops; }
        }
        public ICollection<IPolyline2> OutputPoly { get; }
        /// <summary>
        /// <para>Polygonをポリゴンに追加する</para>
        /// </summary>
        public void AddLoop(IPolyline2 newLoop) {
            // Drops consecutive repeated vertices and, for a looped input, its last vertex. temp
            // starts at float.MaxValue, so the first vertex is kept.
            var pl = new Polyline(new List<HVector>(), newLoop.Tolerance);
            var temp = new HVector(float.MaxValue,
                float.MaxValue, float.MaxValue, 1);
            for (var i = 0; i < newLoop.Count; i++) {
                if (newLoop.IsLooped && i == newLoop.Count - 1) {
                    break;
                }
                if (temp != newLoop[i]) {
                    pl.Add(newLoop[i]);
                }
                temp = newLoop[i];
            }
            foreach (var item in recursiveBreak(pl)) {
                // Fragments with fewer than 3 vertices, such as those left by recursiveBreak, are
                // discarded.
                if (item.Count < 3) {
                    continue;
                }
                InnerAddLoop(item);
            }
        }
        /// <summary>
        /// Finds the first pair of equal vertices, splits there with Break, and recurses until no
        /// vertex repeats. Example: A,B,C,B,D becomes A,B,D and B,C.
        /// </summary>
        private ICollection<IPolyline2> recursiveBreak(IPolyline2 newLoop) {
            IList<IPolyline2> result = new List<IPolyline2>();
            var c0 = -1;
            var c1 = -1;
            for (var i = 0; i < newLoop.Count; i++) {
                for (var j = i + 1; j < newLoop.Count; j++) {
                    if (newLoop[i] == newLoop[j]) {
                        c0 = i;
                        c1 = j;
                        break;
                    }
                }
                if (c0 != -1) {
                    break;
                }
            }
            if (c0 == -1) {
                result.Add(newLoop);
                return result;
            }
            foreach (var loop in Break(newLoop, c0, c1)) {
                foreach (var item in recursiveBreak(loop)) {
                    result.Add(item);
                }
            }
            return result;
        }
        /// <summary>
        /// l0 keeps vertices before c0 plus c1 onward, and l1 keeps c0 up to c1, so each part holds
        /// the repeated vertex once.
        /// </summary>
        private ICollection<IPolyline2> Break(IPolyline2 loop, int c0, int c1) {
            var l0 = new Polyline(new List<HVector>(), loop.Tolerance);
            var l1 = new Polyline(new List<HVector>(), loop.Tolerance);
            for (var i = 0; i < c0; i++) {
                l0.Add(loop[i]);
            }
            for (var i = c1; i < loop.Count; i++) {
                l0.Add(loop[i]);
            }
            for (var i = c0; i < c1; i++) {
                l1.Add(loop[i]);
            }
            return new IPolyline2[] { l0, l1 };
        }
        /// <summary>
        /// A zero dot product counts as a hole. Re-sorting after each insert keeps the ascending
        /// order that GenerateSimplePolygons relies on.
        /// </summary>
        private void InnerAddLoop(IPolyline2 newLoop) {
            if (newLoop.Normal.Dot(Normal) > 0) {
                ccwLoops.Add(new PlanePolygon(newLoop, Normal));
                ccwLoops.Sort(new PolygonAreaComparer());
            } else {
                cwLoops.Add(new PlanePolygon(newLoop, Normal));
                cwLoops.Sort(new PolygonAreaComparer());
            }
        }
        /// <summary>
        /// Visits outer loops from the smallest, and for each one picks the enclosed hole whose
        /// closest vertex pair is nearest. After Eat, both loops are removed and the merged loop is
        /// re-added. Enumeration then restarts with a fresh enumerator, because the list changed.
        /// Holes that are never merged are not returned.
        /// </summary>
        public ICollection<PlanePolygon> GenerateSimplePolygons() {
            var enumerator = CcwLoops.GetEnumerator();
            while (enumerator.MoveNext()) {
                double min = float.MaxValue;
                PlanePolygon target = null;
                foreach (var cw in CwLoops) {
                    // CwLoops is ascending, so every later hole is larger too.
                    if (enumerator.Current.Area < cw.Area) {
                        break;
                    }
                    if (!enumerator.Current.Encloses(cw)) {
                        continue;
                    }
                    double minLength = float.MaxValue;
                    for (var i = 0; i < enumerator.Current.Count; i++) {
                        for (var j = 0; j < cw.Count; j++) {
                            var norm = (enumerator.Current[i] - cw[j]).Length;
                            if (minLength > norm) {
                                minLength = norm;
                            }
                        }
                    }

                    if (min > minLength) {
                        min = minLength;
                        target = cw;
                    }
                }
                if (target != null) {
                    var newLoop = enumerator.Current.Eat(target);
                    CcwLoops.Remove(enumerator.Current);
                    CwLoops.Remove(target);
                    InnerAddLoop(newLoop.Original);
                    enumerator = CcwLoops.GetEnumerator();
                }
            }
            var result = new List<PlanePolygon>();
            foreach (var loop in CcwLoops) {
                result.Add(loop);
            }
            return result;
        }
    }
}
