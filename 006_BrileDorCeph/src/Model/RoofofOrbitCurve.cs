/*
 * Builds roof-of-orbit control points in template order. Clinoidale, Roof of Orbit and
 * Supraorbital take the supplied landmarks. R55 and R44 are midpoints. S6R0, R1, R3 and B9R4 are
 * template points scaled around Clinoidale. B9R4's computed position is held in a local for R44,
 * so the loop order matters.
 */
using System.Windows;
using System.Collections.ObjectModel;
using System;

namespace BrileDor.Ceph.Model
{
    public class RoofofOrbitCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        /// <summary>
        /// The (0,0) coordinates of Roof of Orbit, R55 and Supraorbital are never read; their
        /// branches use the supplied landmarks instead.
        /// </summary>
        Landmark[] Templete = new Landmark[]
        {
            new Landmark("S6R0",new Point( 1.94444444444444, 5.55555555555556)),
            new Landmark("R1", new Point(-1.11111111111111 ,2.5)),
            new Landmark("Clinoidale",new System.Windows.Point(0,0)),
            new Landmark("R3",new System.Windows.Point(11.1111111111111,-2.77777777777778)),
            new Landmark("B9R4",new System.Windows.Point(23.0555555555556,-5)),
            new Landmark("R44",new System.Windows.Point(23.0555555555556,-5)),
            new Landmark("Roof of Orbit",new Point(0,0)),
            new Landmark("R55",new Point(0,0)),
            new Landmark("Supraorbital",new System.Windows.Point(0,0))
        };
        public RoofofOrbitCurve(Landmark Clinoidale, Landmark RoofodOrbit, Landmark Supraorbitale, Vector DistanceS6_B9, double pixelsPerMM)
        {
            var tx = Clinoidale.X;
            var ty = Clinoidale.Y;

            var angle = 0;

            // Matches DistanceS6_B9.X to the template span S6R0.X − B9R4.X = −21.1111. For
            // example, 211.111 at PixelsperMM 10 gives scale 1.
            var scale = Math.Abs(DistanceS6_B9.X / ((Templete[0].X - Templete[4].X)  * pixelsPerMM));
            var widthScale = scale;

            // Set by the B9R4 branch. R44 follows B9R4 in Templete, so it reads the computed
            // position rather than the default (0,0).
            var b9r4Pos = new Point();
            foreach (var landmark in this.Templete)
            {
                Landmark lv;
                if(landmark.Name == "Roof of Orbit")
                {
                    lv = RoofodOrbit;
                }
                else if(landmark.Name == "Supraorbital")
                {
                    lv = Supraorbitale;
                }
                else if(landmark.Name == "Clinoidale")
                {
                    lv = Clinoidale;
                }
                else if(landmark.Name == "R55")
                {
                    // R55 lies halfway between Roof of Orbit and Supraorbital.
                    var vec = Supraorbitale.Pos - RoofodOrbit.Pos;
                    lv = new Landmark( landmark.Name,RoofodOrbit.Pos + 0.5 * vec);
                }
                else if(landmark.Name == "B9R4")
                {
                    lv = new Landmark(landmark.Name, MathFunctions.AffinePoint(new System.Windows.Point(landmark.X * pixelsPerMM, landmark.Y * pixelsPerMM), angle, scale, widthScale, tx, ty));
                    b9r4Pos = new Point(lv.Pos.X, lv.Pos.Y);
                }
                else if(landmark.Name == "R44")
                {
                    var vec = RoofodOrbit.Pos - b9r4Pos;//B9R4との差分をベクトルにする。
                    lv = new Landmark(landmark.Name, b9r4Pos + 0.5 * vec);
                }
                else
                {
                    lv = new Landmark(landmark.Name, MathFunctions.AffinePoint(new System.Windows.Point(landmark.X * pixelsPerMM, landmark.Y * pixelsPerMM),angle ,scale ,widthScale, tx, ty));
                }
                (this.ControlPoints).Add(lv);
            }
        }
    }
}
