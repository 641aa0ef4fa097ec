/*
 * Defines a named point whose Pos change is announced through PropertyChanged, plus two subclasses
 * whose positions are derived. IntersectionPt and ProjectionPt subscribe to their source
 * landmarks, recompute on every "Pos" change, and unsubscribe in Dispose. Because a derived point
 * sets its own Pos, it notifies in turn, so lines and measurements built on it update in a chain.
 */
using System.Windows;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class Landmark2D : CommonBase
    {
        public Landmark2D(string name)
        {
            Name = name;
        }

        public string Name { get; }

        private Point coorindate;
        public Point Pos
        {
            get
            {
                return coorindate;
            }
            set
            {
                coorindate = value;
                // This raises a notification on every assignment, even when the value is the same.
                NotifyPropertyChanged("Pos");
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class IntersectionPt : Landmark2D
    {
        public IntersectionPt(string name, Line l1, Line l2)
            : base(name)
        {
            // It subscribes to the four endpoint landmarks directly, so each sender is a
            // Landmark2D with property "Pos".
            l1.Mrk0.PropertyChanged += OnLineChanged;
            l1.Mrk1.PropertyChanged += OnLineChanged;
            l2.Mrk0.PropertyChanged += OnLineChanged;
            l2.Mrk1.PropertyChanged += OnLineChanged;
            L1 = l1;
            L2 = l2;
            // Computes the initial position once; later updates come only from the subscriptions.
            OnLineChanged(l1.Mrk0, new System.ComponentModel.PropertyChangedEventArgs("Pos"));
        }

        protected override void Dispose(bool disposing)
        {
            L1.Mrk0.PropertyChanged -= OnLineChanged;
            L1.Mrk1.PropertyChanged -= OnLineChanged;
            L2.Mrk0.PropertyChanged -= OnLineChanged;
            L2.Mrk1.PropertyChanged -= OnLineChanged;
            base.Dispose(disposing);
        }

        public Line L1 { get; }

        public Line L2 { get; }

        private void OnLineChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(!(sender is Landmark2D))
                return;
            if (e.PropertyName=="Pos")
            {
                // mb is the cross product of the two directions and t is the position along L1, so
                // the result lies on the infinite lines and t may fall outside 0..1. Example: L1
                // (0,0)-(2,2) and L2 (0,2)-(2,0) give mb = 8, t = 4 / 8 = 0.5 and Pos = (1,1).
                // Parallel lines make mb 0, and Pos becomes infinite or NaN.
                var mb = (L1.Mrk0.Pos.X - L1.Mrk1.Pos.X) * (L2.Mrk1.Pos.Y - L2.Mrk0.Pos.Y) + (L2.Mrk1.Pos.X - L2.Mrk0.Pos.X) * (L1.Mrk1.Pos.Y - L1.Mrk0.Pos.Y);
                var t = (L1.Mrk0.Pos.X*(L2.Mrk1.Pos.Y - L2.Mrk0.Pos.Y)+L2.Mrk0.Pos.X*(L1.Mrk0.Pos.Y-L2.Mrk1.Pos.Y)+L2.Mrk1.Pos.X*(L2.Mrk0.Pos.Y-L1.Mrk0.Pos.Y))/mb;
                Pos = L1.Mrk0.Pos + (L1.Mrk1.Pos - L1.Mrk0.Pos) * t;
            }
        }
    }

    public class ProjectionPt: Landmark2D
    {
        public ProjectionPt(string name, Line line, Landmark2D point): base(name)
        {
            line.Mrk0.PropertyChanged += OnChanged;
            line.Mrk1.PropertyChanged += OnChanged;
            point.PropertyChanged += OnChanged;
            Ln = line;
            Pt = point;
            OnChanged(Pt, new System.ComponentModel.PropertyChangedEventArgs("Pos"));
        }

        protected override void Dispose(bool disposing)
        {
            Ln.Mrk0.PropertyChanged -= OnChanged;
            Ln.Mrk1.PropertyChanged -= OnChanged;
            Pt.PropertyChanged -= OnChanged;
            base.Dispose(disposing);
        }

        public Line Ln { get; }
        public Landmark2D Pt { get; }
        private void OnChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!(sender is Landmark2D))
                return;
            if (e.PropertyName == "Pos")
            {
                // Projects Pt onto the unit direction of Ln. Example: line (0,0)-(4,0) and Pt
                // (3,5) give v = (1,0), k = 3 and Pos = (3,0). Coincident line endpoints give NaN.
                var v = Ln.Mrk1.Pos - Ln.Mrk0.Pos;
                v = v / v.Length;
                var k = (Pt.Pos.X * v.X + Pt.Pos.Y * v.Y) - (Ln.Mrk0.Pos.X * v.X + Ln.Mrk0.Pos.Y * v.Y);
                Pos = Ln.Mrk0.Pos + k * v;
            }
        }
    }
}
