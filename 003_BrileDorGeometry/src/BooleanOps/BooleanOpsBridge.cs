namespace BrileDor.Geometry.BooleanOps
{
    using BrileDor.MathLib;
    using System.Collections.Generic;
    using System;
    using System.Runtime.CompilerServices;
    using MeshLib;
    using BrileDor.Geometry;
    using BrileDor.Geometry.MeshOps;

    /// <summary>
    /// The enumeration describing the region of a triangle that a surface point lies on.
    /// </summary>
    public enum TriSurfacePtType
    {
        /// <summary>
        /// No region has been determined.
        /// </summary>
        Uninitialised = 0,

        /// <summary>
        /// The point lies on the face of the triangle.
        /// </summary>
        SurfacePt_Face = 1,
        SurfacePt_Edge0 = 2,
        SurfacePt_Edge1 = 3,
        SurfacePt_Edge2 = 4,
        SurfacePt_Vertex0 = 5,
        SurfacePt_Vertex1 = 6,
        SurfacePt_Vertex2 = 7
    }

    /// <summary>
    /// Static class that provides the Boolean Operation helpers
    /// on triangle mesh data. This is basically an encapsulation of the Moeller code.
    /// </summary>
    public static class TriIntersection
    {
        /// <summary>
        /// Runs Tomas Moeller's method of testing triangles for intersection, and if
        /// there is an intersection it returns the line representing the intersection.
        /// </summary>
        /// <param name="p1">First point of triangle 1</param>
        /// <param name="q1">Second point of triangle 1</param>
        /// <param name="r1">Third point of triangle 1</param>
        /// <param name="p2">First point of triangle 2</param>
        /// <param name="q2">Second point of triangle 2</param>
        /// <param name="r2">Third point of triangle 2</param>
        /// <param name="t12">Transform used to transform the second triangle into the 
        /// parent form of the first triangle</param>
        /// <returns>Null if the triangles do not intersect, otherwise the line segment
        /// corresponding to the intersection</returns>
        public static LineSeg MollerTriangleTest(
        HVector p1, HVector q1, HVector r1,
        HVector p2, HVector q2, HVector r2,
        XForm t12)
        {
            // The second triangle is moved into the frame of the first before testing, and the
            // result is in that frame.
            return MollerTriangleTest(p1, q1, r1, t12 * p2, t12 * q2, t12 * r2);
        }

        /// <summary>
        /// Runs Tomas Moeller's method of testing triangles for intersection, and if
        /// there is an intersection it returns the line representing the intersection.
        /// </summary>
        /// <param name="p1">First point of triangle 1</param>
        /// <param name="q1">Second point of triangle 1</param>
        /// <param name="r1">Third point of triangle 1</param>
        /// <param name="p2">First point of triangle 2</param>
        /// <param name="q2">Second point of triangle 2</param>
        /// <param name="r2">Third point of triangle 2</param>
        /// <returns>Null if the triangles do not intersect, otherwise the line segment
        /// corresponding to the intersection</returns>
        public static LineSeg MollerTriangleTest(
           HVector p1, HVector q1, HVector r1,
           HVector p2, HVector q2, HVector r2)
        {
            HVector[] locall_triangle1 = new HVector[3] { p1, q1, r1 };
            HVector[] locall_triangle2 = new HVector[3] { p2, q2, r2 };

            Plane plane1 = new Plane(p1, q1, r1);
            Plane plane2 = new Plane(locall_triangle2[0], locall_triangle2[1], locall_triangle2[2]);
            // If either triangle misses the other's plane, there is no intersection, and the
            // second clip is skipped.
            LineSeg intersectPts1 = TrianglePlaneIntersection(plane2, locall_triangle1);
            if (intersectPts1 == null) return null;
            LineSeg intersectPts2 = TrianglePlaneIntersection(plane1, locall_triangle2);
            if (intersectPts2 == null) return null;

            HVector nor1 = plane1.Normal;
            HVector nor2 = plane2.Normal;
            HVector vcross = nor1.Cross(nor2);
            // Both segments lie on the line of the two planes, whose direction is nor1 x nor2.
            // Comparing on the dominant axis of that direction keeps the ordering well
            // conditioned.
            AxisDir maxAxis = vcross.MaxAxis();

            return LineSegmentIntersection(intersectPts1, intersectPts2, nor1, nor2, maxAxis);
        }

		/// <summary>
		/// Returns the Line segment for the intersection of the triangle with the plane
		/// </summary>
        /// <param name="plane2">Plane to intersect</param>
		/// <param name="pos1">Position of the triangle</param>
		/// <returns>The line representing the plane clipping, or null if the line doesn't clip the plane</returns>
		public static  LineSeg TrianglePlaneIntersection(Plane plane2, IList<HVector> pos1)
		{
			double[] dist = new double[] {
				 plane2.DistanceTo(pos1[0]), 
				plane2.DistanceTo(pos1[1]), 
				plane2.DistanceTo(pos1[2])
										 };

			// If all three vertices are strictly on one side, there is no crossing. A triangle
			// lying wholly in the plane also returns null, so coplanar triangles are reported as
			// not intersecting.
			if (dist[0] > 0.0 && dist[1] > 0.0 && dist[2] > 0.0) return null;
			else if (dist[0] < 0.0 && dist[1] < 0.0 && dist[2] < 0.0) return null;
			else if (dist[0] == 0 && dist[1] == 0 && dist[2] == 0) return null;

			for (int i = 0; i < 3; ++i)
			{
				// A single vertex lies on the plane and the other two are strictly on the same
				// side, so the triangle only touches the plane. The result is a zero-length
				// segment at that vertex.
				if (dist[i] == 0 && dist[(i + 1) % 3] * dist[(i + 2) % 3] > 0.0)
					return new LineSeg(pos1[i], pos1[i]);
			}

            byte[] crossSeg = new byte[] { 1, 2, 2, 0, 0, 1, 2, 0, 0, 1, 1, 2, };
            byte[] seg = new byte[] { 0, 1, 1, 2, 2, 0, };

			// An edge lying in the plane is returned as it is. This check must come after the
			// single-vertex case and before the crossing case, where a product of zero would also
			// pass the ">= 0" test.
			for (int i = 0; i < 3; ++i) //check to see if one side lies on the plane
				if (dist[seg[i * 2]] == 0 && dist[seg[i * 2 + 1]] == 0)
					return new LineSeg(pos1[seg[i * 2]], pos1[seg[i * 2 + 1]]);

			// When one edge has both ends on the same side of the plane, the other two edges cross
			// it. Both crossing points are built from the index table.
			for (int i = 0; i < 3; ++i)
			{
				//this side doesn't cross the plane, so the other two sides do
				if (dist[seg[i * 2]] * dist[seg[i * 2 + 1]] >= 0)
				{
					// This is the point where the signed distance is zero along edge a to b:
					// pa*db/(db-da) - pb*da/(db-da). For example, da = -1 and db = 3 give 0.75*pa
					// + 0.25*pb. The divisor is never zero here because the two distances have
					// opposite signs.
					return new LineSeg(
						pos1[crossSeg[i * 4]] * (dist[crossSeg[i * 4 + 1]] / (dist[crossSeg[i * 4 + 1]] - dist[crossSeg[i * 4]]))
						- pos1[crossSeg[i * 4 + 1]] * (dist[crossSeg[i * 4]] / (dist[crossSeg[i * 4 + 1]] - dist[crossSeg[i * 4]])),
						pos1[crossSeg[i * 4 + 2]] * (dist[crossSeg[i * 4 + 3]] / (dist[crossSeg[i * 4 + 3]] - dist[crossSeg[i * 4 + 2]]))
							- pos1[crossSeg[i * 4 + 3]] * (dist[crossSeg[i * 4 + 2]] / (dist[crossSeg[i * 4 + 3]] - dist[crossSeg[i * 4 + 2]])));
				}
			}
			// This is reached only when no branch above matched.
			return null; //degenerate triangles
		}
#region runs the algorithm if the triangles intersects
        
        /// <summary>
        /// Clips the intersection points lying projected on to the maxAxis, and orders the
        /// new segment so it is dictated by the cross product of normal 1 and 2
        /// </summary>
        /// <param name="intersectPts1">Point 1</param>
        /// <param name="intersectPts2">Point 2</param>
        /// <param name="nor1">Normal 1</param>
        /// <param name="nor2">Normal 2</param>
        /// <param name="maxAxis">The max magnitude axis of nor1.Cross(nor2)</param>
        /// <returns>The line segment of intersection or null if no intersection</returns>
        public static LineSeg LineSegmentIntersection(LineSeg intersectPts1, LineSeg intersectPts2, HVector nor1, HVector nor2, AxisDir maxAxis)
        {
            // Reverse changes the segments passed in, so callers see both inputs reordered along
            // maxAxis.
            if (intersectPts1.Org[maxAxis] > intersectPts1.Dest[maxAxis])
            {
                intersectPts1.Reverse();
            }
            if (intersectPts2.Org[maxAxis] > intersectPts2.Dest[maxAxis])
            {
                intersectPts2.Reverse();
            }
            // This takes the overlap of the two intervals on maxAxis: the later start and the
            // earlier end.
            LineSeg lseg = new LineSeg((intersectPts1.Org[maxAxis] >= intersectPts2.Org[maxAxis]) ? intersectPts1.Org : intersectPts2.Org,
                (intersectPts1.Dest[maxAxis] <= intersectPts2.Dest[maxAxis]) ? intersectPts1.Dest : intersectPts2.Dest);
            // An empty overlap gives null. Equal ends give a single-point segment.
            if (lseg.Org[maxAxis] <= lseg.Dest[maxAxis])
            {
                RearrangeLineSegOrder(nor1, nor2, lseg);
            }
            else
            {
                lseg = null;
            }
            return lseg;
        }

        /// <summary>
        /// Defines the direction of the line segment, that determined the handedness of
        /// the transitioning from an intersecting line segment onto another neighbouring
        /// triangle
        /// </summary>
        /// <param name="nor1">Normal 1</param>
        /// <param name="nor2">Normal 2</param>
        /// <param name="seg">Segment to reorder</param>
        public static void RearrangeLineSegOrder(HVector nor1, HVector nor2, LineSeg seg)
        {
            // The segment is oriented so that nor1 x direction points along nor2. This gives every
            // intersection segment a consistent handedness.
            HVector c = nor1.Cross(seg.Direction);
            if (c.Dot(nor2) < 0)
            {
                seg.Reverse();
            }
        }
#endregion

        /// <summary>
        /// Given a line and one triangle constituting a plane, returns whether the segment
        /// intersects the surface of the triangle or not.
        /// </summary>
        /// <param name="lineA">The line</param>
        /// <param name="pt">Returns the point of intersection with the line if
        /// one exists</param>
        /// <param name="p0">First point of the triangle</param>
        /// <param name="p1">Second point of the triangle</param>
        /// <param name="p2">Third point of the triangle</param>
        /// <param name="t12">Transform used to transform the second triangle into the 
        /// parent form of the first triangle</param>
        /// <returns>Whether the segment intersected the triangle surface or not</returns>
        public static bool Line2TriIntersect(Line lineA, ref HVector pt, HVector p0, HVector p1, HVector p2, XForm t12)
        {
            p0 = t12 * p0;
            p1 = t12 * p1;
            p2 = t12 * p2;
            Plane plane = new Plane(p0, p1, p2);
            pt = plane.Intersect(lineA);
            // A zero W from the plane intersection is treated as no hit.
            if (pt.W == 0)
            {
                return false;
            }
            HVector nor = plane.Normal;
            HVector v2 = nor.Cross(p2 - p1);
            HVector v0 = nor.Cross(p0 - p2);
            HVector v1 = nor.Cross(p1 - p0);
            double a = v2.Dot(p1);
            double b = v0.Dot(p2);
            double c = v1.Dot(p0);
            // Each test keeps the point on the inner side of one edge. The tests are inclusive, so
            // points on an edge or a vertex count as hits.
            if ((v2.Dot(pt) - a >= 0) && (v0.Dot(pt) - b >= 0) && (v1.Dot(pt) - c >= 0))
            {
                return true;
            }
            // On a miss, pt is reset to a zero vector with W of zero, the same marker as the
            // no-hit case above.
            pt = new HVector(0, 0, 0, 0);
            return false;
        }

        /// <summary>
        /// Clips the point to the face, edge or vertex of the given triangle. The corresponding
        /// region it is clipped to is returned.
        /// </summary>
        /// <param name="pos">Position to clip</param>
        /// <param name="p0">First point of the triangle</param>
        /// <param name="p1">Second point of the triangle</param>
        /// <param name="p2">Third point of the triangle</param>
        /// <param name="type">The corresponding region all of this is clipped to</param>
        /// <returns>The point on the triangle surface</returns>
        public static HVector ClosestPointOnTri(HVector pos, HVector p0, HVector p1, HVector p2, out TriSurfacePtType type)
        {
            Plane plane = new Plane(p0, p1, p2);
            HVector proj = plane.Project(pos);
            HVector nor = plane.Normal;
            // a, b and c are the signed areas against edges p0-p1, p1-p2 and p2-p0. Each is
            // negative when the projection is outside that edge.
            double 
                a = (p1 - p0).Cross(proj - p0).Dot(nor),
                b = (p2 - p1).Cross(proj - p1).Dot(nor),
                c = (p0 - p2).Cross(proj - p2).Dot(nor);
            // Zero values count as inside, so a point exactly on an edge is classed as Face.
            if (a >= 0 && b >= 0 && c >= 0)
            {
                type = TriSurfacePtType.SurfacePt_Face;
                return proj;
            }
            // When the projection is outside two edges, the failing edge with the nearer clamped
            // point decides which edge is clamped to.
            double
                da = a < 0 ? EdgeClampDistance(pos, p0, p1) : double.MaxValue,
                db = b < 0 ? EdgeClampDistance(pos, p1, p2) : double.MaxValue,
                dc = c < 0 ? EdgeClampDistance(pos, p2, p0) : double.MaxValue;
            if (a < 0 && da <= db && da <= dc)
            {
                type = TriSurfacePtType.SurfacePt_Edge0;
                LineSeg line = new LineSeg(p0, p1).GetClosestConnection(pos);
                // A clamped point within SingleEpsilon of an end vertex is reported as that vertex
                // instead of the edge.
                if ((line.Dest - p0).Length <= Constants.SingleEpsilon)
                {
                    type = TriSurfacePtType.SurfacePt_Vertex0;
                }
                else if ((line.Dest - p1).Length <= Constants.SingleEpsilon)
                {
                    type = TriSurfacePtType.SurfacePt_Vertex1;
                }
                return line.Dest;
            }
            if (b < 0 && db <= dc)
            {
                type = TriSurfacePtType.SurfacePt_Edge1;
                LineSeg line2 = new LineSeg(p1, p2).GetClosestConnection(pos);
                if ((line2.Dest - p1).Length <= Constants.SingleEpsilon)
                {
                    type = TriSurfacePtType.SurfacePt_Vertex1;
                }
                else if ((line2.Dest - p2).Length <= Constants.SingleEpsilon)
                {
                    type = TriSurfacePtType.SurfacePt_Vertex2;
                }
                return line2.Dest;
            }
            // Reached only when edge 2 fails and its clamped point is the nearest.
            type = TriSurfacePtType.SurfacePt_Edge2;
            LineSeg line3 = new LineSeg(p2, p0).GetClosestConnection(pos);
            if ((line3.Dest - p2).Length <= Constants.SingleEpsilon)
            {
                type = TriSurfacePtType.SurfacePt_Vertex2;
            }
            else if ((line3.Dest - p0).Length <= Constants.SingleEpsilon)
            {
                type = TriSurfacePtType.SurfacePt_Vertex0;
            }
            return line3.Dest;
        }

        /// <summary>
        /// Distance from the position to its closest point on the edge from s to e.
        /// </summary>
        private static double EdgeClampDistance(HVector pos, HVector s, HVector e)
        {
            return (new LineSeg(s, e).GetClosestConnection(pos).Dest - pos).Length;
        }

        /// <summary>
        /// Determines the smallest distance across from one triangle to another
        /// </summary>
        /// <param name="p1">First point of triangle 1</param>
        /// <param name="q1">Second point of triangle 1</param>
        /// <param name="r1">Third point of triangle 1</param>
        /// <param name="p2">First point of triangle 2</param>
        /// <param name="q2">Second point of triangle 2</param>
        /// <param name="r2">Third point of triangle 2</param>
        /// <returns>Line representing the closest distance between the triangles.</returns>
        public static LineSeg GetClosestConnection(HVector p1, HVector q1, HVector r1, HVector p2, HVector q2, HVector r2)
        {
            // An identity transform is used because both triangles are already in the same frame.
            LineSeg mid = MollerTriangleTest(p1, q1, r1, p2, q2, r2, new XForm());

            if (mid != null)
            {
                // Intersecting triangles are reported as a zero-length connection at the segment
                // origin, which gives a distance of zero.
                mid.Dest = mid.Org;

                return mid;
            }

            TriSurfacePtType t = TriSurfacePtType.Uninitialised;
            // project the first point of triangle 1 onto triangle 2, then back onto triangle 1
            var p1_proj = ClosestPointOnTri(ClosestPointOnTri(p1, p2, q2, r2, out t), p1, q1, r1, out t);
            var p2_proj = ClosestPointOnTri(p1_proj, p2, q2, r2, out t);
            // The segment runs from triangle 2 to triangle 1.
            LineSeg closest = new LineSeg(p2_proj, p1_proj);
            // Separate triangles come closest at a vertex of one against the other triangle or
            // between an edge of each, so the shortest of those connections is the smallest distance.
            HVector[] tri1 = { p1, q1, r1 }, tri2 = { p2, q2, r2 };
            for (int i = 0; i < 3; i++)
            {
                var candidates = new List<LineSeg> { new LineSeg(ClosestPointOnTri(tri1[i], p2, q2, r2, out t), tri1[i]), new LineSeg(tri2[i], ClosestPointOnTri(tri2[i], p1, q1, r1, out t)) };
                for (int j = 0; j < 3; j++)
                    candidates.Add(new LineSeg(tri2[j], tri2[(j + 1) % 3]).GetClosestConnection(new LineSeg(tri1[i], tri1[(i + 1) % 3])));
                foreach (var candidate in candidates)
                    if (candidate.Length < closest.Length) closest = candidate;
            }
            return closest;
        }
    }
}
