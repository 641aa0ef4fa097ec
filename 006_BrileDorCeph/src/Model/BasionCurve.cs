/*
 * Builds the ordered control points of a curve around Basion from a millimetre template. Entries
 * named Ba, S0B0 and S8B8 take the supplied positions. B6, B55, B66, B7 and B11 are built
 * geometrically from those anchors. The remaining entries are scaled by PixelsperMM and passed
 * through MathFunctions.AffinePoint with angle 0, one shared scale and Basion as the translation.
 * Points are appended in Templete's order.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using BrileDor.MathLib;

namespace BrileDor.Ceph.Model
{
    public class BasionCurve : ICurve
    {
        public PointCollection Curve { get; } = new PointCollection();
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        /// <summary>
        /// Coordinates are relative to Ba at (0,0). Entries 0 (S0B0), 1 (B1), 3 (B2) and 11 (S8B8)
        /// are also read by index, so reordering the array changes the scale and B11.
        /// </summary>
        Landmark[] Templete = new Landmark[]
            {
                new Landmark("S0B0", new System.Windows.Point(13.0555555555556,-9.44444444444444)),
                new Landmark("B1", new System.Windows.Point(4.44444444444444 ,-19.7222222222222)),
                new Landmark("B11",new System.Windows.Point(4.44444444444444 ,-19.7222222222222)),
                new Landmark("B2",new System.Windows.Point(1.94444444444444,-9.72222222222222)) ,
                new Landmark("B3", new System.Windows.Point(0, -1.38888888888889)),
                new Landmark("Ba",new System.Windows.Point(0,0)),
                new Landmark("B5",new System.Windows.Point(6.94444444444444,-7.77777777777778)),
                new Landmark("B55",new System.Windows.Point(10.94444444444444,-5.77777777777778)),
                new Landmark("B6",new System.Windows.Point( 22.2222222222222,-18.6111111111111)),
                new Landmark("B66",new System.Windows.Point( 37.5555555555556, -27.3888888888889)),
                new Landmark("B7",new System.Windows.Point(45.5555555555556,-36.3888888888889)),
                new Landmark("S8B8",new System.Windows.Point( 48.3333333333333 ,-47.5)),
                new Landmark("B9R4",new System.Windows.Point( 52, -60.4444444444445)),
                new Landmark("B10",new System.Windows.Point( 51,-65.4444444444445))
            };

        public BasionCurve(Landmark Basion, Point S0B0, Point S8B8, double PixelsperMM)
        {
            var tx = Basion.X;
            var ty = Basion.Y;
            var angle = 0;
            var rVector = S0B0 - S8B8;

            // Fits the template's S0B0-to-S8B8 horizontal span to the measured one. The template
            // span is 13.0556 − 48.3333 = −35.2778. With PixelsperMM 10 and rVector.X −352.778,
            // scale = |−352.778 / −352.778| = 1. Only X is used.
            var scale = Math.Abs(rVector.X / ((Templete[0].X - Templete[11].X) * PixelsperMM));

            var v0b0Vector = Basion.Pos - S8B8;
            var v0b0Length = v0b0Vector.Length;
            v0b0Vector.Normalize();

            // 40% of the way from S8B8 to Basion. Multiplying the normalised vector by v0b0Length
            // restores the full distance.
            var midPoint = 0.4 * v0b0Vector * v0b0Length + S8B8;

            // The S8B8-to-Basion direction is turned by Deg2Rad(-90), and the point is pushed off
            // the chord by 18.9% of its length. This bulge point becomes B66 and is the origin for
            // B6, B55 and B7.
            v0b0Vector = MathFunctions.AffineVector(v0b0Vector, Utilities.Deg2Rad(-90));
            var midPointBasion = midPoint + 0.189 * v0b0Vector * v0b0Length;

            var B6Templete = Basion.Pos - midPointBasion;
            var l1 = B6Templete.Length;
            B6Templete.Normalize();

            // Unit direction and length l2 toward S8B8, matching B6Templete and l1 toward Basion.
            var LBasion = S8B8 - midPointBasion;
            var l2 = LBasion.Length;
            LBasion.Normalize();

            var widthscale = scale;
            foreach (var landmark in this.Templete)
            {
                // The supplied Basion landmark is added as given, keeping its own name.
                if (landmark.Name == "Ba")
                {
                    this.ControlPoints.Add(Basion);
                }
                else if(landmark.Name == "S0B0")
                {
                    this.ControlPoints.Add(new Landmark("S0B0", S0B0));
                }
                else if(landmark.Name == "B11")
                {
                    // B11 is the midpoint of transformed B1 (Templete[1]) and B2 (Templete[3]).
                    // dp0 plus half the full length along the unit vector equals (dp0 + dp2) / 2.
                    var dp0 = MathFunctions.AffinePoint(new System.Windows.Point(Templete[1].X * PixelsperMM, Templete[1].Y * PixelsperMM), 
                                                        angle, scale ,widthscale, tx, ty);
                    var vec = MathFunctions.AffinePoint(new System.Windows.Point(Templete[3].X * PixelsperMM, Templete[3].Y * PixelsperMM), 
                                                        angle, scale, widthscale, tx, ty) - dp0;
                    var vecLength = vec.Length;
                    vec.Normalize();
                    var dp1 = dp0 + 0.5 * vecLength * vec;

                    this.ControlPoints.Add(new Landmark("B11", dp1));

                }
                else if (landmark.Name == "S8B8")
                {
                    this.ControlPoints.Add(new Landmark("S8B8", S8B8));
                }
                else if (landmark.Name == "B6")
                {
                    // 35% of l1 from the bulge point toward Basion.
                    var B6 = midPointBasion + 0.35 * l1 * B6Templete;
                    this.ControlPoints.Add(new Landmark("B6",B6));
                }
                else if (landmark.Name == "B55")
                {
                    // 65% of l1 along the Basion direction turned by Deg2Rad(8), so B55 sits off
                    // the straight line.
                    var B55 = midPointBasion + 0.65 * l1 * MathFunctions.AffineVector(B6Templete, Utilities.Deg2Rad(8));
                    this.ControlPoints.Add(new Landmark("B55", B55));
                }
                else if(landmark.Name == "B66")
                {
                    this.ControlPoints.Add(new Landmark("B66",midPointBasion));
                }
                else if (landmark.Name == "B7")
                {
                    // Mirrors B55 on the S8B8 side, using l2 and the same 8-degree turn.
                    var B7 = midPointBasion + 0.65 * l2 * MathFunctions.AffineVector(LBasion, Utilities.Deg2Rad(8));
                    this.ControlPoints.Add(new Landmark("B7", B7));
                }
                else
                {
                    // Reached by B1, B2, B3, B5, B9R4 and B10.
                    this.ControlPoints.Add(new Landmark(landmark.Name,
                        MathFunctions.AffinePoint(new System.Windows.Point(landmark.X * PixelsperMM, landmark.Y * PixelsperMM), angle, scale,widthscale, tx, ty)));
                }
            }
        }
    }
}
