/*
 * Places four control points in a short vertical arc beside a chin landmark; the landmark itself
 * is not added. An index of exactly "1" puts the arc on the smaller-X side, and any other string
 * mirrors it to the larger-X side.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace BrileDor.Ceph.Model
{
    public class PAChinMidpoint : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAChinMidpoint(Landmark chin,string index)
        {
            if (index == "1")
            {
                // Example: chin at (100,200) with index "1" gives (80,175), (85,190), (85,210) and
                // (80,225). The middle two points therefore bow 5 units toward the chin.
                Point chinCLoc = new Point(chin.X - 10, chin.Y);
                ControlPoints.Add(new Landmark("chin101", new Point(chinCLoc.X - 10, chinCLoc.Y - 25)));
                ControlPoints.Add(new Landmark("chin102", new Point(chinCLoc.X - 5, chinCLoc.Y - 10)));
                ControlPoints.Add(new Landmark("chin103", new Point(chinCLoc.X - 5, chinCLoc.Y + 10)));
                ControlPoints.Add(new Landmark("chin104", new Point(chinCLoc.X - 10, chinCLoc.Y + 25)));
            }
            else
            {
                Point chinCRLoc = new Point(chin.X + 10, chin.Y);
                ControlPoints.Add(new Landmark("chin201", new Point(chinCRLoc.X + 10, chinCRLoc.Y - 25)));
                ControlPoints.Add(new Landmark("chin202", new Point(chinCRLoc.X + 5, chinCRLoc.Y - 10)));
                ControlPoints.Add(new Landmark("chin203", new Point(chinCRLoc.X + 5, chinCRLoc.Y + 10)));
                ControlPoints.Add(new Landmark("chin204", new Point(chinCRLoc.X + 10, chinCRLoc.Y + 25)));
            }
        }
    }
}
