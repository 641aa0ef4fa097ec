/*
 * Euclidean distance between two landmarks, recomputed whenever either of them raises
 * PropertyChanged. Dispose removes both subscriptions.
 */
using System;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class LengthMeasurement: CommonBase, IMeasurement
    {
        public Landmark2D Item1 { get; }
        public Landmark2D Item2 { get; }

        private double length;
        public double Value
        {
            get
            {
                return length;
            }
            set
            {
                length = value;
                NotifyPropertyChanged("Value");
            }
        }

        public string Unit
        {
            get { return "mm"; }
        }

        public float Mean { get; }
        public float SD { get; }

        public LengthMeasurement(Landmark2D mark1, Landmark2D mark2, float mean, float sd)
        {
            Mean = mean;
            SD = sd;
            Item1 = mark1;
            Item2 = mark2;
            Item1.PropertyChanged += OnLandmarkChanged;
            Item2.PropertyChanged += OnLandmarkChanged;
            UpdateValue();
        }

        protected override void Dispose(bool disposing)
        {
            Item1.PropertyChanged -= OnLandmarkChanged;
            Item2.PropertyChanged -= OnLandmarkChanged;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs for any property name raised by either landmark, not only "Pos".
        /// </summary>
        private void OnLandmarkChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateValue();
            // Value's setter has already notified, so subscribers get two "Value" notifications
            // for each landmark change.
            NotifyPropertyChanged("Value");
        }

        private void UpdateValue()
        {
            // Example: landmarks at (0,0) and (3,4) give the square root of 9 + 16, which is 5.
            var x = this.Item2.Pos.X - this.Item1.Pos.X;
            var y = this.Item2.Pos.Y - this.Item1.Pos.Y;
            Value = Math.Sqrt(x * x + y * y);
        }
    }
}
