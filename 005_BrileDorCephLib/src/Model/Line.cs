/*
 * Holds two landmarks and re-raises any change to either of them as its own PropertyChanged.
 * Measurements and derived points subscribe to it.
 */
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class Line: CommonBase
    {
        public Landmark2D Mrk0 { get; }

        public Landmark2D Mrk1 { get; }

        public Line(Landmark2D m1, Landmark2D m2)
        {
            Mrk0 = m1;
            Mrk1 = m2;
            Mrk0.PropertyChanged += OnLandMarkChanged;
            Mrk1.PropertyChanged += OnLandMarkChanged;
        }

        private void OnLandMarkChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The property name passed on is the landmark's Name, not "Pos", so a listener that
            // filters on "Pos" will not react to these events.
            NotifyPropertyChanged((sender as Landmark2D).Name);
        }

        protected override void Dispose(bool disposing)
        {
            Mrk0.PropertyChanged -= OnLandMarkChanged;
            Mrk1.PropertyChanged -= OnLandMarkChanged;
            base.Dispose(disposing);
        }
    }
}
