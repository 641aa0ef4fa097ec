/*
 * Computes two-dimensional union, intersection and subtraction of two closed polygons, with the
 * second polygon placed in the first's frame by a transform. Boolean walks both ObrTree
 * hierarchies in pairs and records every edge crossing, keyed by edge index and then by distance
 * along that edge. SplitAtCrossings cuts each boundary at those points into open pieces and files
 * each piece as inside or outside the other polygon. Union, Intersect and Subtract each call
 * Boolean first, then feed the chosen pieces as segments into a PolylineFactory to rebuild closed
 * outlines. The four piece lists are shared state, and every Boolean call refills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BoundingBox = BrileDor.MathLib.BoundingBox;
using HVector = BrileDor.MathLib.HVector;
using LineSeg = BrileDor.MathLib.LineSeg;
using LineSeg2D = BrileDor.MathLib.LineSeg2D;
using Point2D = BrileDor.MathLib.Point2D;
using XForm = BrileDor.MathLib.XForm;

namespace BrileDor.Geometry.BooleanOps;

public class TwoDOps
{
  /// <summary>
  /// Appends each polygon's first vertex again, so the polyline and its tree also cover the closing
  /// edge from the last vertex back to the first.
  /// </summary>
  public TwoDOps(Polygon poly0, Polygon poly1)
  {
    Polygon0 = poly0 ?? throw new ArgumentNullException(nameof(poly0));
    Polygon1 = poly1 ?? throw new ArgumentNullException(nameof(poly1));

    var list = new List<HVector>(poly0);
    list.Add(poly0.First());
    Poly0 = new Polyline(list, 0f);
    ObrTree0 = new ObrTree(Poly0);

    list = new List<HVector>(poly1);
    list.Add(poly1.First());
    Poly1 = new Polyline(list, 0f);
    ObrTree1 = new ObrTree(Poly1);
  }

  /// <summary>
  /// Reuses each tree's own polyline as Poly0 or Poly1 and wraps a Polygon around it.
  /// </summary>
  public TwoDOps(ObrTree tree0, ObrTree tree1)
  {
    ObrTree0 = tree0 ?? throw new ArgumentNullException(nameof(tree0));
    ObrTree1 = tree1 ?? throw new ArgumentNullException(nameof(tree1));

    Polygon0 = new Polygon(tree0.Polyline);
    Poly0 = tree0.Polyline;

    Polygon1 = new Polygon(tree1.Polyline);
    Poly1 = tree1.Polyline;
  }

  public Polygon Polygon0 { get; }
  public Polygon Polygon1 { get; }

  public IPolyline2 Poly0 { get; }
  public IPolyline2 Poly1 { get; }

  public ObrTree ObrTree0 { get; }
  public ObrTree ObrTree1 { get; }

  /// <summary>
  /// Pieces of polygon 0's boundary that lie inside polygon 1, kept in polygon 0's frame.
  /// </summary>
  public IList<IPolyline2> Poly0Inside { get; } = new List<IPolyline2>();

  public IList<IPolyline2> Poly0Outside { get; } = new List<IPolyline2>();

  public IList<IPolyline2> Poly1Inside { get; } = new List<IPolyline2>();

  public IList<IPolyline2> Poly1Outside { get; } = new List<IPolyline2>();

  /// <summary>
  /// t01 maps polygon 1 into polygon 0's frame. Returns true if at least one edge crossing was
  /// found. Each data map goes from edge index to a sorted map of distance along the edge to
  /// crossing point.
  /// </summary>
  public bool Boolean(XForm t01)
  {
    Poly1Inside.Clear();
    Poly1Outside.Clear();
    var data0 = new Dictionary<int, SortedDictionary<double, HVector>>();
    var data1 = new Dictionary<int, SortedDictionary<double, HVector>>();
    var ret = RecursiveGetIntersectionLines(ObrTree0.Root, ObrTree1.Root, data0, data1, t01);
    // Polygon 0's pieces are in frame 0, so the inverse transform moves their sample points into
    // polygon 1's frame before the enclosure test.
    SplitAtCrossings(t01.GetInverse(), data0, Polygon0, Polygon1, Poly0Inside, Poly0Outside);
    SplitAtCrossings(t01, data1, Polygon1, Polygon0, Poly1Inside, Poly1Outside);
    return ret;
  }

  /// <summary>
  /// Walks the edges that have crossings in ascending index order. Each crossing closes the current
  /// piece and starts the next one. The vertices between one crossing edge and the next are
  /// appended along the way. For example, with 4 vertices and one crossing on each of edges 1 and
  /// 3, the pieces are c1,v2,v3,c3 and c3,v0,v1,c1.
  /// </summary>
  private void SplitAtCrossings(XForm t01, Dictionary<int, SortedDictionary<double, HVector>> intersectData,
    Polygon thisPolygon, Polygon otherPolygon,
    IList<IPolyline2> insides, IList<IPolyline2> outsides)
  {
    insides.Clear();
    outsides.Clear();
    List<IPolyline2> polies = new List<IPolyline2>();
    IList<HVector> points = null;
    if (intersectData.Count > 0)
    {
      var keys = intersectData.Keys.OrderBy(k => k).ToArray();
      // Runs one step past the last key, so the piece that wraps past vertex 0 is closed by the
      // first crossing again.
      for (var ii = 0; ii <= keys.Length; ii++)
      {
        if (ii == keys.Length)
        {
          points.Add(intersectData[keys[ii % keys.Length]].Values.First());
          break;
        }

        var list = intersectData[keys[ii % keys.Length]].Values.ToList();
        for (var jj = 0; jj < list.Count; jj++)
        {
          if (points != null)
          {
            points.Add(list[jj]);
            polies.Add(new Polyline(points, 1e-6f));
            points = new List<HVector> { list[jj] };
          }
          else
          {
            points = new List<HVector> { list[jj] };
          }
        }

        // For the last key, the target wraps by adding the vertex count. From edge 3 in a 4-vertex
        // polygon the target is 1 + 4 = 5, so vertices 4%4=0 and 1 are appended.
        var last = (ii + 1 < keys.Length) ? keys[ii + 1] : keys[(ii + 1) % keys.Length] + thisPolygon.Count;
        for (var jj = keys[ii] + 1; jj <= last; jj++)
        {
          points.Add((thisPolygon[jj % thisPolygon.Count]));
        }
      }
    }
    else
    {
      // With no crossings, the whole closed boundary becomes a single piece.
      points = new List<HVector>();
      for (var jj = 0; jj < thisPolygon.Count; jj++)
      {
        points.Add(thisPolygon[jj]);
      }

      points.Add(thisPolygon.First());
    }

    polies.Add(new Polyline(points, 1e-6f));

    foreach (var poly in polies)
    {
      // Each piece is classified by one sample point: its middle vertex, or the midpoint when it
      // has only two points.
      var pt = poly.Count > 2 ? poly[poly.Count / 2] : (0.5 * (poly[0] + poly[1]));
      if (otherPolygon.Encloses(t01 * pt))
      {
        insides.Add(poly);
      }
      else
      {
        outsides.Add(poly);
      }
    }
  }

  /// <summary>
  /// Returns false as soon as the two nodes' boxes are separated under t01. When only one node has
  /// children, only that node is split. At two leaves, every pair of edges in their index ranges is
  /// tested.
  /// </summary>
  bool RecursiveGetIntersectionLines(ObbTree.ObbNode node0, ObbTree.ObbNode node1,
    IDictionary<int, SortedDictionary<double, HVector>> data0,
    IDictionary<int, SortedDictionary<double, HVector>> data1, XForm t01)
  {
    if (!node0.SeparationAxisTest(node1, t01))
    {
      return false;
    }

    var ret = false;
    if (node0.child0 != null && node1.child0 != null)
    {
      ret |= RecursiveGetIntersectionLines(node0.child0, node1.child0, data0, data1, t01);
      ret |= RecursiveGetIntersectionLines(node0.child0, node1.child1, data0, data1, t01);
      ret |= RecursiveGetIntersectionLines(node0.child1, node1.child0, data0, data1, t01);
      ret |= RecursiveGetIntersectionLines(node0.child1, node1.child1, data0, data1, t01);
    }
    else if (node0.child0 != null)
    {
      ret |= RecursiveGetIntersectionLines(node0.child0, node1, data0, data1, t01);
      ret |= RecursiveGetIntersectionLines(node0.child1, node1, data0, data1, t01);
    }
    else if (node1.child0 != null)
    {
      ret |= RecursiveGetIntersectionLines(node0, node1.child0, data0, data1, t01);
      ret |= RecursiveGetIntersectionLines(node0, node1.child1, data0, data1, t01);
    }
    else
    {
      for (var index0 = node0.startIndex; index0 < node0.endIndex; index0++)
      {
        for (var index1 = node1.startIndex; index1 < node1.endIndex; index1++)
        {
          var pt0 = new LineSeg2D((Point2D)Poly0[index0],
            (Point2D)Poly0[(index0 + 1) % Poly0.Count]);
          // Polygon 1's edge is moved into polygon 0's frame, so both segments are compared in one
          // frame.
          var pt1 = new LineSeg2D((Point2D)(t01 * Poly1[index1 % Poly1.Count]),
            (Point2D)(t01 * Poly1[(index1 + 1) % Poly1.Count]));
          var pt = pt0.GetIntersection(pt1);
          // The crossing counts only if it lies within both segments and not just on their
          // infinite lines.
          if (pt0.IsBetween(pt) && pt1.IsBetween(pt))
          {
            ret = true;
            if (!data0.ContainsKey(index0))
            {
              data0.Add(index0, new SortedDictionary<double, HVector>());
            }

            // The distance from the edge start becomes the sort key, so the crossings on one edge
            // come out in order along it. The point is rebuilt from the edge's own untransformed
            // vertices and unit direction.
            var diff = (pt - pt0.Org).Length;
            var v = Poly0[index0] + (diff *
              (Poly0[(index0 + 1) % Poly0.Count] - Poly0[index0]).Normal);
            // If a second crossing has exactly the same distance, it is dropped and the first is
            // kept.
            if (!data0[index0].ContainsKey(diff))
            {
              data0[index0].Add(diff, v);
            }

            if (!data1.ContainsKey(index1))
            {
              data1.Add(index1, new SortedDictionary<double, HVector>());
            }

            diff = (pt - pt1.Org).Length;
            // This point is built from Poly1's own vertices, so data1 holds points in polygon 1's
            // coordinates.
            v = Poly1[index1] + (diff * (Poly1[(index1 + 1) % Poly1.Count] - Poly1[index1]).Normal);
            if (!data1[index1].ContainsKey(diff))
            {
              data1[index1].Add(diff, v);
            }
          }
        }
      }
    }

    return ret;
  }

  /// <summary>
  /// Returns the Poly0Inside list object itself, which the next Boolean call clears and refills.
  /// </summary>
  public IList<IPolyline2> GetInsideLines(XForm t0, XForm t1)
  {
    var t12 = ObbTree.GetT12(t0, t1);
    Boolean(t12);
    return Poly0Inside;
  }

  /// <summary>
  /// The box spans both polygons in frame 0 and gives the factory its bounds. A union keeps the
  /// outside pieces of both polygons.
  /// </summary>
  public IList<IPolyline2> Union(XForm t0, XForm t1)
  {
    var t12 = ObbTree.GetT12(t0, t1);
    Boolean(t12);
    var box = new BoundingBox();
    foreach (var pt in Polygon0)
    {
      box.AddPoint(pt);
    }

    foreach (var pt in Polygon1)
    {
      box.AddPoint(t12 * pt);
    }

    var polyFactory = new PolylineFactory(box, 1e-6f);
    foreach (var poly in Poly0Outside)
    {
      for (var ii = 0; ii < poly.Count - 1; ii++)
      {
        polyFactory.Add(new LineSeg(poly[ii], poly[ii + 1]));
      }
    }

    foreach (var poly in Poly1Outside)
    {
      for (var ii = 0; ii < poly.Count - 1; ii++)
      {
        var v0 = t12 * poly[ii];
        // Polygon 1's points get polygon 0's first Z, so every segment lies in one plane.
        v0.Z = Polygon0.First().Z;
        var v1 = t12 * poly[ii + 1];
        v1.Z = Polygon0.First().Z;
        polyFactory.Add(new LineSeg(v0, v1));
      }
    }

    return polyFactory.Close();
  }

  /// <summary>
  /// An intersection keeps the inside pieces of both polygons.
  /// </summary>
  public IList<IPolyline2> Intersect(XForm t0, XForm t1)
  {
    var t12 = ObbTree.GetT12(t0, t1);
    Boolean(t12);
    var box = new BoundingBox();
    foreach (var pt in Polygon0)
    {
      box.AddPoint(pt);
    }

    foreach (var pt in Polygon1)
    {
      box.AddPoint(t12 * pt);
    }

    var polyFactory = new PolylineFactory(box, 1e-6f);
    foreach (var poly in Poly0Inside)
    {
      for (var ii = 0; ii < poly.Count - 1; ii++)
      {
        polyFactory.Add(new LineSeg(poly[ii], poly[ii + 1]));
      }
    }

    foreach (var poly in Poly1Inside)
    {
      for (var ii = 0; ii < poly.Count - 1; ii++)
      {
        var v0 = t12 * poly[ii];
        // The Z value comes from the first point of the first outside piece of polygon 0.
        v0.Z = Poly0Outside[0].First().Z;
        var v1 = t12 * poly[ii + 1];
        v1.Z = Poly0Outside[0].First().Z;
        polyFactory.Add(new LineSeg(v0, v1));
      }
    }

    return polyFactory.Close();
  }

  /// <summary>
  /// Keeps polygon 0's outside pieces plus polygon 1's inside pieces, added in reverse order (ii+1
  /// before ii) so they run the opposite way to the rest of polygon 1's boundary.
  /// </summary>
  public IList<IPolyline2> Subtract(XForm t0, XForm t1)
  {
    var t12 = ObbTree.GetT12(t0, t1);
    Boolean(t12);
    var box = new BoundingBox();
    foreach (var pt in Polygon0)
    {
      box.AddPoint(pt);
    }

    foreach (var pt in Polygon1)
    {
      box.AddPoint(t12 * pt);
    }

    var polyFactory = new PolylineFactory(box, 1e-6f);
    foreach (var poly in Poly0Outside)
    {
      for (var ii = 0; ii < poly.Count - 1; ii++)
      {
        polyFactory.Add(new LineSeg(poly[ii], poly[ii + 1]));
      }
    }

    foreach (var poly in Poly1Inside)
    {
      for (var ii = 0; ii < poly.Count - 1; ii++)
      {
        var v0 = t12 * poly[ii + 1];
        v0.Z = Poly0Outside[0].First().Z;
        var v1 = t12 * poly[ii];
        v1.Z = Poly0Outside[0].First().Z;
        polyFactory.Add(new LineSeg(v0, v1));
      }
    }

    return polyFactory.Close();
  }
}
