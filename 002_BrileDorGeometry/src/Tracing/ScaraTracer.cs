/*
 * Generates SCARA robot-language program text that traces a route of gingiva points with a laser,
 * along with checkpoint programs and checkpoint marker meshes. Each route point is a position
 * paired with a reference direction. It is first mapped through MatrixCalibration, then turned
 * into a command holding X, Y, Z and a J4 angle W in radians, and each command's angle is aligned
 * to the one before it. Consecutive commands become MOVES lines, or a single MOVEC line through a
 * computed via point when the J4 change exceeds AngleLimitToBlend. GetCodeForRoute puts one text
 * together in this order: a MAIN program with its global block and settings, one block per route
 * section, an optional call to CHCKPT, the CHCKPT program, and finally a fixed DATA block.
 * Posture, laser style, blend limit, speeds and the laser direction are static, so changing any of
 * them affects every ScaraTracer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Vector = BrileDor.MathLib.HVector;
using BrileDor.MathLib;
using BrileDor.Tools;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.CollisionDetection;
using static BrileDor.Geometry.BaseGenerator;

namespace BrileDor.Geometry.Tracing
{    /// <summary>
     /// SCARA operation program generator
     /// </summary>
    public sealed class ScaraTracer : Tracer
    {
        #region Main parameters for SCARA
                       
        /// <summary>
        /// The X-Y-Z coordinate of the location of the workpiece
        /// </summary>
        private Vector coordinateWork = new Vector();

        /// <summary>
        /// The X-Y-Z coordinate of the tool with respect to J4 (the head on SCARA)
        /// </summary>
        private Vector coordinateTool = new Vector();

        /// <summary>
        /// Posture of the SCARA
        /// </summary>
        internal enum PostureSCARA { LEFTY, RIGHTY };

        /// <summary>
        /// The number of centrally located checkpoints for monitoring the accuracy of a SCARA program run
        /// </summary>
        internal static readonly int DefaultNumOfCheckpoints = 4;

        /// <summary>
        /// The rotation J4-axis in SCARA. It is (0,0,1) throughout
        /// </summary>
        internal static readonly Vector DefaultRotationAxisJ4 = new Vector(0, 0, 1, 0);

        /// <summary>
        /// The default matrix from the axis in the model to J4: 15 degrees about the Y-axis after a half turn about the X-axis
        /// </summary>
        internal static readonly XForm DefaultMatrixAxisInModelToJ4 = XForm.Rotate(new Vector(0, 1, 0, 1), 15 / Criteria.RadianToDegree) * XForm.Rotate(new Vector(1, 0, 0, 1), Math.PI);

        /// <summary>
        /// The SCARA program posture style
        /// </summary>
        internal static PostureSCARA Posture = PostureSCARA.RIGHTY;

        /// <summary>
        /// Angle limit for blending in the processing. In radians
        /// </summary>
        internal static double AngleLimitToBlend = 40 / Criteria.RadianToDegree;

        /// <summary>
        /// The direction of laser in mesh coordinate when J4 is zero. It is the default laser direction rotated by -125 degrees about the X-axis
        /// </summary>
        private static Vector DirectionLaserScara = (XForm.Rotate(new Vector(1, 0, 0, 1), -125 / Criteria.RadianToDegree) * Tracer.DefaultLaserDirection).Normal;

        /// <summary>
        /// Direction of the laser SCARA
        /// </summary>
        public override Vector DirectionLaser { get => DirectionLaserScara; internal set => DirectionLaserScara = value.Normal; }

        /// <summary>
        /// Location of the laser on the model
        /// </summary>
        public override Vector PositionLaser { get => new Vector(WorkCoordinate.X, WorkCoordinate.Y, WorkCoordinate.Z, 1); internal set => WorkCoordinate = value; }

        /// <summary>
        /// J4 rotation axis is reset, aside from the rotation axis, the plane is also reset
        /// </summary>
        public override HVector RotationAxisJ4 { protected set { base.RotationAxisJ4 = value; PlaneFeedRetreat = new Plane(RotationAxisJ4, default(Point3D)); } }

        /// <summary>
        /// The plane on which the feeding or retraction move is conducted
        /// </summary>
        internal Plane PlaneFeedRetreat { get; set; }

        /// <summary>
        /// The feeding/retraction plane transformed into the working position
        /// </summary>
        private Plane PlaneFeedRetreatInWorkingPos => new Plane(MatrixFromAxisInModelToJ4 * PlaneFeedRetreat.Normal, MatrixFromAxisInModelToJ4 * PlaneFeedRetreat.PointOnPlane);

        /// <summary>
        /// The reference segment length and speed in this program
        /// </summary>
        internal static double StdSegmentLength = 0.3, StdSpeed = 30;

        /// <summary>
        /// To adjust the speed to produce the expected energy delivered to a position on the tissue?
        /// </summary>
        internal bool ToAdjustSpeed { get; set; }

        /// <summary>
        /// The speed adjustor of this Tracer with a fixed segment length and the reference speed setting
        /// </summary>
        internal SpeedAdjuster WorkingAdjuster;

        #endregion

        #region Construction and setup

        /// <summary>
        /// After the base constructor has taken the segments and tag, InitializeParameters applies
        /// the SCARA defaults. A new tracer therefore starts with the default J4 axis, the default
        /// model-to-J4 matrix and its own speed adjuster.
        /// </summary>
        public ScaraTracer(IList<LineSeg> segsToTrace, string tagGiven = "") : base(segsToTrace, tagGiven) {
            InitializeParameters();
        }

        internal override void InitializeParameters() {
            base.InitializeParameters();
            Extension = ".SCARA";
            // This assignment goes through the RotationAxisJ4 override, which also rebuilds
            // PlaneFeedRetreat through the origin with this axis as its normal.
            // PlaneFeedRetreatInWorkingPos also needs the matrix that is set on the next line.
            RotationAxisJ4 = DefaultRotationAxisJ4;
            MatrixFromAxisInModelToJ4 = DefaultMatrixAxisInModelToJ4;
            // GetCommandForPoint passes every target point and direction through
            // MatrixCalibration, so it has to hold a value before any command is generated.
            MatrixCalibration = new XForm();
            ToAdjustSpeed = false;
            // A unit of zero makes ToShowParameterSetting report OrgRoute.
            // ResegmentAndAdornWithExtraMovement redistributes the route only when the unit is at
            // least Tracer.PrecisionInTranslation.
            ResegmentUnit = 0;
            // The adjuster receives the values of the static StdSegmentLength and StdSpeed as they
            // are now. Since doubles are passed by value, later changes to those statics only take
            // effect here when InitializeParameters runs again.
            WorkingAdjuster = new SpeedAdjuster(StdSegmentLength, StdSpeed);
        }

        internal void SetMatrixFromAxisInModelToJ4(XForm matGiven) {
            // Replaces the model-to-J4 matrix. It is read on each access by
            // PlaneFeedRetreatInWorkingPos, checkpoint placement and checkpoint segment mapping.
            MatrixFromAxisInModelToJ4 = matGiven;
        }

        /// <summary>
        /// Position and J4 angle of the end effector for the given command
        /// </summary>
        internal Vector GetEndEffectorPositionAndAngle(Vector cmdCurr) {
            // Adds the command's XYZ to the work origin, then subtracts the tool offset rotated by
            // the J4 matrix for the command's angle W, which gives the head position. W is then
            // set back to the command's angle so the result carries both position and angle.
            var posEffector = WorkCoordinate + cmdCurr;
            posEffector -= GetJ4Matrix(cmdCurr.W) * ToolCoordinate;
            posEffector.W = cmdCurr.W;
            return posEffector;
        }

        /// <summary>
        /// The closed loop of the gingiva segments projected on the feeding/retraction plane, offset outward
        /// </summary>
        internal IPolyline2 GetGingivaTrimmingPolyline() {
            // The loop takes the segment origins in order followed by the destinations in reverse
            // (A0..An, then Bn..B0), so it runs out along one edge and back along the other.
            var distOffset = 1d;
            var ptsLoop = segsGingiva.Select(seg => seg.Org).ToList();
            ptsLoop.AddRange(segsGingiva.Select(seg => seg.Dest).Reverse());
            // The loop is flattened onto the feed/retract plane before it is closed at
            // Tracer.RoutePrecision. The first closed polyline is offset by distOffset (1 unit),
            // and the first offset result is returned.
            ptsLoop = ptsLoop.Select(pt => PlaneFeedRetreat.Project(pt)).ToList();
            var factory = new PolylineFactory(new BoundingBox(ptsLoop), Tracer.RoutePrecision);
            factory.AddLoop(ptsLoop);
            var polylineClosed = factory.Close().First();
            return polylineClosed.Offset(distOffset).First();
        }

        #endregion

        #region Calibration of the laser

        /// <summary>
        /// The calibration matrix from a non-calibrated/default position in which the calculation of the gumline is performed to the working position in which calibration is done.
        /// It transforms commands based on gumline archived from the non-calibrated position to the calibrated position
        /// </summary>
        public XForm MatrixCalibration { get; set; }

        /// <summary>
        /// Calibration positions and laser directions for the downward laser
        /// </summary>
        private static readonly Tuple<HVector, HVector>[] DownwardLaser_FixationCalibrationPosAndDir = new Tuple<HVector, HVector>[]{
            Tuple.Create(new Vector(0, 0, 0, 1), DirectionLaserScara),
            Tuple.Create(new Vector(0, +20, 51, 1), -new Vector(0, +20, 51, 1)),
            Tuple.Create(new Vector(0, -20, 51, 1), -new Vector(0, -20, 51, 1)),

            Tuple.Create(new Vector(7.5, 0, 9, 1), -new Vector(7.5, 0, 9, 1)),
            Tuple.Create(new Vector(-3.75, 7.5 * Math.Sqrt(3) / 2, 9, 1), -new Vector(-3.75, 7.5 * Math.Sqrt(3) / 2, 9, 1)),
            Tuple.Create(new Vector(-3.75, -7.5 * Math.Sqrt(3) / 2, 9, 1), -new Vector(-3.75, -7.5 * Math.Sqrt(3) / 2, 9, 1)),
        };

        /// <summary>
        /// Each entry uses the command layout: X, Y, Z, with W a J4 angle converted from degrees to
        /// radians. RobotLanguage_Point prints these back in degrees.
        /// </summary>
        internal static readonly Vector[] CalibrationTrayCommands = new Vector[]{
            new Vector(0, -9.13, 12, 90 / Criteria.RadianToDegree),
            new Vector(0, -9.13, 5, 90 / Criteria.RadianToDegree),

            new Vector(0, -14, 5, 150 / Criteria.RadianToDegree),
            new Vector(0, -14, 5, 30 / Criteria.RadianToDegree),
            new Vector(0, -20, 3, 180 / Criteria.RadianToDegree),
            new Vector(0, -20, 3, 0 / Criteria.RadianToDegree),

            new Vector(0, -19, 12, 180 / Criteria.RadianToDegree),
            new Vector(0, -19, 12, 0 / Criteria.RadianToDegree),
            new Vector(0, -24, 1, 200 / Criteria.RadianToDegree),
            new Vector(0, -24, 1, -20 / Criteria.RadianToDegree),
            new Vector(0, -27, 10, 210 / Criteria.RadianToDegree),
            new Vector(0, -27, 10, -30 / Criteria.RadianToDegree),

            new Vector(0, -15, -2, -90 / Criteria.RadianToDegree),
            new Vector(0, -11, -3, -90 / Criteria.RadianToDegree),
            new Vector(11, -13, 4, -90 / Criteria.RadianToDegree),
            new Vector(-11, -13, 4, -90 / Criteria.RadianToDegree),
        };

        /// <summary>
        /// Uses the same command layout. The first entry matches the FCLTRY0 point in the DATA
        /// block, and the ten entries after it repeat the calibration tray entries that start at
        /// (0, -14, 5).
        /// </summary>
        internal static readonly Vector[] FocalTrayCommands = new Vector[]{
            new Vector(0, 0, 10, 0),

            new Vector(0, -14, 5, 150 / Criteria.RadianToDegree),
            new Vector(0, -14, 5, 30 / Criteria.RadianToDegree),
            new Vector(0, -20, 3, 180 / Criteria.RadianToDegree),
            new Vector(0, -20, 3, 0 / Criteria.RadianToDegree),

            new Vector(0, -19, 12, 180 / Criteria.RadianToDegree),
            new Vector(0, -19, 12, 0 / Criteria.RadianToDegree),

            new Vector(0, -24, 1, 200 / Criteria.RadianToDegree),
            new Vector(0, -24, 1, -20 / Criteria.RadianToDegree),
            new Vector(0, -27, 10, 210 / Criteria.RadianToDegree),
            new Vector(0, -27, 10, -30 / Criteria.RadianToDegree),
        };

        private Tuple<Vector, Vector> CalibratePositionAndDirection(Tuple<Vector, Vector> ptAndDirOrg) {
            // The point is transformed as it is. The direction is transformed and then
            // renormalized, so the J4 angle search receives a unit vector.
            return Tuple.Create(MatrixCalibration * ptAndDirOrg.Item1, (MatrixCalibration * ptAndDirOrg.Item2).Normal);
        }

        internal Vector GetCommandForPointWithGivenJ4(Vector ptTarget, double angJ4InRad) {
            // The target is rotated by the J4 matrix for the given angle, and the negated result
            // becomes the command translation. W carries the angle in radians, giving (X, Y, Z,
            // J4).
            var matJ4 = GetJ4Matrix(angJ4InRad);
            var cmd = -(matJ4 * ptTarget);
            cmd.W = angJ4InRad;
            return cmd;
        }

        public override CommandComp GetCommandForPoint(Tuple<Vector, Vector> ptTargetAndDirRef, bool toAdjustAngToPrecision = false) {
            // Calibrates first, lets the base search pick the J4 angle from the calibrated
            // direction, then builds the command from the calibrated point. The angle is not yet
            // aligned with neighbouring commands, so callers pass it through
            // Tracer.AdjustCommandAngle.
            ptTargetAndDirRef = CalibratePositionAndDirection(ptTargetAndDirRef);
            var angJ4 = GetJ4AngleForPointInModelCoord(ptTargetAndDirRef.Item2, toAdjustAngToPrecision);
            return new CommandComp(GetCommandForPointWithGivenJ4(ptTargetAndDirRef.Item1, angJ4), 0);
        }

        public override XForm GetMatrixFromCommand(CommandComp cmdCurr) {
            // The base command matrix is applied first, then a rotation about the J4 axis by
            // WorkCoordinate.W, then a translation by WorkCoordinate. Because the WorkCoordinate
            // setter stores W as zero, the rotation angle is zero after any assignment through it.
            return XForm.Translate(WorkCoordinate) * XForm.Rotate(RotationAxisJ4, WorkCoordinate.W) * base.GetMatrixFromCommand(cmdCurr);
        }
        #endregion

        #region Current coordinate settings


        /// <summary>
        /// Standard method to generate SCARA programs
        /// </summary>
        /// <param name="tagFile"></param>
        /// <returns></returns>
        [Obsolete]
        internal IList<string> GetCodeForRoute_WithPositionBasedSpeedAdjustment(string tagFile = "") {
            // Produces one program per boundary side, or a single program for all sides when
            // ToCombineLingualBuccal is set. Each side's route includes feed and retract points,
            // and each command's J4 angle is aligned with the command before it before it is
            // printed.
            var codeSet = new List<string>();
            var strCodeExt = new StringBuilder(RobotLanguage_FileSetting(ProgramName.MAIN));
            foreach (BoundarySide nSide in Enum.GetValues(typeof(BoundarySide))) {
                var tagCurr = string.Format("{0}, {1}, {2} pt(s)", tagFile, nSide, segsGingiva.Count);
                strCodeExt.AppendLine(RobotLanguage_Print(tagCurr));

                strCodeExt.AppendLine(RobotLanguage_Print(tagCurr));

                // The first point's command is aligned around pi. It is the move issued before
                // ENABLE PASS.
                var pointDirAll = GetFullRouteIncludingExtra(nSide, NumPtsFeedRetract);
                var ptAndDirPrev = pointDirAll.First();
                var firstCmd = Tracer.AdjustCommandAngle((Vector)GetCommandForPoint(ptAndDirPrev, true), Math.PI);
                strCodeExt.AppendLine(RobotLanguage_Movement_Single(RobotLanguage_Point(firstCmd, -1)));
                strCodeExt.AppendLine(EnablePass);

                for (int i = 0; i < pointDirAll.Count; i++) {
                    var ptAndDirCurr = pointDirAll[i];
                    // Aligns this command against firstCmd, which the loop end reassigns to the
                    // previous command. The J4 angle therefore moves on from point to point.
                    var cmdCurr = Tracer.AdjustCommandAngle((Vector)GetCommandForPoint(ptAndDirCurr, true), firstCmd.W);

                    // && binds tighter than ||, so in ON_OFF style the laser turns on for every
                    // point, while in CONTINUOUS style it turns on only at i == 0.
                    if (styleLaser == LaserStyle.ON_OFF || styleLaser == LaserStyle.CONTINUOUS && i == 0) strCodeExt.AppendLine(LaserOn);
                    var speedSpace = (ptAndDirCurr.Item1 - ptAndDirPrev.Item1).Length;
                    // With adjustment on, the setting is StdSegmentLength divided by the step
                    // length, e.g. 0.3 / 0.15 = 2. A setting of zero makes RobotLanguage_Speed
                    // leave out the SPEED clause.
                    var speedSetting = ToAdjustSpeed ? 1 / speedSpace * StdSegmentLength : 0;
                    if (ToCheckWhetherBlendingApplicable(firstCmd, cmdCurr)) {
                        Utility.DebugWriteLine(string.Format("!! Blending movement on {0}, {1} and {2}", nSide, i - 1, i));
                        strCodeExt.AppendLine(RobotLanguage_Movement_Blending(firstCmd, cmdCurr, speedSetting));

                    } else
                        strCodeExt.AppendLine(RobotLanguage_Movement_Single(RobotLanguage_Point(cmdCurr, -1), speedSetting));
                        
                    // Mirrors the laser-on test. ON_OFF disables pass and switches off after every
                    // point; CONTINUOUS does so only after the last point.
                    if (styleLaser == LaserStyle.ON_OFF || styleLaser == LaserStyle.CONTINUOUS && i == pointDirAll.Count - 1) {
                        strCodeExt.AppendLine(DisablePass);
                        strCodeExt.AppendLine(LaserOff);
                    }
                    ptAndDirPrev = ptAndDirCurr;
                    firstCmd = cmdCurr;
                }
                // When sides are kept separate, each side's program is closed and stored here, and
                // the builder restarts from a fresh header.
                if (!ToCombineLingualBuccal) {
                    strCodeExt.AppendLine(RobotLanguage_FileClosing(ProgramName.MAIN));
                    codeSet.Add(strCodeExt.ToString());
                    strCodeExt = new StringBuilder(RobotLanguage_FileSetting(ProgramName.MAIN));
                }

            }
            // The builder holds more than a header only when combined sides were appended, so
            // separated runs add no empty trailing program. This comparison depends on
            // RobotLanguage_FileSetting returning the same text on every call.
            if (strCodeExt.Length > RobotLanguage_FileSetting(ProgramName.MAIN).Length) {
                strCodeExt.AppendLine(RobotLanguage_FileClosing(ProgramName.MAIN));
                codeSet.Add(strCodeExt.ToString());
            }
            return codeSet;
        }

        internal IList<Tuple<Vector, Vector>> AdjustRedundantPartRoute(BoundarySide nSide) {
            var pointDirAll = new List<Tuple<Vector, Vector>>();
            // Each side's target point is lifted by 1 unit along the normalized J4 axis; its
            // direction is kept unchanged.
            for (int i = 0; i < NumPointsOneSideToTrace; i++) {
                var pair = GetTargetPointAndReferenceDirection(i, nSide); // A point on the tracing plane
                pointDirAll.Add(Tuple.Create(pair.Item1 + 1 * RotationAxisJ4.Normal, pair.Item2));
            }
            return pointDirAll;
        }
        /// <summary>
        /// Zero or negative speeds give an empty string, so the WITH clause has no SPEED.
        /// Otherwise, e.g., 12.5 gives " SPEED = 12.500," with a dot separator in every culture.
        /// </summary>
        private static string RobotLanguage_Speed(double speedGiven) => speedGiven <= 0 ? "" : string.Format(CultureInfo.InvariantCulture, " SPEED = {0:0.000},", speedGiven);
        private static string RobotLanguage_SpeedWithRatio(double ratioOverPrgSetting) {
            // The ratio is clamped to SpeedMultiplierLimit and printed as a multiplier of the
            // VALSPEED global, e.g. 150 becomes " SPEED = 100.000 * VALSPEED,". Ratios of zero or
            // less give no clause.
            return ratioOverPrgSetting <= 0 ? "" : 
                string.Format(CultureInfo.InvariantCulture, " SPEED = {0:0.000} * {1},", ratioOverPrgSetting < SpeedMultiplierLimit.Item1 ? SpeedMultiplierLimit.Item1 : ratioOverPrgSetting > SpeedMultiplierLimit.Item2 ? SpeedMultiplierLimit.Item2 : ratioOverPrgSetting, GlobalVariables.VALSPEED);
        }


        /// <summary>
        /// Computes the velocity at the laser caused by rotation alone: the J4 axis crossed with
        /// the laser position relative to the SCARA position, scaled by W read in degrees per unit
        /// time. For example, axis (0,0,1), offset (1,0,0) and W = 90 give about (0, 1.571, 0).
        /// </summary>
        internal Vector GetVelocityFromOmegaAtLaser(Vector posScaraWorld, Vector velScaraWorldInDeg) {

            var posLaser = PositionLaser;
            var posRel = posLaser - posScaraWorld;
            var velRel = RotationAxisJ4.Cross(posRel);
            // W is cleared so that the cross product is a pure direction before it is scaled.
            velRel.W = 0;
            var velScaraWorldInRad = velScaraWorldInDeg.W / Criteria.RadianToDegree;
            return velScaraWorldInRad * velRel;
        }

        /// <summary>
        /// The model-relative laser velocity is the negated SCARA velocity minus the rotational
        /// part from GetVelocityFromOmegaAtLaser. W is then overwritten with Length, so callers
        /// read the speed from W.
        /// </summary>
        internal Vector GetLaserVelocityRelativeToModel(Vector posScaraWorld, Vector velScaraWorldInDeg) {
            var velLaserOnScara = GetVelocityFromOmegaAtLaser(posScaraWorld, velScaraWorldInDeg);
            var velScaraInWorld = -velScaraWorldInDeg;
            var velLaserOnModel = velScaraInWorld - velLaserOnScara;
            velLaserOnModel.W = velLaserOnModel.Length;
            return velLaserOnModel;
        }

        /// <summary>
        /// Do not apply to any design including non-rotation-only translation
        /// </summary>
        /// <param name="cmdOrg"></param>
        /// <param name="cmdDest"></param>
        /// <returns></returns>
        internal Vector GetLaserDisplacementRelativeToToolTip(Vector cmdOrg, Vector cmdDest) {
            // Both command matrices are inverted to bring the fixed laser position into model
            // coordinates for each command. The difference is how far the laser point moves across
            // the model between the two commands.
            var matFrom = GetMatrixFromCommand((CommandComp)cmdOrg).GetInverse();
            var matTo = GetMatrixFromCommand((CommandComp)cmdDest).GetInverse();
            return matTo * PositionLaser - matFrom * PositionLaser;
        }
        #endregion


        #region Generation of checkpoint code
        /// <summary>
        /// Proportion of the checkpoints along one side of the route
        /// </summary>
        internal static readonly double[] CheckpointProportion = new double[] { 0.07, 0.17, 0.45, 0.55, 0.83, 0.93 };

        /// <summary>
        /// Radius of the checkpoint marker measured as the burn distance
        /// </summary>
        internal static double RadiusCheckpointMarker = 0.6;

        internal override IList<Tuple<Vector, Vector>> GetCheckpointAndRefDir(IList<Tuple<Vector, Vector>> pairsGivenInModelCoord = null) {
            var ret = new List<Tuple<Vector, Vector>>();
            // With no pairs given, each proportion picks the index (int)(p ×
            // NumPointsOneSideToTrace); e.g. 200 points give 14, 34, 90, 110, 166 and 186. The
            // midpoint of that gingiva segment is projected onto the working feed/retract plane
            // and paired with the buccal reference direction at the same index.
            if (pairsGivenInModelCoord == null) {
                foreach (var proportion in CheckpointProportion) {
                    var indPt = (int)(proportion * NumPointsOneSideToTrace);
                    var pair = GetTargetPointAndReferenceDirection(indPt, BoundarySide.Buccal);
                    ret.Add(Tuple.Create(PlaneFeedRetreatInWorkingPos.Project(segsGingiva[indPt].Mid), pair.Item2));
                }
            } else ret = pairsGivenInModelCoord.Select(tpl => Tuple.Create(MatrixFromAxisInModelToJ4 * tpl.Item1, MatrixFromAxisInModelToJ4 * tpl.Item2)).ToList();
            return ret;
        }

        internal override LineSeg GetCheckpointAdjustedSegInModelCoordinate(Tuple<Vector, Vector> posAndDirInTracingPos) {
            // The base segment's origin and direction are mapped back through the inverse
            // model-to-J4 matrix. The segment is then stretched from RadiusCheckpointMarker behind
            // the origin to 10 ahead, e.g. origin O and direction d give O − 0.6d to O + 10d.
            var segBase = base.GetCheckpointAdjustedSegInModelCoordinate(posAndDirInTracingPos);
            var matInv = MatrixFromAxisInModelToJ4.GetInverse();
            var ptOrg = matInv * segBase.Org;
            var dirSeg = matInv * segBase.Direction;
            var range = new double[] { -RadiusCheckpointMarker, 10 };
            return new LineSeg(ptOrg + range.First() * dirSeg, ptOrg + range.Last() * dirSeg);
        }

        internal override IMesh GetCheckpointMesh(LineSeg segAdjusted) {
            // Adds to the base marker mesh a tube of radius RadiusCheckpointMarker between rims at
            // the two segment ends. The start rim is then capped with a triangle fan to the
            // segment origin, where the modulo joins the last rim point back to the first. Close
            // runs after every triangle has been added.
            var radius = RadiusCheckpointMarker;
            var rimOrg = Tracer.GetCheckpointRim(segAdjusted.Org, radius * segAdjusted.Direction);
            var mesh = base.GetCheckpointMesh(segAdjusted);
            MeshFactory.AddTube(mesh, rimOrg, Tracer.GetCheckpointRim(segAdjusted.Dest, radius * segAdjusted.Direction));
            for (int i = 0; i < rimOrg.Count; i++) mesh.AddTriangle(rimOrg[i], segAdjusted.Org, rimOrg[(i + 1) % rimOrg.Count]);
            mesh.Close();
            return mesh;
        }

        /// <summary>
        /// Generate the operation code for the checkpoints of operation
        /// </summary>
        /// <returns></returns>
        internal override string GetCodeForCheckpoints() {
            var strCmder = new StringBuilder(RobotLanguage_FileSetting(ProgramName.CHCKPT));
            // Reads CheckpointInfo.Count, so CheckpointInfo must not be null. GetCodeForRoute
            // calls this only when it holds entries.
            var prompt = string.Format("{0} checkpoint(s)", CheckpointInfo.Count);
            strCmder.AppendLine(RobotLanguage_Print(prompt));
            strCmder.AppendLine(DisablePass);
            // The CHCKPT header has no global block or settings. The laser is switched on before
            // each checkpoint move and off after it.
            var cmdsCheckpoint = GetCheckpointCommandsOnModel();
            foreach (var cmd in cmdsCheckpoint) {
                strCmder.AppendLine(LaserOn);
                strCmder.AppendLine(RobotLanguage_Movement_Single(RobotLanguage_Point(cmd, -1)));
                strCmder.AppendLine(LaserOff);
            }
            strCmder.AppendLine(RobotLanguage_FileClosing(ProgramName.CHCKPT));
            return strCmder.ToString();
        }

        public override string GetCodeForRoute(out IList<List<Tuple<Vector, Vector>>> sectionsToTrace, IMesh meshToRemap = null)
        {
            #region Generation of sections, commands and codes         

            // Sections of the route, remapped on the given mesh when one is given
            sectionsToTrace = meshToRemap == null ? GetRouteSectionsToProcess() : MapRouteOnModelWithLaserDirection(new LineDetector(meshToRemap), 0);
            
            // Generate SCARA commands for the sections
            var commandSections = ConvertRouteSectionsIntoCommands(sectionsToTrace);

            // Generate code
            var strCmder = new StringBuilder(RobotLanguage_FileSetting(ProgramName.MAIN));

            // The first printed line reports the gingiva point count and the section count. The
            // second reports the settings summary from ToShowParameterSetting.
            var prompt = string.Format("{0} pt(s), {1} section(s)", segsGingiva.Count, sectionsToTrace.Count);
            strCmder.AppendLine(RobotLanguage_Print(prompt));
            strCmder.AppendLine(RobotLanguage_Print(ToShowParameterSetting()));

            // Delay to let the servomotors rest
            strCmder.AppendLine("DELAY 3");

            // set timer
            strCmder.AppendLine(string.Format("TIMER = {0}", StartTimer));

            // Route with all the sections
            for (int i = 0; i < sectionsToTrace.Count; i++)
            {
                strCmder.AppendLine(string.Format("' section {0}", i));
                // OVERRIDE is set back to the VALOVRD global at the start of every section.
                strCmder.AppendLine(string.Format("OVERRIDE = {0}", GlobalVariables.VALOVRD));
                // Each section's first J4 angle is seeded from the last command of the section
                // before it (see ConvertRouteSectionsIntoCommands), so the angle carries on across
                // sections.
                strCmder.AppendLine(ConvertOneFullSectionIntoRobotLanguage(commandSections.ElementAt(i)));
            }

            // Generate checkpoints
            var results = CheckpointInfo != null && CheckpointInfo.Count > 0;
            // MAIN calls CHCKPT by name before MAIN's closing. The CHCKPT program text is appended
            // after MAIN's END, so both programs end up in one text.
            if (results)
                strCmder.AppendLine(ProgramName.CHCKPT.ToString());

            strCmder.AppendLine(RobotLanguage_FileClosing(ProgramName.MAIN));

            if (results)
                strCmder.AppendLine(GetCodeForCheckpoints());
            #endregion

            #region Data block
            strCmder.AppendLine(Environment.NewLine);
            // The DATA block comes after every program. It defines the named points and frames
            // that the headers and closings refer to.
            strCmder.AppendLine(RobotLanguage_DataBlock());
            #endregion
            return strCmder.ToString();
        }

        private string ConvertOneFullSectionIntoRobotLanguage(LinkedList<ProcessingInfoUnit> unitsInSec) {
            // codes[0] is the move to the section start and is written before ENABLE PASS. The
            // remaining entries alternate between node comment lines and the move lines they head.
            var codes = ConvertCommandsToCode(unitsInSec);
            var strBuilder = new StringBuilder();
            strBuilder.AppendLine(codes.First());
            strBuilder.AppendLine(EnablePass);
            for (int i = 1; i < codes.Count; i++) {
                // In CONTINUOUS style the laser turns on only before the first real move, which
                // follows the step comment at i == 1. ON_OFF toggles it around every move.
                // Comment lines never toggle it.
                if ((styleLaser == LaserStyle.ON_OFF || i == 1 || i == 2 && CodeIsAComment(codes[1])) && !CodeIsAComment(codes[i])) strBuilder.AppendLine(LaserOn);
                // DISABLE PASS is placed just before the section's final line.
                if (i == codes.Count - 1) strBuilder.AppendLine(DisablePass);
                strBuilder.AppendLine(codes[i]);
                // The laser goes off after every move in ON_OFF style and after the last line in
                // any style, but never after a comment line.
                if ((styleLaser == LaserStyle.ON_OFF || i == codes.Count - 1) && !CodeIsAComment(codes[i])) strBuilder.AppendLine(LaserOff);
            }
            return strBuilder.ToString();
        }
        #endregion


        #region Generation of commands of process
        /// <summary>
        /// The TRANS robot-language data block. It is to be invariant throughout this program
        /// </summary>
        /// <returns></returns>
        private string RobotLanguage_DataBlock() {
            // This is fixed text. RELEASE and INSTALL match the static vectors of the same names,
            // and COORD_WORK and COORD_TOOL hold the work (280, 175, 45) and tool (0, 0, −25) that
            // ApplyCurrentSetting assigns. If one side changes without the other, the program and
            // the tracer disagree.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine("DATA");
            strBuilder.AppendLine("POINT TMP          =   0.000,     0.000,     0.000,     0.000,     0.000 / FREE");
            strBuilder.AppendLine("TRANS COORD_WORK   = 280.000,   175.000,    45.000,     0.000");
            strBuilder.AppendLine("WORK COORD_WORK");
            // Laser origin
            strBuilder.AppendLine("POINT LSR_ORG      =   0.000,     0.000,     0.000,     0.000,     0.000 / RIGHTY");
            strBuilder.AppendLine("POINT RELEASE      = -80.000,  -175.000,    45.000,     0.000,     0.000 / RIGHTY");
            strBuilder.AppendLine("POINT INSTALL      = -83.000,  -175.000,    45.000,     0.000,     0.000 / RIGHTY");
            strBuilder.AppendLine("POINT FCLTRY0      =   0.000,     0.000,    10.000,     0.000,     0.000 / RIGHTY");
            strBuilder.AppendLine("TRANS COORD_TOOL   =   0.000,     0.000,   -25.000,     0.000");
            strBuilder.Append("END");
            return strBuilder.ToString();
        }

        private IList<Tuple<Vector, Vector>> ResegmentAndAdornWithExtraMovement(IList<Tuple<Vector, Vector>> routeOrg, uint numFeedRetractPts = 0) {
            var routeRetval = new List<Tuple<Vector, Vector>>();
            // Redistribution runs only when ResegmentUnit reaches Tracer.PrecisionInTranslation,
            // so the default of 0 keeps the original points.
            if (ResegmentUnit >= Tracer.PrecisionInTranslation) routeOrg = RedistributeRoute(routeOrg);
            // Interval between intermediate feed/retract stops. For example, 100 points with 0
            // extra stops give 101, so no interior index qualifies; with 3 extra stops it is 100 /
            // 4 + 1 = 26, so indices 26, 52 and 78 get Both.
            var intervalOrgPt = routeOrg.Count / (numFeedRetractPts + 1) + 1;
            // The first point gets a Feed approach, which comes from an extension along the
            // direction when sides are combined. First() throws InvalidOperationException on an
            // empty route.
            routeRetval.AddRange(GetRouteWithExtraMovement(routeOrg.First(), ToCombineLingualBuccal ? ExtraMovement.Feed | ExtraMovement.Extension : ExtraMovement.Feed));
            for (int i = 1; i + 1 < routeOrg.Count; i++)
                routeRetval.AddRange(GetRouteWithExtraMovement(routeOrg[i], i % intervalOrgPt == 0 ? ExtraMovement.Both : ExtraMovement.None));
            // The last point gets the matching Retract. For a one-point route the same point is
            // both first and last, so it is added twice.
            routeRetval.AddRange(GetRouteWithExtraMovement(routeOrg.Last(), ToCombineLingualBuccal ? ExtraMovement.Retract | ExtraMovement.Extension : ExtraMovement.Retract));
            return routeRetval;
        }

        [Obsolete]
        internal IList<Tuple<Vector, Vector>>[] GetCompleteRouteIncludingExtra(uint numFeedRetractPts = 0) {
            var retRoute = new List<IList<Tuple<Vector, Vector>>>();
            var routeSingle = new List<Tuple<Vector, Vector>>();
            // Every side appends NumPointsOneSideToTrace target points to routeSingle.
            foreach (BoundarySide nSide in Enum.GetValues(typeof(BoundarySide))) {
                for (int i = 0; i < NumPointsOneSideToTrace; i++) routeSingle.Add(GetTargetPointAndReferenceDirection(i, nSide));
                // To separate one full tracing routine into two or three pieces
                if (!ToCombineLingualBuccal) {
                    // Separated sides are finished and stored one by one, and the list starts
                    // again empty.
                    retRoute.Add(ResegmentAndAdornWithExtraMovement(routeSingle, NumPtsFeedRetract));
                    routeSingle = new List<Tuple<Vector, Vector>>();
                }
            }
            // In combined mode routeSingle still holds every side's points here, so they become
            // one route. In separated mode it is empty and nothing is added.
            if (routeSingle.Count != 0) retRoute.Add(ResegmentAndAdornWithExtraMovement(routeSingle, NumPtsFeedRetract));
            return retRoute.ToArray();
        }

        private IList<Tuple<Vector, Vector>> RedistributeRoute(IList<Tuple<Vector, Vector>> routeOrg) {
            // Routes with zero or one point are returned unchanged.
            if (routeOrg.Count <= 1) return routeOrg;
            var routeRet = new List<Tuple<Vector, Vector>>();
            for (int i = 1; i < routeOrg.Count; i++) {
                var ptAndDirCurr = routeOrg[i - 1];
                var ptAndDirNext = routeOrg[i];
                routeRet.Add(ptAndDirCurr);
                // Each inserted point takes the normalized average of the two neighbouring
                // directions.
                var segDir = ((ptAndDirCurr.Item2 + ptAndDirNext.Item2) / 2).Normal;
                var seg = new LineSeg(ptAndDirCurr.Item1 , ptAndDirNext.Item1);
                // Whatever points Resegment returns for the chord at ResegmentUnit spacing are
                // inserted after the current point. The final original point is appended after the
                // loop, so every original point is kept.
                var ptsResegmented = Resegment(seg, ResegmentUnit);
                foreach (var pt in ptsResegmented) routeRet.Add(Tuple.Create(pt, segDir));
            }
            routeRet.Add(routeOrg.Last());
            return routeRet;
        }

        internal IList<Vector> ConvertRouteIntoCommandsAndAdjust(IList<Tuple<Vector, Vector>> routeToConvert)
        {
            Utility.DebugWriteLine("ConvertRouteIntoCommandsAndAdjust");
            var ret = new List<Vector>();
            // Seek angle for the first command. Each later command is aligned against the W of the
            // command just added, so angles chain along the route.
            var angSeek = Math.PI; // where the seek angle of the very first point is located
            foreach (var ptAndDir in routeToConvert)
            {
                var cmd = (Vector)GetCommandForPoint(ptAndDir, true);
                cmd = Tracer.AdjustCommandAngle(cmd, angSeek);
                ret.Add(cmd);
                angSeek = ret.Last().W;
            }
            return ret;
        }

        internal IList<Tuple<Vector[], double>> GetFullRouteCommandsWithSpeedAdjustment(IList<Tuple<Vector, Vector>> routesGiven) {
            return null;
        }

        private static string StyleBlending = "MOVEC";
        /// <summary>
        /// Pairs each route point with its command. A NaN angRef starts alignment from pi; any
        /// other value continues from a given J4 angle, as sections and re-spaced nodes need.
        /// </summary>
        internal LinkedList<ProcessingInfoUnit> ConvertRouteIntoCommandsAndAdjust_New(IList<Tuple<Vector, Vector>> ptsAndDirs, double angRef = double.NaN) {
            var ret = new LinkedList<ProcessingInfoUnit>();
            var angSeek = double.IsNaN(angRef) ? Math.PI : angRef; // where the seek angle of the very first point is located
            foreach (var ptAndDir in ptsAndDirs) {
                var cmdBeforeAdjust = (Vector)GetCommandForPoint(ptAndDir, true);
                var cmd = Tracer.AdjustCommandAngle(cmdBeforeAdjust, angSeek);
                ret.AddLast(new ProcessingInfoUnit(ptAndDir, cmd));
                angSeek = cmd.W;
            }
            return ret;
        }


        internal IEnumerable<LinkedList<ProcessingInfoUnit>> ConvertRouteSectionsIntoCommands(IEnumerable<IList<Tuple<Vector, Vector>>> sectionsAll) {
            var ret = new List<LinkedList<ProcessingInfoUnit>>();
            var cmdPrevFinal = double.NaN;
            for (int i = 0; i < sectionsAll.Count(); i++) {
                // The seed is the last command's W of the most recent section, but only if that
                // section is non-empty. An empty section leaves the earlier seed in place; the
                // first section always starts from NaN, i.e. pi.
                if(ret.Count()>0 && ret.Last().Count>0) cmdPrevFinal = ret.Last().Last.Value.Command.W;
                ret.Add(ConvertRouteIntoCommandsAndAdjust_New(sectionsAll.ElementAt(i), cmdPrevFinal));
            }
            return ret;
        }

        /// <summary>
        /// Stores a route point and direction as a value tuple together with the command computed
        /// for them. InfoTuple builds a new reference Tuple on every access.
        /// </summary>
        internal struct ProcessingInfoUnit {
            (Vector, Vector) posAndDir; // The tip position and its direction, ie., the default laser direction 
            Vector cmd; // The command corresponds to those position and direction
            public ProcessingInfoUnit(Tuple<Vector, Vector> tplGiven, Vector cmdGiven) {
                posAndDir = (tplGiven.Item1, tplGiven.Item2);
                cmd = cmdGiven;
            }
            public Vector Position { get => posAndDir.Item1; }
            public Vector Direction { get => posAndDir.Item2; }
            public Tuple<Vector, Vector> InfoTuple { get => posAndDir.ToTuple(); }
            public Vector Command { get => cmd; }
        }


        private string GetCodeWithSpeedAdjustmentForGivenRoute(IList<Tuple<Vector, Vector>> routesGiven, string tagFile = "") {
            // Writes a complete MAIN program for one route: a move to the first command, a delay,
            // the timer, then one step per later point. A step is either a MOVEC blend or MOVES
            // over the re-spaced chord.
            var strBuilder = new StringBuilder(RobotLanguage_FileSetting(ProgramName.MAIN));
            var cmds = ConvertRouteIntoCommandsAndAdjust(routesGiven);
            var tagCurr = string.Format("{0} pt(s), {1} command(s)", segsGingiva.Count, cmds.Count);
            strBuilder.AppendLine(RobotLanguage_Print(tagCurr));
            strBuilder.AppendLine(RobotLanguage_Print(ToShowParameterSetting()));
            var cmdInitial = cmds.First();
            // Move to the initial position of the first section
            strBuilder.AppendLine(RobotLanguage_Movement_Single(RobotLanguage_Point(cmdInitial, -1)));
            strBuilder.AppendLine("DELAY 5");

            // set timer
            strBuilder.AppendLine(string.Format("TIMER = {0}", StartTimer));
            strBuilder.AppendLine(EnablePass);
            for (int i = 1; i < cmds.Count; i++) {
                // Writes a line break, then a comment holding the step index, e.g. "'3", then
                // another line break.
                strBuilder.AppendFormat("{1}'{0}{1}", i, Environment.NewLine);
                if (styleLaser == LaserStyle.CONTINUOUS && i == 1 || styleLaser == LaserStyle.ON_OFF) strBuilder.AppendLine(LaserOn);
                var cmdCurr = cmds[i];
                if (i == cmds.Count - 1) strBuilder.AppendLine(DisablePass);
                if (ToCheckWhetherBlendingApplicable(cmdInitial, cmdCurr)) {
                    var speedSetting = 0d; // the previous and the current point
                    // With adjustment on, the MOVEC speed comes from the adjuster, using the
                    // straight distance between the previous and current route points.
                    if (ToAdjustSpeed) speedSetting = WorkingAdjuster.GetSpeedAdjusted_MOVEC((routesGiven[i].Item1 - routesGiven[i - 1].Item1).Length);
                    strBuilder.Append(RobotLanguage_Movement_Blending(cmdInitial, cmdCurr, speedSetting));
                } else {
                    // Without blending, the previous-to-current chord is redistributed, and each
                    // sub-point gets its own MOVES aligned to the previous command's angle. The
                    // first redistributed point is the previous point itself, so the loop starts
                    // at j = 1.
                    var sectionInfo = new Tuple<Vector, Vector>[] { routesGiven[i - 1], routesGiven[i] };
                    var spaceRedistributed = RedistributeRoute(sectionInfo.ToList());
                    var commandsAdjusted = new List<Vector>();
                    foreach (var ptAndDir in spaceRedistributed) {
                        var cmd = (Vector)GetCommandForPoint(ptAndDir, true);
                        cmd = Tracer.AdjustCommandAngle(cmd, cmdInitial.W);
                        commandsAdjusted.Add(cmd);
                    }
                    for (int j = 1; j < commandsAdjusted.Count; j++) {
                        // Each sub-step's speed depends on its length and its J4 change. It is
                        // computed in every case but only used when ToAdjustSpeed is set.
                        var speedAdjusted = WorkingAdjuster.GetSpeedAdjusted_MOVES((spaceRedistributed[j].Item1 - spaceRedistributed[j - 1].Item1).Length, commandsAdjusted[j].W - commandsAdjusted[j - 1].W);
                        strBuilder.Append(RobotLanguage_Movement_Single(RobotLanguage_Point(commandsAdjusted[j], -1), ToAdjustSpeed ? speedAdjusted : 0));
                    }
                }

                if (styleLaser == LaserStyle.CONTINUOUS && i == cmds.Count - 1 || styleLaser == LaserStyle.ON_OFF) {
                    strBuilder.AppendLine(LaserOff);
                }
                // The current command becomes the reference for both the next blend test and the
                // next alignment.
                cmdInitial = cmdCurr;
            }
            strBuilder.AppendLine(RobotLanguage_FileClosing(ProgramName.MAIN));
            return strBuilder.ToString();
        }

        internal IList<Tuple<Vector, Vector>> GetRouteWithExtraMovement(Tuple<Vector, Vector> posRef, ExtraMovement movementToAchieve = ExtraMovement.None) {
            // None returns the point alone. Otherwise, one extra point is added before it (Feed),
            // after it (Retract), or on both sides (Both).
            if (movementToAchieve == ExtraMovement.None)
                return new[] { posRef }.ToList();
            else {
                var ret = new List<Tuple<Vector, Vector>>();
                // With Extension the offset is relative: ExtensionLength back along the direction,
                // e.g. p − 5d. Without it, the extra point is the absolute projection of p onto
                // the working feed/retract plane.
                var vecMove = (movementToAchieve & ExtraMovement.Extension) > 0 ? -ExtensionLength * posRef.Item2 : PlaneFeedRetreatInWorkingPos.Project(posRef.Item1);
                ret.Add(posRef);
                // Retract appends its point after posRef, and Feed inserts one before it, so Both
                // gives [projection, p, projection].
                if ((movementToAchieve & ExtraMovement.Retract) > 0) ret.Add(Tuple.Create((movementToAchieve & ExtraMovement.Extension) > 0 ? posRef.Item1 + vecMove : vecMove, posRef.Item2));
                if ((movementToAchieve & ExtraMovement.Feed) > 0) ret.Insert(0, Tuple.Create((movementToAchieve & ExtraMovement.Extension) > 0 ? posRef.Item1 + vecMove : vecMove, posRef.Item2));
                return ret;
            }
        }

        /// <summary>
        /// The values are 0 to 4, so Both equals Feed | Retract, and the bitwise tests in
        /// GetRouteWithExtraMovement see both flags in it. Extension is a separate bit combined
        /// with Feed or Retract.
        /// </summary>
        internal enum ExtraMovement { None, Feed, Retract, Both, Extension };

        /// <summary>
        /// Blending applies when the J4 angle changes more than the limit between two distinct commands
        /// </summary>
        private bool ToCheckWhetherBlendingApplicable(Vector cmdLast, Vector cmdCurr) => Math.Abs(cmdLast.W - cmdCurr.W) > AngleLimitToBlend && (cmdLast - cmdCurr).Length > 0;

        private string RobotLanguage_Movement_Blending(Vector cmdLast, Vector cmdCurr, double speedSetting = 0) {
            var cmdIntermediate = GetIntermediateCommandOnTangent(cmdLast, cmdCurr);
            var strBuilder = new StringBuilder();
            // Produces one MOVEC line through the via point from GetIntermediateCommandOnTangent
            // to the current command, with an optional SPEED clause from RobotLanguage_Speed.
            strBuilder.AppendLine(string.Format("{0} {1} {2} WITH{3} WORK", StyleBlending, RobotLanguage_Point(cmdIntermediate, -1), RobotLanguage_Point(cmdCurr, -1), RobotLanguage_Speed(speedSetting)));
            return strBuilder.ToString();
        }

        internal Vector GetIntermediateCommand(Vector cmdLast, Vector cmdCurr) {
            // The laser position and direction are brought into model coordinates at both commands
            // by inverting each command matrix.
            var matInv = GetMatrixFromCommand((CommandComp)cmdLast).GetInverse();
            var posAndDirLast = Tuple.Create(matInv * PositionLaser, matInv * DirectionLaser);
            matInv = GetMatrixFromCommand((CommandComp)cmdCurr).GetInverse();
            var posAndDirCurr = Tuple.Create(matInv * PositionLaser, matInv * DirectionLaser);
            // Radius is the mean of the two command vector lengths. Length is taken over the whole
            // command vector.
            var radius = 0.5 * (cmdLast.Length + cmdCurr.Length);
            Utility.DebugWriteLine(string.Format("GetIntermediateCommand, radius {0:0.00000}", radius));
            var seg = new LineSeg(posAndDirLast.Item1, posAndDirCurr.Item1);
            var dirOffset = seg.Direction.Cross(RotationAxisJ4).Normal;
            // The midpoint is pushed off the chord by the sagitta r − √(r² − (L/2)²),
            // perpendicular to both the chord and the J4 axis; e.g. r = 10 and L = 4 give about
            // 0.202. A chord longer than 2r makes Math.Sqrt return NaN.
            var ptAndDirIntermediate = Tuple.Create(seg.Mid + (radius - Math.Sqrt(radius * radius - 0.25 * seg.Length * seg.Length)) * dirOffset, 0.5 * (posAndDirCurr.Item2 + posAndDirLast.Item2));
            return Tracer.AdjustCommandAngle((Vector)GetCommandForPoint(ptAndDirIntermediate, true), cmdLast.W);
        }

        internal Vector GetIntermediateCommandOnTangent(Vector cmdPrevious, Vector cmdCurr) {
            // Both commands are mapped back to model-space laser positions and directions. The via
            // point is derived from the chord between them and their averaged direction.
            var matInv = GetMatrixFromCommand((CommandComp)cmdPrevious).GetInverse();
            var posAndDirPrev = Tuple.Create(matInv * PositionLaser, matInv * DirectionLaser);
            matInv = GetMatrixFromCommand((CommandComp)cmdCurr).GetInverse();
            var posAndDirCurr = Tuple.Create(matInv * PositionLaser, matInv * DirectionLaser);
            var seg = new LineSeg(posAndDirPrev.Item1, posAndDirCurr.Item1);
            var dirAverage = (0.5 * (posAndDirPrev.Item2 + posAndDirCurr.Item2)).Normal;
            var dirIntermediate = (dirAverage - seg.Direction.Dot(dirAverage) * dirAverage).Normal;
            Utility.DebugWriteLine(string.Format("Intermediate direction: {0}", dirIntermediate));
            // The via point sits StdSegmentLength (0.3) back from the chord midpoint along the
            // intermediate direction. Its command is aligned to the previous command's angle.
            var ptIntermediate = seg.Mid - StdSegmentLength * dirIntermediate;
            var ptAndDirIntermediate = Tuple.Create(ptIntermediate, dirIntermediate);
            return Tracer.AdjustCommandAngle((Vector)GetCommandForPoint(ptAndDirIntermediate, true), cmdPrevious.W);
        }

        #endregion


        #region Robot language

        /// <summary>
        /// These names appear in the PROGRAM line, the header print, and the call from MAIN to
        /// CHCKPT.
        /// </summary>
        internal enum ProgramName { MAIN, CHCKPT }

        internal static readonly string LaserOn = "DOUT(1)";

        internal static readonly string LaserOff = "DOUT(-1)";

        internal static readonly string EnablePass = "ENABLE PASS";

        internal static readonly string DisablePass = "DISABLE PASS";

        /// <summary>
        /// Written into the TIMER assignment. The MAIN closing prints StartTimer − TIMER as the
        /// elapsed time.
        /// </summary>
        private static int StartTimer = 500;

        /// <summary>
        /// Name of the point that MAIN moves to in both its header and its closing.
        /// </summary>
        internal static readonly string GlobalNameLaserOrg = "LSR_ORG", GlobalNamePosRelease = "RELEASE";

        internal static readonly Vector LSR_ORG = new Vector(0, 0, 0, 0);

        internal static readonly Vector RELEASE = new Vector(-80, -175, 45, 0);

        /// <summary>
        /// Three units lower in X than RELEASE, matching the INSTALL point written in the DATA
        /// block.
        /// </summary>
        internal static readonly Vector INSTALL = new Vector(RELEASE.X - 3, RELEASE.Y, RELEASE.Z, 0);

        /// <summary>
        /// A line counts as a comment only if it is non-empty and starts with an apostrophe. An
        /// empty string is not a comment.
        /// </summary>
        internal static bool CodeIsAComment(string code) => code.Length < 1 || code.First() != '\'' ? false : true;

        /// <summary>
        /// Reverses RobotLanguage_Point. The text after the first '(' is split on commas, and each
        /// piece is parsed as an invariant-culture double; pieces that fail to parse, such as the
        /// posture token, are skipped.
        /// </summary>
        internal static Vector ExtractCommandFromCode (string code) {
            if(CodeIsAComment(code)) return new Vector();
            var startInd = code.IndexOf('(');
            var endInd = code.IndexOf(')', startInd+1);
            var commandStr = code.Substring(startInd+1, endInd - startInd);
            var tpl = commandStr.Split(',');
            var htpl = new List<double>();
            foreach (var w in tpl) {
                try {
                    var x = Convert.ToDouble(w, CultureInfo.InvariantCulture);
                    htpl.Add(x);
                } catch (Exception) { }
            }
            // With four or more numbers, the first three are X, Y, Z and the fourth is read as
            // degrees and converted to radians. Comment lines, or fewer numbers, give a default
            // Vector.
            return htpl.Count < 4 ? new Vector() : new Vector(htpl[0], htpl[1], htpl[2], htpl[3]/Criteria.RadianToDegree);
        }


        private IList<string> ConvertCommandsToCode(LinkedList<ProcessingInfoUnit> processingCurr) {
            var ind = 0;
            var ret = new List<string>();
            var nodeCurr = processingCurr.First;
            // The start move has speed 0, so it has no SPEED clause. RobotLanguage_Movement_Single
            // ends with a newline, so the appended "'0" comment sits on its own line. An empty
            // list fails here, because First is null.
            ret.Add(RobotLanguage_Movement_Single(RobotLanguage_Point(nodeCurr.Value.Command), 0) + string.Format("'{0}", ind));
            while (nodeCurr.Next != null) {
                nodeCurr = nodeCurr.Next;
                // MOVEC is chosen when the J4 angle changes by more than AngleLimitToBlend (40°,
                // about 0.698 rad) and the two commands differ, e.g. W going from 0.1 to 0.9 rad.
                // Otherwise MOVES is used.
                var strLstStd = RobotLanguage_Node(nodeCurr, ToCheckWhetherBlendingApplicable(nodeCurr.Previous.Value.Command, nodeCurr.Value.Command) ? RobotMoveType.MOVEC : RobotMoveType.MOVES);
                // Each node's lines are headed by a comment carrying its running index.
                // ConvertOneFullSectionIntoRobotLanguage looks for this comment when deciding
                // where the laser toggles.
                strLstStd.Insert(0, string.Format("' {0}", ++ind));
                ret.AddRange(strLstStd);
            }
            return ret;
        }

        private IList<string> RobotLanguage_Node(LinkedListNode<ProcessingInfoUnit> nodeCurr, RobotMoveType typeMove = RobotMoveType.MOVES) { 
            if (typeMove == RobotMoveType.MOVEC) return RobotLanguage_Node_MOVEC(nodeCurr);
            else return RobotLanguage_Node_MOVES(nodeCurr);
        }

        private IList<string> RobotLanguage_Node_MOVES(LinkedListNode<ProcessingInfoUnit> nodeCurr) {
            var nodePrev = nodeCurr.Previous;
            // The previous and current route points are re-spaced at ResegmentUnit, with
            // directions carried along.
            var spacedRoute = Tracer.RedistributeRouteIncludingDirection(new[] { nodePrev.Value.InfoTuple, nodeCurr.Value.InfoTuple }.ToList(), ResegmentUnit);
            // Seeding the alignment with the current node's own J4 angle keeps the re-spaced
            // commands near the angle this node ends at.
            var prcInfoSection = ConvertRouteIntoCommandsAndAdjust_New(spacedRoute, nodeCurr.Value.Command.W);
            var strLst = new List<string>();
            var nodeToOp = prcInfoSection.First;
            // The first converted point is not emitted; a MOVES line is written for each point
            // after it.
            while (nodeToOp.Next != null) {
                nodeToOp = nodeToOp.Next;
                var nodePrevOp = nodeToOp.Previous;
                // With adjustment on, each sub-step's speed comes from its length and J4 change;
                // otherwise 0 leaves out the SPEED clause.
                var speedShare = ToAdjustSpeed ? WorkingAdjuster.GetSpeedAdjusted_MOVES((nodeToOp.Value.Position - nodePrevOp.Value.Position).Length, nodeToOp.Value.Command.W - nodePrevOp.Value.Command.W) : 0;
                strLst.Add(RobotLanguage_Movement_Single(RobotLanguage_Point(nodeToOp.Value.Command), speedShare));
            }
            return strLst;
        }

        private IList<string> RobotLanguage_Node_MOVEC(LinkedListNode<ProcessingInfoUnit> nodeCurr) {
            var nodePrev = nodeCurr.Previous;
            // A blend is written as one MOVEC covering the whole step. Its speed is based on the
            // straight distance between the two node positions.
            var spdAdjust = ToAdjustSpeed ? WorkingAdjuster.GetSpeedAdjusted_MOVEC((nodeCurr.Value.Position - nodePrev.Value.Position).Length) : 0;
            var codeStrBlending = new List<string>();
            codeStrBlending.Add(RobotLanguage_Movement_Blending(nodePrev.Value.Command, nodeCurr.Value.Command, spdAdjust));
            return codeStrBlending;
        }

        private static string RobotLanguage_PointAssignment(Vector cmdCurr, int ind = -1) {
            // Fixed-width fields of 10 characters with three decimals. W is printed in degrees,
            // followed by the static Posture and an optional "'index" suffix.
            return string.Format(CultureInfo.InvariantCulture, "{0,10:0.000}, {1,10:0.000}, {2,10:0.000}, {3,10:0.000} / {4}{5}", cmdCurr.X, cmdCurr.Y, cmdCurr.Z, cmdCurr.W * Criteria.RadianToDegree, Posture, ind >= 0 ? string.Format("'{0}", ind) : "");
        }

        private static string RobotLanguage_TransAssignment(Vector cmdCurr) {
            // Same fixed-width layout without posture; W is converted from radians to degrees.
            return string.Format(CultureInfo.InvariantCulture, "{0,10:0.000}, {1,10:0.000}, {2,10:0.000}, {3,10:0.000}", cmdCurr.X, cmdCurr.Y, cmdCurr.Z, cmdCurr.W * Criteria.RadianToDegree);
        }

        internal static string RobotLanguage_Point(Vector cmdCurr, int ind = -1) {
            // For example, (1, −2.5, 3, π/2) with RIGHTY gives "POINT(1.000, -2.500, 3.000,
            // 90.000, RIGHTY)". A non-negative ind appends a comment with that index.
            return string.Format(CultureInfo.InvariantCulture, "POINT({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000}, {4}){5}", cmdCurr.X, cmdCurr.Y, cmdCurr.Z, cmdCurr.W * Criteria.RadianToDegree, Posture, ind >= 0 ? string.Format("'{0}", ind) : "");
        }

        private static string RobotLanguage_Trans(Vector transCurr) {
            // Unlike RobotLanguage_Point, W is printed as stored, with no degree conversion.
            return string.Format(CultureInfo.InvariantCulture, "TRANS({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", transCurr.X, transCurr.Y, transCurr.Z, transCurr.W);
        }

        private static string RobotLanguage_Print (string strToPrint) { 
            // Wraps the text in quotes for a PRINT line. Callers can embed quote-breaking text,
            // e.g. the elapsed-time line becomes PRINT IP1, "Elapsed time", 500 - TIMER, "secs",
            // CR.
            return string.Format("PRINT IP1, \"{1}\", CR{0}", Environment.NewLine, strToPrint);
        }

        private string RobotLanguage_FileSetting(ProgramName nameProg) {
            var strBuilderLocal = new StringBuilder();
            // Every program starts with a comment line holding TracerTag. Only MAIN receives the
            // GLOBAL block before its PROGRAM line.
            strBuilderLocal.AppendFormat("'{1}{0}", Environment.NewLine, TracerTag);
            if (nameProg == ProgramName.MAIN) strBuilderLocal.AppendLine(RobotLanguage_GlobalBlock());
            strBuilderLocal.AppendLine(string.Format("PROGRAM {0}", nameProg));
            strBuilderLocal.AppendFormat("PRINT IP1, \"{1}\", CR{0}", Environment.NewLine, nameProg);
            if (nameProg == ProgramName.MAIN) {
                // Settings
                strBuilderLocal.AppendFormat("'TOOL = {1}{0}", Environment.NewLine, RobotLanguage_Trans(ToolCoordinate));
                strBuilderLocal.AppendFormat("'WORK = {1}{0}", Environment.NewLine, RobotLanguage_Trans(WorkCoordinate));
                strBuilderLocal.AppendFormat("TOOL = {1}{0}", Environment.NewLine, GlobalVariables.COORD_TOOL);
                strBuilderLocal.AppendFormat("WORK = {1}{0}", Environment.NewLine, GlobalVariables.COORD_WORK);
                strBuilderLocal.AppendFormat("' Speed limit: {0:0.0}/ {1:0.0}{2}", SpeedLimit.Item1, SpeedLimit.Item2, Environment.NewLine);
                strBuilderLocal.AppendFormat("' Standard segment length: {1:0.0}{0}", Environment.NewLine, StdSegmentLength);
                // PASS, SPEED and OVERRIDE take the global variable values set in
                // RobotLanguage_GlobalBlock.
                strBuilderLocal.AppendFormat("PASS = {1}{0}", Environment.NewLine, GlobalVariables.VALPASS);
                strBuilderLocal.AppendFormat("SPEED = {1}{0}", Environment.NewLine, GlobalVariables.VALSPEED);
                strBuilderLocal.AppendFormat("OVERRIDE = {1}{0}", Environment.NewLine, GlobalVariables.VALOVRD);
                
                // Origin
                strBuilderLocal.AppendLine(RobotLanguage_Movement_Single(GlobalNameLaserOrg));
                strBuilderLocal.AppendLine("");
                strBuilderLocal.AppendLine(RobotLanguage_OutputSettings());
            }
            return strBuilderLocal.ToString();
        }

        private static string RobotLanguage_FileClosing(ProgramName nameProg) {
            var strBuilderLocal = new StringBuilder();
            if (nameProg == ProgramName.MAIN) {
                // MAIN prints the elapsed time and a separator, resets the output buffer, returns
                // to the laser origin and STOPs. CHCKPT only RETURNs to its caller.
                strBuilderLocal.AppendLine(RobotLanguage_Print(string.Format("Elapsed time\", {0} - TIMER, \"secs", StartTimer)));
                strBuilderLocal.AppendLine(RobotLanguage_Print("------------"));
                strBuilderLocal.AppendLine("PRINT IP1, \"BUFFRESET\", CR");
                strBuilderLocal.AppendLine(RobotLanguage_Movement_Single(GlobalNameLaserOrg));
            }
            strBuilderLocal.AppendLine((nameProg == ProgramName.MAIN ? "STOP" : "RETURN"));
            strBuilderLocal.AppendLine("END");
            return strBuilderLocal.ToString();
        }

        /// <summary>
        /// Defines the globals read by the MAIN header: pass 50, speed StdSpeed (30 by default) and
        /// override 50.
        /// </summary>
        private static string RobotLanguage_GlobalBlock() {
            var strBuilder = new StringBuilder();
            strBuilder.AppendLine("GLOBAL");
            strBuilder.AppendLine(string.Format("{0} = {1}", GlobalVariables.VALPASS, 50));
            strBuilder.AppendLine(string.Format("{0} = {1}", GlobalVariables.VALSPEED, StdSpeed));
            strBuilder.AppendLine(string.Format("{0} = {1}", GlobalVariables.VALOVRD, 50));
            strBuilder.AppendLine("END");
            return strBuilder.ToString();
        }

        private static string RobotLanguage_OutputSettings() {
            string refInfo = "OBJ_TRANS";
            StringBuilder strBuilderLocal = new StringBuilder();
            strBuilderLocal.AppendLine("PRINT IP1, \"BUFFRESET\", CR");
            strBuilderLocal.AppendLine(RobotLanguage_Print("------------"));
            // The current WORK frame is copied into a transient variable so that its X, Y, Z and C
            // components can be printed. TOOL is then handled the same way.
            strBuilderLocal.AppendFormat("{0} = WORK{1}", refInfo, Environment.NewLine);
            strBuilderLocal.AppendLine(RobotLanguage_Print(string.Format("Work coordinate, \", {0}.X, \", \", {0}.Y, \", \", {0}.Z, \", \", {0}.C, \"", refInfo)));
            strBuilderLocal.AppendFormat("{0} = TOOL{1}", refInfo, Environment.NewLine);
            strBuilderLocal.AppendLine(RobotLanguage_Print(string.Format("Tool coordinate, \", {0}.X, \", \", {0}.Y, \", \", {0}.Z, \", \", {0}.C, \"", refInfo)));
            strBuilderLocal.AppendLine("PRINT IP1, \"SPEED, \", SPEED-0, CR");
            strBuilderLocal.AppendLine("PRINT IP1, \"OVERRIDE, \", OVERRIDE-0, CR");
            strBuilderLocal.AppendLine("PRINT IP1, \"PASS, \", PASS-0, CR");
            return strBuilderLocal.ToString();
        }

        /// <summary>
        /// For example, "POINT(...)" at speed 0 gives "MOVES POINT(...) WITH WORK" followed by a
        /// newline. A positive speed inserts " SPEED = n.nnn," after WITH.
        /// </summary>
        internal static string RobotLanguage_Movement_Single(string strCurr, double speedSetting = 0) {
            var strBuilder = new StringBuilder();
            strBuilder.AppendLine(string.Format("{0} {1} WITH{2} WORK", RobotMoveType.MOVES, strCurr, RobotLanguage_Speed(speedSetting)));
            return strBuilder.ToString();
        }

        #endregion

        /// <summary>
        /// Lists the type, the base description, and the work and tool coordinates, each on
        /// separate lines.
        /// </summary>
        public override string ToString() => string.Format("{0}[{1}:{0}{2}{0}Work Coordinate: {0}{3}; {0}Tool Coordinate: {0}{4}]{0}", Environment.NewLine, GetType(), base.ToString(), WorkCoordinate, ToolCoordinate);

        public Vector WorkCoordinate {
            get { return coordinateWork; }
            // Only X, Y, Z are kept and W is stored as zero. PositionLaser reads this value back
            // with W = 1.
            set { coordinateWork = new Vector(value.X, value.Y, value.Z, 0); }
        }

        public Vector ToolCoordinate {
            get { return coordinateTool; }
            // As with the work coordinate, W is dropped. RobotLanguage_FileSetting records this
            // value as a comment.
            set { coordinateTool = new Vector(value.X, value.Y, value.Z, 0); }
        }


        #region Main settings
        /// <summary>
        /// Summarises the settings, e.g. "Combined_SpdFixed_OrgRoute_AngleToBlend_…deg" when sides
        /// are combined, speed is fixed and ResegmentUnit is 0. The last field is the blend limit
        /// in degrees.
        /// </summary>
        public string ToShowParameterSetting() => string.Format("{0}_{1}_{2}_AngleToBlend_{3}deg", ToCombineLingualBuccal ? "Combined" : "BiSeparated", ToAdjustSpeed ? "SpdAdj" : "SpdFixed", ResegmentUnit == 0 ? "OrgRoute" : string.Format("ResegUnit_{0:0.000}", ResegmentUnit), AngleLimitToBlend * Criteria.RadianToDegree);
        #endregion

        /// <summary>
        /// Distance used by Extension movements, which offset a point back along its reference
        /// direction.
        /// </summary>
        internal static double ExtensionLength = 5;

        /// <summary>
        /// How the laser operates as the tip traces the full boundary of the target
        /// </summary>
        internal static LaserStyle styleLaser = LaserStyle.CONTINUOUS;

        /// <summary>
        /// Tuple of lower and upper speed limits
        /// </summary>
        private static Tuple<double, double> SpeedLimit = Tuple.Create<double, double>(7.5, 70.0);

        /// <summary>
        /// Multiplier to modify the reference speed setting of SCARA via SCARA commands
        /// </summary>
        private static Tuple<double, double> SpeedMultiplierLimit = Tuple.Create<double, double>(0.0, 100.0);

        /// <summary>
        /// Enum names are printed directly into the program text, both as global variable names and
        /// as frame names.
        /// </summary>
        public enum GlobalVariables { VALOVRD, VALPASS, VALSLOWSPEED, VALSPEED, COORD_TOOL, COORD_WORK };

        #region Number of push and retract points in a safe manner
        /// <summary>
        /// Number of extra feed/retract stops inside a route. Zero leaves only the stops at the
        /// route ends.
        /// </summary>
        internal static uint NumPtsFeedRetract = 0;
        #endregion

        /// <summary>
        /// The target locations in terms of point and direction tuples for each of codes
        /// </summary>
        /// <param name="nSide"></param>
        /// <param name="numFeedRetractPts"></param>
        [Obsolete]
        internal IList<Tuple<Vector, Vector>> GetFullRouteIncludingExtra(BoundarySide nSide, uint numFeedRetractPts = 0) {
            var ret = new List<Tuple<Vector, Vector>>();

            // Same interval rule as ResegmentAndAdornWithExtraMovement, but based on
            // NumPointsOneSideToTrace. With 0 extra stops it exceeds every interior index, so no
            // interior point gets one.
            var intervalOrgPt = NumPointsOneSideToTrace / (numFeedRetractPts + 1) + 1;

            // Combined sides get no feed or retract at either end. Separated sides feed at the
            // first point and retract at the last.
            ret.AddRange(GetRouteWithExtraMovement(GetTargetPointAndReferenceDirection(0, nSide), ToCombineLingualBuccal ? ExtraMovement.None: ExtraMovement.Feed));
            for (int i = 1; i + 1 < NumPointsOneSideToTrace; i++)
                ret.AddRange(GetRouteWithExtraMovement(GetTargetPointAndReferenceDirection(i, nSide), i % intervalOrgPt == 0 ? ExtraMovement.Both : ExtraMovement.None));
            ret.AddRange(GetRouteWithExtraMovement(GetTargetPointAndReferenceDirection(NumPointsOneSideToTrace - 1, nSide), ToCombineLingualBuccal ? ExtraMovement.None : ExtraMovement.Retract));

            return ret;
        }

        internal IList<Tuple<Vector, Vector>>[] AdjustRedundantRemovalPositions() {
            // Each route is converted to aligned commands. Then, for each command, the laser line
            // in model coordinates is intersected with the working feed/retract plane.
            var rsltPosAndDirAll = GetCompleteRouteIncludingExtra(NumPtsFeedRetract);
            var commandsToAdjust = new List<Tuple<Vector, Vector>>[rsltPosAndDirAll.Length];
            for (int i = 0; i < rsltPosAndDirAll.Length; i++) {
                var cmds = ConvertRouteIntoCommandsAndAdjust(rsltPosAndDirAll[i]);
                commandsToAdjust[i] = new List<Tuple<Vector, Vector>>();
                foreach (var cmdI in cmds) {
                    var matI = GetMatrixFromCommand((CommandComp)cmdI).GetInverse();
                    var posInModel = matI * PositionLaser; // Assuming laser is on the model
                    var dirInModel = matI * DirectionLaser;
                    var lineInModel = new Line(posInModel, dirInModel);
                    // The returned pair is that intersection point together with the laser
                    // direction in model coordinates.
                    var projPt = PlaneFeedRetreatInWorkingPos.Intersect(lineInModel);
                    commandsToAdjust[i].Add(Tuple.Create(projPt, dirInModel));
                }
            }
            return commandsToAdjust;
        }

        #region Global settings
        public static void ApplyCurrentSetting(ref ScaraTracer tracerToApply) {
            // Sets the tool and work coordinates to the values written into the DATA block frames.
            // Both setters store W as zero.
            tracerToApply.ToolCoordinate = new Vector(0, 0, -25, 0);
            tracerToApply.WorkCoordinate = new Vector(280, 175, 45, 0);
        }
        #endregion
    }
}
