/*
 * Surrounds a porion landmark with three points forming a loop below it. Two sit 30 units either
 * side at 50 down, and one sits straight down at 100. Each is named from Po.Name plus a two-digit
 * suffix.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace BrileDor.Ceph.Model
{
    public class PAPorion : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PAPorion(Landmark Po)
        {
            ControlPoints.Add(Po);
            ControlPoints.Add(new Landmark(Po.Name + "01", new Point(Po.Pos.X-30,Po.Pos.Y + 50)));
            ControlPoints.Add(new Landmark(Po.Name + "02", new Point(Po.Pos.X,Po.Pos.Y + 100)));
            ControlPoints.Add(new Landmark(Po.Name + "03", new Point(Po.Pos.X +30,Po.Pos.Y + 50)));
        }
    }
}
