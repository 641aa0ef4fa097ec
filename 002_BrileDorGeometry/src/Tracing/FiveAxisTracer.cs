/*
 * Turns a route of target points with process directions into a G-code program for a machine with
 * a B-axis head and a C-axis table, and parses such programs back into commands. GetCodeForRoute
 * maps the route onto BaseRemapping when it is set, then corrects or flags blade collisions point
 * by point. It densifies the kept points and passes them to GetCodeForValidSections, which writes
 * the Z-compensation macro, a header with tool exchange and approach moves, one numbered line per
 * point, and a footer. GetCommandForPoint measures B against DirectionLaser as it stands on entry,
 * changes DirectionLaser during the call, and sets it back to the B = 0 direction on exit. A
 * direction whose W is non-zero marks a position that stayed in collision, and several methods
 * filter on that flag. AngleLimit_B is static, so InitializeParameters and ModifyHeadAngleLimit
 * change it for every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry.Tracing
{
  /// <summary>
  /// Operations for laser tracing on meshes in the form of .CNC program
  /// </summary>
  public sealed class FiveAxisTracer : Tracer
  {
    #region Data

    // Assign Z macro
    internal const int MACRO_CompensationZ = 820;

    // Model: Front->X (mid->0 to left->+), Side->Y (mid->0 to Tail->+),
    //        Bottom->Z (base->0 to Top->+)
    // Returns Z-offset, where a negative offset = (Min(Base z)-limit_z)
    string GCode_AssignCompensationZ(
      IList<List<Tuple<HVector, HVector>>> sectionsToTrace = null)
    {
      // Prepare code to be used from OuLiPuter, not retrieved by FiveAxisTracer
      string msgLowestZToRound = string.Format(CultureInfo.InvariantCulture,
        "{0:0.00}", GetLowestZInSectionsToTrace(sectionsToTrace) + .499 * PrecisionInTranslation);
      // When the two-decimal text of the offset reads 0.51, 0.01 is added before the value is
      // written, and that case is logged; any other value is written unchanged.
      double difToPreventRoundingErr = msgLowestZToRound.Equals("0.51") ? 0.01 : 0;
      if (difToPreventRoundingErr != 0)
        Utility.DebugWriteLine(string.Format("[ GCode_AssignCompensationZ: {0}, {1} ]",
          msgLowestZToRound, difToPreventRoundingErr));

      // The assignment text must keep the exact form '#N = value ' because
      // GCode_RetrieveZCompensation searches for it. Example: a lowest Z of -1.2 gives a lift of
      // 1.7 plus the precision term, and every Z written as 'Z(value+#N)' adds it at run time.
      return string.Format(CultureInfo.InvariantCulture, "#{0} = {1:0.00} ;Z COMPENSATION",
          MACRO_CompensationZ, GetLowestZInSectionsToTrace(sectionsToTrace)
            + .499 * PrecisionInTranslation + difToPreventRoundingErr)
        + Environment.NewLine
        + string.Format("M89 (SAVE MACRO)");
    }

    // Retrieve z-compensation directly from GCode (OuLiPuter)
    internal static double GCode_RetrieveZCompensation(string code)
    {
      // Finds the first '#N = ' text for the compensation macro and reads the value. For example,
      // '#820 = 1.70 ;Z COMPENSATION' gives 1.70. Returns 0 when the text is absent; the footer's
      // reset is written as '#820=0.0' without spaces, so it is never matched.
      string lineStart = string.Format("#{0} = ", MACRO_CompensationZ);
      int iStart = code.IndexOf(lineStart);
      if (iStart < 0) return 0;
      iStart += lineStart.Length;

      int iEnd = code.IndexOf(' ', iStart);
      string strRetrieved = iEnd < 0
        ? code.Substring(iStart) : code.Substring(iStart, iEnd - iStart);

      return Convert.ToDouble(strRetrieved, CultureInfo.InvariantCulture);
    }

    // Returns Z-offset, where a negative offset = (Min(Base z)-limit_z)
    double GetLowestZInSectionsToTrace(IList<List<Tuple<HVector, HVector>>> sectionsToTrace)
    {
      // Collects the Z of every target point in all sections and ignores the directions. When the
      // lowest Z is below Clearance_Z, it returns the lift that brings it up to Clearance_Z,
      // otherwise 0: minZ -1.2 gives 1.7, minZ 3 gives 0. Null sections, or no points at all, make
      // this throw, since Min has nothing to compare.
      List<double> zValues = new List<double>();
      foreach (List<Tuple<HVector, HVector>> section in sectionsToTrace)
        zValues.AddRange(section.Select(tpl => tpl.Item1.Z));
      double minZ = zValues.Min();
      return minZ < Clearance_Z
          ? (Clearance_Z - minZ)
          : 0;
    }

    // Used in GCode_GetCodeForCommand
    internal static string GCode_CompensationZ()
    {
      // Placed inside every written Z value, as in 'Z(-1.20+#820)', so the controller adds the
      // compensation macro. GCode_ConvertCodeToCommand strips exactly this text when parsing.
      return string.Format("+#{0}", MACRO_CompensationZ);
    }

    /// <summary>
    /// Formats one component as 'letter value ' with two decimals in invariant culture. B and C are
    /// converted from radians to degrees. A Z below Limit_Z is raised to Limit_Z and reports '
    /// ;SoftLimitOnZ' through msgExtra. Examples: Z -3.1 gives 'Z(-2.50+#820) ', and B -0.5 rad
    /// gives 'B-28.65 '.
    /// </summary>
    private string GetCommandCompValueForCode(
        CommandComp cmd, ComponentType type, out string msgExtra)
    {
      double value = cmd[type];
      msgExtra = string.Empty;

      if (type == ComponentType.B
      || type == ComponentType.C)
        value *= Criteria.RadianToDegree;
      else if (type == ComponentType.Z && value < Limit_Z)
      {
        value = Limit_Z;
        msgExtra = " ;SoftLimitOnZ";
      }
      return string.Format("{0}{1} ", type.ToString(), type == ComponentType.Z
              ? string.Format(CultureInfo.InvariantCulture, "({0:0.00}{1})", value, GCode_CompensationZ())
              : string.Format(CultureInfo.InvariantCulture, "{0:0.00}", value));
    }

    #endregion // Data

    #region Head Angle Limit
    /// <summary>
    /// Head B-angle range in radians, set to [-60°, 0] by InitializeParameters. Being static, it is
    /// replaced for all instances, and for the static GetHeadToolDirection, by every new tracer and
    /// every ModifyHeadAngleLimit call. ClampHeadAngle reads index 0 as the lower bound and index 1
    /// as the upper.
    /// </summary>
    internal static double[] AngleLimit_B { get; private set; }

    /// <summary>
    /// Stores the caller's array reference itself, so later edits to that array also change the
    /// limit.
    /// </summary>
    internal void ModifyHeadAngleLimit(double[] limitGiven)
    {
      AngleLimit_B = limitGiven;
    }
    /// <summary>
    /// Added to the computed B angle before clamping; ignored while the head angle is locked.
    /// </summary>
    internal double ToolTiltRadian { get; set; }
    /// <summary>
    /// NaN means unlocked. Any other value is used as B for every point, bypassing the
    /// included-angle calculation, the tilt and the clamp.
    /// </summary>
    double LockAngleB_rad = double.NaN; // Overlap any other head angle configuration
    /// <summary>
    /// Accepts angInRad only inside the closed range between the first and last limit; the product
    /// of the two differences is positive only outside it, whichever bound comes first. With limits
    /// -1.047 and 0: 0.2 gives 1.247*0.2 &gt; 0 and is rejected, -0.5 gives 0.547*(-0.5) &lt; 0 and
    /// is accepted, and a bound gives 0 and is accepted.
    /// </summary>
    internal bool LockHeadToolAngleAtRadian(double angInRad)
    {
      // Fail if out of range
      if ((angInRad - AngleLimit_B.First()) * (angInRad - AngleLimit_B.Last()) > 0)
        return false;

      LockAngleB_rad = angInRad;
      return true;
    }
    /// <summary>
    /// Returns false when nothing was locked, true after clearing a lock.
    /// </summary>
    internal bool UnlockHeadToolAngle()
    {
      if (double.IsNaN(LockAngleB_rad)) return false;
      LockAngleB_rad = double.NaN;
      return true;
    }
    #endregion // Head Angle Limit

    #region Feedback Retrieval (Macro)
    /// <summary>
    /// Two lines written verbatim into every header after the informational comments.
    /// </summary>
    string FeedRetrievalFreq = ";M79,H5";
    string FeedRetrievalLineRange = ";M80,H,H";
    const string FeedRetrievalLineStart = "";
    const string FeedRetrievalLineEnd = "";
    #endregion // Feedback Retrieval (Macro)

    #region Constructor
    /// <summary>
    /// Passes the segments and tag to Tracer, then applies this machine's defaults, which also
    /// resets the static AngleLimit_B.
    /// </summary>
    public FiveAxisTracer(
      IList<LineSeg> segsToTrace,
      string tagGiven = "")
      : base(segsToTrace, tagGiven)
    {
      InitializeParameters();
    }

    /// <summary>
    /// Base defaults are applied first and then overridden. The laser direction goes through the
    /// normalizing setter, and DefaultAngleCLimit sets the J4 range to 0 to 2π.
    /// </summary>
    internal override void InitializeParameters()
    {
      base.InitializeParameters();
      AngleLimit_B = new double[] { -60 / Criteria.RadianToDegree, 0 / Criteria.RadianToDegree };

      Extension = ".CNC";

      J4AngleRange = DefaultAngleCLimit;
      AnglePrecisionInDegree = DefaultAnglePrecision;
      RotationAxisJ4 = DefaultRotationAxisJ4;
      MatrixFromAxisInModelToJ4 = DefaultMatrixAxisInModelToJ4;
      ResegmentUnit = DefaultResegmentUnit;
      DirectionLaser = DefaultLaserDirection;
    }
    /// <summary>
    /// Spacing passed to Tracer.Resegment when points are inserted between route points.
    /// </summary>
    internal static readonly double DefaultResegmentUnit = 0.2;
    #endregion // Constructor

    #region Direction Laser

    internal static readonly HVector DefaultLaserDirection = new HVector(0, 0, -1, 0);

    HVector dirLaserFiveAxis;
    /// <summary>
    /// Reference direction for the B-angle calculation; the setter stores the normalized vector.
    /// </summary>
    public override HVector DirectionLaser
    {
      get { return dirLaserFiveAxis; }
      internal set { dirLaserFiveAxis = value.Normal; }
    }
    #endregion // Direction Laser

    #region Angle B
    internal static readonly double DefaultAnglePrecision = 0.01;
    internal static readonly HVector DefaultRotationAxisJ4 = new HVector(0, 0, 1, 0);
    internal static readonly HVector DefaultRotationAxisHead = new HVector(0, 1, 0, 0);
    internal static readonly XForm DefaultMatrixAxisInModelToJ4 = new XForm();

    /// <summary>
    /// Rotates DefaultLaserDirection (0,0,-1) about the Y axis by angB and normalizes it, so angB =
    /// 0 gives (0,0,-1). Outside AngleLimit_B, by the same product test as
    /// LockHeadToolAngleAtRadian, it returns default(HVector).
    /// </summary>
    public static HVector GetHeadToolDirection(double angB)
    {
      // Fail if out of range
      if ((angB - AngleLimit_B.First()) * (angB - AngleLimit_B.Last()) > 0)
        return default(HVector);

      HVector ret = XForm.Rotate(DefaultRotationAxisHead, angB) * DefaultLaserDirection;
      return ret.Normal;
    }

    #endregion // Angle B

    #region Position Laser
    public override HVector PositionLaser
    {
      // Fixed at the origin as a point (W = 1); setting it throws NotSupportedException.
      get { return new HVector(0, 0, 0, 1); } // As J4 rotates, laser center should not move
      internal set { throw new NotSupportedException(); }
    }
    #endregion // Position Laser

    #region Angle C
    /// <summary>
    /// Clearance_Z is the height the lowest traced point is lifted to by the Z compensation.
    /// Limit_Z is the lowest Z written, enforced in GetCommandCompValueForCode and
    /// GetCombinedCorrection.
    /// </summary>
    internal static readonly double Clearance_Z = 0.5;
    internal static readonly double Limit_Z = -2.5;
    /// <summary>
    /// Built from the Z direction and a point at Limit_Z. CorrectPositionIfCollisionPresent
    /// measures distances to it and projects onto it as a last candidate.
    /// </summary>
    internal static readonly Plane PalletPlane = new Plane(
      new HVector(0, 0, 1, 1), new HVector(0, 0, Limit_Z, 1));
    internal static readonly Tuple<double, double> DefaultAngleCLimit
      = Tuple.Create(0.0, 2 * Math.PI);

    #endregion // Angle C

    #region Command <=> XForm
    /// <summary>
    /// Item1 is the target and Item2 the process direction. B is computed against the entry
    /// DirectionLaser. DirectionLaser is then set to the head direction for that B, so the J4 angle
    /// is measured with the tilted tool. Afterwards it is reset to B = 0, so the next call starts
    /// from the same reference. The negated, range-clamped J4 angle is stored in W of a copy of the
    /// target.
    /// </summary>
    public override CommandComp GetCommandForPoint(
      Tuple<HVector, HVector> ptTargetAndDirRef, bool toAdjustAngToPrecision = false)
    {
      double angB = GetHeadAngleForPointInModelCoord(
        ptTargetAndDirRef.Item2, toAdjustAngToPrecision);

      HVector xyz_C = default(HVector);

      DirectionLaser = GetHeadToolDirection(angB);
      double angW = -GetJ4AngleForPointInModelCoord(
        ptTargetAndDirRef.Item2, toAdjustAngToPrecision);

      angW = ClampAngleWithinRange(angW);
      xyz_C = new HVector(ptTargetAndDirRef.Item1);
      xyz_C.W = angW;
      DirectionLaser = GetHeadToolDirection(0);
      return new CommandComp(xyz_C, angB);
    }
    private double ClampHeadAngle(double angToClamp)
    {
      // Treats index 0 as minimum and index 1 as maximum, unlike the product range tests, which
      // accept either order.
      return BrileDor.MathLib.Utilities.Clamp(angToClamp, AngleLimit_B[0], AngleLimit_B[1]);
    }
    /// <summary>
    /// When unlocked, takes the included angle between DirectionLaser and the process direction. A
    /// value above the largest limit (0 by default) is negated, then the tilt is added and the
    /// result clamped. With default limits, 0.5 rad becomes -0.5, or -0.4 with tilt 0.1; 1.5 rad
    /// becomes -1.5 and is clamped to about -1.047.
    /// </summary>
    private double GetHeadAngleForPointInModelCoord(
      HVector dirProcessRef, bool toAdjustAngToPrecision = false)
    {
      double angB = LockAngleB_rad;
      if (double.IsNaN(LockAngleB_rad))
      {
        angB = DirectionLaser.IncludedAngle(dirProcessRef);
        if (angB > AngleLimit_B.Max()) angB *= -1;

        angB = ClampHeadAngle(angB + ToolTiltRadian);
      }

      // Possible digits at request (EX: 0.00) so that one can use 
      // actually angB/touchRef to automatically adjust toolmill's rotation
      if (toAdjustAngToPrecision)
      {
        // Rounding is done in degrees by the Tracer helper and converted back; it also applies to
        // a locked angle.
        double angAdjusted = AdjustAngleToFeasiblePrecision(Criteria.RadianToDegree * angB);
        angB = angAdjusted / Criteria.RadianToDegree;
      }

      return angB;
    }
    /// <summary>
    /// Applies -XYZ_C first, then -W about the J4 axis, then -B about the head axis, since the
    /// rightmost factor acts first on a vector, as in GetHeadToolDirection. This pose is what the
    /// interference test receives.
    /// </summary>
    public override XForm GetMatrixFromCommand(CommandComp cmdCurr)
    {
      return XForm.Rotate(DefaultRotationAxisHead, -cmdCurr.B)
        * XForm.Rotate(RotationAxisJ4, -cmdCurr.W)
        * XForm.Translate(-cmdCurr.XYZ_C);
    }
    #endregion // Command <=> XForm

    #region CollisionDetection
    /// <summary>
    /// Setting BaseRemapping turns on mapping and collision checking in GetCodeForRoute.
    /// BaseCollision, when set, replaces it as the base mesh in the collision test.
    /// </summary>
    public IMesh BaseRemapping { get; set; }
    internal IMesh BaseCollision { get; set; }
    public static readonly double BladeAngle = 30 / Criteria.RadianToDegree;
    public override double BladeRadius
    {
      get
      {
        // Example: tan(15°) * (0.5 depth + 1.0 aligner) ≈ 0.268 * 1.5 ≈ 0.402. The setter ignores
        // the value and only logs.
        return Math.Tan(BladeAngle / 2) * (DepthOfCut + ThicknessAligner);
      }
      set
      {
        // Do nothing
        Utility.DebugWriteLine(string.Format("Try to set FiveAxisTracer.BladeRadius"));
      }
    }
    internal double DepthOfCut { get; set; }
    internal double ThicknessAligner { get; set; }
    /// <summary>
    /// Bounds how far a corrected position may drift from the original and how close to the pallet
    /// plane a point must be for the projection fallback. It also scales the step in
    /// GetCombinedCorrection.
    /// </summary>
    internal static readonly double DistanceToAdjust = 5d;
    public bool ToAutoCorrectCollision { get; set; }
    /// <summary>
    /// A fraction, not a percent: when more than 0.01 of all positions collided, GetCodeForRoute
    /// prefixes the skip block.
    /// </summary>
    internal static readonly double MaxCollisionRatio = .01;
    internal Tuple<HVector, HVector> CorrectPositionIfCollisionPresent(
      Tuple<HVector, HVector> posAndDir,
      LineDetector detectorRemap,
      MeshDetector baseAndBlade)
    {
      // The candidate list starts with the original and is tested in order, returning the first
      // pose without interference. Corrections are chained only while ToAutoCorrectCollision is
      // true: up to 10, each from the previous candidate. Chaining stops when a correction fails
      // or drifts more than DistanceToAdjust from the original.
      List<Tuple<HVector, HVector>> posCandidate = new List<Tuple<HVector, HVector>>();
      posCandidate.Add(posAndDir);

      for (int i = 0; i < 10 && ToAutoCorrectCollision; i++) // Retries
      {
        Tuple<HVector, HVector> tplFixed = GetCombinedCorrection(posCandidate.Last(), detectorRemap);
        // On that stop, if the original lies within DistanceToAdjust of the pallet plane, its
        // projection onto the plane is added as a final candidate.
        if (tplFixed == null
        || (posAndDir.Item1 - tplFixed.Item1).Length > DistanceToAdjust)
        {
          // Forced set posi to machine limit
          if (Math.Abs(PalletPlane.DistanceTo(posAndDir.Item1)) <= DistanceToAdjust)
            posCandidate.Add(Tuple.Create(PalletPlane.Project(posAndDir.Item1), posAndDir.Item2));
          break;
        }
        else posCandidate.Add(tplFixed);
      }

      int iCandidate = 0;
      // Commands are built with angle rounding, as GetCodeForValidSections builds them. With
      // auto-correction off, only the original is tested.
      do
      {
        var candidate = posCandidate[iCandidate];
        XForm fetchMatrix = GetMatrixFromCommand(GetCommandForPoint(candidate, true));
        bool existsCollision = baseAndBlade.InterferenceTest(fetchMatrix, new XForm());
        if (!existsCollision) return candidate;
      }
      while (
        ToAutoCorrectCollision
        && (++iCandidate) < posCandidate.Count);

      Utility.DebugWriteLine(string.Format(
        "[CorrectPositionIfCollisionPresent: unable to fix collision at {0}]",
        posCandidate.First().Item1));
      // When every candidate collides, the original point is returned with its direction's W set
      // to 1. That non-zero W is the collision flag read by the mapping and redistribution
      // methods.
      return Tuple.Create(posCandidate.First().Item1,
        new HVector(posCandidate.First().Item2.X, posCandidate.First().Item2.Y,
          posCandidate.First().Item2.Z, 1));
    }
    internal Tuple<HVector, HVector> GetCombinedCorrection(
      Tuple<HVector, HVector> org, LineDetector detectorRemap)
    {
      // A point at exactly Limit_Z gets no correction. Otherwise it moves 0.5 down (0.1 *
      // DistanceToAdjust along (0,0,-1)) and 2.5 back against its direction, with Z floored at
      // Limit_Z. For example, (10,0,1) with direction (0,0,-1) becomes (10,0,3).
      if (org.Item1.Z == Limit_Z) return null;

      // May be dangerous in this first eval if remapping layer is mapped too close to the aligner.
      // Near-horizontal directions (In the true model), more conservaive approach (Low overhead).
      HVector ret = org.Item1 + 0.1 * DistanceToAdjust * DefaultLaserDirection
        - .5 * DistanceToAdjust * org.Item2;

      if (ret.Z < Limit_Z) ret.Z = Limit_Z;

      // Extract terminator info, flip aligner back to asc's aligner depth,
      // and verify projected TCP against the base and blade
      var tplReverse = Tuple.Create(ret, org.Item2);
      // The shifted point is remapped by the Tracer helper. A result whose W is 0 counts as no
      // correction; otherwise the remapped point is pushed DepthOfCut along the returned
      // direction.
      var tplReverseActual = GetActualLaserDirectionAndRemappedPosition(tplReverse, detectorRemap);
      return tplReverseActual.Item1.W == 0
        ? null
        : Tuple.Create(tplReverseActual.Item1 + DepthOfCut * tplReverseActual.Item2, tplReverseActual.Item2);
    }
    internal IList<List<Tuple<HVector, HVector>>> MapRouteAndDetectCollisionWithBlade(IMesh meshBlade)
    {
      // Stores RemappingLine, and later CollisionDetector, so
      // RedistributeRouteWithCollisionAvoidance corrects inserted points against the same meshes.
      // Points are mapped with an offset of -DepthOfCut; without a blade mesh they are returned
      // unchecked.
      this.RemappingLine = new LineDetector(BaseRemapping);
      var sectionsMappedRaw = MapRouteOnModelWithLaserDirection(RemappingLine, -DepthOfCut);

      if (meshBlade == null) return sectionsMappedRaw;
      // BaseCollision is used when set; otherwise the remapping mesh doubles as the collision
      // base.
      this.CollisionDetector = new MeshDetector(
        BaseCollision == null ? BaseRemapping : BaseCollision,
        meshBlade); // It takes XForm from j4 or Wild card
      var sectionsCorrected = new List<List<Tuple<HVector, HVector>>>();
      foreach (List<Tuple<HVector, HVector>> sec in sectionsMappedRaw)
      {
        var sectionPosCorrected = new List<Tuple<HVector, HVector>>();
        int numCollided = 0;
        foreach (Tuple<HVector, HVector> posAndDir in sec)
        {
          sectionPosCorrected.Add(CorrectPositionIfCollisionPresent(posAndDir, RemappingLine,
            CollisionDetector));
          // Flagged points stay in the section so callers can report and separate them; the count
          // is only logged.
          if (sectionPosCorrected.Last().Item2.W != 0) numCollided++; // W is non-zero on collision
        }

        // Sections with no points are dropped from the result.
        if (sectionPosCorrected.Count != 0) sectionsCorrected.Add(sectionPosCorrected);
        if (numCollided != 0)
          Utility.DebugWriteLine(string.Format(
              "[ MapRouteAndDetectCollisionWithBlade: {0} collision(s) found among {1} positions ]",
              numCollided, sec.Count));
      }

      return sectionsCorrected;
    }
    /// <summary>
    /// Both hold the values from this tracer's latest mapping and are null before one runs; in that
    /// case inserted points are not corrected.
    /// </summary>
    LineDetector RemappingLine { get; set; }
    MeshDetector CollisionDetector { get; set; }
    IList<Tuple<HVector, HVector>> RedistributeRouteWithCollisionAvoidance(IList<Tuple<HVector, HVector>> routeOrg)
    {
      // Routes of zero or one point come back as the same list. Otherwise, after each point, the
      // positions from Tracer.Resegment toward the next point are inserted. Each gets a direction
      // blended by its share of the gap and normalized: three inserted points get weights 0.25,
      // 0.5 and 0.75 toward the next direction.
      if (routeOrg.Count <= 1) return routeOrg;

      List<Tuple<HVector, HVector>> ret = new List<Tuple<HVector, HVector>>();
      for (int i = 1; i < routeOrg.Count; i++)
      {
        var p0 = routeOrg[i - 1];
        var p1 = routeOrg[i];

        ret.Add(p0);
        var posInBetween = Tracer.Resegment(new LineSeg(p0.Item1, p1.Item1), ResegmentUnit);
        for (double j = 0; j < posInBetween.Count; j++)
        {
          var interp = (j + 1) / (posInBetween.Count + 1);
          var dirInBetween = ((1 - interp) * p0.Item2 + interp * p1.Item2).Normal;

          var posAndDir = Tuple.Create(posInBetween[(int)j], dirInBetween);
          // Only inserted points go through collision correction, and only when both detectors are
          // set; original points are added as they are.
          if (RemappingLine != null && CollisionDetector != null)
            posAndDir = CorrectPositionIfCollisionPresent(posAndDir, RemappingLine, CollisionDetector);

          ret.Add(posAndDir);
        }
      }

      // The last original point is added once here, since each pair adds only its first point.
      ret.Add(routeOrg.Last()); // Should be longer than usual (e.g. other section may start from same pt)
      Utility.DebugWriteLine(string.Format("[RedistributeRouteWithCollisionAvoidance: {0} => {1} pts]",
        routeOrg.Count, ret.Count));

      return ret;
    }
    IList<List<Tuple<HVector, HVector>>> RedistributeAndRemoveCollidedPositions(
      ref IList<List<Tuple<HVector, HVector>>> sectionsToTrace, out double percentageCollision)
    {
      Utility.DebugWriteLine("[ RedistributeAndRemoveCollidedPositions ]");
      // For each section, keeps the points whose direction W is 0, appends the first point of the
      // previously redistributed section when one exists, and densifies them; these lists are
      // returned for code output. The ref list becomes the densified points followed by the
      // flagged ones.
      var retRedistribution = new List<List<Tuple<HVector, HVector>>>();
      var retCutRemoved = new List<List<Tuple<HVector, HVector>>>();
      percentageCollision = 0;
      for (int i = 0; i < sectionsToTrace.Count; i++)
      {
        var secValid = (from tpl in sectionsToTrace[i] where tpl.Item2.W == 0 select tpl).ToList();
        if (retRedistribution.Count != 0)
          secValid.Add(retRedistribution.Last().First()); // Previous end, merge for redistribution

        var redistributed = RedistributeRouteWithCollisionAvoidance(secValid).ToList();
        // A copy is stored, so appending the flagged points below does not reach the returned
        // list.
        if (redistributed.Count != 0) retRedistribution.Add(redistributed.ToList());

        var sectionCollidedAll = from tpl in sectionsToTrace[i] where tpl.Item2.W != 0 select tpl;
        var sectionCollided = sectionCollidedAll.ToList();
        percentageCollision += sectionCollided.Count; // Collided position

        redistributed.AddRange(sectionCollided);
        retCutRemoved.Add(redistributed);
      }
      // Flagged positions divided by all input positions: 3 of 200 gives 0.015. With no positions
      // at all, the double division yields NaN.
      percentageCollision /= sectionsToTrace.Select(sec => sec.Count).Sum();

      sectionsToTrace = retCutRemoved;

      return retRedistribution;
    }
    IList<List<Tuple<HVector, HVector>>> RearrangeCollidedPositionsAndComputeCollisionRate(
      ref IList<List<Tuple<HVector, HVector>>> sectionsToTrace, out double percentageCollision)
    {
      Utility.DebugWriteLine("[ RearrangeCollidedPositionsAndComputeCollisionRate ]");
      // Same split and rate as RedistributeAndRemoveCollidedPositions, without densifying. A point
      // goes to index 0 when its direction W is 0 and to index 1 otherwise.
      var retNotCollided = new List<List<Tuple<HVector, HVector>>>();
      var retClassified = new List<List<Tuple<HVector, HVector>>>();
      percentageCollision = 0;
      for (int i = 0; i < sectionsToTrace.Count; i++)
      {
        List<Tuple<HVector, HVector>>[] secVarious 
          = new List<Tuple<HVector, HVector>>[] 
            { new List<Tuple<HVector, HVector>>(), new List<Tuple<HVector, HVector>>() }; 
        foreach (Tuple<HVector, HVector> tpl in sectionsToTrace[i])
          secVarious[tpl.Item2.W == 0 ? 0 : 1].Add(tpl);
        if (retNotCollided.Count != 0)
          secVarious.First().Add(retNotCollided.Last().First()); // Previous end, merge for redistribution

        retNotCollided.Add(secVarious.First());
        percentageCollision += secVarious.Last().Count; // Collided position
        secVarious.First().AddRange(secVarious.Last());
        retClassified.Add(secVarious.First());
      }
      percentageCollision /= sectionsToTrace.Select(sec => sec.Count).Sum();

      sectionsToTrace = retClassified;
      return retNotCollided;
    }
    public override string GetCodeForRoute(
      out IList<List<Tuple<HVector, HVector>>> sectionsToTraceWithCollisionKept,
      IMesh meshBlade = null)
    {
      // Without BaseRemapping, the sections come straight from Tracer and no collision check runs.
      // The out parameter ends as the densified sections with flagged points appended.
      sectionsToTraceWithCollisionKept = BaseRemapping == null
        ? GetRouteSectionsToProcess() : MapRouteAndDetectCollisionWithBlade(meshBlade);

      double percentageCollision = 0;
      var wellDistributedSections = this.RedistributeAndRemoveCollidedPositions(
        ref sectionsToTraceWithCollisionKept, out percentageCollision);

      var collisionWarningString = string.Empty;
      // Over the limit, a separate '%' block is placed before the program, holding the tag, the
      // rate, a one-second dwell and '/M99'. The leading '/' makes the return a block-delete line.
      if (percentageCollision > MaxCollisionRatio) // Over maxima collision rate, CNC SKIP extra code
        collisionWarningString = "%" + Environment.NewLine
          + GCode_Comment("Case tag:" + TracerTag)
          + GCode_Comment(string.Format(
            "Collision percentage is {0:0.00}% > {1:0.00}%",
            percentageCollision * 100, MaxCollisionRatio * 100))
          + GCode_GetDwellCode() + Environment.NewLine
          + "/M99" + Environment.NewLine;
      else
      {
        collisionWarningString = GCode_Comment(
          string.Format("Collision percentage {0:0.00} %", percentageCollision * 100))
          + Environment.NewLine;
        Utility.DebugWriteLine(string.Format(
          "[ GetCodeForRoute: blade collision percentage is {0:0.00}% ]", percentageCollision * 100));
      }
      // Only the unflagged, densified sections become motion lines.
      return collisionWarningString
        + GetCodeForValidSections(wellDistributedSections);
    }
    #endregion // CollisionDetection

    #region Emulation [Laser on]
    internal override string GetCodeForCheckpoints()
    {
      // Checkpoints are written as a single section through the same path as a route.
      return GetCodeForValidSections(
        new List<Tuple<HVector, HVector>>[] { new List<Tuple<HVector, HVector>>(CheckpointInfo) }.ToList());
    }
    #endregion // Emulation [Laser on]

    #region Laser off
    /// <summary>
    /// When true, ConvertToCodeBlock writes the tool-exchange lines prefixed with ';'.
    /// </summary>
    internal bool ToSkipToolExchange { get; set; }
    string GetCodeForValidSections(IList<List<Tuple<HVector, HVector>>> sectionsToTrace)
    {
      StringBuilder codeBuilder = new StringBuilder();

      // There must be at least one section, and the first and last must be non-empty, since the
      // header and footer use First() and Last(). The compensation line comes first, so
      // GCode_RetrieveZCompensation meets its assignment before anything else.
      codeBuilder.AppendLine(GCode_AssignCompensationZ(sectionsToTrace));
      codeBuilder.Append(GCode_Header(sectionsToTrace.First().First()));

      // Carried across sections, so each line lists only components that differ from the previous
      // point, even over a section break; the first point is compared with default(CommandComp).
      CommandComp cLast = default(CommandComp);
      codeBuilder.Append("N00" + Environment.NewLine);
      // Numbering runs from 1 across all sections, and every point gets a numbered line, even when
      // nothing changed.
      int numMarker = 1;
      for (int iSec = 0; iSec < sectionsToTrace.Count; iSec++)
      {
        codeBuilder.Append(GCode_Comment(string.Format("section {0}", iSec)));
        var listTupleDoublePointAndDirection = sectionsToTrace[iSec];
        foreach (var tplPntDir in listTupleDoublePointAndDirection)
        {
          var cCurr = GetCommandForPoint(tplPntDir, true);
          string strCode = "N" + string.Format("{0} ", numMarker++)
            + GCode_GetCodeForCommand(cCurr, cLast);
          if (strCode.Length != 0) codeBuilder.Append(strCode + Environment.NewLine);
          cLast = cCurr;
        }
      }

      codeBuilder.Append(GCode_Footer(sectionsToTrace.Last().Last()));

      return codeBuilder.ToString();
    }

    /// <summary>
    /// Parentheses are the comment form used throughout; a new line is appended.
    /// </summary>
    string GCode_Comment(string commentGiven)
    {
      return string.Format("({0})", commentGiven)
        + Environment.NewLine;
    }
    string GCode_Header(Tuple<HVector, HVector> ptAndDirStart)
    {
      // Header order is '%', tag, tool-exchange block, G169, then comments with the current time
      // (current culture), cutting parameters, notes and collision settings. Then come the two
      // feedback lines, modal setup, homing with B and C at 0, spindle start, the length offset
      // for the current tool, and the approach to the first point.
      DateTime dt = DateTime.Now;

      return "%" + Environment.NewLine
        + GCode_Comment("Case tag: " + TracerTag)
        + ToolExchanger.ConvertToCodeBlock(ToolExchanger.Header(), ToSkipToolExchange)
        + "G169" + Environment.NewLine
        + string.Format("(Program Create Time: {0} {1})",
        dt.ToShortDateString(), dt.ToShortTimeString()) + Environment.NewLine
        + "(Machine Tool: B - Head C - Table With RTCP)" + Environment.NewLine

        + string.Format("(Depth of cut: {0:0.000}, thickness of aligner: {1:0.000}, blade angle: {2:0} deg)",
        DepthOfCut, ThicknessAligner, BladeAngle * Criteria.RadianToDegree) + Environment.NewLine
        + string.Format("(Burr radius: {0:0.000}, tool radius: {1:0.000})",
        BurrRadius, BladeRadius) + Environment.NewLine
        + string.Format("(Limit_Z: {0:0.00})", Limit_Z) + Environment.NewLine

        + GCode_NoteToAdd()
        + (ToAutoCorrectCollision ? "(AutoCollisionCorrection)" + Environment.NewLine : "")
        + string.Format("( {0:0.0}% collision allowed)",
                                      MaxCollisionRatio * 100) + Environment.NewLine
        + string.Format("(Resegment unit: {0:0.000})", ResegmentUnit) + Environment.NewLine
        + "(Post Author: Post Team, Sample Milling Lab)"
        + Environment.NewLine
        + FeedRetrievalFreq + Environment.NewLine // Start sending Macro variables/constants for SVC16
        + FeedRetrievalLineRange + Environment.NewLine

        + "G17 G49" + Environment.NewLine
        + "G90 G40 G80" + Environment.NewLine

        + ";M00" + Environment.NewLine
        + "G54 G91 G28 Z0." + Environment.NewLine
        + "G54 G91 G28 X0. Y0." + Environment.NewLine
        + "G90 G00 B0.C0." + Environment.NewLine

        + "G90 G54" + Environment.NewLine

        + string.Format("S{0} M03", SpeedSpindle) + Environment.NewLine
        + string.Format("G90 G43 H{0}", ToolExchanger.CurrentTool) + Environment.NewLine
        + "G00" + Environment.NewLine
        + GCode_StartPosition(ptAndDirStart);
    }

    public string NoteToAddInGCode { get; set; }
    internal string GCode_NoteToAdd()
    {
      string strRet = string.Empty;
      // Null gives an empty string. Each non-empty line becomes its own parenthesized comment:
      // 'a', a blank line and 'b' give '(a)' and '(b)'. Only Environment.NewLine splits lines.
      if (NoteToAddInGCode == null) return strRet; // Quit if no Note needed

      string[] strLines = NoteToAddInGCode.Split(
        new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string strLine in strLines)
        strRet += string.Format("({0}){1}", strLine, Environment.NewLine);

      return strRet;
    }
    /// <summary>
    /// Spindle speed for the header's S word, feed rate for the approach F word, and spacing
    /// between approach points; all static and shared.
    /// </summary>
    private static double SpeedSpindle = 15000;
    internal static double SpeedFeed = 1000;
    private static double LengthApproaching = 15;
    internal IList<CommandComp> GCode_GetApproachingCommands(
      Tuple<HVector, HVector> ptAndDirRef, int numPts = 4)
    {
      // Returns numPts commands ending at the target, each earlier one LengthApproaching further
      // back against the direction. With the default 4 and unit direction d: T-45d, T-30d, T-15d,
      // T. No angle rounding is applied.
      List<HVector> approachingPts = new List<HVector>();
      approachingPts.Add(ptAndDirRef.Item1);
      for (int i = 1; i < numPts; i++) // [0th]is Target, add approaching points
        approachingPts.Insert(0, approachingPts.First() - LengthApproaching * ptAndDirRef.Item2);

      List<CommandComp> ret = new List<CommandComp>();
      foreach (HVector pt in approachingPts)
        ret.Add(GetCommandForPoint(
          Tuple.Create(pt, ptAndDirRef.Item2))); // Direction = backward to approach target

      return ret;
    }
    string GCode_StartPosition(Tuple<HVector, HVector> ptAndDirStart)
    {
      // The farthest point supplies the XY move and the B and C angles (B and W in degrees). The
      // program then rises to StandbyZ, moves rapidly to the second point and feeds to the third
      // at SpeedFeed. This G01 is where GCode_FromGCodeToCommandComp starts a section.
      var commandsApproaching = GCode_GetApproachingCommands(ptAndDirStart);
      return string.Format(CultureInfo.InvariantCulture, "X{0:0.00} Y{1:0.00} (GOTO START LOCATION)",
        commandsApproaching[0].X, commandsApproaching[0].Y) + Environment.NewLine
        + "G168 (RTCP)" + Environment.NewLine
        + "M07 (AIR)" + Environment.NewLine
        + string.Format(CultureInfo.InvariantCulture, "B{0:0.00} C{1:0.00}",
        commandsApproaching[0].B * Criteria.RadianToDegree,
        commandsApproaching[0].W * Criteria.RadianToDegree) + Environment.NewLine
        + string.Format("Z{0} (GOTO START POINT)", StandbyZ) + Environment.NewLine
        + string.Format(CultureInfo.InvariantCulture, "X{0:0.00} Y{1:0.00} Z({2:0.00}{3})",
        commandsApproaching[1].X, commandsApproaching[1].Y, commandsApproaching[1].Z,
        GCode_CompensationZ()) + Environment.NewLine
      + string.Format(CultureInfo.InvariantCulture, "G01 X{0:0.00} Y{1:0.00} Z({2:0.00}{3}) F{4}",
        commandsApproaching[2].X, commandsApproaching[2].Y,
        commandsApproaching[2].Z, GCode_CompensationZ(), SpeedFeed) + Environment.NewLine;
    }
    string GCode_EndPosition(Tuple<HVector, HVector> ptAndDirEnd)
    {
      var commandsApproaching = GCode_GetApproachingCommands(ptAndDirEnd);
      // Count - 2 is the point LengthApproaching behind the end point. The rapid G00 retreat also
      // closes the section read by GCode_FromGCodeToCommandComp.
      var commandEnd = commandsApproaching[commandsApproaching.Count - 2];
      return string.Format(CultureInfo.InvariantCulture, "G00 X{0:0.00} Y{1:0.00} Z({2:0.00}{3})",
        commandEnd.X, commandEnd.Y, commandEnd.Z, GCode_CompensationZ()) + Environment.NewLine;
    }
    static int StandbyZ = 50;
    string GCode_Footer(Tuple<HVector, HVector> ptAndDirEnd)
    {
      // After the retreat and rise, the compensation macro is reset to 0 without spaces, so
      // GCode_RetrieveZCompensation never reads it. The footer ends with M99; M30 is written
      // commented out.
      return GCode_EndPosition(ptAndDirEnd)
        + string.Format("Z{0}", StandbyZ) + Environment.NewLine

        + "M05" + Environment.NewLine
        + "M09" + Environment.NewLine
        + "G169" + Environment.NewLine
        + "G91 G28 Z0" + Environment.NewLine
        + "G90 B0 C0" + Environment.NewLine

        + ToolExchanger.ConvertToCodeBlock(ToolExchanger.Footer(), ToSkipToolExchange)
        + string.Format("#{0}=0.0 ;Z compensation resumed", MACRO_CompensationZ) + Environment.NewLine
        + "M89 (SAVE MACRO)" + Environment.NewLine
        + "M99" + Environment.NewLine
        + ";M30" + Environment.NewLine;
    }
    /// <summary>
    /// Order of components on each line; GCode_GetCodeForCommand formats them in this order.
    /// </summary>
    static ComponentType[] OrderInLineOfCode = new ComponentType[]
      { ComponentType.X, ComponentType.Y, ComponentType.Z, ComponentType.B, ComponentType.C };
    public string GCode_GetCodeForCommand(CommandComp cmdGiven,
        CommandComp cmdPrevious = default(CommandComp))
    {
      string strCodeConcanated = string.Empty;
      string msgExtra = string.Empty;
      // msgExtra is overwritten by each component written, so the soft-limit note ends the line
      // only when Z is the last changed component.
      foreach (ComponentType type in OrderInLineOfCode)
        if (cmdGiven[type] != cmdPrevious[type]) // Print only if changed
          strCodeConcanated += GetCommandCompValueForCode(cmdGiven, type, out msgExtra);

      // Combine all codes
      return strCodeConcanated + msgExtra;
    }
    public static CommandComp GCode_ConvertCodeToCommand(
      string lineOfCode, CommandComp cmdPrevious = default(CommandComp))
    {
      char[] delimeters = (new[] { ' ' });
      // For each ComponentType, takes the first token starting with that type's name, so names
      // must be one character. 'Z(-1.20+#820)' loses the letter, '(' and '+#820)', leaving -1.20;
      // the compensation is removed, not added. B and C return to radians. Absent components keep
      // cmdPrevious values, and a blank line returns cmdPrevious.
      var decomposed = lineOfCode.Split(delimeters)
        .Where(p => p.Length != 0); // Separate by space e.g. "Z 36.72" => "Z" + "36.72"
      if (decomposed.Count() == 0) return cmdPrevious; // Return last if no keywords exist

      foreach (ComponentType type in Enum.GetValues(typeof(ComponentType)))
      {
        var dp = decomposed.Where(p => p[0].Equals(Convert.ToChar(type.ToString())));
        if (dp.Count() == 0) continue;

        string strValue = dp.First().Substring(1); // Remove keyword e.g. "Z 36.72" => Get: "36.72"
        if (type == ComponentType.Z)
        {
          strValue = strValue.Replace("(", "");
          strValue = strValue.Replace(GCode_CompensationZ() + ")", "");
        }
        double d = Convert.ToDouble(strValue, CultureInfo.InvariantCulture);
        if (type == ComponentType.B
        || type == ComponentType.C)
          d /= Criteria.RadianToDegree; // Convert back to rad
        cmdPrevious[type] = d;
      }

      return cmdPrevious;
    }
    public static IList<List<CommandComp>> GCode_FromGCodeToCommandComp(string code)
    {
      var ret = new List<List<CommandComp>>();

      // A section runs from just after a 'G01' to the next 'G00', and the next search starts after
      // that G00. In this program's output, that spans the start feed move through the last point.
      // Each G01 needs a later G00, or Substring gets a negative length and throws.
      string secStart = "G01"; // In FiveAxisTracer as first command '$X$Y$Z$B$C'
      string secEnd = "G00";

      int i = 0;
      int iPrev = -1;

      Utility.DebugWrite("[ GCode_FromGCodeToCommandComp: ");
      while ((i = code.IndexOf(secStart, iPrev + 1)) >= 0)
      {
        i += secStart.Length;
        iPrev = code.IndexOf(secEnd, i);
        Utility.DebugWriteLine(string.Format("Start from {0} and ends at {1}", i, iPrev));

        string strSec = code.Substring(i, iPrev - i);
        // Every non-empty line yields one command, so lines such as 'N00' or section comments
        // repeat the previous command. A section without lines makes lst.First() throw.
        var lines = strSec.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        var lst = new List<CommandComp>();
        CommandComp cmdPrev = default(CommandComp);
        for (int j = 0; j < lines.Length; j++)
        {
          var line = lines[j];
          var cmdCurr = GCode_ConvertCodeToCommand(line, cmdPrev);
          lst.Add(cmdCurr);
          cmdPrev = cmdCurr;
        }
        Utility.DebugWriteLine(string.Format("{0} lines, {1} commands found",
          lines.Length, lst.Count));
        Utility.DebugWriteLine(string.Format("First: {0}", lst.First().ToString()));
        Utility.DebugWriteLine(string.Format("Last: {0}", lst.Last().ToString()));

        ret.Add(lst);
      }
      Utility.DebugWriteLine("]");

      return ret;
    }
    public static string GCode_GetDwellCode(double secToDwell = 1)
    {
      // One second gives 'G04X1.0 (Dwell)'.
      return string.Format(CultureInfo.InvariantCulture, "G04X{0:0.0} (Dwell)", secToDwell);
    }
    #endregion // Laser off

    #region Tool Exchange
    /// <summary>
    /// Header is placed in every program header and Footer in every footer through
    /// ConvertToCodeBlock. ToolExPara writes a separate program that sets the four macros' starting
    /// values.
    /// </summary>
    internal class ToolExchanger
    {
      const int MACRO_CurrentTool = 800;
      const int MACRO_NumToolAvailable = 801;
      const int MACRO_WorkpieceNum = 810;
      const int MACRO_NumToExchange = 811;
      const int COND_ChangeToolAndResetNum = 80000;
      const int COND_ResetToolNum = 80001;
      const int COND_MeasureTool = 80002;
      internal static string CurrentTool
      {
        // The current-tool macro plus one, used in M6T and the header's G43 H offset.
        get { return string.Format("(#{0}+1)", MACRO_CurrentTool); }
      }
      internal static string[] Header()
      {
        var content = new List<string>();
        content.Add(string.Format(";#{0}: Current tool", MACRO_CurrentTool));
        content.Add(string.Format(";#{0}: No. of tools in ATC", MACRO_NumToolAvailable));
        content.Add(string.Format(";#{0}: No. of workpieces processed", MACRO_WorkpieceNum));
        content.Add(string.Format(";#{0}: No. of workpieces to trigger tool exchange", MACRO_NumToExchange));

        // Each IF line jumps to the N label emitted a few lines later; the COND_ constants tie
        // each test to its label.
        content.Add(string.Format("IF ((#{0}==#{1})|(#{0}>#{1}))P{2} \t;ChangeToolAndResetNum",
          MACRO_WorkpieceNum, MACRO_NumToExchange, COND_ChangeToolAndResetNum));
        content.Add(string.Format("#{0}=#{0}+1 \t\t                ;ChangeToolAndResetNum",
          MACRO_CurrentTool));
        content.Add(string.Format("N{0} #{1}=0 \t\t                ;ChangeToolAndResetNum",
          COND_ChangeToolAndResetNum, MACRO_WorkpieceNum));

        content.Add(string.Format("IF ((#{0}==#{1})|(#{0}>#{1}))P{2} \t;ResetToolNum",
          MACRO_CurrentTool, MACRO_NumToolAvailable, COND_ResetToolNum));
        content.Add(string.Format("N{0} #{1}=0 \t\t                ;ResetToolNum",
          COND_ResetToolNum, MACRO_CurrentTool));

        content.Add(string.Format("M6T{0}", CurrentTool));

        content.Add(string.Format("IF (#{0}==0)P{1} \t;MeasureIfFirstPiece",
          MACRO_WorkpieceNum, COND_MeasureTool));
        content.Add("M37 \t\t\t;MeasureIfFirstPiece");
        content.Add(string.Format("N{0} \t\t\t;MeasureIfFirstPiece",
          COND_MeasureTool));

        return content.ToArray();
      }
      internal static string [] Footer()
      {
        return new[] { string.Format("#{0} = #{0}+1 \t\t;IncrementWorkpieceNum", MACRO_WorkpieceNum) };
      }
      internal static string ConvertToCodeBlock(string[] content, bool toBeCommented = false)
      {
        // Wraps the lines between two '; Tool Exchange' markers. With toBeCommented, every line
        // gets a ';' prefix.
        string contentBlock = "; Tool Exchange" + Environment.NewLine;
        foreach (string lineToAdd in content)
          contentBlock += (toBeCommented ? ";" : "") + lineToAdd + Environment.NewLine;
        contentBlock += "; Tool Exchange" + Environment.NewLine;
        return contentBlock;
      }

      /// <summary>
      /// For flexible number of tool in magazine......
      /// </summary>
      internal static string ToolExPara()
      {
        // Sets the current tool to 0 (tool 1 through CurrentTool), 2 tools, a workpiece count of 0
        // and an exchange after 4 workpieces, then ends with M30.
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(string.Format("#{0} = 0 ;Reset current tool no., #{0}+1: current tool", MACRO_CurrentTool));
        sb.AppendLine(string.Format("#{0} = 2 ;No. of tools in ATC", MACRO_NumToolAvailable));

        sb.AppendLine(string.Format("#{0} = 0 ;Reset workpiece no.", MACRO_WorkpieceNum));
        sb.AppendLine(string.Format("#{0} = 4 ;No. of workpieces bf exchange", MACRO_NumToExchange));
        sb.AppendLine("M30");

        return sb.ToString();
      }
    }
    #endregion // Tool Exchange
  }
}
