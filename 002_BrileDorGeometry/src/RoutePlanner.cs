/*
 * Plans staged movements for a set of tooth meshes, taking each from its starting pose to a
 * destination pose given as a matrix, and outputs a list of routes whose increments are bounded
 * through DistanceMaxInStep and AngleMaxInStep. Construction first places the meshes at
 * destination and fits a base curve and normal to them. It then divides the curve into contact
 * parameters, trims each tooth against planes at those contacts and derives three axes per tooth.
 * GetFullRoute repeats rounds in which each tooth, in a chosen order, is offered a next pose by
 * AssessMatrixAt; a colliding proposal falls back to separation, tracing, expansion or retreat,
 * and Retuck and packing fill the gaps. Collision checks pair a quick wall test on the axes with a
 * cached mesh detector per pair. Two parallel paths exist: one holds poses as XForm matrices, the
 * other as DisplacementOrganizer values converted through one TransformationMapper per tooth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

// alias
using MeshLibIMesh = BrileDor.Geometry.MeshLib.IMesh;
using MeshLibIMeshLite = BrileDor.Geometry.MeshLib.IMeshLite;
using MathLibHVector = BrileDor.MathLib.HVector;
using MathLibXForm = BrileDor.MathLib.XForm;
using MathLibLineSeg = BrileDor.MathLib.LineSeg;
using MathLibMatrixProcessor = BrileDor.MathLib.MatrixProcessor;
using MathLibPlane = BrileDor.MathLib.Plane;
using MathLibQuaternion = BrileDor.MathLib.Quaternion;
using MathLibLine = BrileDor.MathLib.Line;
using MathLibNurbsCurve = BrileDor.MathLib.NurbsCurve;
using Criteria = BrileDor.MathLib.Criteria;
using Utility = BrileDor.Tools.Utility;

namespace BrileDor.Geometry
{
    #region Route Planner
    /// <summary>
    /// RoutePlanner provides at its end a complete route consist of transformation matrices that take a list of included tooth movements from their initial set-up positions to the set-up destination.
    /// </summary>
    public class RoutePlanner
    {
        /// <summary>
        /// The options for planning a direct path from in setup set to destined set. 
        /// RouteGenerator applies these options is not to better know each teeth topology.
        /// </summary>
        public enum PlanningOptions 
        {
            /// <summary>
            /// Fastest Route lists out a route that effectively takes in less movement as feasible at each step of tooth retraction. 
            /// When the tooth ahead blocks the path of tooth behind, the package of the two teeth dives in between of destined teeth of the package.
            /// </summary>
            FastestRoute = 0,
            /// <summary>
            /// Keep Closely Packed lists out a route that maintain the proximity of teeth locations at any retraction step.
            /// Therefore, routes made by this option has a greater number of steps compared with the fastest route option.
            /// </summary>
            KeepCloselyPacked
        }

        /// <summary>
        /// The options for axis types to be modified in an array for final axial connecting ligature.
        /// </summary>
        public enum AxisType
        {
            /// <summary>
            /// Meso-distal axis that connects geometrical centres at contact points, aka axial walls axis.
            /// </summary>
            DistalMesial,
            /// <summary>
            /// Bucca-lingual axis that links the centre point of the DM-axis and the lative vector with DM-axis and notmal vector.
            /// </summary>
            BuccalLingual,
            /// <summary>
            /// Meso-distal axis adjusted to destined sets so as to be connected when fails to.
            /// </summary>
            DistalMesialAdjustedToTrimmed
        }

        /// <summary>
        /// Target point on which the tooth _teeth is rotated.
        /// </summary>
        public enum RotationCenter
        {
            /// <summary>
            /// Rotation is contrived at the point on the tooth that has most displacement required in between robot motions.
            /// </summary>
            MostDisp=0,
            /// <summary>
            /// Rotation takes place at the toothtip with more space in between its neighbouring teeth.
            /// </summary>
            MoreSpacious,
            /// <summary>
            /// Rotation heads towards the toothtip with less space in between its neighbouring teeth.
            /// </summary>
            LessSpacious,
            /// <summary>
            /// Rotation is led by the centre of the bounding box.
            /// </summary>
            BoundingBoxCenter
        }

        /// <summary>
        /// Delegate method called for teeth assignment at destination.
        /// </summary>
        /// <param name="ind">Index denotes the tooth to be manipulated its topology according to assigned method to tooth order.</param>
        private delegate void TrimMethod(int ind);
        /// <summary>
        /// Trimming strategy applied to one tooth index. The constructors set it to
        /// TrimWithBaseCurvePlane, and GetAxes and the TrimmingPlanePlay setter call it. Both
        /// methods that can be assigned here update this[index] and meshesDestined[index], and the
        /// code that follows reads both.
        /// </summary>
        private TrimMethod methodToTrimCurr; // to_trim_topology
        /// <summary>
        /// Method to decide the order in which teeth are going to be connected, i.e. "tucked-in".
        /// </summary>
        /// <param name="keeperActive">A reference to the object, assumed the generic type of XForm</param>
        /// <returns>A list of indices of teeth ordered in the sequence they are going to be tucked in.</returns>
        private delegate int[] TuckInOrderMethod(Keeper<MathLibXForm> keeperActive);
        /// <summary>
        /// Ordering strategy used by TuckInRoute and at the end of GetFullRoute_XFormBased when no
        /// explicit order is given. The constructors set it to GetTuckInOrder_WithMaximalDisp.
        /// </summary>
        private TuckInOrderMethod methodTuckInActive; // to_order_tuck_in
        /// <summary>
        /// Method to get the translation by which a tooth is packed in the given route.
        /// </summary>
        /// <param name="routeCurr">Positions of all teeth in the route.</param>
        /// <param name="indItem">Index of tooth to be packed.</param>
        /// <returns>Translation to pack the tooth.</returns>
        internal delegate MathLibHVector PackMethod(IList<MathLibXForm> routeCurr, int indItem);
        /// <summary>
        /// Packing strategy that PackRoute calls once per tooth. RoutePlanOption switches it
        /// between PackTooth_DirectPath and PackTooth_ClosePack.
        /// </summary>
        internal PackMethod methodToPack;

        #region Properties

        #region Extended Properties

        /// <summary>
        /// Method for strategy in tooth retraction.
        /// </summary>
        public PlanningOptions RoutePlanOption
        {
            get
            {
                // The option is not stored on its own. It is read back by comparing the delegate,
                // so any packer other than PackTooth_ClosePack reports FastestRoute.
                if (methodToPack == PackTooth_ClosePack)
                    return PlanningOptions.KeepCloselyPacked;
                else return PlanningOptions.FastestRoute;
            }
            set
            {
                // FastestRoute, and any value other than KeepCloselyPacked, selects the
                // direct-path packer.
                if (value == PlanningOptions.KeepCloselyPacked)
                    methodToPack = PackTooth_ClosePack;
                else methodToPack = PackTooth_DirectPath;
            }
        }
        /// <summary>
        /// Clearance in between two teeth trimmed at destination.
        /// </summary>
        public double TrimmingPlanePlay 
        {
            get
            {
                return playTrimmingPlane;
            }
            set
            {
                // A negative play is clamped to zero, the same rule the constructors apply.
                playTrimmingPlane = (value < 0.0) ? 0.0 : value;
                // Changing the play re-trims every tooth. With TrimWithBaseCurvePlane the trim
                // starts from meshesUnprocessed rather than the current mesh, so a smaller play
                // can restore triangles that a larger one removed. Each result goes through the
                // indexer, which rebuilds the tooth's tree and mapper and drops its cached
                // detectors.
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                {
                    methodToTrimCurr(ii);
                    // Only the adjusted distal-mesial axis depends on the trimmed destination
                    // mesh, so it alone is recomputed. The other two axes keep their values from
                    // construction.
                    axesAtDest[ii][(int)AxisType.DistalMesialAdjustedToTrimmed] = ExtendAxialTips(
                        AdjustSegmentToBoundMesh(meshesDestined[ii], axesAtDest[ii][(int)AxisType.DistalMesial]),
                        multiplierAxialAdjustOverEdgeLength * lengthEdgeAvg);
                }
            }
        }
        /// <summary>
        /// Clearance used by TrimWithPlanesDefinedWithBaseCurve: a triangle is dropped when any of
        /// its vertices lies within this distance of either trimming plane, or beyond that plane.
        /// </summary>
        double playTrimmingPlane;
        /// <summary>
        /// Maximal translation distance in single retraction step.
        /// </summary>
        public double DistanceMaxInStep
        {
            get { return distLimitStep; }
            set
            {
                distLimitStep = value;
                // Rebuilds processorMatrix so later increments use the new limit; the angle setter
                // does the same.
                UpdateMatrixProcessor(); 
            }
        }
        private double distLimitStep;
        /// <summary>
        /// Maximal rotation distance in single retraction step.
        /// </summary>
        public double AngleMaxInStep
        {
            get { return angLimitStep; }
            set 
            {
                angLimitStep = value;
                UpdateMatrixProcessor(); 
            }   
        }
        private double angLimitStep;
        /// <summary>
        /// List of ordered pairs of mesh and transformation matrix of all orthodontic movements.
        /// Destined mesh without any transformation is included also for a bypass while transformation takes place.
        /// </summary>
        internal List<Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>> listMeshesAndMats;
        
        /// <summary>
        /// When set, GetFullRoute first runs ClearInitialCollision. That method trims open-edge
        /// triangles from teeth that collide when every tooth is given a default XForm.
        /// </summary>
        public bool ToClearInitialCollision
        {
            get { return flagClearInitCollision; }
            set { flagClearInitCollision = value; }
        }
        bool flagClearInitCollision;

        /// <summary>
        /// Centre of rotation applied in each increment.
        /// </summary>
        public RotationCenter IncrementRotCenter
        {
            get { return centerRot; }
            set { centerRot = value; }
        }
        #endregion
        /// <summary>
        /// Item1 of each entry is the tooth's current mesh in its starting pose, possibly trimmed.
        /// The protected setter is the one place in this class that fills Item3 and mappers with
        /// real values, so trims go through it.
        /// </summary>
        public MeshLibIMesh this[int indItem]
        {
            get { return listMeshesAndMats[indItem].Item1; }
            protected set
            {
                // Tuples are immutable, so a new one is built. It keeps the destination matrix and
                // pairs the new mesh with a fresh OBB tree.
                Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree> tupleNew = new Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>(
                    value, listMeshesAndMats[indItem].Item2, new BrileDor.Geometry.TreeStructure.ObbTree(value));
                listMeshesAndMats.RemoveAt(indItem);
                listMeshesAndMats.Insert(indItem, tupleNew);

                // The mapper is rebuilt around the new mesh's box centre. A mapper entry stays
                // null until its item passes through this setter; the constructors make every item
                // do so by trimming each tooth in GetAxes.
                mappers.RemoveAt(indItem);
                mappers.Insert(indItem, new TransformationMapper(value, listMeshesAndMats[indItem].Item2, value.ExtendBox.Center));

                // Cached detectors hold the old mesh and tree, so every key that pairs this item
                // is removed. GetObjectCollisionDetector rebuilds them when next asked.
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                {
                    int key = GetDetectorKey(ii, indItem);
                    detectors.Remove(key);
                }
            }
        }
        /// <summary>
        /// List of trimmed meshes at destination.
        /// </summary>
        public IList<MeshLibIMesh> MeshesTrimmed
        { 
            get 
            { 
                // Returns a new list on each call, so changes to it do not reach the planner.
                return listMeshesAndMats
                    .Select<Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>, MeshLibIMesh>(tpl => tpl.Item1)
                    .ToList(); 
            }
        }
        #endregion
        #region Fields and Constructors
        #region Local fields
        /// <summary>
        /// Per-tooth meshes placed at destination. They start as the transformed input and are
        /// later replaced by the trimmed versions that the trim methods write. They feed the base
        /// curve in the first constructor and all axis fitting.
        /// </summary>
        internal List<MeshLibIMesh> meshesDestined; // to_aligned_topology; to_transformed_topology
        /// <summary>
        /// Untrimmed input meshes in their starting pose. TrimWithPlanesDefinedWithBaseCurve and
        /// GetExtremeTValues always read these, so repeated trimming starts from the same geometry.
        /// </summary>
        private List<MeshLibIMesh> meshesUnprocessed; // to_initial_topology

        /// <summary>
        /// Per-tooth pivot used when IncrementRotCenter is MostDisp; InitListOfMostDisplacedPts
        /// rebuilds the whole list each time it runs.
        /// </summary>
        [Obsolete]
        private List<MathLibHVector>ptsMostDisplaced;

        /// <summary>
        /// Curve parameters of the contact points, one more than the number of teeth: tooth ii lies
        /// between entries ii and ii+1.
        /// </summary>
        internal List<double> tsPtConnection;
        /// <summary>
        /// Per-tooth axes at destination; each array is indexed by AxisType.
        /// </summary>
        private List<MathLibLineSeg[]> axesAtDest;
        /// <summary>
        /// Cached pairwise mesh detectors keyed by GetDetectorKey, so one entry serves both orders
        /// of a pair.
        /// </summary>
        internal Dictionary<int, BrileDor.Geometry.CollisionDetection.MeshDetector> detectors;
        /// <summary>
        /// Produces the per-step increments. It is rebuilt whenever either step limit changes and
        /// is swapped out for a moment inside AssessMatrixAt.
        /// </summary>
        internal MathLibMatrixProcessor processorMatrix;
        /// <summary>
        /// Base curve fitted at destination by GetBaseNormalAndCurve. Trimming planes, axes and
        /// expansion directions are all built from it and from norDestined.
        /// </summary>
        internal MathLibNurbsCurve crvDestined;
        internal MathLibHVector norDestined;
        /// <summary>
        /// Average box-diagonal length and average edge length over the input meshes. lengthEdgeAvg
        /// scales how far the axis ends are extended.
        /// </summary>
        internal double dimensionObjAvg;
        internal double lengthEdgeAvg;
        private RotationCenter centerRot;
        /// <summary>
        /// One mapper per tooth, null until the indexer setter replaces that tooth's mesh.
        /// </summary>
        internal List<TransformationMapper> mappers;
        #endregion
        #region Local props and methods

        /// <summary>
        /// For each tooth, asks MatrixProcessor for the vertex that moves farthest under its
        /// destination matrix and stores that vertex. When the largest displacement is zero, the
        /// box centre is stored instead.
        /// </summary>
        [Obsolete]
        private void InitListOfMostDisplacedPts()
        {
            ptsMostDisplaced = new List<MathLibHVector>();
            uint indPtMaxDisp;
            uint indT;
            for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
            {
                double maxDist = MathLibMatrixProcessor.GetExtremeDisplaceInd(this[ii],
                    listMeshesAndMats[ii].Item2, out indPtMaxDisp, out indT, null);
                if (maxDist != 0)
                    ptsMostDisplaced.Add(this[ii][indPtMaxDisp]);
                else ptsMostDisplaced.Add(listMeshesAndMats[ii].Item1.ExtendBox.Center);
            }
        }

        /// <summary>
        /// Builds the poses of all teeth at step nStep from per-tooth matrix sequences of unequal
        /// length; a shorter sequence holds its last matrix. For lengths 3 and 5 at step 4, the
        /// first tooth uses its index 2 and the second its index 4.
        /// </summary>
        internal static List<MathLibXForm> GetMatricesAtStep(List<MathLibXForm[]> matsAllStep, int nStep)
        {
            List<MathLibXForm> routeAtNStep = new List<MathLibXForm>();

            foreach (MathLibXForm[] matsCurrItem in matsAllStep)
            {
                if (matsCurrItem.Length > nStep)
                    routeAtNStep.Add(matsCurrItem[nStep]);
                else routeAtNStep.Add(matsCurrItem.Last());
            }

            return routeAtNStep;
        }

        /// <summary>
        /// Maps a tooth's starting-pose axes through matTransform, giving its axes at any pose for
        /// the wall test.
        /// </summary>
        internal MathLibLineSeg[] TransformAxes(int indObj, MathLibXForm matTransform)
        {
            MathLibLineSeg[] axesOrg = GetAxesAtInitialPos(indObj);
            return axesOrg.Select<MathLibLineSeg, MathLibLineSeg>(
                seg => new MathLibLineSeg(matTransform * seg.Org, matTransform * seg.Dest)).ToArray();
        }

        /// <summary>
        /// Copies the mesh triangle by triangle with each vertex transformed, adding triangles in
        /// the source's order. The new mesh is created from the source's box.
        /// </summary>
        internal static MeshLibIMesh TransformMesh(MeshLibIMesh meshOrg, MathLibXForm matTransform)
        {
            MeshLibIMesh meshRet = BrileDor.Geometry.DataAccess.MeshFactory.MakeMesh(meshOrg.ExtendBox, 0.0f);

            for (uint ii = 0; ii < meshOrg.NumOfTriangles; ii++)
                meshRet.AddTriangle(matTransform * meshOrg[ii, 0], matTransform * meshOrg[ii, 1], matTransform * meshOrg[ii, 2]);

            meshRet.Close();
            return meshRet;
        }
        /// <summary>
        /// Returns a unit vector in the base plane that is perpendicular to the curve at the point
        /// nearest the tooth centre. It is oriented so that a step along it does not move the
        /// centre closer to the midpoint of the curve's two end points.
        /// </summary>
        public MathLibHVector GetExpansionDirection(int indItem, MathLibXForm matCurr)
        {
            MeshLibIMesh meshTarget = this[indItem];
            MathLibHVector ptTargetCenter = matCurr * meshTarget.ExtendBox.Center;
            MathLibHVector ptMidTrimmed = 0.5 * (crvDestined.Position(0.0) + crvDestined.Position(1.0));
           
            double parTarget;
            crvDestined.DistanceTo(ptTargetCenter, out parTarget);
            MathLibHVector ptCrv;
            crvDestined.d1Position(parTarget, out ptCrv, out MathLibHVector vTan);
            // The tangent crossed with the base normal lies in the base plane; the next line
            // normalises it.
            MathLibHVector dirExpand = vTan.Cross(norDestined);
            dirExpand /= dirExpand.Length;
            // If a unit step along the candidate brings the centre closer to that midpoint, the
            // direction points inward and is flipped.
            if ((ptMidTrimmed - ptTargetCenter).Length > (ptMidTrimmed - (ptTargetCenter + dirExpand)).Length)
                dirExpand *= -1.0;
            return dirExpand;
        }

        #endregion
        #region Local constants

        /// <summary>
        /// Fraction of a step limit that serves as the stopping tolerance of the trace loops and as
        /// the step of the separation search. For a limit of 1.0, the tolerance is 0.05.
        /// </summary>
        internal static double RatioTraceOverIncrementLimit = 0.05;
        /// <summary>
        /// Multiplied by lengthEdgeAvg to give how far each axis end is pushed out by
        /// ExtendAxialTips.
        /// </summary>
        internal static double multiplierAxialAdjustOverEdgeLength = 0.005;
        /// <summary>
        /// Upper bound on the number of rounds in both GetFullRoute variants.
        /// </summary>
        internal static int MaximalNoOfRoute = 50;
        /// <summary>
        /// Fraction of DistanceMaxInStep that a packing move may use: with a limit of 1.0, a tooth
        /// is packed by at most 0.6.
        /// </summary>
        internal static double RatioPackOverIncrementLimit = 0.6;

        #endregion
        #endregion

        #region Constructors
        /// <summary>
        /// Takes meshes in their starting pose and matrices to their destination, paired by
        /// position. Both sequences are read with ElementAt, so matsGiven needs at least as many
        /// entries as meshesGiven.
        /// </summary>
        public RoutePlanner(IEnumerable<MeshLibIMesh> meshesGiven, IEnumerable<MathLibXForm> matsGiven, double playTrimmingGiven = 0.0)
        {
            methodToTrimCurr = TrimWithBaseCurvePlane;
            Utility.DebugWriteLine(string.Format("Method to trim mesh at destination {0}", nameof(TrimWithBaseCurvePlane)));
            methodTuckInActive = GetTuckInOrder_WithMaximalDisp;

            // Assigning the property sets methodToPack to the direct-path packer.
            RoutePlanOption = PlanningOptions.FastestRoute; 
            centerRot = RotationCenter.BoundingBoxCenter;

            // used in processor
            distLimitStep = Criteria.MaxMovementDistance;
            angLimitStep = Criteria.MaxMovementRadian;

            listMeshesAndMats = new List<Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>>();
            mappers = new List<TransformationMapper>();
            meshesUnprocessed = new List<MeshLibIMesh>(meshesGiven);
            meshesDestined = new List<MeshLibIMesh>();

            detectors = new Dictionary<int, BrileDor.Geometry.CollisionDetection.MeshDetector>();

            // Built with the default limits before any geometry exists, since the processor only
            // takes the two limits.
            UpdateMatrixProcessor();

            // set dimensionAverage
            dimensionObjAvg = 0.0;
            lengthEdgeAvg = 0.0;

            // Each pass adds one tuple with a null OBB tree and a null mapper. Both are filled
            // later, when GetAxes trims the tooth through the indexer.
            for (int ii = 0; ii < meshesGiven.Count(); ii++)
            {
                BrileDor.Geometry.Utilities.TriSetQuery triQry = 
                    new BrileDor.Geometry.Utilities.TriSetQuery(meshesGiven.ElementAt(ii));
                lengthEdgeAvg += triQry.GetAvgEdgeLength();

                dimensionObjAvg += meshesGiven.ElementAt(ii).ExtendBox.Dimension.Length;

                listMeshesAndMats.Add(new Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>(
                    meshesGiven.ElementAt(ii), matsGiven.ElementAt(ii), null));

                mappers.Add(null);

                meshesDestined.Add(TransformMesh(meshesGiven.ElementAt(ii), matsGiven.ElementAt(ii)));
            }
            // Both averages divide by the mesh count, so an empty input gives NaN here.
            dimensionObjAvg /= meshesGiven.Count();
            lengthEdgeAvg /= meshesGiven.Count();

            playTrimmingPlane = (playTrimmingGiven < 0.0) ? 0.0 : playTrimmingGiven;

            Utility.DebugWriteLine(string.Format("RoutePlanner constructor: avg dim {0:0.00000}, avg edge {1:0.00000}",
                dimensionObjAvg, lengthEdgeAvg));

            // The order matters: the base curve must exist before the contact parameters, and
            // those before the axes, because GetAxes and the trim read crvDestined, norDestined
            // and tsPtConnection.
            GetBaseNormalAndCurve();
            GetContactPointsAndAxes_Connected();
        }

        /// <summary>
        /// Each grouper becomes one planned item whose mesh is its teeth combined. The base curve
        /// is still fitted to the individual teeth at destination.
        /// </summary>
        public RoutePlanner (IEnumerable<ToothGrouper> groupersGiven, double playTrimmingGiven = 0.0)
        {
            methodToTrimCurr = TrimWithBaseCurvePlane;
            Utility.DebugWriteLine(string.Format("Method to trim mesh at destination {0}", nameof(TrimWithBaseCurvePlane)));
            methodTuckInActive = GetTuckInOrder_WithMaximalDisp;

            RoutePlanOption = PlanningOptions.FastestRoute;
            centerRot = RotationCenter.BoundingBoxCenter;

            // used in processor
            distLimitStep = Criteria.MaxMovementDistance;
            angLimitStep = Criteria.MaxMovementRadian;

            UpdateMatrixProcessor();
            List<MeshLibIMesh> destinedForBaseGenerator = null;
            listMeshesAndMats = new List<Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>>();
            mappers = new List<TransformationMapper>();
            
            (List<MeshLibIMesh> mutatedMeshes, List<MathLibXForm> matsToDestined) = ToothGrouper.GetMeshesForRoutePlannerAndBaseGenerator(groupersGiven, out destinedForBaseGenerator);
            // From here on the combined meshes act as the starting meshes, index-aligned with
            // matsToDestined.
            meshesUnprocessed = mutatedMeshes;
            meshesDestined = new List<MeshLibIMesh>();
            
            detectors = new Dictionary<int, BrileDor.Geometry.CollisionDetection.MeshDetector>();

            // set dimensionAverage
            dimensionObjAvg = 0.0;
            lengthEdgeAvg = 0.0;

            for (int ii = 0; ii < meshesUnprocessed.Count; ii++)
            {
                BrileDor.Geometry.Utilities.TriSetQuery triQry
                    = new BrileDor.Geometry.Utilities.TriSetQuery(meshesUnprocessed[ii]);
                lengthEdgeAvg += triQry.GetAvgEdgeLength();
                dimensionObjAvg += meshesUnprocessed[ii].ExtendBox.Dimension.Length;
                listMeshesAndMats.Add(new Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree>(
                    meshesUnprocessed[ii], matsToDestined[ii], null));
                mappers.Add(null);

                meshesDestined.Add(TransformMesh(meshesUnprocessed[ii], matsToDestined[ii]));
            }
            dimensionObjAvg /= meshesUnprocessed.Count();
            lengthEdgeAvg /= meshesUnprocessed.Count();

            playTrimmingPlane = (playTrimmingGiven < 0.0) ? 0.0 : playTrimmingGiven;

            Utility.DebugWriteLine(string.Format("RoutePlanner constructor: avg dim {0:0.00000}, avg edge {1:0.00000}",
                dimensionObjAvg, lengthEdgeAvg));

            // The base curve is fitted to the individual destined teeth from the groupers, not to
            // meshesDestined.
            GetBaseNormalAndCurve(destinedForBaseGenerator);
            GetContactPointsAndAxes_Connected();
        }
        #endregion
        #region Methods

        /// <summary>
        /// Return a string of details in solving up tracking route in steps of retraction.
        /// </summary>
        /// <param name="toDisplayMeshesMats">Flag to return in detail of each mesh and matrix.</param>
        /// <returns>A string initiated with "[ RoutePlanner.ToString() ]" and ends so.</returns>
        public string ToString(bool toDisplayMeshesMats = false)
        {
            StringBuilder sBuild = new StringBuilder();

            sBuild.AppendLine("[ RoutePlanner.ToString() ]");
            sBuild.AppendLine(string.Format("Translation/ rotation maximal step size {0}/ {1:0.000} deg",
                DistanceMaxInStep, AngleMaxInStep * Criteria.RadianToDegree));
            sBuild.AppendLine(string.Format("Rotation centre during increment: {0}", 
                IncrementRotCenter.ToString()));
            sBuild.AppendLine(string.Format("Planning option: {0}",
                RoutePlanOption.ToString()));
            sBuild.AppendLine(string.Format("To clear initial collision: {0}, trimming plane play {1:0.000}",
                ToClearInitialCollision, TrimmingPlanePlay));

            // The flag is part of the loop condition, so per-mesh details are written only when
            // toDisplayMeshesMats is true.
            for (int ii = 0; ii < listMeshesAndMats.Count && toDisplayMeshesMats; ii++)
            {
                Tuple <MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree> tupleCurr = listMeshesAndMats[ii];
                sBuild.AppendLine(string.Format("{0}", ii));
                sBuild.AppendLine(string.Format("BoxDim_{0},{1},{2}" +
                    "Centre_{3},{4},{5}" +
                    "No. of points/triangles_{6,10}/{7,10}",
                    tupleCurr.Item1.ExtendBox.Dimension.X, tupleCurr.Item1.ExtendBox.Dimension.Y, tupleCurr.Item1.ExtendBox.Dimension.Z,
                    tupleCurr.Item1.ExtendBox.Center.X, tupleCurr.Item1.ExtendBox.Center.Y, tupleCurr.Item1.ExtendBox.Center.Z,
                    tupleCurr.Item1.NumOfPoints, tupleCurr.Item1.NumOfTriangles));
                sBuild.AppendLine("Matrix:");
                MathLibXForm matCurr = tupleCurr.Item2;
                // Writes the four rows of the matrix, one line per row.
                for (uint ii_i = 0; ii_i < 4; ii_i++)
                    sBuild.AppendLine(string.Format("{0}, {1}, {2}, {3}",
                        matCurr[ii_i, 0], matCurr[ii_i, 1], matCurr[ii_i, 2], matCurr[ii_i, 3]));

            }

            sBuild.AppendLine("[ RoutePlanner.ToString() ]");
            return sBuild.ToString();
        }

        #region Trimming-related methods
        /// <summary>
        /// Get the trimming plane at a contact point on the base curve at destination.
        /// </summary>
        /// <param name="nPtContact">Index of contact point.</param>
        /// <returns></returns>
        internal MathLibPlane GetTrimmingPlaneAtContactPoint(int nPtContact)
        {
            // Evaluates the curve and its first derivative at the contact parameter. The plane
            // passes through the contact point and contains the base normal and the normal crossed
            // with the tangent, so it cuts across the arch at that point.
            crvDestined.d1Position(tsPtConnection[nPtContact], out MathLibHVector ptContact, out MathLibHVector vecTan);
            return new MathLibPlane(ptContact, ptContact + norDestined, ptContact + norDestined.Cross(vecTan));
        }

        /// <summary>
        /// Get trimming planes of tooth destined placed at setup destination.
        /// </summary>
        /// <param name="nTooth">Index of tooth of which trimming plains are to be made.</param>
        /// <returns>Pair of planes that are placed on the latter part of nTooth and the beginning of (nTooth + 1)</returns>
        public MathLibPlane[] GetTrimmingPlanesAtTooth(int nTooth)
        {
            // The planes at contact points nTooth and nTooth+1 bound this tooth. Each plane is
            // reversed when the destined tooth centre has a negative distance to it, so the
            // tooth's side is non-negative for both.
            MathLibHVector ptCenToothInTarget = meshesDestined[nTooth].ExtendBox.Center;
            MathLibPlane[] planes = new MathLibPlane[]{ GetTrimmingPlaneAtContactPoint(nTooth), 
                GetTrimmingPlaneAtContactPoint(nTooth + 1) };
            for (int ii = 0; ii < planes.Length; ii++)
                if (planes[ii].DistanceTo(ptCenToothInTarget) < 0.0)
                    planes[ii] = planes[ii].ReverseDirection();
            return planes;
        }

        /// <summary>
        /// Trim a tooth with its opponent invisible including itself. (If completely inbetween, nothing remains.)
        /// </summary>
        /// <param name="nItem">Index of tooth</param>
        /// <returns>A trimmed tooth with topology aligned as in destined.</returns>
        internal MeshLibIMesh TrimWithPlanesDefinedWithBaseCurve(int nItem, out MeshLibIMesh meshTrimmedAtDest)
        {
            // Triangles are tested in the destination pose but copied in both poses. The loop
            // pairs triangle ii of meshTarget with triangle ii of meshGiven, because TransformMesh
            // adds triangles in order.
            MeshLibIMesh meshGiven = meshesUnprocessed[nItem];
            MeshLibIMesh meshTarget = TransformMesh(meshGiven, listMeshesAndMats[nItem].Item2);
            MeshLibIMesh meshRet = BrileDor.Geometry.DataAccess.MeshFactory.MakeMesh(meshGiven.ExtendBox, 0.0f);

            meshTrimmedAtDest = BrileDor.Geometry.DataAccess.MeshFactory.MakeMesh(meshesDestined[nItem].ExtendBox, 0.0f);
            
            MathLibPlane[] pairOfPlanes = GetTrimmingPlanesAtTooth(nItem);
           
            for (uint ii = 0; ii < meshTarget.NumOfTriangles; ii++)
            {
                bool isToAdd = true;
                for (byte jj = 0; jj < 3; jj++)
                {
                    MathLibHVector vTest = meshTarget[ii, jj];
                    // A vertex within playTrimmingPlane of a plane, or on its outer side where the
                    // distance is negative, drops the whole triangle. With a play of 0.1, a vertex
                    // at distance 0.05 removes its triangle, while a vertex at 0.2 does not on its
                    // own.
                    if (pairOfPlanes[0].DistanceTo(vTest) <= playTrimmingPlane || pairOfPlanes[1].DistanceTo(vTest) <= playTrimmingPlane)
                    {
                        isToAdd = false;
                        break;
                    }
                }
                if (isToAdd) 
                {
                    meshRet.AddTriangle(meshGiven[ii, 0], meshGiven[ii, 1], meshGiven[ii, 2]);
                    meshTrimmedAtDest.AddTriangle(meshTarget[ii, 0], meshTarget[ii, 1], meshTarget[ii, 2]);
                }
            }
            meshRet.Close();
            meshTrimmedAtDest.Close();
            return meshRet;
        }

        /// <summary>
        /// Replaces this[nItem] with the trimmed start-pose mesh, which also rebuilds its tree,
        /// mapper and detectors. It then swaps in the matching trimmed destination mesh.
        /// </summary>
        private void TrimWithBaseCurvePlane(int nItem)
        {
            MeshLibIMesh meshTrimmed, meshTrimmedAtDest;
            meshTrimmed = TrimWithPlanesDefinedWithBaseCurve(nItem, out meshTrimmedAtDest);
            this[nItem] = meshTrimmed;
            meshesDestined.RemoveAt(nItem);
            meshesDestined.Insert(nItem, meshTrimmedAtDest);
        }

        /// <summary>
        /// Alternative trim that cuts teeth nItem and nItem+1 with one shared plane and rewrites
        /// both their start and destination meshes. The second index is skipped when nItem is the
        /// last tooth.
        /// </summary>
        private void TrimWithIntersectionPlane(int nItem)
        {
            int[] inds = new int[] { nItem, nItem + 1 };

            // The plane is computed before either tooth changes, so both teeth are cut by the same
            // plane. A null plane leaves the meshes unchanged through TrimMeshWithGivenPlane.
            MathLibPlane planeTrim = GetTrimmingPlaneInBetweenTeeth(inds[0], inds[1]);
            foreach (int ind in inds)
            {
                if (ind >= listMeshesAndMats.Count)
                    continue;
                
                MathLibXForm matCurr = listMeshesAndMats[ind].Item2;
                MeshLibIMesh meshTrimmed = TrimMeshWithGivenPlane(listMeshesAndMats[ind].Item1, planeTrim, matCurr);
                this[ind] = meshTrimmed; 

                // The destination mesh is rebuilt by transforming the trimmed start mesh, which
                // keeps the two index-aligned.
                MeshLibIMesh meshTrimmedDestined = BrileDor.Geometry.DataAccess.MeshFactory.MakeMesh(meshTrimmed.ExtendBox, 0.0f);
                for (uint ii = 0; ii < meshTrimmed.NumOfTriangles; ii++)
                    meshTrimmedDestined.AddTriangle(matCurr * meshTrimmed[ii, 0],
                        matCurr * meshTrimmed[ii, 1],
                        matCurr * meshTrimmed[ii, 2]);

                meshTrimmedDestined.Close();

                meshesDestined.RemoveAt(ind);
                meshesDestined.Insert(ind, meshTrimmedDestined);
            }
        }

        /// <summary>
        /// Get the plane in between two teeth at destination from the lines where the two teeth intersect.
        /// </summary>
        /// <param name="indA">Index of the first tooth.</param>
        /// <param name="indB">Index of the second tooth.</param>
        /// <returns>Plane normal to the base curve between the teeth centres; null when the teeth do not intersect.</returns>
        private MathLibPlane GetTrimmingPlaneInBetweenTeeth(int indA, int indB)
        {
            // Out-of-range indices yield null, which TrimMeshWithGivenPlane treats as no trimming.
            if (indA >= listMeshesAndMats.Count || indB >= listMeshesAndMats.Count)
                return null;

            int[] inds = new int[] { indA, indB };
            // Box centres of both teeth at destination. Their nearest points on the base curve
            // give a segment whose direction becomes the plane normal.
            MathLibHVector[] ptsCenter = inds.Select<int, MathLibHVector>(
                ind => listMeshesAndMats[ind].Item2 * listMeshesAndMats[ind].Item1.ExtendBox.Center).ToArray();

            crvDestined.DistanceTo(ptsCenter[0], out double parA);
            crvDestined.DistanceTo(ptsCenter[1], out double parB);
            MathLibLineSeg segOnCurve = new MathLibLineSeg(crvDestined.Position(parA), crvDestined.Position(parB));

            // Uses each tooth's cached OBB tree, or builds one when the tuple still holds null.
            BrileDor.Geometry.CollisionDetection.MeshDetector detector = new BrileDor.Geometry.CollisionDetection.MeshDetector(
                this[indA], listMeshesAndMats[indA].Item3 ?? new BrileDor.Geometry.TreeStructure.ObbTree(this[indA]),
                this[indB], listMeshesAndMats[indB].Item3 ?? new BrileDor.Geometry.TreeStructure.ObbTree(this[indB]));
            ICollection<MathLibLineSeg> segsIntersect = detector.IntersectLine(listMeshesAndMats[indA].Item2, listMeshesAndMats[indB].Item2);
            if (segsIntersect.Count == 0)
                return null;

            SortedSet<MathLibHVector> ptsProjected = new SortedSet<MathLibHVector>();
            foreach (MathLibLineSeg seg in segsIntersect)
            {
                // Intersection endpoints are mapped by tooth A's destination matrix and projected
                // onto the line of segOnCurve. The SortedSet keeps one copy of any points its
                // ordering treats as equal.
                MathLibHVector[] ptsSeg = new MathLibHVector[] { listMeshesAndMats[indA].Item2 * seg.Org, listMeshesAndMats[indA].Item2 * seg.Dest };
                foreach (MathLibHVector pt in ptsSeg)
                    ptsProjected.Add(segOnCurve.Org + segOnCurve.Direction.Dot(pt - segOnCurve.Org) * segOnCurve.Direction);
            }

            // The plane passes through the mean of the projected points, with its normal along the
            // curve segment between the two centres.
            MathLibHVector ptMid = default(MathLibHVector);
            foreach (MathLibHVector pt in ptsProjected)
                ptMid += pt;
            ptMid /= ptsProjected.Count;

            return new MathLibPlane(segOnCurve.Direction, ptMid);
        }

        /// <summary>
        /// Keep the triangles of the mesh lying on the same side of the plane as the mesh centre.
        /// </summary>
        /// <param name="meshTarget">Mesh to trim.</param>
        /// <param name="plnTarget">Trimming plane; no trimming when null.</param>
        /// <param name="matTarget">Transformation applied to the mesh before comparing with the plane.</param>
        /// <returns>Trimmed mesh in its original topology.</returns>
        internal static MeshLibIMesh TrimMeshWithGivenPlane(MeshLibIMesh meshTarget, MathLibPlane plnTarget, MathLibXForm matTarget = null)
        {
            // A null matrix is replaced by a default XForm before the mesh centre and vertices are
            // transformed.
            if (matTarget == null)
                matTarget = new MathLibXForm();
            if (plnTarget == null)
                return meshTarget;

            // The sign of the centre's distance, reduced to plus or minus one, picks the side to
            // keep. A centre exactly on the plane gives 0/0, so no vertex passes and the result is
            // empty.
            double sideCenter = plnTarget.DistanceTo(matTarget * meshTarget.ExtendBox.Center);
            sideCenter /= Math.Abs(sideCenter);

            // Vertex flags are computed once and looked up through IndexArray, so a triangle
            // survives only if all three of its vertices are on the kept side. Points on the plane
            // count as kept.
            bool[] isOnSide = new bool[meshTarget.NumOfPoints];
            for (uint ii = 0; ii < isOnSide.Length; ii++)
                if (sideCenter * plnTarget.DistanceTo(matTarget * meshTarget[ii]) >= 0.0)
                    isOnSide[ii] = true;

            MeshLibIMesh meshRet = BrileDor.Geometry.DataAccess.MeshFactory.MakeMesh(meshTarget.ExtendBox, 0.0f);
            IList<int> indices = meshTarget.IndexArray;
            for (int ii = 0; ii < meshTarget.NumOfTriangles; ii++)
            {
                bool isToAdd = isOnSide[indices[3 * ii]] && isOnSide[indices[3 * ii + 1]] && isOnSide[indices[3 * ii + 2]];
                if (isToAdd)
                    meshRet.AddTriangle(meshTarget[(uint)ii, 0], meshTarget[(uint)ii, 1], meshTarget[(uint)ii, 2]);
            }
            meshRet.Close();
            return meshRet;
        }
        #endregion
        #region Trimmed axes
        /// <summary>
        /// Get on "topology aligned at destination" ordered axes their rotation angle is zero.
        /// </summary>
        /// <param name="indItem">Index of tooth.</param>
        /// <returns>Array of line segments of tooth axes arranged in rows: DistMesial/ BuccalLingual/ DMAlTrimmedSets</returns>
        private MathLibLineSeg[] GetAxes(int indItem)
        {
            // Builds the three AxisType axes of one tooth at destination. The extension length is
            // multiplierAxialAdjustOverEdgeLength times lengthEdgeAvg: 0.005 times an average edge
            // of 0.4 gives 0.002 at each end.
            MathLibLineSeg[] axes = new MathLibLineSeg[3];
            double adjust = multiplierAxialAdjustOverEdgeLength * lengthEdgeAvg;
           
            // (1) Distant-Mesial axis connecting each mid divide points at contact point of teeth
            axes[(int)AxisType.DistalMesial] = 
                new MathLibLineSeg(crvDestined.Position(tsPtConnection[indItem]), crvDestined.Position(tsPtConnection[indItem + 1]));

            // (2) Buccal-Lingual axis is normal to both DistalMesial axis and the base curve's normal vector at
            // each contact points. A line connecting these three vectors pass through the medial divides points. 
            axes[(int)AxisType.BuccalLingual] = GetBuccalLingualAxisAtDestination(indItem, axes[(int)AxisType.DistalMesial]);
            axes[(int)AxisType.BuccalLingual] = ExtendAxialTips(axes[(int)AxisType.BuccalLingual], adjust);

            // (3) DistalMesialAlignedToTrimmedSets extended individually adjusting possible amount of rotation that can be observed
            // DistalMesial axis is to be adjusted to link the axial walls at two end
            methodToTrimCurr(indItem); // to assign meshesDestined[indItem] and this[indItem] new items

            // The most-displaced points are rebuilt for all teeth after every trim, so the list
            // reflects the meshes trimmed so far.
            InitListOfMostDisplacedPts();

            // The adjusted axis is fitted to the trimmed destination mesh. The buccal-lingual axis
            // above used this tooth's mesh before this trim.
            MathLibLineSeg lsAdjusted = AdjustSegmentToBoundMesh(meshesDestined[indItem], axes[(int)AxisType.DistalMesial]);
            axes[(int)AxisType.DistalMesialAdjustedToTrimmed] = ExtendAxialTips(lsAdjusted, adjust);
            
            return axes;
        }

        /// <summary>
        /// For tooth placed at its destination, find the line segment that represent buccal-lingual width axis.
        /// </summary>
        /// <param name="indItem">Index of tooth.</param>
        /// <param name="axisDMGiven">
        /// Medial-Diatal axis line segment to find the orthogonal direction
        /// and also its organization coincides its index. Line segment itself can be discarded.
        /// </param>
        /// <returns></returns>
        private MathLibLineSeg GetBuccalLingualAxisAtDestination(int indItem, MathLibLineSeg axisDMGiven)
        {
            // Starts a segment at the midpoint of the distal-mesial axis, pointing along the base
            // normal crossed with that axis. Its length does not matter, because
            // AdjustSegmentToBoundMesh moves both ends to the mesh's extremes along that line. The
            // ends are then pushed out by Criteria.Precision.
            MathLibHVector ptMid = 0.5 * (axisDMGiven.Org + axisDMGiven.Dest);
            MathLibHVector vOrToDest = norDestined.Cross(axisDMGiven.Direction);
            MathLibLineSeg axisBLToBeTrimmed = new MathLibLineSeg(ptMid, (ptMid + vOrToDest));

            MathLibLineSeg bLAxis = AdjustSegmentToBoundMesh(meshesDestined[indItem], axisBLToBeTrimmed);
            return ExtendAxialTips(bLAxis, Criteria.Precision);
        }

        /// <summary>
        /// Transform the end points of axes at destination into those at initial.
        /// </summary>
        /// <param name="indItem">Index of item.</param>
        /// <returns>Axes whose origins are at initial positions of given tooth.</returns>
        internal MathLibLineSeg[] GetAxesAtInitialPos(int indItem)
        {
            // Inverts the destination matrix to carry the destination axes back to the starting
            // pose.
            MathLibXForm matDestToInit = listMeshesAndMats[indItem].Item2.GetNonOrthonormalInverse();
            return axesAtDest[indItem].Select<MathLibLineSeg, MathLibLineSeg>(
                axis => new MathLibLineSeg(matDestToInit * axis.Org, matDestToInit * axis.Dest)).ToArray();
        }

        /// <summary>
        /// Returns the stored array itself, not a copy.
        /// </summary>
        internal MathLibLineSeg[] GetAxesAtDestinedPos(int indItem)
        {
            return axesAtDest[indItem];
        }

        [Obsolete]
        internal static double GetCenterDistMinusProjSum(MathLibLineSeg[] axesAtOrg, MathLibLineSeg[] axesAtDest)
        {
            // Length of the segment joining the two axis centres, minus how far each set of axes
            // reaches along it; a negative result means the reaches overlap.
            MathLibLineSeg segCenters = new MathLibLineSeg(GetAxialCenter(axesAtOrg), GetAxialCenter(axesAtDest));
            Utility.DebugWriteLine(string.Format("Center connecting seg length {0:0.00000}, proj sum {1:0.00000}",
                segCenters.Length, GetLongerProj(axesAtOrg, segCenters) + GetLongerProj(axesAtDest, segCenters)));
            return segCenters.Length - GetLongerProj(axesAtOrg, segCenters) - GetLongerProj(axesAtDest, segCenters);
        }

        [Obsolete]
        internal static double SumProjSegs(MathLibLineSeg segAtOrg, MathLibLineSeg segAtDest, MathLibLineSeg segProjOn)
        {
            // Adds the farther projection of segAtOrg, measured from the origin of segProjOn, to
            // the farther projection of segAtDest, measured back from its end.
            double sum = 0.0;
            double[] projs = new double[] { (segAtOrg.Org - segProjOn.Org).Dot(segProjOn.Direction),
                (segAtOrg.Dest - segProjOn.Org).Dot(segProjOn.Direction) };
            Utility.DebugWriteLine(string.Format("In func at org, {0:0.00000}, {1:0.00000}", projs[0], projs[1]));
            sum += projs[0] > projs[1] ? projs[0] : projs[1];

            projs = new double[] { (segAtDest.Org - segProjOn.Dest).Dot(-segProjOn.Direction),
                (segAtDest.Dest - segProjOn.Dest).Dot(-segProjOn.Direction) };
            sum += projs[0] > projs[1] ? projs[0] : projs[1];
            Utility.DebugWriteLine(string.Format("In func at org, {0:0.00000}, {1:0.00000}", projs[0], projs[1]));
            return sum;
        }

        /// <summary>
        /// Projects the four endpoints of the first two axes onto segProjOn and returns the largest
        /// projection. Distances are measured from whichever end of segProjOn is nearer the axes'
        /// centre, pointing toward the other end.
        /// </summary>
        internal static double GetLongerProj(MathLibLineSeg[] axesGiven, MathLibLineSeg segProjOn)
        {
            MathLibHVector ptCenter = 0.5 * (axesGiven[0].Org + axesGiven[0].Dest);
            MathLibHVector dirProj = segProjOn.Direction;
            MathLibHVector ptBase = segProjOn.Org;
            if ((ptCenter - segProjOn.Org).Length > (ptCenter - segProjOn.Dest).Length)
            {
                dirProj = -dirProj;
                ptBase = segProjOn.Dest;
            }

            double[] projs = new double[] { dirProj.Dot(axesGiven[0].Org - ptBase), dirProj.Dot(axesGiven[0].Dest - ptBase),
                dirProj.Dot(axesGiven[1].Org - ptBase), dirProj.Dot(axesGiven[1].Dest - ptBase) };
            return projs.Max();
        }

        /// <summary>
        /// Moves each end outward along the direction by the given length: a segment from 0 to 10
        /// on x, extended by 0.5, becomes -0.5 to 10.5.
        /// </summary>
        internal static MathLibLineSeg ExtendAxialTips(MathLibLineSeg segToExtend, double lengthToExtendAtOneEnd)
        {
            return new MathLibLineSeg(segToExtend.Org - lengthToExtendAtOneEnd * segToExtend.Direction,
                segToExtend.Dest + lengthToExtendAtOneEnd * segToExtend.Direction);
        }

        /// <summary>
        /// Shrink or stretch the segment so that its ends lie on the walls bounding the mesh.
        /// </summary>
        internal static MathLibLineSeg AdjustSegmentToBoundMesh(MeshLibIMesh meshTarget, MathLibLineSeg segOrg)
        {
            // The walls face inward at each end, so a vertex's signed distance is positive within
            // the segment's span and negative beyond it. The minimum for each wall says how far to
            // move that end. For a segment from 0 to 10 on x and a mesh spanning x 2 to 9, the
            // minima are 2 and 1, and the result runs from 2 to 9. A mesh reaching x -1 would move
            // the start out to -1.
            MathLibPlane[] walls = GetAxialWalls(segOrg);
            double[] distsMin = new double[] { double.MaxValue, double.MaxValue };

            for (uint ii = 0; ii < meshTarget.NumOfPoints; ii++)
            {
                MathLibHVector ptCurr = meshTarget[ii];
                for (int jj = 0; jj < 2; jj++)
                    if (walls[jj].DistanceTo(ptCurr) < distsMin[jj])
                        distsMin[jj] = walls[jj].DistanceTo(ptCurr);
            }

            return new MathLibLineSeg(segOrg.Org + distsMin[0] * segOrg.Direction, segOrg.Dest - distsMin[1] * segOrg.Direction);
        }

        internal static MathLibPlane[] GetAxialWalls(MathLibLineSeg axisGiven)
        {
            // One plane sits at the origin with its normal along the axis, the other at the end
            // with the reversed normal, so both face the segment's interior.
            return new MathLibPlane[] { new MathLibPlane(axisGiven.Direction, axisGiven.Org),
                new MathLibPlane(-axisGiven.Direction, axisGiven.Dest) };
        }

        internal static MathLibHVector GetAxialCenter(MathLibLineSeg[] axes)
        {
            // The centre of an axis set is the midpoint of its first axis, the distal-mesial one.
            return 0.5 * (axes[0].Org + axes[0].Dest);
        }

        #endregion

        internal BrileDor.Geometry.CollisionDetection.MeshDetector GetObjectCollisionDetector(int indA, int indB)
        {
            // A tooth is never tested against itself.
            if (indA == indB)
                return null;
            int key = GetDetectorKey(indA, indB);

            // Detectors are created on first use and cached, always with the lower index first;
            // ObjInterferenceTest swaps the matrices to match this order.
            if (!detectors.ContainsKey(key))
            {
                int low = indA;
                int high = indB;

                if (low > high)
                {
                    low = indB; high = indA;
                }

                detectors.Add(key, new BrileDor.Geometry.CollisionDetection.MeshDetector(this[low], listMeshesAndMats[low].Item3, this[high], listMeshesAndMats[high].Item3));
            }

            return detectors[key];
        }

        internal int GetDetectorKey(int indA, int indB)
        {
            // The key is the higher index times a power of ten that exceeds every index, plus the
            // lower index, so each unordered pair maps to one key. With 14 teeth the multiplier is
            // 100, and the pair (12, 3) or (3, 12) becomes 1203.
            int numDigits = 1;
            while (listMeshesAndMats.Count > Math.Pow(10.0, numDigits) - 1)
                numDigits++;

            int low = indA;
            int high = indB;

            if (low > high)
            {
                low = indB;
                high = indA;
            }

            return (int)Math.Pow(10.0, numDigits) * high + low;
        }

        private void UpdateMatrixProcessor()
        {
            processorMatrix = new MathLibMatrixProcessor(distLimitStep, angLimitStep);
        }

        [Obsolete]
        internal List<MathLibXForm[]> GetIndividualInterpolatedMats_AxisBased(IEnumerable<MathLibXForm> matsStartGiven = null)
        {
            // Without start matrices, each tooth starts from a default XForm; one interpolated
            // sequence is built per tooth.
            List<MathLibXForm> matsStart = new List<MathLibXForm>();

            if (matsStartGiven == null)
            {
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                    matsStart.Add(new MathLibXForm());
            }
            else matsStart = matsStartGiven.ToList();

            List<MathLibXForm[]> matAll = new List<MathLibXForm[]>();
            for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                matAll.Add(GetInterpolatedMatricesWithAxialTipAtPos(ii, matsStart[ii]).ToArray());

            return matAll;
        }

        [Obsolete]
        internal List<MathLibXForm> GetInterpolatedMatricesWithAxialTipAtPos(int indItem, MathLibXForm matStart = null)
        {
            // Interpolates from the start to the destination twice, pivoting about each end of the
            // tooth's distal-mesial axis, and keeps the sequence with fewer steps. An empty list
            // is returned when the start and end coincide.
            MeshLibIMesh meshGiven = listMeshesAndMats[indItem].Item1;
            MathLibLineSeg axisGiven = GetAxesAtInitialPos(indItem)[0];
            MathLibXForm matEnd = listMeshesAndMats[indItem].Item2;

            if(matStart == null)
            {
                if (matEnd.Equals(new MathLibXForm()))
                    return new List<MathLibXForm>();
                else matStart = new MathLibXForm();
            }
            else
            {
                if (!matEnd.Equals(matStart))
                {
                    meshGiven = TransformMesh(meshGiven, matStart);
                    axisGiven = new MathLibLineSeg(matStart * axisGiven.Org, matStart * axisGiven.Dest);
                    // With a start matrix, the mesh and axis are moved to the start pose, and the
                    // remaining motion is expressed as a matrix relative to that pose.
                    matEnd = matEnd * matStart.GetNonOrthonormalInverse();
                }
                else return new List<MathLibXForm>();
            }

            //Sets of matrix of two different axial ends
            List<MathLibXForm> matsOrg = processorMatrix.GetInterpolatedMatrices(meshGiven, matEnd, axisGiven.Org).ToList();
            List<MathLibXForm> matsDest= processorMatrix.GetInterpolatedMatrices(meshGiven, matEnd, axisGiven.Dest).ToList();

            //Sets of matrix with fewer steps
            if (matsDest.Count() < matsOrg.Count())
                matsOrg = matsDest;

            // The relative steps are composed with matStart to give absolute poses, and the last
            // one is replaced so the sequence ends exactly at the destination matrix.
            matsOrg = matsOrg.Select<MathLibXForm, MathLibXForm>((MathLibXForm mat) => mat * matStart).ToList();
            matsOrg.Remove(matsOrg.Last());
            matsOrg.Add(listMeshesAndMats[indItem].Item2);

            return matsOrg;
        }

        /// <summary>
        /// Returns the pose nearest posCollide, along the motion from posCurr, that collides with
        /// no placed tooth. That is posCollide itself when it is free, and null when posCurr
        /// already collides. Otherwise the translation and rotation parts of the relative motion
        /// are advanced in fractions.
        /// </summary>
        internal MathLibXForm TraceUntilCollide(IList<MathLibXForm> setupCurr, MathLibXForm posCurr, MathLibXForm posCollide, int indItem)
        {
            // if the destined after incremental motion does not collide with anything, no need for adjustment
            if (CheckCollisionWithinStep(setupCurr, posCollide, indItem).Count == 0)
                return posCollide;

            // if current position already makes collision, return nothing.
            else if (CheckCollisionWithinStep(setupCurr, posCurr, indItem).Count != 0)
                return null;

            MathLibHVector ptcurrCenter = posCurr * listMeshesAndMats[indItem].Item1.ExtendBox.Center;

            // Relative motion from posCurr to posCollide. The loops below scale it by a
            // translation fraction and a rotation fraction about the current box centre.
            MathLibXForm matRelCurrOver = posCollide * posCurr.GetNonOrthonormalInverse();

            MathLibQuaternion quatRotCurrOver;
            MathLibHVector hvecTranCurrOver;

            MathLibMatrixProcessor.GetIndependentRotationTranslation(posCollide * posCurr.GetNonOrthonormalInverse(), out quatRotCurrOver, out hvecTranCurrOver, ptcurrCenter);
            MathLibHVector hvecAxisRotAngle = MathLibMatrixProcessor.Quaternion2AngleAxis(quatRotCurrOver);
            MathLibHVector hvecDirTran = hvecTranCurrOver / hvecTranCurrOver.Length;

            // The step fraction starts at 1 and is cut tenfold on each pass: 0.1, then 0.01, and
            // so on.
            double multiplier = 0.1;
            double scaleStep = 1.0;
            double scaleTrans = 0.0;

            double scaleRot = 0.0; // To confirm whether the translation influence the angle limit.
            do
            {
                scaleStep *= multiplier;
                // The translation fraction grows by the current step until the next trial collides
                // or the fraction reaches 1. The rotation fraction then does the same with the
                // translation held fixed.
                while (scaleTrans < 1.0)
                {
                    MathLibXForm matAdjust = MathLibMatrixProcessor.ScaleTransAndRotInMat(matRelCurrOver,
                        (scaleTrans + scaleStep) > 1.0 ? 1.0 : scaleTrans + scaleStep,
                        scaleRot, ptcurrCenter);

                    if (CheckCollisionWithinStep(setupCurr, matAdjust * posCurr, indItem).Count != 0)
                        break;
                    scaleTrans = (scaleTrans + scaleStep) > 1.0 ? 1.0 : scaleTrans + scaleStep;
                }
                while (scaleRot < 1.0)
                {
                    MathLibXForm matAdjust = MathLibMatrixProcessor.ScaleTransAndRotInMat(matRelCurrOver, scaleTrans,
                        (scaleRot + scaleStep) > 1.0 ? 1.0 : scaleRot + scaleStep, ptcurrCenter);

                    if (CheckCollisionWithinStep(setupCurr, matAdjust * posCurr, indItem).Count != 0)
                        break;
                    scaleRot = (scaleRot + scaleStep) > 1.0 ? 1.0 : scaleRot + scaleStep;
                }
            } while (scaleStep * hvecTranCurrOver.Length > RatioTraceOverIncrementLimit * DistanceMaxInStep ||
                    scaleStep * quatRotCurrOver.W > RatioTraceOverIncrementLimit * AngleMaxInStep);

            // The passes end when scaleStep times the translation length is at most
            // RatioTraceOverIncrementLimit times DistanceMaxInStep, and scaleStep times the
            // quaternion's W is at most that fraction of AngleMaxInStep. For a translation of 2.0
            // and a limit of 1.0, the translation test passes at step 0.01, since 0.02 is at most
            // 0.05. The last collision-free fractions give the returned pose.
            MathLibXForm matAdjustClosest = MathLibMatrixProcessor.ScaleTransAndRotInMat(matRelCurrOver, scaleTrans, scaleRot, ptcurrCenter);

            return matAdjustClosest * posCurr;
        }

        /// <summary>
        /// Orders the teeth not yet at destination by GetItemWeight, largest first, and logs the
        /// order in the keeper. Teeth whose previous pose equals their destination matrix are left
        /// out.
        /// </summary>
        internal int[] GetTuckInOrder_WithWeights(Keeper<MathLibXForm> keeperActive)
        {
            Dictionary<int, double> weights = new Dictionary<int, double>();
            for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
            {
                MathLibXForm posPrev = keeperActive.GetPreviousPos(ii);
                if (listMeshesAndMats[ii].Item2.Equals(posPrev))
                    continue;
                else weights.Add(ii, GetItemWeight(ii, posPrev));
            }
            int[] ordered = weights.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).ToArray();
            string stepStr = Environment.NewLine + "Next tuck-in order:" + Environment.NewLine;
            foreach (int ind in ordered)
                stepStr += string.Format("{0,5}", ind);
            stepStr += Environment.NewLine;

            keeperActive.WriteLog(stepStr);

            return ordered;
        }

        /// <summary>
        /// Default tuck-in order: teeth not yet at destination, sorted by the extreme vertex
        /// displacement from their previous pose to destination, largest first.
        /// </summary>
        internal int[] GetTuckInOrder_WithMaximalDisp(Keeper<MathLibXForm> keeperActive)
        {
            Dictionary<int, double> maxDisp = new Dictionary<int, double>();
            for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
            {
                MathLibXForm posPrev = keeperActive.GetPreviousPos(ii);
                if (posPrev.Equals(listMeshesAndMats[ii].Item2))
                    continue;

                double extDisp =
                    MathLibMatrixProcessor.GetExtremeDisplaceInd(this[ii], listMeshesAndMats[ii].Item2, out _, out _, posPrev);

                maxDisp.Add(ii, extDisp);
            }

            return maxDisp.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();
        }

        /// <summary>
        /// Get the base curve and the normal of the base plane from the teeth placed at destination.
        /// </summary>
        /// <param name="destinedGiven">Teeth at destination; the destined meshes are used when null.</param>
        private void GetBaseNormalAndCurve(IEnumerable<MeshLibIMesh> destinedGiven = null)
        {
            // Uses the given destined teeth when they are supplied (grouped constructor) and
            // meshesDestined otherwise.
            IEnumerable<MeshLibIMesh> meshesForBase = (destinedGiven == null) ? meshesDestined : destinedGiven;
            BaseGenerator generatorBase = new BaseGenerator(meshesForBase, null, null, 0.0);
            crvDestined = generatorBase.BaseCurve;
            norDestined = generatorBase.BasePlane.Normal;
        }

        /// <summary>
        /// Get the extreme parameters on the base curve of the points of a tooth placed at destination.
        /// </summary>
        /// <param name="nItem">Index of tooth.</param>
        /// <returns>Minimal and maximal parameters.</returns>
        internal double[] GetExtremeTValues(int nItem)
        {
            // Scans every vertex of the untrimmed tooth at destination for its nearest-point
            // parameter on the base curve, keeping the smallest and largest. tMax starts at 0.0,
            // so the reported maximum is never below 0.
            double tMin = double.MaxValue;
            double tMax = 0.0;
            MeshLibIMesh meshAtDest = TransformMesh(meshesUnprocessed[nItem], listMeshesAndMats[nItem].Item2);
            for (uint ii = 0; ii < meshAtDest.NumOfPoints; ii++)
            {
                crvDestined.DistanceTo(meshAtDest[ii], out double tCurr);
                if (tCurr < tMin)
                    tMin = tCurr;
                if (tCurr > tMax)
                    tMax = tCurr;
            }
            return new double[] { tMin, tMax };
        }

        /// <summary>
        /// Parameterize contact points in between two contiguous teeth placed in serial order.
        /// </summary>
        private void GetContactPointsAndAxes_Connected()
        {
            // Each tooth's range is compared with the previous tooth's range, so the teeth are
            // expected to be listed in order along the curve.
            List<double[]> extremePars = new List<double[]>();
            for (int ii = 0; ii < meshesDestined.Count; ii++)
            {
                double[] extremeParamsCurr = GetExtremeTValues(ii);

                // take the mid point of the two overlapping points if exist 
                if (ii != 0 && extremePars.Last()[1] != extremeParamsCurr[0])
                {
                    // Whether the ranges overlap or leave a gap, both bounds move to their
                    // midpoint so the two neighbours share one contact parameter. Ranges [0.10,
                    // 0.32] and [0.30, 0.55] both become 0.31 at that contact.
                    double ptMidCurves = 0.5 * (extremePars.Last()[1] + extremeParamsCurr[0]);
                    extremePars.Last()[1] = ptMidCurves;
                    extremeParamsCurr[0] = ptMidCurves;
                }
                extremePars.Add(extremeParamsCurr);
            }

            // The contact parameters are each tooth's lower bound, plus the last tooth's upper
            // bound.
            tsPtConnection = new List<double>();
            for (int ii = 0; ii < extremePars.Count; ii++)
                tsPtConnection.Add(extremePars[ii][0]);
            tsPtConnection.Add(extremePars.Last()[1]);

            // Axes are built only after all contact parameters exist, since GetAxes and the
            // trimming planes read tsPtConnection[ii + 1].
            axesAtDest = new List<MathLibLineSeg[]>();
            for (int ii = 0; ii < extremePars.Count; ii++)
                axesAtDest.Add(GetAxes(ii));
        }

        #region Collision detection methods
        internal static MathLibLineSeg GetIntersectionOnWall(MathLibLineSeg[] axes, MathLibHVector dirIntersect)
        {
            // Finds the nearest point, from the centre of an axis set along dirIntersect, on the
            // four walls at the ends of the buccal-lingual axis and the adjusted distal-mesial
            // axis. The result shows how far the tooth reaches in that direction.
            dirIntersect /= dirIntersect.Length;
            MathLibHVector ptCenter = GetAxialCenter(axes);

            // A direction perpendicular to both the first and second axes gives a zero-length
            // reach.
            if (Math.Abs(dirIntersect.Dot(axes[0].Direction)) < Criteria.Precision &&
                Math.Abs(dirIntersect.Dot(axes[1].Direction)) < Criteria.Precision)
                return new MathLibLineSeg(ptCenter, ptCenter);

            MathLibLine lineToWall = new MathLibLine(ptCenter, dirIntersect);

            List<MathLibPlane> walls = new List<MathLibPlane>();
            walls.AddRange(GetAxialWalls(axes[1]));
            walls.AddRange(GetAxialWalls(axes[2]));

            // If no wall is hit in the forward direction, the end stays at the MaxValue point. The
            // reach is then huge, so WallCollisionCheck reports an overlap.
            MathLibHVector ptRet = new MathLibHVector(double.MaxValue, double.MaxValue, double.MaxValue, 1.0);

            foreach (MathLibPlane plane in walls)
            {
                // Walls parallel to the direction are skipped, since the line never meets them.
                if (Math.Abs(dirIntersect.Dot(plane.Normal)) < Criteria.Precision)
                    continue;

                MathLibHVector ptTest = plane.Intersect(lineToWall);
                MathLibHVector vTest = ptTest - ptCenter;
                vTest /= vTest.Length;
                // by-spec - no reverse direction
                if (Math.Abs(vTest.Dot(dirIntersect) - 1.0) < Criteria.Precision && (ptRet - ptCenter).Length > (ptTest - ptCenter).Length)
                    ptRet = ptTest;
            }

            return new MathLibLineSeg(ptCenter, ptRet);
        }

        internal static double WallCollisionCheck(MathLibLineSeg[] axesA, MathLibLineSeg[] axesB)
        {
            // Distance between the centres minus each tooth's reach toward the other; zero or less
            // means the reaches overlap. Centres 10 apart with reaches of 4 and 5 give 1, so the
            // mesh test is skipped.
            MathLibHVector ptCenterA = GetAxialCenter(axesA);
            MathLibHVector ptCenterB = GetAxialCenter(axesB);
            MathLibLineSeg segWallA = GetIntersectionOnWall(axesA, ptCenterB - ptCenterA);
            MathLibLineSeg segWallB = GetIntersectionOnWall(axesB, ptCenterA - ptCenterB);
            return (ptCenterA - ptCenterB).Length - segWallA.Length - segWallB.Length;
        }

        /// <summary>
        /// Broad-phase test at the given poses: true when the wall reaches overlap and a mesh test
        /// is needed.
        /// </summary>
        internal bool ObjWallCollisionCheck(int indA, MathLibXForm matA, int indB, MathLibXForm matB)
        {
            MathLibLineSeg[] axesA = TransformAxes(indA, matA);
            MathLibLineSeg[] axesB = TransformAxes(indB, matB);
            return WallCollisionCheck(axesA, axesB) <= 0.0;
        }

        /// <summary>
        /// Narrow-phase mesh test at the given poses. The matrices are swapped when indA is the
        /// larger index, because the cached detector holds the lower index first.
        /// </summary>
        private bool ObjInterferenceTest(int indA, MathLibXForm matA, int indB, MathLibXForm matB)
        {
            if (indA == indB)
                return false;

            MathLibXForm mat1 = matA;
            MathLibXForm mat2 = matB;

            if (indA > indB)
            {
                mat1 = matB;
                mat2 = matA;
            }

            BrileDor.Geometry.CollisionDetection.MeshDetector detector = GetObjectCollisionDetector(indA, indB);
            numInterferenceTest++;
            return detector.InterferenceTest(mat1, mat2);
        }
        /// <summary>
        /// Counts the narrow-phase tests run by ObjInterferenceTest.
        /// </summary>
        internal int numInterferenceTest = 0;

        /// <summary>
        /// Returns the indices of placed teeth whose meshes collide with the tooth at matToTuck.
        /// Null entries mark teeth not yet placed in this step and are ignored, and the wall test
        /// filters pairs before the mesh test.
        /// </summary>
        internal SortedSet<int> CheckCollisionWithinStep(IList<MathLibXForm> matsStepCurr, MathLibXForm matToTuck, int indToTuck)
        {
            SortedSet<int> intersectedWith = new SortedSet<int>();
            for (int item = 0; item < matsStepCurr.Count; item++)
            {
                if (item == indToTuck)
                    continue;
                if (matsStepCurr[item] == null)
                    continue;

                if (!ObjWallCollisionCheck(item, matsStepCurr[item], indToTuck, matToTuck))
                    continue;

                bool intersect = ObjInterferenceTest(item, matsStepCurr[item], indToTuck, matToTuck);
                if (intersect)
                    intersectedWith.Add(item);
            }

            return intersectedWith;
        }

        /// <summary>
        /// Tests every pair in one setup and merges the hits into groups: a hit (a, b) adds b to
        /// the first group holding a, or else starts a new group {a, b}. Without a route, every
        /// tooth gets a default XForm.
        /// </summary>
        public SortedSet<int>[] CheckStepCollision(IEnumerable<MathLibXForm> routeCurr = null)
        {
            if(routeCurr == null)
            {
                List<MathLibXForm> identityMats = new List<MathLibXForm>();
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                    identityMats.Add(new MathLibXForm());
                routeCurr = identityMats;
            }

            List<SortedSet<int>> collided = new List<SortedSet<int>>();

            for (int nItem = 0; nItem + 1 < listMeshesAndMats.Count; nItem++)
            {
                for (int iiNext = nItem + 1; iiNext < listMeshesAndMats.Count; iiNext++)
                {
                    if (ObjWallCollisionCheck(nItem, routeCurr.ElementAt(nItem), iiNext, routeCurr.ElementAt(iiNext)))
                    {
                        if (ObjInterferenceTest(nItem, routeCurr.ElementAt(nItem), iiNext, routeCurr.ElementAt(iiNext)))
                        {
                            IEnumerable<SortedSet<int>> existGroups = collided.Where<SortedSet<int>>(group => group.Contains(nItem));
                            if (existGroups.Count<SortedSet<int>>() == 0)
                            {
                                SortedSet<int> newGroup = new SortedSet<int>();
                                newGroup.Add(nItem);
                                newGroup.Add(iiNext);
                                collided.Add(newGroup);
                            }
                            else existGroups.ElementAt(0).Add(iiNext);
                        }
                    }
                }
            }
            return collided.ToArray();
        }

        private void ClearInitialCollision()
        {
            var collisionByGroup = CheckStepCollision();
            // This loop ends once CheckStepCollision finds nothing, or once trimming the open
            // edges stops removing triangles. It also
            // runs at least once even when nothing collided at the start.
            bool trimmedAny;
            do
            {
                trimmedAny = false;
                foreach (var group in collisionByGroup)
                {
                    foreach (var item in group)
                    {
                        MeshLibIMesh meshInput, meshTrimmed;
                        meshInput = listMeshesAndMats[item].Item1;
                        meshTrimmed = TrimMeshOpenEdges( meshInput);
                        // Going through the indexer also clears the tooth's cached detectors, so
                        // the next check uses the trimmed mesh.
                        this[item] = meshTrimmed;
                        if (meshTrimmed.NumOfTriangles != meshInput.NumOfTriangles)
                            trimmedAny = true;
                    }
                }
                collisionByGroup = CheckStepCollision();
            } while (collisionByGroup.Length != 0 && trimmedAny);
        }

        /// <summary>
        /// Removes border triangles in two passes. The first marks every triangle touching either
        /// vertex of an edge shared by fewer than two triangles. The second drops unmarked
        /// triangles whose edge neighbours are marked.
        /// </summary>
        internal static MeshLibIMesh TrimMeshOpenEdges(MeshLibIMesh meshGiven)
        {
            MeshLibIMesh meshTrimmed = BrileDor.Geometry.DataAccess.MeshFactory.MakeMesh(meshGiven.ExtendBox, 0.0f);
            SortedSet<uint> indTriTrim = new SortedSet<uint>();

            // Trim triangles having open edge
            for (int ii = 0; ii < meshGiven.NumOfTriangles; ii++)
            {
                for (int jj = 0; jj < 3; jj++)
                {
                    ICollection<uint> indNeighbourT = meshGiven.GetCommonTriangles((uint)meshGiven.IndexArray[3 * ii + jj],
                        (uint)meshGiven.IndexArray[3 * ii + (jj + 1) % 3]);
                    // An edge shared by two or more triangles is interior, so it needs no
                    // trimming.
                    if (indNeighbourT.Count >= 2)
                        continue;

                    // ReverseLookup, indexed by vertex, supplies triangle indices that are all
                    // marked, for both ends of the open edge.
                    indTriTrim.UnionWith(meshGiven.ReverseLookup[meshGiven.IndexArray[3 * ii + jj]]);
                    indTriTrim.UnionWith(meshGiven.ReverseLookup[meshGiven.IndexArray[3 * ii + (jj + 1) % 3]]);
                }
            }
            // trim those that remain as intersected with the one having open edge
            for (uint ii = 0; ii < meshGiven.NumOfTriangles; ii++)
            {
                if (indTriTrim.Contains(ii))
                    continue;
                {
                    SortedSet<uint> indAdjacent = new SortedSet<uint>();
                    for (int jj = 0; jj < 3; jj++)
                    {
                        ICollection<uint> indCommonTri = meshGiven.GetCommonTriangles((uint)meshGiven.IndexArray[(int)(3 * ii + jj)],
                            (uint)meshGiven.IndexArray[(int)(3 * ii + (jj + 1) % 3)]);
                        indAdjacent.UnionWith(indCommonTri);
                    }
                    // A count of one leaves a single unmarked triangle among those sharing this
                    // triangle's edges; such a triangle is dropped.
                    if (indAdjacent.Except<uint>(indTriTrim).Count() == 1)
                        continue;
                }
                meshTrimmed.AddTriangle(meshGiven[ii, 0], meshGiven[ii, 1], meshGiven[ii, 2]);
            }
            meshTrimmed.Close();
            return meshTrimmed;
        }

        #endregion

        #region Set-up Administration methods
        /// <summary>
        /// Find the axial tip of the tooth having more space towards its neighbour.
        /// </summary>
        /// <returns>0 for the origin tip, 1 for the destination tip.</returns>
        [Obsolete]
        internal int GetTipWithMoreSpace(Keeper<MathLibXForm> keeperTarget, int indItem)
        {
            // End teeth have one neighbour: the first reports tip 0 and the last tip 1. For the
            // others, the gap from this tooth's distal-mesial origin to the previous tooth's end
            // is compared with the gap from its end to the next tooth's origin.
            int indPrev = indItem - 1;
            int indNext = indItem + 1;
            if (indPrev < 0)
                return 0;
            else if (indNext == listMeshesAndMats.Count)
                return 1;

            MathLibXForm posPrev = keeperTarget.GetPreviousPos(indPrev);
            MathLibXForm posNext = keeperTarget.GetPreviousPos(indNext);
            MathLibXForm posCurr = keeperTarget.GetPreviousPos(indItem);
            double spacePrev = (posCurr * GetAxesAtInitialPos(indItem)[0].Org - posPrev * GetAxesAtInitialPos(indPrev)[0].Dest).Length;
            double spaceNext = (posCurr * GetAxesAtInitialPos(indItem)[0].Dest - posNext * GetAxesAtInitialPos(indNext)[0].Org).Length;
            return spacePrev > spaceNext ? 0 : 1;
        }

        /// <summary>
        /// Sum of distances between the tips of the distal-mesial axis at current position and at destination.
        /// </summary>
        internal double GetItemWeight(int indItem, MathLibXForm matCurr)
        {
            // Sum of the distances between the tips of the distal-mesial axis at matCurr and at
            // destination; tips 1.0 and 2.0 away give 3.0.
            MathLibLineSeg axisInit = GetAxesAtInitialPos(indItem)[0];
            MathLibLineSeg axisDest = GetAxesAtDestinedPos(indItem)[0];
            MathLibLineSeg axisCurr = new MathLibLineSeg(matCurr * axisInit.Org, matCurr * axisInit.Dest);
            return (axisDest.Org - axisCurr.Org).Length + (axisDest.Dest - axisCurr.Dest).Length;
        }

        internal MathLibXForm GetNextIncrement(int indItem, Keeper<MathLibXForm> keeperActive)
        {
            MathLibHVector ptCenterRot;
            // The pivot depends on IncrementRotCenter: the stored most-displaced point, the box
            // centre, or one tip of the starting-pose distal-mesial axis.
            if (centerRot == RotationCenter.MostDisp)
                ptCenterRot = ptsMostDisplaced[indItem];
            else if (centerRot == RotationCenter.BoundingBoxCenter)
                ptCenterRot = this[indItem].ExtendBox.Center;
            else {
                // GetTipWithMoreSpace gives the tip with more room; LessSpacious adds one, so the
                // parity picks the other tip.
                int lessSP = GetTipWithMoreSpace(keeperActive, indItem);
                if (centerRot == RotationCenter.LessSpacious)
                    lessSP++;
                MathLibLineSeg axisCurr = GetAxesAtInitialPos(indItem)[(int)AxisType.DistalMesial];
                ptCenterRot = (lessSP % 2 == 0) ? axisCurr.Org : axisCurr.Dest;
            }

            // The processor receives the mesh, pivot, destination matrix and previous pose, and
            // its result is the candidate next pose.
            return processorMatrix.GetOneFullStepAtCenter(listMeshesAndMats[indItem].Item1, ptCenterRot,
                listMeshesAndMats[indItem].Item2, keeperActive.GetPreviousPos(indItem));
        }

        /// <summary>
        /// Chooses one tooth's pose for the current step by trying a cascade of options and tucking
        /// the first acceptable one into the keeper. It returns false only when every option fails
        /// and the previous pose collides.
        /// </summary>
        internal bool AssessMatrixAt(ref Keeper<MathLibXForm> keeperActive, int indItem)
        {
            keeperActive.WriteLog(string.Format("{0,5}: ", indItem));

            MathLibXForm posPrev = keeperActive.GetPreviousPos(indItem);
            MathLibXForm posNext = GetNextIncrement(indItem, keeperActive);

            #region 1. Try to move to where it's supposed to move
            MathLibXForm[] mats = keeperActive.CurrentRoute;
            // Once the route is full, the next increment is tucked in without a collision test.
            if (Keeper<MathLibXForm>.CheckIfRouteFull(mats) || CheckCollisionWithinStep(mats, posNext, indItem).Count == 0)
            {
                keeperActive.TuckIn(indItem, posNext);
                keeperActive.WriteLog(Environment.NewLine);

                return true;
            }
            #endregion
            #region 2. Put in somewhere either (a) where it's feasible or (b) previous position

            // When even the previous pose collides, a sideways separation is searched for. If one
            // is found, the tooth is shifted and its next increment is computed with the step
            // limit reduced by the shift: a 0.3 shift leaves 0.7 of a 1.0 limit. The full-limit
            // processor is restored right after.
            if (CheckCollisionWithinStep(mats, posPrev, indItem).Count != 0) // Probably put in with opposing teeth ignored
            {
                MathLibHVector nor = GetCenterSeparationTranslation(keeperActive.CurrentRoute, indItem, posPrev);
                if (nor.Length != 0)
                {
                    posPrev = MathLibXForm.Translate(nor) * posPrev;
                    processorMatrix = new MathLibMatrixProcessor(DistanceMaxInStep - nor.Length, AngleMaxInStep);
                    posNext = GetNextIncrement(indItem, keeperActive);
                    // return to initialized status
                    processorMatrix = new MathLibMatrixProcessor(DistanceMaxInStep, AngleMaxInStep);
                }
            }
            #endregion
            #region 3. Moving toward destined faced collision

            // Traces toward the desired pose; the result is accepted only if it differs from the
            // pose already held.
            MathLibXForm posTrace = TraceUntilCollide(keeperActive.CurrentRoute, posPrev, posNext, indItem);


            if (posTrace != null)
            {
                if (!posTrace.Equals(keeperActive.GetPreviousPos(indItem)))
                {
                    keeperActive.WriteLog(string.Format("Step size adjusted") + Environment.NewLine);
                    return keeperActive.TuckIn(indItem, posTrace);
                }
            }
            #endregion
            #region Getting space by scaling disatnce to form initial stages
            // Expansion starts DistanceMaxInStep outward along GetExpansionDirection and traces
            // back toward the previous pose, so the tooth sits as close to that pose as the route
            // allows. If the previous pose is itself free, the trace returns it. Retreat repeats
            // this inward.
            MathLibHVector dirExpandItem = GetExpansionDirection(indItem, posPrev);
            MathLibXForm posApart = MathLibXForm.Translate(DistanceMaxInStep * dirExpandItem) * posPrev;
            MathLibXForm posPopulatedBwd = TraceUntilCollide(keeperActive.CurrentRoute, posApart, posPrev, indItem);
            if (posPopulatedBwd != null)
            {
                keeperActive.WriteLog("Expansion" + Environment.NewLine);
                Utility.DebugWriteLine("Expansion");
                return keeperActive.TuckIn(indItem, posPopulatedBwd);
            }

            MathLibXForm posApartFwd = MathLibXForm.Translate(DistanceMaxInStep * -dirExpandItem) * posPrev;
            MathLibXForm posPopulatedFwd = TraceUntilCollide(keeperActive.CurrentRoute, posApartFwd, posPrev, indItem);
            if (posPopulatedFwd != null)
            {
                keeperActive.WriteLog("Retreat" + Environment.NewLine);
                Utility.DebugWriteLine("Retreat");
                return keeperActive.TuckIn(indItem, posPopulatedFwd);
            }
            #endregion

            #region 5. Current position is not assessible
            // Last resort: keep the previous pose if it is free; otherwise the tooth stays
            // untucked for this step.
            SortedSet<int> collided = CheckCollisionWithinStep(keeperActive.CurrentRoute, posPrev, indItem);
            // 4. Current position is not causing any conflict, therefore is to be assessed to retain current position
            if (collided.Count == 0)
            {
                keeperActive.WriteLog("Current pos tucked" + Environment.NewLine);
                return keeperActive.TuckIn(indItem, posPrev);
            }
            // 5. Solution has not been found.
            else
            {
                keeperActive.WriteLog("No feasible pos found" + Environment.NewLine);

                return false;
            }
            #endregion
        }

        /// <summary>
        /// Sums unit vectors, flattened into the base plane, that point from each wall-overlapping
        /// neighbour's centre to this tooth's centre. Any component of the sum that points toward
        /// one of those neighbours is then removed, and the result is normalised. indCollide
        /// receives the teeth whose meshes collide at this pose.
        /// </summary>
        internal MathLibHVector GetCenterSeparationDirection_WallCollisionCheck(IList<MathLibXForm> routeCurr, int indItem, MathLibXForm matTargetPos, out SortedSet<int> indCollide)
        {
            indCollide = CheckCollisionWithinStep(routeCurr, matTargetPos, indItem);
            List<int> indWallCollide = new List<int>();
            MathLibHVector ptCenTarget = matTargetPos * listMeshesAndMats[indItem].Item1.ExtendBox.Center;

            List<MathLibHVector> vecSeparationOfDesired = new List<MathLibHVector>();
            MathLibHVector wallSeparationSum = default(MathLibHVector);
            for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
            {
                if (routeCurr[ii] == null || indItem == ii)
                    continue;

                if (ObjWallCollisionCheck(indItem, matTargetPos, ii, routeCurr[ii]))
                {
                    indWallCollide.Add(ii);
                    MathLibHVector vecSeparation = ptCenTarget - routeCurr[ii] * listMeshesAndMats[ii].Item1.ExtendBox.Center;
                    // Dropping the base-normal component keeps the separation within the base
                    // plane.
                    vecSeparation -= vecSeparation.Dot(norDestined) * norDestined;
                    vecSeparationOfDesired.Add(vecSeparation.Normal);

                    wallSeparationSum += vecSeparationOfDesired.Last();
                }
            }

            foreach(MathLibHVector vecApart in vecSeparationOfDesired)
            {
                double projected = wallSeparationSum.Dot(vecApart);

                // A negative projection means the sum leans toward that neighbour, so that
                // component is subtracted, leaving the sum perpendicular to it.
                if (projected < 0.0)
                    wallSeparationSum -= projected * vecApart;
            }
            return wallSeparationSum.Normal;
        }

        [Obsolete]
        internal MathLibHVector GetCenterSeparationDirection(IList<MathLibXForm> routeCurr, int indItem, MathLibXForm matTargetPos, out SortedSet<int> indCollide)
        {
            indCollide = CheckCollisionWithinStep(routeCurr, matTargetPos, indItem);
            MathLibHVector ptCenTarget = matTargetPos * listMeshesAndMats[indItem].Item1.ExtendBox.Center;
            
            // Sums unit vectors pointing away from the teeth that collide in mesh, removes the
            // base-normal part and normalises.
            MathLibHVector nor = new MathLibHVector(0.0, 0.0, 0.0, 1.0);
            foreach (int ind in indCollide)
            {
                MathLibHVector dirCollidedApart = ptCenTarget - routeCurr[ind] * this[ind].ExtendBox.Center;
                dirCollidedApart /= dirCollidedApart.Length;

                nor += dirCollidedApart;
            }

            nor -= norDestined.Dot(nor) * norDestined;
            nor /= nor.Length;

            return nor;
        }

        internal MathLibHVector GetCenterSeparationTranslation(IList<MathLibXForm> routeCurr, int indItem, MathLibXForm matTargetPos)
        {
            MathLibHVector nor = GetCenterSeparationDirection_WallCollisionCheck(routeCurr, indItem, matTargetPos, out SortedSet<int> indCollide);
            // Walks along the separation direction in steps of RatioTraceOverIncrementLimit times
            // DistanceMaxInStep until the pose is free. With a limit of 1.0, it tries 0.05, then
            // 0.10, and so on.
            double iter = RatioTraceOverIncrementLimit * DistanceMaxInStep;
            double sum = 0.0;
            SortedSet<int>  setCollideAgain = new SortedSet<int>();
            MathLibXForm matIterAppliedTrans = matTargetPos;
            do {
                sum += iter;
                matIterAppliedTrans = MathLibXForm.Translate(sum * nor) * matTargetPos;
                setCollideAgain = CheckCollisionWithinStep(routeCurr, matIterAppliedTrans, indItem);

                // Gives up and returns (0, 0, 0, 1) if a tooth outside the original collision set
                // starts colliding, or if the distance passes DistanceMaxInStep. Callers test the
                // returned vector's length to detect this.
                if (setCollideAgain.Except(indCollide).Count() != 0 || sum > DistanceMaxInStep)
                    return new MathLibHVector(0, 0, 0, 1);
            } while (setCollideAgain.Count != 0);

            return sum * nor;
        }
        #endregion

        #region Process of Retraction
        /// <summary>
        /// Assesses the teeth in the given order against the keeper's current route, so each later
        /// tooth sees the teeth already placed. Returns true only if every tooth succeeded.
        /// </summary>
        internal bool TuckInOrder(ref Keeper<MathLibXForm> keeperActive, IEnumerable<int> orderToTuckIn)
        {
            keeperActive.WriteLog(Environment.NewLine);

            bool retuckComplete = true;

            foreach (int item in orderToTuckIn)
                if (!AssessMatrixAt(ref keeperActive, item))
                    retuckComplete = false;

            return retuckComplete;
        }

        internal bool TuckInOrder(ref Keeper<DisplacementOrganizer> keeperActive, IEnumerable<int> orderToTuckIn)
        {
            keeperActive.WriteLog(Environment.NewLine);
            bool retuckComplete = true;
            foreach (int indItem in orderToTuckIn)
            {
                if (!AssessMatrixAt(ref keeperActive, indItem))
                    retuckComplete = false;
                else
                {
                    DisplacementOrganizer dispMapped = keeperActive.GetPreviousPos(indItem);
                    MathLibXForm matComputed = mappers[indItem].GetMatrixForm(dispMapped);
                }
            }
            return retuckComplete;
        }

        /// <summary>
        /// Full-list tuck-in retraction process following either default or externally configured order.
        /// </summary>
        /// <param name="keeperActive"></param>
        /// <param name="orderTuckIn">Default: null; the order decided by methodTuckInActive decides; e.g. GetTuckInOrder_WithMaximalDisp</param>
        /// <returns>Failure = false</returns>
        internal bool TuckInRoute(ref Keeper<MathLibXForm> keeperActive, IEnumerable<int> orderTuckIn = null)
        {
            // Records how many full routes exist, so that success can be judged by whether this
            // round completed another.
            int countNumRouteFullCurrent = keeperActive.NoOfFullRoute;
            if (orderTuckIn == null)
                orderTuckIn = methodTuckInActive(keeperActive).ToList();

            // Indices missing from the order, such as teeth already at destination, are appended
            // so that every tooth is assessed.
            List<int> orgTucking = new List<int>(orderTuckIn);

            if (orgTucking.Count != listMeshesAndMats.Count)
            {
                SortedSet<int> sTucking = new SortedSet<int>(orderTuckIn);
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                    if (!sTucking.Contains(ii))
                        orgTucking.Add(ii);
            }
            TuckInOrder(ref keeperActive, orgTucking);

            // If some teeth are still untucked, each is retucked, heaviest first by GetItemWeight.
            if (!Keeper<MathLibXForm>.CheckIfRouteFull(keeperActive.CurrentRoute))
            {
                Dictionary<int, double> weights = new Dictionary<int, double>();
                foreach (int untucked in keeperActive.GetUntuckedInCurrentRoute())
                    weights.Add(untucked, GetItemWeight(untucked, keeperActive.GetPreviousPos(untucked)));

                IEnumerable<int> untuckedsDescendingWeights = weights.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key);

                foreach (int item in untuckedsDescendingWeights)
                    Retuck(ref keeperActive, item);
            }

            bool success = keeperActive.NoOfFullRoute > countNumRouteFullCurrent; // false if retuck fails
            return success;
        }
        /// <summary>
        /// Full-list tuck-in retraction process following either default or externally configured order.
        /// </summary>
        /// <param name="keeperActive"></param>
        /// <param name="orderTuckIn">Default: null; the order decided by GetTuckInOrder_TransformationMapper</param>
        /// <returns>Failure = false</returns>
        internal bool TuckInRoute(ref Keeper<DisplacementOrganizer> keeperActive, IEnumerable<int> orderTuckIn = null)
        {
            // Mapper-based counterpart of TuckInRoute; untucked weights use each tooth's previous
            // pose converted to a matrix by its mapper.
            int countNumRouteFullCurrent = keeperActive.NoOfFullRoute;
            if (orderTuckIn == null)
                orderTuckIn = GetTuckInOrder_TransformationMapper(keeperActive);

            List<int> orgTucking = new List<int>(orderTuckIn);

            if (orgTucking.Count != listMeshesAndMats.Count)
            {
                SortedSet<int> sTucking = new SortedSet<int>(orderTuckIn);
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                    if (!sTucking.Contains(ii))
                        orgTucking.Add(ii);
            }
            TuckInOrder(ref keeperActive, orgTucking);

            if (!Keeper<DisplacementOrganizer>.CheckIfRouteFull(keeperActive.CurrentRoute))
            {
                Dictionary<int, double> weights = new Dictionary<int, double>();
                foreach (int untucked in keeperActive.GetUntuckedInCurrentRoute())
                    weights.Add(untucked, GetItemWeight(untucked, mappers[untucked].GetMatrixForm(keeperActive.GetPreviousPos(untucked))));

                IEnumerable<int> untuckedsDescendingWeights = weights.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key);

                foreach (int item in untuckedsDescendingWeights)
                    Retuck(ref keeperActive, item);
            }

            bool success = keeperActive.NoOfFullRoute > countNumRouteFullCurrent; // false if retuck fails
            return success;
        }

        #region IPR suggestions
        /// <summary>
        /// Reports every tooth of each initial-setup collision group that contains a tooth left
        /// null in the final route. Without setupInit, every tooth gets a default XForm.
        /// </summary>
        public ICollection<int> CheckIPRSuggestion(List<List<MathLibXForm>> routesResult, IList<MathLibXForm> setupInit=null)
        {
            if(setupInit == null)
            {
                setupInit = new List<MathLibXForm>();
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                    setupInit.Add(new MathLibXForm());
            }
            
            SortedSet<int>[] indCollideSets = CheckStepCollision(setupInit);
            // Only the last route is examined; Last throws if routesResult is empty.
            List<MathLibXForm> setFinal = routesResult.Last<List<MathLibXForm>>();

            SortedSet<int> indFinalFailure = new SortedSet<int>();

            for (int ii = 0; ii < setFinal.Count; ii++)
                if (setFinal[ii] == null)
                    foreach (SortedSet<int> collided in indCollideSets)
                        if (collided.Contains(ii))
                            indFinalFailure.UnionWith(collided);

            return indFinalFailure;
        }
        #endregion
        /// <summary>
        /// Main function to take some sequence of individual movement steps of 
        /// included teeth and also skip teeth unfeasible.
        /// </summary>
        /// <param name="routesFull">Last Route in the list gives a result of Anterior, Canine and Lateral teeth.</param>
        /// <returns></returns>
        public int[] GetFullRoute(out List<List<MathLibXForm>> routesFull, out string logProcess,
            IList<MathLibXForm> setupInit = null, bool flagPacking = true)
        {
            // Initial collisions are cleared before either planner runs, which changes the stored
            // meshes.
            if (ToClearInitialCollision)
                ClearInitialCollision();

            // flagPacking selects the mapper-based planner, which also packs the teeth before each
            // round.
            if (!flagPacking)
                return GetFullRoute_XFormBased(out routesFull, out logProcess, setupInit);
            else
                return GetFullRoute_TransformationMapperBased(out routesFull, out logProcess, setupInit);
        }

        internal int[] GetFullRoute_XFormBased(out List<List<MathLibXForm>> routesFull, out string logProcess,
            IList<MathLibXForm> setupInit = null)
        {
            routesFull = new List<List<MathLibXForm>>();

            if (setupInit == null)
            {
                List<MathLibXForm> identities = new List<MathLibXForm>();
                for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
                    identities.Add(new MathLibXForm());
                setupInit = identities;
            }
            Keeper<MathLibXForm> keeper = new Keeper<MathLibXForm>(setupInit);
            keeper.WriteLog(string.Format("Start of GetFullRoute, {0}",
                this.centerRot) + Environment.NewLine);
            keeper.WriteLog(string.Format("Trans/ rot limit {0:0.00000}, {1:0.00000}" + Environment.NewLine,
                DistanceMaxInStep, AngleMaxInStep));

            bool toRetain = true;
            int counter = 0;
            // Rounds continue while each round completes a new full route, up to MaximalNoOfRoute
            // rounds.
            while (toRetain && counter < MaximalNoOfRoute)
            {
                keeper.WriteLog(string.Format("Step {0}{1}", (keeper.AllRoutes.Count - 1), Environment.NewLine));
                toRetain = TuckInRoute(ref keeper, null);

                counter++;
            }

            // The keeper's first route is dropped, matching the mapper path, which converts routes
            // from index 1.
            routesFull = keeper.AllRoutes;
            routesFull.RemoveAt(0);
            logProcess = keeper.TuckInLog;

            // Returns the teeth still away from destination; an empty array means every tooth
            // arrived.
            return methodTuckInActive(keeper);
        }

        internal int[] GetFullRoute_TransformationMapperBased(out List<List<MathLibXForm>> routesPlanned, out string logPlanning,
            IList<MathLibXForm> routeInit = null)
        {
            routesPlanned = new List<List<MathLibXForm>>();

            List<DisplacementOrganizer> dispsInit = new List<DisplacementOrganizer>();
            for (int ii = 0; ii < listMeshesAndMats.Count; ii++)
            {
                // Without an initial route, each tooth starts at zero rotation and a default
                // translation; otherwise poses are converted through each tooth's mapper.
                if (routeInit == null)
                    dispsInit.Add(new DisplacementOrganizer(0.0, default));
                else dispsInit.Add(mappers[ii].GetDisplacementForm(routeInit[ii]));
            }
            Keeper<DisplacementOrganizer> keeper = new Keeper<DisplacementOrganizer>(dispsInit);

            keeper.WriteLog(string.Format("Start of GetFullRoute, {0}",
                this.centerRot) + Environment.NewLine);
            keeper.WriteLog(string.Format("Trans/ rot limit {0:0.00000}, {1:0.00000}" + Environment.NewLine,
                DistanceMaxInStep, AngleMaxInStep));

            bool toRetain = true;
            int counter = 0;

            while (toRetain && counter < MaximalNoOfRoute)
            {
                // Each round first packs the current route, a step PackRoute skips unless the
                // route is full, and then tucks the next route.
                PackRoute(ref keeper);

                keeper.WriteLog(string.Format("Step {0}{1}", (keeper.AllRoutes.Count - 1), Environment.NewLine));
                toRetain = TuckInRoute(ref keeper, null);

                counter++;
            }
            // Routes from index 1 onward are converted back to matrices.
            for (int ii = 1; ii < keeper.AllRoutes.Count; ii++)
                routesPlanned.Add(ConvertRouteFromOrganizersToXForm(keeper.AllRoutes[ii]).ToList());

            logPlanning = keeper.TuckInLog;

            // Returns the teeth with nonzero remaining displacement.
            return GetTuckInOrder_TransformationMapper(keeper);
        }

        /// <summary>
        /// Tries to place an untucked tooth by making room around it. Trial keepers copy the last
        /// full route and the current route, MakeSpaceAt opens a number of positions on one side,
        /// and the tooth plus the opened neighbours are tucked in. Directions alternate and the
        /// step count grows until no neighbour remains within reach on either side.
        /// </summary>
        internal bool Retuck(ref Keeper<MathLibXForm> keeperActive, int indItem)
        {
            // Teeth already placed in the current route are not retucked.
            if (keeperActive.CurrentRoute[indItem] != null)
                return false;

            List<int> orderTuckIn = GetTuckInOrder_WithMaximalDisp(keeperActive).ToList();
            int ind = GetSuggestedRetuckDirection(orderTuckIn, indItem);

            int steps = 1;
            List<MathLibXForm> routeFull = keeperActive.AllRoutes[keeperActive.NoOfFullRoute - 1];
            MathLibXForm[] curr = keeperActive.CurrentRoute;

            do
            {
                // Each step count gets two tries: the suggested direction, then its opposite. ind
                // is flipped twice per step count, so every step count starts with the suggested
                // direction again.
                for (int ii = 0; ii < 2; ii++)
                {
                    Keeper<MathLibXForm> keeperRetuck = new Keeper<MathLibXForm>(routeFull);

                    // make a route with precendently decided order till indTooth
                    for (int jj = 0; jj < routeFull.Count; jj++)
                        keeperRetuck.TuckIn(jj, curr[jj]);

                    // The trial keeper is tested first, so the active keeper changes only when the
                    // same moves have already succeeded in the trial.
                    if (keeperRetuck.MakeSpaceAt(indItem, ind == 1, steps))
                    {
                        keeperActive.WriteLog(string.Format("In Retuck: space to make {0} at {1} in {2} direction", steps, indItem, ind == 1 ? "ascending" : "descending"));

                        List<int> indsToMoveOut = new List<int>();
                        // With steps 2 and direction +1, the teeth indItem, indItem+1 and
                        // indItem+2 are retucked in that order.
                        for (int step = 0; step <= steps; step++)
                            indsToMoveOut.Add(indItem + ind * step);

                        if (TuckInOrder(ref keeperRetuck, indsToMoveOut))
                        {
                            keeperActive.MakeSpaceAt(indItem, ind == 1, steps);
                            return TuckInOrder(ref keeperActive, indsToMoveOut);
                        }
                    }
                    ind *= -1;
                }

                steps++;
            } while (indItem - steps >= 0 || indItem + steps < listMeshesAndMats.Count);

            return false;
        }

        /// <summary>
        /// Transforms teeth one by one individually (single-threaded).
        /// Returns whether the Keeper has been tucked into
        /// </summary>
        /// <param name="keeperActive"></param>
        /// <param name="indItem"></param>
        /// <returns></returns>
        internal bool Retuck(ref Keeper<DisplacementOrganizer> keeperActive, int indItem)
        {
            // Mapper-based counterpart of Retuck, ordering the teeth with
            // GetTuckInOrder_TransformationMapper.
            if (keeperActive.CurrentRoute[indItem] != null)
                return false;

            List<int> orderTuckIn = GetTuckInOrder_TransformationMapper(keeperActive).ToList();
            int ind = GetSuggestedRetuckDirection(orderTuckIn, indItem);

            int steps = 1;
            List<DisplacementOrganizer> routeFull = keeperActive.AllRoutes[keeperActive.NoOfFullRoute - 1];
            DisplacementOrganizer[] curr = keeperActive.CurrentRoute;

            do
            {
                for (int ii = 0; ii < 2; ii++)
                {
                    Keeper<DisplacementOrganizer> keeperRetuck = new Keeper<DisplacementOrganizer>(routeFull);

                    // make a route with precendently decided order till indTooth
                    for (int jj = 0; jj < routeFull.Count; jj++)
                        keeperRetuck.TuckIn(jj, curr[jj]);

                    if (keeperRetuck.MakeSpaceAt(indItem, ind == 1, steps))
                    {
                        keeperActive.WriteLog(string.Format("In Retuck: space to make {0} at {1} in {2} direction{3}",
                            steps, indItem, ind == 1 ? "ascending" : "descending", Environment.NewLine));

                        List<int> indsToMoveOut = new List<int>();
                        for (int step = 0; step <= steps; step++)
                            indsToMoveOut.Add(indItem + ind * step);

                        if (TuckInOrder(ref keeperRetuck, indsToMoveOut))
                        {
                            keeperActive.MakeSpaceAt(indItem, ind == 1, steps);
                            return TuckInOrder(ref keeperActive, indsToMoveOut);
                        }
                    }
                    ind *= -1;
                }
                steps++;
            } while (indItem - steps >= 0 || indItem + steps < listMeshesAndMats.Count);

            return false;
        }

        /// <summary>
        /// Returns -1 when the previous neighbour comes earlier in the tuck-in order than the next
        /// neighbour, and +1 otherwise. A neighbour absent from the order has index -1 and counts
        /// as earliest. With order [5, 3, 4] and tooth 4, neighbour 5 comes first, giving +1.
        /// </summary>
        private int GetSuggestedRetuckDirection(List<int> orderTuckIn, int indToTuck)
        {
            int[] indexInOrder = new int[] { -1, -1 };
            for (int ii = 0; ii < indexInOrder.Length; ii++)
            {
                int curInd = indToTuck + ((ii == 0) ? -1 : 1);
                indexInOrder[ii] = orderTuckIn.FindIndex(ind => ind == curInd);
            }

            return (indexInOrder[0] < indexInOrder[1]) ? -1 : 1;
        }

        /// <summary>
        /// Packs the teeth heaviest first by GetItemWeight and returns the translation for each
        /// index. Each packing translation is applied before the next tooth is packed, so later
        /// teeth see the updated positions.
        /// </summary>
        internal IEnumerable<MathLibHVector> PackRoute(IEnumerable<MathLibXForm> routeCurr)
        {
            MathLibXForm[] routePosArr=routeCurr.ToArray();
            MathLibHVector[] vecPackArr = new MathLibHVector[routeCurr.Count()];

            Dictionary<int, double> weights = new Dictionary<int, double>();

            for(int ii = 0; ii < listMeshesAndMats.Count; ii++)
                weights.Add(ii, GetItemWeight(ii, routePosArr[ii]));

            IEnumerable<int> indWeightSortedDescending = weights.OrderByDescending(kvp => kvp.Value).Select(kvp=>kvp.Key);

            foreach(int indPacked in indWeightSortedDescending)
            {
                vecPackArr[indPacked] = methodToPack(routePosArr, indPacked);
                routePosArr[indPacked] = MathLibXForm.Translate(vecPackArr[indPacked]) * routePosArr[indPacked];
            }
            return vecPackArr;
        }

        internal MathLibHVector PackTooth_DirectPath(IList<MathLibXForm> routeCurr, int indItem)
        {
            // Moves the box centre toward its destination position, capped at
            // RatioPackOverIncrementLimit times DistanceMaxInStep, and traces that translation to
            // the first collision. A gap of 2.0 with a limit of 1.0 is capped to 0.6.
            MathLibHVector ptOrg = this[indItem].ExtendBox.Center;
            MathLibHVector vecDifference = listMeshesAndMats[indItem].Item2 * ptOrg - routeCurr[indItem] * ptOrg;
            if (vecDifference.Length > RatioPackOverIncrementLimit * DistanceMaxInStep)
                vecDifference *= RatioPackOverIncrementLimit * DistanceMaxInStep / vecDifference.Length;
            MathLibXForm matTarget = TraceUntilCollide(routeCurr, routeCurr[indItem], MathLibXForm.Translate(vecDifference) * routeCurr[indItem], indItem);
            // A tooth that already collides gets a default-constructed vector, so it is not moved.
            if (matTarget == null)
                return new MathLibHVector();
            return matTarget.Translation - routeCurr[indItem].Translation;
        }

        /// <summary>
        /// Splits the remaining translation into in-plane, base-normal and expansion components and
        /// grows each component's fraction in turn. The combined move stays within the packing cap
        /// and free of collisions, using coarse steps first and then finer ones.
        /// </summary>
        internal MathLibHVector PackTooth_ClosePack(IList<MathLibXForm> routeCurr, int indItem)
        {
            // 1. decompose into primary directions
            IEnumerable<MathLibHVector> vecPrimaryForPack = DecomposeResidualTranslation(indItem, routeCurr.ElementAt<MathLibXForm>(indItem));
            if (vecPrimaryForPack == null)
                return new MathLibHVector();

            double[] ratios = new double[vecPrimaryForPack.Count<MathLibHVector>()];

            // The passes use multipliers 4, 2 and 1. The fraction step is the multiplier times
            // RatioTraceOverIncrementLimit times DistanceMaxInStep, divided by the component
            // length: 4 times 0.05 times 1.0 over 2.0 gives 0.1 for a 2.0 component.
            double ratioMultiplier = 4.0;
            // 2. for each vector in sequence of greatest translation
            do
            {
                for (int ii = 0; ii < vecPrimaryForPack.Count();ii++)
                {
                    MathLibHVector curr = vecPrimaryForPack.ElementAt(ii);
                    double ratioScale   = ratioMultiplier * RatioTraceOverIncrementLimit * DistanceMaxInStep / curr.Length;
                    MathLibHVector residualPrev = new MathLibHVector(0, 0, 0, 1);
                    // Sum of the other components at their current fractions.
                    for (int jj = 0; jj < vecPrimaryForPack.Count(); jj++)
                    {
                        if (jj != ii)
                        {
                            MathLibHVector vecTimesRatio = ratios[jj] * vecPrimaryForPack.ElementAt<MathLibHVector>(jj);
                            residualPrev = residualPrev + vecTimesRatio;
                        }
                    }

                    while (ratios[ii] < 1.0 && (residualPrev + ratios[ii] * curr).Length < RatioPackOverIncrementLimit * DistanceMaxInStep)
                    {
                        double ratioNext = ratios[ii] + ratioScale;
                        MathLibHVector moved = residualPrev + ratioNext * curr;
                        // The components are mutually perpendicular, so the fraction that lands
                        // exactly on the cap is the square root of cap squared minus residual
                        // length squared, divided by the component length. With a cap of 0.6, a
                        // residual of 0.36 and a component of 1.0, the fraction is 0.48.
                        if (moved.Length > RatioPackOverIncrementLimit * DistanceMaxInStep){
                            double multupQuart = Math.Pow(RatioPackOverIncrementLimit * DistanceMaxInStep, 2.0) - Math.Pow(residualPrev.Length, 2.0);
                            ratioNext = Math.Sqrt(multupQuart) / curr.Length;
                        }
                        if (ratioNext > 1.0)
                            ratioNext = 1.0;

                        MathLibXForm nextStep = MathLibXForm.Translate(ratioNext * curr + residualPrev);
                        if (CheckCollisionWithinStep(routeCurr, nextStep * routeCurr[indItem], indItem).Count != 0)
                            break;

                        // No progress means the cap has been reached, so this component stops
                        // growing.
                        if (ratioNext == ratios[ii])
                            break;

                        ratios[ii] = ratioNext;
                    }
                }
                ratioMultiplier /= 2.0;
            } while (ratioMultiplier >= 1.0);

            MathLibHVector recmpVec = new MathLibHVector(0, 0, 0, 1);
            for (int ii = 0; ii < vecPrimaryForPack.Count(); ii++)
                recmpVec += ratios[ii] * vecPrimaryForPack.ElementAt(ii);

            return recmpVec;
        }

        #region Tooth movement, packing, and other movements
        internal IEnumerable<MathLibHVector> DecomposeResidualTranslation(int indItem, MathLibXForm matCurr)
        {
            // Splits the centre's remaining translation to destination into a part along the
            // expansion direction, a part along the base normal, and the rest. Returns null when
            // the centre is already at its destination.
            MathLibHVector dirExpandItem = GetExpansionDirection(indItem, matCurr);

            Tuple<MeshLibIMesh, MathLibXForm, BrileDor.Geometry.TreeStructure.ObbTree> meshMatTpl = listMeshesAndMats[indItem];

            MathLibHVector tooth2orgTrans = meshMatTpl.Item2 * meshMatTpl.Item1.ExtendBox.Center - matCurr * meshMatTpl.Item1.ExtendBox.Center;
            if (tooth2orgTrans.Length == 0)
                return null;

            List<MathLibHVector> primCom = new List<MathLibHVector>();

            // Since tooth shapes are arranged in arch, the teeth can be occluded in expanding direction; check dirExpandItem*
            primCom.Add(tooth2orgTrans.Dot(dirExpandItem) * dirExpandItem);
            tooth2orgTrans -= primCom[0];

            primCom.Add(tooth2orgTrans.Dot(norDestined) * norDestined);
            primCom.Add(tooth2orgTrans - primCom[1]);
            // Reversed so that the remainder comes first and the expansion part last.
            primCom.Reverse(); // first to delineate, moved out at last.

            return primCom;
        }
        /// <summary>
        /// Perform to pack teeth placed inside of the current route of the keeper.
        /// </summary>
        /// <param name="keeperActive"></param>
        /// <returns></returns>
        internal bool PackRoute(ref Keeper<MathLibXForm> keeperActive)
        {
            // Packing runs only on a full route, and the per-tooth translations are handed to the
            // keeper.
            if (!Keeper<MathLibXForm>.CheckIfRouteFull(keeperActive.CurrentRoute))
                return false;

            IEnumerable<MathLibHVector> transPack = PackRoute(keeperActive.CurrentRoute);

            return keeperActive.SetPreexistTranslation(transPack);
        }

        internal bool PackRoute(ref Keeper<DisplacementOrganizer> keeperActive)
        {
            if (!Keeper<DisplacementOrganizer>.CheckIfRouteFull(keeperActive.CurrentRoute))
                return false;

            // The organizer route is converted to matrices so the shared packing code can run on
            // it.
            IEnumerable<MathLibXForm> xformCurr = ConvertRouteFromOrganizersToXForm(keeperActive.CurrentRoute);
            IEnumerable<MathLibHVector> transPack = PackRoute(xformCurr);

            return keeperActive.SetPreexistTranslation(transPack);
        }
        /// <summary>
        /// Mapper-based counterpart of the matrix AssessMatrixAt. Poses are DisplacementOrganizer
        /// values converted through the mappers for collision tests, and every accepted pose passes
        /// through TopUpBeforeTuckIntoKeeper.
        /// </summary>
        internal bool AssessMatrixAt(ref Keeper<DisplacementOrganizer> keeperActive, int indItem)
        {
            keeperActive.WriteLog(string.Format("{0,5}: ", indItem));
            
            DisplacementOrganizer posPrev = keeperActive.GetPreviousPos(indItem);

            MathLibXForm matPrev = mappers[indItem].GetMatrixForm(posPrev);
            IList<MathLibXForm> mats = ConvertRouteFromOrganizersToXForm(keeperActive.CurrentRoute);
            #region Increment Position
            // The next increment takes the keeper's preexisting translation, which PackRoute sets.
            DisplacementOrganizer posNext = mappers[indItem].GetNextIncrementInDispForm(
                keeperActive.GetPreexistTranslationAt(indItem), this.processorMatrix,
                keeperActive.GetPreviousPos(indItem));
            MathLibXForm matNext = mappers[indItem].GetMatrixForm(posNext);
            #endregion
            #region 1. Try to move to where it's supposed to move
            if (Keeper<MathLibXForm>.CheckIfRouteFull(mats.ToArray()) || CheckCollisionWithinStep(mats, matNext, indItem).Count == 0)
            {
                TopUpBeforeTuckIntoKeeper(ref keeperActive, indItem, posNext);
                keeperActive.WriteLog(Environment.NewLine);

                return true;
            }
            #endregion
            #region 2. Put in somewhere either (a) where it's feasible or (b) previous position

            if (CheckCollisionWithinStep(mats, mappers[indItem].GetMatrixForm(posPrev), indItem).Count != 0) // Probably put in with opposing teeth ignored
            {
                MathLibHVector nor = GetCenterSeparationTranslation(mats, indItem, matPrev);
                if (nor.Length != 0)
                {
                    keeperActive.WriteLog(string.Format("- center separation - {0:0.000} ", nor.Length));
                    // The separation is added to the previous translation and reused as the
                    // preexisting translation when the next increment is computed.
                    posPrev = new DisplacementOrganizer(posPrev.angRot, posPrev.trans + nor);
                    matPrev = mappers[indItem].GetMatrixForm(posPrev);
                    posNext = mappers[indItem].GetNextIncrementInDispForm(nor, this.processorMatrix,
                        keeperActive.GetPreviousPos(indItem));
                    matNext = mappers[indItem].GetMatrixForm(posNext);
                }
            }
            #endregion
            #region 3. Moving toward destined faced collision

            DisplacementOrganizer dispTraced = TraceUntilCollide(mats, indItem, mappers[indItem].GetDisplacementForm(matPrev), posNext);


            if (dispTraced != null && !dispTraced.Equals(keeperActive.GetPreviousPos(indItem)))
            {
                keeperActive.WriteLog(string.Format("Step size adjusted") + Environment.NewLine);
                return TopUpBeforeTuckIntoKeeper(ref keeperActive, indItem, dispTraced);

            }
            #endregion
            #region Getting space by scaling disatnce to form initial stages
            MathLibHVector dirExpandItem = GetExpansionDirection(indItem, matPrev);
            // Expansion and retreat add DistanceMaxInStep along or against the expansion direction
            // to the translation, then trace back toward the previous pose.
            DisplacementOrganizer posApart = new DisplacementOrganizer(posPrev.angRot, DistanceMaxInStep * dirExpandItem + posPrev.trans);
            DisplacementOrganizer dispPopulatedBwd = TraceUntilCollide(mats, indItem, posApart, posPrev);
            if (dispPopulatedBwd != null)
            {
                keeperActive.WriteLog("Expansion" + Environment.NewLine);
                return TopUpBeforeTuckIntoKeeper(ref keeperActive, indItem, dispPopulatedBwd);
            }

            DisplacementOrganizer posApartFwd = new DisplacementOrganizer(posPrev.angRot, posPrev.trans + DistanceMaxInStep * -dirExpandItem);
            DisplacementOrganizer posPopulatedFwd = TraceUntilCollide(mats, indItem, posApartFwd, posPrev);
            if (posPopulatedFwd != null)
            {
                keeperActive.WriteLog("Retreat" + Environment.NewLine);
                return TopUpBeforeTuckIntoKeeper(ref keeperActive, indItem, posPopulatedFwd);
            }
            #endregion

            #region 5. Current position is not assessible
            SortedSet<int> collided = CheckCollisionWithinStep(mats, matPrev, indItem);
            // 4. Current position is not causing any conflict, therefore is to be assessed to retain current position
            if (collided.Count == 0)
            {
                keeperActive.WriteLog("Current pos tucked" + Environment.NewLine);
                return TopUpBeforeTuckIntoKeeper(ref keeperActive, indItem, posPrev);
            }
            // 5. Solution has not been found.
            else
            {
                keeperActive.WriteLog("No feasible pos found" + Environment.NewLine);

                return false; 
            }
            #endregion
        }

        /// <summary>
        /// Before storing a pose that moves less than DistanceMaxInStep, pushes it further toward
        /// destination. The fractions of the remaining x, y and z translation and rotation angle
        /// are raised one at a time while the pose stays collision-free and within
        /// DistanceMaxInStep of the previous pose.
        /// </summary>
        internal bool TopUpBeforeTuckIntoKeeper(ref Keeper<DisplacementOrganizer> keeperActive, 
            int indItem, DisplacementOrganizer posToTuck)
        {
            MathLibXForm[] mats = ConvertRouteFromOrganizersToXForm(keeperActive.CurrentRoute).ToArray();
            DisplacementOrganizer posOrg = keeperActive.GetPreviousPos(indItem);
            if (mappers[indItem].GetMaximalDisplacement(posToTuck, posOrg) >= DistanceMaxInStep)
            {
                return keeperActive.TuckIn(indItem, posToTuck);
            }

            MathLibHVector transDiff = mappers[indItem].dispToDest.trans - posToTuck.trans;
            double[] compTransDiff = new double[] { transDiff.X, transDiff.Y, transDiff.Z,
                mappers[indItem].dispToDest.angRot - posToTuck.angRot };
            // Components already at their destination value start at fraction 1 and are never
            // changed.
            double[] scalesCurr = compTransDiff.Select<double, double>(comp => (comp == 0) ? 1.0 : 0.0).ToArray();
            // The increment shrinks by a factor of 0.3 on each pass: 0.1, then 0.03, then 0.009.
            double increment = 0.1;

            double[] scalesFwd = new double[0];

            do
            {
                scalesFwd = new List<double>(scalesCurr).ToArray();

                // ii advances only when a component reaches 1 or its next raise fails; a failed
                // raise restores the last accepted fraction.
                for (int ii = 0; ii < scalesCurr.Length;)
                {
                    if (scalesFwd[ii] == 1.0)
                        ii++;
                    else {
                        scalesFwd[ii] += increment;
                        if (scalesFwd[ii] > 1.0)
                            scalesFwd[ii] = 1.0;

                        MathLibHVector deltaTrans = new MathLibHVector(scalesFwd[0] * compTransDiff[0], scalesFwd[1] * compTransDiff[1],
                            scalesFwd[2] * compTransDiff[2], 1.0);
                        DisplacementOrganizer disp = new DisplacementOrganizer(posToTuck.angRot + scalesFwd[3] * compTransDiff[3], posToTuck.trans + deltaTrans);
                        if (CheckCollisionWithinStep(mats, mappers[indItem].GetMatrixForm(disp), indItem).Count != 0 ||
                            mappers[indItem].GetMaximalDisplacement(disp, posOrg) > DistanceMaxInStep)
                        {
                            scalesFwd[ii] = scalesCurr[ii];
                            ii++;
                        }
                        else scalesCurr[ii] = scalesFwd[ii];
                    }
                }

                increment *= 0.3;
            } while (increment * compTransDiff[0] > RatioTraceOverIncrementLimit * DistanceMaxInStep ||
                increment * compTransDiff[1] > RatioTraceOverIncrementLimit * DistanceMaxInStep ||
                increment * compTransDiff[2] > RatioTraceOverIncrementLimit * DistanceMaxInStep ||
                increment * compTransDiff[3] > RatioTraceOverIncrementLimit * AngleMaxInStep);

            // Stores the pose built from the last accepted fractions.
            return keeperActive.TuckIn(indItem,
                new DisplacementOrganizer(posToTuck.angRot + scalesCurr[3] * compTransDiff[3], posToTuck.trans + new MathLibHVector(scalesCurr[0] * transDiff.X, scalesCurr[1] * transDiff.Y, scalesCurr[2] * transDiff.Z, 1.0)));
        }
        [Obsolete]
        internal DisplacementOrganizer GetNextIncrement_WithTransformationMapper(int indItem, Keeper<MathLibXForm> keeperActive,
            MathLibHVector transPreexist = default(MathLibHVector))
        {
            TransformationMapper mapper = this.mappers[indItem];
            DisplacementOrganizer dispCurr = mapper.GetDisplacementForm(keeperActive.GetPreviousPos(indItem));
            return this.mappers[indItem].GetNextIncrementInDispForm(transPreexist, this.processorMatrix, dispCurr);
        }

        /// <summary>
        /// Converts route entry ii with mapper ii, so the route must be index-aligned with the
        /// teeth.
        /// </summary>
        internal IList<MathLibXForm> ConvertRouteFromOrganizersToXForm(IList<DisplacementOrganizer> organizers)
        {
            List<MathLibXForm> retRoute = new List<MathLibXForm>();
            for (int ii = 0; ii < organizers.Count; ii++)
                retRoute.Add(this.mappers[ii].GetMatrixForm(organizers[ii]));

            return retRoute;
        }

        /// <summary>
        /// Mapper-based tuck-in order: the teeth with nonzero remaining displacement, largest
        /// first.
        /// </summary>
        internal int[] GetTuckInOrder_TransformationMapper(Keeper<DisplacementOrganizer> keeperActive)
        {
            Dictionary<int, double> maxDisp = new Dictionary<int, double>();
            for(int ii = 0; ii < mappers.Count; ii++)
            {
                double extDisp = mappers[ii].GetMaximalDisplacement(mappers[ii].dispToDest, keeperActive.GetPreviousPos(ii));
                if (extDisp != 0)
                    maxDisp.Add(ii, extDisp);
            }
            return maxDisp.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();
        }

        /// <summary>
        /// Mapper-based trace from posCurr toward posToward. Returns null if posCurr collides and
        /// posToward if it is free. Otherwise translation and then rotation advance in steps of
        /// 0.3, then 0.09, and so on of the full difference, each stopping at the first colliding
        /// trial.
        /// </summary>
        internal DisplacementOrganizer TraceUntilCollide(IList<MathLibXForm> routeCurr, int indItem, DisplacementOrganizer posCurr, DisplacementOrganizer posToward)
        {
            // 1a. if current position already makes collision, return nothing.
            // 1b. if the destined after incremental motion does not collide with anything, no need for adjustment
            MathLibXForm[] matsConverted = routeCurr.ToArray();
            if (CheckCollisionWithinStep(matsConverted, mappers[indItem].GetMatrixForm(posCurr), indItem).Count != 0)
                return null;
            if (CheckCollisionWithinStep(matsConverted, mappers[indItem].GetMatrixForm(posToward), indItem).Count == 0)
                return posToward;

            // 2. Approach the destined in decreasing increments of translation and rotation
            double adjustAngleToGo = posToward.angRot - posCurr.angRot;
            MathLibHVector vecTranToGo = posToward.trans - posCurr.trans;
            double scaleCurr = 1.0;
            double multiplier = 0.3;
            MathLibHVector transReached = posCurr.trans;
            double angleReached = posCurr.angRot;

            do
            {
                scaleCurr *= multiplier;

                // translation
                do
                {
                    MathLibHVector transTried = transReached + scaleCurr * vecTranToGo;
                    // A trial that would overshoot is clamped to the target translation.
                    if ((transTried - posCurr.trans).Length / vecTranToGo.Length > 1.0)
                        transTried = posToward.trans;

                    MathLibXForm matAdjustTried = mappers[indItem].GetMatrixForm(new DisplacementOrganizer(angleReached, transTried));
                    if (CheckCollisionWithinStep(matsConverted, matAdjustTried, indItem).Count != 0)
                        break;
                    transReached = transTried;
                } while ((transReached - posCurr.trans).Length / vecTranToGo.Length < 1.0 && (transReached - posCurr.trans).Length != 0.0);

                // rotation
                do
                {
                    double angleTried = angleReached + scaleCurr * adjustAngleToGo;
                    // A trial angle past the target is clamped to the target angle.
                    if ((angleTried - posCurr.angRot) / adjustAngleToGo > 1.0)
                        angleTried = posToward.angRot;

                    MathLibXForm matAdjustTried = mappers[indItem].GetMatrixForm(new DisplacementOrganizer(angleTried, transReached));
                    if (CheckCollisionWithinStep(matsConverted, matAdjustTried, indItem).Count != 0)
                        break;
                    angleReached = angleTried;
                } while ((angleReached - posCurr.angRot) / adjustAngleToGo < 1.0 && Math.Abs(angleReached - posCurr.angRot) != 0.0);

            } while (Math.Abs(scaleCurr * adjustAngleToGo) > RatioTraceOverIncrementLimit * AngleMaxInStep
                    || scaleCurr * vecTranToGo.Length > RatioTraceOverIncrementLimit * DistanceMaxInStep);

            // Returns the farthest collision-free translation and angle reached.
            return new DisplacementOrganizer(angleReached, transReached);
        }

        #endregion
        #endregion

        #region Axial groupers
        /// <summary>
        /// Gathers teeth that move together: their meshes are combined into one planned item that
        /// shares a single destination matrix.
        /// </summary>
        public struct ToothGrouper
        {
            private List<MeshLibIMesh> meshes;
            private MathLibXForm matTarget;
            public ToothGrouper(IEnumerable<MeshLibIMesh> tInGroup, MathLibXForm matGiven = null)
            {
                // Null meshes give an empty group, and a null matrix gives a default XForm.
                this.meshes = (tInGroup == null) ? new List<MeshLibIMesh>() : tInGroup.ToList();
                this.matTarget = (matGiven == null) ? new MathLibXForm() : matGiven;
            }
            public MeshLibIMesh GetCombined()
            {
                return Utilities.MeshAndPolylineTool.CombineMeshes(this.meshes);
            }
            internal List<MeshLibIMesh> GetDestinedIndividuals()
            {
                MathLibXForm matDestined = this.matTarget;
                return this.meshes.Select<MeshLibIMesh, MeshLibIMesh>(
                    mod => Utilities.MeshAndPolylineTool.TransformMesh(mod, matDestined)).ToList();
            }
            /// <summary>
            /// Produces one combined mesh and one matrix per grouper, in order. The out list
            /// receives every individual tooth, moved to its group's destination, for fitting the
            /// base curve.
            /// </summary>
            internal static Tuple<List<MeshLibIMesh>, List<MathLibXForm>> 
                GetMeshesForRoutePlannerAndBaseGenerator(IEnumerable<ToothGrouper> groupersGiven, out List<MeshLibIMesh> destinedForBaseGenerator)
            {
                destinedForBaseGenerator = new List<MeshLibIMesh>();

                List<MeshLibIMesh> meshesCombined = new List<MeshLibIMesh>();
                List<MathLibXForm> vectorsToDestination = new List<MathLibXForm>();
                foreach(ToothGrouper grouper in groupersGiven) 
                {
                    meshesCombined.Add(grouper.GetCombined());
                    vectorsToDestination.Add(grouper.matTarget);
                    destinedForBaseGenerator.AddRange(grouper.GetDestinedIndividuals());
                }

                return Tuple.Create(meshesCombined, vectorsToDestination);
            }
            /// <summary>
            /// Presents grouped
            /// </summary>
            /// <param name="meshesAlignedOrder"></param>
            /// <param name="indicesAndMats"></param>
            /// <param name="indicesActualAndTarget"></param>
            /// <returns></returns>
            public static IEnumerable<ToothGrouper> GroupAccordingToActualAndTargetToothIndices
                (IDictionary<int, MeshLibIMesh> meshesAlignedOrder, 
                IDictionary<int, MathLibXForm> indicesAndMats, 
                IDictionary<int, int> indicesActualAndTarget = null)
            {
                // Groups the meshes by target index: a key found in indicesActualAndTarget maps to
                // its target, and any other mesh is its own target. Keys 11, 12 and 13 with {12:
                // 11} give groups 11 = {m11, m12} and 13 = {m13}.
                Dictionary<int, List<MeshLibIMesh>> meshesGroupedAccordingToIndices = new Dictionary<int, List<MeshLibIMesh>>();
                foreach (int ind in meshesAlignedOrder.Keys)
                {
                    int indTarget = (indicesActualAndTarget != null && indicesActualAndTarget.ContainsKey(ind)) ?
                            indicesActualAndTarget[ind] : ind;

                    if (!meshesGroupedAccordingToIndices.ContainsKey(indTarget))
                        meshesGroupedAccordingToIndices[indTarget] = new List<MeshLibIMesh>();
                    meshesGroupedAccordingToIndices[indTarget].Add(meshesAlignedOrder[ind]);
                }

                List<ToothGrouper> groupers = new List<ToothGrouper>();

                // Each group takes the matrix stored under its target index; a missing index
                // throws KeyNotFoundException.
                foreach (int indTarget in meshesGroupedAccordingToIndices.Keys)
                    groupers.Add(new ToothGrouper(meshesGroupedAccordingToIndices[indTarget], indicesAndMats[indTarget]));
                return groupers;
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
