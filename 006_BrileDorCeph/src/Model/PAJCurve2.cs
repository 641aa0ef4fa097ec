using System.Collections.ObjectModel;
using System.Windows;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// The inner jugal arc through J: it runs 80 px inward and sags 30 px below J, inward being
    /// larger X for a right point (name with "R") and smaller X otherwise.
    /// </summary>
    public class PAJCurve2 : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAJCurve2(Landmark J)
        {
            double i = J.Name.Contains("R") ? 1 : -1;
            ControlPoints.Add(J);
            ControlPoints.Add(new Landmark(J.Name + "C201", new Point(J.Pos.X + i * 25, J.Pos.Y + 20)));
            ControlPoints.Add(new Landmark(J.Name + "C202", new Point(J.Pos.X + i * 50, J.Pos.Y + 30)));
            ControlPoints.Add(new Landmark(J.Name + "C203", new Point(J.Pos.X + i * 80, J.Pos.Y + 25)));
        }
    }
}
