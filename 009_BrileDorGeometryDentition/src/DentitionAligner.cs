using MeshLib = BrileDor.Geometry.MeshLib;
using MathLib = BrileDor.MathLib;
using DataAccess = BrileDor.Geometry.DataAccess;
using Dist = BrileDor.Geometry.Distance;
using TreeStructure = BrileDor.Geometry.TreeStructure;
using CollisionDetection = BrileDor.Geometry.CollisionDetection;
using System.Collections.Generic;
using System;
using System.Linq;

namespace BrileDor.Geometry.Dentition {
	public class DentitionAligner {
        internal static double AngleMaxAllowedChangeInOrientation = Math.PI / 6.0;
		public static SideOfFa sideFa = SideOfFa.Buccal;
		public enum SideOfFa { Buccal, Lingual }
		/// <summary>
		/// A dental arch owns a Nurbs Curve and its associated functional assets.
		/// </summary>
		DentalArch archToAlign;
		/// <summary>
		/// BracketMatrix desigates the origin and the direction.
		/// </summary>
		MathLib.HVector bracketOrg, bracketNor, bracketCrown;
		/// <summary>
		/// Teeth which are to be aligned onto the dental arch.
		/// </summary>
		internal Dictionary<int, ToothCoordinator>[] teethInQuaters;
		/// <summary>
		/// The initial transformation for all the teeth.
		/// </summary>
		Dictionary<int, MathLib.XForm> orientationsInitial;
		private static int MaxFixPos = 6;
		/// <summary>
		/// Before selecting a pair of FA to align the dentition, the dentition will be leveled. This parameter, by which the dentition is leveled, is to indicate how flat it should be leveled. Say, first、the height, Height(Arch) which designates the height bwtween the crown and root is obtained. The average of surrounding heights for each FA, SurroundingAverage(TargetPoint_i) = sum_{j=i-3}^{i+3}(TargetPoint_j) / 7. Then the leveling plane, Plane(SourceArch, Normal = crown, TargetPoint), is acquired by Plane::Approximate(SurroundingAverage(TargetPoint_1..7)). After computing Distances(TargetPoint_{1..7}), LevelingHeight = this[RatioLevelingHeightOverAvgDimension] * Min(distances), Plane(SourceArch, Normal = crown, TargetPoint - LevelingHeight), all the teeth are to be translated upward or downward so that all of them are above the leveling plane.
		/// </summary>
		private static double RatioLevelingHeightOverAvgDimension = 0.25;
		/// <summary>
		/// Avoid dead loop.
		/// </summary>
		private static int StopperUpperLimit = 100;
        internal static double PrecisionTValue = 1e-3;
        public DentitionAligner(IDictionary<int, MeshLib.IMesh> teethInQuaterA, IDictionary<int, MeshLib.IMesh> teethInQuaterB, IList<MathLib.HVector> polyArch) {
            orientationsInitial = new Dictionary<int, MathLib.XForm>();
            CenterOffset = 0.0;
            List<MeshLib.IMesh> meshesList = new List<MeshLib.IMesh>();
            meshesList.AddRange(teethInQuaterA.Values);
            meshesList.AddRange(teethInQuaterB.Values);
            InitDentalArch(polyArch, meshesList);
            InitTeeth(teethInQuaterA, teethInQuaterB);
        }

        public DentitionAligner(IDictionary<int, MeshLib.IMesh> teethInQuaterA, IDictionary<int, MeshLib.IMesh> teethInQuaterB, MathLib.NurbsCurve crvArch) {
            orientationsInitial = new Dictionary<int, MathLib.XForm>();
            CenterOffset = 0.0;
            List<MeshLib.IMesh> meshesList = new List<MeshLib.IMesh>();
            meshesList.AddRange(teethInQuaterA.Values);
            meshesList.AddRange(teethInQuaterB.Values);
            InitDentalArch(crvArch, meshesList);
            InitTeeth(teethInQuaterA, teethInQuaterB);
        }

		/// <summary>
		/// The dental arch to align the crowns. 
		/// </summary>
		public MathLib.NurbsCurve DentalArchForDisplay { get { return archToAlign.archDental; } }
        /// <summary>
        /// The direction designates how the arch opens, pointing from up to bottom.
        /// </summary>
        public MathLib.HVector OcclusalDirection { get { return archToAlign.dirOcclusal; } }
        public double CenterOffset { get; set; }
        /// <summary>
        /// Give a value within (0, 1), an imaginary plane will be pseudo-generated passing the position on the arch for the given value as its origin with the direction of rejected facets of the incisors.
        /// </summary>
        public double Midpoint {
            get { return archToAlign.IncisorMidpointValue; }
            set {
                if (value == archToAlign.IncisorMidpointValue) { return; }
                if (value <= 0 || value >= 1) { throw new Exception("Value given should not be smaller than 0.0 or greater than 1.0"); }
                CleanCurrentPosition();
                archToAlign.IncisorMidpointValue = value;
            }
        }
        /// <summary>
        /// The center of the entire dentition
        /// </summary>
        MathLib.HVector DentitionCentre { get; set; }
        /// <summary>
        /// indTooth % 10 is determined by the tooth order from the edge of its quater while indTooth / 10 is determined by the quater's order from left to right. 
        /// In this regard, the first incisor in the up right quater will be indexed 13. Before it there exist 3 teeth and therefore its push-forward is recorded 3.
        /// </summary>
        internal ToothCoordinator this[int indTooth] { get { foreach (Dictionary<int, ToothCoordinator> itemForTeethAtQuaters in teethInQuaters) { if (itemForTeethAtQuaters.ContainsKey(indTooth)) { return itemForTeethAtQuaters[indTooth]; } } return null; } }
        /// <summary>
        /// Retrieve the original orientation regarding a given tooth.
        /// </summary>
        /// <param name="indTooth"></param>
        /// <returns></returns>
        internal MathLib.XForm GetInitialOrientation(int indTooth) { return orientationsInitial[indTooth]; }
        /// <summary>
        /// Update the initial orientation of a given tooth.
        /// </summary>
        /// <param name="indTooth"></param>
        /// <param name="orientationTarget"></param>
        internal void OverwriteInitialOrientation(int indTooth, MathLib.XForm orientationTarget) { orientationsInitial.Remove(indTooth); orientationsInitial.Add(indTooth, orientationTarget); }

		/// <summary>
		/// If posToFix is -1, a valid pair of fixed teeth is searched for; otherwise the teeth whose last digit equals posToFix are fixed.
		/// </summary>
		public bool AdjustDentalArchTo(int posToFix = -1) {
			// A list of any length other than two means no usable pair was found, so the arch is
			// left unchanged and false is returned.
			IList<int> lstPosDualFixed = posToFix == -1 ? SearchForValidFixedIndices() : GetToothIndicesToAdjustArch(posToFix);
			if (lstPosDualFixed.Count != 2) { return false; };
			return AdjustDentalArchTo(Tuple.Create(lstPosDualFixed.First(), lstPosDualFixed.Last()));
		}
		internal bool AdjustDentalArchTo(Tuple<int, int> indicesToFix) {
			// Only teeth whose last digit is 3 or higher can serve as anchors, so that the anchor
			// pair lies away from the midline.
			if (indicesToFix.Item1 % 10 < 3 || indicesToFix.Item2 % 10 < 3) { return false; }
			// The first quater supplies the segment origin and the last quater its end. Item1 must
			// therefore be a key in the first quater and Item2 a key in the last, or the lookup
			// throws.
			MathLib.LineSeg seg = new MathLib.LineSeg(teethInQuaters.First()[indicesToFix.Item1].FaInOrg, teethInQuaters.Last()[indicesToFix.Item2].FaInOrg);
			// The arch is first reshaped to be symmetric about the anchor pair, and the dentition
			// is then aligned to it. The aligned positions of the anchors will generally have
			// drifted from their original FA points.
			SetDentalArch(AdjustArchWithFixedPair(seg));
			var idxaTsDouble = AlignDentitionToArch();
			// This is where the two anchor FA points end up after alignment. Both are mapped with
			// their own aligned matrices.
			MathLib.LineSeg segCurr = new MathLib.LineSeg(idxaTsDouble[indicesToFix.Item1] * seg.Org, idxaTsDouble[indicesToFix.Item2] * seg.Dest);
			MathLib.HVector axis = segCurr.Direction.Cross(seg.Direction);
			// This rigid correction translates the aligned anchor segment's midpoint back to the
			// original midpoint and rotates its direction onto the original direction. Applied
			// right to left, it moves to the origin, then rotates, then translates to seg.Mid. The
			// segment's length is not corrected.
			MathLib.XForm matAdj = MathLib.XForm.Translate(seg.Mid) * MathLib.XForm.Rotate(axis, segCurr.Direction.IncludedAngle(seg.Direction)) * MathLib.XForm.Translate(-segCurr.Mid);
			// Rebuilding the arch from the moved control points resets every tooth position
			// through SetDentalArch. The returned matrices from the previous alignment are
			// therefore discarded.
			SetDentalArch(DentalArchForDisplay.DataPts.Select(pt => matAdj * pt).ToList());
			return true;
		}
		/// <summary>
		/// posToFix_LastDigit should vary among several values, 3, 4, 5 and 6. The smaller an index is, the closer it is to the middle, the more robust the algorithm gives.
		/// </summary>
		/// <param name="posToFix_LastDigit"></param>
		/// <returns></returns>
		private IList<int> GetToothIndicesToAdjustArch(int posToFix_LastDigit) {
			List<int> fixedPair = new List<int>();
			foreach (Dictionary<int, ToothCoordinator> dicQuater in teethInQuaters) {
				// Within one quater, the teeth whose key ends in the given digit are collected.
				// Only a unique match is accepted.
				var ptIndices = dicQuater.Keys.Where(ind => ind % 10 == posToFix_LastDigit);
				// If a quater has zero or several matches, it contributes nothing, and the caller
				// sees a count other than two.
				if (ptIndices.Count() == 1) { fixedPair.AddRange(ptIndices); }
			}
			return fixedPair;
		}
		/// <summary>
		/// Increase the last digit from 1 to MaxFixPos as long as a pair is found for it.
		/// </summary>
		/// <returns></returns>
		private IList<int> SearchForValidFixedIndices() {
			int curr = 0;
			IList<int> result = new List<int>();
			// The search stops at the first digit that fails to give a pair, or after MaxFixPos.
			// It keeps the last successful pair, which is the one farthest from the middle among
			// the consecutive successes. If digit 1 already fails, the result is empty.
			IList<int> resultCurrent; while (++curr <= MaxFixPos && (resultCurrent = GetToothIndicesToAdjustArch(curr)).Count == 2) { result = resultCurrent; }
			return result;
		}
		private object AdjustArchWithFixedPair(MathLib.LineSeg pairFixed) {
			List<MathLib.HVector> ptsNewArch = new List<MathLib.HVector>();
			// This sums the FA point of the first tooth in each of the two quaters and divides by
			// 2. The result is the midpoint between the two innermost teeth, which assumes exactly
			// two quaters.
			MathLib.HVector commonOrigin = new MathLib.HVector(); foreach (var dic in teethInQuaters) { commonOrigin += dic.First().Value.FaInOrg; } commonOrigin /= 2;
			// The leveling plane is fitted through both anchors, the incisor midpoint and the
			// dentition centre.
			MathLib.Plane plnLeveling = MathLib.Plane.Approximate(new MathLib.HVector[] { pairFixed.Org, pairFixed.Dest, commonOrigin, DentitionCentre });
			// The central plane contains the anchors' projected midpoint, the leveling normal and
			// the projected incisor midpoint. It therefore splits the arch into left and right
			// halves.
			MathLib.Plane plnCentre = new MathLib.Plane(plnLeveling.Project(pairFixed.Mid), plnLeveling.Project(pairFixed.Mid) + plnLeveling.Normal, plnLeveling.Project(commonOrigin));
			var ptsProjOnLevelized = DentalArchForDisplay.DataPts.Select(pt => plnLeveling.Project(pt)).ToArray();
			// Reverse
			var ptsMirroredOnCentral = ptsProjOnLevelized.Select(pt => plnCentre.Mirror(pt)).Reverse().ToArray();
			// Averaging each point with its mirrored partner makes the control polygon symmetric
			// about the central plane. This relies on the arch's data points being laid out
			// symmetrically by index.
			for (int i = 0; i < DentalArchForDisplay.DataPts.Count; i++) { ptsNewArch.Add(0.5 * (ptsProjOnLevelized[i] + ptsMirroredOnCentral[i])); }
			return DentalArch.SimulateDentalArch(ptsNewArch);
		}

		/// <summary>
		/// Initialize archToAlign.
		/// archRef can be either IList&lt;HVector&gt; or NurbsCurve.
		/// </summary>
		/// <param name="archRef"></param>
		/// <param name="meshesToAlign"></param>
		private void InitDentalArch(object archRef, IList<MeshLib.IMesh> meshesToAlign) {
			MathLib.HVector normal = new MathLib.HVector();
			MathLib.HVector center = new MathLib.HVector();
			double avgDimension = 0;
			foreach (MeshLib.IMesh item in meshesToAlign) {
				var tmpBox = item.ExtendBox;
				center += tmpBox.Center;
				avgDimension += tmpBox.Dimension.Length;
				for (uint i = 0; i < item.NumOfTriangles; i++) {
					// Summing unnormalised triangle cross products gives an area-weighted average
					// facet direction over all teeth. This sum is used as the occlusal normal.
					normal += (item[i, 1] - item[i, 0]).Cross(item[i, 2] - item[i, 1]);
				}
			}
			normal = normal.Normal;
			// A tooth count of zero would divide by zero here and in the centre below.
			avgDimension /= meshesToAlign.Count;
			DentitionCentre = center / meshesToAlign.Count;
			// The leveling height is a quarter of the average bounding-box diagonal. For example,
			// a mean diagonal of 12 gives 3.
			archToAlign = new DentalArch(archRef, normal, RatioLevelingHeightOverAvgDimension * avgDimension);
		}
		public MathLib.Plane ShowMidpointPseudoPlane(double valGiven) {
			return archToAlign.RetrieveIncisorMidpointPlane(valGiven);
		}
		public void SetDentalArch(object archToSet) {
			List<MeshLib.IMesh> meshesCollection = new List<MeshLib.IMesh>();
			// The arch is rebuilt from teeth at their original positions, so previous alignment
			// matrices do not bias the new normal and centre.
			foreach (var dic in teethInQuaters) { meshesCollection.AddRange(dic.Values.Select(tooth => tooth.GetToothAtOrgPos())); }
			InitDentalArch(archToSet, meshesCollection);
			// All current positions are reset because they were computed against the old arch.
			// ConformToothQuatersAndDentalArch may then swap the quater order.
			CleanCurrentPosition();
            ConformToothQuatersAndDentalArch();
		}

		private void CleanCurrentPosition() {
			for (int j = 0; j < teethInQuaters.Length; j++) {
				foreach (var item in teethInQuaters[j].Keys) { this[item].CurrentPosition = new MathLib.XForm(); }
			}
		}

		/// <summary>
		/// Initialize teethInQuaters and the initial orientations of all the teeth.
		/// </summary>
		/// <param name="teethInQuaterA"></param>
		/// <param name="teethInQuaterB"></param>
		private void InitTeeth(IDictionary<int, MeshLib.IMesh> teethInQuaterA, IDictionary<int, MeshLib.IMesh> teethInQuaterB) {
			// A tooth key present in both quaters would make the indexer ambiguous, so overlapping
			// keys are rejected.
			SortedSet<int> intersection = new SortedSet<int>(teethInQuaterA.Keys); intersection.IntersectWith(teethInQuaterB.Keys);
			if (intersection.Count != 0) { throw new ArgumentException("Repetitive tooth position found"); }
			List<Dictionary<int, ToothCoordinator>> teethList = new List<Dictionary<int, ToothCoordinator>>();
			foreach (var target in new IDictionary<int, MeshLib.IMesh>[] { teethInQuaterA, teethInQuaterB }) {
				Dictionary<int, ToothCoordinator> dicCurr = new Dictionary<int, ToothCoordinator>();
				foreach (KeyValuePair<int, MeshLib.IMesh> item in target) {
					ToothCoordinator initCoordinator = new ToothCoordinator(item.Value, new MathLib.HVector());
					AdjustToothCoordinator(ref initCoordinator);
					initCoordinator.SetOcclusalDirectionAndOcclusalVertices(initCoordinator.GetAxisDirection(DirName.Crown));
					dicCurr.Add(item.Key, initCoordinator);
					// The orientation recorded here is the reference that RotateToothOrientation
					// uses to cap the total rotation.
					orientationsInitial.Add(item.Key, initCoordinator.ToothOrientation);
				}
				teethList.Add(dicCurr);
			}
			teethInQuaters = teethList.ToArray();
            ConformToothQuatersAndDentalArch();
		}

        private void ConformToothQuatersAndDentalArch() {
            var lstDist = new double[2];
            for (int nQuater = 0; nQuater < lstDist.Length; nQuater++) {
                // This measures how far each quater's last, outermost tooth is from the arch.
                DentalArchForDisplay.DistanceTo(teethInQuaters[nQuater].Last().Value.FaInOrg, out lstDist[nQuater]);
            }
            // The quaters are reordered so that the quater whose outer tooth is farther from the
            // arch comes last. The first/last asymmetry used by later methods depends on this
            // order.
            if (lstDist.First() > lstDist.Last()) { teethInQuaters = teethInQuaters.AsEnumerable().Reverse().ToArray(); }
        }

        /// <summary>
        /// Initially set the point defined as PtsOnArch[Height(Arch)] as the FA, make the normal collineared with the Normal Vector of the leveling plane and the direction from Up to Bottom the same as the Occlusal Direction.
        /// </summary>
        /// <param name="coordinatorCurr"></param>
        private void AdjustToothCoordinator(ref ToothCoordinator coordinatorCurr) {
            //_FA.
            MathLib.HVector pointFA = InitFAPoint_LevelToArchPlane(coordinatorCurr);
            //_Normal.
            MathLib.HVector norInit = ToothCoordinator.GetSurroundingAvgNormal(coordinatorCurr.GetToothAtOrgPos(), pointFA);
            //_Up2Bottom.
            MathLib.HVector occDir = OcclusalDirection;
            coordinatorCurr.InitializeFAAndCoordinate(pointFA, norInit, occDir);
        }

        /// <summary>
        /// Initialize FA with the point on a given target mesh whose normal is the closest direction to the line segment by linking the bounding box center with the closest point on the arch.
        /// </summary>
        /// <param name="toothTarget"></param>
        /// <returns></returns>
        internal MathLib.HVector InitFAPoint_BoxCenter2ClosestArchPt(MeshLib.IMesh toothTarget) {
            double tPosCurveClost;
            archToAlign.archDental.DistanceTo(toothTarget.ExtendBox.Center, out tPosCurveClost);
            var vecDir = new MathLib.LineSeg(toothTarget.ExtendBox.Center, archToAlign.archDental.Position(tPosCurveClost));
            return ToothCoordinator.GetClosestSurfacePoint(toothTarget, vecDir);
        }

        /// <summary>
        /// Initialize FA with the point on a given tooth closest to a tiny rectangle placed beyond the tooth, on the chosen side, along the direction orthogonal to the arch and the occlusal direction.
        /// </summary>
        /// <param name="coordinatorTarget"></param>
        /// <returns></returns>
        internal MathLib.HVector InitFAPoint_LevelToArchPlane(ToothCoordinator coordinatorTarget) {
            // Rectangle
            double horizontalBias = 1e-5;
            // The plane through the tip centre, with the occlusal direction as its normal,
            // flattens the box centre before the closest arch parameter is searched.
            MathLib.Plane pln = new MathLib.Plane(this.OcclusalDirection, archToAlign.centerTips);
            MathLib.BoundingBox box = coordinatorTarget.GetToothAtOrgPos().ExtendBox;
            // Approach closest point.
            double tPos;
            archToAlign.archDental.DistanceTo(pln.Project(box.Center), out tPos);
            MathLib.HVector posApproach, posDir;
            archToAlign.archDental.d1Position(tPos, out posApproach, out posDir); posDir = posDir.Normal;
            // Direction calculation.
            MathLib.HVector directionAlign = OcclusalDirection.Cross(posDir);
            MathLib.HVector normalAlign = directionAlign.Normal;
            var validLine = new MathLib.LineSeg(archToAlign.centerTips, posApproach);
            var testPoint = posApproach + normalAlign.Normal;
            // This projects a point one unit along the candidate normal onto the line from the tip
            // centre to the arch point. A value beyond the line's length means the normal points
            // away from the centre, which is the buccal side.
            var positiveDir = validLine.Direction.Dot(testPoint - archToAlign.centerTips);
            // The normal is flipped when it points to the side that was not chosen.
            if ((sideFa == SideOfFa.Buccal && positiveDir < validLine.Length) || (sideFa == SideOfFa.Lingual && positiveDir > validLine.Length)) { normalAlign *= -1.0; }
            var lineRay = coordinatorTarget.GetRangeAlongDirectionAtCurrentPos(normalAlign);
            // The probe sits at twice the tooth's extent along the normal, measured from the range
            // origin, so it lies clear outside the tooth.
            MathLib.HVector posTargetApr = lineRay.Org + (2.0 * lineRay.Length) * lineRay.Direction;
            List<MathLib.HVector> points = new List<MathLib.HVector>();
            // Four corners, 1e-5 apart along the tangent and the occlusal direction, form a tiny
            // square at the probe. The closest tooth point to this square becomes the FA.
            points.Add(posTargetApr + horizontalBias * posDir + horizontalBias * OcclusalDirection);
            points.Add(posTargetApr + horizontalBias * posDir - horizontalBias * OcclusalDirection);
            points.Add(posTargetApr - horizontalBias * posDir - horizontalBias * OcclusalDirection);
            points.Add(posTargetApr - horizontalBias * posDir + horizontalBias * OcclusalDirection);
            MeshLib.IMesh tmpMesh = DataAccess.MeshFactory.MakeMesh(box, 0);
            tmpMesh.AddTriangle(points[0], points[1], points[2]);
            tmpMesh.AddTriangle(points[2], points[3], points[0]);
            tmpMesh.Close();
            TreeStructure.ObbTree treeTmp = new TreeStructure.ObbTree(tmpMesh, 0);
            Dist.InterModelDist distanceComputer = new Dist.InterModelDist(coordinatorTarget.GetToothAtOrgPos(), coordinatorTarget.tree, tmpMesh, treeTmp);
            // Identity transforms are passed because both meshes are already in the same frame at
            // their original positions.
            return distanceComputer.GetClosestConnection(new MathLib.XForm(), new MathLib.XForm()).Dest;
        }

        /// <summary>
        /// Calculate the XForm to set current tooth oriented.
        /// </summary>
        /// <param name="posTooth"> Index for a given tooth </param>
        /// <param name="tDest"></param>
        /// <returns></returns>
        internal MathLib.XForm AlignToothToArchAtT(int posTooth, double tDest) {
            // T must lie in [0, 1]. NaN is rejected explicitly because the range comparisons alone
            // would let it through.
            if (double.IsNaN(tDest) || tDest > 1 || tDest < 0) { throw new ArgumentException(String.Format("[ AlignToothToArchAtT: infeasible parameter is passed in, {0:0.00000} ]", tDest)); }
            MathLib.HVector posArch, dirArch;
            archToAlign.archDental.d1Position(tDest, out posArch, out dirArch);
            MathLib.HVector dirTo = OcclusalDirection.Cross(dirArch).Normal;
            ToothCoordinator toothTooth = this[posTooth];
            // The target normal is flipped to the same side as the tooth's current local x axis,
            // so the rotation stays small and no tooth is turned around.
            var toothAxOx = toothTooth.ToothOrientation * new MathLib.HVector(1, 0, 0, 1); if (dirTo.Dot(toothAxOx) < 0) { dirTo *= -1; }
            // This computes the rotation mapping the tooth's local x and z axes onto the arch
            // normal and the occlusal direction. The angle is carried in W.
            MathLib.HVector rotAxis = MathLib.MatrixProcessor.GetRotation(Tuple.Create(toothAxOx, toothTooth.ToothOrientation * new MathLib.HVector(0, 0, 1, 1)), Tuple.Create(dirTo, OcclusalDirection));
            // Transforms apply right to left: the FA is moved to the origin, rotated, and then
            // placed on the arch point.
            MathLib.XForm relocated = MathLib.XForm.Translate(posArch) * MathLib.XForm.Rotate(rotAxis, rotAxis.W) * MathLib.XForm.Translate(-toothTooth.FaInOrg);
			// A NaN entry, for example from a degenerate rotation, yields null instead of a
			// matrix.
			for (uint i = 0; i < 4; i++) { for (uint j = 0; j < 4; j++) { if (double.IsNaN(relocated[i, j])) { return null; } } }; return relocated;
		}

		/// <summary>
		/// This might be useful for visualization.
		/// </summary>
		/// <param name="posTooth"></param>
		/// <returns></returns>
		internal ICollection<double> GetDistanceOfVerticesToQuaterSeparatingPlane(int posTooth, MathLib.XForm matCurr = null) { if (matCurr == null) { matCurr = new MathLib.XForm(); } List<double> distances = new List<double>(); for (uint i = 0; i < this[posTooth].GetToothAtOrgPos().NumOfPoints; i++) { distances.Add(archToAlign.plnApex.DistanceTo(matCurr * this[posTooth][i])); } return distances; }

		/// <summary>
		/// The extreme value is the height from than the separating plane, i.e., the maximum distance for the first quater and the minimum distance for the other quater.
		/// </summary>
		/// <param name="nQuater"></param>
		/// <returns></returns>
		internal double GetExtremeValueToCheckAtFirstTooth(int nQuater, double tCurr) {
			// This relies on Dictionary enumeration order matching insertion order, so element 0
			// is the first tooth added to the quater.
			int indTooth = teethInQuaters[nQuater].ElementAt(0).Key;
			MathLib.XForm matOrg = this[indTooth].CurrentPosition;
			// The current position is cleared temporarily. Otherwise AlignToothToArchAtT would
			// read an orientation that already includes the old placement. The saved position is
			// restored afterwards.
			this[indTooth].CurrentPosition = new MathLib.XForm();
			var lstDistOfVertices = GetDistanceOfVerticesToQuaterSeparatingPlane(indTooth, this.AlignToothToArchAtT(indTooth, tCurr));
			this[indTooth].CurrentPosition = matOrg;
			// Quater 0 lies on the positive side of the separating plane and is limited by its
			// highest vertex. The other quater is limited by its lowest vertex.
			if (nQuater == 0) { return lstDistOfVertices.Max(); } else { return lstDistOfVertices.Min(); }
		}

		/// <summary>
		/// Suppose that FA axis is so defined that the distance between the highest corners, if along a specific direction, the normal, should be the same as the distance between the lowest corners.
		/// </summary>
		/// <returns>First, the alignment of the first tooth should ensure the face to the outward direction, while cutting through the corner. Theoretically, the opening is a particular plane to avoid the first incisors overlap. Second, make the two parentheses equal.</returns>
		internal double[] AlignFirstTeethInQuaters() {
			double[] tsFirstTeethInQuaters = new double[teethInQuaters.Length];
			for (int i = 0; i < tsFirstTeethInQuaters.Length; i++) {
				double tCurr = this.Midpoint;
				double distOfTPoint = GetExtremeValueToCheckAtFirstTooth(i, tCurr);
				// The first stage steps T by 0.1 toward the far side, decreasing for quater 0 and
				// increasing otherwise, until the extreme distance crosses CenterOffset. This
				// brackets the target before refinement.
				while ((i == 0 ? CenterOffset - distOfTPoint : distOfTPoint - CenterOffset) < 0 && tCurr >= 0 && tCurr <= 1) { distOfTPoint = GetExtremeValueToCheckAtFirstTooth(i, tCurr += (i == 0 ? -0.1 : 0.1)); }
				double stepT = 0.05; int iter = 0;
				// The second stage refines until the extreme distance equals CenterOffset within
				// precision. StopperUpperLimit caps the loop.
				while (Math.Abs(distOfTPoint - CenterOffset) > MathLib.Criteria.Precision && iter++ < StopperUpperLimit) {
					double searchDir = (distOfTPoint > CenterOffset ? -1.0 : +1.0); double tPtFuture = tCurr + searchDir * stepT;
					double distFuture = GetExtremeValueToCheckAtFirstTooth(i, tPtFuture);
					// A step is accepted only if the new value moves toward CenterOffset without
					// overshooting it. Otherwise the step is halved.
					if ((distFuture - distOfTPoint) * (distFuture - CenterOffset) < 0) { tCurr = tPtFuture; distOfTPoint = distFuture; } else { stepT /= 2.0; }
				}
				if (iter >= StopperUpperLimit) { throw new Exception(String.Format("For unknown reason failure in AlignFirstTeethInQuaters, in quater {0}, {1}", i, teethInQuaters[i].ElementAt(0).Key)); }
				tsFirstTeethInQuaters[i] = tCurr;
			}
			return tsFirstTeethInQuaters;
		}

		internal IDictionary<int, double> AlignTeethAfterTheFirst(double[] tsForTheFirstInQuaters) {
			Dictionary<int, double> indicesAndTsOnArch = new Dictionary<int, double>();
			for (int i = 0; i < teethInQuaters.Length; i++) {
				Dictionary<int, ToothCoordinator> dicCurr = teethInQuaters[i];
				int indexCurrTeeth = dicCurr.ElementAt(0).Key;
				indicesAndTsOnArch.Add(indexCurrTeeth, tsForTheFirstInQuaters[i]);
				for (int j = 1; j < dicCurr.Count; j++) {
					int ptToAlignCurr = dicCurr.ElementAt(j).Key;
					// Each tooth is placed against its already placed neighbour, so the order of
					// keys within a quater must follow position along the arch.
					double tDest = ApproachToothToAnother(ptToAlignCurr, Tuple.Create(indexCurrTeeth, AlignToothToArchAtT(indexCurrTeeth, indicesAndTsOnArch[indexCurrTeeth])), i);
					indicesAndTsOnArch.Add(ptToAlignCurr, tDest);
					indexCurrTeeth = ptToAlignCurr;
				}
			}
			return indicesAndTsOnArch;
		}

		/// <summary>
		/// The value the method returns is the approximated T value on the arch for the mobile tooth to align.
		/// </summary>
		/// <param name="posMobile"></param>
		/// <param name="toothFixed"></param>
		/// <param name="nQuater"></param>
		/// <returns></returns>
		[Obsolete]
		internal double ApproachToothToAnother(int posMobile, Tuple<int, double> toothFixed, int nQuater) {
			double tDest = GetPosToStartAligning(nQuater, toothFixed, posMobile); MathLib.XForm matFixed = AlignToothToArchAtT(toothFixed.Item1, toothFixed.Item2);
			CollisionDetection.MeshDetector detector = new CollisionDetection.MeshDetector(this[toothFixed.Item1].GetToothAtOrgPos(), this[toothFixed.Item1].tree, this[posMobile].GetToothAtOrgPos(), this[posMobile].tree);
			// The initial step is 40% of the gap toward the fixed tooth and never smaller than
			// PrecisionTValue.
			double steppingStone = 0.4 * (toothFixed.Item2 - tDest);
			if (Math.Abs(steppingStone) < PrecisionTValue) { steppingStone = (toothFixed.Item2 > tDest ? +1.0 : -1.0) * PrecisionTValue; }
			IList<double> tLimit = new double[] { 0.0, 1.0 };
			// The mobile tooth may not cross to the other side of the fixed tooth's T.
			if (nQuater == 0) { tLimit[1] = toothFixed.Item2; } else { tLimit[0] = toothFixed.Item2; };
			while (Math.Abs(steppingStone) >= PrecisionTValue && steppingStone * (toothFixed.Item2 - tDest) > 0) {
				steppingStone /= 2; double tCurr;
				// The mobile tooth is moved toward the fixed one for as long as no interference
				// occurs. The step is halved each outer pass, so the result converges on first
				// contact.
				while (!detector.InterferenceTest(matFixed, AlignToothToArchAtT(posMobile, tCurr = tDest + steppingStone))) {
					if (tCurr < tLimit.Min() || tCurr > tLimit.Max()) { break; }
					tDest = tCurr;
				}
			}
			// NaN signals that the tooth could not be placed without colliding.
			if (steppingStone * (toothFixed.Item2 - tDest) <= 0 && detector.InterferenceTest(matFixed, AlignToothToArchAtT(posMobile, tDest))) { return double.NaN; }
			return tDest;
		}
		/// <summary>
		/// The value the method returns is the approximated T value on the arch for the mobile tooth to align.
		/// </summary>
		/// <param name="posMobile"></param>
		/// <param name="toothFixed"></param>
		/// <param name="nQuater"></param>
		/// <returns></returns>
		internal double ApproachToothToAnother(int posMobile, Tuple<int, MathLib.XForm> toothFixed, int nQuater) {
			// The search starts from the first T where the bounding boxes no longer overlap.
			double tDest = GetPosToStartAligning(nQuater, toothFixed, posMobile); var matFixed = toothFixed.Item2;
			CollisionDetection.MeshDetector detector = new CollisionDetection.MeshDetector(this[toothFixed.Item1].tree, this[posMobile].tree);
			// The step points toward the fixed tooth: forward in quater 0 and backward otherwise.
			double steppingStone = (nQuater == 0? PrecisionTValue : -PrecisionTValue);
			var traceBack = GetRangeOfBoundingBoxOnCurve(toothFixed.Item1, toothFixed.Item2);
			IList<double> tLimit = new double[] { 0.0, 1.0 }; double confhornDist;
			// The limit is the fixed tooth's bounding-box T range. Its sign relative to tDest
			// gives the direction in which there is room to approach.
			if (nQuater == 0) { tLimit[1] = traceBack.Max(); confhornDist = (tLimit[1] - tDest); } else { tLimit[0] = traceBack.Min(); confhornDist = (tLimit[0] - tDest); };
			// The loop runs only while the step still points into the remaining room, halving the
			// step on each pass.
			while (Math.Abs(steppingStone) >= PrecisionTValue && steppingStone * confhornDist > 0) {
				steppingStone /= 2; double tCurr;
				while (!detector.InterferenceTest(matFixed, AlignToothToArchAtT(posMobile, tCurr = tDest + steppingStone))) {
					if (tCurr < tLimit.Min() || tCurr > tLimit.Max()) { break; }
					tDest = tCurr;
				}
			}
			// NaN is returned when there was no room to approach or the final pose still collides.
			// Callers pass this value to AlignToothToArchAtT, which throws on NaN.
			if (steppingStone * confhornDist <= 0 || detector.InterferenceTest(matFixed, AlignToothToArchAtT(posMobile, tDest))) { return double.NaN; }
			return tDest;
		}
		[Obsolete]
		internal double GetPosToStartAligning(int nQuater, Tuple<int, double> infoFixed, int indMobile) {
			double tDest = infoFixed.Item2;
			var matFixed = this.AlignToothToArchAtT(infoFixed.Item1, infoFixed.Item2);
			MathLib.BoundingBox boxFixed = this[infoFixed.Item1].GetToothAtOrgPos().ExtendBox.Relocate(matFixed);
			MathLib.BoundingBox boxMobileInit = this[indMobile].GetToothAtOrgPos().ExtendBox;
			double stepDirection = (nQuater == 0 ? -0.01 : +0.01);
			// This walks in steps of 0.01 away from the fixed tooth until the boxes separate. T is
			// clamped to [0, 1] if the walk runs off the arch.
			while (tDest > 0 && tDest < 1) {
				MathLib.XForm matchtooth = AlignToothToArchAtT(indMobile, tDest);
				if (!BoxInterference.IfBoxesInterfere(boxFixed, boxMobileInit.Relocate(matchtooth))) { return tDest; } else { tDest += stepDirection; }
			}
			if (tDest > 1) { tDest = 1; }
			if (tDest < 0) { tDest = 0; }
			return tDest;
		}
		internal double GetPosToStartAligning(int nQuater, Tuple<int, MathLib.XForm> infoFixed, int indMobile) {
			MathLib.BoundingBox boxFixed = this[infoFixed.Item1].GetToothAtOrgPos().ExtendBox.Relocate(infoFixed.Item2);
			double tDest;
			// Unlike the overload above, the walk starts from the arch parameter closest to the
			// fixed box centre instead of from the fixed tooth's T.
			archToAlign.archDental.DistanceTo(boxFixed.Center, out tDest);
			MathLib.BoundingBox boxMobileInit = this[indMobile].GetToothAtOrgPos().ExtendBox;
			double stepDirection = (nQuater == 0 ? -0.01 : +0.01);
			while (tDest > 0 && tDest < 1) {
				MathLib.XForm matchtooth = AlignToothToArchAtT(indMobile, tDest);
				if (!BoxInterference.IfBoxesInterfere(boxFixed, boxMobileInit.Relocate(matchtooth))) { return tDest; } else { tDest += stepDirection; }
			}
			if (tDest > 1) { tDest = 1; }
			if (tDest < 0) { tDest = 0; }
			return tDest;
		}
		internal double[] GetRangeOfBoundingBoxOnCurve(int indTooth, MathLib.XForm matCurr = null) {
			var boxCurr = this[indTooth].GetToothAtOrgPos().ExtendBox.Relocate(matCurr == null? this[indTooth].CurrentPosition : matCurr);
			double tDest;
			List<double> lstT = new List<double>();
			// All eight box corners are projected onto the arch, so the returned pair is the T
			// span the tooth covers.
			for (byte i = 0; i < 8; i++) {
				archToAlign.archDental.DistanceTo(boxCurr[i], out tDest);
				lstT.Add(tDest);
			}
			return new double[] { lstT.Min(), lstT.Max() };
		}
		/// <summary>
		/// Return the matrix of each tooth after alignment is accomplished.
		/// </summary>
		/// <returns></returns>
		public IDictionary<int, MathLib.XForm> AlignDentitionToArch() {
			double[] tsForTheFirstInQuaters = AlignFirstTeethInQuaters();
			// This throws if the resulting T values are not monotonic within a quater.
			IDictionary<int, double> indicesAndTsOnArch = AlignTeethAfterTheFirst(tsForTheFirstInQuaters); CheckIfAlignmentReasonable(indicesAndTsOnArch);
			Dictionary<int, MathLib.XForm> indicesAndMatrices = new Dictionary<int, MathLib.XForm>();
			foreach (var item in indicesAndTsOnArch) { var xformCurr = this.AlignToothToArchAtT(item.Key, item.Value); indicesAndMatrices.Add(item.Key, xformCurr); this[item.Key].CurrentPosition = xformCurr; }
			return indicesAndMatrices;
		}
		private void CheckIfAlignmentReasonable(IDictionary<int, double> indicesAndTsOnArch) {
			foreach (Dictionary<int, ToothCoordinator> dicInQuater in teethInQuaters) {
				var lstIndex = dicInQuater.Keys.ToList();
				for (int i = 1; i < lstIndex.Count - 1; i++) {
					int c = lstIndex[i - 1], m = lstIndex[i], a = lstIndex[i + 1];
					// The middle tooth's T must lie strictly between its neighbours' values. Equal
					// values or values outside that span mean the order along the arch broke.
					if ((indicesAndTsOnArch[m] - indicesAndTsOnArch[c]) * (indicesAndTsOnArch[m] - indicesAndTsOnArch[a]) >= 0) {
						throw new InvalidOperationException(String.Format("Bad alignment result among {0}, {1} and {2}", c, m, a));
					}
				}
			}
		}
		/// <summary>
		/// Override all contents after arch construction.
		/// </summary>
		/// <param name="indTooth"></param>
		/// <param name="ptFAGiven"></param>
		/// <param name="norBracketGiven"></param>
		/// <param name="dirCrownGiven"></param>
		/// <param name="forcedOverwrite"></param>
		/// <returns></returns>
		public ToothInfo SetToothFAAndOrientation(int indTooth, MathLib.HVector ptFAGiven, MathLib.HVector norBracketGiven = new MathLib.HVector(), MathLib.HVector dirCrownGiven = new MathLib.HVector(), bool forcedOverwrite = false) {
			// A locked tooth is left unchanged unless the overwrite is forced. Its prior info is
			// returned either way.
			ToothInfo infoOrg = this[indTooth].GetToothInfo(); if (!forcedOverwrite && this[indTooth].LockedOrientation) { return infoOrg; }
			var lockFlag = this[indTooth].LockedOrientation; if (forcedOverwrite) { this[indTooth].LockedOrientation = false; }
			ToothCoordinator coordinatorCurr = this[indTooth];
			List<Tuple<MathLib.HVector, MathLib.HVector>> lstDirections = new List<Tuple<MathLib.HVector, MathLib.HVector>>();
			// First, _BracketNormal dimension.
			if (!norBracketGiven.Equals(new MathLib.HVector())) { lstDirections.Add(Tuple.Create(GetToothAxis(indTooth, DirName.BracketNormal), norBracketGiven.Normal)); }
			// Second, _Up2Bottom dimension.
			if (!dirCrownGiven.Equals(new MathLib.HVector())) { lstDirections.Add(Tuple.Create(GetToothAxis(indTooth, DirName.Crown), dirCrownGiven.Normal)); }
			MathLib.HVector axisGonnaBe = new MathLib.HVector(); double angleGonnaBe = 0;
			// Two target axes are used only when they are orthogonal within precision. Otherwise
			// neither is applied, and only the translation takes effect.
			if (lstDirections.Count == 2 && Math.Abs(lstDirections[0].Item2.Dot(lstDirections[1].Item2)) < MathLib.Criteria.Precision) {
				MathLib.HVector rotation = MathLib.MatrixProcessor.GetRotation(Tuple.Create(new MathLib.HVector(), lstDirections[0].Item1, lstDirections[1].Item1), Tuple.Create(new MathLib.HVector(), lstDirections[0].Item2, lstDirections[1].Item2));
				axisGonnaBe = rotation; angleGonnaBe = rotation.W;
			} else if (lstDirections.Count == 1) {
				// A single target axis is applied by rotating it directly onto the given direction
				// about their cross product.
				axisGonnaBe = lstDirections[0].Item1.Cross(lstDirections[0].Item2); angleGonnaBe = lstDirections[0].Item1.IncludedAngle(lstDirections[0].Item2);
			}
			// 1. Rotation.
			RotateToothOrientation(indTooth, axisGonnaBe, angleGonnaBe, forcedOverwrite);
			// 2. Translation.
			coordinatorCurr.TranslateFaInCurrentCoordinate(ptFAGiven - GetToothFaInCurrentPosition(indTooth));
			if (forcedOverwrite) { this[indTooth].LockedOrientation = lockFlag; }
			return infoOrg;
		}
		/// <summary>
		/// As soon as this matrix is applied, the position of the tooth is directly set with matToSet and the ones after this tooth will be re-calculated with the method AlignTeethAfterTheFirst.
		/// The return value can be used to register remained teeth bibliography.
		/// </summary>
		/// <param name="indTooth"></param>
		/// <param name="matToSet"></param>
		/// <param name="flagRealignFollowers"></param>
		/// <returns></returns>
		public IDictionary<int, MathLib.XForm> SetToothMatrix(int indTooth, MathLib.XForm matToSet, bool flagRealignFollowers = true) {
			Dictionary<int, MathLib.XForm> indicesAndMatrices = new Dictionary<int, MathLib.XForm>(); indicesAndMatrices.Add(indTooth, matToSet);
			if (flagRealignFollowers) {
				// Any key not found in quater 0 is treated as belonging to quater 1.
				int nQuater = (teethInQuaters[0].ContainsKey(indTooth) ? 0 : 1);
				int index = teethInQuaters[nQuater].Keys.ToList().IndexOf(indTooth);
				Tuple<int, MathLib.XForm> toothFixed = Tuple.Create(indTooth, matToSet);
				// Each following tooth is placed against the tooth placed just before it, so
				// placement errors carry along the quater.
				for (int i = index + 1; i < teethInQuaters[nQuater].Count; i++) {
					int indTofix = teethInQuaters[nQuater].ElementAt(i).Key;
					double tCurr = ApproachToothToAnother(indTofix, toothFixed, nQuater);
					MathLib.XForm tmpXForm = this.AlignToothToArchAtT(indTofix, tCurr);
					indicesAndMatrices.Add(indTofix, tmpXForm); toothFixed = Tuple.Create(indTofix, tmpXForm);
				}
			}
			// Current positions are written only after all matrices are computed.
			// ApproachToothToAnother may read them while the loop is still running.
			foreach (var item in indicesAndMatrices.Keys) { this[item].CurrentPosition = indicesAndMatrices[item]; }
			return indicesAndMatrices;
		}
		public MathLib.XForm GetToothMatrix(int indTooth) { return this[indTooth].CurrentPosition; }
		public MathLib.HVector GetToothAxis(int indTooth, DirName axisToRetrieve) { return this[indTooth].GetAxisDirection(axisToRetrieve); }
		/// <summary>
		/// 获取当前平床中，给定indexTooth索引的牙齿的定位点坐标。
		/// </summary>
		/// <param name="indTooth"></param>
		public MathLib.HVector GetToothFaInCurrentPosition(int indTooth) { ToothCoordinator tmp = this[indTooth]; return tmp.CurrentPosition * tmp.FaInOrg; }
		/// <summary>
		/// 获取当前平床中，给定indexTooth索引的牙齿的长度及牙宽。
		/// </summary>
		/// <param name="indTooth"></param>
		public Tuple<MathLib.LineSeg, MathLib.LineSeg> GetToothHeightAndWidth(int indTooth) { var dirMesialDistal = GetToothAxis(indTooth, DirName.DistalMesial); var rangeCurrTooth = this[indTooth].GetRangeAlongDirectionAtCurrentPos(dirMesialDistal); var lineFa = new MathLib.Line(GetToothFaInCurrentPosition(indTooth), dirMesialDistal); var planes = new MathLib.Plane[] { new MathLib.Plane(dirMesialDistal, rangeCurrTooth.Org), new MathLib.Plane(dirMesialDistal, rangeCurrTooth.Dest) }; return Tuple.Create(this[indTooth].GetHeight(), new MathLib.LineSeg(planes[0].Intersect(lineFa), planes[1].Intersect(lineFa))); }

		internal string ShowAllFaPointsAtCurrentPositions() {
			string strResult = "";
			foreach (Dictionary<int, ToothCoordinator> dicCurr in teethInQuaters) {
				foreach (int posInMouth in dicCurr.Keys) {
					strResult += String.Format("{0}: {1}{2}", posInMouth, GetToothFaInCurrentPosition(posInMouth), Environment.NewLine);
				}
			}
			return strResult;
		}
		/// <summary>
		/// Execute until the rotation in the orientation reaches AngleMaxAllowedChangeInOrientation .
		/// So far, it suffices to handle the differences between currentPosition (adjusted with current gridpoints) and the initial one (adjusted with gridpoints wrong).
		/// </summary>
		/// <param name="indTooth"></param>
		/// <param name="axisRot"></param>
		/// <param name="angRot"></param>
		/// <param name="forcedOverwrite"></param>
		/// <returns></returns>
		public ToothInfo RotateToothOrientation(int indTooth, MathLib.HVector axisRot, double angRot, bool forcedOverwrite = false) {
			ToothInfo infoOrg = this[indTooth].GetToothInfo(); if (!forcedOverwrite && this[indTooth].LockedOrientation) { return infoOrg; }
			var lockFlag = this[indTooth].LockedOrientation; if (forcedOverwrite) { this[indTooth].LockedOrientation = false; }
			// 当前矩阵减去原始矩阵得到旋转的量。
			MathLib.XForm xformDiff = this[indTooth].ToothOrientation * orientationsInitial[indTooth].GetInverse();
			// The requested rotation is composed with the existing one, and the total angle is
			// compared with the cap.
			MathLib.HVector changeMade = MathLib.MatrixProcessor.Quaternion2AngleAxis(new MathLib.Quaternion(angRot, axisRot) * MathLib.MatrixProcessor.Matrix2Quaternion(xformDiff));
			// The non-short-circuit | evaluates both sides. A forced overwrite always applies the
			// full rotation.
			if (changeMade.W <= AngleMaxAllowedChangeInOrientation | forcedOverwrite) {
				this[indTooth].RotateAroundAxis(axisRot, angRot);
			} else {
				// When over the cap, the tooth is rotated instead so that its total change equals
				// exactly the maximum angle about the combined axis.
				MathLib.HVector lastAllowedChange = MathLib.MatrixProcessor.Quaternion2AngleAxis(MathLib.MatrixProcessor.Matrix2Quaternion(((MathLib.XForm)new MathLib.Quaternion(AngleMaxAllowedChangeInOrientation, changeMade) * orientationsInitial[indTooth] * this[indTooth].ToothOrientation.GetInverse())));
				this[indTooth].RotateAroundAxis(lastAllowedChange, lastAllowedChange.W);
			}
			// A forced rotation resets the reference orientation, so the cap then applies from the
			// new pose.
			if (forcedOverwrite) { OverwriteInitialOrientation(indTooth, this[indTooth].ToothOrientation); this[indTooth].LockedOrientation = lockFlag; }
			return infoOrg;
		}
		/// <summary>
		/// 将给定的信息写入牙齿姿态信息中。
		/// </summary>
		/// <returns></returns>
		public ToothInfo ApplyToothInfo(int indTooth, ToothInfo infoToApply) { ToothInfo infoOrg = this[indTooth].GetToothInfo(); this[indTooth].ApplyToothInfo(infoToApply); return infoOrg; }
		/// <summary>
		/// Give out an inclination. This inclination would change the direction of the crown and the bracket normal for this algorithm to calculate the matrix needed for alignment with the normal and crown dimension. 
		/// Should dirCrown given collinear with the bracket normal, the crown will be adjusted by rotation in the direction of the bracket normal, along with with the bracket normal adjusted by translation to a plane orthogonally passing through the FA of this tooth.
		/// </summary>
		/// <param name="originBracket"></param>
		/// <param name="dirBracketNormal"></param>
		/// <param name="dirCrown"></param>
		public void SetBracketOriginAndOrientation(MathLib.HVector originBracket = new MathLib.HVector(), MathLib.HVector dirBracketNormal = new MathLib.HVector(), MathLib.HVector dirCrown = new MathLib.HVector()) {
			bracketOrg = originBracket;
			// The default bracket normal is the x axis and the default crown direction is the z
			// axis.
			if (dirBracketNormal.Equals(new MathLib.HVector())) { dirBracketNormal = new MathLib.HVector(1, 0, 0, 1); }
			if (dirCrown.Equals(new MathLib.HVector())) { dirCrown = new MathLib.HVector(0, 0, 1, 1); }
			// The crown direction is made orthogonal to the bracket normal by removing its normal
			// component. This runs only when their dot product exceeds 1e-5 in magnitude.
			if (Math.Abs(dirBracketNormal.Dot(dirCrown)) > 1e-5) { dirCrown -= (dirCrown.Dot(dirBracketNormal) * dirBracketNormal); dirCrown = dirCrown.Normal; }
			bracketNor = dirBracketNormal; bracketCrown = dirCrown;
		}
		/// <summary>
		/// This maps the bracket frame onto the tooth's bracket normal and crown axes, then moves
		/// the bracket origin onto the tooth's current FA.
		/// </summary>
		public MathLib.XForm GetBracketMatrix(int indTooth) { var rTmp = MathLib.MatrixProcessor.GetRotation(Tuple.Create(new MathLib.HVector(), bracketNor, bracketCrown), Tuple.Create(new MathLib.HVector(), GetToothAxis(indTooth, DirName.BracketNormal), GetToothAxis(indTooth, DirName.Crown))); double angle = rTmp.W; return MathLib.XForm.Translate(GetToothFaInCurrentPosition(indTooth)) * MathLib.XForm.Rotate(rTmp, angle) * MathLib.XForm.Translate(-bracketOrg); }
		internal MathLib.Plane GetLevelingPlane() { return archToAlign.plnLevel; }
		public void LockToothOrientation(int indTooth) { this[indTooth].LockedOrientation = true; }
		public void UnlockToothOrientation(int indTooth) { this[indTooth].LockedOrientation = false; }

		#region _PartialDentitionOperations_ accomplished
		
		internal void AdjustAroundBracketNormal() {
			foreach (var dicAtQuater in teethInQuaters) { foreach (var itemAtQuater in dicAtQuater) { MathLib.HVector normalRot; double angleRot; itemAtQuater.Value.AdjustAroundBracketNormal(out normalRot, out angleRot); RotateToothOrientation(itemAtQuater.Key, normalRot, angleRot); } }; AlignDentitionToArch();
		}
		internal void AdjustAroundCrown() {
			foreach (var dicAtQuater in teethInQuaters) { foreach (var itemAtQuater in dicAtQuater) { MathLib.HVector normalRot; double angleRot; itemAtQuater.Value.AdjustAroundCrown(out normalRot, out angleRot); RotateToothOrientation(itemAtQuater.Key, normalRot, angleRot); } }; AlignDentitionToArch();
		}
		/// <param name="plnTarget"></param>
		internal void Level(MathLib.Plane plnTarget) {
			MathLib.HVector tranlate;
			foreach (var dicAtQuater in teethInQuaters) { foreach (var itemAtQuater in dicAtQuater) { itemAtQuater.Value.LevelByTranslatingTooth(plnTarget, out tranlate); this[itemAtQuater.Key].TranslateToothInCurrentPosition(tranlate); } }; AlignDentitionToArch();
		}
		internal void AdjustAroundDistalMesial() {
			foreach (var dicAtQuater in teethInQuaters) { foreach (var itemAtQuater in dicAtQuater) { MathLib.HVector normalRot; double angleRot; itemAtQuater.Value.AdjustAroundDistalMesial(out normalRot, out angleRot); RotateToothOrientation(itemAtQuater.Key, normalRot, angleRot); } }; AlignDentitionToArch();
		}
		internal void AdjustBuccalLingualAroundDistalMesial() {
			foreach (var dicAtQuater in teethInQuaters) { foreach (var itemAtQuater in dicAtQuater) { MathLib.HVector normalRot; double angleRot; itemAtQuater.Value.AdjustBuccalLingualAroundDistalMesial(out normalRot, out angleRot); RotateToothOrientation(itemAtQuater.Key, normalRot, angleRot); } }; AlignDentitionToArch();
		}
		internal void AdjustCrownDirectionWithTrimmer() {
			// The static flag is enabled only while trimmers are created here. It is global state
			// and is reset at the end.
			ToothTrimmer.AutoCorrectRootDirection = true;
			foreach (var dicAtQuater in teethInQuaters) {
				foreach (var key in dicAtQuater.Keys) {
					MathLib.HVector rotAxis;
					ToothTrimmer trimmer = new ToothTrimmer(this[key].GetToothAtOrgPos());
					var origin = this[key].AdjustPointFA(out rotAxis);
					this[key].InitializeFAAndCoordinate(origin, new MathLib.HVector(), -trimmer.RootDirection);
				}
			};
			ToothTrimmer.AutoCorrectRootDirection = false;
		}
		internal void AdjustPremolars() {
			foreach (var dicAtQuater in teethInQuaters) {
				foreach (var key in dicAtQuater.Keys) {
					if (key % 10 == 4 || key % 10 == 5) {
						MathLib.HVector rotAxis; double rotAngle;
						ToothCoordinator coordinator = this[key];
						coordinator.AdjustWithCuspsAroundCrown(out rotAxis, out rotAngle);
						coordinator.RotateAroundAxis(rotAxis, rotAngle);
						var crownDir = coordinator.GetAxisDirection(DirName.Crown);
						var fa = coordinator.AdjustPointFA(coordinator.GetAxisDirection(DirName.DistalMesial), crownDir);
						SetToothFAAndOrientation(key, coordinator.CurrentPosition * fa);
					}
				}
			}
			AlignDentitionToArch();
		}

		/// <summary>
		/// Used for validation purposes.
		/// </summary>
		/// <returns></returns>
		private IDictionary<int, ToothInfo> CollectAllTeethInfo() { Dictionary<int, ToothInfo> toothInfoInit = new Dictionary<int, ToothInfo>(); foreach (var dicAQuater in teethInQuaters) { foreach (var item in dicAQuater.Keys) { toothInfoInit.Add(item, this[item].GetToothInfo()); } }; return toothInfoInit; }
		internal IDictionary<int, ToothInfo> AdjustDentition() {
			var toothInfoInit = CollectAllTeethInfo();
			AdjustAroundBracketNormal();
			AdjustAroundCrown();
			AdjustAroundDistalMesial();
			AdjustBuccalLingualAroundDistalMesial();
			Level(archToAlign.plnLevel);
			return toothInfoInit;
		}
		public IDictionary<int, ToothInfo> AutomaticAlignmentAdjustment(out IDictionary<int, MathLib.XForm> indicesAndMatrices) {
			var toothInfoInit = CollectAllTeethInfo();
			AdjustCrownDirectionWithTrimmer();
			AdjustDentition();
			MathLib.HVector dirRot;
			// Each FA point is recomputed and the frame reinitialised with the crown direction
			// converted back to the original coordinates, before the premolars are handled.
			foreach (var item in toothInfoInit.Keys) { var ptFa = this[item].AdjustPointFA(out dirRot); this[item].InitializeFAAndCoordinate(ptFa, dirRot, this[item].CurrentPosition.GetInverse() * this[item].GetAxisDirection(DirName.Crown)); }
			AdjustPremolars();
			foreach (var item in toothInfoInit.Keys) { var ptFa = this[item].AdjustPointFA(out dirRot); this[item].InitializeFAAndCoordinate(ptFa, dirRot, this[item].CurrentPosition.GetInverse() * this[item].GetAxisDirection(DirName.Crown)); }
			AdjustDentition();
			indicesAndMatrices = new Dictionary<int, MathLib.XForm>();
			foreach (var item in toothInfoInit.Keys) { indicesAndMatrices.Add(item, this[item].CurrentPosition); }
			return toothInfoInit;
		}

		public MathLib.NurbsCurve GetFaRidge(int indTooth) { return this[indTooth].GetRidge(); }
		public MathLib.HVector GetFaSuggestedByRidge(int indTooth) { return GetFaRidge(indTooth).Position(0.5); }

		/// <param name="plnTarget"></param>
		/// <param name="numSections"></param>
		/// <returns></returns>
		internal IList<MathLib.HVector>[] GetOcclusionSections(MathLib.Plane plnTarget, int numSections = 3) {
			MathLib.Plane plnContact = plnTarget;
			// The contact plane is flipped if needed so that heights are measured along the
			// occlusal direction.
			if (this.OcclusalDirection.Dot(plnTarget.Normal) < 0) { plnContact = plnTarget.ReverseDirection(); }
			List<MathLib.HVector> ptsOcclusal = new List<MathLib.HVector>();
			foreach (var dicAtQaters in teethInQuaters) { foreach (var indTooth in dicAtQaters.Keys) { ptsOcclusal.AddRange(this[indTooth].OcclusalVertices); } }
			var lstHeights = ptsOcclusal.Select(pt => plnContact.DistanceTo(pt)).ToList();
			var clusterCenters = MathLib.ClusteringTool.MeanClustering(lstHeights, numSections);
			var lstClassification = MathLib.ClusteringTool.DistributeAccordingToClusterCenters(lstHeights, clusterCenters);
			IList<MathLib.HVector>[] ptsClassified = new IList<MathLib.HVector>[numSections];
			// This assumes the clustering returns exactly numSections groups. Any other count
			// leaves entries null or indexes past the array.
			for (int i = 0; i < lstClassification.Length; i++) { ptsClassified[i] = lstClassification[i].Select(ind => ptsOcclusal[ind]).ToList(); }
			return ptsClassified;
		}
		internal double GetCorrespondenceToArch(IList<MathLib.HVector> ptsTarget, out double stdDistToArch) {
			var lstDist = new List<double>(); double tArch;
			// Only the distance to the arch in the horizontal plane counts, because the occlusal
			// component is removed.
			foreach (var pt in ptsTarget) { archToAlign.archDental.DistanceTo(pt, out tArch); var occdir = pt - archToAlign.archDental.Position(tArch); occdir -= OcclusalDirection.Dot(occdir) * OcclusalDirection; lstDist.Add(occdir.Length); }
			double avgDist = lstDist.Average();
			// This value is the variance, not its square root.
			stdDistToArch = lstDist.Select(d => (d - avgDist) * (d - avgDist)).Average();
			return avgDist;
		}
		internal double EvaluateCurrentAlignment(out double sdToArch) {
			List<MathLib.HVector> lstBuccalLingualPts = new List<MathLib.HVector>();
			for (int i = 0; i < teethInQuaters.Length; i++) {
				foreach (var itemTooth in teethInQuaters[i].Values) {
					itemTooth.GetBuccalAndLingualPts(out IList<MathLib.HVector> ptsBuccal, out IList<MathLib.HVector> ptsLingual);
					// Only the buccal points enter the evaluation, and the lingual points are
					// ignored.
					lstBuccalLingualPts.AddRange(ptsBuccal);
				}
			}
			return GetCorrespondenceToArch(lstBuccalLingualPts, out sdToArch);
        }
		#endregion
		#region _DriveInterfaces_
		/// <param name="indA"></param>
		/// <param name="indB"></param>
		/// <returns></returns>
		public IPRTool ConstructIPRTool(int indA, int indB) { return new IPRTool(Tuple.Create(indA, this[indA]), Tuple.Create(indB, this[indB])); }
		#endregion
	}

}
