/*
 * Wraps a fixed list of at least three HVector vertices as a read-only polygon. The constructor
 * drops a repeated closing vertex, averages the vertices into Centre and sums cross products about
 * Centre into the normal Nor. Encloses, Area and Split all rely on Centre and Nor. Split cuts
 * along a plane and builds two new Polygons, which recompute their own Centre and Nor. The IList
 * mutators throw, so the vertices always match Centre and Nor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.MathLib.Collection;

namespace BrileDor.Geometry.MeshLib
{
    public class Polygon : IList<HVector>, IReadOnlyList<HVector>
    {
        VectorList data;

        public Polygon(ICollection<HVector> polygon)
        {
            if (polygon == null) { throw new ArgumentNullException("polygon is null"); }
            // The count check runs before the closing duplicate is removed, so that repeated point
            // is included in the count.
            if (polygon.Count < 3) { throw new ArgumentException("polygon.Count < 3"); }
            data = new VectorList(polygon, 0);
            // A ring given with its first point repeated at the end, such as five points for a
            // square, keeps four vertices.
            if (data.First() == data.Last())
            {
                data.RemoveAt(data.Count - 1);
            }
            data.IsReadOnly = true;
            // Centre is the plain vertex average: (0,0), (2,0), (2,2), (0,2) gives (1,1).
            Centre = new HVector(0, 0, 0, 1);
            foreach (var p in data) { Centre = Centre + p; }
            Centre = Centre / (double)data.Count;
            HVector n = new HVector(0, 0, 0, 0);
            for (int i = 0; i < data.Count; ++i)
            {
                // Summing cross products about Centre follows the winding. For that square in
                // counter-clockwise order each term is (0,0,2), so n is (0,0,8), and Area later
                // reports 0.5*2*4 = 4.
                n = n + ((data[i] - Centre).Cross(data[(i + 1) % data.Count] - Centre));
            }
            // Encloses and Area use Nor as a unit normal.
            this.Nor = n.Normal;

        }

        public HVector Nor
        {
            get;
        }

        public HVector this[int index]
        {
            get
            {
                return data[index];
            }
            set
            {
                throw new NotSupportedException();
            }

        }

        public int Count
        {
            get
            {
                return data.Count;
            }
        }

        public HVector Centre
        {
            get;
        }

        public bool Encloses(HVector pt)
        {
            // Moves pt onto the polygon's plane by removing its height above Centre along Nor.
            pt -= (pt.Dot(Nor) - Centre.Dot(Nor)) * Nor;
            var value = 0.0;
            for (int i = 0; i < data.Count; ++i)
            {
                var line1 = (data[i] - pt).Normal;
                var line2 = (data[(i + 1) % data.Count] - pt).Normal;
                var cross = line1.Cross(line2);
                // Clamping keeps rounding just past ±1 from making Math.Asin return NaN.
                var todot = MathLib.Utilities.Clamp(cross.Dot(Nor), -1, 1);
                // Adds the arcsine of the signed sine of the angle that edge i subtends at pt,
                // with the sign taken from Nor.
                value += Math.Asin(todot);
            }

            // Picks whichever of 2π and 0 the total is nearer: a total of 6.1 is 0.18 from 2π, so
            // the point counts as inside.
            return (Math.Abs(value - 2 * Math.PI) < Math.Abs(value));
        }

        public IEnumerator<HVector> GetEnumerator()
        {
            return data.GetEnumerator();
        }

        public Tuple<Polygon, Polygon> Split(LineSeg sectionLine)
        {
            var line = sectionLine.UnderlyingLine;
            var normal = this.Nor;
            // The third point, offset along Nor, makes this plane contain the cut segment and
            // stand perpendicular to the polygon.
            Plane plane = new Plane(sectionLine.Org, sectionLine.Dest, sectionLine.Org + normal);
            double maxDis = double.MinValue, minDis = double.MaxValue;
            int minIndex = -1;
            int maxIndex = -1;
            var minPt = new HVector(0, 0, 0);
            var maxPt = new HVector(0, 0, 0);
            for (int i = 0; i < data.Count; ++i)
            {
                var seg = new LineSeg(data[i], data[(i + 1) % data.Count]);
                // Edges nearly parallel to the plane are skipped, since they have no single
                // crossing point.
                if (Math.Abs(plane.Normal.Dot(seg.Direction)) >= Constants.SingleEpsilon)
                {
                    var intersect = plane.Intersect(seg.UnderlyingLine);
                    if (seg.IsBetween(intersect))
                    {
                        // Crossings are ranked by their projection onto the cut direction, and the
                        // two extremes become the cut ends; index i means the crossing lies
                        // between vertex i and vertex i+1.
                        var temp = sectionLine.Direction.Dot(intersect);
                        if (maxDis < temp)
                        {
                            maxDis = temp;
                            maxPt = intersect;
                            maxIndex = i;
                        }
                        if (minDis > temp)
                        {
                            minDis = temp;
                            minPt = intersect;
                            minIndex = i;
                        }
                    }
                }
            }

            // With no crossing, or with only one (a cut that touches a vertex), the polygon is
            // returned whole as the first item and the second is null.
            if (minIndex == maxIndex)
            {
                return Tuple.Create(new Polygon(data), null as Polygon);
            }
            else
            {
                var pts0 = new List<HVector>();
                var pts1 = new List<HVector>();
                // For a square v0..v3 with crossings on edges 0 and 2, pts0 becomes v0, minPt,
                // maxPt, v3 and pts1 becomes minPt, v1, v2, maxPt.
                if (minIndex < maxIndex)
                {
                    for (int i = 0; i <= minIndex; ++i)
                    {
                        pts0.Add(data[i]);
                    }
                    pts0.Add(minPt);
                    pts1.Add(minPt);
                    for (int i = Math.Max(0, minIndex + 1); i <= maxIndex; ++i)
                    {
                        pts1.Add(data[i]);
                    }
                    pts1.Add(maxPt);
                    pts0.Add(maxPt);
                    for (int i = maxIndex + 1; i < data.Count; ++i)
                    {
                        pts0.Add(data[i]);
                    }
                }
                else
                {
                    // The same walk with the two cut points in swapped roles, for when the larger
                    // projection lies on the earlier edge.
                    for (int i = 0; i <= maxIndex; ++i)
                    {
                        pts0.Add(data[i]);
                    }
                    pts0.Add(maxPt);
                    pts1.Add(maxPt);
                    for (int i = maxIndex + 1; i <= minIndex; ++i)
                    {
                        pts1.Add(data[i]);
                    }
                    pts1.Add(minPt);
                    pts0.Add(minPt);
                    for (int i = minIndex + 1; i < data.Count; ++i)
                    {
                        pts0.Add(data[i]);
                    }
                }
                // Each part has both cut points plus at least one original vertex, so the
                // three-vertex check in the constructor passes.
                return Tuple.Create(new Polygon(pts0), new Polygon(pts1));
            }
        }

        public double Area()
        {
            var totalArea = 0.0;
            for (int i = 0; i < this.Count; i++)
            {
                // Because Nor comes from the same cross products, each term is measured along the
                // polygon's own winding.
                totalArea += 0.5 * (((data[i] - Centre).Cross(data[(i + 1) % data.Count] - Centre)).Dot(Nor));
            }
            return totalArea;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)data).GetEnumerator();
        }

        public int IndexOf(HVector item)
        {
            return data.IndexOf(item);
        }

        public void Insert(int index, HVector item)
        {
            // The mutators throw, so the vertices can never drift away from the Centre and Nor
            // computed in the constructor.
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public void Add(HVector item)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public bool Contains(HVector item)
        {
            return data.Contains(item);
        }

        public void CopyTo(HVector[] array, int arrayIndex)
        {
            data.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { throw new NotImplementedException(); }
        }

        public bool Remove(HVector item)
        {
            throw new NotImplementedException();
        }
    }
}
