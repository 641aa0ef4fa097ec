using System;
using System.Collections.Generic;

namespace BrileDor.MathLib
{
	/// <summary>
	/// ax+by+cz=d
	/// </summary>
	public class Plane : IComparable, System.ICloneable
	{
		/// <summary>
		/// Creates a new instance of Plane class.
		/// </summary>
		public Plane()
		{
			A = 0.0;
			B = 0.0;
			C = 0.0;
			D = 0.0;
		}

		/// <summary>
		/// Creates a new instance of Plane class.
		/// </summary>
		public Plane(HVector nor, HVector pt)
		{
			// The normal is normalised before A, B, C and D are taken, so DistanceTo returns a
			// true distance; a zero normal (collinear points) leaves that to HVector.Normal.
			nor = nor.Normal;
			A = nor.X;
			B = nor.Y;
			C = nor.Z;
			D = nor.Dot (pt);
		}

		/// <summary>
		/// Creates a new instance of Plane class.
		/// </summary>
		public Plane(HVector nor, Point3D pt)
		{
			nor = nor.Normal;
			A = nor.X;
			B = nor.Y;
			C = nor.Z;
			D = nor.Dot ((HVector)pt);
		}

		/// <summary>
		/// Creates a new instance of Plane class.
		/// </summary>
		public Plane(HVector pt0, HVector pt1, HVector pt2)
            : this((pt1-pt0).Cross(pt2-pt0), pt0)
		{
		}

		/// <summary>
		/// Creates a new instance of Plane class.
		/// </summary>
		public Plane(Point3D pt0, Point3D pt1, Point3D pt2)
            : this((pt1-pt0).Cross(pt2-pt0), pt0)
		{
		}

		/// <summary>
		/// Creates a new instance of Plane class.
		/// </summary>
		public Plane(Plane p)
		{
			A = p.A;
			B = p.B;
			C = p.C;
			D = p.D;
		}

		/// <summary>
		/// Expects at least four values in A, B, C, D order; the normal is not normalised here, so
		/// distances scale with its length.
		/// </summary>
		public Plane(double[] param)
        {
			A = param[0];
			B = param[1];
			C = param[2];
			D = param[3];
		}

		public double A { get; private set; }

		public double B { get; private set; }

		public double C { get; private set; }

		public double D { get; private set; }

		public HVector Normal
		{
			get {return new HVector(A, B, C, 0.0); }
		}

		public HVector PointOnPlane
		{
			// A*D, B*D, C*D lies on the plane only when (A, B, C) is unit length: for normal (0,
			// 0, 1) and D = 5 it gives (0, 0, 5).
			get {return new HVector(A*D, B*D, C*D, 1.0); }
		}

		public Point3D PointOnPlane2
		{
			get {return new Point3D(A*D, B*D, C*D); }
		}

		/// <summary>
		/// Returns 0 only for exact component equality and 1 otherwise, never -1, so this gives no
		/// ordering for sorting.
		/// </summary>
		public int CompareTo(object obj)
		{
			Plane p = obj as Plane;
            if (p == null)
            {
                return 1;
            }
            else if (this.A == p.A && this.B == p.B && this.C == p.C && this.D == p.D)
            {
                return 0;
            }
            else
            {
                return 1;
            }
		}

		public override bool Equals(object obj)
		{
			return CompareTo(obj)==0;
		}

		public override int GetHashCode()
		{
			// Adding 0.0 maps -0.0 to 0.0 so that equal planes hash alike.
			return (A + 0.0).GetHashCode() ^ (B + 0.0).GetHashCode() ^ (C + 0.0).GetHashCode() ^ (D + 0.0).GetHashCode();
		}
		/// <summary>
		/// Returns an offset parallel plane, with the distance supplied.
		/// </summary>
		public Plane Offset ( double dist )
		{
			// Shifts a point along the normal and rebuilds the plane, so with a unit normal D
			// grows by dist: D = 2, dist = 3 gives D = 5.
			HVector pt = this.PointOnPlane + dist*Normal;
			return new Plane(Normal, pt);
		}

		/// <summary>
		/// The signed distance from this plane to the point.
		/// </summary>
		public double DistanceTo(HVector pt)
		{
			// A negative result means the point is on the side opposite the normal; the value
			// equals the distance only for a unit normal.
			return this.A*pt.X + this.B*pt.Y + this.C*pt.Z - this.D;
		}

		/// <summary>
		/// The signed distance from this plane to the point.
		/// </summary>
		public double DistanceTo(Point3D pt)
		{
			return this.A*pt.X + this.B*pt.Y + this.C*pt.Z - this.D;
		}

		/// <summary>
		/// Returns the part of the segment on the non-positive side; a segment with both ends on
		/// the positive side yields a zero-length segment at the origin.
		/// </summary>
		public LineSeg GetUnderPortion(LineSeg s)
		{
			double dist1 = DistanceTo(s.Org);
			double dist2 = DistanceTo(s.Dest);
			// A strict sign change, or one end on the plane with the other below, requires
			// clipping at the crossing point.
			if (dist1*dist2 < 0 || (dist1<0 && dist2==0) || (dist1==0 && dist2<0))
			{
				HVector pt= Intersect(s.UnderlyingLine);
				// When the origin is above (or on) the plane, the kept part runs from the crossing
				// point to the destination.
				if (dist1 >= 0)
                    return new LineSeg((Point3D)pt, s.DestPt);
				else
                    return new LineSeg(s.OrgPt, (Point3D)pt);
			}
			else if (dist1<=0 && dist2<=0)
				return new LineSeg(s.Org, s.Dest);
			return new LineSeg(new HVector(0.0,0.0,0.0,1.0), new HVector(0.0,0.0,0.0,1.0));
		}



		public HVector Intersect(Line line2)
		{
			HVector Org = line2.PointOnLine;
			double d = line2.Direction.Dot(Normal);
			// A direction parallel to the plane gives d = 0; the result is then a zero vector with
			// W = 0 rather than a point.
			if (d != 0) 
				return Org-line2.Direction*DistanceTo(Org)/d;
			else
				return new HVector(0,0,0,0);
		}

		public Point3D GetIntersectPt(Line line2)
		{
			Point3D Org = line2.PointOnLine2;
			double d = line2.Direction.Dot(Normal);
			if (d != 0)
				return Org-line2.Direction*DistanceTo(Org)/d;
			else
				return new Point3D(float.MaxValue, float.MaxValue, float.MaxValue);
		}

		public Line Intersect(Plane plane2)
		{
			HVector dir = Normal;
			dir = dir.Cross(plane2.Normal);
			if (dir.X == 0.0 && dir.Y == 0.0 && dir.Z == 0.0)
				return null;
			// The third row pins the solution to the plane through the origin perpendicular to the
			// line, giving one definite point on the intersection line.
			var tempVector = dir.Normal;
			var temp = new Matrix(3,3);
			var XVect = new Matrix(3,1);
			temp[0,0] = this.A;
			temp[0,1] = this.B;
			temp[0,2] = this.C;
			XVect[0,0] = this.D;

			temp[1,0] = plane2.A;
			temp[1,1] = plane2.B;
			temp[1,2] = plane2.C;
			XVect[1,0] = plane2.D;

			temp[2,0] = tempVector.X;
			temp[2,1] = tempVector.Y;
			temp[2,2] = tempVector.Z;
			XVect[2,0] = 0;
			// Parallel planes give a zero cross product and a singular matrix; they return null
			// above, before inverting.
			XVect = temp.GetInverse()*XVect;

			return new Line(new Point3D(XVect[0,0],XVect[1,0],XVect[2,0]), tempVector);
		}

		public static HVector Intersect(Plane p1, Plane p2, Plane p3)
		{
			var temp = new Matrix(3,3);
			var XVect = new Matrix(3,1);
			temp[0,0] = p1.A;
			temp[0,1] = p1.B;
			temp[0,2] = p1.C;
			XVect[0,0] = p1.D;

			temp[1,0] = p2.A;
			temp[1,1] = p2.B;
			temp[1,2] = p2.C;
			XVect[1,0] = p2.D;

			temp[2,0] = p3.A;
			temp[2,1] = p3.B;
			temp[2,2] = p3.C;
			XVect[2,0] = p3.D;

			// A zero determinant means no single common point; the caller gets a W = 0 vector
			// instead.
			if (temp.GetDeterminat() != 0.0)
			{
				XVect = temp.GetInverse()*XVect;
				return new HVector(XVect[0,0],XVect[1,0],XVect[2,0],1.0);
			}
			else
				return new HVector(0.0,0.0,0.0,0.0);
		}

		public static Point3D GetIntersectPt(Plane p1, Plane p2, Plane p3)
		{
			var temp = new Matrix(3,3);
			var XVect = new Matrix(3,1);
			temp[0,0] = p1.A;
			temp[0,1] = p1.B;
			temp[0,2] = p1.C;
			XVect[0,0] = p1.D;

			temp[1,0] = p2.A;
			temp[1,1] = p2.B;
			temp[1,2] = p2.C;
			XVect[1,0] = p2.D;

			temp[2,0] = p3.A;
			temp[2,1] = p3.B;
			temp[2,2] = p3.C;
			XVect[2,0] = p3.D;

			if (temp.GetDeterminat() != 0)
			{
				XVect = temp.GetInverse()*XVect;
				return new Point3D(XVect[0,0],XVect[1,0],XVect[2,0]);
			}
			else
				return new Point3D(float.MaxValue, float.MaxValue, float.MaxValue);
		}


		/// <summary>
		/// Given a point, returns its mirror image relative to the plane.
		/// </summary>
		public Point3D Mirror( Point3D pt )
		{
			double temp = DistanceTo(pt);
			// Moves the point twice its signed distance across the plane: distance 3 with normal
			// (0, 0, 1) shifts z by -6.
			return pt-2*temp*Normal;
		}

		/// <summary>
		/// Projects the point onto this plane.
		/// </summary>
		public Point3D Project( Point3D pt )
		{
			double temp = DistanceTo(pt);
			return pt-Normal*temp;
		}

		/// <summary>
		/// Given a point, returns its mirror image relative to the plane.
		/// </summary>
		public HVector Mirror( HVector pt )
		{
			double temp = DistanceTo(pt);
			return pt-2*temp*Normal;
		}

		/// <summary>
		/// Projects the point onto this plane.
		/// </summary>
		public HVector Project ( HVector pt )
		{
			double temp = DistanceTo(pt);
			return pt-Normal*temp;
		}

		/// <summary>
		/// Returns an XForm where:
		/// (a) The plane's PointOnPlane is the origin.
		/// (b) The plane's Normal determines the new Z axis.
		/// (c) An arbitrary (but repeatable) X axis.
		/// </summary>
		public XForm GetPrimaryVectors()
		{
			HVector x, y;
			HVector z = this.Normal;
			HVector org = this.PointOnPlane;

			HVector cross;
			// The helper axis is chosen away from the normal's dominant axis so the cross product
			// does not approach zero.
			if (z.MaxAxis() == AxisDir.Z)
			{
				cross = z.Cross(new HVector(1, 0, 0, 1));
				y = cross.Normal;
				cross = y.Cross(z);
				x = cross.Normal;
			}
			else
			{
				cross = new HVector(0, 0, 1, 1) .Cross(z);
				x = cross.Normal;
				cross = z.Cross(x);
				y = cross.Normal;
			}

			XForm ret = XForm.Translate(org);
			ret.SetDir(x, y, z);
			return ret;
		}

		/// <summary>
		/// Reverses this plane. Returns a new plane with the same normal
		/// but pointing in the opposite direction.
		/// </summary>
		public Plane ReverseDirection()
		{
			// Negating all four coefficients keeps the same point set while flipping which side
			// counts as positive.
			return new Plane() {A=(-A), B=(-B), C=(-C), D=(-D)};
		}

		public override string ToString()
		{
			return string.Format("{0:g7}x + {1:g7}y + {2:g7}z = {3:g7}", A, B, C, D);
		}

		public static explicit operator double[](Plane opr)
		{
			return new double[4] {opr.A, opr.B, opr.C, opr.D};
		}

		/// <summary>
		/// Given a set of points, finds the best-approximating plane.
		/// </summary>
		public static Plane Approximate(IEnumerable<HVector> samples)
		{
			// Each sample is accumulated into one metric whose fitted plane is returned; an empty
			// sequence leaves the result to ApproximatePlane.
			DualQuadricMetric dq = new DualQuadricMetric();

			foreach (HVector h in samples)
				dq.Absorb(new DualQuadricMetric(h));

			return dq.ApproximatePlane();
		}

		/// <summary>
		/// Given a set of points, finds the best-approximating plane.
		/// </summary>
		public static Plane Approximate(IEnumerable<Point3D> samples)
		{
			DualQuadricMetric dq = new DualQuadricMetric();

			foreach (Point3D p in samples)
				dq.Absorb(new DualQuadricMetric(p));

			return dq.ApproximatePlane();
		}

        #region ICloneable 成员

        public object Clone()
        {
            return new Plane() { A = A, B = B, C = C, D = D };
        }

        #endregion
    }
}
