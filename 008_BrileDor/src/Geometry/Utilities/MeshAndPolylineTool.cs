/*
 * Static helpers that measure, reshape and assemble triangle meshes and point polylines. The range
 * queries find the lowest and highest transformed vertices against a plane through the transformed
 * bounding-box centre, and GetRangeAlongDirection turns that index pair into a segment. The
 * convex-boundary routines first flatten the points onto a plane. GetTightestConvexPoly then
 * repeatedly calls GetNextIndexToFormConvexBoundary, which tests candidate edges with planes from
 * GetSegmentPlane. Strip triangulation applies a TriangleListGeneratingFunc, such as the
 * closer-point zipper, to each consecutive pair of polylines. The mesh builders copy triangles
 * into meshes from MeshFactory and call Close once all triangles are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Utilities
{
    public class MeshAndPolylineTool
    {
        /// <summary>
        /// Returns {lowest, highest} vertex index by signed distance to a plane with normal
        /// dirAlong through the transformed box centre. Both slots start at vertex 0, which is why
        /// the scan begins at 1. Ties keep the earlier index, and a mesh with no points yields {0,
        /// 0}.
        /// </summary>
        public static uint[]  GetExtremeVertexIndicesAlongDirection(IMesh meshTarget, HVector dirAlong, XForm matCurrent=null)
        {
            if (matCurrent == null)
                matCurrent = new XForm();

            HVector centerTooth = matCurrent * meshTarget.ExtendBox.Center;
            Plane pln = new Plane(dirAlong, centerTooth);
            uint[] targetPair = new uint[2];
            for (uint i = 1; i < meshTarget.NumOfPoints; i++)
            {
                HVector pt = matCurrent * meshTarget[i];
                if (pln.DistanceTo(pt) > pln.DistanceTo(matCurrent*meshTarget[targetPair[1]]))
                {
                    targetPair[1] = i;
                }
                if (pln.DistanceTo(pt) < pln.DistanceTo(matCurrent * meshTarget[targetPair[0]]))
                {
                    targetPair[0] = i;
                }
            }
            return targetPair;
        }

        public static LineSeg GetRangeAlongDirection(IMesh meshTarget, HVector dirAlong, XForm matCurrent=null)
        {
            if (matCurrent == null)
                matCurrent = new XForm();
            // The direction is normalised here so that the dot products below are true lengths
            // along it.
            var dirTarget = dirAlong.Normal;
            HVector centerTooth = matCurrent * meshTarget.ExtendBox.Center;
            var distAlongArr = GetExtremeVertexIndicesAlongDirection(meshTarget, dirAlong, matCurrent).Select(ind => dirTarget.Dot(matCurrent*meshTarget[ind] - centerTooth) ).ToArray();
            // Slot 0 holds the minimum, so the segment runs from low to high. Example: with the
            // centre at the origin, dirAlong (0,0,2) becomes (0,0,1), and extremes at z = -3 and z
            // = 5 give the segment from (0,0,-3) to (0,0,5).
            return new LineSeg(centerTooth + distAlongArr[0] * dirTarget, centerTooth + distAlongArr[1] * dirTarget);
        }

        public static HVector GetWeightedAvgNormal(IMesh modTarget)
        {
            HVector ans = new HVector();
            for (uint i=0; i < modTarget.NumOfTriangles; i++)
            {
                HVector pt0 = modTarget[i, 0];
                HVector pt1 = modTarget[i, 1];
                HVector pt2 = modTarget[i, 2];
                // (p1 - p0) x (p2 - p1) equals (p1 - p0) x (p2 - p0), whose length is twice the
                // triangle area. Larger triangles therefore weigh more in the sum, and each
                // triangle's winding sets its sign.
                ans += ((pt1 - pt0).Cross(pt2 - pt1));
            }
            return ans.Normal;
        }

        /// <summary>
        /// Builds a plane that contains both the segment pt1-pt2 and the direction dirExtend,
        /// passing through the segment midpoint. The projection step assumes dirExtend has unit
        /// length. Example: pt1 (0,0,0), pt2 (2,0,1) and dirExtend (0,0,1) give the in-plane
        /// direction (1,0,0), the normal (0,-1,0) and a plane through (1,0,0.5).
        /// </summary>
        public static Plane GetSegmentPlane(HVector pt1, HVector pt2, HVector dirExtend)
        {
            HVector norPln = pt2 - pt1;
            norPln = norPln - norPln.Dot(dirExtend) * dirExtend;
            norPln = norPln.Normal;
            return new Plane(norPln.Cross(dirExtend), 0.5*(pt1 + pt2));
        }

        /// <summary>
        /// Finds an index j such that no point lies on the positive side of the plane through
        /// indStart and j, so the edge indStart-j bounds the point set. The candidate starts at the
        /// next index and jumps to the farthest outside point until none is outside. If the search
        /// does not settle, or lands on an index in indicesPresent, a fallback picks the unused
        /// index whose plane leaves the smallest total outside distance. The method returns -1
        /// unless that total is at most 0.001.
        /// </summary>
        internal static int GetNextIndexToFormConvexBoundary(int indStart, IList<HVector> ptsPoly, HVector dirRef, IList<int> indicesPresent=null)
        {
            SortedSet<int> setOfInds;
            if (indicesPresent != null)
            {
                setOfInds = new SortedSet<int>(indicesPresent);
            }
            else
            {
                setOfInds = new SortedSet<int>();
            }
            int indNext = (indStart + 1) % ptsPoly.Count;
            double distMax = 0;
            int counterMax = 0;
            Dictionary<int, double> mapDist = new Dictionary<int, double>();
            do
            {
                // Caps the search at eleven plane tests. A break leaves distMax at the previous
                // nonzero value, and the check after the loop reads that as failure.
                if (counterMax++ > 10)
                {
                    break;
                }
                distMax = 0;
                int numPtsOutside = 0;
                Plane pln = GetSegmentPlane(ptsPoly[indStart], ptsPoly[indNext], dirRef);
                // Starting at offset 1 skips indStart itself. The current candidate is also
                // skipped, since both points lie on the plane.
                for (int i = 1; i < ptsPoly.Count; i++)
                {
                    int ind = (indStart + i) % ptsPoly.Count;
                    double DistCur = pln.DistanceTo(ptsPoly[ind]);
                    if (ind != indNext)
                    {
                        if (DistCur > 0)
                            numPtsOutside++;
                        // Only strictly positive distances replace the candidate, so the loop ends
                        // once every other point is on or behind the plane.
                        if (DistCur > distMax)
                        {
                            distMax = DistCur;
                            indNext = ind;
                        }
                    }
                }
                if (!mapDist.ContainsKey(indNext))
                    mapDist.Add(indNext, distMax);
            } while (distMax != 0);

            if (distMax != 0 || setOfInds.Contains(indNext))
            {
                distMax = Double.MaxValue;
                // Offsets start at 1, so indStart is never chosen as its own successor.
                for (int i = 1; i < ptsPoly.Count; i++)
                {
                    int ind = (indStart + i) % ptsPoly.Count;
                    if (setOfInds.Contains(ind))
                        continue;

                    Plane pln = GetSegmentPlane(ptsPoly[indStart], ptsPoly[ind], dirRef);
                    double sumOutside = 0;
                    for (int i2 = 0; i2 < ptsPoly.Count; i2++)
                    {
                        if (i2 == indStart || i2 == ind)
                            continue;
                        if (pln.DistanceTo(ptsPoly[i2]) > 0)
                        {
                            sumOutside += pln.DistanceTo(ptsPoly[i2]);
                        }
                    }
                    if (sumOutside < distMax)
                    {
                        distMax = sumOutside;
                        indNext = ind;
                    }
                }
                // If every index is excluded, distMax stays at Double.MaxValue, so this also
                // returns -1.
                if (distMax > 0.001)
                    return -1;
            }
            return indNext;
        }

        /// <summary>
        /// Returns false as soon as points appear strictly on both sides. Points within
        /// Criteria.Precision of the plane count on neither side, so an empty list or all-coplanar
        /// points return true.
        /// </summary>
        internal static bool CheckIfPtsOnOneSideOfPlane(Plane plnTarget, IList<HVector> ptsToCheck)
        {
            int sumPos = 0;
            int sumNeg = 0;
            foreach (var pt in ptsToCheck)
            {
                var dist = plnTarget.DistanceTo(pt);

                if (Math.Abs(dist) < Criteria.Precision)
                    continue;
                if (dist < 0)
                    sumNeg++;
                else
                    sumPos++;
                if (sumNeg != 0 && sumPos != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Projects every point, in order, onto the plane through the first point with normal
        /// norPln. An empty list makes First() throw InvalidOperationException.
        /// </summary>
        public static IList<HVector> GetFlattenedPoly(IList<HVector> ptsPoly, HVector norPln)
        {
            List<HVector> ans = new List<HVector>();
            Plane planeRef = new Plane(norPln, ptsPoly.First());
            foreach (var pt in ptsPoly)
            {
                ans.Add(planeRef.Project(pt));
            }
            return ans;
        }
        /// <summary>
        /// Yields a flat vertex list, three entries per triangle, for the strip between two
        /// polylines.
        /// </summary>
        public delegate IList<HVector> TriangleListGeneratingFunc(IList<HVector> polyA, IList<HVector> polyB);
        /// <summary>
        /// Returns the indices of the points that bound the set once it is flattened along
        /// dirPolyOrder. The indices are sorted ascending, not in boundary-walk order.
        /// </summary>
        public static IList<int> GetTightestConvexPoly(IList<HVector> ptsOrg, HVector dirPolyOrder)
        {
            var ptsPoly = GetFlattenedPoly(ptsOrg, dirPolyOrder);
            int indStart = 0;
            // Advances the start until some point has a valid boundary successor, so the walk
            // begins on a boundary point.
            while (GetNextIndexToFormConvexBoundary(indStart, ptsPoly, dirPolyOrder) < 0)
            {
                indStart++;
            }

            List<int> indsFormConvexPoly = new List<int>();
            indsFormConvexPoly.Add(indStart);

            while (true)
            {
                // Passing the collected indices excludes them from the successor search, so each
                // step either reaches a new point or goes through the fallback.
                var indNext = GetNextIndexToFormConvexBoundary(indsFormConvexPoly.Last(), ptsPoly, dirPolyOrder, indsFormConvexPoly);
                // An index between the first two collected ones, inclusive, means the walk has
                // wrapped back to its start.
                if (indsFormConvexPoly.Count>1 && indNext >= indsFormConvexPoly[0] && indNext <= indsFormConvexPoly[1])
                {
                    break;
                }
                // More collected indices than points means the walk cannot close, so it throws
                // instead of looping forever.
                if (indsFormConvexPoly.Count > ptsPoly.Count)
                {
                    throw new Exception("Fail to assess tightest convex poly");
                }
                if (indNext < 0)
                    break;
                indsFormConvexPoly.Add(indNext);
            }
            return indsFormConvexPoly.OrderBy(ind => ind).ToList();
        }

        /// <summary>
        /// Interpreting the vertices as points on the two spline, then triangle mesh are expected
        /// to be drawn on the surface enclosed by two spline consecutively.
        /// </summary>
        /// <param name="ptsA">Vertices on spline A</param>
        /// <param name="ptsB">Vertices on spline B</param>
        public static IList<HVector> GetListOfTrianglesByConnectingTheCloser(IList<HVector> ptsA, IList<HVector> ptsB)
        {
            List<HVector> lsTriangles = new List<HVector>();

            int indA = 0;
            int indB = 0;
            // Each step advances one side and emits one triangle, so the result has
            // (|A|-1)+(|B|-1) triangles, and both lists must be non-empty. Example: 2 points on A
            // and 3 on B give 3 triangles, or 9 vertices.
            while( (indA <ptsA.Count-1 || indB < ptsB.Count - 1) )
            {
                // A side already at its last point gets distance MaxValue, so only the other side
                // can advance. Equal distances advance A.
                double distCandidate1 = double.MaxValue;
                if (indB + 1 < ptsB.Count)
                {
                    distCandidate1 = (ptsA[indA] - ptsB[indB + 1]).Length;
                }
                double distCandidate2 = double.MaxValue;
                if (indA + 1 < ptsA.Count)
                {
                    distCandidate2 = (ptsA[indA + 1] - ptsB[indB]).Length;
                }
                if (distCandidate1<distCandidate2)
                {
                    // For strips where A and B run in the same direction, both branches produce
                    // the same winding.
                    lsTriangles.Add(ptsA[indA]);
                    lsTriangles.Add(ptsB[indB+1]);
                    lsTriangles.Add(ptsB[indB]);
                    indB++;
                }
                else
                {

                    lsTriangles.Add(ptsA[indA]);
                    lsTriangles.Add(ptsA[indA + 1]);
                    lsTriangles.Add(ptsB[indB]);
                    indA++;
                }
            }
            return lsTriangles;
        }

        /// <summary>
        /// Calls funcGiven once for each consecutive pair (i-1, i), so N polylines give N-1 strips,
        /// and fewer than two give an empty list. Count and ElementAt re-enumerate polys, so a lazy
        /// sequence is evaluated repeatedly.
        /// </summary>
        public static IList<HVector> ApplyTriangleListFuncOnPolys(IEnumerable<IList<HVector>> polys, TriangleListGeneratingFunc funcGiven)
        {
            List<HVector> ptsOutput = new List<HVector>();

            for (int i = 1; i < polys.Count(); i++)
            {
                var poly0 = polys.ElementAt(i - 1);
                var poly = polys.ElementAt(i);
                ptsOutput.AddRange( funcGiven(poly0, poly));
            }
            return ptsOutput;
        }

        public static IMesh CombineMeshes(IEnumerable<IMesh> arrMesh, IEnumerable<XForm> arrMat=null, float tolerance=float.MinValue)
        {
            if (arrMesh.Count() == 0)
                return null;
            var lsNewMesh = new List<IMesh>();
            var lsNewMat = new List<XForm>();
            IMesh meshNew;
            for (int i=0; i < arrMesh.Count(); i++)
            {
                // Null and pointless meshes are dropped, but transforms are still matched by the
                // original position i. A missing or null transform entry gets a default XForm.
                if (arrMesh.ElementAt(i)!=null && arrMesh.ElementAt(i).NumOfPoints != 0)
                {
                    lsNewMesh.Add(arrMesh.ElementAt(i));
                    lsNewMat.Add(arrMat != null && i< arrMat.Count() && (arrMat.ElementAt(i) != null)? arrMat.ElementAt(i) : new XForm());
                }
            }
            if (!lsNewMesh.Any())
                return null;
            // The default float.MinValue is negative, so omitting tolerance uses the first kept
            // mesh's Tolerance.
            if (tolerance < 0)
                tolerance = lsNewMesh[0].Tolerance;
            // The new mesh is sized from the first kept mesh's untransformed box.
            meshNew = MeshFactory.MakeMesh(lsNewMesh.ElementAt(0).ExtendBox, tolerance);
            for (int j = 0; j < lsNewMesh.Count(); j++)
            {
                for (uint i = 0; i < lsNewMesh[j].NumOfTriangles; i++)
                {
                    meshNew.AddTriangle(lsNewMat[j] * lsNewMesh[j][i, 0], lsNewMat[j] * lsNewMesh[j][i, 1], lsNewMat[j] * lsNewMesh[j][i, 2]);
                }
            }
            // Close runs only after the triangles of every kept mesh have been added.
            meshNew.Close();
            return meshNew;
        }

        public static IMesh TransformMesh(IMesh target, XForm matApply)
        {
            if (target == null)
                return null;
            // Reuses the source's untransformed box and its Epsilon. Each triangle is copied with
            // its vertices multiplied by matApply, and target is only read.
            IMesh meshNew = MeshFactory.MakeMesh(target.ExtendBox, target.Epsilon);
            for (uint i = 0; i < target.NumOfTriangles; i++)
            {
                meshNew.AddTriangle(matApply*target[i, 0], matApply * target[i, 1], matApply * target[i, 2]);
            }
            meshNew.Close();
            return meshNew;
        }

        public static IMesh CreateEmptyMesh()
        {
            // Closes a mesh that has a default box, zero tolerance and no triangles.
            var ans = MeshFactory.MakeMesh(new BoundingBox(), 0f);
            ans.Close();
            return ans;
        }
        /// <summary>
        /// Fills each open contour reported by MeshDiagnosis with a fan of triangles around the
        /// contour's mean point, lifted by heightAdj along the contour's Normal. The mesh is edited
        /// in place between EnterEditMode and Close.
        /// </summary>
        public static void ApplySimpleHoleFilling(ref IMesh meshToFill, double heightAdj=0)
        {
            MeshDiagnosis diag = new MeshDiagnosis(meshToFill);
            var polyOpen = diag.GetBadContour();
            meshToFill.EnterEditMode();
            foreach (var poly in polyOpen)
            {
                HVector center = OtherTools.GetAverageHVector(poly);
                center += heightAdj*poly.Normal;
                // Triangles join consecutive pairs (i-1, i) to the centre. No pair is formed here
                // from the last point back to the first.
                for (int i=1; i< poly.Count; i++)
                {
                    meshToFill.AddTriangle(poly[i - 1], center, poly[i]);
                }
            }
            meshToFill.Close();
        }
    }
}
