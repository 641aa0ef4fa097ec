/*
 * Turns two landmarks into a four-point line, with added points at 0.33 and 0.66 of the way from
 * lPt to rPt. Example: (0,0) and (300,0) give (99,0) and (198,0).
 */
using System.Collections.ObjectModel;

namespace BrileDor.Ceph.Model
{
    public class PAPlaneCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAPlaneCurve(Landmark lPt, Landmark rPt, string name)
        {
            var AflineV = rPt.Pos - lPt.Pos;
            double d = AflineV.Length;
            AflineV /= d;
            ControlPoints.Add(lPt);
            ControlPoints.Add(new Landmark(name + "1", lPt.Pos + 0.33 * d * AflineV));
            ControlPoints.Add(new Landmark(name + "2", lPt.Pos + 0.66 * d * AflineV));
            ControlPoints.Add(rPt);
        }

    }
}
