using System.Collections.ObjectModel;
using System.Windows;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// The lateral orbital rim at Z: an arc from 60 px above Z to 60 px below it that bows 20 px
    /// outward, outward being smaller X for a right point (name with "R") and larger X otherwise.
    /// </summary>
    public class PAZCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAZCurve(Landmark Z)
        {
            double o = Z.Name.Contains("R") ? -1 : 1;
            ControlPoints.Add(new Landmark(Z.Name + "C01", new Point(Z.Pos.X, Z.Pos.Y - 60)));
            ControlPoints.Add(new Landmark(Z.Name + "C02", new Point(Z.Pos.X + o * 15, Z.Pos.Y - 30)));
            ControlPoints.Add(Z);
            ControlPoints.Add(new Landmark(Z.Name + "C03", new Point(Z.Pos.X + o * 15, Z.Pos.Y + 30)));
            ControlPoints.Add(new Landmark(Z.Name + "C04", new Point(Z.Pos.X, Z.Pos.Y + 60)));
        }
    }
}
