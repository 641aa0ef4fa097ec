using System.Collections.ObjectModel;
using System.Windows;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// The upper jugal arc through J: it rises 80 px above J and reaches 40 px outward, outward
    /// being smaller X for a right point (name with "R") and larger X otherwise.
    /// </summary>
    public class PAJCurve1 : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAJCurve1(Landmark J)
        {
            double o = J.Name.Contains("R") ? -1 : 1;
            ControlPoints.Add(J);
            ControlPoints.Add(new Landmark(J.Name + "C101", new Point(J.Pos.X + o * 30, J.Pos.Y - 30)));
            ControlPoints.Add(new Landmark(J.Name + "C102", new Point(J.Pos.X + o * 40, J.Pos.Y - 60)));
            ControlPoints.Add(new Landmark(J.Name + "C103", new Point(J.Pos.X + o * 30, J.Pos.Y - 80)));
        }
    }
}
