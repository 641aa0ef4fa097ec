/*
 * Places four orbit control points. Or is the supplied Orbit landmark. O1 to O3 are template
 * points scaled by PixelsperMM and passed through MathFunctions.AffinePoint with angle 0 and Orbit
 * as the translation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System;

namespace BrileDor.Ceph.Model
{
    public class OrbitCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        Landmark[] Templete = new Landmark[]
            {
                new Landmark("Or", new System.Windows.Point(0,0)),
                new Landmark("O1",new System.Windows.Point(-6.38888888888889,-2.22222222222222)),
                new Landmark("O2",new System.Windows.Point(-13.8888888888889,-12.7777777777778)),
                new Landmark("O3",new System.Windows.Point(-6.38888888888889, -30.2777777777778))
            };
        public OrbitCurve(Landmark Orbit, Landmark Porion, double PixelsperMM)
        {
            var tx = Orbit.X;
            var ty = Orbit.Y;

            var rVector = Orbit.Pos - Porion.Pos;

            var angle = 0;//Called by Zygomaticridge
            // Ties the horizontal Orbit-to-Porion distance, divided by 2.75, to O3's template Y.
            // Example: with PixelsperMM 10 and rVector.X −832.64, scale = |−302.78 / (−30.2778 ×
            // 10)| = 1.
            var scale = Math.Abs(rVector.X / 2.75 / (Templete[3].Y * PixelsperMM));

            var widthscale = scale;

            foreach(var landmark in this.Templete)
            {
                if(landmark.Name == "Or")
                {
                    this.ControlPoints.Add(Orbit);
                }
                else
                {
                    this.ControlPoints.Add(new Landmark(landmark.Name,
                        MathFunctions.AffinePoint(new System.Windows.Point(landmark.X * PixelsperMM, landmark.Y * PixelsperMM), angle, widthscale, scale,tx, ty)));
                }
            }
        }
    }
}
