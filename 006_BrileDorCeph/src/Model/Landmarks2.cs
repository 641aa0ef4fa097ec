/*
 * Builds ordered control-point lists for outline curves of a cephalometric tracing from a handful
 * of located landmarks. Each class implements ICurve and fills its ControlPoints collection once,
 * in its constructor, with no state shared between classes. The list mixes the supplied landmarks
 * with derived points, which are made by stepping a fraction of the way along the segment between
 * two landmarks, turning that direction by a fixed angle with MathFunctions.AffineVector, or
 * nudging along X or Y. The order in which points are added is the order along the curve. The
 * maxilla is fitted from a millimetre template scaled into pixels, and parts of the upper
 * soft-tissue profile are sampled from NURBS curves.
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
    /// <summary>
    /// Maxilla outline with 18 control points, emitted in template order: the five named landmarks
    /// are used as given, M3, M4, M6, M7, M15 and M01 are built from landmark geometry, and the
    /// remaining M points are scaled from the template.
    /// </summary>
    public class MaxillaCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();

        /// <summary>
        /// Template outline in millimetres with ANS at the origin. Entries 2, 6, 13 and 17 are also
        /// read by index when computing the scales and M01, so reordering this array changes those
        /// results.
        /// </summary>
        private Landmark[] Templete = new Landmark[] {
        (new Landmark("U1 Lingual", new Point(-8.61111111111111,33.3333333333333))),
        (new Landmark("M01", new Point(-8.61111111111111,33.3333333333333))),
        (new Landmark("M1", new Point(-13.0555555555556,18.3333333333333))),
        (new Landmark("M2", new Point(-19.1666666666667,12.2222222222222))),
        (new Landmark("M3", new Point(-42.2777777777778,8.44444444444444))),
        (new Landmark("M4", new Point(-51.8888888888889,7.500000))),
        (new Landmark("PNS", new Point(-54.7222222222222,7.22222222222222))),
        (new Landmark("M6", new Point(-45.6111111111111,5.000000))),
        (new Landmark("M7", new Point(-27.500000,3.41111111111111))),
        (new Landmark("M8", new Point(-15.8333333333333,-0.555555555555556))),
        (new Landmark("M9", new Point(-11.3888888888889,-1.66666666666667))),
        (new Landmark("M10", new Point(-6.66666666666667,-1.11111111111111))),
        (new Landmark("M11", new Point(-0.833333333333333,-0.555555555555556))),
        (new Landmark("ANS", new Point(0.000000,0.000000))),
        (new Landmark("M13", new Point(-1.11111111111111,1.94444444444444))),
        (new Landmark("A", new Point(-5.55555555555556,5.83333333333333))),
        (new Landmark("M15", new Point(-5.000000,11.9444444444444))),
        (new Landmark("U1 Labial", new Point(-0.555555555555556,19.1666666666667))),};
        /// <summary>
        /// PixelsperMM converts template millimetres to image pixels and must be nonzero, or both
        /// scale factors divide by zero. ANS and PNS must differ, or the unit vector below becomes
        /// NaN.
        /// </summary>
        public MaxillaCurve(Landmark Apoint, Landmark ANS, Landmark PNS, Landmark U1_Labial, Landmark U1_Lingual, double PixelsperMM)
        {

            double ANSTempletepntX = ANS.X; double ANSTempletepntY = ANS.Y;

            Vector vANSPNS = ANS.Pos - PNS.Pos;
            Vector vANSLabial = ANS.Pos - U1_Labial.Pos;

            double vangle = 0.0;

            // Horizontal scale is the measured ANS–PNS X distance over the template's 54.72 mm,
            // both in pixels. Example: ANS.X − PNS.X = 600 px at 10 px/mm gives |600 / (−54.72 ×
            // 10)| ≈ 1.096.
            double vscalex = Math.Abs(vANSPNS.X / ((Templete[6].X - Templete[13].X) * PixelsperMM));
            // Vertical scale uses the ANS to U1 Labial Y distance against the template's 19.17 mm.
            // It is zero if both landmarks share a Y, which flattens every template-mapped point
            // onto ANS's height.
            double vscaley = Math.Abs(vANSLabial.Y / ((Templete[17].Y - Templete[13].Y) * PixelsperMM));


            // Unit direction from PNS toward ANS together with its length. M3, M4, M6 and M7 are
            // placed as fractions of this length measured from PNS.
            Vector vPNS = ANS.Pos - PNS.Pos;
            double vPNSlen = vPNS.Length;
            vPNS = vPNS / vPNSlen;

            foreach (Landmark l in Templete)
            {
                Landmark new_l;


                // Template entries whose names match a supplied landmark are replaced by that
                // landmark, so template coordinates for these five are used only in the scale
                // computation.
                if (l.Name == "U1 Lingual")
                {
                    new_l = U1_Lingual;
                }
                else if (l.Name == "PNS")
                {
                    new_l = PNS;
                }

                else if (l.Name == "ANS")
                {
                    new_l = ANS;
                }

                else if (l.Name == "A")
                {
                    new_l = Apoint;
                }

                else if (l.Name == "U1 Labial")
                {
                    new_l = U1_Labial;
                }

                else if (l.Name == "M4")
                {
                    // M4 (10%) and M3 (20%) sit along PNS→ANS shifted by +1 mm in Y, while M6
                    // (30%) and M7 (50%) below are shifted by −1 mm. The outline therefore goes
                    // out to PNS on one side of the ANS–PNS line and returns on the other.
                    Point pos = PNS.Pos + 0.1 * vPNSlen * vPNS;
                    pos.Offset(0.0, 1.0 * PixelsperMM);
                    new_l = new Landmark(l.Name, pos);
                }
                else if (l.Name == "M6")
                {
                    Point pos = PNS.Pos + 0.3 * vPNSlen * vPNS;
                    pos.Offset(0.0, -1.0 * PixelsperMM);
                    new_l = new Landmark(l.Name, pos);
                }
                else if (l.Name == "M7")
                {
                    Point pos = PNS.Pos + 0.5 * vPNSlen * vPNS;
                    pos.Offset(0.0, -1.0 * PixelsperMM);
                    new_l = new Landmark(l.Name, pos);
                }
                else if (l.Name == "M3")
                {
                    Point pos = PNS.Pos + 0.2 * vPNSlen * vPNS;
                    pos.Offset(0.0, 1.0 * PixelsperMM);
                    new_l = new Landmark(l.Name, pos);
                }
                else if (l.Name == "M15")
                {
                    // M15 is the midpoint of the segment from U1 Labial to A.
                    Vector vLabial = Apoint.Pos - U1_Labial.Pos;
                    double labiallen = vLabial.Length;
                    vLabial = vLabial / labiallen;
                    Point pos = U1_Labial.Pos + 0.5 * labiallen * vLabial;
                    new_l = new Landmark(l.Name, pos);
                }

                else if (l.Name == "M01")
                {
                    // Maps template M1 into the image, takes the direction from U1 Lingual to it,
                    // turns it by −3°, and places M01 at half that distance from U1 Lingual. For
                    // example, a mapped M1 lying 40 px away puts M01 20 px from U1 Lingual.
                    Vector tempVec = MathFunctions.AffinePoint(new Point(Templete[2].X * PixelsperMM, Templete[2].Y * PixelsperMM),
                        vangle, vscalex, vscaley, ANSTempletepntX, ANSTempletepntY)
                        - U1_Lingual.Pos;
                    double iLen = tempVec.Length;
                    tempVec = tempVec / iLen;
                    Vector rVec = MathFunctions.AffineVector(tempVec, Utilities.Deg2Rad(-3.0));
                    Point newendptsovershoot = U1_Lingual.Pos + 0.5 * iLen * rVec;
                    new_l = new Landmark(l.Name, newendptsovershoot);
                }
                else
                {
                    // All other M points use their template coordinates converted to pixels and
                    // passed to AffinePoint with zero angle, the two axis scales and ANS's
                    // coordinates.
                    new_l = new Landmark(l.Name, MathFunctions.AffinePoint(new Point(l.X * PixelsperMM, l.Y * PixelsperMM),
                       vangle, vscalex, vscaley, ANSTempletepntX, ANSTempletepntY));
                }

                
                ControlPoints.Add(new_l);
                
            }
        }
    }

    /// <summary>
    /// Chin (symphysis) outline running from L1 Lingual down to Menton, up the front through
    /// Gnathion, Pogonion and B, and ending at L1 Labial: 12 points in all, seven of them supplied.
    /// </summary>
    public class SymphysisCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public SymphysisCurve(Landmark BPoint, Landmark Pogonion, Landmark Gnathion, Landmark Menton, Landmark L1Labial, Landmark L1Lingual, Landmark L1Tip, Landmark L1Root)
        {
            ControlPoints.Add(L1Lingual);


            // Sym1 is offset from the incisor root sideways, perpendicular to the root-to-tip
            // axis, by 1/5.2 of the tooth length. Example: a 52 px tooth puts Sym1 10 px from
            // L1Root.
            var root_slope = L1Tip.Pos - L1Root.Pos;

            double control_dist = root_slope.Length / 5.2;
            root_slope = root_slope / (root_slope.Length);

            Vector normal_slope = new Vector(root_slope.Y, -root_slope.X);


            Point control1 = control_dist * normal_slope + L1Root.Pos;

            Landmark freeland1 = new Landmark("Sym1", control1);
            ControlPoints.Add(freeland1);


            // Sym2–Sym4 lie at 25%, 50% and 75% of the Sym1→Menton distance, along that direction
            // turned by 30°, 20° and 15°. The shrinking angle bows the path away from the straight
            // line and brings it back toward Menton.
            Vector slope = Menton.Pos - control1;
            control_dist = slope.Length;
            slope /= control_dist;

            Point pos1 = control1 + 0.25 * control_dist * MathFunctions.AffineVector(slope, Utilities.Deg2Rad(30.0));
            Landmark freeland2 = new Landmark("Sym2", pos1);
            ControlPoints.Add(freeland2);


            Point pos2 = control1 + 0.5 * control_dist * MathFunctions.AffineVector(slope, Utilities.Deg2Rad(20.0));
            Landmark freeland3 = new Landmark("Sym3", pos2);
            ControlPoints.Add(freeland3);

            Point pos3 = control1 + 0.75 * control_dist * MathFunctions.AffineVector(slope, Utilities.Deg2Rad(15.0));
            Landmark freeland4 = new Landmark("Sym4", pos3);


            // Adding Menton, Gnathion and Pogonion in this order makes the curve turn at the chin
            // bottom and run back up the anterior surface.
            ControlPoints.Add(freeland4);
            ControlPoints.Add(Menton);
            ControlPoints.Add(Gnathion);
            ControlPoints.Add(Pogonion);


            // Sym8 is the midpoint between Pogonion and B.
            Vector slope99 = BPoint.Pos - Pogonion.Pos;
            control_dist = slope99.Length;
            slope99 /= control_dist;
            Point pos99 = Pogonion.Pos + 0.5 * control_dist * slope99;
            Landmark freeland8 = new Landmark("Sym8", pos99);
            ControlPoints.Add(freeland8);

            ControlPoints.Add(BPoint);


            // Sym99 sits halfway from B toward L1 Labial, with the direction turned by −10° so the
            // point leaves the straight segment.
            Vector slope9999 = L1Labial.Pos - BPoint.Pos;
            control_dist = slope9999.Length;
            slope9999 = slope9999 / control_dist;
            slope9999 = MathFunctions.AffineVector(slope9999, Utilities.Deg2Rad(-10.0));
            Point pos9999 = BPoint.Pos + 0.5 * control_dist * slope9999;
            Landmark freeland99 = new Landmark("Sym99", pos9999);
            ControlPoints.Add(freeland99);

            ControlPoints.Add(L1Labial);
        }
    }

    /// <summary>
    /// Mandible outline of 18 points, from Menton back along the lower border to Gonion, up the
    /// ramus to the condyle, round the sigmoid notch and down to Mid Ramus.
    /// </summary>
    public class MandibleCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public MandibleCurve(Landmark Menton, Landmark Gonion, Landmark Ramus, Landmark MidRamus, Landmark SigmoidNotch, Landmark Articular, Landmark Condylion)
        {
            // The loop walks this list, and each name adds exactly one point, so the list sets
            // both the count and the order of the curve.
            var snPoints = new string[] { "Me", "Ma1", "Ma2", "Ma3", "Go", "Ramus", "Ma6", "Ar", "Ma8", "Condylion", "Ma99", "Ma10", "Sigmoid", "Ma12", "Ma13", "Ma14", "Ma144", "Mid Ramus" };



            foreach (string str in snPoints)
            {
                if (str == "Me")
                {
                    ControlPoints.Add(Menton);
                }
                else if (str == "Ma1" || str == "Ma2" || str == "Ma3")
                {
                    // Ma1, Ma2 and Ma3 lie on the straight Menton→Gonion segment at 25%, 50% and
                    // 70% of its length. The slope is recomputed for each name, with the same
                    // result.
                    Vector slope = Gonion.Pos - Menton.Pos;
                    double length = slope.Length;
                    slope = slope / length;

                    double Dist = 0.0;
                    if (str == "Ma1")
                    {
                        Dist = 0.25;
                    }
                    else if (str == "Ma2")
                    {
                        Dist = 0.5;
                    }
                    else if (str == "Ma3")
                    {
                        Dist = 0.7;
                    }


                    Point pos9 = Menton.Pos + length * Dist * slope;
                    Landmark mapoint = new Landmark(str, pos9);
                    ControlPoints.Add(mapoint);
                }

                else if (str == "Go")
                {
                    ControlPoints.Add(Gonion);
                }
                else if (str == "Ramus")
                {
                    ControlPoints.Add(Ramus);
                }

                else if (str == "Ma6")
                {
                    // Ma6 is the midpoint between Ramus and Articular.
                    Vector slope = Articular.Pos - Ramus.Pos;
                    double length = slope.Length;
                    slope = slope / length;
                    Point pos9 = Ramus.Pos + length * 0.5 * slope;
                    Landmark ma6 = new Landmark(str, pos9);
                    ControlPoints.Add(ma6);
                    
                }
                else if (str == "Ar")
                {
                    ControlPoints.Add(Articular);
                }

                else if (str == "Ma8" || str == "Ma99")
                {
                    // Ma8 and Ma99 are both computed on each of their two passes, but only the one
                    // matching the current name is added. Ma8 lies along the Condylion→Articular
                    // direction turned by 50°.
                    Vector slope = Articular.Pos - Condylion.Pos;
                    double length = slope.Length;
                    slope = slope / length;

                    Vector rslope = MathFunctions.AffineVector(slope, Utilities.Deg2Rad(50.0));
                    Point Pos9 = Condylion.Pos + length / (4.0 * Math.Cos(50.0)) * rslope;
                    Vector Condyl_Ma8 = Pos9 - Condylion.Pos;
                    // Ma99 is Condylion plus the Condylion→Ma8 offset turned by −135°, so it is
                    // the same distance from Condylion as Ma8.
                    Point Pos99 = Condylion.Pos + MathFunctions.AffineVector(Condyl_Ma8, Utilities.Deg2Rad(-135.0));


                    Landmark ma8 = new Landmark("Ma8", Pos9);
                    Point ma99 = Pos99;

                    if (str == "Ma8")
                    {
                        ControlPoints.Add(ma8);
                    }
                    else if (str == "Ma99")
                    {
                        ControlPoints.Add(new Landmark(str, ma99));
                    }
                }
                else if (str == "Condylion")
                {
                    ControlPoints.Add(Condylion);
                }

                else if (str == "Ma10" || str == "Ma12" || str == "Ma13" || str == "Sigmoid" || str == "Ma14" || str == "Ma144")
                {
                    // Points around the sigmoid notch are measured from SigmoidNotch along the
                    // notch→Condylion direction. They are recomputed identically for each of the
                    // six names in this branch.
                    Vector Jaw__Slope = Condylion.Pos - SigmoidNotch.Pos;
                    double Jaw_Dist = Jaw__Slope.Length;
                    Jaw__Slope = Jaw__Slope / Jaw_Dist;

                    // Local Ma10 is at 0.714 of the notch–condyle distance turned 105°, local Ma12
                    // at 0.2 of it turned −20°, and local Ma13 at 0.1286 of it turned 125°.
                    // Example: a 70 px notch–condyle distance gives 50 px, 14 px and 9 px.
                    Point Ma10 = SigmoidNotch.Pos + 0.7142857142857143 * Jaw_Dist * MathFunctions.AffineVector(Jaw__Slope, Utilities.Deg2Rad(105.0));
                    Point Ma12 = SigmoidNotch.Pos + Jaw_Dist / 5.0 * MathFunctions.AffineVector(Jaw__Slope, Utilities.Deg2Rad(-20.0));


                    Point Ma13 = SigmoidNotch.Pos + 0.1285714285714286 * Jaw_Dist * MathFunctions.AffineVector(Jaw__Slope, Utilities.Deg2Rad(125.0));





                    // Ma14 is the midpoint and Ma144 the 75% point of the segment from local Ma10
                    // to MidRamus, since it adds a further 25% on top of Ma14.
                    Vector MidRamsSlope = MidRamus.Pos - Ma10;
                    double Mid_Ramus_Dist = MidRamsSlope.Length;
                    MidRamsSlope = MidRamsSlope / Mid_Ramus_Dist;
                    Point Ma14 = Ma10 + MidRamsSlope * 0.5 * Mid_Ramus_Dist;
                    Point Ma144 = Ma14 + MidRamsSlope * (Mid_Ramus_Dist * 0.25);

                    // Labels and local points are paired as follows: the entry named Ma10 takes
                    // local Ma12, the entry named Ma12 takes local Ma13, and the entry named Ma13
                    // takes local Ma10. Keep this pairing in mind before renaming either side.
                    if (str == "Ma10")
                    {
                        ControlPoints.Add(new Landmark(str, Ma12));
                    }

                    else if (str == "Sigmoid")
                    {
                        ControlPoints.Add(SigmoidNotch);
                    }
                    else if (str == "Ma12")
                    {
                        ControlPoints.Add(new Landmark(str, Ma13));
                    }
                    else if (str == "Ma13")
                    {
                        ControlPoints.Add(new Landmark(str, Ma10));
                    }
                    else if (str == "Ma14")
                    {
                        ControlPoints.Add(new Landmark(str, Ma14));
                    }
                    else if (str == "Ma144")
                    {
                        ControlPoints.Add(new Landmark(str, Ma144));
                    }

                }
                else if (str == "Mid Ramus")
                {
                    ControlPoints.Add(MidRamus);
                }
            }

        }

    }

    /// <summary>
    /// Four-point loop for the internal symphysis: ISSuperor, two points bulging to one side, then
    /// ISInferior.
    /// </summary>
    public class InternalSymphysisCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public InternalSymphysisCurve(Landmark ISSuperor, Landmark ISInferior)
        {
            // The midpoint of the two landmarks is the centre, and Dist is half their separation.
            Point controlpoint1 = 0.5 * (ISSuperor.Pos - ISInferior.Pos) + ISInferior.Pos;

            Vector slope = ISSuperor.Pos - controlpoint1;
            double Dist = slope.Length;
            slope = slope / Dist;

            ControlPoints.Add(ISSuperor);

            // IS1 and IS2 each lie Dist from the centre, along the centre→ISSuperor direction
            // turned by −45° and −135°. This places them on the same side of the landmark axis.
            Point is1 = controlpoint1 + Dist * MathFunctions.AffineVector(slope, Utilities.Deg2Rad(-45.0));
            ControlPoints.Add(new Landmark("IS1", is1));

            Point is2 = controlpoint1 + Dist * MathFunctions.AffineVector(slope, Utilities.Deg2Rad(-135.0));
            ControlPoints.Add(new Landmark("IS2", is2));

            ControlPoints.Add(ISInferior);
        }
    }

    /// <summary>
    /// Straight four-point curve: IASP, the points at 33% and 66% of the way to IASA, then IASA.
    /// Coincident landmarks give a zero length and NaN interior points.
    /// </summary>
    public class InferiorAlveolarCanalS : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public InferiorAlveolarCanalS(Landmark IASP, Landmark IASA)
        {
            Vector slope = IASA.Pos - IASP.Pos;
            double Dist = slope.Length;
            slope = slope / Dist;

            ControlPoints.Add(IASP);

            Point ias1 = IASP.Pos + 0.33 * Dist * slope;
            ControlPoints.Add(new Landmark("IAS1", ias1));

            Point ias2 = IASP.Pos + 0.66 * Dist * slope;
            ControlPoints.Add(new Landmark("IAS2", ias2));

            ControlPoints.Add(IASA);
        }
    }




    /// <summary>
    /// Same construction as InferiorAlveolarCanalS, applied to IAIP and IAIA, with interior points
    /// named IAI1 and IAI2.
    /// </summary>
    public class InferiorAlveolarCanalI : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public InferiorAlveolarCanalI(Landmark IAIP, Landmark IAIA)
        {
            Vector slope = IAIA.Pos - IAIP.Pos;
            double Dist = slope.Length;
            slope = slope / Dist;

            ControlPoints.Add(IAIP);

            Point iai1 = IAIP.Pos + 0.33 * Dist * slope;
            ControlPoints.Add(new Landmark("IAI1", iai1));

            Point iai2 = IAIP.Pos + 0.66 * Dist * slope;
            ControlPoints.Add(new Landmark("IAI2", iai2));

            ControlPoints.Add(IAIA);
        }
    }

    /// <summary>
    /// Four-point cap over Porion. P2 is pushed off the Porion–Orbit line, and P1 and P3 fan out on
    /// either side of it, back toward Porion.
    /// </summary>
    public class PorionCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PorionCurve(Landmark Porion, Landmark Orbit)
        {

            Vector PO_line = Orbit.Pos - Porion.Pos;
            double PO_Dist = PO_line.Length;
            PO_line = PO_line / PO_Dist;

            Vector normalPO_line = new Vector(-PO_line.Y, PO_line.X);



            // P2 is offset perpendicular to the Porion→Orbit line at Porion by PO_Dist·tan 5°, so
            // seen from Orbit it lies 5° off that line. Example: PO_Dist 100 px gives about 8.75
            // px.
            Point poPoint = Porion.Pos + PO_Dist * Math.Tan(Utilities.Deg2Rad(5.0)) * new Vector(-PO_line.Y, PO_line.X);

            double poDist = (Porion.Pos - poPoint).Length;


            ControlPoints.Add(Porion);

            // P1 and P3 lie poDist/(3·cos 45°) ≈ 0.471·poDist from P2 (4.12 px in the example),
            // along the direction back toward Porion turned by +45° and −45°.
            Point P1 = poPoint + poDist / (3.0 * Math.Cos(Utilities.Deg2Rad(45.0))) * MathFunctions.AffineVector(-normalPO_line, Utilities.Deg2Rad(45.0));
            ControlPoints.Add(new Landmark("P1", P1));


            ControlPoints.Add(new Landmark("P2", poPoint));


            Vector P3Vec = MathFunctions.AffineVector(-normalPO_line, Utilities.Deg2Rad(-45.0));
            Point P3 = poPoint + poDist / (3.0 * Math.Cos(Utilities.Deg2Rad(45.0))) * P3Vec;
            ControlPoints.Add(new Landmark("P3", P3));
        }


    }


    /// <summary>
    /// Seven-point loop around the pterygomaxillary point. PNS serves only to set the direction and
    /// length and is not added itself.
    /// </summary>
    public class PterygomaxillaryCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public PterygomaxillaryCurve(Landmark PTpoint, Landmark PNS)
        {
            Vector tbvector = PNS.Pos - PTpoint.Pos;
            double tbveclen = tbvector.Length;
            tbvector = tbvector / tbveclen;


            // Pt0 and Pt1 lie on the PTpoint→PNS segment at 90% and 54% of its length.
            Point newpnt = PTpoint.Pos + 0.9 * tbveclen * tbvector;
            ControlPoints.Add(new Landmark("Pt0", newpnt));

            Point Pt1 = PTpoint.Pos + 0.54 * tbveclen * tbvector;
            ControlPoints.Add(new Landmark("Pt1", Pt1));

            // Pt2 is close to PTpoint, at 13.5% of the length, along the PNS direction turned by
            // −5°.
            Point newpnt2 = PTpoint.Pos + 0.135 * tbveclen * MathFunctions.AffineVector(tbvector, Utilities.Deg2Rad(-5.0));
            ControlPoints.Add(new Landmark("Pt2", newpnt2));

            ControlPoints.Add(PTpoint);

            // Pt4 turns the PTpoint→Pt2 offset by −2.356 rad (−135°), so it keeps Pt2's distance
            // from PTpoint.
            Vector diffvec5 = MathFunctions.AffineVector(newpnt2 - PTpoint.Pos, -2.356194490192345);
            Point newpnt5 = PTpoint.Pos + diffvec5;
            ControlPoints.Add(new Landmark("Pt4", newpnt5));

            // Pt5 is at 20% of the length from PTpoint, along the PNS direction turned by −2.182
            // rad (−125°).
            Vector diffvec6 = MathFunctions.AffineVector(tbvector, -2.1816615649929116);
            Point newpnt6 = PTpoint.Pos + 0.2 * tbveclen * diffvec6;
            ControlPoints.Add(new Landmark("Pt5", newpnt6));


            // Pt6 is Pt0 plus the Pt0→Pt1 offset turned by 0.2094 rad (12°). It keeps that 36%
            // length and ends the loop beside Pt1.
            Vector pvec = Pt1 - newpnt;
            double pveclen = pvec.Length;
            pvec = MathFunctions.AffineVector(pvec, 0.20943951023931953);

            Point newpnt7 = newpnt + pvec;
            ControlPoints.Add(new Landmark("Pt6", newpnt7));




        }
    }

    /// <summary>
    /// Eight-point outline from Nasion along the nasal bridge and back. Every derived point except
    /// N7 is built from a helper point near BridgeofNose, and that helper point is never added
    /// itself.
    /// </summary>
    public class NasionCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public NasionCurve(Landmark Nasion, Landmark BridgeofNose)
        {
            var snPoints = new string[] { "N", "N1", "N2", "N3", "N4", "N5", "N6", "N7" };


            Vector n1Vector1 = BridgeofNose.Pos - Nasion.Pos;
            double distn1 = n1Vector1.Length;
            n1Vector1 = n1Vector1 / distn1;

            // The helper point n1Point1 lies at 90% of the Nasion–Bridge distance, along that
            // direction turned by 5°. n5Point1 (emitted as N7) lies at 27% of it, turned by 72°.
            Vector n1Vector2 = MathFunctions.AffineVector(n1Vector1, Utilities.Deg2Rad(5.0));
            Point n1Point1 = Nasion.Pos + 0.9 * distn1 * n1Vector2;

            Vector n5Vector1 = MathFunctions.AffineVector(n1Vector1, Utilities.Deg2Rad(72.0));
            Point n5Point1 = Nasion.Pos + 0.27 * distn1 * n5Vector1;

            // n3Vector1 points from the helper back toward Nasion, and n4Vector1 points from the
            // helper toward n5Point1.
            Vector n3Vector1 = Nasion.Pos - n1Point1;
            double n3dist = n3Vector1.Length;
            n3Vector1 = n3Vector1 / n3dist;

            Vector n4Vector1 = n5Point1 - n1Point1;
            double n4dist = n4Vector1.Length;
            n4Vector1 = n4Vector1 / n4dist;

            foreach (string str in snPoints)
            {
                if (str == "N")
                {
                    ControlPoints.Add(Nasion);
                }
                else if (str == "N1")
                {
                    // N1, N2 and N3 step back from the helper toward Nasion by 0.75, 0.5 and 0.188
                    // of distn1, then shift toward smaller X by a fraction of the Bridge–helper X
                    // gap. Example: with distn1 = 100, the helper is 90 from Nasion, so N1 is
                    // about 15 from Nasion, N2 40 and N3 71.2 before the shift.
                    Point pnt = n1Point1 + 0.75 * distn1 * n3Vector1;
                    pnt.Offset(-0.25 * Math.Abs(BridgeofNose.X - n1Point1.X), 0.0);
                    ControlPoints.Add(new Landmark(str, pnt));
                }
                else if (str == "N2")
                {
                    Point pnt = n1Point1 + 0.5 * distn1 * n3Vector1;
                    pnt.Offset(-0.5 * Math.Abs(BridgeofNose.X - n1Point1.X), 0.0);
                    ControlPoints.Add(new Landmark(str, pnt));
                }
                else if (str == "N3")
                {
                    Point pnt = n1Point1 + 0.188 * distn1 * n3Vector1;
                    pnt.Offset(-0.25 * Math.Abs(BridgeofNose.X - n1Point1.X), 0.0);
                    ControlPoints.Add(new Landmark(str, pnt));
                }
                else if (str == "N4")
                {
                    // N4 is BridgeofNose shifted toward smaller X by 15% of the Bridge–Nasion X
                    // gap.
                    Point pnt = BridgeofNose.Pos;
                    pnt.Offset(-0.15 * Math.Abs(BridgeofNose.X - Nasion.X), 0.0);
                    ControlPoints.Add(new Landmark(str, pnt));
                }
                else if (str == "N5")
                {
                    // N5 and N6 move from the helper toward N7 by 0.188 and 0.288 of distn1, then
                    // shift by the full Bridge–helper X gap.
                    Point pnt = n1Point1 + 0.188 * distn1 * n4Vector1;
                    pnt.Offset(-1.0 * Math.Abs(BridgeofNose.X - n1Point1.X), 0.0);
                    ControlPoints.Add(new Landmark(str, pnt));
                }
                else if (str == "N6")
                {
                    Point pnt = n1Point1 + 0.288 * distn1 * n4Vector1;
                    pnt.Offset(-1.0 * Math.Abs(BridgeofNose.X - n1Point1.X), 0.0);
                    ControlPoints.Add(new Landmark(str, pnt));
                }
                else if (str == "N7")
                {
                    ControlPoints.Add(new Landmark(str, n5Point1));
                }
            }

        }
    }
    /// <summary>
    /// Upper soft-tissue profile of 22 points, from STGlabella to StomionSuperius. Eight are the
    /// supplied landmarks, and the rest are interpolated, rotated or sampled from NURBS curves
    /// between consecutive landmarks.
    /// </summary>
    public class ProfileUpperCurve : ICurve
    {
        public ObservableCollection<Landmark> ControlPoints { get; } = new ObservableCollection<Landmark>();
        public ProfileUpperCurve(Landmark STGlabella, Landmark STNasion, Landmark BridgeofNose, Landmark TipofNose, Landmark Subnasal, Landmark STApoint, Landmark UpperLip, Landmark StomionSuperius, System.Drawing.Bitmap bmp = null)
        {
            // Each name adds one point, and this order is the curve order. PU17 must stay before
            // PU18, PU20 and PU21, because those three points are only computed inside PU17's
            // pass.
            var snPoints = new string[] { "gla", "PU1", "n_", "PU3", "PU4", "n1", "PU6", "PU7", "Prn", "PU9", "Col", "PU11", "sn", "PU13", "a_", "sls", "ul", "PU17", "PU18", "ss", "PU20", "PU21" };
            // pnts and lmks share indices 0–7 (glabella … stomion superius). Every branch below
            // reads them by these fixed indices.
            var pnts = new Point[8] { STGlabella.Pos, STNasion.Pos, BridgeofNose.Pos, TipofNose.Pos, Subnasal.Pos, STApoint.Pos, UpperLip.Pos, StomionSuperius.Pos };
            var lmks = new Landmark[8] { STGlabella, STNasion, BridgeofNose, TipofNose, Subnasal, STApoint, UpperLip, StomionSuperius };

            Point PU18Point = new Point();
            Point PU20Point = new Point();
            Point PU21Point = new Point();
            HVector[] hypPnts = new HVector[pnts.Count()];

            for (int i = 0; i < pnts.Count(); i++)
                hypPnts[i] = new HVector(pnts[i].X, pnts[i].Y, 0.0, 1.0);

            NurbsCurve antialnasCurve = NurbsCurve.ApproximateCurve(4, hypPnts, 0.00000000001);

            foreach (string str in snPoints)
            {
                // Supplied landmarks are added as they are, and continue skips the rest of the
                // loop body.
                if (str == "gla" || str == "n_" || str == "n1" || str == "Prn" || str == "sn" || str == "a_" || str == "ul" || str == "ss")
                {
                    if (str == "gla")
                    {
                        ControlPoints.Add(lmks[0]);
                    }
                    else if (str == "n_")
                    {
                        ControlPoints.Add(lmks[1]);
                    }
                    else if (str == "n1")
                    {
                        ControlPoints.Add(lmks[2]);
                    }
                    else if (str == "Prn")
                    {
                        ControlPoints.Add(lmks[3]);
                    }
                    else if (str == "sn")
                    {
                        ControlPoints.Add(lmks[4]);
                    }
                    else if (str == "a_")
                    {
                        ControlPoints.Add(lmks[5]);
                    }
                    else if (str == "ul")
                    {
                        ControlPoints.Add(lmks[6]);
                    }
                    else if (str == "ss")
                    {
                        ControlPoints.Add(lmks[7]);
                    }

                    continue;
                }
                else if (str == "PU1")
                {
                    // PU1 is the midpoint between STGlabella and STNasion.
                    Vector vec = pnts[1] - pnts[0];
                    double vec_length = vec.Length;
                    vec = vec / vec_length;
                    ControlPoints.Add(new Landmark(str, pnts[0] + vec_length * 0.5 * vec));
                }
                else if (str == "PU3" || str == "PU4")
                {
                    // PU3 and PU4 start at STNasion and head toward BridgeofNose, turned by 10° at
                    // 40% of the distance and by 5° at 70%.
                    Vector vec = pnts[2] - pnts[1];
                    double vec_length = vec.Length;
                    vec = vec / vec_length;
                    Vector rvec = MathFunctions.AffineVector(vec, Utilities.Deg2Rad(10.0));

                    Vector rvec45 = MathFunctions.AffineVector(vec, Utilities.Deg2Rad(5.0));

                    if (str == "PU3")
                    {
                        ControlPoints.Add(new Landmark(str, pnts[1] + vec_length * 0.4 * rvec));
                    }
                    else if (str == "PU4")
                    {
                        ControlPoints.Add(new Landmark(str, pnts[1] + vec_length * 0.7 * rvec45));
                    }
                }
                else if (str == "PU6" || str == "PU7")
                {
                    // PU6 and PU7 start at BridgeofNose and head toward TipofNose, both turned by
                    // −10°, at 45% and 70% of the distance.
                    Vector vec = pnts[3] - pnts[2];
                    double vec_length = vec.Length;
                    vec = vec / vec_length;
                    Vector rvec = MathFunctions.AffineVector(vec, Utilities.Deg2Rad(-10.0));

                    Vector rvec45 = MathFunctions.AffineVector(vec, Utilities.Deg2Rad(-5.0));

                    if (str == "PU6")
                    {
                        ControlPoints.Add(new Landmark(str, pnts[2] + vec_length * 0.45 * rvec));
                    }
                    else if (str == "PU7")
                    {
                        ControlPoints.Add(new Landmark(str, pnts[2] + vec_length * 0.7 * rvec));
                    }
                }
                else if (str == "PU9" || str == "Col" || str == "PU11")
                {
                    // A NURBS approximation between TipofNose and Subnasal. Its two inner inputs
                    // are the end points shifted by 1e-9 in X and Y, so all four inputs sit at the
                    // ends without coinciding. PU9, Col and PU11 are its positions at parameters
                    // 0.25, 0.5 and 0.75.
                    HVector[] STNoseHypPnts = new HVector[4];

                    STNoseHypPnts[0] = new HVector(pnts[3].X, pnts[3].Y, 0.0, 1.0);
                    STNoseHypPnts[1] = new HVector(pnts[3].X + 0.000000001, pnts[3].Y + 0.000000001, 0.0, 1.0);
                    STNoseHypPnts[2] = new HVector(pnts[4].X - 0.000000001, pnts[4].Y - 0.000000001, 0.0, 1.0);
                    STNoseHypPnts[3] = new HVector(pnts[4].X, pnts[4].Y, 0.0, 1.0);

                    NurbsCurve STNoseCurve = NurbsCurve.ApproximateCurve(4, STNoseHypPnts, 0.00000000001);

                    if (str == "PU9")
                    {
                        ControlPoints.Add(new Landmark(str, new Point(STNoseCurve.Position(0.25).X, STNoseCurve.Position(0.25).Y)));
                    }
                    else if (str == "Col")
                    {
                        ControlPoints.Add(new Landmark(str, new Point(STNoseCurve.Position(0.5).X, STNoseCurve.Position(0.5).Y)));
                    }
                    else if (str == "PU11")
                    {
                        ControlPoints.Add(new Landmark(str, new Point(STNoseCurve.Position(0.75).X, STNoseCurve.Position(0.75).Y)));
                    }
                }
                else if (str == "PU13")
                {
                    // PU13 is half the Subnasal→STApoint distance from Subnasal, along that
                    // direction turned by 10°.
                    Vector vec = pnts[5] - pnts[4];
                    double vec_length = vec.Length;
                    vec = vec / vec_length;

                    Point PU13 = pnts[4] + 0.5 * vec_length * MathFunctions.AffineVector(vec, Utilities.Deg2Rad(10.0));
                    ControlPoints.Add(new Landmark(str, PU13));
                }
                else if (str == "sls")
                {
                    // sls uses the same end-clustered NURBS construction, between STApoint and
                    // UpperLip, sampled once at parameter 0.5.
                    HVector[] STApointHypPnts = new HVector[4];

                    STApointHypPnts[0] = new HVector(pnts[5].X, pnts[5].Y, 0.0, 1.0);
                    STApointHypPnts[1] = new HVector(pnts[5].X + 0.000000001, pnts[5].Y + 0.000000001, 0.0, 1.0);
                    STApointHypPnts[2] = new HVector(pnts[6].X - 0.000000001, pnts[6].Y - 0.000000001, 0.0, 1.0);
                    STApointHypPnts[3] = new HVector(pnts[6].X, pnts[6].Y, 0.0, 1.0);

                    NurbsCurve STApointCurve = NurbsCurve.ApproximateCurve(4, STApointHypPnts, 0.00000000001);

                    Point sls = new Point(STApointCurve.Position(0.5).X, STApointCurve.Position(0.5).Y);
                    ControlPoints.Add(new Landmark(str, sls));
                }
                else if (str == "PU17" || str == "PU18" || str == "PU20" || str == "PU21")
                {
                    // vec7 is the UpperLip→StomionSuperius offset turned by −30°, left at full
                    // length rather than normalised, so PU17 lies 20% of that distance from
                    // UpperLip.
                    Vector vec7 = pnts[7] - pnts[6];
                    double vec_length7 = vec7.Length;

                    vec7 = MathFunctions.AffineVector(vec7, Utilities.Deg2Rad(-30.0));

                    if (str == "PU17")
                    {
                        Point tempPU17 = pnts[6] + 0.2 * vec7;

                        // PU21 is StomionSuperius plus the StomionSuperius→UpperLip offset turned
                        // by −90°, a perpendicular of equal length. PU20 turns the midpoint→PU21
                        // half of the PU17–PU21 segment by −45°. PU18 is 80% of the
                        // StomionSuperius→PU20 offset turned by 135°.
                        Vector vec_ss_normal = MathFunctions.AffineVector(pnts[6] - pnts[7], -Math.PI / 2.0);
                        PU21Point = pnts[7] + vec_ss_normal;

                        Point midPoint = tempPU17 + 0.5 * (PU21Point - tempPU17);
                        Vector vec_mid = MathFunctions.AffineVector(PU21Point - midPoint, -Math.PI / 4.0);
                        PU20Point = midPoint + vec_mid;

                        Vector vec_ss_pu20 = MathFunctions.AffineVector(PU20Point - pnts[7], 3.0 * Math.PI / 4.0);
                        PU18Point = pnts[7] + 0.8 * vec_ss_pu20;

                        ControlPoints.Add(new Landmark(str, tempPU17));
                    }
                    else if (str == "PU18")
                    {
                        // PU18, PU20 and PU21 only add the values stored during the PU17 pass. If
                        // they were reached first, they would add the default (0,0) points.
                        ControlPoints.Add(new Landmark(str, PU18Point));
                    }
                    else if (str == "PU20")
                    {
                        ControlPoints.Add(new Landmark(str, PU20Point));
                    }
                    else if (str == "PU21")
                    {
                        ControlPoints.Add(new Landmark(str, PU21Point));
                    }
                }
            }
        }
    }
}
