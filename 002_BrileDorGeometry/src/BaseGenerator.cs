/*
 * Builds a solid base mesh under a set of objects placed along an arch, each keyed by an integer
 * index and carrying its border polylines, a mesh and a placement matrix. The constructors fit a
 * NURBS base curve through the placed border centroids and extend it past the outermost borders.
 * From it they derive lingual and buccal width, deflect and bottom boundary curves, plus two
 * planes set a fixed distance below the lowest border point. Plateau builders sampled along the
 * curve are trimmed to contact regions, where cross-section planes meet the merged active border,
 * and BaseAssembler turns these into the base mesh. Other methods place the base for tracers,
 * register it to tray or pin points, and store curve points in an 80-byte header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Tessellation;
using BrileDor.Geometry.Tracing;
using BrileDor.Geometry.Distance;
using BrileDor.Tools;

namespace BrileDor.Geometry
{
    /// <summary>
    /// Holds the objects on the base in indicesAndThingsOnBase plus several cached results derived
    /// from them: the base curve, the boundary curve array, the merged active border and the
    /// plateau builders. Nulling a cache or reallocating the boundary array marks it stale, and the
    /// corresponding getter (ActiveBorder, GetBoundaryCurve, GetAllPlateauBuilders) rebuilds it on
    /// next use.
    /// </summary>
    public class BaseGenerator
    {
        /// <summary>
        /// Ten degrees expressed in radians, because Criteria.RadianToDegree converts radians to
        /// degrees elsewhere in this class; CustomizeBasePlane refuses any tilt of the base normal
        /// larger than this.
        /// </summary>
        internal static readonly double CustomAngleLimit = 10.0 / Criteria.RadianToDegree;   // custom mounting normal

        /// <summary>
        /// Key is the object index; Item1 holds the border polylines in the object's own
        /// coordinates, Item2 the mesh (an empty mesh when only polylines were supplied), Item3 the
        /// placement matrix. A null matrix marks an extracted object: the indexer then yields no
        /// polylines. Several methods take the key enumeration order as the order along the arch
        /// (First, Last, ElementAt).
        /// </summary>
        private Dictionary<int, Tuple<IList<IPolyline2>, IMesh, XForm>> indicesAndThingsOnBase;

        /// <summary>
        /// Cache behind ActiveBorder; null means it must be rebuilt by SetActiveBorderLine.
        /// </summary>
        private IList<IPolyline2> entityActiveBorder;
        /// <summary>
        /// Mean, over objects with polylines, of half the total border length;
        /// GetEffectiveRegionToFindContact widens its search segment by this amount.
        /// </summary>
        private double lengthAvgDimensionObjOnBase;

        /// <summary>
        /// Fraction of objects at each end of the key range whose borderline normals are averaged
        /// in GetPlaneFittedFromBorderlineNormal; the middle ones are skipped.
        /// </summary>
        private static double RatioObjectsToNeglect = 0.25;
        /// <summary>
        /// Weight given to meshes whose key ends in the digit 1 or 2 when averaging normals in
        /// GetPlaneByWeightedOnIncisors.
        /// </summary>
        private static double WeightOnIncisor = 2.0;

        /// <summary>
        /// Byte length of the header produced by GetHeaderToSaveWithSTL and read by
        /// GetHVectorInfoFromHeader.
        /// </summary>
        public static readonly int HeaderLength = 80;
        private static double RatioDeflectOverWidthBoundary = 0.5;

        /// <summary>
        /// Negative extension ratio: points are placed at 0.9 of the offset from the base curve to
        /// the buccal width curve, so the sample curve lies slightly inside the width boundary.
        /// </summary>
        internal static double RatioExtensionDentalArchSample = -0.1;

        /// <summary>
        /// Points the base curve is fitted through; built once per instance and extended at both
        /// ends by CheckBaseCurveSufficientLength_CombinedActiveCurve.
        /// </summary>
        private List<HVector> ptOnCurve;
        private NurbsCurve crvBase;
        /// <summary>
        /// Indexed [BoundaryType, BoundarySide], so 3 by 2; all entries are filled together by
        /// FormBoundaries.
        /// </summary>
        private NurbsCurve[,] arrCrvBoundary;
        private int numStructureCurve;
        private uint numPointOnCurve;
        private double ratioExtendAtBoundary;     // control deflected width
        /// <summary>
        /// Blend factor between the flat (0) and bulgy (1) reference normals for the construction
        /// plane.
        /// </summary>
        private double coefficientBaseNormal;

        /// <summary>
        /// Step in curve parameter used when walking inward from both ends in
        /// GetStartAndEndPositions; up to 1000 steps per end.
        /// </summary>
        internal static double IntervalOfT2Search = 0.001;
        internal static int DimensionToSmooth = 3;          // make number of dimension span 7*7 bounded by MeshTraveller

        internal static double DefaultThickForArchConstruction = 1.5;   // 1.5

        /// <summary>
        /// Geometric tolerance: approximation tolerance for every fitted curve, threshold for
        /// points on a plane or segment end, and the cutoff in the feasibility and pairing checks.
        /// </summary>
        private static double precisionBase = 0.00001;
        /// <summary>
        /// Times DefaultHeightBaseFromLowest gives 0.3, the length of the extra tail added past
        /// each end of the base curve.
        /// </summary>
        private static double RatioThickTailAtEnd = 0.1;
        /// <summary>
        /// Multiplies the overshoot found at each end of the base curve; an overshoot of 4 adds a
        /// control point 6 units beyond that end.
        /// </summary>
        private static double RatioExtendAtEnd = 1.5;

        /// <summary>
        /// Default RatioBoundaryExtension: deflect and bottom boundaries sit at 1.3 times the
        /// offset between the base curve and the width boundary.
        /// </summary>
        internal static double RatioDefExtendAtBttm = 0.3;
        internal static double RatioActualContact = 0.7;

        /// <summary>
        /// Default count of plateau cross-sections; also the fallback when NumberOfStructureCurves
        /// is set to 1 or less.
        /// </summary>
        internal static int NumberDefaultStructureCurve = 250;
        private static int NumberDefaultPointOnCurve = 100;
        /// <summary>
        /// Minimum number of objects or points accepted by the constructors and of boundary points
        /// needed by FormBoundaries.
        /// </summary>
        private static int MinNumPtForNurbsCurve = 4;

        /// <summary>
        /// Both base planes are placed this far below the lowest border point; BaseHeight values
        /// under 0.3 times this are ignored.
        /// </summary>
        internal static double DefaultHeightBaseFromLowest = 3.0;
        /// <summary>
        /// Point lists longer than this are smoothed by AverageEvery3PtsIfEnoughPts before a curve
        /// is fitted.
        /// </summary>
        internal static int NumPtForBaseCurveWithAvg3Pts = 6;

        private double heightBase;

        /// <summary>
        /// Plane fitted through the object centroids and lowered; the getter BasePlane returns it
        /// after MatrixBasePlaneTransform.
        /// </summary>
        private Plane plnBase;  
        /// <summary>
        /// Blended flat/bulgy plane, lowered the same way; the bottom boundaries and side tests
        /// project onto this plane.
        /// </summary>
        private Plane plnConstruct;

        /// <summary>
        /// Both planes are oriented so their normals agree in sign, so blending them in
        /// AssessBasePlaneUsingReferenceAndCoefficient never cancels out.
        /// </summary>
        private Tuple<Plane, Plane> ReferenceFlatAndBulgyPlanes;   // Item1 for flat, Item2 for bulgy

        private static double RatioHghtBndAtTip = 0.7;
        private static double RatioWdthBndAtTip = 0.5;

        /// <summary>
        /// Trace polylines as given, in object coordinates, one per object in dictionary order.
        /// </summary>
        private List<IPolyline2> polysToTraceBfTransMat;
        /// <summary>
        /// The same polylines after each object's placement matrix; rebuilt by
        /// UpdatePolylinesToTrace whenever matrices or the source list change.
        /// </summary>
        private List<IPolyline2> polysToTraceAftTransMat;
        /// <summary>
        /// Identity until CustomizeBasePlane succeeds; applied to plnBase whenever BasePlane is
        /// read.
        /// </summary>
        private XForm MatrixBasePlaneTransform = new XForm();  

        private static double OffsetDefContact = 0.5;
        /// <summary>
        /// The lingual end of a contact region is pushed back by this fraction of ContactOffset, so
        /// with the default 0.5 the lingual shift is 0.25 against the buccal 0.5.
        /// </summary>
        internal static double OffsetRatioOverBuccal = 0.5;
        internal double ContactOffset { get; set; }

        public bool FlatInEdentulousRegion { get; set; }
        /// <summary>
        /// Order matters: GetFormationPtsForPlateau wraps the base point with each type in turn,
        /// giving Bottom-lingual, Width-lingual, base point, Width-buccal, Bottom-buccal for this
        /// default.
        /// </summary>
        internal BoundaryType[] BoundaryTypesInFormation = new BoundaryType[] { BoundaryType.Width, BoundaryType.Bottom };

        internal static double RatioNumOfPolyPtsDef = 0.8;

        /// <summary>
        /// Default for BaseNormalCoefficient: the construction normal is 0.4 of the flat normal
        /// plus 0.6 of the bulgy normal before normalising.
        /// </summary>
        private static double       CoefficientBaseFlatAndBulgy = 0.6;

        internal const int DefaultSpaceFromContact = 0;
        internal const int DefaultRangeForSlit = 0;

        private static double LengthUnitLego = 3.975;
        /// <summary>
        /// Three tray registration targets at x -11.925, y 19.875; the origin; and x -11.925, y
        /// -19.875. The first has the larger Y, so registration sorts curve points by descending Y.
        /// </summary>
        internal static List<HVector> PtsOnTrayToRegist = new HVector[] { new HVector(-3.0 * LengthUnitLego, 5.0 * LengthUnitLego, 0, 1), new HVector(0, 0, 0, 1), new HVector(-3.0 * LengthUnitLego, -5.0 * LengthUnitLego, 0, 1) }.ToList();
        /// <summary>
        /// Base curve parameters where GetPtsRegistToTray samples registration points.
        /// </summary>
        internal static List<double> PosesRegistToTray = new double[] { 0.3, 0.5, 0.7 }.ToList();
        internal static double ThicknessTray = 3.2;

        /// <summary>
        /// Shifts every pin position 30 units along X.
        /// </summary>
        internal static readonly HVector OriginDisplacement = new HVector(30, 0, 0, 1);
        /// <summary>
        /// After the shift the pins lie at (5, 22.5), (22, 16), (22, -16) and (5, -22.5) in X and
        /// Y.
        /// </summary>
        internal static readonly HVector[] FiveAxisPinPositions = new HVector[] { new HVector(-25, 22.5, 0, 1) + OriginDisplacement, new HVector(-8, 16, 0, 1) + OriginDisplacement, new HVector(-8, -16, 0, 1) + OriginDisplacement, new HVector(-25, -22.5, 0, 1) + OriginDisplacement };
        /// <summary>
        /// Midpoints of the two pin pairs plus the displaced origin: (13.5, 19.25), (30, 0) and
        /// (13.5, -19.25) in X and Y.
        /// </summary>
        internal static readonly HVector[] WorkpieceUnloadPositions = new HVector[] { 0.5 * (FiveAxisPinPositions[0] + FiveAxisPinPositions[1]), OriginDisplacement, 0.5 * (FiveAxisPinPositions[2] + FiveAxisPinPositions[3]) };

        /// <summary>
        /// Slit depth passed to GetBaseForTracing by GetTracers.
        /// </summary>
        internal static double DefaultSlitDepth = 1.5;
        /// <summary>
        /// Six points of three floats at four bytes each fill 72 of the 80 header bytes; the rest
        /// is padding.
        /// </summary>
        internal static int DefaultNumInformationPts = 6;

        /// <summary>
        /// Values index the first dimension of arrCrvBoundary; casting a negative number to this
        /// enum makes GetBoundaryCurve return the base curve instead.
        /// </summary>
        public enum BoundaryType  : int
        {
            Width = 0,
            Deflect = 1,
            Bottom = 2
        }

        /// <summary>
        /// Buccal is the positive side of DetermineSideToBaseCurve and Lingual the negative side;
        /// values index the second dimension of arrCrvBoundary.
        /// </summary>
        public enum BoundarySide  : int
        {
            Lingual = 0,
            Buccal = 1
        }

        /// <summary>
        /// Selects which polylines GetCorrespondingPolylines returns: the merged active border for
        /// synthesis, the transformed trace polylines for tracing.
        /// </summary>
        internal enum PolylinePurpose : int
        {
            GingivaSynthesis,
            Tracing
        }

        /// <summary>
        /// Snapshot of the user-tunable settings, used by the copy constructor to carry them across
        /// a rebuild that InitParamaters otherwise resets to defaults.
        /// </summary>
        private struct BaseGeneratorParameter
        {
            private double base_height;
            private double base_normal_coefficient;
            private double contact_offset;
            private bool flat_in_edentulous_region;
            private int number_of_structure_curves;
            private double ratio_boundary_extension;
            private bool to_scale_polylines;
            private int range_for_slit;
            private int space_from_contact;

            internal BaseGeneratorParameter(BaseGenerator generatorRef)
            {
                base_height = generatorRef.BaseHeight;
                base_normal_coefficient = generatorRef.BaseNormalCoefficient;
                contact_offset = generatorRef.ContactOffset;
                flat_in_edentulous_region = generatorRef.FlatInEdentulousRegion;
                number_of_structure_curves = generatorRef.NumberOfStructureCurves;
                ratio_boundary_extension = generatorRef.RatioBoundaryExtension;
                to_scale_polylines = generatorRef.ToScalePolylines;
                range_for_slit = generatorRef.RangeForSlit;
                space_from_contact = generatorRef.SpaceFromContact;
            }

            /// <summary>
            /// Each assignment goes through the public setter, so the boundary ratio and the normal
            /// coefficient trigger their own cache resets and plane recalculation. The stored
            /// height is never negative because the BaseHeight getter returns an absolute value, so
            /// no direction reversal happens here.
            /// </summary>
            internal void ApplyToBaseGenerator(BaseGenerator generatorToApply)
            {
                generatorToApply.BaseHeight = base_height;
                generatorToApply.BaseNormalCoefficient = base_normal_coefficient;
                generatorToApply.ContactOffset = contact_offset;
                generatorToApply.FlatInEdentulousRegion = flat_in_edentulous_region;
                generatorToApply.NumberOfStructureCurves = number_of_structure_curves;
                generatorToApply.RatioBoundaryExtension = ratio_boundary_extension;
                generatorToApply.ToScalePolylines = to_scale_polylines;
                generatorToApply.RangeForSlit = range_for_slit;
                generatorToApply.SpaceFromContact = space_from_contact;
            }
        }

        /// <summary>
        /// Accepts fewer than four meshes only when at least four base curve points are supplied
        /// instead.
        /// </summary>
        public BaseGenerator(IEnumerable<IMesh> mshOnBaseGiven, IEnumerable<HVector> ptOnCurveGiven = null, IEnumerable<XForm> matTransformation = null, double thckBaseGiven = 0.0)
        {
            if (mshOnBaseGiven.Count() < MinNumPtForNurbsCurve && ptOnCurveGiven == null
                 || ( mshOnBaseGiven.Count() < MinNumPtForNurbsCurve && ptOnCurveGiven.Count() < MinNumPtForNurbsCurve )) throw new ArgumentException("Unable to build BaseGenerator! Bad number of meshes provided");

            // Order is required: defaults and the empty boundary array come first, then the object
            // dictionary, which the curve points, the average size and the planes all read. The
            // base curve must exist before its length check, and the feasibility test needs both
            // the final curve and BasePlane.
            InitParamaters();
            InitPlateauBuildersAndBoundaries();
            InitThingsOnBase(mshOnBaseGiven, null, matTransformation, null);
            SetPointOnBaseCurve(ptOnCurveGiven);
            SetBaseHeight(thckBaseGiven);
            SetBaseCurve();
            CheckBaseCurveSufficientLength_CombinedActiveCurve();
            InitializeBasePlane();
            CheckIfBaseCurveFeasible();
        }

        /// <summary>
        /// Each element is the polyline list of one object; the meshes become empty, so
        /// AssessReferenceFlatAndBulgyPlanes takes the flat plane from borderline normals.
        /// </summary>
        internal BaseGenerator(IEnumerable<IList<IPolyline2>> borderlinesOnBaseGiven, IEnumerable<HVector> ptOnCurveGiven = null, IEnumerable<XForm> matTransformation = null, double thckBaseGiven = 0.0)
        {
            if (borderlinesOnBaseGiven == null || borderlinesOnBaseGiven.Count() < MinNumPtForNurbsCurve) throw new ArgumentException("Unable to build BaseGenerator! Bad number of polylines provided");

            InitParamaters();
            InitPlateauBuildersAndBoundaries();
            InitThingsOnBase(null, null, matTransformation, borderlinesOnBaseGiven);
            SetPointOnBaseCurve(ptOnCurveGiven);
            SetBaseHeight(thckBaseGiven);
            SetBaseCurve();
            CheckBaseCurveSufficientLength_CombinedActiveCurve();
            InitializeBasePlane();
            CheckIfBaseCurveFeasible();
        }

        /// <summary>
        /// Each polyline is wrapped in its own one-element list and the dictionary keys become the
        /// object indices.
        /// </summary>
        internal BaseGenerator(IDictionary<int, IPolyline2> indicesAndBorderlines, IEnumerable<HVector> ptOnCurveGiven = null, IEnumerable<XForm> matTransformation = null, double thckBaseGiven = 0.0)
        {
            if (indicesAndBorderlines == null || indicesAndBorderlines.Count() < MinNumPtForNurbsCurve) throw new ArgumentException("Unable to build BaseGenerator! Bad number of polylines provided");

            InitParamaters();
            InitPlateauBuildersAndBoundaries();
            InitThingsOnBase(null, indicesAndBorderlines.Keys, matTransformation, indicesAndBorderlines.Values.Select(poly => new List<IPolyline2> { poly }).ToList());
            SetPointOnBaseCurve(ptOnCurveGiven);
            SetBaseHeight(thckBaseGiven);
            SetBaseCurve();
            CheckBaseCurveSufficientLength_CombinedActiveCurve();
            InitializeBasePlane();
            CheckIfBaseCurveFeasible();
        }

        /// <summary>
        /// Same checks and steps as the mesh-list constructor, but keys from the dictionary are
        /// used as object indices instead of 0 to n-1.
        /// </summary>
        public BaseGenerator(IDictionary<int, IMesh> indicesAndMeshes, IEnumerable<HVector> ptOnCurveGiven = null, IEnumerable<XForm> matTransformation = null, double thckBaseGiven = 0.0)
        {
            if (indicesAndMeshes.Count() < MinNumPtForNurbsCurve && ptOnCurveGiven == null
                 || ( indicesAndMeshes.Count() < MinNumPtForNurbsCurve && ptOnCurveGiven.Count() < MinNumPtForNurbsCurve )) throw new ArgumentException("Unable to build BaseGenerator! Bad number of meshes provided");

            InitParamaters();
            InitPlateauBuildersAndBoundaries();
            InitThingsOnBase(indicesAndMeshes.Values, indicesAndMeshes.Keys, matTransformation, null);
            SetPointOnBaseCurve(ptOnCurveGiven);
            SetBaseHeight(thckBaseGiven);
            SetBaseCurve();
            CheckBaseCurveSufficientLength_CombinedActiveCurve();
            InitializeBasePlane();
            CheckIfBaseCurveFeasible();
        }

        /// <summary>
        /// Rebuilds from the other generator's meshes, polylines, indices and matrices rather than
        /// copying its cached curves. The base curve is regenerated from polyline centres because
        /// null is passed for the curve points.
        /// </summary>
        public BaseGenerator(BaseGenerator copyRef)
        {
            InitParamaters();
            InitPlateauBuildersAndBoundaries();     // ThingsOnBase after this line

            var indices = copyRef.indicesAndThingsOnBase.Keys;
            InitThingsOnBase(indices.Select(ind => copyRef.indicesAndThingsOnBase[ind].Item2), indices, copyRef.TransformationMatrices, indices.Select(ind => copyRef.indicesAndThingsOnBase[ind].Item1));

            SetPointOnBaseCurve(null);
            SetBaseHeight(copyRef.BaseHeight);
            SetBaseCurve();
            CheckBaseCurveSufficientLength_CombinedActiveCurve();
            InitializeBasePlane();
            CheckIfBaseCurveFeasible();

            // Applied after the rebuild because InitParamaters inside it resets all of these to
            // defaults.
            var paramRef = new BaseGeneratorParameter(copyRef);
            paramRef.ApplyToBaseGenerator(this);

            // The setter accepts the list only when its count equals the number of objects, and
            // then reapplies the current matrices.
            PolylinesToTrace = copyRef.PolylinesToTrace;    // eventually, AfterTransformation
        }

        /// <summary>
        /// Getter returns a new list in dictionary order. The setter rebuilds the dictionary with
        /// the same meshes, polylines and keys but the new matrices, then refreshes the trace
        /// polylines. A list of the wrong length is replaced by identity matrices for every object.
        /// Base curve and planes are not recomputed here.
        /// </summary>
        public IEnumerable<XForm> TransformationMatrices
        {
            get
            {
                return new List<XForm>( indicesAndThingsOnBase.Select( kvp => kvp.Value.Item3 ) );
            }

            set
            {
                InitThingsOnBase(indicesAndThingsOnBase.Select( kvp => kvp.Value.Item2), indicesAndThingsOnBase.Keys, value, indicesAndThingsOnBase.Select(kvp => kvp.Value.Item1));
                UpdatePolylinesToTrace();
            }
        }

        /// <summary>
        /// Only placed objects: keys whose matrix is null (extracted) are left out.
        /// </summary>
        internal Dictionary<int, XForm> Alignment
        {
            get
            {
                Dictionary<int, XForm> indexAndMatrixNonNull = new Dictionary<int, XForm>();

                foreach (var ind in indicesAndThingsOnBase.Keys)
                    if (indicesAndThingsOnBase[ind].Item3 != null) indexAndMatrixNonNull.Add(ind, indicesAndThingsOnBase[ind].Item3);

                return indexAndMatrixNonNull; 
            }
        }

        /// <summary>
        /// Returns null for an unknown index and an empty list for an extracted object. Otherwise
        /// each stored polyline is moved by the placement matrix and rebuilt through
        /// PolylineFactory; only closed loops with more than two points are kept. The result is
        /// recomputed on every call.
        /// </summary>
        internal IList<IPolyline2> this[int indTooth]
        {
            get
            {
                if (!indicesAndThingsOnBase.ContainsKey(indTooth)) return null;

                List<IPolyline2> polyBase = new List<IPolyline2>();
                XForm matCurr = indicesAndThingsOnBase[indTooth].Item3;
                if (matCurr == null) return polyBase;

                foreach (var poly in indicesAndThingsOnBase[indTooth].Item1)
                {
                    BoundingBox box = new BoundingBox(poly);
                    PolylineFactory polyFactory = new PolylineFactory(box, poly.Tolerance);
                    polyFactory.AddStrip(poly.Select(pt => matCurr * pt).ToList());

                    IList<IPolyline2> lstPoly = polyFactory.Close();
                    lstPoly = lstPoly.Where(ln => ln.IsLooped && ln.Count > 2).ToList();

                    polyBase.AddRange(lstPoly);
                }

                return polyBase;
            }
        }

        /// <summary>
        /// Built on first read; setting null from inside the class forces a rebuild.
        /// </summary>
        internal IList<IPolyline2> ActiveBorder
        {
            get
            {
                if (entityActiveBorder == null) SetActiveBorderLine(); 

                return entityActiveBorder;
            }

            private set
            {
                entityActiveBorder = value;
            }
        }

        /// <summary>
        /// Keys whose first polyline list and its first polyline are non-empty, in dictionary
        /// order; unlike GetValidIndices it ignores meshes and matrices.
        /// </summary>
        private IList<int> ValidIndices
        {
            get
            {
                return indicesAndThingsOnBase.Where(kvp => kvp.Value.Item1 != null && kvp.Value.Item1.Count != 0 && kvp.Value.Item1.First().Count != 0).Select(kvp => kvp.Key).ToList();
            }
        }

        /// <summary>
        /// When ToScalePolylines is on, every object except the first and last valid ones has its
        /// loops enlarged by GetAdjustedContour_Scale; loops with two or fewer points are dropped
        /// in that step. All loops are then merged into one outline by BuildCollectivePolylines.
        /// </summary>
        private void SetActiveBorderLine()
        {
            List<IList<IPolyline2>> polylinesAccounted = new List<IList<IPolyline2>>();

            var validIndicesOrg = ValidIndices;

            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                IList<IPolyline2> poly = this[ind];

                if (ToScalePolylines && ind != validIndicesOrg.First() && !(ind == validIndicesOrg.Last()))
                {
                    List<IPolyline2> polyScaled = new List<IPolyline2>();
                    if (poly.Count != 1)
                    {
                        Utility.DebugWriteLine(String.Format("[ SetActiveBorderLine: at {0}, {1} borderline(s) found ]", ind, poly.Count));
                    }

                    foreach (var ln in poly) if (ln.Count > 2) polyScaled.Add( GetAdjustedContour_Scale(ln) );

                    poly = polyScaled;
                }

                polylinesAccounted.Add(poly);
            }

            entityActiveBorder = BuildCollectivePolylines(polylinesAccounted);
        }

        /// <summary>
        /// Merges loops by cancelling shared edges: when a segment q to p arrives and p to q is
        /// already in the set, both are dropped. Two adjacent loops sharing an edge in opposite
        /// directions therefore lose it, and only the outer outline remains for PolylineFactory to
        /// chain.
        /// </summary>
        internal static IList<IPolyline2> BuildCollectivePolylines(IList<IList<IPolyline2>> polylinesAccounted)
        {
            BoundingBox box = new BoundingBox(new HVector(0, 0, 0, 1));
            box.Dimension = new HVector(0.1, 0.1, 0.1, 1);
            PolylineFactory combinePolys = new PolylineFactory(box, 0);

            SortedSet<LineSeg> lnSegs = new SortedSet<LineSeg>();

            for (int indLine = 0; indLine < polylinesAccounted.Count; indLine++)
            {
                IList<IPolyline2> poly = polylinesAccounted[indLine];

                foreach (var ln in poly)
                {
                    for (int i = 0; i < ln.Count - 1; i++)
                    {
                        LineSeg curSeg = new LineSeg(ln[i], ln[i + 1]);
                        // Remove succeeds only for the reversed segment under LineSeg's ordering;
                        // a failed removal means the edge is new and is kept.
                        if (!lnSegs.Remove(new LineSeg(curSeg.Dest, curSeg.Org)))
                            lnSegs.Add(curSeg);
                    }
                }
            }

            foreach (var seg in lnSegs) combinePolys.Add(seg);

            return combinePolys.Close();
        }

        /// <summary>
        /// crvBase is assigned by the constructors and by
        /// CheckBaseCurveSufficientLength_CombinedActiveCurve.
        /// </summary>
        public NurbsCurve BaseCurve
        {
            get
            {
                if (crvBase == null) FormBoundaries();
                return crvBase;
            }
        }

        /// <summary>
        /// Values of 1 or less fall back to 250 because GetAllPlateauBuilders divides by the count
        /// minus one. A changed count is noticed by GetAllPlateauBuilders, which then rebuilds its
        /// builders.
        /// </summary>
        public int NumberOfStructureCurves
        {
            get
            {
                return numStructureCurve;
            }

            set
            {
                if (value <= 1) numStructureCurve = NumberDefaultStructureCurve;
                else if (numStructureCurve != value) numStructureCurve = value;
            }
        }

        /// <summary>
        /// A new value discards the boundary curves and plateau builders so they are rebuilt with
        /// the new extension.
        /// </summary>
        public double RatioBoundaryExtension
        {
            get
            {
                return ratioExtendAtBoundary;
            }

            set
            {
                if (ratioExtendAtBoundary == value) return;
                ratioExtendAtBoundary = value;
                InitPlateauBuildersAndBoundaries();
            }
        }

        /// <summary>
        /// Values outside -2 to 2 are ignored silently. A change recomputes the blended
        /// construction plane, which the setter lowers below the border and which resets the cached
        /// curves.
        /// </summary>
        public double BaseNormalCoefficient
        {
            get
            {
                return coefficientBaseNormal;
            }

            set
            {
                if (coefficientBaseNormal == value || value < -2 || value > 2) return;
                coefficientBaseNormal = value;
                BasePlane_Construction =  AssessBasePlaneUsingReferenceAndCoefficient();     // revised on 08-June-2020 for updated BasePlane
            }
        }

        /// <summary>
        /// Magnitudes below 0.9 (0.3 times 3.0) leave the height unchanged, but a negative value
        /// still reverses direction. For example, -4 stores 4 and reverses, while -0.5 keeps the
        /// old height and reverses.
        /// </summary>
        public double BaseHeight
        {
            get
            {
                return heightBase;
            }

           set
            {
                if ( Math.Abs(value) >= 0.3 * DefaultHeightBaseFromLowest) heightBase = Math.Abs(value);
                if (value < 0) ReverseBaseGenerationDirection();
            }
        }

        /// <summary>
        /// The getter applies MatrixBasePlaneTransform to the stored plane; the setter stores the
        /// plane lowered below the border and clears cached curves.
        /// </summary>
        public Plane BasePlane
        {
            get
            {
                return new Plane(MatrixBasePlaneTransform * plnBase.Normal, MatrixBasePlaneTransform * plnBase.PointOnPlane );
            }

            internal set
            {
                plnBase = AdjustPlaneAccordingToLowestPt(value);
                InitPlateauBuildersAndBoundaries();
            }
        }

        internal Plane BasePlane_Construction
        {
            get
            {
                return plnConstruct;
            }

            set
            {
                plnConstruct = AdjustPlaneAccordingToLowestPt(value);
                InitPlateauBuildersAndBoundaries();
            }
        }

        /// <summary>
        /// The first check uses short-circuit evaluation: triangle counts are read only when no
        /// mesh is null. Any null mesh, or all meshes empty, means borderline normals give the flat
        /// plane; otherwise mesh normals do. The bulgy plane is a best fit through every placed
        /// border point, flipped to agree with the flat normal.
        /// </summary>
        private void AssessReferenceFlatAndBulgyPlanes()
        {
            Plane plnFlat;
            if (indicesAndThingsOnBase.Count(kvp => kvp.Value.Item2 == null) != 0
                || indicesAndThingsOnBase.Count(kvp => kvp.Value.Item2.NumOfTriangles == 0) == indicesAndThingsOnBase.Count)
                plnFlat = GetPlaneFittedFromBorderlineNormal();
            else plnFlat = GetPlaneByWeightedOnIncisors();

            var ptsBorderline = new List<HVector>();
            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                foreach (var ln in this[ind]) ptsBorderline.AddRange(ln);
            }

            Plane plnBulgy = Plane.Approximate(ptsBorderline);
            if (plnBulgy.Normal.Dot(plnFlat.Normal) < 0) plnBulgy = plnBulgy.ReverseDirection();

            ReferenceFlatAndBulgyPlanes = Tuple.Create(plnFlat, plnBulgy);
        }

        /// <summary>
        /// With the default coefficient 0.6 the normal is normalise(0.4 × flat + 0.6 × bulgy); the
        /// point comes from the bulgy plane and is later lowered by the caller.
        /// </summary>
        private Plane AssessBasePlaneUsingReferenceAndCoefficient()
        {
            HVector normalMixed = ((1.0 - BaseNormalCoefficient) * ReferenceFlatAndBulgyPlanes.Item1.Normal + BaseNormalCoefficient * ReferenceFlatAndBulgyPlanes.Item2.Normal).Normal;
            return new Plane(normalMixed, ReferenceFlatAndBulgyPlanes.Item2.PointOnPlane);
        }

        /// <summary>
        /// Fits a plane through one centroid per placed object, skipping extracted or empty ones,
        /// and orients it with the flat reference normal.
        /// </summary>
        internal Plane AssessBasePlane_FittingToPolyCentres()
        {
            var polyCentres = new List<HVector>();

            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                IList<IPolyline2> poly = this[ind];
                if (poly == null || poly.Count == 0) continue;

                var ptsPoly = new List<HVector>();
                foreach (var ln in poly) ptsPoly.AddRange(ln);
                polyCentres.Add(OtherTools.GetAverageHVector(ptsPoly));
            }

            Plane plnFitted = Plane.Approximate(polyCentres);
            if (ReferenceFlatAndBulgyPlanes.Item1.Normal.Dot(plnFitted.Normal) < 0) plnFitted = plnFitted.ReverseDirection();

            return plnFitted;
        }

        /// <summary>
        /// Reference planes must exist first, because the blend reads them and the centroid fit
        /// uses the flat normal for orientation.
        /// </summary>
        private void InitializeBasePlane()
        {
            AssessReferenceFlatAndBulgyPlanes();

            Plane plnTemp = AssessBasePlaneUsingReferenceAndCoefficient();
            plnConstruct = AdjustPlaneAccordingToLowestPt(plnTemp);

            plnTemp = AssessBasePlane_FittingToPolyCentres();
            plnBase = AdjustPlaneAccordingToLowestPt(plnTemp);

            InitPlateauBuildersAndBoundaries();
        }

        /// <summary>
        /// Flipping the reference planes too keeps later BaseNormalCoefficient changes on the
        /// reversed side. Each setter lowers its plane again, now measured along the opposite
        /// normal.
        /// </summary>
        public void ReverseBaseGenerationDirection()
        {
            ReferenceFlatAndBulgyPlanes = Tuple.Create(ReferenceFlatAndBulgyPlanes.Item1.ReverseDirection(), ReferenceFlatAndBulgyPlanes.Item2.ReverseDirection());
            BasePlane = BasePlane.ReverseDirection();
            BasePlane_Construction = BasePlane_Construction.ReverseDirection();
        }

        /// <summary>
        /// XYZ of the argument is the rotation axis and W the angle. The matrix is reset to
        /// identity first so BasePlane reads the uncustomised plane; a tilt over CustomAngleLimit
        /// restores the previous matrix and returns false. Otherwise the new matrix moves the old
        /// plane point to the origin, rotates, then places it 3 units below the lowest border point
        /// along the new normal.
        /// </summary>
        internal bool CustomizeBasePlane(HVector axisAndAngGivenFromDefault)
        {
            XForm matPrevious = MatrixBasePlaneTransform;
            MatrixBasePlaneTransform = new XForm();

            XForm matRotate = XForm.Rotate(axisAndAngGivenFromDefault, axisAndAngGivenFromDefault.W);
            HVector normalCustom = (matRotate * BasePlane.Normal).Normal;

            if (BasePlane.Normal.IncludedAngle(normalCustom) > CustomAngleLimit)
            {
                MatrixBasePlaneTransform = matPrevious;
                return false;
            }

            Plane plnCustom = new Plane(normalCustom, BasePlane.PointOnPlane);
            HVector ptLowest = FindLowestPtInGingivalLine(plnCustom);
            MatrixBasePlaneTransform = XForm.Translate(ptLowest - DefaultHeightBaseFromLowest * plnCustom.Normal) * matRotate * XForm.Translate(-BasePlane.PointOnPlane);

            InitPlateauBuildersAndBoundaries();
            return true;
        }

        #region "Utilities"

        #region "Init"

        /// <summary>
        /// Resets every tunable value to its default; the copy constructor reapplies saved values
        /// afterwards.
        /// </summary>
        private void InitParamaters()
        {
            ContactOffset = OffsetDefContact;

            numStructureCurve = NumberDefaultStructureCurve;
            numPointOnCurve = (uint)NumberDefaultPointOnCurve;
            ratioExtendAtBoundary = RatioDefExtendAtBttm;
            coefficientBaseNormal = CoefficientBaseFlatAndBulgy;

            polysToTraceBfTransMat = new List<IPolyline2>();
            polysToTraceAftTransMat = new List<IPolyline2>();

            RangeForSlit = DefaultRangeForSlit;
            SpaceFromContact = DefaultSpaceFromContact;
        }

        /// <summary>
        /// Clears plateau builders and allocates a fresh 3 by 2 boundary array whose null entries
        /// make GetBoundaryCurve rebuild. The active border is cleared only when scaling is on,
        /// because the scaled contours depend on the BasePlane normal.
        /// </summary>
        private void InitPlateauBuildersAndBoundaries()
        {
            tsAndPlateauBuilders = null;
            arrCrvBoundary = new NurbsCurve[Enum.GetValues(typeof(BoundaryType)).Length, Enum.GetValues(typeof(BoundarySide)).Length];

            if (ToScalePolylines) ActiveBorder = null;
        }    

        /// <summary>
        /// The default is set first, so a given value below the 0.9 threshold (such as the 0.0
        /// default argument) leaves 3.0. Objects without polylines are skipped in the size average;
        /// if no object has any, Enumerable.Average throws.
        /// </summary>
        private void SetBaseHeight(double hghtBaseGiven)
        {
            heightBase = DefaultHeightBaseFromLowest;
            BaseHeight = hghtBaseGiven;

            var lengths = new List<double>();
            foreach (var borderline in indicesAndThingsOnBase.Select(kvp => kvp.Value.Item1))
            {
                if (borderline.Count == 0) continue;

                lengths.Add( borderline.Sum(poly => poly.Length) / 2 );
            }

            lengthAvgDimensionObjOnBase = lengths.Average();
        }

        /// <summary>
        /// Given points are used only when there are more than three. Otherwise one centroid per
        /// object with polylines is taken from its placed border, skipping centroids with W equal
        /// to 0, and more than six centroids are smoothed by AverageEvery3PtsIfEnoughPts.
        /// </summary>
        private void SetPointOnBaseCurve(IEnumerable<HVector> ptOnCurveGiven)
        {
            if (ptOnCurveGiven != null)
                if (ptOnCurveGiven.Count() > 3) { ptOnCurve = ptOnCurveGiven.ToList(); }

            if (ptOnCurve == null)  // generate if undefined
            {
                ptOnCurve = new List<HVector>();

                List<HVector> ptsPairPolyFirstEnd = new List<HVector>();
                foreach (var ind in indicesAndThingsOnBase.Keys)
                {
                    if (indicesAndThingsOnBase[ind].Item1.Count == 0) continue;
                    
                    HVector avgPtCurr = GetPolylineCentre(this[ind]);
                    if (avgPtCurr.W != 0.0) ptsPairPolyFirstEnd.Add(avgPtCurr);
                }

                if (ptsPairPolyFirstEnd.Count > NumPtForBaseCurveWithAvg3Pts)
                {
                    ptOnCurve = AverageEvery3PtsIfEnoughPts(ptsPairPolyFirstEnd); 
                }
                else ptOnCurve = ptsPairPolyFirstEnd;
            }
           
        }
 
        /// <summary>
        /// Keeps both end points and replaces each interior point with the mean of itself and its
        /// two original neighbours, so the count is unchanged. For example, x values 0, 3, 6, 9,
        /// 12, 15, 30 become 0, 3, 6, 9, 12, 19, 30.
        /// </summary>
        private static List<HVector> AverageEvery3PtsIfEnoughPts(IList<HVector> ptsOrg)
        {
            if (ptsOrg.Count <= NumPtForBaseCurveWithAvg3Pts) return ptsOrg.ToList();

            var ptsAveragedEvery3 = new List<HVector>();
            ptsAveragedEvery3.Add(ptsOrg.First());

            for (int i = 1; i < ptsOrg.Count - 1; i++)
            {
                ptsAveragedEvery3.Add((ptsOrg[i - 1] + ptsOrg[i] + ptsOrg[i + 1]) / 3);
            }

            ptsAveragedEvery3.Add(ptsOrg.Last());

            return ptsAveragedEvery3;
        }

        private void SetBaseCurve()
        {
            if (ptOnCurve == null)
            {
                crvBase = null;
            }
            else
                crvBase = GetBaseGeneratorNurbs(ptOnCurve);
        }

        /// <summary>
        /// Samples the signed distance of the base curve to the chord plane at t = 0.002, 0.004 and
        /// so on below 1. It throws when both the smallest and largest distance exceed 0.5 in
        /// magnitude, for example -2 and 3, i.e. a curve swinging well to both sides of its chord.
        /// </summary>
        internal void CheckIfBaseCurveFeasible()
        {
            Plane pln = GetPlaneToExamineBaseCurve();

            double stepT = 0.002;
            double tTravel = stepT;
            int countPositive = 0;
            int countNegative = 0;
            var resultList = new List<double>();
            do
            {
                double valueCurr = pln.DistanceTo( BaseCurve.Position(tTravel) );
                resultList.Add(valueCurr);

                if (Math.Abs(valueCurr) >= precisionBase)
                {
                    if (valueCurr > 0)  countPositive++;
                    else countNegative++;
                }

                tTravel += stepT;
            } while (tTravel < 1.0);

            Utility.DebugWriteLine(String.Format("CheckIfBaseCurveFeasible: min/ max {0:0.000}/ {1:0.000}", resultList.Min(), resultList.Max()));
            if (Math.Abs(resultList.Min()) > 0.5 && Math.Abs(resultList.Max()) > 0.5)
                throw new ArgumentException("Infeasible BaseCurve!");
        }


        /// <summary>
        /// Plane through both curve ends and a point offset along the base normal, so it contains
        /// the chord and the normal direction.
        /// </summary>
        internal Plane GetPlaneToExamineBaseCurve()
        {
            HVector p0 = BaseCurve.Position(0), p1 = BaseCurve.Position(1);

            return new Plane(p0, p1, 0.5 * (p0 + p1) + BasePlane.Normal);
        }

        /// <summary>
        /// Extends the base curve until it reaches past every border point. At each end a plane
        /// faces inward along the tangent; each placed border point goes to its nearer end, and the
        /// most negative distance (at most -4) gives the overshoot. A control point is added 1.5
        /// times that beyond the end, so no overshoot adds 6 units and an overshoot of 5 adds 7.5.
        /// Finally a short tail of 0.3 is added along the tangent at both ends.
        /// </summary>
        private void CheckBaseCurveSufficientLength_CombinedActiveCurve()
        {
            double[] extraLength = new double[] { -4.0, -4.0};

            HVector[] ptsOrg = new HVector[2];
            HVector[] dirPositive = new HVector[2];
            HVector pt, tan;

            crvBase.d1Position(0, out pt, out tan);
            ptsOrg[0] = pt;
            dirPositive[0] = tan / tan.Length;

            crvBase.d1Position(1, out pt, out tan);
            ptsOrg[1] = pt;
            // Negated so both end planes have normals pointing back into the curve, making points
            // beyond either end negative.
            dirPositive[1] = -tan / tan.Length;
            Plane[] pln = new Plane[2] { new Plane(dirPositive[0], ptsOrg[0]), new Plane(dirPositive[1], ptsOrg[1]) };

            int ind;
            double dist;
            foreach (var kvp in indicesAndThingsOnBase)
            {
                var pltUnit = this[kvp.Key];

                foreach (var lns in pltUnit)
                {
                    foreach (var pt0 in lns)
                    {
                        ind = (ptsOrg[0] - pt0).Length < (ptsOrg[1] - pt0).Length ? 0 : 1;
                        dist = pln[ind].DistanceTo(pt0);
                        if (dist < extraLength[ind])
                            extraLength[ind] = dist;
                    }
                }
            }

            for (int i = 0; i < extraLength.Length; i++)
            {
                if (extraLength[i] == 0.0) continue;

                int indexToInsert = 0;
                // The start point goes in front and the end point is appended, keeping ptOnCurve
                // ordered along the curve.
                if (i != 0) indexToInsert = ptOnCurve.Count;

                HVector ptExtra = ptsOrg[i] + RatioExtendAtEnd * extraLength[i] * dirPositive[i];

                ptOnCurve.Insert(indexToInsert, ptExtra);
            }

            if (extraLength[0] != 0 || extraLength[1] != 0) SetBaseCurve();

            #region "Add end part at both ends of BaseCurve for visual effect"

            HVector posAtStart, dirAtStart, posAtEnd, dirAtEnd;
            BaseCurve.d1Position(0.0, out posAtStart, out dirAtStart);
            BaseCurve.d1Position(1.0, out posAtEnd, out dirAtEnd);
            dirAtStart /= dirAtStart.Length;
            dirAtEnd /= dirAtEnd.Length;

            // The tails are fitted into crvBase only; ptOnCurve keeps the points without them.
            var ptOnAugmented = new List<HVector>();
            ptOnAugmented.AddRange(ptOnCurve);

            var ptAtStart = posAtStart - RatioThickTailAtEnd * DefaultHeightBaseFromLowest * dirAtStart;
            var ptAtEnd = posAtEnd + RatioThickTailAtEnd * DefaultHeightBaseFromLowest * dirAtEnd;
            
            ptOnAugmented.Insert(0, ptAtStart);
            ptOnAugmented.Add(ptAtEnd);

            crvBase = GetBaseGeneratorNurbs(ptOnAugmented);
            #endregion
            Utility.DebugWriteLine(string.Format("[ CheckBaseCurveSufficientLength_CombinedActiveCurve: {0:0.00000} {1:0.00000} ]", extraLength.First(), extraLength.Last()));

        }

        /// <summary>
        /// The centroid averages every object. The normal sums only loops whose key lies within
        /// 0.25 of the object count from either end: with 16 objects keys up to 4 and from 12
        /// count. When fewer than four would remain (under 8 objects) the threshold becomes the
        /// full count, so every object counts. The test compares key values with counts, not
        /// positions.
        /// </summary>
        private Plane GetPlaneFittedFromBorderlineNormal()
        {
            var numPoly = indicesAndThingsOnBase.Count;

            HVector ptAvgPoly = new HVector();
            HVector normalAvg = new HVector();

            double numToNeglect = RatioObjectsToNeglect * numPoly;
            if ((1.0 * numPoly - 2 * numToNeglect) < MinNumPtForNurbsCurve) numToNeglect = numPoly;

            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                IList<IPolyline2> poly = this[ind];
                ptAvgPoly += GetPolylineCentre(poly);

                if (ind > numToNeglect && ind < (indicesAndThingsOnBase.Count - numToNeglect) ) continue;

                    foreach (var ln in poly) normalAvg += ln.Normal;
 
            }

            ptAvgPoly /= numPoly;
            normalAvg = normalAvg.Normal;

            return new Plane(normalAvg, ptAvgPoly);
        }

        /// <summary>
        /// Keys with a non-empty mesh and a placement matrix, i.e. placed objects that have real
        /// geometry.
        /// </summary>
        private IList<int> GetValidIndices()
        {
            List<int> indToUse = new List<int>();

            foreach( var ind in indicesAndThingsOnBase.Keys)
            {
                var tuple = indicesAndThingsOnBase[ind];

                if (tuple.Item2 == null || tuple.Item2.NumOfTriangles == 0 || tuple.Item3 == null) continue;

                indToUse.Add(ind);
            }

            return indToUse;
        }

        /// <summary>
        /// Each placed mesh contributes its placed weighted-average normal, doubled for keys ending
        /// in 1 or 2. The plane point is the mean of the placed mesh box centres over all valid
        /// keys.
        /// </summary>
        private Plane GetPlaneByWeightedOnIncisors()
        {
            HVector normalAvg = new HVector();
            HVector ptAvgPoly = new HVector();

            IList<int> indToUse = GetValidIndices();

            foreach (var ind in indToUse)
            {
                if (indicesAndThingsOnBase[ind].Item2.NumOfTriangles == 0) continue;

                XForm matPos = indicesAndThingsOnBase[ind].Item3;
                var weight = ((ind % 10 == 1) || (ind % 10) == 2 ? WeightOnIncisor : 1.0);

                IMesh msh = indicesAndThingsOnBase[ind].Item2;

                normalAvg += weight * (matPos * MeshAndPolylineTool.GetWeightedAvgNormal(msh)).Normal;
                ptAvgPoly += matPos * msh.ExtendBox.Center;
             }

            return new Plane(normalAvg.Normal, ptAvgPoly / indToUse.Count);
        }


        /// <summary>
        /// The base plane already sits 3 below the lowest point; this moves it by BaseHeight minus
        /// 3 more. With BaseHeight 5 the plane ends 5 below the lowest border point.
        /// </summary>
        internal Plane GetBasePlaneAtAssignedHeight()
        {
            return new Plane(BasePlane.Normal, BasePlane.PointOnPlane - (BaseHeight- DefaultHeightBaseFromLowest) * BasePlane.Normal);
        }
 
        #region "BaseCurve and boundaries"

        /// <summary>
        /// Returns the placed border point with the smallest signed distance, i.e. farthest against
        /// the plane normal; with no points it returns a default vector.
        /// </summary>
        internal HVector FindLowestPtInGingivalLine(Plane plnTarget)
        {
            double distNegMin = double.MaxValue;

            HVector ptLowest = new HVector();

            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                var polyCurr = this[ind];
                foreach (var poly in polyCurr)
                {
                    foreach (var pt in poly)
                    {
                        double distTemp = plnTarget.DistanceTo(pt);
                        if (distTemp < distNegMin)
                        {
                            distNegMin = distTemp;
                            ptLowest = pt;
                        }
                    }
                }
            }

            return ptLowest;
        }

        /// <summary>
        /// Keeps the normal and puts the plane 3 units against the normal from that point, so the
        /// lowest border point ends at signed distance +3.
        /// </summary>
        internal Plane AdjustPlaneAccordingToLowestPt(Plane plnToAdj)
        {
            var ptLowest = FindLowestPtInGingivalLine(plnToAdj);
            return new Plane(plnToAdj.Normal, ptLowest - DefaultHeightBaseFromLowest * plnToAdj.Normal);
        }

        /// <summary>
        /// For each object keeps its single farthest buccal point and farthest lingual point
        /// relative to the base curve; an object with no point on one side adds nothing to that
        /// list. Only the lingual list is then passed through AverageEvery3PtsIfEnoughPts.
        /// </summary>
        private void FindBoundaryFormationPts(out List<HVector> listPtsBndPos, out List<HVector> listPtsBndNeg)
        {
            #region "determine which  points are used to form boundary"

            listPtsBndNeg = new List<HVector>();
            listPtsBndPos = new List<HVector>();
            HVector ptCurr;
            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                double distPosMax = 0.0;
                double distNegMax = 0.0;
                HVector ptDistPosMax = new HVector();
                HVector ptDistNegMax = new HVector();

                var polyCurr = this[ind];
                for (int indPoly = 0; indPoly < polyCurr.Count; indPoly++)
                {
                    for (int indPolyPt = 0; indPolyPt < polyCurr[indPoly].Count; indPolyPt++)
                    {
                        ptCurr = polyCurr[indPoly][indPolyPt];
                        double distPtToCrv = DetermineSideToBaseCurve(ptCurr);

                        if (distPtToCrv > distPosMax)
                        {
                            ptDistPosMax = ptCurr;
                            distPosMax = distPtToCrv;
                        }
                        else if (distPtToCrv < distNegMax)
                        {
                            ptDistNegMax = ptCurr;
                            distNegMax = distPtToCrv;
                        }
                    }
                }

                if (distPosMax != 0) listPtsBndPos.Add(ptDistPosMax);
                if (distNegMax != 0) listPtsBndNeg.Add(ptDistNegMax);
            }

            listPtsBndNeg = AverageEvery3PtsIfEnoughPts(listPtsBndNeg);
            #endregion

        }

        /// <summary>
        /// Needs at least four points on each side, otherwise throws. Tip points are added to both
        /// lists first so the two width curves close in on the base curve at its ends, then the
        /// deflect and bottom curves are derived from the width curves.
        /// </summary>
        private void FormBoundaries()
        {
            #region "determine which  points are used to form boundary"

            List<HVector> listPtsBndPos, listPtsBndNeg;
            FindBoundaryFormationPts(out listPtsBndPos, out listPtsBndNeg);
            #endregion

            if (listPtsBndPos.Count >= MinNumPtForNurbsCurve && listPtsBndNeg.Count >= MinNumPtForNurbsCurve)
            {
                CoincideBoundaryEnds(listPtsBndPos, listPtsBndNeg);   // Modify for width boundary

                arrCrvBoundary[(int)BoundaryType.Width, (int)BoundarySide.Buccal] = GetBaseGeneratorNurbs(listPtsBndPos);

                arrCrvBoundary[(int)BoundaryType.Width, (int)BoundarySide.Lingual] = GetBaseGeneratorNurbs(listPtsBndNeg);
                GetDeflectAndBottomBoundaries();
            }
            else
                throw new Exception("[ FormBoundaries: Unable to get outer boundaries! Bad BaseCurve defined. ]");
        }

        /// <summary>
        /// Samples the width curve at t = 0, 0.1 and so on; adding 0.1 ten times gives just under
        /// 1.0, so 11 samples are taken. Each pairs the closest base curve point with the offset
        /// from it to the width curve.
        /// </summary>
        private IList<Tuple<HVector, HVector>> GetBoundaryReferenceAndPlay(BoundarySide nSide)
        {
            var tplGbRefPlay = new List<Tuple<HVector, HVector>>();
            double pace = 0.1;
            double tTravel = 0.0;

            do
            {
                var ptCurr = GetBoundaryCurve(BoundaryType.Width, nSide).Position(tTravel);
        
                double tClosest;
                BaseCurve.DistanceTo(ptCurr, out tClosest);
                var ptRef = BaseCurve.Position(tClosest);

                var vecPlay = ptCurr - ptRef;

                tplGbRefPlay.Add(Tuple.Create( ptRef, vecPlay));

                tTravel += pace;
        
            } while (tTravel <= 1.0);

            return tplGbRefPlay;
        }

        /// <summary>
        /// Pushes each width sample out by 1 plus RatioBoundaryExtension times its offset; with 0.3
        /// it lands at 1.3 times the width distance. The deflect curve goes through these points
        /// and the bottom curve through their projections on the construction plane.
        /// </summary>
        private void GetDeflectAndBottomBoundaries()
        {
            if (GetBoundaryCurve(BoundaryType.Width, BoundarySide.Lingual) == null) return;

            foreach (BoundarySide nSide in Enum.GetValues(typeof(BoundarySide)))
            {
                var list_tplGbRefPlay = GetBoundaryReferenceAndPlay(nSide);

                var listPtRefExtended = list_tplGbRefPlay.Select(tpl => tpl.Item1 + (1 + RatioBoundaryExtension) * tpl.Item2);

                HVector[] ptsBottom = listPtRefExtended.Select(pt => BasePlane_Construction.Project(pt)).ToArray();
                this.SetBoundaryCurve(GetBaseGeneratorNurbs(ptsBottom), BoundaryType.Bottom, nSide);

                HVector[] ptsDeflect = listPtRefExtended.ToArray();
                this.SetBoundaryCurve(GetBaseGeneratorNurbs(ptsDeflect), BoundaryType.Deflect, nSide);
            }
        }   

        /// <summary>
        /// Same as GetDeflectAndBottomBoundaries except that the bottom points use 1.05 times the
        /// ratio, 1.315 for the default 0.3, so they lie slightly beyond the deflect points.
        /// </summary>
        private void GetDeflectAndBottomBoundaries_v1()
        {
            if (GetBoundaryCurve(BoundaryType.Width, BoundarySide.Lingual) == null) return;

            Utility.DebugWriteLine("[ GetDeflectAndBottomBoundaries_v1 ]");
            foreach (BoundarySide nSide in Enum.GetValues(typeof(BoundarySide)))
            {
                var list_tplGbRefPlay = GetBoundaryReferenceAndPlay(nSide);

                var listPtRefExtended = list_tplGbRefPlay.Select(tpl => tpl.Item1 + (1 + RatioBoundaryExtension) * tpl.Item2);

                HVector[] ptsBottom = list_tplGbRefPlay.Select(tpl => BasePlane_Construction.Project( tpl.Item1 + (1 + 1.05 * RatioBoundaryExtension) * tpl.Item2)).ToArray();
                this.SetBoundaryCurve(GetBaseGeneratorNurbs(ptsBottom), BoundaryType.Bottom, nSide);

                HVector[] ptsDeflect = listPtRefExtended.ToArray();
                this.SetBoundaryCurve(GetBaseGeneratorNurbs(ptsDeflect), BoundaryType.Deflect, nSide);
            }
        }

        /// <summary>
        /// Ratio 0 refits the width curves through their 11 sampled positions; negative ratios pull
        /// the curves toward the base curve.
        /// </summary>
        internal Dictionary<BoundarySide, NurbsCurve> GetCurvesWithCustomizedExtensionRatio(double ratioGiven)
        {
            var curvesGenerated = new Dictionary<BoundarySide, NurbsCurve>();

            foreach (BoundarySide nSide in Enum.GetValues(typeof(BoundarySide)))
            {
                var list_tplGbRefPlay = GetBoundaryReferenceAndPlay(nSide);

                var ptsWidth = list_tplGbRefPlay.Select(tpl => tpl.Item1 + (1 + ratioGiven) * tpl.Item2).ToArray();
  
                curvesGenerated.Add(nSide, GetBaseGeneratorNurbs( ptsWidth));
            }

            return curvesGenerated;
        }

        /// <summary>
        /// Takes the buccal curve at 0.9 of the width offset. When elongating, samples it every
        /// 0.04 in t and adds one point at each end, a tenth of its length further along the end
        /// tangent.
        /// </summary>
        public NurbsCurve GetDentalArchSample(bool toElongate = true)
        {
            NurbsCurve crvSample = GetCurvesWithCustomizedExtensionRatio(RatioExtensionDentalArchSample)[BoundarySide.Buccal];

            if (!toElongate) return crvSample;

            var pts = new List<HVector>();

            for (double t1 = 0.0; t1 <= 1.0; t1 += 0.04) pts.Add(crvSample.Position(t1));

            double lengthExtension = 0.1 * crvSample.GetLength(0, 1);

            Point3D pt;
            HVector tan0;
            crvSample.Getd1Point(0.0, out pt, out tan0);
            pts.Insert(0, (HVector)pt - lengthExtension * tan0.Normal);

            crvSample.Getd1Point(1.0, out pt, out tan0);
            pts.Add((HVector)pt + lengthExtension * tan0.Normal);

            return GetBaseGeneratorNurbs(pts);
        }

        /// <summary>
        /// Adds one tip point to each boundary list at both ends. The base curve point 0.1 in t
        /// before the first buccal point (clamped to 0) is moved 70% of the way to its projection
        /// on the construction plane. The buccal tip lies half the buccal distance along the
        /// positive direction, the lingual tip half its own distance the other way. A first buccal
        /// point 8 from the curve gives a tip 4 out; the end is handled symmetrically.
        /// </summary>
        private void CoincideBoundaryEnds(List<HVector> listPtsBndPos, List<HVector> listPtsBndNeg)
        {
            double pace = 0.1;

            double t0;
            HVector baseOrg;

            double dist = BaseCurve.DistanceTo(listPtsBndPos[0], out t0);

            double t = t0 - pace;
            if (t < 0) t = 0;
            var vec = GetPositiveDirFromBaseCurveAt(t, out baseOrg);
            var ptRefAtCrv = baseOrg + RatioHghtBndAtTip * (BasePlane_Construction.Project(baseOrg) - baseOrg);

            listPtsBndPos.Insert(0, ptRefAtCrv + RatioWdthBndAtTip * dist * vec);

            dist = BaseCurve.DistanceTo(listPtsBndNeg[0], out t0);
            listPtsBndNeg.Insert(0, ptRefAtCrv - RatioWdthBndAtTip * dist * vec);

            var distLast = BaseCurve.DistanceTo(listPtsBndPos.Last(), out t0);

            t = t0 + pace;
            if (t > 1) t = 1;
            vec = GetPositiveDirFromBaseCurveAt(t, out baseOrg);
            ptRefAtCrv = baseOrg + RatioHghtBndAtTip * (BasePlane_Construction.Project(baseOrg) - baseOrg);

            listPtsBndPos.Add(ptRefAtCrv + RatioWdthBndAtTip * distLast * vec);

            distLast = BaseCurve.DistanceTo(listPtsBndNeg.Last(), out t0);
            listPtsBndNeg.Add(ptRefAtCrv - RatioWdthBndAtTip * distLast * vec);
        }
        #endregion
        #region "Details"

        /// <summary>
        /// Cross-section plane at t (clamped to 0 to 1): through the curve point, containing the
        /// base normal and the buccal direction, so it crosses the arch.
        /// </summary>
        internal Plane GetStructurePlane(double t)
        {
            if (BaseCurve == null) return null;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;

            HVector ptAtPos;
            HVector dirPositive = GetPositiveDirFromBaseCurveAt(t, out ptAtPos);

            return new Plane(ptAtPos, ptAtPos + BasePlane.Normal, ptAtPos + dirPositive);
        }

        /// <summary>
        /// Base normal crossed with the curve tangent, scaled to unit length: it points to the
        /// buccal side. Out-of-range t returns zero vectors for both results.
        /// </summary>
        private HVector GetPositiveDirFromBaseCurveAt(double t, out HVector ptAtCurrentT)
        {
            ptAtCurrentT = new HVector();

            if (t < 0 || t > 1 || this.BaseCurve == null) return new HVector();

            BaseCurve.d1Position(t, out ptAtCurrentT, out HVector dir);

            HVector normalPlnTarget = BasePlane.Normal;

            HVector dirPositive = normalPlnTarget.Cross(dir);
            dirPositive /= dirPositive.Length;

            return dirPositive;
        }

        /// <summary>
        /// Searches near t for the boundary parameter where the curve meets the cross-section
        /// plane, so points from different boundaries at the same t share one cross-section.
        /// </summary>
        internal HVector GetPointOnBoundaryCurve(double t, BoundaryType nType, BoundarySide nSide)
        {
            NurbsCurve boundaryCurve = GetBoundaryCurve(nType, nSide);
            var adjST = NurbsCurveTool.GetClosestPtToPlaneAroundT(t, boundaryCurve, GetStructurePlane(t));    // use StructurePlane

            return boundaryCurve.Position(adjST);   
        }

        /// <summary>
        /// Segment from the lingual to the buccal bottom boundary in the cross-section at t,
        /// extended at each end by half the average object size along its direction; contacts
        /// outside it are ignored.
        /// </summary>
        private LineSeg GetEffectiveRegionToFindContact(double t)
        { 
            HVector ptRef4DirOrg = GetPointOnBoundaryCurve(t, BoundaryType.Bottom, BoundarySide.Lingual);
            HVector ptRef4DirDest = GetPointOnBoundaryCurve(t, BoundaryType.Bottom, BoundarySide.Buccal);

            double lengthToExtend = lengthAvgDimensionObjOnBase;
            LineSeg dirReferenced = new LineSeg(ptRef4DirOrg, ptRef4DirDest);
            return new LineSeg(dirReferenced.Org - 0.5 * lengthToExtend * dirReferenced.Direction, dirReferenced.Dest + 0.5 * lengthToExtend * dirReferenced.Direction);
        }


        /// <summary>
        /// Negative types return the base curve. All boundaries are formed together whenever entry
        /// [Width, Lingual] is empty.
        /// </summary>
        public NurbsCurve GetBoundaryCurve(BoundaryType nType, BoundarySide nSide = BoundarySide.Lingual)
        {
            if (nType < 0) return BaseCurve;

            if (arrCrvBoundary[0, 0] == null) FormBoundaries();
            return arrCrvBoundary[(int)nType, (int)nSide];
        }

        private void SetBoundaryCurve(NurbsCurve crvGiven, BoundaryType nType, BoundarySide nSide = BoundarySide.Lingual)
        {
            arrCrvBoundary[(int)nType, (int)nSide] = crvGiven;
        }

        /// <summary>
        /// Walks inward from t = 0 and from t = 1 in steps of 0.001 until the cross-section yields
        /// at least two contact points. If none is found, start stops at 1 and end at 0.
        /// </summary>
        internal double[] GetStartAndEndPositions(PolylinePurpose tagPurpose = PolylinePurpose.GingivaSynthesis)
        {
            double[] tStartAndEnd = new double[] { 0.0, 1.0 };

            double tStart = tStartAndEnd[0];
            while (GetContactPoints(tStart, tagPurpose).Count() < 2 && tStart < 1.0)
            {
                tStart += IntervalOfT2Search;
                if (tStart > 1.0)
                {
                    tStart = 1.0;
                    break;
                }
            }

            tStartAndEnd[0] = tStart;

            double tEnd = tStartAndEnd[1];
            while (GetContactPoints(tEnd, tagPurpose).Count() < 2 && tEnd > 0)
            {
                tEnd -= IntervalOfT2Search;
                if (tEnd < 0)
                {
                    tEnd = 0.0;
                    break;
                }
            }

            tStartAndEnd[1] = tEnd;

            return tStartAndEnd;
        }

        /// <summary>
        /// Signed distance from the base curve, positive on the buccal side. Both points are
        /// projected onto the construction plane, so height differences do not change the sign.
        /// </summary>
        internal double DetermineSideToBaseCurve(HVector pt)
        {
            BaseCurve.DistanceTo(pt, out double t);
            HVector posOnCurve;
            var dirPositive = GetPositiveDirFromBaseCurveAt(t, out posOnCurve);

            var vecPointToBaseCurve = BasePlane_Construction.Project(pt)
                                        - BasePlane_Construction.Project(posOnCurve);

            return vecPointToBaseCurve.Dot(dirPositive);
        }

        /// <summary>
        /// Intersects each segment of the selected polylines with the cross-section plane at t. A
        /// hit counts if it lies on the segment or within precision of an end, and inside the
        /// search segment. The set drops duplicates and the result is ordered lingual to buccal.
        /// </summary>
        internal IEnumerable<HVector> GetContactPoints(double t, PolylinePurpose tagPurpose = PolylinePurpose.GingivaSynthesis)
        {
            LineSeg tueRangeOfT = GetEffectiveRegionToFindContact(t);
            Plane pln = GetStructurePlane(t);     

            var ptsContact = new SortedSet<HVector>();
 
            var corrsPoly = GetCorrespondingPolylines(tagPurpose);

            foreach (var poly in corrsPoly)
            {
                for (int i = 0; i < poly.Count - 1; i++)
                {
                    LineSeg localline = new LineSeg(poly[i], poly[i + 1]);
                    Line localLine = localline.UnderlyingLine;
                    HVector ptIntesect = pln.Intersect(localLine);
                    if ( (localline.IsBetween(ptIntesect) || (localline.Org - ptIntesect).Length < precisionBase || (localline.Dest - ptIntesect).Length < precisionBase) && tueRangeOfT.IsBetween(ptIntesect))
                        ptsContact.Add(ptIntesect);
                }
            }

            return ptsContact.OrderBy(pt => DetermineSideToBaseCurve(pt));

        }

        /// <summary>
        /// From the most lingual to the most buccal contact; with fewer than two contacts it
        /// returns a zero-length segment at the origin, which callers test by Length.
        /// </summary>
        internal LineSeg GetContactRegion(double t, PolylinePurpose tagPurpose = PolylinePurpose.GingivaSynthesis)
        {
            var verts = GetContactPoints(t, tagPurpose);
            var region = new LineSeg(new HVector(), new HVector());

            if (verts.Count() > 1) region = new LineSeg(verts.ElementAt(0), verts.Last());
            return region;
        }

        /// <summary>
        /// Smooths a grid of rows (U) and columns (V), assuming every row is as long as the first.
        /// The first and last column of each row are kept. Each other point becomes the mean of a
        /// (2d+1) by (2d+1) window, 49 cells for d = 3. A cell outside the grid adds the centre
        /// point itself, so the divisor stays fixed.
        /// </summary>
        internal static List<List<HVector>> SmoothByAverageCurveWise(IList<List<HVector>> ptsOriginal, int dimSmooth = -1)
        {
            List < List< HVector >> ptsSmoothed = new List<List<HVector>>();

            if (ptsOriginal.Count() == 0) return ptsSmoothed;

            if (dimSmooth < 0) dimSmooth = DimensionToSmooth;
            int countU = ptsOriginal.Count(), countV = ptsOriginal[0].Count();

            int index2U, index2V;
            for (int indU = 0; indU < countU; indU++)
            {
                List<HVector> poly = new List<HVector>();

                for (int indV = 0; indV < countV; indV++)
                {
                    if (indV == 0 || indV == countV - 1)
                    {
                        poly.Add(ptsOriginal[indU][indV]);
                        continue;
                    }

                    HVector avgPt = new HVector(0, 0, 0, 1);

                    for (int j = -dimSmooth; j <= dimSmooth; j++)
                    {
                        for (int k = -dimSmooth; k <= dimSmooth; k++)
                        {
                            index2U = indU + j;
                            index2V = indV + k;

                            // Each product is zero or negative exactly when the index lies from 0
                            // to count minus 1.
                            if (index2U * (index2U - countU + 1) <= 0 && index2V * (index2V - countV + 1) <= 0)
                                avgPt += ptsOriginal[index2U][index2V];
                            else // we need point there before averaging //
                                avgPt += ptsOriginal[indU][indV];
                        }
                    }

                    avgPt /= Math.Pow(dimSmooth * 2 + 1, 2);
                    poly.Add(avgPt);
                }

                ptsSmoothed.Add(poly);
            }

            return ptsSmoothed;
        }

        /// <summary>
        /// Plain mean of every point across all given polylines; no length weighting.
        /// </summary>
        internal static HVector GetPolylineCentre(IList<IPolyline2> poly)
        {
            List<HVector> ptsPoly = new List<HVector>();

            foreach (var ln in poly) ptsPoly.AddRange(ln);

            return OtherTools.GetAverageHVector(ptsPoly);
        }

        /// <summary>
        /// Makes two generators face each other. Each gets a centroid of its curve's start, middle
        /// and end points; a generator whose base normal points away from the midpoint of the two
        /// centroids is reversed. Coinciding centroids leave the direction undefined, so it returns
        /// false and changes nothing.
        /// </summary>
        public static bool PairGenerationDirection(BaseGenerator base0, BaseGenerator base1)
        {
            HVector ptGrp0 = (base0.BaseCurve.Position(0) + base0.BaseCurve.Position(1) + base0.BaseCurve.Position(0.5)) / 3;
            HVector ptGrp1 = (base1.BaseCurve.Position(0) + base1.BaseCurve.Position(1) + base1.BaseCurve.Position(0.5)) / 3;

            HVector ptRef = (ptGrp0 + ptGrp1) / 2;

            if ((ptRef - ptGrp0).Length < precisionBase || (ptRef - ptGrp1).Length < precisionBase) return false;

            if (base0.BasePlane.Normal.Dot(ptRef - ptGrp0) < 0) base0.ReverseBaseGenerationDirection();

            if (base1.BasePlane.Normal.Dot(ptRef - ptGrp1) < 0) base1.ReverseBaseGenerationDirection();

            return true;
        }

        #endregion
        #endregion

        public static double PrecisionBase
        {
            get
            {
                return precisionBase;
            }

        }

        /// <summary>
        /// Fits with as many control points as input points, cast to ushort, within precisionBase.
        /// </summary>
        private static NurbsCurve GetBaseGeneratorNurbs(IList<HVector> pts)
        {
            return NurbsCurve.ApproximateCurve((ushort)pts.Count, pts, precisionBase);
        }

        /// <summary>
        /// Keyed by curve parameter; null means GetAllPlateauBuilders must rebuild the set.
        /// </summary>
        internal Dictionary<double, PlateauBuilder> tsAndPlateauBuilders { get; private set; }

        /// <summary>
        /// Signed distance of every contact point to the mesh surface. distMSE is the variance of
        /// the absolute distances about their mean: distances 1 and -3 give absolutes 1 and 3, mean
        /// 2, and ((1-2)² + (3-2)²) / 2 = 1. An empty set makes Average throw.
        /// </summary>
        internal static Dictionary<HVector, double> MarginalAdaptationToGingivaContactPts(SortedSet<HVector> listContactPts, IMesh modTarget, out double distMSE)
        {
            var distCalculator = new Mesh2PointDistance(modTarget);
            var ptsAndDistances = new Dictionary<HVector, double>();

            foreach (var pt in listContactPts) ptsAndDistances.Add(pt, distCalculator.GetDistanceToSurface(pt, null));

            IEnumerable<double> distances = ptsAndDistances.Values;
            double distAvg = distances.Select(d => Math.Abs(d)).Average();
            distMSE = distances.Select(d => Math.Pow(Math.Abs(d) - distAvg, 2)).Sum() / distances.Count();

            return ptsAndDistances;
        }

        internal double GetTOnBaseCurve(HVector pt)
        {
            BaseCurve.DistanceTo(pt, out double t);
            return t;
        }

        /// <summary>
        /// Smallest and largest base curve parameter reached by the points under matOrg and, if
        /// different, under matDest. With no points the initial MaxValue and MinValue are returned.
        /// </summary>
        internal double[] GetRangeOfTsUnderInfluence(IList<IPolyline2> plyln, XForm matOrg = null, XForm matDest = null)
        {
            double[] tRange = new double[] { double.MaxValue, double.MinValue };

            if (matOrg == null) matOrg = new XForm();
            if (matDest == null) matDest = matOrg;

            foreach (var ln in plyln)
            {
                foreach (var pt in ln)
                {
                    double tCurr = GetTOnBaseCurve(matOrg * pt);
                    if (tCurr < tRange[0]) tRange[0] = tCurr;
                    if (tCurr > tRange[1]) tRange[1] = tCurr;

                    if (!matDest.Equals(matOrg))
                    {
                        tCurr = GetTOnBaseCurve(matDest * pt);
                        if (tCurr < tRange[0]) tRange[0] = tCurr;
                        if (tCurr > tRange[1]) tRange[1] = tCurr;
                    }
                }
            }

            return tRange;
        }

        /// <summary>
        /// Keeps the stored geometry and changes only the placement matrix.
        /// </summary>
        [Obsolete("Use ReplaceOrDisplace(int, XForm, object) instead.")]
        public void DisplaceObjectOnBase(int indObj, XForm matNewPos)
        {
            if (!indicesAndThingsOnBase.ContainsKey(indObj)) return;

            ReplaceOrDisplace(indObj, matNewPos, null);
        }

        /// <summary>
        /// Type checks are exact, so only a TriSet or a List&lt;IPolyline2&gt; is accepted. A mesh
        /// gets its contours from MeshDiagnosis, while a polyline list gets an empty mesh. With
        /// null the stored geometry stays and only the matrix changes. Only the active border is
        /// rebuilt; the base curve, planes and trace polylines stay as they were.
        /// </summary>
        public bool ReplaceOrDisplace(int indTooth, XForm matDest, object eitherMeshOrPolyList = null)
        {
            if (!indicesAndThingsOnBase.ContainsKey(indTooth) || matDest == null) return false;

            Tuple<IList<IPolyline2>, IMesh, XForm> thingsNew = null;

            if (eitherMeshOrPolyList != null)
            {
                if (eitherMeshOrPolyList.GetType() == typeof(TriSet))
                {
                    IMesh msh = eitherMeshOrPolyList as IMesh;
                    thingsNew = Tuple.Create<IList<IPolyline2>, IMesh, XForm>(new MeshDiagnosis(msh).GetBadContour(), msh, matDest);
                }
                else if (eitherMeshOrPolyList.GetType() == typeof(List<IPolyline2>))
                {
                    IList<IPolyline2> polys = eitherMeshOrPolyList as IList<IPolyline2>;
                    thingsNew = Tuple.Create<IList<IPolyline2>, IMesh, XForm>(polys, MeshAndPolylineTool.CreateEmptyMesh(), matDest);
                }
                else return false;
            }
            else thingsNew = Tuple.Create(indicesAndThingsOnBase[indTooth].Item1, indicesAndThingsOnBase[indTooth].Item2, matDest);

            indicesAndThingsOnBase[indTooth] = thingsNew;
            SetActiveBorderLine();

            return true;
        }

        /// <summary>
        /// The object keeps its key and position but gets a null matrix, so the indexer returns
        /// nothing for it and Alignment omits it.
        /// </summary>
        public bool Extract(int indTooth)
        {
            if (!indicesAndThingsOnBase.ContainsKey(indTooth)) return false;

            indicesAndThingsOnBase[indTooth] = Tuple.Create<IList<IPolyline2>, IMesh, XForm>(indicesAndThingsOnBase[indTooth].Item1, indicesAndThingsOnBase[indTooth].Item2, null);
            SetActiveBorderLine();

            return true;
        }

        /// <summary>
        /// Allowed only for a new key or one with no placed border. The matrix defaults to
        /// identity, and a polyline list is stored with a null mesh.
        /// </summary>
        [Obsolete]
        internal bool Insert(int indTooth, object eitherMeshOrPoly, XForm matGiven = null)
        {
            if (!IsInsertionPossible(indTooth)) return false;

            Tuple<IList<IPolyline2>, IMesh, XForm> thingsNew;
            if (matGiven == null) matGiven = new XForm();

            if (eitherMeshOrPoly != null && eitherMeshOrPoly.GetType() == typeof(TriSet))
            {
                IMesh msh = eitherMeshOrPoly as IMesh;
                thingsNew = Tuple.Create<IList<IPolyline2>, IMesh, XForm>(new MeshDiagnosis(msh).GetBadContour(), msh, matGiven);
            }
            else if (eitherMeshOrPoly != null && eitherMeshOrPoly.GetType() == typeof(List<IPolyline2>))
            {
                IList<IPolyline2> polys = eitherMeshOrPoly as IList<IPolyline2>;
                thingsNew = Tuple.Create<IList<IPolyline2>, IMesh, XForm>(polys, null, matGiven);
            }
            else return false;

            PositionObjectOnBase(new KeyValuePair<int, Tuple<IList<IPolyline2>, IMesh, XForm>>(indTooth, thingsNew));
            SetActiveBorderLine();

            return true;
        }

        /// <summary>
        /// True for an unknown key or one whose placed border is empty, such as an extracted
        /// object.
        /// </summary>
        private bool IsInsertionPossible(int indTarget)
        {
            return !indicesAndThingsOnBase.ContainsKey(indTarget) || this[indTarget]?.Count == 0;
        }

        /// <summary>
        /// Builds the new key order with InsertIndex and copies entries into a fresh dictionary in
        /// that order, since other methods read the key order as arch order.
        /// </summary>
        [Obsolete]
        private void PositionObjectOnBase(KeyValuePair<int, Tuple<IList<IPolyline2>, IMesh, XForm>> kvpToAdd)
        {
            List<int> indicesOrdered = indicesAndThingsOnBase.Keys.ToList();
            InsertIndex(ref indicesOrdered, kvpToAdd.Key);

            var thingsReordered = new Dictionary<int, Tuple<IList<IPolyline2>, IMesh, XForm>>();
            foreach (var ind in indicesOrdered) thingsReordered.Add(ind, IsInsertionPossible(ind) ? kvpToAdd.Value : indicesAndThingsOnBase[ind]);

            indicesAndThingsOnBase = thingsReordered;
        }

        /// <summary>
        /// Places the new value next to its closest existing value, on the side where it falls
        /// strictly between two neighbours. Inserting 14 into 11, 12, 13, 21, 22: closest is 13,
        /// and 14 lies between 13 and 21, giving 11, 12, 13, 14, 21, 22. With no such neighbour it
        /// goes to the front if the closest is first, otherwise to the end. A value already present
        /// returns false.
        /// </summary>
        [Obsolete]
        internal static bool InsertIndex(ref List<int> orderTarget, int indToInsert)
        {
            if (orderTarget.Contains(indToInsert)) return false;

            var diff = orderTarget.Select(val => Math.Abs(val - indToInsert)).ToList();
            int indClosest = diff.FindIndex(v => v == diff.Min());

            var indCandidates = new List<int>();
            if (indClosest > 0 && (orderTarget[indClosest - 1] - indToInsert) * (orderTarget[indClosest] - indToInsert) < 0) indCandidates.Add(indClosest);
            if (indClosest + 1 < orderTarget.Count && (orderTarget[indClosest] - indToInsert) * (orderTarget[indClosest + 1] - indToInsert) < 0) indCandidates.Add(indClosest + 1);

            if (indCandidates.Count != 0) orderTarget.Insert(indCandidates.OrderBy(ind => diff[ind]).First(), indToInsert);
            else orderTarget.Insert(indClosest == 0 ? 0 : orderTarget.Count, indToInsert);

            return true;
        }

        /// <summary>
        /// Nests the boundary points around the base curve point: each type in
        /// BoundaryTypesInFormation adds its lingual point in front and its buccal point behind.
        /// </summary>
        internal IList<HVector> GetFormationPtsForPlateau(double tGiven)
        {
            var ptsFormation = new List<HVector>();
            ptsFormation.Add(BaseCurve.Position(tGiven));

            foreach (BoundaryType nType in BoundaryTypesInFormation)
            {
                ptsFormation.Insert(0, GetPointOnBoundaryCurve(tGiven, nType, BoundarySide.Lingual));
                ptsFormation.Add(GetPointOnBoundaryCurve(tGiven, nType, BoundarySide.Buccal));
            }

            return ptsFormation;
        }

        internal PlateauBuilder GetPlateauAt(double tGiven)
        {
            IList<HVector> ptsFormation = GetFormationPtsForPlateau(tGiven);
            return new PlateauBuilder(ptsFormation, BasePlane);
        }

        /// <summary>
        /// Recomputes the start and end parameters. Cached builders are discarded when their count
        /// or first and last keys no longer match, which also clears the boundary curves. Builders
        /// are then placed evenly: start 0.1, end 0.9 and 5 curves give 0.1, 0.3, 0.5, 0.7 and 0.9.
        /// </summary>
        internal void GetAllPlateauBuilders()
        {
            double[] tStartAndEnd = GetStartAndEndPositions(PolylinePurpose.GingivaSynthesis);

            bool toReset = tsAndPlateauBuilders != null
                            && (tsAndPlateauBuilders.Count != NumberOfStructureCurves
                                || tsAndPlateauBuilders.First().Key != tStartAndEnd[0]
                                || tsAndPlateauBuilders.Last().Key != tStartAndEnd[1]);

            if (toReset) InitPlateauBuildersAndBoundaries();
            if (tsAndPlateauBuilders != null) return;

            tsAndPlateauBuilders = new Dictionary<double, PlateauBuilder>();
            double numIntervals = NumberOfStructureCurves - 1;
            for (double i = 0; i <= numIntervals; i++)
            {
                double tCurr = tStartAndEnd[0] + i / numIntervals * (tStartAndEnd[1] - tStartAndEnd[0]);
                tsAndPlateauBuilders.Add(tCurr, GetPlateauAt(tCurr));
            }
        }

        /// <summary>
        /// Projects the region direction onto the base plane. The lingual end moves back by 0.5
        /// times ContactOffset and the buccal end forward by the full offset; both rise by the
        /// lingual amount. With 0.5 that is 0.25 back, 0.5 forward and 0.25 up.
        /// </summary>
        internal LineSeg GetAdjustedContactRegion(LineSeg segOrg)
        {
            if (segOrg.Length == 0) return segOrg;

            Plane pln = BasePlane;
            HVector dirSeg = segOrg.Direction;
            HVector dirOnPlane = (dirSeg - dirSeg.Dot(pln.Normal) * pln.Normal).Normal;
            double offsetLingual = OffsetRatioOverBuccal * ContactOffset;

            return new LineSeg(segOrg.Org - offsetLingual * dirOnPlane + offsetLingual * pln.Normal, segOrg.Dest + ContactOffset * dirOnPlane + offsetLingual * pln.Normal);
        }

        /// <summary>
        /// tsAndPlateauBuilders must already exist, because ContainsKey is called on it. A t that
        /// is not a key gets a fresh plateau that is not cached.
        /// </summary>
        private IPolyline2 GetPolylineForBaseGeneration(double t, out IList<int> indices, double ratioTrimmingOff)
        {
            PlateauBuilder plateau;
            if (!tsAndPlateauBuilders.ContainsKey(t)) plateau = GetPlateauAt(t);
            else plateau = tsAndPlateauBuilders[t];

            indices = new List<int>();
            LineSeg regionContact = GetContactRegion(t, PolylinePurpose.GingivaSynthesis);
            if (regionContact.Length != 0) regionContact = GetAdjustedContactRegion(regionContact);

            return plateau.GetPolylineAdjustedToContactRegion_LingualBuccal(regionContact, out indices, ratioTrimmingOff, FlatInEdentulousRegion);
        }

        /// <summary>
        /// Returns the base generation polyline unchanged in shape. When the trace polylines give a
        /// contact region, the indices are replaced by those the deformer reports for that region.
        /// </summary>
        internal IPolyline2 GetPolylineForTracing(double t, out IList<int> indices, double ratioTrimmingOff = 0.0)
        {
            IPolyline2 poly = GetPolylineForBaseGeneration(t, out indices, ratioTrimmingOff);
            LineSeg regionTracing = GetContactRegion(t, PolylinePurpose.Tracing);

            if (regionTracing.Length != 0 && poly != null)
            {
                if (indices.Count == 0) Utility.DebugWriteLine("Incongruent BaseGeneration and Tracing contact region");

                var deformer = new PlateauBuilder.PolylineDeformer(poly, regionTracing);
                indices = deformer.IndicesAndDeformation.Select(tpl => tpl.Item1).ToList();
            }

            return poly;
        }

        /// <summary>
        /// Builds a complete base and asks for it with slit depth 0.
        /// </summary>
        public IMesh GetBase(bool flagSmooth = true, double thicknessForNonSolidBase = 3.0, double ratioTrimmingOff = 0.0)
        {
            var assembler = new BaseAssembler(this, ratioTrimmingOff);
            assembler.Complete(flagSmooth, thicknessForNonSolidBase);

            return assembler.GetBase(0.0);
        }

        /// <summary>
        /// Each structure unit gives one bottom segment from the first to the last point of its
        /// upper cap.
        /// </summary>
        [Obsolete]
        internal IMesh GetBaseAndBottomSegments(out IList<LineSeg> segmentsBottom, double ratioTrimmingOff = 0.0)
        {
            var assembler = new BaseAssembler(this, ratioTrimmingOff);
            assembler.Complete(true, 0.0);

            segmentsBottom = new List<LineSeg>();
            foreach (BaseStructureUnit unit in assembler.CompleteStructureUnits.Values) segmentsBottom.Add(new LineSeg(unit.CapUpper.First(), unit.CapUpper.Last()));

            return assembler.GetBase(0.0);
        }

        /// <summary>
        /// Returns an empty list when twice the thickness reaches the distance between the two
        /// ends, e.g. thickness 1.5 against a 2.5 gap. Each point moves inward by the thickness
        /// along the normals of its neighbouring segments, averaged, then projected onto the plane
        /// through the chord and the base normal. A point one unit below the base plane is added at
        /// each end before loops are cut and the part below the plane is trimmed.
        /// </summary>
        internal IList<HVector> ShrinkPolyline(IList<HVector> polyTarget, double thicknessToShrink)
        {
            var ptsShrunk = new List<HVector>();
            double widthToShrink = thicknessToShrink * 2.0;

            if (widthToShrink >= (polyTarget.First() - polyTarget.Last()).Length) return ptsShrunk;

            HVector normalPlnMid = BasePlane.Normal.Cross(polyTarget.Last() - polyTarget[0]);
            Plane plnMid = new Plane(normalPlnMid, 0.5 * (polyTarget[0] + polyTarget.Last()));

            for (int i = 0; i < polyTarget.Count; i++)
            {
                var ptsOffset = new List<HVector>();

                if (i - 1 >= 0)
                    ptsOffset.Add(polyTarget[i] + thicknessToShrink * normalPlnMid.Cross((polyTarget[i] - polyTarget[i - 1]).Normal).Normal);

                if (i + 1 < polyTarget.Count)
                    ptsOffset.Add(polyTarget[i] + thicknessToShrink * normalPlnMid.Cross((polyTarget[i + 1] - polyTarget[i]).Normal).Normal);

                HVector ptAvg = new HVector();
                foreach (var pt in ptsOffset) ptAvg += pt;
                ptAvg /= ptsOffset.Count;

                ptsShrunk.Add(plnMid.Project(ptAvg));
            }

            ptsShrunk.Insert(0, BasePlane.Project(ptsShrunk.First()) - BasePlane.Normal);
            ptsShrunk.Add(BasePlane.Project(ptsShrunk.Last()) - BasePlane.Normal);

            return TrimPolyToAssignedBasePlane(RemoveSelfIntersectingPart(ptsShrunk));
        }

        /// <summary>
        /// For each segment, searches from the last segment back to two after it for the farthest
        /// crossing segment. When segment i crosses segment j, points i+1 to j are replaced by the
        /// crossing point and the search resumes after j. Points P0 to P5 with P0P1 crossing P3P4
        /// become P0, X, P4, P5. Pairs whose intersection throws are skipped.
        /// </summary>
        internal static IList<HVector> RemoveSelfIntersectingPart(IList<HVector> ptsOrg)
        {
            var segs = new List<LineSeg>();
            for (int i = 1; i < ptsOrg.Count; i++) segs.Add(new LineSeg(ptsOrg[i - 1], ptsOrg[i]));

            var rangesToRemove = new List<Tuple<int, int>>();
            var ptsIntersect = new List<HVector>();

            for (int i = 0; i < segs.Count; i++)
            {
                LineSeg segCurr = segs[i];

                for (int j = segs.Count - 1; j >= i + 2; j--)
                {
                    try
                    {
                        HVector ptIntersect = segCurr.UnderlyingLine.Intersect(segs[j].UnderlyingLine);
                        if (segCurr.IsBetween(ptIntersect) && segs[j].IsBetween(ptIntersect))
                        {
                            rangesToRemove.Add(Tuple.Create(i + 1, j));
                            ptsIntersect.Add(ptIntersect);
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                if (rangesToRemove.Count != 0 && rangesToRemove.Last().Item1 == i + 1) i = rangesToRemove.Last().Item2;
            }

            if (rangesToRemove.Count != 0)
            {
                var ptsKept = new List<HVector>(ptsOrg);
                // Ranges are applied from last to first so earlier indices remain valid after each
                // removal.
                for (int k = rangesToRemove.Count - 1; k >= 0; k--)
                {
                    var range = rangesToRemove[k];
                    ptsKept.RemoveRange(range.Item1, range.Item2 - range.Item1 + 1);
                    ptsKept.Insert(range.Item1, ptsIntersect[k]);
                }

                ptsOrg = ptsKept;
            }

            return ptsOrg;
        }

        /// <summary>
        /// Walks backwards inserting the crossing point wherever two neighbours lie strictly on
        /// opposite sides of the base plane, so earlier indices stay valid. Then keeps only points
        /// on the normal side or within PrecisionBase of the plane.
        /// </summary>
        private List<HVector> TrimPolyToAssignedBasePlane(IList<HVector> polyOrg)
        {
            Plane pln = BasePlane;
            var ptsWithCrossings = new List<HVector>(polyOrg);

            for (int i = polyOrg.Count - 2; i >= 0; i--)
            {
                if (pln.DistanceTo(polyOrg[i]) * pln.DistanceTo(polyOrg[i + 1]) >= 0) continue;

                HVector ptCrossing = pln.Intersect(new Line(polyOrg[i], polyOrg[i + 1] - polyOrg[i]));
                ptsWithCrossings.Insert(i + 1, ptCrossing);
            }

            var ptsTrimmed = new List<HVector>();
            foreach (var pt in ptsWithCrossings) if (pln.DistanceTo(pt) > -PrecisionBase) ptsTrimmed.Add(pt);

            return ptsTrimmed;
        }

        internal List<List<HVector>> AssessLowerCap(List<HVector>[] ptsUpperCap, double thickLowerCap)
        {
            var ptsLowerCap = new List<List<HVector>>();

            for (int i = 0; i < ptsUpperCap.Length; i++)
            {
                // True for the first two and last two polylines: with 5 polylines the products for
                // i = 0 to 4 are 3, 0, -1, 0 and 3.
                bool toStraighten = (1 - i) * (ptsUpperCap.Length - 2 - i) >= 0;
                ptsLowerCap.Add(GetCorrespondingLowerCapPolyline(ptsUpperCap[i], thickLowerCap, toStraighten).ToList());
            }

            return ptsLowerCap;
        }

        /// <summary>
        /// Starts from the shrunk polyline (empty for zero or negative thickness). Ends off the
        /// assigned-height plane get a projected point, and the result is optionally straightened.
        /// If BaseHeight differs from the default, projections of the upper ends are added. Finally
        /// the upper polyline's own ends bracket the result, so upper and lower caps share their
        /// end points.
        /// </summary>
        internal IList<HVector> GetCorrespondingLowerCapPolyline(List<HVector> polyUpper, double thicknessLowerCap, bool flagToStraighten = false)
        {
            IList<HVector> polyLower = thicknessLowerCap <= 0 ? new List<HVector>() : ShrinkPolyline(polyUpper, thicknessLowerCap);
            Plane plnAssigned = GetBasePlaneAtAssignedHeight();

            if (polyLower.Count != 0)
            {
                if (Math.Abs(plnAssigned.DistanceTo(polyLower.First())) > PrecisionBase) polyLower.Insert(0, plnAssigned.Project(polyLower.First()));
                if (Math.Abs(plnAssigned.DistanceTo(polyLower.Last())) > PrecisionBase) polyLower.Add(plnAssigned.Project(polyLower.Last()));
            }

            if (flagToStraighten) polyLower = StraightenPolyline(polyLower);

            if (BaseHeight != DefaultHeightBaseFromLowest)
            {
                polyLower.Insert(0, plnAssigned.Project(polyUpper.First()));
                polyLower.Add(plnAssigned.Project(polyUpper.Last()));
            }

            polyLower.Insert(0, polyUpper.First());
            polyLower.Add(polyUpper.Last());

            return polyLower;
        }

        /// <summary>
        /// Same number of points, spaced evenly on the chord: 5 points from 0 to 8 become 0, 2, 4,
        /// 6 and 8.
        /// </summary>
        internal static IList<HVector> StraightenPolyline(IList<HVector> polyOrg)
        {
            int numPts = polyOrg.Count;
            if (numPts < 2) return polyOrg;

            var ptsStraight = new List<HVector>();
            for (double i = 0; i < numPts; i++) ptsStraight.Add(polyOrg[0] + i / (numPts - 1.0) * (polyOrg.Last() - polyOrg[0]));

            return ptsStraight;
        }

        /// <summary>
        /// Triangulates the strip between two point rows using as many steps as the longer row has
        /// points. Indices are scaled and rounded by adding 0.4 and truncating, and each row whose
        /// index advances adds one triangle. Rows of 3 and 5 points give A indices 0, 0, 1, 1, 2, 2
        /// and B indices 0, 1, 2, 2, 3, 4, i.e. 2 plus 4 triangles.
        /// </summary>
        internal static IList<HVector> GetTriangleListOfRoughlySameNumPolys(IList<HVector> listPtsA, IList<HVector> listPtsB)
        {
            var vertsTriangles = new List<HVector>();
            double numSteps = listPtsA.Count > listPtsB.Count ? listPtsA.Count : listPtsB.Count;

            for (double step = 1; step <= numSteps; step++)
            {
                int indAPrev = (int)((listPtsA.Count - 1.0) * (step - 1.0) / numSteps + 0.4);
                int indACurr = (int)((listPtsA.Count - 1.0) * step / numSteps + 0.4);
                int indBPrev = (int)((listPtsB.Count - 1.0) * (step - 1.0) / numSteps + 0.4);
                int indBCurr = (int)((listPtsB.Count - 1.0) * step / numSteps + 0.4);

                if (indAPrev != indACurr)
                {
                    vertsTriangles.Add(listPtsA[indAPrev]);
                    vertsTriangles.Add(listPtsB[indBPrev]);
                    vertsTriangles.Add(listPtsA[indACurr]);
                }

                if (indBPrev != indBCurr)
                {
                    vertsTriangles.Add(listPtsB[indBPrev]);
                    vertsTriangles.Add(listPtsB[indBCurr]);
                    vertsTriangles.Add(listPtsA[indACurr]);
                }
            }

            return vertsTriangles;
        }

        /// <summary>
        /// Finds the longest edge, including the closing edge, and the point farthest from its
        /// line; their cross product is the polygon normal. A failed triangulation is logged and
        /// gives an empty list.
        /// </summary>
        internal static IList<HVector> MeshBaseTip(IPolyline2 polyTarget)
        {
            LineSeg segLongest = new LineSeg(polyTarget.Last(), polyTarget[0]);

            for (int i = 1; i < polyTarget.Count; i++)
            {
                var segCurr = new LineSeg(polyTarget[i - 1], polyTarget[i]);
                if (segCurr.Length > segLongest.Length) segLongest = segCurr;
            }

            HVector ptFarthest = polyTarget[0];
            for (int i = 1; i < polyTarget.Count; i++)
                if (segLongest.UnderlyingLine.DistanceTo(polyTarget[i]) > segLongest.UnderlyingLine.DistanceTo(ptFarthest)) ptFarthest = polyTarget[i];

            HVector normalTip = segLongest.Direction.Cross(ptFarthest - segLongest.Org).Normal;

            IList<HVector> triangles;
            try
            {
                var polygon = new PlanePolygon(polyTarget, normalTip);
                triangles = polygon.GetTriangles();
            }
            catch (Exception ex)
            {
                Console.WriteLine("MeshBaseTip: Fail to mesh base tip: {0}, {1}, {2}", ex.Source.ToString(), ex.Message, ex.StackTrace);
                return new List<HVector>();
            }

            return triangles;
        }

        /// <summary>
        /// By default tracing starts at the buccal end of the middle non-empty contact region among
        /// the plateau parameters. A full base mesh is built to find its centre. The rotation sends
        /// the in-plane direction from centre to start onto +Z and the plane normal onto +Y, after
        /// the projected centre is moved to the origin.
        /// </summary>
        private XForm GetGingivaTracingPosition(HVector ptStartTracing = default(HVector))
        {
            if (ptStartTracing.Equals(default(HVector)))
            {
                if (tsAndPlateauBuilders == null) GetAllPlateauBuilders();

                var regionsContact = new List<LineSeg>();
                foreach (var t in tsAndPlateauBuilders.Keys)
                {
                    LineSeg region = GetContactRegion(t, PolylinePurpose.GingivaSynthesis);
                    if (region.Length == 0) continue;

                    regionsContact.Add(region);
                }

                ptStartTracing = regionsContact[regionsContact.Count / 2].Dest;
            }

            Plane plnAssigned = GetBasePlaneAtAssignedHeight();
            HVector ptCentreBase = GetBase(true, 3.0, 0.0).ExtendBox.Center;
            HVector dirToStart = plnAssigned.Project(ptStartTracing) - plnAssigned.Project(ptCentreBase);
            HVector axisAndAngle = MatrixProcessor.GetRotation(Tuple.Create(dirToStart, plnAssigned.Normal), Tuple.Create(new HVector(0, 0, 1, 1), new HVector(0, 1, 0, 1)));

            return XForm.Rotate(axisAndAngle, axisAndAngle.W) * XForm.Translate(-plnAssigned.Project(ptCentreBase));
        }

        /// <summary>
        /// Points at parameters 0.3, 0.5 and 0.7 on the chosen curve, projected onto the
        /// assigned-height plane.
        /// </summary>
        internal IList<HVector> GetPtsRegistToTray(NurbsCurve crvTarget = null)
        {
            if (crvTarget == null) crvTarget = BaseCurve;

            Plane plnBaseAtAssignedHeight = GetBasePlaneAtAssignedHeight();
            return PosesRegistToTray.Select(t => plnBaseAtAssignedHeight.Project(crvTarget.Position(t))).ToList();
        }

        /// <summary>
        /// Moves the registration points into the standard frame and sorts them by Y in the same
        /// direction as the tray points. It then registers them to the tray points and composes
        /// that with the standard matrix.
        /// </summary>
        [Obsolete]
        internal XForm GetUpwardTracingPosition()
        {
            IList<HVector> ptsRegist = GetPtsRegistToTray(null);
            XForm matDownwardFacing = GetStandardPositionMatrix();

            ptsRegist = ptsRegist.Select(pt => matDownwardFacing * pt).ToList();
            ptsRegist = PtsOnTrayToRegist.First().Y > PtsOnTrayToRegist.Last().Y ? ptsRegist.OrderByDescending(pt => pt.Y).ToList() : ptsRegist.OrderBy(pt => pt.Y).ToList();

            XForm matRegist = MathLib.Utilities.RegisterBySpringMassesSystem(ptsRegist, PtsOnTrayToRegist);
            return matRegist * matDownwardFacing;
        }

        /// <summary>
        /// Sends the in-plane direction from the base centre to the start point (default: curve
        /// midpoint) onto +X and the plane normal onto +Z. The projected start point, not the
        /// centre, becomes the origin.
        /// </summary>
        public XForm GetStandardPositionMatrix(HVector ptStartTracing = default(HVector))
        {
            if (ptStartTracing.Equals(default(HVector))) ptStartTracing = BaseCurve.Position(0.5);

            Plane plnAssigned = GetBasePlaneAtAssignedHeight();
            HVector ptCentreBase = GetBase(true, 3.0, 0.0).ExtendBox.Center;
            HVector dirToStart = plnAssigned.Project(ptStartTracing) - plnAssigned.Project(ptCentreBase);
            HVector axisAndAngle = MatrixProcessor.GetRotation(Tuple.Create(dirToStart, plnAssigned.Normal), Tuple.Create(new HVector(1, 0, 0, 1), new HVector(0, 0, 1, 1)));

            return XForm.Rotate(axisAndAngle, axisAndAngle.W) * XForm.Translate(-plnAssigned.Project(ptStartTracing));
        }

        /// <summary>
        /// Temporarily replaces the static sampling parameters (0.35, 0.5, 0.65) and tray points
        /// ((-6, 16), (2, 0), (-6, -16)), restoring both before returning. Points are sorted by
        /// descending Y because the first tray point has the larger Y.
        /// </summary>
        internal XForm GetSmallerTrayPosition()
        {
            List<double> posesOrg = PosesRegistToTray;
            PosesRegistToTray = new double[] { 0.35, 0.5, 0.65 }.ToList();
            IList<HVector> ptsRegist = GetPtsRegistToTray(BaseCurve);
            PosesRegistToTray = posesOrg;

            XForm matDownwardFacing = GetStandardPositionMatrix();

            List<HVector> ptsOnTrayOrg = PtsOnTrayToRegist;
            PtsOnTrayToRegist = new HVector[] { new HVector(-6, 16, 0, 1), new HVector(2, 0, 0, 1), new HVector(-6, -16, 0, 1) }.ToList();

            ptsRegist = ptsRegist.Select(pt => matDownwardFacing * pt).ToList();
            ptsRegist = PtsOnTrayToRegist.First().Y > PtsOnTrayToRegist.Last().Y ? ptsRegist.OrderByDescending(pt => pt.Y).ToList() : ptsRegist.OrderBy(pt => pt.Y).ToList();

            XForm matRegist = MathLib.Utilities.RegisterBySpringMassesSystem(ptsRegist, PtsOnTrayToRegist);
            PtsOnTrayToRegist = ptsOnTrayOrg;

            return matRegist * matDownwardFacing;
        }

        /// <summary>
        /// Registers the three anterior reference points, in the standard frame and sorted by
        /// descending Y, to pin 1 at (22, 16), the point (31, 0) and pin 2 at (22, -16).
        /// </summary>
        internal XForm GetInitialPinRegistration()
        {
            XForm matStd = GetStandardPositionMatrix();

            HVector[] ptsPinTarget = new HVector[] { FiveAxisPinPositions[1], new HVector(31, 0, 0, 1), FiveAxisPinPositions[2] };

            List<HVector> ptsAnterior = GetAnteriorReferencePositions().Select(pt => matStd * pt).ToList();
            ptsAnterior = ptsAnterior.OrderByDescending(pt => pt.Y).ToList();

            Utility.DebugWriteLine(String.Format("[ GetInitialPinRegistration: bilateral distance {0:0.00000}, tip to bilateral connection line {1:0.00000} ]",
                (ptsAnterior.First() - ptsAnterior.Last()).Length,
                new LineSeg(ptsAnterior.First(), ptsAnterior.Last()).UnderlyingLine.DistanceTo(ptsAnterior[1])));

            return MathLib.Utilities.RegisterBySpringMassesSystem(ptsAnterior, ptsPinTarget) * matStd;
        }

        /// <summary>
        /// Starts from the initial pin registration. Bottom segments at least twice the pin
        /// diameter (10) give projected midpoints; for each pin the nearest midpoint is registered
        /// onto that pin in a single pass.
        /// </summary>
        private XForm GetFiveAxisPosition_bf221019(IList<LineSeg> segsBottom_OrgCoord = null)
        {
            Plane plnAssigned = GetBasePlaneAtAssignedHeight();
            XForm matPos = GetInitialPinRegistration();
            Utility.DebugWriteLine(String.Format("GetFiveAxisPosition, init {0}, {1}, {2}, {3}", matPos.X, matPos.Y, matPos.Z, matPos.Translation));

            if (segsBottom_OrgCoord != null && segsBottom_OrgCoord.Count != 0)
            {
                var ptsValid = new List<HVector>();
                foreach (var seg in segsBottom_OrgCoord)
                {
                    if (seg.Length < 2.0 * FiveAxisPinDiameter) continue;

                    ptsValid.Add(matPos * plnAssigned.Project(seg.Mid));
                }

                for (int iter = 0; iter < 1; iter++)
                {
                    var ptsClosest = FiveAxisPinPositions.Select(ptPin => ptsValid.OrderBy(pt => (pt - ptPin).Length).First()).ToList();
                    matPos = MathLib.Utilities.RegisterBySpringMassesSystem(ptsClosest, FiveAxisPinPositions) * matPos;
                }
            }

            return matPos;
        }

        /// <summary>
        /// Starts from the initial pin registration. Bottom segments of at least 1.5 times the pin
        /// diameter (7.5) give projected midpoints. In a single pass each moved midpoint is paired
        /// with its nearest pin and registered onto it.
        /// </summary>
        private XForm GetFiveAxisPosition(IList<LineSeg> segsBottom_OrgCoord = null)
        {
            Plane plnAssigned = GetBasePlaneAtAssignedHeight();
            XForm matInit = GetInitialPinRegistration();

            if (segsBottom_OrgCoord != null && segsBottom_OrgCoord.Count != 0)
            {
                var ptsValid = new List<HVector>();
                foreach (var seg in segsBottom_OrgCoord)
                {
                    if (seg.Length < 1.5 * FiveAxisPinDiameter) continue;

                    ptsValid.Add(plnAssigned.Project(seg.Mid));
                }

                for (int iter = 0; iter < 1; iter++)
                {
                    var ptsMoved = ptsValid.Select(pt => matInit * pt).ToList();
                    var ptsPinClosest = new List<HVector>();

                    foreach (var pt in ptsMoved)
                        ptsPinClosest.Add(FiveAxisPinPositions.OrderBy(centrePin => (centrePin - pt).Length).First());

                    matInit = MathLib.Utilities.RegisterBySpringMassesSystem(ptsMoved, ptsPinClosest) * matInit;
                }
            }

            return matInit;
        }

        /// <summary>
        /// Takes the first digit in the order 4, 5, 3, 2, 6, 7, 8 that ends exactly two valid keys;
        /// their centres become the two side points. The middle point averages the centres of the
        /// first and last valid keys ending in the smallest digit from 1 to 8 that occurs. All
        /// three are projected onto the assigned-height plane.
        /// </summary>
        private IList<HVector> GetAnteriorReferencePositions()
        {
            int[] orderToSearch = new int[] { 4, 5, 3, 2, 6, 7, 8 };
            IList<int> validIndices = ValidIndices;

            IEnumerable<int> indicesSide = null;
            foreach (var ind in orderToSearch)
            {
                indicesSide = validIndices.Where(curr => curr % 10 == ind).Select(curr => curr);
                if (indicesSide.Count() == 2) break;
            }

            int residulIncisor = 1;
            IEnumerable<int> indicesIncisor = validIndices.Where(ind => ind % 10 == residulIncisor).Select(ind => ind);
            while (indicesIncisor.Count() < 1 && ++residulIncisor <= 8)
                indicesIncisor = validIndices.Where(ind => ind % 10 == residulIncisor).Select(ind => ind);

            var ptsReference = new List<HVector>();
            ptsReference.Add(GetPolylineCentre(this[indicesSide.First()]));
            ptsReference.Add((GetPolylineCentre(this[indicesIncisor.First()]) + GetPolylineCentre(this[indicesIncisor.Last()])) / 2);
            ptsReference.Add(GetPolylineCentre(this[indicesSide.Last()]));

            Plane plnBaseAtAssignedHeight = GetBasePlaneAtAssignedHeight();
            ptsReference = ptsReference.Select(pt => plnBaseAtAssignedHeight.Project(pt)).ToList();

            // Side digits 3 or 2 lie close to the middle, so the side points are pushed out 1.5
            // times from it: a side point at (4, 10) from a middle at the origin moves to (6, 15).
            if (indicesSide.First() % 10 == 3 || indicesSide.First() % 10 == 2)
            {
                double ratioExtend = 1.5;
                ptsReference[0] = ptsReference[1] + ratioExtend * (ptsReference[0] - ptsReference[1]);
                ptsReference[2] = ptsReference[1] + ratioExtend * (ptsReference[2] - ptsReference[1]);
            }

            return ptsReference;
        }

        /// <summary>
        /// Chooses the placement by the exact tracer type; unknown types get the identity matrix.
        /// </summary>
        internal XForm GetTracerPosition(Type typeTracer, IList<LineSeg> segsExtraRef = null)
        {
            if (typeTracer.Equals(typeof(ScaraTracer))) return GetSmallerTrayPosition();
            else if (typeTracer.Equals(typeof(DobotTracer))) return GetGingivaTracingPosition();
            else if (typeTracer.Equals(typeof(FiveAxisTracer))) return GetFiveAxisPosition(segsExtraRef);
            else return new XForm();
        }

        /// <summary>
        /// Builds the base with a slit of DefaultSlitDepth. A ScaraTracer gets a smoothed route and
        /// checkpoints in the tray frame, and a tray mesh built from the base's box is subtracted
        /// from the base. The other listed type gets the unsmoothed route. Any other type returns
        /// null with no mesh. Finally the first tracer's checkpoint markers are subtracted to give
        /// meshWithMarkerAndSlit.
        /// </summary>
        public IList<Tracer> GetTracers(IList<Type> typesTracer, out IMesh meshWithMarkerAndSlit, uint numToAverage = 0)
        {
            meshWithMarkerAndSlit = null;

            BaseAssembler assembler;
            IMesh meshBase = GetBaseForTracing(out assembler, DefaultSlitDepth);
            var tracers = new List<Tracer>();
            XForm matTransform = new XForm();

            foreach (var typeTracer in typesTracer)
            {
                if (typeTracer.Equals(typeof(ScaraTracer)))
                {
                    matTransform = GetTracerPosition(typeTracer, null);

                    IMesh meshTray = MeshFactory.MakeMesh(meshBase.ExtendBox, AssessToleranceForMeshConstruction(meshBase.ExtendBox));
                    IList<LineSeg> segsRoute = Tracer.SmoothRoute(assembler.GetAdjustedTracerLineSeg(), numToAverage);

                    var tracerScara = new ScaraTracer(segsRoute.Select(seg => new LineSeg(matTransform * seg.Org, matTransform * seg.Dest)).ToList(), "");
                    tracerScara.CheckpointInfo = assembler.GetCheckpointPosAndDir(ScaraTracer.CheckpointProportion.Length).Select(tpl => Tuple.Create(matTransform * tpl.Item1, matTransform * tpl.Item2.Normal)).ToList();
                    tracers.Add(tracerScara);

                    meshTray.Close();
                    var opSubtract = new BooleanOp(meshBase, meshTray);
                    meshBase = opSubtract.Subtraction(matTransform, new XForm());
                }
                else if (typeTracer.Equals(typeof(DobotTracer)))
                {
                    matTransform = GetTracerPosition(typeTracer, null);

                    var tracerDobot = new DobotTracer(assembler.GetAdjustedTracerLineSeg().Select(seg => new LineSeg(matTransform * seg.Org, matTransform * seg.Dest)).ToList(), "", default(HVector));
                    tracers.Add(tracerDobot);
                }
                else return null;
            }

            tracers.First().GetCheckpointCommandsOnModel();
            var opMarker = new BooleanOp(meshBase, tracers.First().GetCheckpointMarkerMesh());
            meshWithMarkerAndSlit = opMarker.Subtraction(new XForm(), new XForm());

            return tracers;
        }

        /// <summary>
        /// Assembles a smoothed base with no lower-cap thickness and returns it with the requested
        /// slit depth, also handing back the assembler for route queries.
        /// </summary>
        internal IMesh GetBaseForTracing(out BaseAssembler assemblerBuilt, double depthSlit = 1.0)
        {
            assemblerBuilt = new BaseAssembler(this, 0.0);
            assemblerBuilt.Complete(true, 0.0);

            return assemblerBuilt.GetBase(depthSlit);
        }


        #region "HeaderUtility"

        public override string ToString()
        {
            return String.Format("[ BaseGenerator: {0}RatioBoundaryExtension: {1:0.000}{0}", Environment.NewLine, RatioBoundaryExtension)
                    + String.Format("BaseHeight: {1:0.000}{0}BaseNormalCoefficient: {2:0.000}{0}", Environment.NewLine, BaseHeight, BaseNormalCoefficient)
                    + String.Format("No. of Structure Curves: {1}{0}", Environment.NewLine, numStructureCurve)
                    + String.Format("( Internal:{0}RangeOfSlit: {1}{0}SpaceFromContact: {2} )", Environment.NewLine, RangeForSlit, SpaceFromContact)
                    + " ]" + Environment.NewLine;
        }

        public string ToShowBaseGeneratorSetting()
        {
            return String.Format("[ BaseGenerator:  {0}RatioBoundaryExtension: {1:0.000}{0}BaseNormalCoefficient: {2:0.000}{0}", Environment.NewLine, RatioBoundaryExtension, BaseNormalCoefficient)
                    + String.Format("BoundaryCurves used: {1}, {2}{0}", Environment.NewLine, BoundaryTypesInFormation.First(), BoundaryTypesInFormation.Last() ) 
                    + String.Format("BasePlane and BasePlane_Construction: {0}", ( ( BasePlane.Equals(BasePlane_Construction) ? "Identical" : "Revised" ) + Environment.NewLine + String.Format("{0} in edentulous region ]", FlatInEdentulousRegion ? "Flat" : "Bulgy"))) ;
        }

        /// <summary>
        /// Compact tag of the settings; with the defaults and differing base planes it reads
        /// R0.3_B0.6_BndWidth_BsPlnRev_CtctOff0.5_Pntc.
        /// </summary>
        internal string GetSettingTag()
        {
            return String.Format("R{0:0.0}_B{1:0.0}_Bnd{2}_BsPln{3}_CtctOff{4:0.0}_{5}",
                RatioBoundaryExtension, BaseNormalCoefficient, 
                BoundaryTypesInFormation.First(), BasePlane.Equals(BasePlane_Construction) ? "Org" : "Rev",
                ContactOffset, FlatInEdentulousRegion ? "Flt" : "Pntc");
        }
#endregion
        #region "Polylines to trace"


        /// <summary>
        /// Sets the bottom-segment length thresholds in the five-axis placement: 7.5 and 10.
        /// </summary>
        private readonly double FiveAxisPinDiameter = 5.0;

        #region "Polyline to trace"
        /// <summary>
        /// With meshes, each object's polylines come from MeshDiagnosis contours (empty for a null
        /// mesh) unless a non-null polyline list sits at the same position. Indices default to 0 to
        /// n-1 and matrices to identity when missing or of the wrong count. Objects without a mesh
        /// get an empty mesh, and a duplicate key makes Dictionary.Add throw.
        /// </summary>
        private void InitThingsOnBase(IEnumerable<IMesh> meshes, IEnumerable<int> indices, IEnumerable<XForm> mats, IEnumerable<IList<IPolyline2>> polylines)    // the number of meshes may not equal to the number of polylines
        {
            indicesAndThingsOnBase = new Dictionary<int, Tuple<IList<IPolyline2>, IMesh, XForm>>();

            if (meshes != null)
            {
                var triSetPolys = new List<IList<IPolyline2>>();
                for (int index = 0; index < meshes.Count(); index++)
                {
                    var trisetCurr = meshes.ElementAt(index);

                    List<IPolyline2> lstPoly = trisetCurr == null ? new List<IPolyline2>() : new MeshDiagnosis(trisetCurr).GetBadContour().ToList();
                    if (polylines != null && polylines.ElementAt(index) != null) lstPoly = new List<IPolyline2>(polylines.ElementAt(index));

                    triSetPolys.Add(lstPoly);
                }

                polylines = triSetPolys;
            }

            if (indices == null || ( indices.Count() != polylines.Count()))
            {
                var indListDef = new List<int>();
                for (int i = 0; i < polylines.Count(); i++) indListDef.Add(i);

                indices = indListDef;
            }

            if (mats == null || ( mats.Count() != polylines.Count()))
            {
                var lstXFormDef = new List<XForm>();
                for (int i = 0; i < polylines.Count(); i++) lstXFormDef.Add(new XForm());

                mats = lstXFormDef;
            }

            for (int i = 0; i < polylines.Count(); i++)      
                indicesAndThingsOnBase.Add(indices.ElementAt(i), 
                                                Tuple.Create(polylines.ElementAt(i), 
                                                                (meshes != null && i < meshes.Count()) ? meshes.ElementAt(i) : MeshAndPolylineTool.CreateEmptyMesh(),
                                                                mats.ElementAt(i)));

            // Only clears the cache; the border is rebuilt on next read.
            ActiveBorder = null;
        }

        #endregion

        #endregion

        /// <summary>
        /// Runs only when there is one trace polyline per object, pairing them by position in
        /// dictionary order. Null or empty entries, and objects with a null matrix, give empty
        /// polylines so positions stay aligned.
        /// </summary>
        private void UpdatePolylinesToTrace()
        {
            if (polysToTraceBfTransMat.Count != indicesAndThingsOnBase.Count) return;

            var lstPolys = new List<IPolyline2>();
            for(int indToothIter = 0; indToothIter < polysToTraceBfTransMat.Count; indToothIter++)
            {
                var polyBfTrans = polysToTraceBfTransMat[indToothIter];

                if (polyBfTrans == null || polyBfTrans.Count == 0)
                {
                    lstPolys.Add(new Polyline(new List<HVector>(), 0f));
                    continue;
                }

                XForm matCurr = indicesAndThingsOnBase.ElementAt(indToothIter).Value.Item3;
                lstPolys.Add( matCurr == null ? new Polyline(new List<HVector>(), polyBfTrans.Tolerance) : new Polyline(polyBfTrans.Select(pt => matCurr * pt), polyBfTrans.Tolerance));
            }


            polysToTraceAftTransMat = lstPolys;
        }

        /// <summary>
        /// The setter ignores null or a list whose count differs from the number of objects.
        /// </summary>
        internal IList<IPolyline2> PolylinesToTrace
        {
            get
            {
                return polysToTraceAftTransMat;  
            }

            set
            {
                if (value == null || value.Count != indicesAndThingsOnBase.Count) return;
                polysToTraceBfTransMat = value.ToList();
                
                UpdatePolylinesToTrace();
            }
        }
 
        #region "From Knots"

        /// <summary>
        /// For each object the longest placed loop gives a base curve parameter t0 from its
        /// centroid and a height: its lowest distance above the base plane minus heightAdj, never
        /// below FiveAxisTracer.Limit_Z. Corners blend the width and bottom boundaries at t0 by
        /// parametersOnWidth (0.5 takes the midpoint); the buccal corner is capped at that height.
        /// Consecutive corner pairs become closed quadrilaterals, with the first and last objects'
        /// loops added at the ends.
        /// </summary>
        internal IList<IPolyline2> GetSubgingivalPolylinesToTrace(double heightAdj = 0.0, double[] parametersOnWidth = null)
        {
            if (parametersOnWidth == null || parametersOnWidth.Length != 2) parametersOnWidth = new double[] { 0.5, 0.5 };

            var indCentral = indicesAndThingsOnBase.Keys.ElementAt(indicesAndThingsOnBase.Count / 2);
            var lineSegsOrg = new List<LineSeg>();
            var cornerPoints = new Dictionary<int, IPolyline2>();

            foreach (var ind in indicesAndThingsOnBase.Keys)
            {
                var borderline = this[ind];

                cornerPoints.Add(ind, borderline.Count == 0 ? new Polyline(new List<HVector>(), MathLib.Criteria.MeshConstructionTolerance) : borderline.OrderByDescending(ln => ln.Length).First());
            }

            foreach (var ind in cornerPoints.Keys)
            {
                if (cornerPoints[ind] == null || cornerPoints[ind].Count == 0)
                {
                    lineSegsOrg.Add(new LineSeg(new HVector(), new HVector()));
                    continue;
                }

                HVector ptAvgAtCorner = OtherTools.GetAverageHVector(cornerPoints[ind]);

                double heightCurr = cornerPoints[ind].Select(pt => BasePlane.DistanceTo(pt)).Min();
                // With a lowest distance of 5 and heightAdj 1 the height is 4, provided 5 exceeds
                // 1 plus Limit_Z; otherwise the height is Limit_Z.
                heightCurr = heightCurr > heightAdj + FiveAxisTracer.Limit_Z ? heightCurr - heightAdj : FiveAxisTracer.Limit_Z;
                double t0 = GetTOnBaseCurve(ptAvgAtCorner);

                var cornersOnBounds = new List<HVector>();

                foreach (BoundarySide nSide in Enum.GetValues(typeof(BoundarySide)))
                {
                    if (nSide == BoundarySide.Buccal)
                    {
                        var ptElevation = parametersOnWidth[(int)nSide] * (MathLib.HVector)GetBoundaryCurve(BoundaryType.Width, nSide).GetPoint(t0)
                                                + (1.0 - parametersOnWidth[(int)nSide]) * (MathLib.HVector)GetBoundaryCurve(BoundaryType.Bottom, nSide).GetPoint(t0);

                        cornersOnBounds.Add(heightCurr > BasePlane.DistanceTo(ptElevation) ? ptElevation : BasePlane.Project(ptElevation) + heightCurr * BasePlane.Normal);
                        continue;
                    }

                    cornersOnBounds.Add(parametersOnWidth[(int)nSide] * (MathLib.HVector)GetBoundaryCurve(BoundaryType.Width, nSide).GetPoint(t0)
                                            + (1.0 - parametersOnWidth[(int)nSide]) * (MathLib.HVector)GetBoundaryCurve(BoundaryType.Bottom, nSide).GetPoint(t0));
                }

                // The middle object by position is merged with the one before it: the previous
                // segment is replaced by the average of both.
                if (ind == indCentral)
                {
                    var segCentral = lineSegsOrg.Last();
                    lineSegsOrg.Remove(segCentral);
                    lineSegsOrg.Add(new LineSeg(0.5 * (cornersOnBounds.First() + segCentral.Org), 0.5 * (cornersOnBounds.Last() + segCentral.Dest)));
                }
                else lineSegsOrg.Add(new LineSeg(cornersOnBounds.First(), cornersOnBounds.Last()));
            }

            var lineSegs = new List<IPolyline2>();
            for (int i = 1; i < lineSegsOrg.Count; i++)
            {
                List<HVector> ptsClosed = new List<HVector> { lineSegsOrg[i - 1].Org, lineSegsOrg[i].Org, lineSegsOrg[i].Dest, lineSegsOrg[i - 1].Dest };
                PolylineFactory temp = new PolylineFactory(new BoundingBox(ptsClosed), MathLib.Criteria.MeshConstructionTolerance);
                temp.AddLoop(ptsClosed);
                lineSegs.Add(temp.Close().First());
            }

            lineSegs.Insert(0, cornerPoints.First().Value);
            lineSegs.Add(cornerPoints.Last().Value);

            return lineSegs;
        }

        private IList<IPolyline2> GetCorrespondingPolylines(PolylinePurpose purposeCurr)
        {
            return purposeCurr == PolylinePurpose.GingivaSynthesis ? ActiveBorder : PolylinesToTrace;
        }
        #endregion


        /// <summary>
        /// Type -1 selects the base curve. Counts below 2 fall back to 6 points spread evenly
        /// between the start and end parameters: start 0.1 and end 0.6 give 0.1, 0.2 up to 0.6.
        /// </summary>
        internal IList<HVector> GetCurveInformationPoints(int typeBoundary = -1, BoundarySide sideBoundary = BoundarySide.Buccal, int numPts = -1)
        {
            var curve = GetBoundaryCurve((BoundaryType)typeBoundary, sideBoundary);

            if (numPts < 2) numPts = DefaultNumInformationPts;
            var tClosest = GetStartAndEndPositions(PolylinePurpose.GingivaSynthesis);

            var ptsOrg = new List<HVector>();
            double stepReg = (tClosest.Last() - tClosest.First()) / (numPts - 1);
            for (double ind = 0; ind < numPts; ind++) ptsOrg.Add(curve.Position(tClosest[0] + ind * stepReg));

            return ptsOrg;
        }

        /// <summary>
        /// Six points give 72 bytes of floats; two 0.0f values pad the header to 80.
        /// </summary>
        internal byte[] GetHeaderToSaveWithSTL(XForm matTrans = null)
        {

            if (matTrans == null) matTrans = new XForm();

            var virtualInformation = new List<HVector>(GetCurveInformationPoints().Select(pt => matTrans * pt).ToList());

            var listByte = new List<byte>(ConvertPtInfoIntoBytes(virtualInformation));

            while (listByte.Count < HeaderLength)  listByte.AddRange(BitConverter.GetBytes(0.0f));   // 0.0f for filling virtual information, NAN for STL information

            return listByte.ToArray();      
        }

        /// <summary>
        /// Reads up to 80 bytes from the stream's current position; unread bytes stay zero.
        /// </summary>
        internal static IList<HVector> GetHVectorInfoFromHeader(FileStream toRead)
        {
            var temp = new byte[HeaderLength];
            int numByteRead = toRead.Read(temp, 0, temp.Length);

            return ConvertBytesToPtInfo(temp);
        }

        /// <summary>
        /// Writes X, Y, Z of each point as single-precision floats, skipping W, so values lose
        /// double precision.
        /// </summary>
        internal static IList<byte> ConvertPtInfoIntoBytes(IList<HVector> infoToConvert)
        {
            List<byte> bytesConverted = new List<byte>();
            foreach (var pt in infoToConvert)
                foreach (AxisDir dir in Enum.GetValues(typeof(AxisDir)))
                {
                    if (dir == AxisDir.W) continue;
                    bytesConverted.AddRange(BitConverter.GetBytes(Convert.ToSingle(pt[dir])));
                }

            return bytesConverted.ToArray();
        }

        /// <summary>
        /// Reads floats until the first NaN and groups them in threes with W set to 1, dropping an
        /// incomplete group. An 80-byte header holds 20 floats, so 6 points are read and the 2
        /// padding floats are dropped.
        /// </summary>
        internal static IList<HVector> ConvertBytesToPtInfo(byte[] bytesToConvert)
        {
            var sizeOfSingle = BitConverter.GetBytes(0.0f).Length;

            var dblValues = new List<double>();

            for (int i = 0; i < bytesToConvert.Length / sizeOfSingle; i++)
            {
                var temp = BitConverter.ToSingle(bytesToConvert, i * sizeOfSingle);

                if (Double.IsNaN(temp)) break;

                dblValues.Add(temp);
            }

            var infoVectors = new List<HVector>();
            for (int i = 0; i < dblValues.Count / 3; i++) infoVectors.Add(new HVector(dblValues[3 * i + 0], dblValues[3 * i + 1], dblValues[3 * i + 2], 1));

            return infoVectors;
        }



        #endregion

        #region "Bug Fix"
        private bool toScalePoly = true;
        /// <summary>
        /// A change only clears the active border so it is rebuilt with or without scaling.
        /// </summary>
        public bool ToScalePolylines
        {
            get { return toScalePoly; }

            set
            {
                if (value == toScalePoly) return; // no need to do anything if the value is the same

                toScalePoly = value;
                ActiveBorder = null;
            }
        }

        /// <summary>
        /// Axis the scaling is aligned to: 1.5 along it and 1.03 across it.
        /// </summary>
        internal static readonly HVector ScaleRefAxis = new HVector(0, 0, 1.0, 1);
        internal static readonly double ScaleOverZ = 1.5;
        internal static readonly double ScaleOverOtherAxes = 1.03;

        /// <summary>
        /// Rotates about alongDir crossed with Z by the angle between them, which brings alongDir
        /// onto Z. It then scales 1.5 along Z and 1.03 across, rotates back, and centres everything
        /// on ptCentre, giving the stretch along alongDir.
        /// </summary>
        internal static XForm GetRepositionAndScaleMatrix(HVector alongDir, HVector ptCentre)
        {
            var dirPerp = alongDir.Cross(ScaleRefAxis);
            var angle = alongDir.IncludedAngle(ScaleRefAxis);

            return XForm.Translate(ptCentre) * XForm.Rotate(dirPerp, -angle) * XForm.Scale(ScaleOverOtherAxes, ScaleOverOtherAxes, ScaleOverZ) * XForm.Rotate(dirPerp, angle) * XForm.Translate(-ptCentre);
        }

        /// <summary>
        /// Stretches a loop about its centroid. The direction is the loop normal, if it tilts more
        /// than 20 degrees from the base normal, otherwise the base normal. The loop is then raised
        /// by 0.15 times its extent in that direction, 0.6 for an extent of 4. Only the first loop
        /// PolylineFactory returns is kept.
        /// </summary>
        internal IPolyline2 GetAdjustedContour_Scale(IPolyline2 polyOrg)
        {
            if (polyOrg == null || polyOrg.Count == 0) return polyOrg;

            HVector avgNormal = polyOrg.Normal.Dot(BasePlane.Normal) < 0 ? -polyOrg.Normal : polyOrg.Normal;
            double angle = avgNormal.IncludedAngle(BasePlane.Normal) * Criteria.RadianToDegree;
            HVector dirElevation = angle > 20.0 ? avgNormal.Normal : BasePlane.Normal;
            Plane plnElevation = new Plane(dirElevation, polyOrg.First());

            var distances = polyOrg.Select(pt => plnElevation.DistanceTo(pt));
            double heightCurr = distances.Max() - distances.Min();

            HVector ptCentre = OtherTools.GetAverageHVector(polyOrg);
            var mat = XForm.Translate(0.15 * heightCurr * dirElevation) * GetRepositionAndScaleMatrix(dirElevation, ptCentre);

            var poly = polyOrg.Select(pt => mat * pt).ToList();

            BoundingBox box = new BoundingBox(poly);
            var polyFactory = new PolylineFactory(box, polyOrg.Tolerance);
            polyFactory.AddLoop(poly);

            var result = polyFactory.Close();

            return result.First();
        }
        #endregion

        #region "Split from Tracing.cs, for compatibility"

        internal int SpaceFromContact { get; set; }
        internal int RangeForSlit { get; set; }

        /// <summary>
        /// Meshes in their own coordinates for every key, including extracted ones.
        /// </summary>
        internal IDictionary<int, IMesh> GetIndicesAndInitialCrowns()
        {
            var result = new Dictionary<int, IMesh>();

            foreach( var ind in indicesAndThingsOnBase.Keys)
            {                
                result.Add(ind, indicesAndThingsOnBase[ind].Item2);
            }

            return result;
        }

        /// <summary>
        /// Placed mesh box centres for objects with a matrix and a non-empty mesh.
        /// </summary>
        internal IDictionary<int, HVector> GetObjectCentresExcludingEdentulous()
        {
            Dictionary<int, HVector> idxAndObjCentre = new Dictionary<int, HVector>();

            var dictTransform = Alignment;

            foreach (int ind in dictTransform.Keys)
                if (indicesAndThingsOnBase[ind].Item2.NumOfPoints != 0)  idxAndObjCentre.Add(ind, dictTransform[ind] * indicesAndThingsOnBase[ind].Item2.ExtendBox.Center);

            return idxAndObjCentre;
        }

        internal static float AssessToleranceForMeshConstruction(BoundingBox container)
        {
            // From the container's UpperRight and LowerLeft, they precisely set up the box.
            // Thus, x => y => z decides the construction unit and its tolerance.
            var maxVal = 0.0;
            // Maximum absolute X, Y or Z among both box corners, times 2 times SingleEpsilon; a
            // largest coordinate of 50 gives 100 times SingleEpsilon.
            var ptsInBack = new HVector[] { container.UpperRight, container.LowerLeft } ;
            foreach (var pt in ptsInBack)
            {
                for (int i = 0; i < 3; i++) if (Math.Abs(pt[(AxisDir)i]) > maxVal) maxVal = Math.Abs(pt[(AxisDir)i]);
            }
        
            return Convert.ToSingle(maxVal) * 2.0f * BrileDor.MathLib.Constants.SingleEpsilon;
            
        }

        #endregion
    }


}
