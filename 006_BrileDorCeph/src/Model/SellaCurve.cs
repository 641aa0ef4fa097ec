/*
 * Fits the sella template to Sella and Nasion. The template is rotated by the Sella-to-Nasion
 * angle, scaled so the last template X covers half the horizontal Sella–Nasion distance, and
 * translated to Sella. Every control point, including S0B0 and S8B8, comes from this transform;
 * none is replaced by a supplied landmark.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    public class SellaCurve : ICurve
    {
        readonly Vector horizon = new Vector(1, 0);

        public PointCollection Curve { get; } = new PointCollection();
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();

        Landmark[] Templete = new Landmark[]
            {
                new Landmark("S0B0", new System.Windows.Point(-8.72641509433962, 4.4811320754717)),
                new Landmark("S00",new System.Windows.Point(-7.13207547169811,0)),
                new Landmark("S11",new System.Windows.Point(-6.53207547169811,-2.5377358490566)),
                new Landmark("S1",new System.Windows.Point(-6.13207547169811,-3.5377358490566)),
                new Landmark("S2",new System.Windows.Point(-2.59433962264151,-4.24528301886792)),
                new Landmark("S3",new System.Windows.Point(-2.35849056603774,-3.77358490566038)),
                new Landmark("S4",new System.Windows.Point(-4.4811320754717,-0.707547169811321)),
                new Landmark("S5",new System.Windows.Point(-0.471698113207547 ,3.77358490566038)),
                new Landmark("S6R0",new System.Windows.Point( 4.71698113207547,0.943396226415094)),
                new Landmark("S7",new System.Windows.Point( 8,-2)),
                new Landmark("S8B8",new System.Windows.Point( 26.1132075471698,0.471698113207547)),
                new Landmark("S9",new System.Windows.Point( 33.0188679245283,0.471698113207547)),
            };
        public SellaCurve(Landmark Sella, Landmark Nasion, double PixelsperMM)
        {
            var tx = Sella.X;
            var ty = Sella.Y;

            var rVector = Nasion.Pos - Sella.Pos;

            // Vector.AngleBetween returns signed degrees, which is why the value passes through
            // Utilities.Deg2Rad before AffinePoint.
            var angle = Vector.AngleBetween(this.horizon, rVector);

            // Templete[11] is S9 at X 33.0189. With PixelsperMM 10 and |Sella.X − Nasion.X| =
            // 660.377, scale = 330.189 / 330.189 = 1. Only X differences count, so a steeper
            // Sella–Nasion line gives a smaller scale.
            var scale = (Math.Abs(Sella.X - Nasion.X) / 2.0) / (Templete[Templete.Count() - 1].X * PixelsperMM);

            var widthScale = scale;

            foreach (var landmark in this.Templete)
            {
                this.ControlPoints.Add(new Landmark(landmark.Name) { Pos=MathFunctions.AffinePoint(new Point(landmark.X * PixelsperMM, landmark.Y * PixelsperMM), Utilities.Deg2Rad(angle), scale, widthScale, tx, ty) });
            }
        }
    }
}
