/*
 * Turns a target point and its reference direction into a command for a four-joint arm carrying a
 * laser, and writes Python fragments that drive the arm through dType calls. The constructor runs
 * InitializeParameters before building the arm-tip-to-model segment, because that segment starts
 * at PositionArmInitial. GetCommandForPoint works in stages. It gets a J4 angle from the base
 * tracer and rotates the target about DeviationRotationCenter. It adds the arm-tip offset and
 * splits the result into a part along the J1 axis and a part across it. It then solves a triangle
 * for the J1 angle and rebuilds the point in a frame taken from the laser position. Checkpoints
 * are chosen by sorting the buccal points by J4 angle. They become segments and meshes along the
 * inbound laser direction. The laser direction lives in a static field, so setting it on one
 * instance changes it for every instance.
 */
namespace BrileDor.Geometry.Tracing
{
    using DataAccess;
    using Geometry.MeshLib;
    using MathLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Tools;

    /// <summary>
    /// From target point and direction, gets command of a four-joint robot arm carrying a laser.
    /// <para>WARNING: Not thread-safe</para>
    /// </summary>
    [Obsolete]
    internal sealed class DobotTracer : Tracer
    {
        internal static readonly int DefaultNumOfCheckpoints = 5;

        /// <summary>
        /// The J1 axis is world Z; w of 0 marks a direction, while positions such as
        /// DefaultInitialPosition carry w of 1.
        /// </summary>
        internal static readonly HVector RotationAxisJ1 = new HVector(0, 0, 1, 0);

        internal static readonly HVector DefaultRotationAxisJ4 = new HVector(0, -1, 0, 0);

        /// <summary>
        /// Used as both the starting laser position and the arm's ground position.
        /// </summary>
        internal static readonly HVector DefaultInitialPosition = new HVector(270, 0, 66, 1);

        /// <summary>
        /// By default, the tracer's default laser direction.
        /// </summary>
        private static HVector DirectionLaserDobot = DefaultLaserDirection;

        /// <summary>
        /// Number of checkpoints GetCheckpointAndRefDir picks from the buccal side.
        /// </summary>
        internal static readonly int NumCheckpointsOnBuccal = 5;

        /// <summary>
        /// For adjusting angles bounded in [0, 2pi)
        /// </summary>
        internal static double[] J4CalibrationFunctionCoefficients = new double[] { 0, 1 }; // unit: degree

        /// <summary>
        /// Name of the Python loop variable that walks the stored poses.
        /// </summary>
        private static string NameLoopAngle = "JointAngles";

        /// <summary>
        /// Name of the Python list that collects one joint-angle entry per retrieved point.
        /// </summary>
        private static string StorageCurrentPoses = "storage";

        /// <summary>
        /// IO port number passed to the SetIODOEx and SetIOMultiplexingEx calls that switch the
        /// laser.
        /// </summary>
        private static readonly int SocketLaserOn_5V = 10;

        private static readonly string NameJ4CalibrationFunc = "J4CalibrationFunc";

        /// <summary>
        /// Name of the Python variable that receives the result of dType.GetPose.
        /// </summary>
        private static string NameCurrentPose = "current_pose";

        /// <summary>
        /// Segment created between tip of tracing arm and origin of CAD model, for calculating the precise angle in modelling coordinate.
        /// </summary>
        private LineSeg segArmTipToModelOrg;

        /// <summary>
        /// Direction of laser.
        /// </summary>
        public override HVector DirectionLaser { get => DirectionLaserDobot; internal set => DirectionLaserDobot = value.Normal; }

        /// <summary>
        /// Position of laser.
        /// </summary>
        public override HVector PositionLaser { get; internal set; }

        /// <summary>
        /// Center about which the J4 rotation is applied.
        /// </summary>
        public Point3D DeviationRotationCenter { get; internal set; }

        /// <summary>
        /// Creates an instance to trace a given polygon
        /// </summary>
        /// <param name="segsToTrace">Rim of polygon to trace.</param>
        public DobotTracer(IList<LineSeg> segsToTrace, string tagGiven = "", HVector vecArmTipToModelOrg = default) : base(segsToTrace, tagGiven)
        {
            this.InitializeParameters();

            // Must follow InitializeParameters, which sets PositionArmInitial, the start of the
            // segment built here.
            this.AssignArmTipToModelOrgInRobotCoordinate(vecArmTipToModelOrg);
        }

        internal override void InitializeParameters()
        {
            base.InitializeParameters();

            // Lingual and buccal sides are not combined for this tracer.
            this.ToCombineLingualBuccal = false;
            this.RotationAxisJ4 = DefaultRotationAxisJ4;
            this.MatrixFromAxisInModelToJ4 = new XForm();
            this.PositionLaser = DefaultInitialPosition;
            this.PositionArmInitial = DefaultInitialPosition;
        }
        /// <summary>
        /// Ground position of arm in robot coordinate.
        /// </summary>
        public HVector PositionArmInitial { get; private set; }

        private void AssignArmTipToModelOrgInRobotCoordinate(HVector vecArmTipToRobotOrg)
        {
            // Only the segment's length and direction are read later, as the offset from arm tip
            // to model origin.
            this.segArmTipToModelOrg = new LineSeg(this.PositionArmInitial, this.PositionArmInitial + vecArmTipToRobotOrg);
        }

        /// <summary>
        /// Gets required dihedral angle between reference direction and direction from arm tip to target point
        /// </summary>
        /// <param name="dirArmTipToTargetPt"></param>
        /// <returns></returns>
        private double GetDihedralAngleInBetweenArmTipTargetPtAndArmOriginLaser(HVector dirArmTipToTargetPt)
        {
            // All vectors are taken on the floor rotated with J1
            HVector vecArmTipToTargetPtOnRotFloor = Tracer.RemoveComponentAlongGivenReference(dirArmTipToTargetPt, RotationAxisJ1);
            double lengthJToTargetPt = vecArmTipToTargetPtOnRotFloor.Length;
            HVector remainingJ1RotationPolynomial = Tracer.RemoveComponentAlongGivenReference(this.PositionLaser, RotationAxisJ1);
            double lengthEToJ = remainingJ1RotationPolynomial.Length;
            HVector vecJToRobotOrgOnSameRotFloor = Tracer.RemoveComponentAlongGivenReference(-this.PositionArmInitial, RotationAxisJ1);
            double angArmToRobotOrg = vecArmTipToTargetPtOnRotFloor.IncludedAngle(vecJToRobotOrgOnSameRotFloor);

            double lengthProjected = lengthJToTargetPt * Math.Cos(angArmToRobotOrg);
            // Root of x² − 2·d·cos(a)·x + d² − e² = 0, the third side x when e lies opposite a.
            // Example: d = 3, e = 5 and a = 90° give p = 0 and x = 4. If e is shorter than
            // d·sin(a), the root is NaN, which passes through the clamp and Acos into the result.
            double lengthOpposite = lengthProjected + Math.Sqrt(Math.Pow(lengthProjected, 2) - Math.Pow(lengthJToTargetPt, 2) + Math.Pow(lengthEToJ, 2));

            // A zero length leaves no angle and would divide by zero below, so 0 is returned.
            if (lengthEToJ == 0 || lengthJToTargetPt == 0) // Arm tip should locate apart from J1 rotation axis
                return 0;

            // Law of cosines for the angle between sides d and e; the example above gives (9 + 25
            // − 16) / 30 = 0.6, about 53.13°.
            double cosTheta = (lengthJToTargetPt * lengthJToTargetPt + lengthEToJ * lengthEToJ - lengthOpposite * lengthOpposite) / (2 * lengthJToTargetPt * lengthEToJ);

            //restrict range of c between -1 and 1
            cosTheta = Math.Max(Math.Min(cosTheta, 1), -1);

            return Math.Acos(cosTheta);
        }

        private XForm GetMatrixArmTip(HVector posArmCurr)
        {
            double rad1 = GetJ1AngleFromArmPosition(posArmCurr);
            // The offset from arm tip to model origin is rotated by the J1 angle and added to the
            // arm position. The same J1 rotation is composed after that translation.
            return XForm.Translate(posArmCurr + this.segArmTipToModelOrg.Length * (XForm.Rotate(RotationAxisJ1, rad1) * this.segArmTipToModelOrg.Direction)) * XForm.Rotate(RotationAxisJ1, rad1);
        }

        internal static double GetJ1AngleFromArmPosition(HVector posArmCurr)
        {
            // The J1 angle comes from the position's X and Y alone: (270, 0) gives 0 and (0, 270)
            // gives π/2.
            return Math.Atan2(posArmCurr.Y, posArmCurr.X);
        }

        /// <summary>
        /// Sets rotation axis J4 to the given one and the matrix rotating the model axis onto it.
        /// </summary>
        /// <param name="axisGiven">Axis to set into rotation axis Rotation axis J4.</param>
        internal void SetRotationAxisJ4(HVector axisGiven)
        {
            HVector axisFollow = this.RotationAxisInModel;

            this.RotationAxisJ4 = axisGiven;

            // The two axes span a plane, and rotating about its normal carries the old model axis
            // onto the new J4 axis.
            HVector commonAxis = axisFollow.Cross(this.RotationAxisJ4).Normal;
            var FromAxisInModelToJ4_rotation = MatrixProcessor.GetRotation(Tuple.Create(commonAxis, axisFollow), Tuple.Create(commonAxis, this.RotationAxisJ4));
            Utility.DebugWriteLine($"In SetRotationAxisJ4, axis {FromAxisInModelToJ4_rotation}");
            // GetRotation hands back the rotation axis with its angle packed into W, which is
            // unpacked here.
            this.MatrixFromAxisInModelToJ4 = XForm.Rotate(FromAxisInModelToJ4_rotation, FromAxisInModelToJ4_rotation.W);
        }

        /// <summary>
        /// Gets J4 rotation matrix about the deviation rotation center.
        /// </summary>
        /// <param name="radianJ4"></param>
        /// <returns></returns>
        internal override XForm GetJ4Matrix(double radianJ4)
        {
            // Moves the pivot to the origin, applies the base J4 rotation and moves back, so the
            // rotation turns about DeviationRotationCenter instead of the origin.
            return XForm.Translate(this.DeviationRotationCenter.X, this.DeviationRotationCenter.Y, this.DeviationRotationCenter.Z) * base.GetJ4Matrix(radianJ4) * XForm.Translate(-this.DeviationRotationCenter.X, -this.DeviationRotationCenter.Y, -this.DeviationRotationCenter.Z);
        }

        public override CommandComp GetCommandForPoint(Tuple<HVector, HVector> ptTargetAndDirRef, bool toAdjustAngToPrecision = false)
        {
            //=========================================
            // 0) Define parameters for calculations
            //=========================================

            // a) J4 angle
            double radianJ4 = this.GetJ4AngleForPointInModelCoord(ptTargetAndDirRef.Item2, toAdjustAngToPrecision);
            
            // The J4 rotation about the deviation center is applied to the target before any J1
            // work.
            XForm matrix = this.GetJ4Matrix(radianJ4);   

            HVector pointArmTipToJ3 = matrix * ptTargetAndDirRef.Item1; 
            
            // Location of arm tip
            HVector posTargetToArmTip = pointArmTipToJ3 + this.segArmTipToModelOrg.Length * this.segArmTipToModelOrg.Direction;

            // b) J1 angle
            HVector posJ3OnRobotRot      = Tracer.RemoveComponentAlongGivenReference(posTargetToArmTip, RotationAxisJ1);
            // The part of the shifted target along the J1 axis, kept out of the triangle and added
            // back at the end.
            HVector posArmTipOrthogonal = posTargetToArmTip - posJ3OnRobotRot;

            // c) J2 angle
            double angJ3ToTargetPt = posJ3OnRobotRot.Length;
            // Despite its name, this angle feeds the split of the horizontal length into posPt_z
            // and posPt_x just below.
            double radianJ1 = this.GetDihedralAngleInBetweenArmTipTargetPtAndArmOriginLaser(posTargetToArmTip);

            //============================
            // 1) Tracing Arm Relationship
            //============================
            double posPt_z = angJ3ToTargetPt * Math.Cos(radianJ1);              

            // Splits the horizontal length into two parts by the triangle angle.
            double posPt_x = angJ3ToTargetPt * Math.Sin(radianJ1);              

            // Acos returns only [0, π], so the side is restored from the sign of Y.
            if (posJ3OnRobotRot.Y < 0) posPt_x *= -1;             

            //============================
            // 2) Jacobian Axis
            //============================
            HVector posLaserLocal = this.PositionLaser;

            // The horizontal direction of the laser position, used as the local Z axis of the
            // rebuilt frame.
            HVector dirOprZ = Tracer.GetDirectionOrthogonalToGivenReference(posLaserLocal, RotationAxisJ1);

            HVector dirOprX, posOprY, dirOprY;

            // Get horizontal axis orthonormal with J3-j1 plane
            dirOprY = RotationAxisJ1;
            // J1 axis × local Z gives the horizontal axis perpendicular to it, completing the
            // frame.
            dirOprY = dirOprY.Cross(dirOprZ);

            posOprY = dirOprY.Normal;

            // The command position is the laser position minus the target rebuilt in that frame,
            // including the vertical part removed earlier.
            dirOprX = posLaserLocal - (posPt_z * dirOprZ + posPt_x * posOprY + posArmTipOrthogonal);

            // W carries the J4 angle, so the command holds position and rotation in one vector; A
            // and B stay zero.
            dirOprX.W = radianJ4;

            return new CommandComp(dirOprX, 0.0);
        }

        public override XForm GetMatrixFromCommand(CommandComp cmdCurr)
        {
            // The J4 matrix acts first on a vector, then the arm-tip matrix; the command becomes
            // an HVector through its implicit conversion.
            return this.GetMatrixArmTip(cmdCurr) * this.GetJ4Matrix(cmdCurr.W);
        }

        /// <summary>
        /// Works out the buccal target and J4 angle for every gingiva segment, then sorts by angle.
        /// It picks NumCheckpointsOnBuccal evenly spaced entries and moves each point halfway
        /// toward a plane through the origin normal to the model axis. The argument is not read. An
        /// empty segsGingiva makes the indexing below throw.
        /// </summary>
        internal override IList<Tuple<HVector, HVector>> GetCheckpointAndRefDir(IList<Tuple<HVector, HVector>> pairsGivenInModelCoord = null)
        {
            Plane X5PlaneBuccal = new Plane(this.RotationAxisInModel, default(Point3D));
            Dictionary<int, double> processedJ4Angle = new Dictionary<int, double>();

            for (int i = 0; i < this.segsGingiva.Count; i++)
            {
                Tuple<HVector, HVector> posComp = this.GetTargetPointAndReferenceDirection(i, BaseGenerator.BoundarySide.Buccal); // is in modelling coordinate
                processedJ4Angle.Add(i, this.GetJ4AngleForPointInModelCoord(posComp.Item2, false));
            }

            // orderd by ascending order
            List<KeyValuePair<int, double>> processedJ4AngleOrdered = processedJ4Angle.OrderBy(kvp => kvp.Value).ToList();

            // Assign checkpoints
            List<Tuple<HVector, HVector>> retVal = new List<Tuple<HVector, HVector>>();

            for (int i = 1; i <= DobotTracer.NumCheckpointsOnBuccal; i++)
            {
                // Integer index i·Count/(N+1); with 60 segments and N = 5 it takes sorted entries
                // 10, 20, 30, 40 and 50, never reaching Count.
                int key = processedJ4AngleOrdered[i * processedJ4AngleOrdered.Count / (DobotTracer.NumCheckpointsOnBuccal + 1)].Key;
                Tuple<HVector, HVector> posComp = this.GetTargetPointAndReferenceDirection(key, BaseGenerator.BoundarySide.Buccal); // is in modelling coordinate
                HVector posPtProjectedInTracerCoord = X5PlaneBuccal.Project(posComp.Item1);

                // Midpoint between the target and its projection on that plane; the reference
                // direction is kept as is.
                retVal.Add(Tuple.Create(0.5 * (posPtProjectedInTracerCoord + posComp.Item1), posComp.Item2));
            }

            return retVal;

        }

        internal override LineSeg GetCheckpointAdjustedSegInModelCoordinate(Tuple<HVector, HVector> posAndDirInTracingPos)
        {
            // Offsets along the inbound direction: the segment runs from the point back 20 units
            // against the laser.
            double[] MIN_AND_MAX_LENGTH_TO_CHECKPOINT = new double[] { 0, -20 };

            // The inverse of the model-to-J4 matrix brings both the laser direction and the point
            // into model coordinates.
            XForm matToModelling = this.MatrixFromAxisInModelToJ4.GetInverse(); //< since posAndDirInTracingPos is in modelling coordinate and direction of laser is in tracer's coordinate.
            CommandComp conRes = this.GetCommandForPoint(posAndDirInTracingPos);
            // Rotating the laser by −W about the J4 axis undoes the command's J4 turn before
            // mapping into the model.
            HVector dirCheckpointInModelCoordinate = (matToModelling * XForm.Rotate(this.RotationAxisJ4, -conRes.W) * this.DirectionLaser).Normal; //< inbound laser direction

            HVector posPtInModelCoordinate = matToModelling * posAndDirInTracingPos.Item1;

            LineSeg segAdjusted = new LineSeg(posPtInModelCoordinate + MIN_AND_MAX_LENGTH_TO_CHECKPOINT.First() * dirCheckpointInModelCoordinate,
                posPtInModelCoordinate + MIN_AND_MAX_LENGTH_TO_CHECKPOINT.Last() * dirCheckpointInModelCoordinate);


            return segAdjusted;
        }

        internal override IMesh GetCheckpointMesh(LineSeg segAdjusted)
        {
            const double fraction = 0.5;

            // Two rims, one at each end of the segment, sized from half the segment's direction
            // vector.
            IList<HVector> rimOrg = Tracer.GetCheckpointRim(segAdjusted.Org, fraction * segAdjusted.Direction);
            IList<HVector> rimDest = Tracer.GetCheckpointRim(segAdjusted.Dest, fraction * segAdjusted.Direction);

            IMesh retVal = base.GetCheckpointMesh(segAdjusted);
            // The tube joins the two rims, and the loop below caps the origin end with a triangle
            // fan around segment origin.
            MeshFactory.AddTube(retVal, rimOrg, rimDest);
            for (int i = 0; i < rimOrg.Count; ++i)
                retVal.AddTriangle(rimOrg[i], segAdjusted.Org, rimOrg[(i + 1) % rimOrg.Count]);

            retVal.Close();

            return retVal;
        }

        private string GetCodeForJointAngleRetrievalOfPoint(Tuple<HVector, HVector> ptTargetAndDirRef)
        {
            // Precision adjustment is on, and an infeasible command yields an empty fragment
            // instead of code.
            CommandComp cmdRetrieved = this.GetCommandForPoint(ptTargetAndDirRef, true);
            if (!CheckIfCommandFeasible(cmdRetrieved))
                return "";

            string retVal = "";
            retVal += GetCodeForSettingArmPos(cmdRetrieved);
            retVal += GetCodeForGettingPos();
            // Entry 7 of the pose is replaced by the J4 angle in degrees passed through the
            // calibration function. Invariant culture keeps a dot as the decimal mark in the
            // Python.
            retVal += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}[7] = {1}({2:0.000})", NameCurrentPose, NameJ4CalibrationFunc, cmdRetrieved.W * Criteria.RadianToDegree);
            retVal += System.Environment.NewLine;
            retVal += GetCodeForSavingCurrentPose();

            return retVal;
        }

        /// <summary>
        /// Builds Python that writes a second script to a file. That script moves to the first
        /// stored pose and waits. It then emits one PTP move per stored pose between laser IO
        /// switches, with progress prints and a final print of the PTP common parameters.
        /// </summary>
        private static string GetCodeForCreatingJointAngleRoutes(string tag)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine();
            builder.AppendLine("# creating joint angle routes");
            builder.AppendLine($@"f = open('C:/Users/USER/Desktop/JointAngleRoute_{tag}.py', 'w')");
            builder.AppendLine($"print('{GetCodeForLaser(SocketLaserOn_5V, false)}', file = f)");
            builder.AppendLine($"print('dType.SetIOMultiplexingEx(api, {SocketLaserOn_5V}, 1, 1)', file = f)");
            builder.AppendLine($"print('{GetCodeForLaser(SocketLaserOn_5V, false)}', file = f)");
            string str1 = $"{StorageCurrentPoses + "[0]"}[0], {StorageCurrentPoses + "[0]"}[1], {StorageCurrentPoses + "[0]"}[2], {StorageCurrentPoses + "[0]"}[3]"; // first route

            // The doubled braces give a literal {0}..{3}, which Python's format fills from the
            // first stored pose when the generator runs.
            builder.AppendLine($@"print('dType.SetPTPCmdEx(api, 4, {{0}}, {{1}}, {{2}}, {{3}}, 1)'.format({str1}), file = f)"); // moving to the first point
            builder.AppendLine("print('dType.SetWAITCmdEx(api, 3, 1)', file = f)");
            builder.AppendLine("print('# Laser on', file = f)");
            GetCodeForPrintString(builder, $"{tag}: Laser on");
            builder.AppendLine($"for {NameLoopAngle} in {StorageCurrentPoses}:");
            string str3 = $"{NameLoopAngle}[0], {NameLoopAngle}[1], {NameLoopAngle}[2], {NameLoopAngle}[3]";  // posterior route
            builder.AppendLine($"\tprint('{GetCodeForLaser(SocketLaserOn_5V, true)}', file = f)");
            builder.AppendLine($@"	print('dType.SetPTPCmdEx(api, 4, {{0}}, {{1}}, {{2}}, {{3}}, 1)'.format({str3}), file = f)");
            builder.AppendLine($"\tprint('{GetCodeForLaser(SocketLaserOn_5V, false)}', file = f)");
            GetCodeForPrintString(builder, $"{tag}: Laser off");
            builder.AppendLine("print('# Laser off', file = f)");
            GetCodeForPrintString(builder, $"Common parameters");
            builder.AppendLine("print('print(dType.GetPTPCommonParams(api))', file = f)");
            builder.AppendLine($"f.close()" + Environment.NewLine);

            return builder.ToString();
        }

        private static void GetCodeForPrintString(StringBuilder builderCurr, string strToPrint)
        {
            // The \\' pairs become \' inside the single-quoted Python literal, so the printed line
            // holds a quoted string assignment.
            builderCurr.AppendLine($@"print('strToPrint = {"\\'" + strToPrint + "\\'"}', file = f)");
            builderCurr.AppendLine("print('print(strToPrint)', file = f)");
        }

        /// <summary>
        /// Setting code for Dobot python code
        /// </summary>
        /// <returns></returns>
        private static string GetCodeForSetup()
        {
            // Defines the calibration function and the empty pose list, both of which the
            // per-point fragments use, so this setup must run before them.
            return "# setup start" + Environment.NewLine +
                DobotTracer.GetCodeForJ4CalibrationFunction() +
                $"{StorageCurrentPoses} = []" + Environment.NewLine +
                "# setup end" + Environment.NewLine;
        }

        private static string GetCodeForJ4CalibrationFunction()
        {
            // Emits a linear function c0 + c1·angle with coefficients rounded to three decimals.
            return $"def {NameJ4CalibrationFunc}(angOrg):" + Environment.NewLine
                + FormattableString.Invariant($"\treturn {J4CalibrationFunctionCoefficients[0]:0.000} + {J4CalibrationFunctionCoefficients[1]:0.000} * angOrg") + Environment.NewLine;
        }

        private static string GetCodeForGettingPos()
        {
            return $"{NameCurrentPose} = dType.GetPose(api)" + Environment.NewLine;
        }

        private static string GetCodeForSavingCurrentPose()
        {
            // The slice [4:8] keeps the four pose entries 4 to 7, including the calibrated entry
            // 7.
            return $"{StorageCurrentPoses}.append({NameCurrentPose}[4:8])" + Environment.NewLine;
        }

        private static string GetCodeForSettingArmPos(HVector posArmTip)
        {
            // Reads the pose first, so current_pose[3] keeps the current rotation while the move
            // sets X, Y and Z from the command.
            return DobotTracer.GetCodeForGettingPos() +
                FormattableString.Invariant($"dType.SetPTPCmdEx(api, 2, {posArmTip.X:0.00000},  {posArmTip.Y:0.00000},  {posArmTip.Z:0.00000}, current_pose[3], 1)") + Environment.NewLine;
        }

        private static string GetCodeForLaser(int laserToControl, bool isOn)
        {
            // The IO level is 1 for on and 0 for off.
            return $"dType.SetIODOEx(api, {laserToControl}, {(isOn ? 1 : 0)}, 1)";
        }

        public override string ToString()
        {
            return $"{Environment.NewLine}[{this.GetType()}:{Environment.NewLine} {base.ToString()}; {Environment.NewLine}Deviation Center: {this.DeviationRotationCenter}; " +
                $"Initial Arm Position: {this.PositionArmInitial}; Rotation Axis J1: {RotationAxisJ1}" +
                    $"{Environment.NewLine}Arm Tip to Model Origin: {this.segArmTipToModelOrg.Length * this.segArmTipToModelOrg.Direction}]{Environment.NewLine}";
        }
    }
}
