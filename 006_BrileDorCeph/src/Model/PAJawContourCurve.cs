/*
 * Builds the lower jaw outline as sixteen control points. The path runs from a point beside JR,
 * down through AGR and Me, and back up through AGL to a point beside JL. interpolationPtsInLine
 * subdivides the AGR–Me and Me–AGL chords. The interior points are then pushed outward and
 * downward so the curve bows beyond those straight chords.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
namespace BrileDor.Ceph.Model
{
    public class PAJawContourCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAJawContourCurve(Landmark JR, Landmark AGR, Landmark Me, Landmark AGL, Landmark JL)
        {
            // The two end points lie 200 units horizontally outside JR and JL and 30 units below
            // them.
            Point JCr00 = new Point(JR.Pos.X - 200, JR.Pos.Y + 30);
            Point JCr04 = new Point(JL.Pos.X + 200, JL.Pos.Y + 30);

            //Right
            Point[] JCr12 = MathFunctions.interpolationPtsInLine(JCr00, AGR.Pos, 2);

            Vector JCURV = AGR.Pos - JCr00;
            Point ODV = JCr00 - JCURV ;
            Point[] JCrt = MathFunctions.interpolationPtsInLine(AGR.Pos, Me.Pos, 4);

            //Left
            Point[] JCl07 = MathFunctions.interpolationPtsInLine(JCr04, AGL.Pos, 2);
            
            Vector ODLV = JCr04 - AGL.Pos;
            Point JCl08 = JCr04 + ODLV;
            Point[] JCl06 = MathFunctions.interpolationPtsInLine(JCr04, JCl08, 2);
            Point[] JCll = MathFunctions.interpolationPtsInLine(Me.Pos, AGL.Pos, 4);

            ControlPoints.Add(new Landmark("PAJCR03", JCr00));
            ControlPoints.Add(new Landmark("PAJCR04", JCr12[0]));
            ControlPoints.Add(new Landmark("PAJCR05", JCr12[1]));
            ControlPoints.Add(AGR);
            // Right-side chord points move 30 toward smaller X and 30 to 60 down. The left-side
            // points added after Me mirror this with +30 X.
            ControlPoints.Add(new Landmark("PAJCR06", new Point(JCrt[0].X - 30, JCrt[0].Y + 30)));
            ControlPoints.Add(new Landmark("PAJCR07", new Point(JCrt[1].X - 30, JCrt[1].Y + 60)));
            ControlPoints.Add(new Landmark("PAJCR08", new Point(JCrt[2].X - 30, JCrt[2].Y + 60)));
            ControlPoints.Add(new Landmark("PAJCR09", new Point(JCrt[3].X - 30, JCrt[3].Y + 50)));
            ControlPoints.Add(Me);
            ControlPoints.Add(new Landmark("PAJCL09", new Point(JCll[0].X + 30, JCll[0].Y + 30)));
            ControlPoints.Add(new Landmark("PAJCL08", new Point(JCll[1].X + 30, JCll[1].Y + 60)));
            ControlPoints.Add(new Landmark("PAJCL07", new Point(JCll[2].X + 30, JCll[2].Y + 60)));
            ControlPoints.Add(new Landmark("PAJCL06", new Point(JCll[3].X + 30, JCll[3].Y + 50)));
            ControlPoints.Add(AGL);
            // JCl07 was interpolated from JCr04 toward AGL, so its entries are added in reverse to
            // keep the outline running from AGL out to the end point.
            ControlPoints.Add(new Landmark("PAJCL05", JCl07[1]));
            ControlPoints.Add(new Landmark("PAJCL04", JCl07[0]));
            ControlPoints.Add(new Landmark("PAJCL03", JCr04));
        }
    }
}
