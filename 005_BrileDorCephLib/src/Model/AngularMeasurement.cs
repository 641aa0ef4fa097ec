/*
 * Computes the angle between two rays of landmarks and keeps it current. Each constructor
 * subscribes to the landmarks' PropertyChanged events, and every change reruns Update. Update
 * writes the result through Value, which raises its own notification. Dispose removes the
 * subscriptions.
 */
using System;
using System.ComponentModel;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class AngularMeasurement : CommonBase, IMeasurement
    {
        public Landmark2D L00 { get; }
        public Landmark2D L01 { get; }
        public Landmark2D L10 { get; }
        public Landmark2D L11 { get; }
        public float Mean { get; }
        public float SD { get; }
        /// <summary>
        /// The angle is held in radians. Update stores the Math.Acos result through this setter,
        /// and the getter converts it to degrees, so π/2 reads back as 90.
        /// </summary>
        public double Value
        {
            get => angle * 180 / Math.PI;
            set
            {
                angle = value;
                NotifyPropertyChanged("Value");
            }
        }
        public string Unit => "°";

        private double angle;

        /// <summary>
        /// Both rays start at the vertex, so L00 and L10 are the same landmark. Only three
        /// subscriptions are made, because a fourth on that object would run Update twice per move.
        /// </summary>
        public AngularMeasurement(Landmark2D lm1, Landmark2D vertex, Landmark2D lm2, float mean, float sd)
        {
            Mean = mean;
            SD = sd;
            L00 = vertex;
            L01 = lm1;
            L10 = vertex;
            L11 = lm2;
            L00.PropertyChanged += OnLandmarkChanged;
            L01.PropertyChanged += OnLandmarkChanged;
            L11.PropertyChanged += OnLandmarkChanged;
            Update();
        }

        /// <summary>
        /// Uses each line's direction from Mrk0 to Mrk1, so reversing one line turns an angle θ
        /// into 180 − θ.
        /// </summary>
        public AngularMeasurement(Line l0, Line l1, float mean, float sd)
        {
            Mean = mean;
            SD = sd;
            L00 = l0.Mrk0;
            L01 = l0.Mrk1;
            L10 = l1.Mrk0;
            L11 = l1.Mrk1;
            L00.PropertyChanged += OnLandmarkChanged;
            L01.PropertyChanged += OnLandmarkChanged;
            L10.PropertyChanged += OnLandmarkChanged;
            L11.PropertyChanged += OnLandmarkChanged;
            Update();
        }

        protected override void Dispose(bool disposing)
        {
            L00.PropertyChanged -= OnLandmarkChanged;
            L01.PropertyChanged -= OnLandmarkChanged;
            L10.PropertyChanged -= OnLandmarkChanged;
            L11.PropertyChanged -= OnLandmarkChanged;
            base.Dispose(disposing);
        }

        private void OnLandmarkChanged(object sender, PropertyChangedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Dot product over the product of lengths gives the cosine, and Acos gives 0 to 180
        /// degrees. Example: vertex (0,0) with arms (1,0) and (0,1) gives dot 0 and lengths 1, so
        /// Acos(0) = π/2 and Value reads 90. A zero-length ray gives 0.
        /// </summary>
        private void Update()
        {
            var dotProduct = (L01.Pos.X - L00.Pos.X) * (L11.Pos.X - L10.Pos.X) + (L01.Pos.Y - L00.Pos.Y) * (L11.Pos.Y - L10.Pos.Y);
            var d0 = Math.Sqrt((L01.Pos.X - L00.Pos.X) * (L01.Pos.X - L00.Pos.X) + (L01.Pos.Y - L00.Pos.Y) * (L01.Pos.Y - L00.Pos.Y));
            var d1 = Math.Sqrt((L11.Pos.X - L10.Pos.X) * (L11.Pos.X - L10.Pos.X) + (L11.Pos.Y - L10.Pos.Y) * (L11.Pos.Y - L10.Pos.Y));
            if (d0 != 0 && d1 != 0)
            {
                Value = Math.Acos(dotProduct / (d0 * d1));
                return;
            }
            Value = 0;
        }
    }
}
