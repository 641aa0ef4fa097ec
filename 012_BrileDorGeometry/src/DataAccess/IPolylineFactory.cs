/*
 * Declares the contract for collecting line segments, strips and loops, and for closing the
 * collection into a list of polylines.
 */
using System.Collections.Generic;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.DataAccess
{
    public interface IPolylineFactory
    {
        IList<IPolyline2> Close();
        void Add(LineSeg item);
        void Add(IEnumerable<LineSeg> items);
        void AddLoop(IList<HVector> points);
        void AddStrip(IList<HVector> points);

        int NumOfPoints { get; }
        float Tolerance { get; }
        int Count { get; }
        IList<IPolyline2> Polygons { get; }
    }
}
