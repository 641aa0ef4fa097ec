/*
 * Gives the signed perpendicular distance from a landmark to the infinite line through a Line's
 * two landmarks. The value is recomputed and announced whenever the line or the point raises
 * PropertyChanged.
 */
using System.Windows;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class DistanceToPlaneMeasurement: CommonBase, IMeasurement
    {
        public DistanceToPlaneMeasurement(Line plane, Landmark2D pt, float mean, float sd)
        {
            Plane = plane;
            Pt = pt;
            // Line re-raises PropertyChanged whenever either of its landmarks changes, so moving
            // an endpoint also triggers a recompute.
            Plane.PropertyChanged += OnMeasurementChanged;
            Pt.PropertyChanged += OnMeasurementChanged;
            UpdateValue();
            Mean = mean;
            SD = sd;
        }

        public Line Plane { get; private set; }

        public Landmark2D Pt { get; private set; }

        private void UpdateValue()
        {
            // Worked example: with Mrk0 (0,0) and Mrk1 (10,0), v becomes (1,0) and n becomes
            // (0,1); a point at (3,4) gives 4 and (3,-4) gives -4. Coincident endpoints make
            // v.Length 0, so the result is NaN.
            var v = Plane.Mrk1.Pos - Plane.Mrk0.Pos;
            v = v / v.Length;
            var n = new Point(-v.Y, v.X);
            Value = (Pt.Pos.X - Plane.Mrk0.Pos.X) * n.X + (Pt.Pos.Y - Plane.Mrk0.Pos.Y) * n.Y;
        }

        private void OnMeasurementChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateValue();
        }

        #region IMeasurement Members

        public string Unit
        {
            get { return "mm"; }
        }

        private double val;
        public double Value
        {
            get
            {
                return val;
            }
            private set
            {
                val = value;
                NotifyPropertyChanged("Value");
            }
        }

        public float Mean { get; }
        public float SD { get; }

        #endregion
    }
}
