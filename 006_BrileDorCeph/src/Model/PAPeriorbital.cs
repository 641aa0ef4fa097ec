/*
 * Outlines the periorbital region as ten control points around the Z–Or segment, with Z and Or
 * included as given. Points are offset perpendicular to the segment from its midpoint and from
 * interpolationPtsInLine points on it: 0.3 of the Z–Or length to one side and 0.8 to the other.
 * Further points are shifted along the segment. A Z named exactly "ZL" swaps the two sides.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
namespace BrileDor.Ceph.Model
{
    public class PAPeriorbital : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAPeriorbital(Landmark Z, Landmark Or)
        {
            Vector ZOrv = Or.Pos - Z.Pos;
            double ZOrd = ZOrv.Length;
            ZOrv /= ZOrv.Length;

            Vector ODv = new Vector(-ZOrv.Y, ZOrv.X);
            Point c = new Point((Z.Pos.X + Or.Pos.X) / 2, (Z.Pos.Y + Or.Pos.Y) / 2);
            Point[] pt = MathFunctions.interpolationPtsInLine(Z.Pos, Or.Pos, 2);

            // By default sFrontal lands 0.25 of the length on the 0.8 side of c, since (0.3 −
            // 0.8)/2 = −0.25. PC and TC then sit half the length either way along the segment from
            // it.
            Point oPt = c + ODv * 0.3 * ZOrd;
            Point pPd = c - ODv * 0.8 * ZOrd;
            Point ZOD = pt[0] + ODv * 0.3 * ZOrd;
            Point JOD = pt[0] - ODv * 0.8 * ZOrd;
            Point ZJP = pt[1] + ODv * 0.3 * ZOrd;
            Point ZJD = pt[1] - ODv * 0.8 * ZOrd;

            if (Z.Name == "ZL")
            {
                oPt = c - ODv * 0.3 * ZOrd;
                pPd = c + ODv * 0.8 * ZOrd;
                ZOD=pt[0]-ODv * 0.3 * ZOrd;
                JOD = pt[0] + ODv * 0.8 * ZOrd;
                ZJP = pt[1] - ODv * 0.3 * ZOrd;
                ZJD = pt[1] + ODv * 0.8 * ZOrd;
            }
            Point sFrontal = new Point((oPt.X +pPd.X)/2,(oPt.Y + pPd.Y) / 2);
            Point PC = sFrontal + ZOrv * 0.5 * ZOrd;
            Point TC = sFrontal - ZOrv * 0.5 * ZOrd;
            Point[] PpT = MathFunctions.interpolationPtsInLine(oPt,pPd,2);
            Point PpB = PpT[1] + ZOrv * 0.4 * ZOrd;
            Point PpD = PpT[1] - ZOrv * 0.4 * ZOrd;

            // Points are added in order round the outline. Names take Z's second character, so
            // Z.Name needs at least two characters.
            ControlPoints.Add(Z);
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "01", ZOD));
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "03", ZJP));
            ControlPoints.Add(Or);
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "04", PC));
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "05", PpB));
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "06", ZJD));
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "08", JOD));
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "09", PpD));
            ControlPoints.Add(new Landmark("Per" + Z.Name.Substring(1, 1) + "10", TC));

        }
    }
}
