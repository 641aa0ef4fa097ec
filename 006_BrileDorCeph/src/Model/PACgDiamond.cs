/*
 * Builds a diamond-shaped outline of eight control points. The outline starts at the Cg landmark
 * and points along the line from Cg toward ANS. The far vertex sits 200 units from Cg on that
 * line. The two side vertices sit 50 units either side of its midpoint, so the shape has the same
 * size whatever the Cg–ANS distance is.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    public class PACgDiamond : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();

        public PACgDiamond(Landmark Cg, Landmark ANS)
        {
            Vector CgAfV = ANS.Pos - Cg.Pos;
            double ANSd = CgAfV.Length;
            // If ANS and Cg coincide, the length is zero and this division gives NaN components.
            CgAfV /= ANSd;
            Point DpCg03 = Cg.Pos + CgAfV * 200;

            // hV is the unit direction turned a quarter turn. For Cg (0,0) and ANS (0,400) it is
            // (-1,0), which puts DpCg03 at (0,200), Cg01 at (-50,100) and Cg05 at (50,100).
            Vector hV = new Vector(-CgAfV.Y, CgAfV.X);
            Point Cg02 = new Point((Cg.Pos.X + DpCg03.X) / 2, (Cg.Pos.Y + DpCg03.Y) / 2); 
            Point Cg01 = Cg02 + hV*50;
            Point Cg05 = Cg02 - hV*50;

            Point[] PCg = MathFunctions.interpolationPtsInLine(Cg.Pos, Cg01, 1);
            Point[] PD01 = MathFunctions.interpolationPtsInLine(Cg01, DpCg03,1);
            Point[] PD05 = MathFunctions.interpolationPtsInLine(DpCg03, Cg05, 1);
            Point[] PCg2 = MathFunctions.interpolationPtsInLine(Cg05, Cg.Pos, 1);

            // Points are added in order round the outline, alternating vertex and edge point and
            // ending on the edge that returns to Cg.
            ControlPoints.Add(Cg);
            ControlPoints.Add(new Landmark("Cgl01", PCg[0]));
            ControlPoints.Add(new Landmark("CgD02", Cg01));
            ControlPoints.Add(new Landmark("Cgl03", PD01[0]));
            ControlPoints.Add(new Landmark("CgD03", DpCg03));
            ControlPoints.Add(new Landmark("Cgl05",PD05[0]));
            ControlPoints.Add(new Landmark("CgD4", Cg05));
            ControlPoints.Add(new Landmark("Cgl07", PCg2[0]));

        }
    }
}
