/*
 * Splits one triangle into regions bounded by section lines and triangulates each side. Open
 * strips become start and end labels on the perimeter, sorted together with the three corners by
 * distance along the edges from v0. The constructor then cuts this label list recursively at each
 * strip into closed cycles, sorts the cycles by turning direction while marking how each triangle
 * edge is covered, and turns each group into polygons. Closed loops skip labelling and are added
 * to both sides when triangles are requested, each side with its own facing normal.
 */
namespace BrileDor.Geometry.Tessellation
{
using System;
using System.Collections.Generic;
using System.Linq;
using MathLib;
using MeshLib;

public class TriangleTessellator : ITessellator
{
    /// <summary>
    /// -1 - 0 -1
    ///  0 - x  1
    ///  1 - 0  4
    /// </summary>
    public enum IntersectionFlags : sbyte
    {
        UNVISITED = -1, INSIDE = 0, INTERSECTED = 1, OUTSIDE = 4, NOTINTERSECTED = 5, TOCHECK = 32
    }

    public enum TriDirection { CW, CCW }

    private readonly ICollection<IPolyline2> strips = new List<IPolyline2>();
    private readonly ICollection<IPolyline2> loops = new List<IPolyline2>();
    private readonly HVector[] vertices;

    /// <summary>
    /// Perimeter labels in position order; each cycle in processedLoop bounds one region.
    /// </summary>
    internal List<VertexData> parms = new List<VertexData>();
    internal ICollection<IList<VertexData>> processedLoop = new List<IList<VertexData>>();
    internal ICollection<IList<VertexData>> cwLabels = new List<IList<VertexData>>();
    internal ICollection<IList<VertexData>> ccwLabels = new List<IList<VertexData>>();
    internal ICollection<IPolyline2> cwPolygons = new List<IPolyline2>();
    internal ICollection<IPolyline2> ccwPolygons = new List<IPolyline2>();
    /// <summary>
    /// Entry i describes the edge from corner i to the next; edges that no cycle touches stay
    /// TOCHECK.
    /// </summary>
    private IntersectionFlags[] edgeClassification = new[] { IntersectionFlags.TOCHECK, IntersectionFlags.TOCHECK, IntersectionFlags.TOCHECK };

    public IList<IntersectionFlags> EdgeClassification { get { return edgeClassification; } }
    public HVector Normal { get; }

    public TriangleTessellator(HVector v0, HVector v1, HVector v2,
        ICollection<IPolyline2> sectionLines)
    {
        // Looped lines lose their last point in place and skip labelling; open strips get
        // perimeter labels.
        foreach (IPolyline2 sl in sectionLines)
        {
            if (sl.IsLooped)
            {
                sl.RemoveAt(sl.Count - 1);
                loops.Add(sl);
            }
            else
            {
                strips.Add(sl);
            }
        }

        vertices = new[] { v0, v1, v2 };

        // Cross product of the edges from v0, so the normal follows the v0, v1, v2 winding; the
        // clockwise side uses its negation.
        HVector v = vertices[1] - vertices[0];
        v = v.Cross(vertices[2] - vertices[0]);
        Normal = v.Normal;

        SortLabels();

        // A strip whose two labels are adjacent cuts off a region bounded by the strip and the
        // edge between its ends, kept as a two-label cycle; the skip stops its END from pairing
        // with the next label.
        for (int i = 0; i < parms.Count; i++)
        {
            int j = i + 1;
            if (j >= parms.Count) break;

            if (parms[i].SameSeg(parms[j]))
            {
                List<VertexData> pLoop = new List<VertexData>();
                pLoop.Add(parms[i]);
                pLoop.Add(parms[j]);
                processedLoop.Add(pLoop);
                i = j;
            }
        }

        RecursiveSplitList(parms);

        ClassifyHandedness();
        GenerateCcwPolygons();
        GenerateCwPolygons();
    }

    /// <summary>
    /// Reads each clockwise cycle back to front, adding corners, and adding the strip's points only
    /// at END labels so each strip is added once.
    /// </summary>
    private void GenerateCwPolygons()
    {
        foreach (IList<VertexData> loop in cwLabels)
        {
            List<HVector> parms = new List<HVector>();
            for (int i = loop.Count - 1; i >= 0; i--)
            {
                if (loop[i].CornerIndex != -1)
                {
                    parms.Add(vertices[loop[i].CornerIndex]);
                }
                else if (loop[i].Type == VertexData.VertexType.END)
                {
                    foreach (HVector pt in loop[i].SectionLine)
                        parms.Add(pt);
                }
            }

            cwPolygons.Add(new Polyline(parms, 0));
        }
    }

    /// <summary>
    /// Adds corners in cycle order and a strip's points at its START label, so each strip appears
    /// once.
    /// </summary>
    private void GenerateCcwPolygons()
    {
        foreach (IList<VertexData> loop in ccwLabels)
        {
            List<HVector> parms = new List<HVector>();
            foreach (VertexData pt in loop)
            {
                if (pt.CornerIndex != -1)
                {
                    parms.Add(vertices[pt.CornerIndex]);
                }
                else if (pt.Type == VertexData.VertexType.START)
                {
                    foreach (HVector pt2 in pt.SectionLine)
                        parms.Add(pt2);
                }
            }

            ccwPolygons.Add(new Polyline(parms, 0));
        }
    }

    /// <summary>
    /// A corner followed cyclically by another corner means its whole edge bounds this region:
    /// OUTSIDE for counter-clockwise cycles, INSIDE for clockwise ones. A corner followed by a
    /// strip label means its edge is crossed. Later cycles overwrite earlier marks.
    /// </summary>
    private void ClassifyHandedness()
    {
        foreach (IList<VertexData> loop in processedLoop)
        {
            if (VertexData.IsCCW(loop))
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    if (loop[i].Type == VertexData.VertexType.TRIANGLE && loop[(i + 1) % loop.Count].Type == VertexData.VertexType.TRIANGLE)
                    {
                        edgeClassification[loop[i].CornerIndex] = IntersectionFlags.OUTSIDE;
                    }
                    else if (loop[i].Type == VertexData.VertexType.TRIANGLE)
                    {
                        edgeClassification[loop[i].CornerIndex] = IntersectionFlags.INTERSECTED;
                    }
                }

                ccwLabels.Add(loop);
            }
            else
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    if (loop[i].Type == VertexData.VertexType.TRIANGLE && loop[(i + 1) % loop.Count].Type == VertexData.VertexType.TRIANGLE)
                    {
                        edgeClassification[loop[i].CornerIndex] = IntersectionFlags.INSIDE;
                    }
                    else if (loop[i].Type == VertexData.VertexType.TRIANGLE)
                    {
                        edgeClassification[loop[i].CornerIndex] = IntersectionFlags.INTERSECTED;
                    }
                }

                cwLabels.Add(loop);
            }
        }
    }

    // typical cases
    //
    //   0 -- 2              0 ---- 2
    //    \  /                \    /
    //     1                   1--1 
    //    / \                 /    \
    //   3 - 4               3 ---- 4
    // split the list into two, for it's easier to process
    //  generalize into this typical case and loop to the origin
    //   0 -- 2    0 ----  2
    //    \  /      \    /
    // 0   1     0   1--1    0
    //  \ /       \ /    \  /
    //   1         1 ---- 1
    //  /         /       \
    // 3 - 4     3 ---- 4  3
    private void RecursiveSplitList(IList<VertexData> inputList)
    {
        // firstCut is the first strip label that is not followed by its partner and is not of the
        // head's strip; secCut is its partner further on. Outer keeps labels up to firstCut and
        // from secCut on, inner keeps those between, so both share the strip's labels. Example:
        // [C0, S, C1, E, C2] splits into [C0, S, E, C2] and [S, C1, E], neither of which cuts
        // again. Two or fewer labels can't be cut.
        if (inputList.Count <= 2)
        {
            processedLoop.Add(inputList);
            return;
        }

        int firstCut = -1;
        int secCut = -1;

        for (int i = 0; i < inputList.Count; i++)
        {
            int j = i + 1;
            if (j >= inputList.Count) break;

            if (inputList[i].SameSeg(inputList[j]))
            {
                // walk to the end of the same segment line
                i = j;
            }
            else if (inputList[i].Type != VertexData.VertexType.TRIANGLE &&
                !inputList[i].SameSeg(inputList[j]) &&
                !inputList[i].SameSeg(inputList[0]))
            {
                firstCut = i;
                break;
            }
        }

        if (firstCut != -1)
        {
            for (int i = firstCut + 1; i < inputList.Count; i++)
            {
                if (inputList[i].SameSeg(inputList[firstCut]))
                {
                    secCut = i;
                    break;
                }
            }
            // A strip label with no partner after it leaves the list unsplittable, so this throws.
            if (secCut == -1)
            {
                throw new InvalidOperationException(
                    "BrileDor.MeshBooleanOps.TriRemesh2.SplitList(): secCut is -1");
            }
        }

        if (firstCut == -1 || secCut == -1)
        {
            processedLoop.Add(inputList);
            return;
        }

        // do splitting
        List<VertexData> outer = new List<VertexData>();
        List<VertexData> inner = new List<VertexData>();

        // outer loop
        for (int i = 0; i <= firstCut; i++)
            outer.Add(inputList[i]);

        for (int i = secCut; i < inputList.Count; i++)
            outer.Add(inputList[i]);

        // inner loop
        for (int i = firstCut; i <= secCut; i++)
            inner.Add(inputList[i]);

        RecursiveSplitList(outer);
        RecursiveSplitList(inner);
    }

    private void SortLabels()
    {
        // Corner positions are cumulative edge lengths from v0: corners (0,0), (3,0), (3,4) get 0,
        // 3 and 7.
        LineSeg[] lineSegs = new LineSeg[3];
        for (sbyte i = 0; i < 3; i++)
        {
            double pos = i == 0 ? 0.0 : parms[i - 1].Pos +
                (vertices[i] - vertices[i - 1]).Length;

            parms.Add(new VertexData(i, pos));
            lineSegs[i] = new LineSeg(vertices[i], vertices[(i + 1) % 3]);
        }

        foreach (IPolyline2 strip in strips)
        {
            // A strip end goes on its nearest edge, at that edge's start position plus the
            // straight distance from its origin; ties favour the lower edge, so an end at v0 gets
            // 0 rather than the full perimeter.
            int prevIdx = FindClosestEdgeIndex(lineSegs, strip.First());
            parms.Add(new VertexData(strip, VertexData.VertexType.START,
                parms[prevIdx].Pos + (strip.First() - lineSegs[prevIdx].Org).Length));

            int nextIdx = FindClosestEdgeIndex(lineSegs, strip.Last());
            parms.Add(new VertexData(strip, VertexData.VertexType.END,
                parms[nextIdx].Pos + (strip.Last() - lineSegs[nextIdx].Org).Length));
        }

        // Equal positions order END, corner, START, so an ending strip is labelled before a corner
        // it touches and a starting one after.
        parms.Sort();

        // sorting obnormal issue:
        // when two seg lines on the edge of the triangle, unable to sort.
        for (int i = 2; i <= parms.Count; i++)
        {
            if (parms[i - 1].Type == VertexData.VertexType.TRIANGLE &&
                parms[i % parms.Count].Type == VertexData.VertexType.TRIANGLE &&
                parms[i - 2].SectionLine != null &&
                parms[i - 2].SectionLine == parms[(i + 1) % parms.Count].SectionLine &&
                parms[i - 1].OnSamePos(parms[i - 2]) &&
                parms[i % parms.Count].OnSamePos(parms[(i + 1) % parms.Count]))
            {
                MathLib.Utilities.Swap(parms, i - 2, i - 1);
                MathLib.Utilities.Swap(parms, i % parms.Count, (i + 1) % parms.Count);
            }
        }

        // rotate once when parms[0] is not TRIANGLE.
        if (parms[0].Type != VertexData.VertexType.TRIANGLE)
        {
            parms.Add(parms[0]);
            parms.RemoveAt(0);
        }
    }

    /// <summary>
    /// Ties keep the lower edge index.
    /// </summary>
    internal static int FindClosestEdgeIndex(LineSeg[] segs, HVector pt)
    {
        double minLength = float.MaxValue;
        int minIdx = 0;
        for (int i = 0; i < 3; i++)
        {
            double length = segs[i].GetClosestConnection(pt).Length;
            if (minLength > length)
            {
                minLength = length;
                minIdx = i;
            }
        }
        return minIdx;
    }

    /// <summary>
    /// Feeds the closed loops and counter-clockwise polygons to one factory with the triangle
    /// normal, and concatenates the triangles of every simple polygon it builds.
    /// </summary>
    public IList<HVector> GetCcwTriangleList()
    {
        SimplePolygonFactory sp = new SimplePolygonFactory(Normal);
        foreach (IPolyline2 loop in loops)
        {
            sp.AddLoop(loop);
        }
        foreach (IPolyline2 poly in ccwPolygons)
        {
            sp.AddLoop(poly);
        }

        ICollection<PlanePolygon> spList = sp.GenerateSimplePolygons();

        List<HVector> triResult = new List<HVector>();
        foreach (PlanePolygon simplePoly in spList)
        {
            IList<HVector> t = simplePoly.GetTriangles();
            triResult.AddRange(t);
        }

        return triResult;
    }

    /// <summary>
    /// Mirrors the counter-clockwise list, using the clockwise polygons and the negated normal.
    /// </summary>
    public IList<HVector> GetCwTriangleList()
    {
        SimplePolygonFactory sp = new SimplePolygonFactory(-Normal);
        foreach (IPolyline2 loop in loops) sp.AddLoop(loop);
        foreach (IPolyline2 poly in cwPolygons) sp.AddLoop(poly);

        ICollection<PlanePolygon> spList = sp.GenerateSimplePolygons();

        List<HVector> triResult = new List<HVector>();
        foreach (PlanePolygon simplePoly in spList)
        {
            IList<HVector> t = simplePoly.GetTriangles();
            triResult.AddRange(t);
        }

        return triResult;
    }

    public ICollection<HVector> GetTriangles(TriDirection mode)
    {
        if (mode == TriDirection.CCW) return GetCcwTriangleList();

        return GetCwTriangleList();
    }
}
}
