/*
 * Holds a small display-label type and a static factory that turns landmarks into ICurve objects.
 * Each factory method constructs exactly one curve class and passes its arguments on in the same
 * order. All geometry therefore lives in the curve constructors, and callers only choose which
 * structure to build.
 */
using System.Drawing;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// Pairs a phase string with a number, read back through Title.
    /// </summary>
    public class Phase
    {
        public string phase { get; set; }

        public int number { get; set; }

        /// <summary>
        /// Joins phase and number with one space: phase "T" and number 2 give "T 2". A null phase
        /// concatenates as empty, giving " 2".
        /// </summary>
        public string Title
        {
            get
            {
                return phase + " " + number;
            }
        }
    }
    /// <summary>
    /// Has no state. Every call returns a newly constructed curve, so no curve object is shared
    /// between calls.
    /// </summary>
    public class StructureCurveFactory
    {
        /// <summary>
        /// Sella and Nasion fix the sella template's position, rotation and scale.
        /// </summary>
        public static ICurve SellaStructure(Landmark Sella, Landmark Nasion, double PixelsperMM) 
        {
            return new SellaCurve(Sella, Nasion, PixelsperMM);
        }
        /// <summary>
        /// S0B0 and S8B8 are plain points rather than landmarks. They become fixed control points
        /// of the basion curve and set its scale. SellaCurve emits control points under these same
        /// names.
        /// </summary>
        public static ICurve BasionStructure(Landmark Basion, System.Windows.Point S0B0, System.Windows.Point S8B8, double PixelsperMM)
        {
            return new BasionCurve(Basion,S0B0 ,S8B8, PixelsperMM);
        }
        /// <summary>
        /// RoofofOrbitCurve reads only DistanceS6_B9.X, as the horizontal span that scales its
        /// template.
        /// </summary>
        public static ICurve RoofofOrbitStructure(Landmark Clinoidale, Landmark RoofodOrbit, Landmark Supraorbitale, System.Windows.Vector DistanceS6_B9, double PixelsperMM)
        {
            return new RoofofOrbitCurve(Clinoidale, RoofodOrbit, Supraorbitale, DistanceS6_B9, PixelsperMM);
        }
        /// <summary>
        /// Orbit anchors the curve. Porion contributes only its horizontal distance from Orbit, for
        /// scaling.
        /// </summary>
        public static ICurve OrbitStructure(Landmark Orbit, Landmark Porion, double PixelsperMM)
        {
            return new OrbitCurve(Orbit, Porion, PixelsperMM);
        }
        /// <summary>
        /// Orbit, KR and Temporale are the anchors from which ZygometicRidgeCurve derives its
        /// intermediate points.
        /// </summary>
        public static ICurve ZygometicRidgeStructure(Landmark Orbit, Landmark KR, Landmark Temporale, Landmark Porion, double PixelsperMM)
        {
            return new ZygometicRidgeCurve(Orbit, KR, Temporale, Porion, PixelsperMM);
        }
        public static ICurve MaxillaStructure(Landmark Apoint, Landmark ANS, Landmark PNS, Landmark U1_Labial, Landmark U1_Lingual, double PixelsperMM)
        {
            return new MaxillaCurve(Apoint, ANS, PNS, U1_Labial, U1_Lingual, PixelsperMM);
        }
        public static ICurve SymphysisStructure(Landmark BPoint, Landmark Pogonion, Landmark Gnathion, Landmark Menton, Landmark L1Labial, Landmark L1Lingual, Landmark L1Tip, Landmark L1Root)
        {
            return new SymphysisCurve(BPoint, Pogonion, Gnathion, Menton, L1Labial, L1Lingual, L1Tip, L1Root);
        }
        public static ICurve MandibleStructure(Landmark Menton, Landmark Gonion, Landmark Ramus, Landmark MidRamus, Landmark SigmoidNotch, Landmark Articular, Landmark Condylion)
        {
            return new MandibleCurve(Menton, Gonion, Ramus, MidRamus, SigmoidNotch, Articular, Condylion);
        }
        public static ICurve InternalSymphysisStructure(Landmark ISSuperor, Landmark ISInferior)
        {
            return new InternalSymphysisCurve(ISSuperor, ISInferior);
        }
        public static ICurve InferiorAlveolarCanalSStructure(Landmark IASP, Landmark IASA)
        {
            return new InferiorAlveolarCanalS(IASP, IASA);
        }
        public static  ICurve InferiorAlveolarCanalIStructure(Landmark IAIP, Landmark IAIA)
        {
            return new InferiorAlveolarCanalI(IAIP, IAIA);
        }
        public static ICurve PorionStructure(Landmark Porion, Landmark Orbit)
        {
            return new PorionCurve(Porion,Orbit);
        }
        public static ICurve PterygomaxillaryStructure(Landmark PTpoint, Landmark PNS)
        {
            return new PterygomaxillaryCurve(PTpoint, PNS);
        }
        public static ICurve NasionStructure(Landmark Nasion, Landmark BridgeofNose)
        {
            return new NasionCurve(Nasion, BridgeofNose);
        }
        /// <summary>
        /// The only factory method taking a Bitmap; it reaches ProfileUpperCurve unchanged.
        /// </summary>
        public static ICurve ProfileUpperStructure(Landmark STGlabella, Landmark STNasion, Landmark BridgeofNose, Landmark TipofNose, Landmark Subnasal, Landmark STApoint, Landmark UpperLip, Landmark StomionSuperius, Bitmap bitmap)
        {
            return new ProfileUpperCurve(STGlabella, STNasion, BridgeofNose, TipofNose, Subnasal, STApoint, UpperLip, StomionSuperius, bitmap);
        }
        public static ICurve ProfileLowerStructure(Landmark StomionInfrtius, Landmark LowerLip, Landmark STBpoint, Landmark STPogonion, Landmark STGnathion, Landmark STMenton, Landmark ThroatPoint, double PixelsperMM)
        {
            return new ProfileLowerCurve(StomionInfrtius, LowerLip, STBpoint, STPogonion, STGnathion, STMenton, ThroatPoint, PixelsperMM);
        }
        public static ICurve PAPlaneStructure(Landmark lpt,Landmark rPt,string name)
        {
            return new PAPlaneCurve(lpt, rPt, name);
        }
        public static ICurve PAMidPlaneStructure(Landmark cg, Landmark ANS, Landmark Me)
        {
            return new PAMidPlaneCurve(cg,ANS,Me);
        }
        public static ICurve PAJawContourStructure(Landmark JR,Landmark AGR,Landmark Me, Landmark AGL,Landmark JL)
        {
            return new PAJawContourCurve(JR,AGR,Me,AGL,JL);
        }
        public static ICurve PAFaceContourStructure(Landmark J, Landmark AG ,Landmark Z)
        {
            return new PAFaceContourCurve(J, AG ,Z);
        }
        public static ICurve PAPeriorbitalStructure(Landmark Z, Landmark Or)
        {
            return new PAPeriorbital(Z, Or);
        }
        public static ICurve PACgDiamondStructure(Landmark Cg, Landmark ANS)
        {
            return new PACgDiamond(Cg,ANS);
        }
        public static ICurve PAPorionStructure(Landmark Po)
        {
            return new PAPorion(Po);
        }
        public static ICurve PAMidChinStructure(Landmark Chin,string index)
        {
            return new PAChinMidpoint(Chin, index);
        }
        public static ICurve PANoseContourStructure(Landmark Cg, Landmark ANS, string side)
        {
            return new PANoseContour(Cg,ANS,side);
        }
        public static ICurve PAJCurve1Structure(Landmark J)
        {
            return new PAJCurve1(J);
        }
        public static ICurve PAJCurve2Structure(Landmark J)
        {
            return new PAJCurve2(J);
        }
        public static ICurve PAZCurveStructure(Landmark Z)
        {
            return new PAZCurve(Z);
        }
    }
}
