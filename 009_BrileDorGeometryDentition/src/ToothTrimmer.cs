/*
 * Builds a closed tooth model from an open crown mesh and trims the gingival margin between crown
 * and root. The constructor runs a fixed sequence. It takes the longest looped open contour as the
 * gingival border, then derives a root direction, optionally refines it by fitting a cylinder with
 * ICP, and then builds the root. The root consists of a band offset from the border by
 * CrownRootGap plus a wall and bottom disc that are merged with the crown. The instance stores the
 * border, the direction and the border centre that later calls rely on. The root build moves that
 * centre onto the root's bottom plane. Trimming then moves the vertices around the margin through
 * a VertexProcessor, and the adjusted mesh can be rebuilt or split into crown and root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Registration;
using BrileDor.Geometry.Simplification;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Dentition
{
	/// <summary>
	/// Adds a root to a tooth crown mesh along its gingival border and trims the margin between crown and root.
	/// </summary>
	public class ToothTrimmer
	{
		/// <summary>
		/// Static, so it is shared by every instance and read only inside the constructor.
		/// </summary>
		static bool flagPillarFitting = false;
		internal IMesh toothOrg;
		/// <summary>
		/// CrownRootGap is set to this ratio times the crown's average edge length; for example, an
		/// average edge of 0.2 gives a gap of 0.3.
		/// </summary>
		static double RatioOverAvgLgnForSegment = 1.5;
		HVector dirRoot;
		/// <summary>
		/// A given root direction more than 90 degrees from the border-derived direction is
		/// rejected with an exception.
		/// </summary>
		internal static double AngLimitRootDirectionFromDefault = Math.PI / 2;
		IMesh toothWithRoot;
		HVector centerFlattenedBorder;
		VertexProcessor verticesToTrim;
		/// <summary>
		/// Serves as the duplicate-point tolerance and also as the small t used to pick the start
		/// direction of the border sampling.
		/// </summary>
		static double DefaultPrecision = 0.00001;
		IPolyline2 borderToTrim;
		/// <summary>
		/// The root radius is this ratio times the smallest in-plane distance from the border
		/// centre to the border.
		/// </summary>
		static double RatioLengthAdjustmentOverRootRadius = 0.25;
		/// <summary>
		/// The bottom plane is offset from the lowest border point by at most MaximalRootLength
		/// minus CrownRootGap.
		/// </summary>
		internal static double MaximalRootLength = 2.5;
		/// <summary>
		/// Sets the default trim depth and also the lower bound of the root radius, in units of
		/// CrownRootGap.
		/// </summary>
		static int DepthToTrimDefault = 3;
		/// <summary>
		/// Stays zero when no looped border exists, because InitializeBorder returns before
		/// assigning it.
		/// </summary>
		double CrownRootGap;
		/// <summary>
		/// Bounds the number of flood-fill rounds in GetTrimmedCrownAndRoot.
		/// </summary>
		static int MaxLoopCount = 200;
		/// <summary>
		/// The crown/root flood fill stops once it reaches more than this fraction of the margin
		/// vertices.
		/// </summary>
		static double RatioOfGingivalLineCorrespondence = 0.4;

		/// <summary>
		/// The reduction ratio of the mesh when correcting the root direction by pillar fitting.
		/// </summary>
		internal static double RatioAutoCorrectReduction = 0.3;


		/// <summary>
		/// The maximal number of points of an opening to fill so that large openings are not filled.
		/// </summary>
		static int MaxNumOfPtsForOpeningFilling = 4;

		/// <summary>
		/// Whether to correct the root direction by fitting a pillar to the tooth or not.
		/// </summary>
		public static bool AutoCorrectRootDirection { get => flagPillarFitting; set => flagPillarFitting = value; }

		/// <summary>
		/// The tooth with the root applied, before trimming.
		/// </summary>
		public IMesh ToothWithRootUntrimmed { get => toothWithRoot; }

		/// <summary>
		/// The accessor to the indexed vertex.
		/// </summary>
		/// <param name="indVert">The index of the target vertex</param>
		/// <returns></returns>
		public HVector this[uint indVert] { get => verticesToTrim[indVert]; internal set => verticesToTrim[indVert] = value; }

		/// <summary>
		/// The bounding polyline enclosing the gingival boundary.
		/// </summary>
		public IPolyline2 ActiveBorder { get => borderToTrim; }

		/// <summary>
		/// Only looped open contours are candidates. With none, borderToTrim is null, and every
		/// later step treats null as "no root to add".
		/// </summary>
		void InitializeBorder()
		{
			var determineAvgEdgeLenth = 0d;
			var contours = new MeshDiagnosis(toothOrg).GetBadContour();
			contours = (from poly in contours
						where poly.IsLooped
						select poly).ToList();
			if (contours.Count <= 0)
			{
				borderToTrim = null;
				return;
			}
			// Sorting by length ascending and taking the last entry selects the longest loop.
			borderToTrim = contours.OrderBy(poly => poly.Length).ToList().Last();
			determineAvgEdgeLenth = new TriSetQuery(toothOrg).GetAvgEdgeLength();
			CrownRootGap = RatioOverAvgLgnForSegment * determineAvgEdgeLenth;
		}

		/// <summary>
		/// The direction of the root, perpedicular to the gingival line.
		/// </summary>
		public HVector RootDirection { get => new HVector(dirRoot.X, dirRoot.Y, dirRoot.Z, dirRoot.W); }

		/// <summary>
		/// The steps must run in this order, because the direction needs the border and the root
		/// mesh needs both. A zero dirGiven (the default) means the border-derived direction is
		/// used.
		/// </summary>
		public ToothTrimmer(IMesh meshGiven, HVector dirGiven = new HVector())
		{
			toothOrg = meshGiven;
			InitializeBorder();
			InitializeRootDirection(dirGiven);
			if (flagPillarFitting)
			{
				CorrectRootDirectionWithPillarFitting();
			}
			InitializeToothWithRoot();
		}

		void InitializeRootDirection(HVector dirGiven)
		{
			if (borderToTrim == null)
			{
				dirRoot = new HVector();
				return;
			}

			// The border loop's normal is negated, so the root points away from the side the loop
			// normal faces.
			var dirProvided = -borderToTrim.Normal;
			// The angle check runs before a zero dirGiven is replaced.
			if (dirProvided.IncludedAngle(dirGiven) > AngLimitRootDirectionFromDefault)
			{
				throw new ArgumentOutOfRangeException($"Bad root direction: {dirProvided.IncludedAngle(dirGiven) / Math.PI * 180:0.000} deg from default direction found");
			}

			if (dirGiven.Equals(new HVector()))
			{
				dirGiven = dirProvided;
			}
			// Stored normalised, so RootDirection always returns a unit vector or, when there is
			// no border, the zero vector.
			dirRoot = dirGiven.Normal;
		}

		void InitializeToothWithRoot()
		{
			// The centre is the mean of the border points projected onto the plane through the
			// crown's bounding-box centre, perpendicular to the root. ApplyRoot later moves it
			// onto the root bottom plane.
			centerFlattenedBorder = new HVector();
			var plnRoot = new Plane(RootDirection, toothOrg.ExtendBox.Center);
			if (ActiveBorder != null)
			{
				foreach (var pt in ActiveBorder)
				{
					centerFlattenedBorder += plnRoot.Project(pt);
				}

				centerFlattenedBorder /= ActiveBorder.Count;
			}

			toothWithRoot = ApplyRoot();
			// The processor wraps the mesh with its root, so vertex indices used for trimming
			// refer to that mesh, not to toothOrg.
			InitializeListOfVerticesToTrim();
		}

		void InitializeListOfVerticesToTrim()
		{
			verticesToTrim = new VertexProcessor(ToothWithRootUntrimmed);
		}

		/// <summary>
		/// Maps border points to their nearest vertices of the mesh with root, skipping repeats
		/// while keeping first-seen order. Coordinates are cast to float for the lookup, and the
		/// final border point is not visited.
		/// </summary>
		internal IList<uint> GetIndicesOfVertOnBorder()
		{
			var indOnBorder = new List<uint>();
			if (borderToTrim == null)
			{
				return indOnBorder;
			}

			var indExistingSet = new SortedSet<uint>();
			for (var indExpBorder = 0; indExpBorder < borderToTrim.Count - 1; indExpBorder++)
			{
				var indVertNow = toothWithRoot.PointSet.FindClosestIndexToPt((float)borderToTrim[indExpBorder].X, (float)borderToTrim[indExpBorder].Y, (float)borderToTrim[indExpBorder].Z);
				if (indExistingSet.Contains(indVertNow))
				{
					continue;
				}

				indOnBorder.Add(indVertNow);
				indExistingSet.Add(indVertNow);
			}

			return indOnBorder;
		}

		/// <summary>
		/// Each given point is snapped to its nearest vertex. A triangle is dropped when two or
		/// three of its corners are among those vertices, that is, when one of its edges joins two
		/// removed vertices.
		/// </summary>
		public static IMesh RemoveTrianglesContainingGivenEdges(IMesh meshTarget, ICollection<HVector> edgesToRemove)
		{
			var indsToRemove = new SortedSet<uint>();
			foreach (var pt in edgesToRemove)
			{
				var indPtNow = meshTarget.PointSet.FindClosestIndexToPt((float)pt.X, (float)pt.Y, (float)pt.Z);
				indsToRemove.Add(indPtNow);
			}
			var meshToRet = MeshFactory.MakeMesh(meshTarget.ExtendBox, 0);
			for (uint indTri = 0; indTri < meshTarget.NumOfTriangles; indTri++)
			{
				var numOfVertToDelete = 0;
				for (var indSubTri = 0; indSubTri < 3; indSubTri++)
				{
					var indVertNow = (uint)meshTarget.IndexArray[(int)(3 * indTri) + indSubTri];
					if (indsToRemove.Contains(indVertNow))
					{
						numOfVertToDelete++;
					}
				}

				if (numOfVertToDelete < 2)
				{
					meshToRet.AddTriangle(meshTarget[indTri, 0], meshTarget[indTri, 1], meshTarget[indTri, 2]);
				}
			}

			meshToRet.Close();
			return meshToRet;
		}

		/// <summary>
		/// Returns the border index furthest along RootDirection, keeping the earliest index on
		/// ties. Subtracting the centre shifts every score equally, so it does not change the
		/// winner.
		/// </summary>
		internal int GetLowestPtFromBorder()
		{
			var indToRet = 0;
			for (var ind = 1; ind < borderToTrim.Count; ind++)
			{
				if (RootDirection.Dot(borderToTrim[ind] - centerFlattenedBorder) > RootDirection.Dot(borderToTrim[indToRet] - centerFlattenedBorder))
				{
					indToRet = ind;
				}
			}

			return indToRet;
		}

		/// <summary>
		/// A segment counts as crossing when its endpoints lie on opposite sides of the plane or
		/// one lies on it (signed-distance product &lt;= 0). A hit at a shared vertex comes from
		/// both adjacent segments and is merged by the distance check.
		/// </summary>
		internal ICollection<HVector> GetIntersectionsOnBorderWithPlane(Plane plnTarget, double precisionGiven = -1)
		{
			if (precisionGiven < 0)
			{
				precisionGiven = DefaultPrecision;
			}
			var intInResult = new SortedSet<HVector>();
			for (var ind = 1; ind < borderToTrim.Count; ind++)
			{
				var segNow = new LineSeg(borderToTrim[ind - 1], borderToTrim[ind]);
				if (plnTarget.DistanceTo(segNow.Org) * plnTarget.DistanceTo(segNow.Dest) <= 0)
				{
					var ptIntNew = plnTarget.Intersect(segNow.UnderlyingLine);
					var newPtGood = true;
					foreach (var pt in intInResult)
					{
						if ((ptIntNew - pt).Length < precisionGiven)
						{
							newPtGood = false;
							break;
						}
					}

					if (newPtGood)
					{
						intInResult.Add(ptIntNew);
					}
				}
			}

			return intInResult;
		}

		[Obsolete]
		internal IList<HVector> GetIntersectionsOnBorderInDir(LineSeg segShowingDir, double precisionGiven = -1)
		{
			// The plane holds the segment and a point shifted along RootDirection from its
			// midpoint, so it contains the root axis direction. Only hits ahead of Org along the
			// segment, measured after flattening onto the base plane, are kept.
			var plnSplit = new Plane(segShowingDir.Org, segShowingDir.Dest, 0.5 * (segShowingDir.Org + segShowingDir.Dest) + RootDirection);
			var intsOnPlane = GetIntersectionsOnBorderWithPlane(plnSplit, precisionGiven);
			var ptBase = segShowingDir.Org;
			var plnBase = new Plane(RootDirection, ptBase);
			var lstRet = new List<HVector>();
			foreach (var pt in intsOnPlane)
			{
				if (segShowingDir.Direction.Dot(plnBase.Project(pt) - ptBase) > 0)
				{
					lstRet.Add(pt);
				}
			}

			return lstRet;
		}

		/// <summary>
		/// Samples border parameters around the root axis, drops those out of order, and converts
		/// the rest to points.
		/// </summary>
		internal IList<HVector> RedistributeBorderline(int numPts = -1)
		{
			return (from t in ProcessRedistributedTs(GetRedistributedBorderTs(numPts))
					select GetPointOnActiveBorder(t)).ToList();
		}

		[Obsolete]
		internal IList<HVector> RedistributeBorderline_Lowest(int numPts = -1)
		{
			if (borderToTrim == null)
			{
				return new List<HVector>();
			}

			// By default there is one sample per CrownRootGap of border length.
			if (numPts < 0)
			{
				numPts = (int)(borderToTrim.Length / CrownRootGap);
			}
			var centerEstimated = toothOrg.ExtendBox.Center;
			var plnRootMiddle = new Plane(RootDirection, centerEstimated);
			var angDiffBase = 2 * Math.PI / numPts;
			var lstRet = new List<HVector>();
			var dirStart = borderToTrim[0] - centerEstimated;
			dirStart = dirStart - RootDirection.Dot(dirStart) * RootDirection;
			dirStart = dirStart.Normal;
			// The post-increment test runs the body exactly numPts times, rotating the ray by
			// 2*pi/numPts about the root axis each time. Each step keeps the hit furthest from the
			// middle plane.
			for (var ind = 0; ind++ < numPts;)
			{
				var pts = GetIntersectionsOnBorderInDir(new LineSeg(centerEstimated, centerEstimated + dirStart));
				if (pts.Count != 0)
				{
					lstRet.Add(pts.OrderBy(pt => plnRootMiddle.DistanceTo(pt)).Last());
				}

				dirStart = XForm.Rotate(-RootDirection, angDiffBase) * dirStart;
			}

			return lstRet;
		}

		[Obsolete]
		internal IList<HVector> GetRefinedBorderline(out HVector centerBorder, int numPts = -1)
		{
			// The centre is averaged from the redistributed points. Each point is shifted by
			// CrownRootGap along the root, and the first point is appended again to close the loop
			// before the intervals are resized.
			var lstPt = RedistributeBorderline();
			centerBorder = new HVector();
			foreach (var pt in lstPt)
			{
				centerBorder += pt;
			}

			centerBorder /= lstPt.Count;
			var lstRet = new List<HVector>();
			foreach (var pt in lstPt)
			{
				lstRet.Add(pt + CrownRootGap * RootDirection);
			}

			lstRet.Add(lstRet[0]);
			return ResizeLoopIntervals(lstRet);
		}

		/// <summary>
		/// Subdivides each segment using SegmentIntoParts and inserts only the interior points.
		/// </summary>
		IList<HVector> ResizeLoopIntervals(IList<HVector> loopToResize)
		{
			var lstToRet = new List<HVector>(loopToResize);
			var dictIntervalsToInterpolate = new Dictionary<int, IList<HVector>>();
			for (var ind = 1; ind < loopToResize.Count; ind++)
			{
				var segNow = new LineSeg(lstToRet[ind - 1], lstToRet[ind]);
				var lstPts = SegmentIntoParts(segNow);
				if (lstPts.Count > 2)
				{
					lstPts.RemoveAt(0);
					lstPts.RemoveAt(lstPts.Count - 1);
					dictIntervalsToInterpolate.Add(ind, lstPts);
				}
			}

			// Inserting from the highest index down keeps each stored index valid; ascending
			// insertion would shift the later positions.
			foreach (var ind in from key in dictIntervalsToInterpolate.Keys
								orderby key descending
								select key)
			{
				lstToRet.InsertRange(ind, dictIntervalsToInterpolate[ind]);
			}

			return lstToRet;
		}

		/// <summary>
		/// Gets the plane perpendicular to the root direction that bounds the root.
		/// </summary>
		/// <param name="centerGiven"></param>
		/// <param name="radRoot"></param>
		/// <returns></returns>
		Plane GetRootBottomPlane(HVector centerGiven, out double radRoot)
		{
			// Example: a smallest flattened distance of 4 gives radRoot 1. With a gap of 0.3 the
			// floor is 0.9, so radRoot stays 1. The cap is 2.5 - 0.3 = 2.2, so the plane sits 1
			// below the lowest border point.
			var plnFlatten = new Plane(RootDirection, centerGiven);
			var indRef = GetLowestPtFromBorder();
			radRoot = RatioLengthAdjustmentOverRootRadius * borderToTrim.Select(pt => (plnFlatten.Project(pt) - centerGiven).Length).Min();
			if (radRoot < DepthToTrimDefault * CrownRootGap)
			{
				radRoot = DepthToTrimDefault * CrownRootGap;
			}

			// Only the plane offset is capped. The radRoot returned through out keeps its uncapped
			// value for sizing the rim.
			return new Plane(RootDirection, borderToTrim[indRef] + (radRoot > MaximalRootLength - CrownRootGap ? MaximalRootLength - CrownRootGap : radRoot) * RootDirection);
		}

		/// <summary>
		/// Always returns at least Org and Dest. Points advance from Org in steps of
		/// 0.8*CrownRootGap along Direction until the last one is within CrownRootGap of Dest. For
		/// example, a length of 1 with a gap of 0.3 gives points at 0, 0.24, 0.48, 0.72 and then
		/// Dest.
		/// </summary>
		internal IList<HVector> SegmentIntoParts(LineSeg headAndTail)
		{
			var ptsToRet = new List<HVector>();
			var ptStep = 0.8 * CrownRootGap * headAndTail.Direction;
			ptsToRet.Add(headAndTail.Org);
			while ((ptsToRet.Last() - headAndTail.Dest).Length > CrownRootGap)
			{
				ptsToRet.Add(ptsToRet.Last() + ptStep);
			}

			ptsToRet.Add(headAndTail.Dest);
			return ptsToRet;
		}

		internal IMesh ApplyRoot(int numPts = -1)
		{
			// With no border, the root mesh is empty and the crown mesh object itself is returned.
			var meshRoot = GetRootMesh_RedistributedTs(numPts);
			if (meshRoot.NumOfTriangles == 0)
			{
				return toothOrg;
			}
			meshRoot.EnterEditMode();
			// The crown triangles are appended after the root triangles, so the indices of the
			// root part come first.
			for (uint ind = 0; ind < toothOrg.NumOfTriangles; ind++)
			{
				meshRoot.AddTriangle(toothOrg[ind, 0], toothOrg[ind, 1], toothOrg[ind, 2]);
			}
			meshRoot.Close();
			return meshRoot;
		}

		/// <summary>
		/// Trims margin where the tooth crown on root side extends too far.
		/// </summary>
		/// <param name="depthToPropagate">The number of topological levels to propagate when trimming each margin vertex.</param>
		/// <param name="numRepeat">The number of times to repeat the trimming in case of consecutive trimmings are desired.</param>
		public void TrimToothRootMargin(int depthToPropagate = -1, int numRepeat = 0)
		{
			// The margin indices are computed once and reused for every repeat. The outer loop
			// runs numRepeat + 1 times.
			if (depthToPropagate < 0)
			{
				depthToPropagate = DepthToTrimDefault;
			}

			var indMargin = GetIndicesOfVertOnBorder();
			var numOfRuns = 0;
			do
			{
				foreach (var indVert in indMargin)
				{
					var dictPropagated = VertexProcessor.PropagateVerticesOfInterest(toothWithRoot, indVert, depthToPropagate);
					// Neighbourhood levels are processed from the deepest down to level 0, with
					// weight 1/depth (1 at depth 0). For depth 3, the levels get weights 1/3, 1/2,
					// 1 and 1.
					var depthCurr = depthToPropagate;
					do
					{
						foreach (var indVertToTrim in new List<uint>(from kvp in dictPropagated
																	  where kvp.Value == depthCurr
																	  select kvp.Key))
						{
							double coef = 1;
							if (depthCurr != 0)
							{
								coef = 1.0 / depthCurr;
							}
							verticesToTrim.ApplyFunctionOnVertex(indVertToTrim, null, coef);
						}
					} while (--depthCurr >= 0);
				}
			} while (++numOfRuns <= numRepeat);
		}

		/// <summary>
		/// Builds mesh based on adjusted vertices.
		/// </summary>
		/// <returns></returns>
		public IMesh BuildMeshWithAdjustedVertices()
		{
			// Small openings left by the moved vertices are closed by FillOpenings.
			var meshModifed = verticesToTrim.BuildMeshFromProcessedVertices();
			FillOpenings(ref meshModifed);
			return meshModifed;
		}

		internal IMesh GetTrimmedTooth(int depthGiven = -1)
		{
			// Re-creating the processor discards earlier adjustments, so repeated calls do not
			// compound. A depth-1 pass follows the main pass.
			InitializeListOfVerticesToTrim();
			TrimToothRootMargin(depthGiven, 0);
			TrimToothRootMargin(1, 0);
			return BuildMeshWithAdjustedVertices();
		}

		public IList<IPolyline2> GetTrimmedGingivalLine(int depthGiven = -1)
		{
			// The same trimming as in GetTrimmedTooth is applied, and then the adjusted positions
			// of the border vertices are read back as one loop.
			InitializeListOfVerticesToTrim();
			TrimToothRootMargin(depthGiven, 0);
			TrimToothRootMargin(1, 0);
			var indBorderNow = GetIndicesOfVertOnBorder();
			var polyFactory = new PolylineFactory(ToothWithRootUntrimmed.ExtendBox, ToothWithRootUntrimmed.Epsilon);
			if (indBorderNow.Count != 0)
			{
				polyFactory.AddLoop((from ind in indBorderNow
									 select verticesToTrim[ind]).ToList());
			}
			return polyFactory.Close();
		}

		public IMesh GetDrillingObject(double ratioShorterRootLength = 1.5)
		{
			// Example: a shortest border-to-plane distance of 2 gives a short length of 1.6, and
			// with the default ratio the apex lies 2.4 from the centre, against RootDirection.
			var lenRoot = ratioShorterRootLength * GetShortRootLengthFromFlattenedCentre();
			var ptRootEnd = centerFlattenedBorder - lenRoot * RootDirection;
			var meshToRet = MeshFactory.MakeMesh(new BoundingBox(ActiveBorder), Criteria.MeshConstructionTolerance);
			for (var ind = 1; ind < ActiveBorder.Count; ind++)
			{
				// Each border segment forms one triangle with the apex, giving a cone-like fan
				// over the border.
				meshToRet.AddTriangle(ActiveBorder[ind - 1], ptRootEnd, ActiveBorder[ind]);
			}
			meshToRet.Close();
			return meshToRet;
		}

		public IMesh GetTrimmedCrownAndRoot(out IMesh meshCrown, out IMesh meshRoot, double ratioGingivalCorrespondence = -1, int depthGiven = -1, bool toOutputShorterRoot = true)
		{
			if (ratioGingivalCorrespondence < 0)
			{
				ratioGingivalCorrespondence = RatioOfGingivalLineCorrespondence;
			}

			// The margin indices are taken from the untrimmed border mapping before trimming, and
			// trimming keeps vertex indices.
			var indMargin = GetIndicesOfVertOnBorder();
			var meshTrimmed = GetTrimmedTooth(depthGiven);
			var indStart = meshTrimmed.NumOfPoints == 0 ? 1 : meshTrimmed.PointSet.FindClosestIndexToPt((float)centerFlattenedBorder.X, (float)centerFlattenedBorder.Y, (float)centerFlattenedBorder.Z);
			// The root build puts a vertex at the centre on the bottom plane. If the nearest
			// vertex is not there within precision, the whole mesh is returned as crown with an
			// empty root.
			if (indStart > meshTrimmed.NumOfPoints || (meshTrimmed[indStart] - centerFlattenedBorder).Length > Criteria.Precision)
			{
				meshCrown = meshTrimmed;
				meshRoot = MeshFactory.MakeMesh(meshTrimmed.ExtendBox, 0);
				meshRoot.Close();
				return meshTrimmed;
			}
			var setIndsCrown = new SortedSet<uint>();
			setIndsCrown.Add(indStart);
			var setIndNow = new SortedSet<uint>();
			setIndNow.UnionWith(setIndsCrown);
			var ind = 0;
			// The region grows one neighbourhood ring per round from the bottom-centre vertex.
			// Margin vertices join the region but are removed from the frontier, so growth does
			// not pass through them. Growth stops when the frontier empties or more than the ratio
			// of margin vertices has been reached.
			while (setIndNow.Count != 0 && ind++ < MaxLoopCount)
			{
				var indsEnlarged = new SortedSet<uint>();
				foreach (var indVert in setIndNow)
				{
					indsEnlarged.UnionWith(VertexProcessor.PropagateVerticesOfInterest(meshTrimmed, indVert, 1).Keys);
				}
				setIndNow = new SortedSet<uint>(indsEnlarged.Except(setIndsCrown));
				setIndNow.ExceptWith(indMargin);
				setIndsCrown.UnionWith(indsEnlarged);
				if (setIndsCrown.Intersect(indMargin).Count() > ratioGingivalCorrespondence * indMargin.Count)
				{
					break;
				}
			}

			// Reached when the round limit ends the loop, or when the break happens on the final
			// allowed round.
			if (ind >= MaxLoopCount)
			{
				throw new Exception("Unable to separate crown and root after maximal number of loops run");
			}

			// The margin vertices are removed first, so triangles touching only margin vertices
			// stay out of the grown set.
			setIndsCrown.ExceptWith(indMargin);
			var setIndsRoot = new SortedSet<uint>();
			foreach (var indVert in setIndsCrown)
			{
				setIndsRoot.UnionWith(meshTrimmed.ReverseLookup[(int)indVert]);
			}

			meshCrown = MeshFactory.MakeMesh(meshTrimmed.ExtendBox, 0);
			meshRoot = MeshFactory.MakeMesh(meshTrimmed.ExtendBox, 0);
			// Triangles incident to the vertices grown from the bottom centre go to meshRoot; all
			// others go to meshCrown.
			for (uint indTri = 0; indTri < meshTrimmed.NumOfTriangles; indTri++)
			{
				if (setIndsRoot.Contains(indTri))
				{
					meshRoot.AddTriangle(meshTrimmed[indTri, 0], meshTrimmed[indTri, 1], meshTrimmed[indTri, 2]);
				}
				else
				{
					meshCrown.AddTriangle(meshTrimmed[indTri, 0], meshTrimmed[indTri, 1], meshTrimmed[indTri, 2]);
				}
			}
			meshRoot.Close();
			meshCrown.Close();
			// Only the returned mesh is cut, by intersecting it with a plane mesh at the short
			// root length below the centre. meshCrown and meshRoot stay uncut.
			if (toOutputShorterRoot && ActiveBorder.Count != 0)
			{
				var plnRootCut = new Plane(RootDirection, centerFlattenedBorder - GetShortRootLengthFromFlattenedCentre() * RootDirection);
				var boxPlane = meshTrimmed.ExtendBox.Clone() as BoundingBox;
				boxPlane.Center = plnRootCut.Project(meshTrimmed.ExtendBox.Center);
				var meshClipper = MeshFactory.GeneratePlaneMesh(plnRootCut, boxPlane, CrownRootGap * 10);
				return (new BooleanOp(meshTrimmed, meshClipper)).Intersection(new XForm(), new XForm());
			}

			return meshTrimmed;
		}

		/// <summary>
		/// Returns 0.8 times the smallest absolute distance from a border point to the plane
		/// through the centre perpendicular to the root.
		/// </summary>
		double GetShortRootLengthFromFlattenedCentre()
		{
			var plnRoot = new Plane(RootDirection, centerFlattenedBorder);
			if (ActiveBorder.Count == 0)
			{
				return 0;
			}

			var lenCorrection = ActiveBorder.Select(pt => Math.Abs(plnRoot.DistanceTo(pt))).Min();
			return 0.8 * lenCorrection;
		}

		/// <summary>
		/// Returns the mean included angle between the vertex normal and the normals of the
		/// vertices up to three levels away, excluding the vertex itself.
		/// </summary>
		static double GetAverageAngleDiffAtVertex(IMesh meshTarget, uint indVert)
		{
			var dictVertDepth = VertexProcessor.PropagateVerticesOfInterest(meshTarget, indVert, 3);
			var nmlVert = meshTarget.VertexNormal(indVert);
			var angDiff = 0d;
			foreach (var kvp in dictVertDepth)
			{
				if (kvp.Key == indVert)
				{
					continue;
				}

				angDiff += nmlVert.IncludedAngle(meshTarget.VertexNormal(kvp.Key));
			}
			angDiff /= dictVertDepth.Count - 1;
			return angDiff;
		}

		/// <summary>
		/// Each vertex's normal-variation score is clustered into up to three groups. The triangles
		/// around the vertices of the first returned group are collected.
		/// </summary>
		internal static ICollection<uint> GetSmoothTriangleIndices(IMesh meshTarget)
		{
			var indsToRet = new SortedSet<uint>();
			var lstAvgAngDiff = new List<double>();
			for (uint ind = 0; ind < meshTarget.NumOfPoints; ind++)
			{
				lstAvgAngDiff.Add(GetAverageAngleDiffAtVertex(meshTarget, ind));
			}

			var depthMaximal = 3;
			var centers = ClusteringTool.MeanClustering(lstAvgAngDiff, depthMaximal);
			var inds = ClusteringTool.DistributeAccordingToClusterCenters(lstAvgAngDiff, centers)[0];
			foreach (var indVertToGet in inds)
			{
				var indTri = meshTarget.ReverseLookup[indVertToGet];
				indsToRet.UnionWith(indTri);
			}

			return indsToRet;
		}

		/// <summary>
		/// Builds a cylinder of the given radius along dirPillar, spanning the mesh's extent in
		/// that direction. Step s reaches angle (s+1)*5 degrees, and each step adds two side
		/// triangles, plus a fan triangle at the Org end when withCover is set.
		/// </summary>
		internal IMesh GetPillarMesh(HVector dirPillar, double radiusPillar, bool withCover = false)
		{
			var rngPillar = MeshAndPolylineTool.GetRangeAlongDirection(toothOrg, dirPillar);
			var ptGenerator = HVector.GetOrthoDirs(dirPillar).Item1;
			var meshToRet = MeshFactory.MakeMesh(toothOrg.ExtendBox, 0);
			var numOfStep = 360.0 / 5;
			var ptLast = rngPillar.Org + radiusPillar * ptGenerator;
			var vecAxis = rngPillar.Dest - rngPillar.Org;
			for (double step = 0; step <= numOfStep; step++)
			{
				var angToReach = (step + 1) / numOfStep * 2 * Math.PI;
				var ptCurrent = rngPillar.Org + radiusPillar * (XForm.Rotate(dirPillar, angToReach) * ptGenerator);
				meshToRet.AddTriangle(ptLast, ptCurrent, ptLast + vecAxis);
				meshToRet.AddTriangle(ptCurrent, ptCurrent + vecAxis, ptLast + vecAxis);
				if (withCover)
				{
					meshToRet.AddTriangle(rngPillar.Org, ptCurrent, ptLast);
				}

				ptLast = ptCurrent;
			}
			meshToRet.Close();
			return meshToRet;
		}

		internal double GetPillarRadius(out IMesh meshAccounted, double ratioReduction)
		{
			// The radius is the mean distance from the centres of the smooth triangles of a
			// reduced mesh to the axis through the box centre along RootDirection. Those triangles
			// are returned for registration.
			var meshReduced = EdgeContraction.MeshReduction(toothOrg, ratioReduction, 0.001);
			var lineAxis = new Line(toothOrg.ExtendBox.Center, RootDirection);
			var indsAccount = GetSmoothTriangleIndices(meshReduced);
			var radiusAccounted = 0d;
			meshAccounted = MeshFactory.MakeMesh(meshReduced.ExtendBox, 0);
			foreach (var indTri in indsAccount)
			{
				meshAccounted.AddTriangle(meshReduced[indTri, 0], meshReduced[indTri, 1], meshReduced[indTri, 2]);
				radiusAccounted += lineAxis.DistanceTo(meshReduced.GetTriCenter(indTri));
			}

			meshAccounted.Close();
			radiusAccounted /= indsAccount.Count;
			return radiusAccounted;
		}

		void CorrectRootDirectionWithPillarFitting()
		{
			// A zero direction means there is no border, so there is nothing to correct.
			var dirGood = RootDirection;
			if (dirGood.Length == 0)
			{
				return;
			}
			var midMesh = GetPillarMesh(RootDirection, GetPillarRadius(out var meshPartGoodShape, RatioAutoCorrectReduction));
			// The smooth patch is registered against the fitted cylinder, and the inverse
			// transform is applied to the direction.
			var xfm = (new RegistUnit(meshPartGoodShape, midMesh)).IterativeClosestPt().GetNonOrthonormalInverse();
			// Summing the transformed and original unit directions and normalising blends the two
			// halfway.
			dirRoot = (xfm * RootDirection.Normal + RootDirection.Normal).Normal;
		}

		/// <summary>
		/// The target count is ratioNumPts times the point count, one fewer for loops. The target
		/// interval is the total length divided by that count.
		/// </summary>
		internal static IList<HVector> RedistributePolyline(IPolyline2 polyToAdjust, double ratioNumPts)
		{
			var numPts = (int)(ratioNumPts * polyToAdjust.Count);
			if (polyToAdjust.IsLooped)
			{
				numPts--;
			}

			var intLengthAvg = polyToAdjust.Length / numPts;
			var lstInts = new List<double>();
			lstInts.Add(0);
			for (var ind = 1; ind < polyToAdjust.Count && intLengthAvg > 0; ind++)
			{
				var lenNow = GetPolylineIntervalLength(polyToAdjust, lstInts.Last(), ind);
				// When the length since the last cut passes the target, a cut is placed inside
				// segment ind-1..ind at ind - overshoot/segmentLength. The same vertex is then
				// checked again. Example: unit segments with a target of 1.5 cut at t = 2 - 0.5 =
				// 1.5.
				if (lenNow > intLengthAvg)
				{
					var lenGround = GetPolylineIntervalLength(polyToAdjust, ind - 1, ind);
					var coef = (lenNow - intLengthAvg) / lenGround;
					lstInts.Add(ind - coef);
					ind--;
				}
			}

			// The final parameter always ends at the last vertex.
			if (lstInts.Last() != polyToAdjust.Count - 1)
			{
				lstInts.Add(polyToAdjust.Count - 1);
			}

			return (from t in lstInts
					select GetPositionOnPolyline(polyToAdjust, t)).ToList();
		}


		/// <summary>
		/// Sums the distance from the interpolated start point, through the vertices strictly
		/// between the two parameters, to the interpolated end point. Example: 1.5 to 3 passes
		/// through vertex 2.
		/// </summary>
		internal static double GetPolylineIntervalLength(IPolyline2 polyTarget, double tStart, double tEnd)
		{
			var lstPt = new List<HVector>();
			for (var ind = 0; ind < polyTarget.Count; ind++)
			{
				if ((tStart - ind) * (tEnd - ind) < 0)
				{
					lstPt.Add(polyTarget[ind]);
				}
			}

			var lstEnd = new HVector[2] { GetPositionOnPolyline(polyTarget, tStart), GetPositionOnPolyline(polyTarget, tEnd) };
			if (tEnd < tStart)
			{
				lstEnd = lstEnd.AsEnumerable().Reverse().ToArray();
			}

			lstPt.Insert(0, lstEnd[0]);
			lstPt.Add(lstEnd[1]);
			var lenToRet = 0d;
			for (var ind = 1; ind < lstPt.Count; ind++)
			{
				lenToRet += (lstPt[ind] - lstPt[ind - 1]).Length;
			}

			// With tEnd before tStart, the complement of the total length is returned, so the
			// interval wraps around the loop.
			if (tEnd < tStart)
			{
				lenToRet = polyTarget.Length - lenToRet;
			}

			return lenToRet;
		}

		internal static double GetTOnLineSeg(LineSeg segToCorrespond, HVector ptTarget)
		{
			// Gives 0 at Org and 1 at Dest, and values outside that range for points beyond the
			// ends.
			return segToCorrespond.Direction.Dot(ptTarget - segToCorrespond.Org) / segToCorrespond.Length;
		}

		#region scheme 2.2
		internal static HVector GetPositionOnPolyline(IPolyline2 polyTarget, double t)
		{
			// Out-of-range t yields the zero vector. Example: t = 2.25 lies a quarter of the way
			// from vertex 2 to vertex 3.
			if (t < 0 || t >= polyTarget.Count)
			{
				return new HVector();
			}
			var ind = (int)t;
			// The modulo makes the last vertex's segment wrap to vertex 0.
			var segCurr = new LineSeg(polyTarget[ind], polyTarget[(ind + 1) % polyTarget.Count]);
			return segCurr.Org + ((t - ind) * segCurr.Length) * segCurr.Direction;
		}

		HVector GetPointOnActiveBorder(double t)
		{
			return GetPositionOnPolyline(ActiveBorder, t);
		}

		/// <summary>
		/// Returns the polyline parameters (segment index plus fraction) of the plane crossings, in
		/// ascending order. A crossing at a vertex produces equal values from both segments, and
		/// the sorted set keeps one.
		/// </summary>
		IList<double> GetBorderIntersectionTsWithPlane(Plane plnTarget)
		{
			var tSet = new SortedSet<double>();
			for (var ind = 0; ind < borderToTrim.Count - 1; ind++)
			{
				var segCurr = new LineSeg(borderToTrim[ind], borderToTrim[ind + 1]);
				if (plnTarget.DistanceTo(segCurr.Org) * plnTarget.DistanceTo(segCurr.Dest) <= 0)
				{
					var ptInt = plnTarget.Intersect(segCurr.UnderlyingLine);
					var t = GetTOnLineSeg(segCurr, ptInt);
					tSet.Add(ind + t);
				}
			}

			return tSet.ToList();
		}
		/// <summary>
		/// Gets all intersection Ts expressed in polyline. the sorting always starts from root direction, the plane stretching all intersections by default
		/// in parallel to root direction. The Ts go along how the sampling curve on the split plane is defined.
		/// Note, the Ts are pairs ([i].First, [i].Last). 
		/// </summary>
		/// <param name="numPts"></param>
		/// <returns></returns>
		IList<double>[] CollectFullBorderIntersectionTs(int numPts = -1)
		{
			// With no border, this returns no lists. An odd count is raised by one, so half as
			// many planes give numPts half-plane lists.
			if (borderToTrim == null)
			{
				return new List<double>[0];
			}

			if (numPts < 0)
			{
				numPts = (int)(borderToTrim.Length / CrownRootGap);
			}

			if (numPts % 2 == 1)
			{
				numPts++;
			}

			var plnStretched = new Plane(RootDirection, centerFlattenedBorder);
			var dirBorder = borderToTrim.Normal;
			// Only the component along the root is kept, so the rotation axis is parallel to
			// RootDirection, with its sign taken from the border normal.
			dirBorder = dirBorder.Dot(RootDirection) * RootDirection;
			var dirStart = dirBorder.Normal;
			var ptToProjection = plnStretched.Project(GetPointOnActiveBorder(DefaultPrecision)) - centerFlattenedBorder;
			var startOfSampling = ptToProjection.Normal;
			var lstsList = new List<List<double>>[2] { new List<List<double>>(), new List<List<double>>() };
			// Each plane contains the root axis and is turned by 2*pi/numPts per step. For numPts
			// 8, planes at 0, 45, 90 and 135 degrees give lists for 0 to 135 degrees, then for 180
			// to 315 degrees, going round the full circle.
			for (double step = 0; step < numPts / 2; step++)
			{
				var dirCurrrent = XForm.Rotate(dirStart, step * 2 * Math.PI / numPts) * startOfSampling;
				var plnCurr =  new Plane(RootDirection.Cross(dirCurrrent), centerFlattenedBorder);
				var intsTcur = GetBorderIntersectionTsWithPlane(plnCurr);
				var doubleBuffer = new List<double>[2] { new List<double>(), new List<double>() };
				foreach (var t in intsTcur)
				{
					var ptCurrInt = GetPointOnActiveBorder(t);
					// The crossings are split by the side of the centre they fall on along the
					// current direction, which forms the two half-planes.
					if (dirCurrrent.Dot(ptCurrInt - centerFlattenedBorder) >= 0)
					{
						doubleBuffer[0].Add(t);
					}
					else
					{
						doubleBuffer[1].Add(t);
					}
				}
				for (var indList = 0; indList < 2; indList++)
				{
					lstsList[indList].Add(doubleBuffer[indList]);
				}
			}

			var lstToRet = new List<List<double>>(lstsList[0]);
            lstToRet.AddRange(lstsList[1]);

            return lstToRet.ToArray();
		}

		/// <summary>
		/// Gets all redistributed Ts in polyline by gingival line.
		/// In specific, if all Int_Ts are sampled, they are stored as a [numPts, 2] matrix, with [:, 0] and [:, 1] being interleaving. (Due to involving a subset of planes). And the root direction
		/// as well as the center of the full gingival line are employed to filter.
		/// </summary>
		/// <param name="numPts"></param>
		/// <returns></returns>
		internal IList<double> GetRedistributedBorderTs(int numPts = -1)
		{
			// With normal -RootDirection, the smallest signed distance picks the crossing furthest
			// along the root in each half-plane. Empty half-planes are skipped, so fewer than
			// numPts values can come back.
			var lstTs = new List<double>();
			var plnCenter = new Plane(-RootDirection, centerFlattenedBorder);
			foreach (var t in CollectFullBorderIntersectionTs(numPts))
			{
				if (t.Count == 0)
				{
					continue;
				}

				var seqOrder = from t0 in t
							   orderby plnCenter.DistanceTo(GetPointOnActiveBorder(t0))
							   select t0;
				lstTs.Add(seqOrder.ElementAt(0));
			}

			return lstTs;
		}
		/// <summary>
		/// Adjusts the border point given its t on meeting the orthogonal of gingival line correspondence.
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		internal HVector AdjustBorderPtOnCrownToRoot(double t)
		{
			// Shifts the border point by CrownRootGap along the root, giving the root-side edge of
			// the gap band.
			return GetPointOnActiveBorder(t) + CrownRootGap * RootDirection;
		}

		internal static IDictionary<int, double> AddPosIndexToTs(IList<double> tsDistributed)
		{
			// The keys rotate positions so that the smallest t gets key 0. Example: [5.2, 7.1,
			// 0.3, 2.8] gives keys 2, 3, 0, 1.
			var indBase = tsDistributed.ToList().FindIndex(t => t == tsDistributed.Min());
			var dictToRet = new Dictionary<int, double>();
			for (var ind = 0; ind < tsDistributed.Count; ind++)
			{
				dictToRet.Add((ind - indBase + tsDistributed.Count) % tsDistributed.Count, tsDistributed[ind]);
			}

			return dictToRet;
		}

		internal static IList<double> ProcessRedistributedTs(IList<double> tsDistributed)
		{
			if (tsDistributed.Count == 0)
			{
				return new List<double>();
			}

			var dictIndVertOrg = AddPosIndexToTs(tsDistributed);
			var seqOrdered = (from kvp in dictIndVertOrg
							  orderby kvp.Value
							  select kvp).ToList();
			var dictToDelete = new Dictionary<int, double>();
			// A key is dropped when the entry ranked at that key's position by value has a key
			// other than that position or the one before it. Example: values by key [0.3, 5.2,
			// 2.8, 7.1] lose key 1 (5.2), leaving 0.3, 2.8 and 7.1.
			for (var ind = 0; ind < dictIndVertOrg.Count; ind++)
			{
				if (ind != seqOrdered[ind].Key)
				{
					if (ind - 1 != seqOrdered[ind].Key)
					{
						dictToDelete.Add(ind, dictIndVertOrg[ind]);
					}
				}
			}

			foreach (var ind in dictToDelete.Keys)
			{
				dictIndVertOrg.Remove(ind);
			}


			return dictIndVertOrg.Values.ToList();
		}

		/// <summary>
		/// The mesh is edited in place. Contours of at most MaxNumOfPtsForOpeningFilling points are
		/// closed. A three- or four-point contour gets the single triangle (2,1,0), wound opposite
		/// to the contour order.
		/// </summary>
		internal static void FillOpenings(ref IMesh meshToFill)
		{
			var lstPoly = new MeshDiagnosis(meshToFill).GetBadContour();
			meshToFill.EnterEditMode();
			foreach (var poly in lstPoly)
			{
				if (poly.Count <= MaxNumOfPtsForOpeningFilling)
				{
					var numOfPts = poly.Count;
					for (var ind = 0; ind < numOfPts - 2; ind += 2)
					{
						meshToFill.AddTriangle(poly[(ind + 2) % numOfPts], poly[(ind + 1) % numOfPts], poly[ind % numOfPts]);
					}
				}
			}
			meshToFill.Close();
		}

		internal IMesh MeshCrownRootGap(IList<double> ts, out IList<HVector> polyRootSide)
		{
			// Requires at least one t. indStart carries over between iterations, so each span of
			// original border vertices continues where the last one ended.
			var meshToRet = MeshFactory.MakeMesh(new BoundingBox((ActiveBorder)), Criteria.DentalModelTolerance);
			var indStart = (int)ts[0];
			polyRootSide = new List<HVector>();
			for (var ind = 1; ind <= ts.Count; ind++)
			{
				var tPair = new double[2] { ts[ind - 1], ts[ind % ts.Count] };
				var seg = new LineSeg(AdjustBorderPtOnCrownToRoot(tPair[0]), AdjustBorderPtOnCrownToRoot(tPair[1]));
				var divsCrown = SegmentIntoParts(seg);
				var indEnd = (int)tPair[1];
				var lstMid = new List<HVector>();
				lstMid.Add(ActiveBorder[indStart]);
				// Walks forward with wraparound from the current vertex to the segment of the next
				// t, collecting the crown-side edge of the strip.
				while (indStart != indEnd)
				{
					indStart = (indStart + 1) % ActiveBorder.Count;
					lstMid.Add(ActiveBorder[indStart]);
				}

				MeshFactory.AddTriangleStrip(meshToRet, divsCrown, lstMid);
				// Each piece's first point is skipped, so consecutive pieces join without
				// duplicates into the root-side loop.
				for (var indRoot = 1; indRoot < divsCrown.Count; indRoot++)
				{
					polyRootSide.Add(divsCrown[indRoot]);
				}
			}
			meshToRet.Close();
			return meshToRet;
		}

		/// <summary>
		/// Generates root mesh by margin gingival line. Interpolation when ill-posed.
		/// </summary>
		/// <param name="numPts"></param>
		/// <returns></returns>
		internal IMesh GetRootMesh_RedistributedTs(int numPts = -1)
		{
			// With no border, this returns an empty closed mesh, which makes ApplyRoot return the
			// crown unchanged.
			if (ActiveBorder == null)
			{
				var meshNoRoot = MeshFactory.MakeMesh(toothOrg.ExtendBox, 0);
				meshNoRoot.Close();
				return meshNoRoot;
			}
			var plnRootBottom = GetRootBottomPlane(centerFlattenedBorder, out double radRoot);
			// Moving the centre onto the bottom plane changes the shared state, so later methods
			// (the drilling object and the crown/root split) use this projected centre.
			centerFlattenedBorder = plnRootBottom.Project(centerFlattenedBorder);
			var tsToUse = ProcessRedistributedTs(GetRedistributedBorderTs(numPts));
			var crownMesh = MeshCrownRootGap(tsToUse, out var polyRootSide);
			crownMesh.EnterEditMode();
			// The root-side points are flattened onto the bottom plane and turned into unit
			// directions from the centre. Scaling them by radRoot gives the rim.
			var polyOnRoot = polyRootSide.Select(pt => plnRootBottom.Project(pt)).ToList();
			polyOnRoot = (from pt in polyOnRoot
						  select (pt - centerFlattenedBorder).Normal).ToList();
			var endRim = (from pt in polyOnRoot
						  select centerFlattenedBorder + radRoot * pt).ToList();

			// Starting from the last point closes the loop on the first iteration.
			var ptStartRoot = polyRootSide.Last();
			var ptStartRim = endRim.Last();
			for (var ind = 0; ind < polyRootSide.Count; ind++)
			{
				var ptRoot = polyRootSide[ind];
				var ptRim = endRim[ind];
				// For each consecutive pair of points, one strip fills a wedge of the bottom disc
				// from the centre to the rim, and another fills the wall from the rim up to the
				// root-side edge of the gap band.
				MeshFactory.AddTriangleStrip(crownMesh, SegmentIntoParts(new LineSeg(centerFlattenedBorder, ptRim)), SegmentIntoParts(new LineSeg(centerFlattenedBorder, ptStartRim)));
				MeshFactory.AddTriangleStrip(crownMesh, SegmentIntoParts(new LineSeg(ptRim, ptRoot)), SegmentIntoParts(new LineSeg(ptStartRim, ptStartRoot)));
				ptStartRoot = ptRoot;
				ptStartRim = ptRim;
			}

			crownMesh.Close();
			return crownMesh;
		}
		#endregion scheme 2.2
	}
}
