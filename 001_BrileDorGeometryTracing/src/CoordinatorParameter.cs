using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Tracing
{
    /// <summary>
    /// A class that records different adjustments used by processing tools
    /// </summary>
    public class CoordinatorParameter
    {
        /// <summary>
        /// Static initializers run in textual order, so DefaultParameter must stay the first field.
        /// The presets below read its properties whenever an argument is omitted or negative.
        /// Because it is built while the field is still null, every value it relies on must be
        /// passed explicitly with a non-negative value. Omitting one here would dereference the
        /// null field during type initialization.
        /// </summary>
        internal static readonly CoordinatorParameter DefaultParameter = new CoordinatorParameter(nameVersion: "Default", ratioTrimmingGiven: 0.4, ratioExtension: 0.5,
             ratioGingivalCorrGiven: 0.3, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 0, depthOfCutGiven: 0);
        internal static readonly CoordinatorParameter Parameter_20230301 = new CoordinatorParameter(nameVersion: nameof(Parameter_20230301)
            , ratioTrimmingGiven: 0.4, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 1, depthOfCutGiven: 0.05);
        internal static readonly CoordinatorParameter Parameter_20230308 = new CoordinatorParameter(nameVersion: nameof(Parameter_20230308)
            , ratioTrimmingGiven: 0.4, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 1, depthOfCutGiven: 0.5);
        internal static readonly CoordinatorParameter Parameter_20230314 = new CoordinatorParameter(nameVersion: nameof(Parameter_20230314)
            , ratioTrimmingGiven: 0.4, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 1, depthOfCutGiven: 0.5);
        internal static readonly CoordinatorParameter Parameter_20230317 = new CoordinatorParameter(nameVersion: nameof(Parameter_20230317)
            , ratioTrimmingGiven: 0.4, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 1, depthOfCutGiven: 0.25);
        internal static readonly CoordinatorParameter Parameter_20240115 = new CoordinatorParameter(nameVersion: nameof(Parameter_20240115)
            , ratioTrimmingGiven: 0.0, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 1, depthOfCutGiven: 0.25);
        internal static readonly CoordinatorParameter Parameter_20240308 = new CoordinatorParameter(nameVersion: nameof(Parameter_20240308)
            , ratioTrimmingGiven: 0.3, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 1, depthOfCutGiven: 0.35);
        internal static readonly CoordinatorParameter Brinono_20240731 = new CoordinatorParameter(nameVersion: nameof(Brinono_20240731)
            , ratioTrimmingGiven: 0.3, ratioGingivalCorrGiven: 0.0, numAvgGiven: 3, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 0, depthOfCutGiven: 0.35);

        internal static readonly CoordinatorParameter Brinono_20241007 = new CoordinatorParameter(nameVersion: nameof(Brinono_20241007)
            , ratioTrimmingGiven: 0.3, ratioGingivalCorrGiven: 0.0, numAvgGiven: 2, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 0, depthOfCutGiven: 0.35);

        internal static readonly CoordinatorParameter BrinonoSanta_2024 = new CoordinatorParameter(nameVersion: nameof(BrinonoSanta_2024)
            , ratioTrimmingGiven: 0.0, ratioGingivalCorrGiven: 0.0, numAvgGiven: 0, resegGiven: 0.30, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 0, depthOfCutGiven: 0.35);

        /// <summary>
        /// ratioTrimmingGiven is omitted, so this preset takes RatioTrimmingOff from
        /// DefaultParameter, which is 0.4.
        /// </summary>
        internal static readonly CoordinatorParameter VALVONIX_20230531 = new CoordinatorParameter(nameVersion: nameof(VALVONIX_20230531)
            , ratioGingivalCorrGiven: 1.0, numAvgGiven: 5, resegGiven: Tracing.FiveAxisTracer.DefaultResegmentUnit, angBlendGiven: System.Math.PI
            , rangeSlitGiven: 0, spaceContactGiven: 2, depthOfCutGiven: 0.25);
        /// <summary>
        /// The -0.1 arguments are the "not given" sentinel, not real values. The gingival ratio
        /// therefore falls back to DefaultParameter's 0.3, and the resegment unit to
        /// DefaultParameter's unit. depthOfCut is omitted and becomes 0.
        /// </summary>
        public static readonly CoordinatorParameter SubgingivalParameter = new CoordinatorParameter(nameVersion: nameof(SubgingivalParameter)
            , ratioGingivalCorrGiven: -0.1, numAvgGiven: 8, resegGiven: -0.1, angBlendGiven: System.Math.PI, rangeSlitGiven: 0, spaceContactGiven: 10);

        /// <summary>
        /// Constructor with dual input,
        /// it the input value is specified, it is regarded as requested. 
        /// Meanwhile, it the value not given, default value in DefaultParameter is used.
        /// A negative value in the argument (except for angBlendGiven) is considered as no value is given and use the default one.
        /// </summary>
        public CoordinatorParameter(string nameParameter, double ratioTrimmingGiven = -1, int numAvgGiven = -1
            ,double ratioGingivalCorrGiven = -0.1)
        {
            ParameterVersionName = nameParameter;

            // Zero counts as a given value. Only a negative value selects the default, so 0.0
            // really disables trimming-off.
            RatioTrimmingOff = (ratioTrimmingGiven >= 0 ? ratioTrimmingGiven : DefaultParameter.RatioTrimmingOff);
            gen_RatioBoundaryExtension = DefaultParameter.gen_RatioBoundaryExtension;
            // The cast to uint runs only after the non-negative check, so it cannot wrap a
            // negative count.
            gen_tra_NumAvgToSmooth = numAvgGiven >= 0 ? (uint)numAvgGiven : DefaultParameter.gen_tra_NumAvgToSmooth;
            gen_RangeSlit = DefaultParameter.gen_RangeSlit;
            gen_SpaceContact = DefaultParameter.gen_SpaceContact;
            tri_RatioGingivalCorrToInd = new Dictionary<int, double>();
            // Keys 1 to 8 are the position digit of an FDI tooth number within its quadrant.
            // GetCorrespondenceFromIndex looks them up by indTarget % 10.
            for (int ind = 1; ind <= 8; ind++)
                tri_RatioGingivalCorrToInd.Add(ind, ratioGingivalCorrGiven >=
                    0 ? ratioGingivalCorrGiven : DefaultParameter.tri_RatioGingivalCorrToInd.Values.First());

            tra_AngleBlend = DefaultParameter.tra_AngleBlend;
            tra_SpdAdjust = DefaultParameter.tra_SpdAdjust;
            tra_StyleLaser = DefaultParameter.tra_StyleLaser;
            tra_UnitReseg = DefaultParameter.tra_UnitReseg;
        }

        public CoordinatorParameter(CoordinatorParameter paraToCopy)
        {
            ParameterVersionName = paraToCopy.ParameterVersionName;
            RatioTrimmingOff = paraToCopy.RatioTrimmingOff;
            gen_RatioBoundaryExtension = paraToCopy.gen_RatioBoundaryExtension;
            gen_tra_NumAvgToSmooth = paraToCopy.gen_tra_NumAvgToSmooth;
            gen_RangeSlit = paraToCopy.gen_RangeSlit;
            gen_SpaceContact = paraToCopy.gen_SpaceContact;
            // A new dictionary is built so that edits to the copy never reach the shared static
            // presets.
            tri_RatioGingivalCorrToInd = new Dictionary<int, double>();
            foreach (int ind in paraToCopy.tri_RatioGingivalCorrToInd.Keys)
                tri_RatioGingivalCorrToInd.Add(ind, paraToCopy.tri_RatioGingivalCorrToInd[ind]);

            tra_UnitReseg = paraToCopy.tra_UnitReseg;
            tra_DepthOfCut = paraToCopy.tra_DepthOfCut;
            tra_SpdAdjust = paraToCopy.tra_SpdAdjust;
            tra_AngleBlend = paraToCopy.tra_AngleBlend;
            tra_StyleLaser = paraToCopy.tra_StyleLaser;
        }

        /// <summary>
        /// A constructor for internal use.
        /// It the i-th input value is specified, it is regarded as requested. 
        /// Meanwhile, it the value not given, default value in DefaultParameter is used.
        /// A negative value in the argument (except for angBlendGiven) is considered as no value is given and use the default one.
        /// </summary>
        internal CoordinatorParameter(string nameVersion = "", double ratioTrimmingGiven = -1, double ratioExtension = -0.1
            , int numAvgGiven = -1, int rangeSlitGiven = -1, int spaceContactGiven = -1, double ratioGingivalCorrGiven = -0.1
            , double resegGiven = -0.1, double depthOfCutGiven = -0.1
            , bool adjSpdGiven = true, double angBlendGiven = System.Math.PI
            , Tracer.LaserStyle styleGiven = Tracer.LaserStyle.XYLinear)
        {
            // ApplyToTracer chooses the aligner thickness by comparing this name. Presets must
            // keep unique names, and renaming a copy changes which thickness branch it takes.
            ParameterVersionName = nameVersion;

            RatioTrimmingOff = (ratioTrimmingGiven >= 0 ? ratioTrimmingGiven : DefaultParameter.RatioTrimmingOff);
            gen_RatioBoundaryExtension = (ratioExtension >= 0 ? ratioExtension : DefaultParameter.gen_RatioBoundaryExtension);
            gen_tra_NumAvgToSmooth = numAvgGiven >= 0 ? (uint)numAvgGiven : DefaultParameter.gen_tra_NumAvgToSmooth;
            gen_RangeSlit = rangeSlitGiven >= 0 ? rangeSlitGiven : DefaultParameter.gen_RangeSlit;
            gen_SpaceContact = spaceContactGiven >= 0 ? spaceContactGiven : DefaultParameter.gen_SpaceContact;
            tri_RatioGingivalCorrToInd = new Dictionary<int, double>();
            for (int ind = 1; ind <= 8; ind++)
                tri_RatioGingivalCorrToInd.Add(ind, ratioGingivalCorrGiven >=
                    0 ? ratioGingivalCorrGiven : DefaultParameter.tri_RatioGingivalCorrToInd.Values.First());

            tra_DepthOfCut = depthOfCutGiven >= 0 ? depthOfCutGiven : DefaultParameter.tra_DepthOfCut;
            tra_UnitReseg = resegGiven >= 0 ? resegGiven : DefaultParameter.tra_UnitReseg;
            tra_SpdAdjust = adjSpdGiven;
            tra_AngleBlend = (angBlendGiven >= 0 ? angBlendGiven : DefaultParameter.tra_AngleBlend);
            tra_StyleLaser = styleGiven;
        }

        /// <summary>
        /// Target version number for this compatible format used in the coordinator.
        /// </summary>
        public string ParameterVersionName { get; internal set; }
        /// <summary>
        /// If given between (0,0.5), trimming (visualization) extends upwards for ratio * crownAbsHeight along CrownDirection
        /// If given lower than 0, not to display trimming off
        /// </summary>
        public double RatioTrimmingOff { get; internal set; }
        /// <summary>
        /// If given within (0,1), it extends margin line towards upward only,
        /// If given other than (0,1), no extension
        /// </summary>
        internal double gen_RatioBoundaryExtension { get; set; }
        /// <summary>
        /// Settings for smoothing in the reconstruction. 0 for no smoothing
        /// </summary>
        internal uint gen_tra_NumAvgToSmooth { get; set; }
        /// <summary>
        /// A danger range of undercuts, and avoid an undercut occurs at this range from border (in mm) <= constraint of a skeleton for splitting a mirco plate
        /// default:1-2 mm
        /// </summary>
        internal int gen_RangeSlit { get; set; }
        /// <summary>
        /// A required space between the abutment teeth <= condition for a reconstructed body not being intersected after projection
        /// default:0-1 mm
        /// </summary>
        internal int gen_SpaceContact { get; set; }
        /// <summary>
        /// Relative ratio to determine centroid of gingival correspondence by average of tallest and ratio*abs height.
        /// </summary>
        internal IDictionary<int, double> tri_RatioGingivalCorrToInd { get; set; }
        internal IDictionary<int, double> tri_WeightHeightAdjustment { get; set; }
        internal double tra_UnitReseg { get; private set; }
        internal double tra_DepthOfCut { get; private set; }
        /// <summary>
        /// True if need to adjust speed, and if so, adjust with the acute angle between two adjacent points.
        /// </summary>
        internal bool tra_SpdAdjust { get; private set; }
        /// <summary>
        /// Give threshold that apply blending with consideration of speed for gap-filling.
        /// Given angle will be squared if adjusting speed.
        /// Otherwise, it will follow the given value.
        /// </summary>
        internal double tra_AngleBlend { get; private set; }
        /// <summary>
        /// YXLinear is slow, but optimized to the shape. XYLinear is faster, but unoptimized to the shape.
        /// </summary>
        internal Tracer.LaserStyle tra_StyleLaser { get; private set; }

        /// <summary>
        /// Get corresponding circumfrance ratio for the input arguments.
        /// </summary>
        /// <param name="indTarget">Index of the teeth w.r.t. FDI notation</param>
        internal double GetCorrespondenceFromIndex(int indTarget)
        {
            // Only the last digit is used. For example, 36 and 46 both map to key 6. A digit with
            // no entry, such as 0 or 9, falls back to the mean of all ratios.
            int indCurr = indTarget % 10;

            if (tri_RatioGingivalCorrToInd.ContainsKey(indCurr))
                return tri_RatioGingivalCorrToInd[indCurr];
            // Average throws on an empty dictionary. The constructors here always fill keys 1 to
            // 8.
            return tri_RatioGingivalCorrToInd.Average(x => x.Value);
        }

        /// <summary>
        /// Apply "Trimmer" apply relevant adjustments in trimmers, and retrieve closed mesh and gingival line.
        /// </summary>
        internal IDictionary<int, IPolyline2> ApplyToTrimmersAndRetrieveGingivalLines(
            IDictionary<int, Dentition.ToothTrimmer> trimmersTarget, out Dictionary<int, IMesh[]> dentitionClosed)
        {
            Dictionary<int, IPolyline2> gingivalOut = new Dictionary<int, IPolyline2>();
            dentitionClosed = new Dictionary<int, IMesh[]>();
            IMesh meshCurrRoot, meshCurrCrown;
            foreach (int indTarget in trimmersTarget.Keys)
            {
                // The ratio passed here is chosen per tooth from its FDI digit.
                trimmersTarget[indTarget].GetTrimmedCrownAndRoot(out meshCurrCrown, out meshCurrRoot, this.GetCorrespondenceFromIndex(indTarget), -1, true);
                // Crown comes first and root second in each array.
                dentitionClosed.Add(indTarget, new IMesh[] { meshCurrCrown, meshCurrRoot });
                var bfProcessGeneral = new MeshDiagnosis(meshCurrCrown).GetBadContour();

                #region DEBUGGING
                Debug.Write("Number of bad contours: " + bfProcessGeneral.Count);
                #endregion
                // Positions 6 and above, the molars, get the extra processing step.
                if (indTarget % 10 >= 6)
                    bfProcessGeneral = ApplyAdditionalProcessOnGingivalLine(bfProcessGeneral, trimmersTarget[indTarget].RootDirection);

                // When the crown has no open contour the entry is null rather than missing, so
                // callers see every tooth key. When there are several contours, only the first is
                // kept.
                gingivalOut.Add(indTarget, bfProcessGeneral.Count == 0 ? null : bfProcessGeneral.First());
            }

            return gingivalOut;
        }

        /// <summary>
        /// The input list is returned unchanged. Callers must not rely on it being copied.
        /// </summary>
        private IList<IPolyline2> ApplyAdditionalProcessOnGingivalLine(IList<IPolyline2> bfProcess, HVector dirRoot)
        {
            return bfProcess;
        }

        /// <summary>
        /// Use current setting adaptively in BaseGenerator
        /// </summary>
        internal void AdaptFromGenerator(BaseGenerator source)
        {
            // This mirrors ApplyToGenerator. Only these three generator values are read back; the
            // other settings are left as they are.
            gen_RatioBoundaryExtension = source.RatioBoundaryExtension;
            gen_RangeSlit = source.RangeForSlit;
            gen_SpaceContact = source.SpaceFromContact;
        }

        /// <summary>
        /// Apply current setting to the generator
        /// </summary>
        /// <param name="generatorTarget">Target that X will be applied, and kept modified</param>
        internal void ApplyToGenerator(ref BaseGenerator generatorTarget)
        {
            // Only boundary extension, slit range and contact space are written. Smoothing and
            // trimming ratios stay with this instance.
            generatorTarget.RatioBoundaryExtension = this.gen_RatioBoundaryExtension;
            generatorTarget.RangeForSlit = this.gen_RangeSlit;
            generatorTarget.SpaceFromContact = this.gen_SpaceContact;
        }

        /// <summary>
        /// Apply adjustments in this instance to tracerTarget.
        /// </summary>
        /// <param name="tracerTarget">Target tracer this instance applies</param>
        internal void ApplyToTracer(ref Tracer tracerTarget
            , BaseTracerCoordinator.TracerPurpose purposeTarget = BaseTracerCoordinator.TracerPurpose.Cutting)
        {
            // The blend angle and laser style are written to static ScaraTracer members. They
            // therefore change the setting for every ScaraTracer, and they are set even when the
            // target is a FiveAxisTracer.
            tracerTarget.ResegmentUnit = this.tra_UnitReseg;
            ScaraTracer.AngleLimitToBlend = tra_AngleBlend;
            ScaraTracer.styleLaser = tra_StyleLaser;

            // Labeling paths keep the lingual and buccal sides separate. Any other purpose leaves
            // the tracer's current choice untouched.
            if (purposeTarget == BaseTracerCoordinator.TracerPurpose.Labeling)
                tracerTarget.ToCombineLingualBuccal = false;

            if (tracerTarget is ScaraTracer)
            {
                ScaraTracer tracerCurrent = (tracerTarget as ScaraTracer);
                tracerCurrent.ToAdjustSpeed = tra_SpdAdjust;

                // The speed flag must be set before ApplyCurrentSetting so that the pushed
                // settings include it. The return stops a ScaraTracer from reaching the five-axis
                // branch below.
                ScaraTracer.ApplyCurrentSetting(ref tracerCurrent);
                return;
            }

            if (tracerTarget is FiveAxisTracer)
            {
                FiveAxisTracer tracerCurrent = (tracerTarget as FiveAxisTracer);
                // Every five-axis path is written with collision auto-correction on, whatever the
                // preset.
                tracerCurrent.ToAutoCorrectCollision = true;
                // The contact space, slit range and preset name are embedded as a note in the
                // G-code, so the output records which settings produced it.
                tracerCurrent.NoteToAddInGCode = $"SpaceFromContact: {gen_SpaceContact}, RangeOfSlit: {gen_RangeSlit}" + System.Environment.NewLine + ParameterVersionName;
                tracerCurrent.DepthOfCut = tra_DepthOfCut;

                // Aligner thickness depends on the preset name, not on stored values. A preset
                // whose name matches no branch keeps the tracer's existing thickness.
                if (ParameterVersionName.Equals(Parameter_20230314.ParameterVersionName))
                    tracerCurrent.ThicknessAligner = 5;
                else if (ParameterVersionName.Equals(Parameter_20230317.ParameterVersionName)
                    || ParameterVersionName.Equals(Parameter_20240115.ParameterVersionName)
                    || ParameterVersionName.Equals(Parameter_20240308.ParameterVersionName))
                    tracerCurrent.ThicknessAligner = BaseTracerCoordinator.BurrRadius / System.Math.Tan(FiveAxisTracer.BladeAngle / 2) - tra_DepthOfCut;
                else if (ParameterVersionName.Equals(Brinono_20241007.ParameterVersionName))
                {
                    // This is the same formula as above with the burr term scaled by 1.1 before
                    // the depth of cut is subtracted.
                    tracerCurrent.ThicknessAligner = 1.1 * BaseTracerCoordinator.BurrRadius / System.Math.Tan(FiveAxisTracer.BladeAngle / 2) - tra_DepthOfCut;
                }

                else if (ParameterVersionName.Equals(BrinonoSanta_2024.ParameterVersionName))
                {
                    // A fixed 0.5 takes the place of the coordinator burr radius in the thickness
                    // formula. The coordinator burr radius is still copied onto the tracer on the
                    // next line.
                    tracerCurrent.ThicknessAligner = 0.5 / System.Math.Tan(FiveAxisTracer.BladeAngle / 2) - tra_DepthOfCut;
                    tracerTarget.BurrRadius = BaseTracerCoordinator.BurrRadius;
                }
            }
        }

        public override string ToString()
        {
            string tempStr = "";
            // Each ratio is printed right-aligned: the key in three characters and the value in
            // five with three decimals. For example, key 6 with 0.3 prints as "  6: 0.300".
            foreach (int indObtained in tri_RatioGingivalCorrToInd.Keys)
                tempStr += string.Format("{0,3}: {1,5:0.000}", indObtained, tri_RatioGingivalCorrToInd[indObtained]);

            return $"[CoordinatorParameter: a.k.a {ParameterVersionName}" + System.Environment.NewLine +
                $"TrimmingOffRatio: {RatioTrimmingOff:0.000}{System.Environment.NewLine}"
                + $"Extension Ratio: {gen_RatioBoundaryExtension:0.0}, range of Slit: {gen_RangeSlit}, space from contact: {gen_SpaceContact}{System.Environment.NewLine}"
                + $"No. of neighbors to smooth: {gen_tra_NumAvgToSmooth}{System.Environment.NewLine}"
                + $"Angle to blend: {tra_AngleBlend:0.000}, {(tra_SpdAdjust ? "with" : "without")} speed adjustment, {tra_StyleLaser} laser, resegment unit: {tra_UnitReseg:0.000}"
                + System.Environment.NewLine + $"Correspondence ratio: {tempStr}]" + System.Environment.NewLine;
        }

        internal static double VALVONIX_BladeRadius = 3;

        /// <summary>
        /// Only the settings are compared. ParameterVersionName is ignored, so two presets with
        /// equal values but different names are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is CoordinatorParameter))
                return false;

            var temp = (CoordinatorParameter)obj;

            bool isWithinBound = true;
            // The other instance is indexed by this instance's keys. Both must hold the same keys,
            // which every constructor here provides (1 to 8). An instance missing a key makes the
            // indexer throw instead of returning false.
            foreach (int ind in tri_RatioGingivalCorrToInd.Keys)
            {
                // Exact floating-point comparison is used, so values must match bit for bit and
                // not merely be close.
                if (tri_RatioGingivalCorrToInd[ind] != temp.tri_RatioGingivalCorrToInd[ind])
                {
                    isWithinBound = false;
                    break;
                }
            }

            return (RatioTrimmingOff == temp.RatioTrimmingOff
                && gen_RatioBoundaryExtension == temp.gen_RatioBoundaryExtension
                && gen_tra_NumAvgToSmooth == temp.gen_tra_NumAvgToSmooth
                && gen_RangeSlit == temp.gen_RangeSlit
                && gen_SpaceContact == temp.gen_SpaceContact)
                && isWithinBound
                && tra_UnitReseg == temp.tra_UnitReseg
                && tra_DepthOfCut == temp.tra_DepthOfCut
                && tra_SpdAdjust == temp.tra_SpdAdjust
                && tra_AngleBlend == temp.tra_AngleBlend
                && tra_StyleLaser == temp.tra_StyleLaser;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
