/*
 * Builds a 22-point lower profile curve from seven landmarks and a pixels-per-millimetre scale. It
 * walks a list of 22 names, inserting each of the seven landmarks at a fixed slot and computing
 * every other slot from nearby landmarks. The first few come from a small millimetre template
 * scaled between stomion and lower lip. The rest sit at fixed fractions along directions between
 * consecutive landmarks, turned by 10 degrees. Each name yields exactly one entry, in name order.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    public class ProfileLowerCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();

        private readonly Vector horizon = new Vector(1, 0);

        /// <summary>
        /// Coordinates are in millimetres relative to "ls" at the origin. Only the last entry
        /// ("ll") is read, to derive the scales; point coordinates come from the local copy
        /// templeteL, so editing this property changes scaling only.
        /// </summary>
        public Landmark[] Templete { get; set; } = new Landmark[]  {
            new Landmark("PL0",new Point(-2.77777777777778,1.38888888888889)),
            new Landmark("PL1",new Point(-1.38888888888889,0.277777777777778)),
            new Landmark("ls",new Point(0,0)),
            new Landmark("PL3",new Point(2.5,1.11111111111111)),
            new Landmark("PL4",new Point(3.05555555555556,3.88888888888889)),
            new Landmark("ll",new Point(2.5,6.66666666666667)),
        };

        public ProfileLowerCurve(Landmark StomionInfrtius, Landmark LowerLip, Landmark STBpoint, Landmark STPogonion, Landmark STGnathion, Landmark STMenton, Landmark ThroatPoint,double PixelsperMM)
        {
            // Slots 2, 5, 9, 12, 14, 16 and 20 are filled by the seven passed landmarks in
            // argument order; all other slots are generated.
            string[] templete = { "PL0",
            "PL1",
           "ls",
           "PL3",
            "PL4",
           "ll",
            "PL6",
            "ils",
            "PL8",
           "b_",
            "PL10",
            "PL11",
            "pog_",
            "PL13",
            "gn_",
            "PL15",
            "me_",
            "PL17",
            "PL18",
            "PL19",
            "Throat Point",
            "PL21",
            };
            // rps holds positions for the geometry and rRps the landmark objects, in the same
            // order, so index k in one matches index k in the other.
            Point[] rps = { StomionInfrtius.Pos, LowerLip.Pos, STBpoint.Pos, STPogonion.Pos, STGnathion.Pos, STMenton.Pos, ThroatPoint.Pos };
            Landmark[] rRps = { StomionInfrtius, LowerLip, STBpoint, STPogonion, STGnathion, STMenton, ThroatPoint };
            // temp carries the slot-19 point to slot 21, so slot 19 must be reached first or slot
            // 21 is built from (0,0).
            Point temp = new Point();
            for (int i = 0; i < templete.Count(); i++)
            {
                switch (i)
                {
                    case 2:
                    case 5:
                    case 9:
                    case 12:
                    case 14:
                    case 16:
                    case 20:
                        switch (i)
                        {
                            case 2: ControlPoints.Add(rRps[0]); break;
                            case 5: ControlPoints.Add(rRps[1]); break;
                            case 9: ControlPoints.Add(rRps[2]); break;
                            case 12: ControlPoints.Add(rRps[3]); break;
                            case 14: ControlPoints.Add(rRps[4]); break;
                            case 16: ControlPoints.Add(rRps[5]); break;
                            case 20: ControlPoints.Add(rRps[6]); break;
                        }
                        break;
                    default:
                        // Slots 0, 1, 3 and 4 take their template point converted to pixels.
                        // AffinePoint then applies zero rotation, the two scales and the stomion
                        // position as offset.
                        if (i == 0 || i == 1 || i == 3 || i == 4)
                        {
                            Landmark[] templeteL = { new Landmark("PL0",new Point(-2.77777777777778,1.38888888888889)),
            new Landmark("PL1",new Point(-1.38888888888889,0.277777777777778)),
            new Landmark("ls",new Point(0,0)),
            new Landmark("PL3",new Point(2.5,1.11111111111111)),
            new Landmark("PL4",new Point(3.05555555555556,3.88888888888889)),
            new Landmark("ll",new Point(2.5,6.66666666666667)),
        };

                            double tX1 = rps[0].X;
                            double tY1 = rps[0].Y;
                            double Degree = 0;
                            // The scales compare the stomion-to-lower-lip span with the template's
                            // "ll" offset in pixels. Example: PixelsperMM 10, stomion (100,100)
                            // and lower lip (125,167) give xScale 25/25 = 1 and yScale 67/66.67 ≈
                            // 1.005. The absolute values drop the span's direction.
                            double xScale = Math.Abs(rps[0].X - rps[1].X) / (Templete[Templete.Count() - 1].X * PixelsperMM);
                            double yScale = Math.Abs(rps[0].Y - rps[1].Y) / (Templete[Templete.Count() - 1].Y * PixelsperMM);
                            //Preprocessing of Templete 
                            Point tP = new Point(templeteL[i].X * PixelsperMM, templeteL[i].Y * PixelsperMM);

                            ControlPoints.Add(new Landmark(templete[i], MathFunctions.AffinePoint(tP, Degree, xScale, yScale, tX1, tY1)));
                        }
                        else if (i == 6)
                        {
                            // PL6 lies a quarter of the lower-lip-to-STB distance from the lower
                            // lip, along that direction turned by +10 degrees. Coincident
                            // landmarks give a zero length and NaN here.
                            Vector ApV = rps[2] - rps[1];
                            double ApD = ApV.Length;
                            ApV /= ApD;
                            ApV = MathFunctions.AffineVector(ApV, Utilities.Deg2Rad(+10));
                            ControlPoints.Add(new Landmark(templete[i], rps[1] + 0.25 * ApD * ApV ));
                        }
                        else if (i == 7 || i == 8)
                        {
                            // The direction points from STB back toward stomion, but the length is
                            // the STB-to-lower-lip distance. ils lands 0.3 and PL8 0.2 of that
                            // length from STB, so PL8 sits nearer b_.
                            Vector SbV = rps[0] - rps[2];
                            double SbD = (rps[2] - rps[1]).Length;
                            SbV /= SbV.Length;
                            if (i == 7)
                            {
                                ControlPoints.Add(new Landmark(templete[i], rps[2] + 0.3 * SbD * SbV));
                            }
                            else if (i == 8)
                            {
                                ControlPoints.Add(new Landmark(templete[i], rps[2] + 0.2 * SbD * SbV));
                            }
                        }
                        else if (i == 10 || i == 11)
                        {
                            // PL10 and PL11 sit at a third and two thirds of the STB-to-pogonion
                            // distance, along that direction turned by −10 degrees.
                            Vector SpogV = rps[3] - rps[2];
                            double SpogD = SpogV.Length;
                            SpogV /= SpogD;
                            SpogV = MathFunctions.AffineVector(SpogV, Utilities.Deg2Rad(-10));
                            if (i == 10)
                            {
                                ControlPoints.Add(new Landmark(templete[i], rps[2] + 0.33 * SpogD * SpogV));
                            }
                            else if (i == 11)
                            {
                                ControlPoints.Add(new Landmark(templete[i], rps[2] + 0.66 * SpogD * SpogV));  
                            }
                        }
                        else if (i == 13)
                        {
                            // PL13 here and PL15 below each sit halfway from their first neighbour
                            // landmark, along the direction to the next one turned by −10 degrees.
                            Vector SgnV = rps[4] - rps[3];
                            double SgnD = SgnV.Length;
                            SgnV /= SgnD;
                            SgnV = MathFunctions.AffineVector(SgnV, Utilities.Deg2Rad(-10));
                            ControlPoints.Add(new Landmark(templete[i], rps[3] + 0.50 * SgnD * SgnV));
                        }
                        else if (i == 15)
                        {
                            Vector SmenV = rps[5] - rps[4];
                            double SmenD = SmenV.Length;
                            SmenV /= SmenD;
                            SmenV = MathFunctions.AffineVector(SmenV, Utilities.Deg2Rad(-10));
                            ControlPoints.Add(new Landmark(templete[i], rps[4] + 0.5 * SmenD * SmenV));
                        }
                        else if (i == 17 || i == 18 || i == 19 || i == 21)
                        {
                            // PL17, PL18 and PL19 sit at 0.25, 0.55 and 0.75 of the
                            // menton-to-throat distance, along that direction turned by +10
                            // degrees.
                            Vector ThroatV = rps[6] - rps[5];
                            double ThroatD = ThroatV.Length;
                            ThroatV /= ThroatD;
                            Vector ttV = MathFunctions.AffineVector(ThroatV, Utilities.Deg2Rad(10));
                            if (i == 17)
                            {
                                ControlPoints.Add(new Landmark(templete[i], rps[5] + 0.25 * ThroatD * ttV ));
                            }
                            else if (i == 18)
                            {
                                ControlPoints.Add(new Landmark(templete[i], rps[5] + 0.55 * ThroatD * ttV ));
                            }
                            else if (i == 19)
                            {
                                temp = rps[5] + 0.75 * ThroatD *ttV;
                                ControlPoints.Add(new Landmark(templete[i], temp ));
                            }
                            else if (i == 21)
                            {
                                // PL21 turns the throat-to-PL19 offset by 140 degrees and adds it
                                // to the throat point.
                                Vector cttV = MathFunctions.AffineVector(temp - rps[6], Utilities.Deg2Rad(140));
                                ControlPoints.Add(new Landmark(templete[i], rps[6] + cttV));
                            }
                        }
                    break;
                }
            }
        }
    }
}
