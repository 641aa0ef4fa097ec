/*
 * Produces a four-point midline through Cg and ANS. The line extends half the Cg–ANS distance
 * behind Cg and, past ANS, by the ANS–Me distance plus 100. Example: Cg (0,100), ANS (0,300) and
 * Me (0,500) give end points (0,0) and (0,600). A negative Y at the back end is reset to 10.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrileDor.MathLib;

namespace BrileDor.Ceph.Model
{
    public class PAMidPlaneCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAMidPlaneCurve(Landmark Cg,Landmark ANS, Landmark Me)
        {
            var AflineV = ANS.Pos - Cg.Pos;
            double d = AflineV.Length;
            AflineV /= d;

            double Ds = (ANS.Pos - Me.Pos).Length;

            Point MpPt0 = Cg.Pos - 0.5 * d * AflineV;
            if (MpPt0.Y < 0)
            {
                MpPt0.Y = 10;
            }

            ControlPoints.Add(new Landmark("MidPlane0", MpPt0));
            ControlPoints.Add(Cg);
            ControlPoints.Add(ANS);
            ControlPoints.Add(new Landmark("MidPlane1", ANS.Pos+(Ds + 100 )* AflineV ));
        }
    }
}
