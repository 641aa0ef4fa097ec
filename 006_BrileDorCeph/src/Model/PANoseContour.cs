using System.Collections.ObjectModel;
using System.Windows;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// One side of the nasal cavity from Cg down to ANS: the points bulge sideways by up to a
    /// quarter of the Cg-ANS length, to the patient's right for "R" and left otherwise.
    /// </summary>
    public class PANoseContour : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PANoseContour(Landmark Cg, Landmark ANS, string side)
        {
            Vector v = ANS.Pos - Cg.Pos;
            double d = v.Length;
            v /= d;
            // Image right is the patient's left on a PA film, so "R" bulges toward smaller X.
            Vector n = new Vector(v.Y, -v.X);
            if (side == "R") n = -n;
            Point[] pts = MathFunctions.interpolationPtsInLine(Cg.Pos, ANS.Pos, 3);
            ControlPoints.Add(new Landmark("Nose" + side + "01", pts[0] + n * 0.1 * d));
            ControlPoints.Add(new Landmark("Nose" + side + "02", pts[1] + n * 0.2 * d));
            ControlPoints.Add(new Landmark("Nose" + side + "03", pts[2] + n * 0.25 * d));
            ControlPoints.Add(new Landmark("Nose" + side + "04", ANS.Pos + n * 0.1 * d));
        }
    }
}
