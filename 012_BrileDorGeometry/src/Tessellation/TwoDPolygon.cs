/*
 * Triangulates a simple 2D polygon by splitting it recursively along diagonals. The constructor
 * copies the points, drops a repeated closing point, records the reflex vertices, finds the
 * principal spread axis from the point covariance, computes the signed area, and rejects polygons
 * whose edges cross. RecursiveDecomposition emits triangles directly for 3 or 4 points. For larger
 * polygons, FindDiagonalPair picks a diagonal that is near the middle along the axis, has balanced
 * areas and meets the edges at near-right angles. Split then builds two child polygons joined by
 * LineNetwork nodes placed along that diagonal. The reflex, visibility and area tests assume
 * counterclockwise vertex order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Tessellation
{
    /// <summary>
    /// Triangulating method one for simple polygon
    /// </summary>
    public class TwoDPolygon : IList<Point2D>, IPolygonDecomposition
    {
        /// <summary>
        /// Vector to the center and at same z=0
        /// </summary>
        private HVector Center { get; set; }

        /// <summary>
        /// initial list of points
        /// </summary>
        private IList<Point2D> data = new List<Point2D>();

        /// <summary>
        /// Width of the vertex set along the first and second eigenvectors, set by
        /// FindSpreadAlongAxis. Their ratio tells FindDiagonalPair how elongated the polygon is.
        /// </summary>
        private float maxDistribute = 0;
        private float minDistribute = 0;

        /// <summary>
        /// Signed shoelace area, positive for counterclockwise order. HalfArea results are compared
        /// against it to measure how evenly a split divides the polygon.
        /// </summary>
        private double totalArea = 0.0;

        /// <summary>
        /// A list of reflex points and their real index on the original polygon.
        /// </summary>
        public IList<int> ReflexIndices { get; } = new List<int>();

        /// <summary>
        /// edgeLength becomes IdealAvgLength, the lower bound on node spacing when Split inserts
        /// points along a diagonal.
        /// </summary>
        public TwoDPolygon(ICollection<Point2D> input, float edgeLength, HVector spDir)
        {
            foreach (var p in input)
            {
                data.Add(p);
            }
            // A closing point within DoubleEpsilon of the first point is dropped, because GetPoint
            // already wraps around and a duplicate would create a zero-length edge.
            if (input.Count > 1)
            {
                var tempvec = input.Last() - input.First();
                if (tempvec.Length < Constants.DoubleEpsilon)
                {
                    data.RemoveAt(Count - 1);
                }
            }

            var length = 0.0;
            for (var i = 0; i < Count; i++)
            {
                length = Math.Max(length, (this[0] - this[(i + 1) % Count]).Length);
            }

            IdealAvgLength = edgeLength;

            // Reflex indices are recorded once, here; later Add, Insert or RemoveAt calls do not
            // refresh them.
            SearchReflexPoints();

            FindSpreadAlongAxis();

            // Shoelace sum of the cross-product z of consecutive position vectors. For the unit
            // square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, so halving the sum of 2
            // gives an area of 1.
            totalArea = 0.0;
            for (var i = 0; i < Count; i++)
            {
                totalArea += (GetPoint(i) - new Point2D(0, 0)).Cross((GetPoint(i + 1) - new Point2D(0, 0))).Z;
            }

            totalArea *= 0.5;

            // Each edge is tested against every edge that does not share a vertex with it: j runs
            // from i+2 to i+Count-2 through the wrapping GetPoint. For Count 5 and i 0, only edges
            // 2→3 and 3→4 are checked. Any crossing throws, and the check costs O(n²).
            for (var i = 0; i < Count; i++)
            {
                var p0 = this[i];
                var p1 = GetPoint(i + 1);
                for (var j = i + 2; j < i - 1 + Count; j++)
                {
                    var q0 = GetPoint(j);
                    var q1 = GetPoint(j + 1);
                    if (Collided(p0, p1, q0, q1))
                    {
                        throw new InvalidOperationException(string.Format("seg collided {0}=>{1}  {2}=>{3}", p0, p1, q0, q1));
                    }
                }
                var tol = 100.0 * Constants.DoubleEpsilon;
            }
        }

        /// <summary>
        /// the unit directional vector along the principle axis on 2d plane 
        /// </summary>
        public HVector principleAxis { get; private set; }

        /// <summary>
        /// the projection of the polygon center to the principleAxis
        /// <br/>
        /// proj(p): p.Dot(principleAxis)
        /// </summary>
        public double CenterVal { get; private set; }

        ///<summary>The original Curve.</summary>
        public MeshLib.IPolyline2 Original { get; set; }

        /// <summary>
        /// z = 0, w =1
        /// </summary>
        private HVector UpVector
        {
            // IsReflexPoint dots a turn's cross product with this vector to read the sign of the
            // turn along +z.
            get { return new HVector(0, 0, 1, 1); }
        }

        public float IdealAvgLength { get; set; }

        #region IList<I2dPoint>

        public Point2D this[int index]
        {
            get { return data[index]; }
            set { data[index] = value; }
        }

        /// <summary>
        /// Get the count.
        /// </summary>
        public int Count
        {
            get { return data.Count; }
        }

        /// <summary>
        /// Get if edit-able.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Find the principle axis that spread most distributedly in the bounding plane.
        /// </summary>
        private void FindSpreadAlongAxis()
        {
            // compute the mean value(center)

            // build the covariance matrix
            Center = new HVector(0, 0, 0); // z=0 w = 1, every p-c has w = 0 thus will be filter by this expr.
            // Mean of the vertices, which is used both as the covariance origin and for CenterVal.
            for (var i = 0; i < Count; i++)
            {
                Center += this[i];
            }

            Center /= Count;

            // Unnormalised 2×2 covariance of x and y stored in the top-left of a 3×3 matrix; the z
            // row and column are left untouched.
            var m = new Matrix(3, 3);

            for (var i = 0; i < Count; i++)
            {
                var a = this[i].X - Center.X;
                var b = this[i].Y - Center.Y;

                m[0, 0] += a * a;
                m[0, 1] += a * b;
                m[1, 0] += b * a;
                m[1, 1] += b * b;
            }

            var eigenResult = new Eigen(m);

            // Index 0 is treated as the direction of largest spread, and index 1 as the second
            // one.
            principleAxis = eigenResult.EigenVectors[0]; // this is the longest

            maxDistribute = findDistribute(eigenResult.EigenVectors[0]);
            minDistribute = findDistribute(eigenResult.EigenVectors[1]);
            // Offset of the centre along the axis; GetMidPointIndex looks for the vertex whose
            // projection lies closest to it.
            CenterVal = principleAxis.Dot(Center);
        }

        /// <summary>
        /// Projects every vertex onto dir and returns the max − min range. For the unit square
        /// along (1,0), the result is 1.
        /// </summary>
        private float findDistribute(HVector dir)
        {
            double min = float.MaxValue;
            double max = float.MinValue;
            foreach (var x in this)
            {
                var v = (dir.Dot(x));
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }

            return (float) (max - min);
        }

        /// <summary>
        /// test implementation of triangulate decomposition
        /// </summary>
        /// <returns>the start of triangles vertices in loop</returns>
        public IList<Point2D> GetTriangles()
        {
            // Flat list in which each consecutive run of three points is one triangle.
            return RecursiveDecomposition();
        }

        /// <summary>
        /// recursively decompose the polygon to triangle.
        /// </summary>
        /// <returns></returns>
        private IList<Point2D> RecursiveDecomposition()
        {
            var result = new List<Point2D>();
            // A convex quad takes the diagonal whose two triangles have more equal areas. The key
            // exp(1 − min/max) is 1 for equal areas and rises toward e as they diverge. For the
            // unit square both keys are 1, so key0 < key1 is false and the 1–3 diagonal is used.
            if (Count == 4)
            {
                // base case for quadralaterial

                if (ReflexIndices.Count == 0)
                {
                    // Area of triangle 0,1,2, the part of the quad on one side of diagonal 0–2.
                    var area00 = HalfArea(0, 2);
                    var area01 = totalArea - area00;
                    var key0 = Math.Exp(1 - (Math.Min(area00, area01) / Math.Max(area00, area01)));

                    var area10 = HalfArea(1, 3);
                    var area11 = totalArea - area10;
                    var key1 = Math.Exp(1 - (Math.Min(area10, area11) / Math.Max(area10, area11)));

                    if (key0 < key1)
                    {
                        result.Add(this[0]);
                        result.Add(this[1]);
                        result.Add(this[2]);

                        result.Add(this[0]);
                        result.Add(this[2]);
                        result.Add(this[3]);
                    }
                    else
                    {
                        result.Add(this[0]);
                        result.Add(this[1]);
                        result.Add(this[3]);

                        result.Add(this[1]);
                        result.Add(this[2]);
                        result.Add(this[3]);
                    }
                }
                else if (ReflexIndices[0] == 0 || ReflexIndices[0] == 2)
                {
                    result.Add(this[0]);
                    result.Add(this[1]);
                    result.Add(this[2]);

                    result.Add(this[0]);
                    result.Add(this[2]);
                    result.Add(this[3]);
                }
                else if (ReflexIndices[0] == 1 || ReflexIndices[0] == 3)
                {
                    result.Add(this[0]);
                    result.Add(this[1]);
                    result.Add(this[3]);

                    result.Add(this[1]);
                    result.Add(this[2]);
                    result.Add(this[3]);
                }
                else
                {
                    // Reached only when the first reflex index lies outside 0–3.
                    throw new Exception("quad no diagonal");
                }
            }
            else if (Count == 3)
            {
                // A triangle is emitted unchanged. Polygons with fewer than three points fall
                // through to the else branch, where no diagonal exists and FindDiagonalPair
                // throws.
                result.Add(this[0]);
                result.Add(this[1]);
                result.Add(this[2]);
            }
            else
            {
                // get two index of point through two spit line.
                try
                {
                    // Each child constructor recomputes its own reflex points and area and reruns
                    // the crossing check, so a bad split throws there. The triangles of the two
                    // halves are concatenated.
                    var(item1, item2) = FindDiagonalPair();
                    foreach (var x in Split(item1, item2))
                    {
                        result.AddRange((x as TwoDPolygon).RecursiveDecomposition());
                    }
                }
                catch
                {
                    throw;
                }
            }

            return result;
        }

        #region SplitLine

        /// <summary>
        /// 0: cutI; 1: cutJ;
        /// </summary>
        internal(int, int) FindDiagonalPair()
        {
            // A split from the vertex nearest the middle along the principal axis is accepted
            // first, when it exists and qualifies.
            var midIndex = GetMidPointIndex();

            var diag = GetDiagonalIndex(midIndex);
            if (diag != -1) // mid point contains viable diagonals
            {
                var area1 = HalfArea(midIndex, diag);
                // A very elongated polygon, with spread ratio above 1e5, takes the mid split
                // regardless of balance. A zero minimum spread with a positive maximum gives an
                // infinite float ratio, which also takes this branch.
                if ((maxDistribute / minDistribute) > 100000)
                {
                    return (midIndex, diag);
                }

                // Otherwise the smaller side must exceed a quarter of the area. With a total area
                // of 10, a side of 3 (0.3) is accepted and a side of 2 (0.2) is not.
                if (Math.Min(area1, totalArea - area1) / totalArea > 0.25)
                {
                    return (midIndex, diag);
                }
            }

            // mid point is not the case for us choose the 
            var splitPair = Tuple.Create(-1, -1);
            // Each vertex's best diagonal is scored, and the pair with the lowest SplitQuality
            // wins.
            var fitness = double.MaxValue;
            for (var i = 0; i < Count; i++)
            {
                diag = GetDiagonalIndex(i);
                if (diag != -1)
                {
                    var optResult = SplitQuality(i, diag);
                    if (fitness > optResult)
                    {
                        splitPair = Tuple.Create(i, diag);
                        fitness = optResult;
                    }
                }
            }

            if (splitPair.Item1 != -1)
            {
                return(splitPair.Item1, splitPair.Item2);
            }

            // Reached when no candidate scored below double.MaxValue, for example with a NaN
            // score; the first vertex that has any viable diagonal is then used.
            for (var i = 0; i < Count; i++)
            {
                diag = GetDiagonalIndex(i);
                if (diag != -1)
                {
                    return (i, diag);
                }
            }

            throw new InvalidOperationException(string.Format("FindDiagonalPair(): cannont find viable diagonal {0}/{1}", Count,
                ReflexIndices.Count));
        }

        /// <summary>
        /// Candidates run unreduced from cutIndex+2 to cutIndex+Count−2, which skips the vertex
        /// itself and both neighbours. For Count 6 and cut 4, i takes 6, 7 and 8, which stand for
        /// vertices 0, 1 and 2. The result is reduced modulo Count.
        /// </summary>
        public int GetDiagonalIndex(int cutIndex)
        {
            var result = -1;
            double minQual = float.MaxValue;
            for (var i = cutIndex + 2; i <= Count + cutIndex - 2; i++)
            {
                if (IsDiagonalViable(cutIndex, i))
                {
                    var qual= SplitQuality(cutIndex, i);
                    if (minQual > qual)
                    {
                        minQual = qual;
                        result = i;
                    }
                }
            }

            // result is only ever set to a value of at least cutIndex+2, so a value of 0 or less
            // means no viable diagonal was found.
            if (result <= 0)
            {
                return -1;
            }

            return result % Count;
        }

        /// <summary>
        /// At a convex vertex the target must lie left of both incident edges, which is inside the
        /// wedge. At a reflex vertex the interior angle exceeds 180°, so lying left of either edge
        /// is enough.
        /// </summary>
        public bool IsVisibleTo(int from, Point2D to)
        {
            if (IsReflexPoint(from))
            {
                return LeftOf(to, GetPoint(from), GetPoint(from + 1)) || LeftOf(to, GetPoint(from - 1), GetPoint(from));
            }

            return LeftOf(to, GetPoint(from), GetPoint(from + 1)) &&
                   LeftOf(to, GetPoint(from - 1), GetPoint(from));
        }

        /// <summary>
        /// Lower is better. An area-balance factor in [1, e) multiplies the summed deviation from
        /// 90° of the four angles the diagonal forms with the edges at both of its ends. For the
        /// unit square cut 0–2, the balance is 1 and each angle is 45°, giving π.
        /// </summary>
        private double SplitQuality(int reflex, int diagonal)
        {
            var area0 = HalfArea(reflex, diagonal);
            var area1 = totalArea - area0;

            var balance = Math.Exp(1 - (Math.Min(area0, area1) / Math.Max(area0, area1)));

            return balance *
                   (Math.Abs((GetPoint(reflex - 1) - GetPoint(reflex)).IncludedAngle(GetPoint(diagonal) - GetPoint(reflex)) -
                             MathLib.Utilities.halfpi) + Math.Abs((GetPoint(reflex + 1) - GetPoint(reflex)).IncludedAngle(
                             GetPoint(diagonal) - GetPoint(reflex)) - MathLib.Utilities.halfpi) +
                    Math.Abs((GetPoint(diagonal - 1) - GetPoint(diagonal)).IncludedAngle(GetPoint(reflex) - GetPoint(diagonal)) -
                             MathLib.Utilities.halfpi) +
                    Math.Abs((GetPoint(diagonal + 1) - GetPoint(diagonal)).IncludedAngle(GetPoint(reflex) - GetPoint(diagonal)) -
                             MathLib.Utilities.halfpi));
        }

        /// <summary>
        /// Reflex vertices are preferred, since splitting at one removes its reflex angle. Among
        /// the chosen set, the vertex whose axis projection is nearest CenterVal wins.
        /// </summary>
        public int GetMidPointIndex()
        {
            var result = 0;

            var minDist = double.MaxValue;
            // first select in reflex index
            if (ReflexIndices.Count > 0)
            {
                result = ReflexIndices[ReflexIndices.Count / 2];
                minDist = double.MaxValue;
                for (var i = 0; i < ReflexIndices.Count; i++)
                {
                    var dif = Math.Abs(principleAxis.Dot(this[ReflexIndices[i]]) - CenterVal);
                    if (minDist > dif)
                    {
                        minDist = dif;
                        result = ReflexIndices[i];
                    }
                }

                return result;
            }

            for (var i = 0; i < Count; i++)
            {
                var dif = Math.Abs(principleAxis.Dot(this[i]) - CenterVal);
                if (minDist > dif)
                {
                    minDist = dif;
                    result = i;
                }
            }

            return result;
        }

        /// <summary>
        /// Both ends must see each other, and the diagonal must not cross any edge that does not
        /// touch an endpoint.
        /// </summary>
        internal bool IsDiagonalViable(int splitPt, int candidate)
        {
            if (!IsVisibleTo(splitPt % Count, this[candidate % Count]))
            {
                return false;
            }

            if (!IsVisibleTo(candidate % Count, this[splitPt % Count]))
            {
                return false;
            }

            // the cut line is visible to both point?

            // compute seg intersect.
            for (var i = splitPt + 1; i < Count + splitPt - 1; i++)
            {
                if (candidate % Count == i % Count || candidate % Count == (i + 1) % Count)
                {
                    continue;
                }

                if (Collided(this[i % Count], this[(i + 1) % Count], this[splitPt], GetPoint(candidate)))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Compute the half area in counter clock wise order. 
        /// </summary>
        /// <param name="index0"></param>
        /// <param name="index1"></param>
        /// <returns></returns>
        public double HalfArea(int index0, int index1)
        {
            // A fan from index0 over the vertices up to index1 sums signed triangle areas. This
            // gives the area of the sub-polygon that the diagonal index0–index1 closes off
            // counterclockwise, wrapping when index1 < index0. For the unit square, HalfArea(0,2)
            // is 0.5; equal indices give 0.
            var result = 0.0;
            if (index1 < index0)
            {
                index1 += Count;
            }

            for (var i = index0 + 1; i < index1; i++)
            {
                var a = GetPoint(i) - GetPoint(index0);
                var b = GetPoint(i + 1) - GetPoint(index0);
                result += (0.5 * a.Cross(b).Z);
            }

            return result;
        }

        /// <summary>
        /// test if index point is at reflex
        /// </summary>
        /// <returns></returns>
        private void SearchReflexPoints()
        {
            // Indices are stored in ascending order, so ReflexIndices[0] is the lowest reflex
            // vertex.
            for (var i = 0; i < Count; i++)
            {
                if (IsReflexPoint(i))
                {
                    ReflexIndices.Add(i);
                }
            }
        }

        /// <summary>
        /// Wraps in both directions: with Count 5, −1 maps to 4 and 7 maps to 2.
        /// </summary>
        public Point2D GetPoint(int index)
        {
            while (index < 0)
            {
                index += Count;
            }

            return this[index % Count];
        }

        /// <summary>
        /// a is the incoming edge and b the outgoing edge. A negative z on their cross product is a
        /// clockwise turn, which is reflex in a counterclockwise polygon.
        /// </summary>
        public bool IsReflexPoint(int i)
        {
            var a = this[i] - GetPoint(i - 1);
            var b = GetPoint(i + 1) - this[i];
            return a.Cross(b).Dot(UpVector) < 0;
        }

        public ICollection<IPolygonDecomposition> Split(int v0, int v1)
        {
            if (v0 < 0 || v0 >= Count)
            {
                throw new ArgumentOutOfRangeException(string.Format("PlanePolygon.Split(v0: {0})", v0));
            }

            if (v1 < 0 || v1 >= Count)
            {
                throw new ArgumentOutOfRangeException(string.Format("PlanePolygon.Split(v1: {0})", v1));
            }

            var min = Math.Min(v0, v1);
            var max = Math.Max(v0, v1);

            // Adjacent vertices, including the wrap-around pair 0 and Count−1, would give an edge
            // instead of a diagonal.
            if (max - min < 2)
            {
                throw new InvalidOperationException("v0 and v1 are neighbour");
            }

            if (min + Count - max < 2)
            {
                throw new InvalidOperationException("v0 and v1 are neighbour");
            }

            // Lengths of the two edges at each diagonal end. Their averages and max(longest/3,
            // IdealAvgLength) are passed to LineNetwork to place points along the diagonal.
            var list = new double[]
            {
                (GetPoint(min - 1) - this[min]).Length, (GetPoint(min + 1) - this[min]).Length,
                (GetPoint(max - 1) - this[max]).Length, (GetPoint(max + 1) - this[max]).Length
            };

            var diff0 = 0.5 * (list[0] + list[1]);
            var diff1 = 0.5 * (list[2] + list[3]);

            var ln = new LineNetwork(this[min], diff0, this[max], diff1, Math.Max(list.Max() / 3, IdealAvgLength));

            // Only ln.Nodes without its first and last entries is inserted, since the endpoints
            // come from this polygon's own vertices. For Count 6, min 1 and max 4, part0 is
            // 0,1,nodes,4,5 and part1 is 1,2,3,4 followed by the nodes reversed. Both parts keep
            // the original turning order.
            var part0 = new List<Point2D>();
            var part1 = new List<Point2D>();
            // get part1
            for (var i = 0; i <= min; i++)
            {
                part0.Add(this[i]);
            }

            for (var i = 1; i < ln.Nodes.Count - 1; i++)
            {
                part0.Add(ln.Nodes[i]);
            }

            for (var i = max; i < Count; i++)
            {
                part0.Add(this[i]);
            }

            //get part2
            for (var i = min; i <= max; i++)
            {
                part1.Add(this[i]);
            }

            for (var i = ln.Nodes.Count - 2; i > 0; i--)
            {
                part1.Add(ln.Nodes[i]);
            }

            // Both children inherit IdealAvgLength, and their constructors validate them.
            return new[]
            {
                new TwoDPolygon(part0, IdealAvgLength, (GetPoint(v1) - GetPoint(v0))),
                new TwoDPolygon(part1, IdealAvgLength, (GetPoint(v1) - GetPoint(v0)))
            };
        }

        /// <summary>
        /// left of test: if p is to the left of (v0, v1): v0=>v1
        /// </summary>
        /// <returns></returns>
        public static bool LeftOf(Point2D pt, Point2D v0, Point2D v1)
        {
            // z of the cross product (v1−v0)×(pt−v0). For v0 (0,0), v1 (1,0) and pt (0,1) it is 1,
            // which counts as left. Collinear points give 0 and return false.
            var a = v1.X - v0.X;
            var b = pt.Y - v0.Y;
            var c = pt.X - v0.X;
            var d = v1.Y - v0.Y;
            var outerResult = a * b - c * d;
            return outerResult > 0; //leftOf; rightOf: <0
        }

        public static bool Collided(Point2D p0, Point2D p1, Point2D q0, Point2D q1)
        {
            return new LineSeg2D(p0, p1).Collided(new LineSeg2D(q0, q1));
        }

        public static Point2D GetIntersection(Point2D a0, Point2D a1, Point2D c0, Point2D c1)
        {
            // Zero only for exactly parallel segments. Otherwise s locates the crossing on a's
            // line: for a (0,0)→(2,0) and c (1,−1)→(1,1), s = −2/−4 = 0.5, which gives (1,0).
            var numerator = (a0.X - a1.X) * (c1.Y - c0.Y) + (c1.X - c0.X) * (a1.Y - a0.Y);
            if (numerator != 0)
            {
                // When segments are not parallel
                var s = (a0.X * (c1.Y - c0.Y) + c0.X * (a0.Y - c1.Y) + c1.X * (c0.Y - a0.Y)) / numerator;

                return a0 + s * (a1 - a0);
            }

            // When segments are parallel

            // we set the intersection at their  minimum overlap
            var n = (a1 - a0).Normal;
            var n0 = (c0 - a0).Normal;


            var a0Proj = 0.0;
            var a1Proj = n.Dot(a1) - n.Dot(a0);

            var c0Proj = n.Dot(c0) - n.Dot(a0);
            var c1Proj = n.Dot(c1) - n.Dot(a0);

            var min0 = Math.Min(a0Proj, a1Proj);
            var max0 = Math.Max(a0Proj, a1Proj);

            var min1 = Math.Min(c0Proj, c1Proj);
            var max1 = Math.Max(c0Proj, c1Proj);

            if ((n.Cross(n0).Length > Constants.SingleEpsilon)) return a0 + 2.0 * (Math.Min(min0, min1) - 1) * n;
            // since they are paralles
            // so move to overlap axis

            var axis = 0.5 * (Math.Min(max0, max1) + Math.Max(min0, min1));

            return a0 + axis * n;
        }

        public static bool IsBetweenSegment(Point2D v0, Point2D v1, Point2D pt)
        {
            // Inclusive bounding-box test only; a point in the box but off the segment still
            // returns true.
            var minX = Math.Min(v0.X, v1.X);
            var maxX = Math.Max(v0.X, v1.X);
            var minY = Math.Min(v0.Y, v1.Y);
            var maxY = Math.Max(v0.Y, v1.Y);

            return minX <= pt.X && pt.X <= maxX && minY <= pt.Y && pt.Y <= maxY;
        }

        /// <summary>
        /// this method tests if the pointOn plane is in polygon
        /// </summary>
        public bool Encloses(Point2D pointOnPlane)
        {
            // Sums the signed angle each edge subtends at the point. The sum is near 2π inside a
            // counterclockwise polygon and near 0 outside, and the method reports whichever of the
            // two it is closer to.
            var angles = 0.0;
            for (var i = 1; i <= Count; i++)
            {
                var vs = (this[i - 1] - pointOnPlane).Normal;
                var ve = (this[i % Count] - pointOnPlane).Normal;
                var cross = vs.Cross(ve);
                var angle = Math.Asin(MathLib.Utilities.Clamp(
                    cross.Dot(new HVector(0, 0, 1)) > 0
                        ? cross.Length
                        : -cross.Length, -1, 1));
                if (vs.IncludedAngle(ve) > MathLib.Utilities.halfpi)
                {
                    if (angle > 0)
                    {
                        angle += MathLib.Utilities.halfpi;
                    }
                    else
                    {
                        angle -= MathLib.Utilities.halfpi;
                    }
                }

                angles += angle;
            }

            return Math.Abs(angles) > Math.Abs(angles - MathLib.Utilities.twopi);
        }

        /// <summary>
        /// Get the index of the item in the IList.
        /// </summary>
        /// <param name="point">The item to look for.</param>
        public int IndexOf(Point2D point)
        {
            return data.IndexOf(point);
        }

        /// <summary>
        /// Add the item to the IList at certain index.
        /// </summary>
        /// <param name="point">The item to add.</param>
        public void Insert(int index, Point2D point)
        {
            data.Insert(index, point);
        }

        /// <summary>
        /// Remove the item at index.
        /// </summary>
        /// <param name="index">The 0-based index.</param>
        public void RemoveAt(int index)
        {
            data.RemoveAt(index);
        }

        /// <summary>
        /// Add the item to the ICollection.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public void Add(Point2D item)
        {
            data.Add(item);
        }

        /// <summary>
        /// Removes all items from the ICollection.
        /// </summary>
        public void Clear()
        {
            // A read-only list returns silently instead of throwing.
            if (IsReadOnly)
            {
                return;
            }

            data.Clear();
        }

        /// <summary>
        /// Test if the ICollection contains the item.
        /// </summary>
        /// <param name="item">The item to test.</param>
        public bool Contains(Point2D item)
        {
            return data.Contains(item);
        }

        /// <summary>
        /// Copy to array.
        /// </summary>
        /// <param name="array">The destination array.</param>
        /// <param name="arrayIndex">The destination array index to start at.</param>
        public void CopyTo(Point2D[] array, int arrayIndex)
        {
            data.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Remove the item from the ICollection.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        public bool Remove(Point2D item)
        {
            // Returns false without touching the list when read-only.
            return !IsReadOnly && data.Remove(item);
        }

        public IEnumerator<Point2D> GetEnumerator()
        {
            // Enumerates the backing list directly, so changing the polygon during enumeration
            // makes List throw.
            return data.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return data.GetEnumerator();
        }

        #endregion
    }
}
