/*
 * Represents a triangle by three vertices and a normal N, and answers point and line queries
 * against it. Containment is tested by comparing areas through GeometryMethod.Area, and that test
 * is reused by projection, nearest-point and every intersection method. Plane work goes either
 * through the explicit cast to Plane, which rebuilds the plane from the vertices on every cast, or
 * through a Plane made from N and P1. Line supplies the edge distances and projections that
 * NearestPoint compares.
 */
using System;
using System.Windows.Media.Media3D;


namespace MyGeometry
{
    public class Facet
    {
        /// <summary>
        /// Normal of the facet. The three-point constructor makes it unit length and oriented as
        /// (P2-P1)×(P3-P1). The four-argument constructor stores whatever vector it is given, and
        /// ProjectionPoint then uses that vector as the plane normal.
        /// </summary>
        public Vector3D N;
        public Point3D P1;
        public Point3D P2;
        public Point3D P3;

        public Facet(Vector3D _n, Point3D _p1, Point3D _p2, Point3D _p3)
        {
            N = _n;
            P1 = _p1;
            P2 = _p2;
            P3 = _p3;
        }

        public Facet(Point3D _p1, Point3D _p2, Point3D _p3)
        {
            P1 = _p1;
            P2 = _p2;
            P3 = _p3;
            // Edges from P1 are normalized before the cross product, so only their directions
            // matter. The product's length is then the sine of the angle at P1, and the final
            // Normalize makes N unit length. The orientation matches the Plane built from the same
            // three points.
            Vector3D v12 = new Vector3D(
                P2.X - P1.X, P2.Y - P1.Y, P2.Z - P1.Z);
            Vector3D v13 = new Vector3D(
                P3.X - P1.X, P3.Y - P1.Y, P3.Z - P1.Z);
            v12.Normalize();
            v13.Normalize();
            N = Vector3D.CrossProduct(v12, v13);
            N.Normalize();
        }

        public Facet()
        {
            // Placeholder facet with all vertices at the origin and the normal along +X, so its
            // area is zero.
            N = new Vector3D(1, 0, 0);
            P1 = new Point3D(0, 0, 0);
            P2 = new Point3D(0, 0, 0);
            P3 = new Point3D(0, 0, 0);
        }

        /// <summary>
        /// Index 0 gives P1 and 1 gives P2. Any other value, including negatives or numbers above
        /// 2, gives P3.
        /// </summary>
        public Point3D GetVertex(int i)
        {
            if (i == 0)
            {
                return P1;
            }
            else if (i == 1)
            {
                return P2;
            }
            else
            {
                return P3;
            }
        }

        //可以通过显式强制转换，将Facet类型转换为Plane；不能反向转换
        //例如：Plane pplane=(Plane)pFacet;
        public static explicit operator Plane(Facet f)
        {

            // The Plane's normal is the unit (P3-P2)×(P1-P2), which points the same way as N from
            // the three-point constructor. A new Plane is built on every cast.
            return new Plane(f.P1, f.P2, f.P3);

        }

        /// <summary>
        /// 重心
        /// </summary>
        /// <returns></returns>
        public Point3D Centroid()
        {
            return new Point3D((P1.X + P2.X + P3.X) / 3, (P1.Y + P2.Y + P3.Y) / 3, (P1.Z + P2.Z + P3.Z) / 3);
        }


        public Point3D Gravity()
        {
            // The midpoint of P1P2, weighted 2 against P3 weighted 1, is the point two thirds
            // along the median from P3. That reduces to (P1+P2+P3)/3, the same point Centroid
            // returns. For P1 (0,0,0), P2 (3,0,0) and P3 (0,3,0), p12 is (1.5,0,0) and the result
            // is (1,1,0).
            Point3D p12 = new Point3D(0.5 * (P1.X + P2.X), 0.5 * (P1.Y + P2.Y), 0.5 * (P1.Z + P2.Z));
            return new Point3D()
            {
                X = ((p12.X * 2) + (P3.X * 1)) / 3,
                Y = ((p12.Y * 2) + (P3.Y * 1)) / 3,
                Z = ((p12.Z * 2) + (P3.Z * 1)) / 3,
            };
        }

        /// <summary>
        /// 判断点是否在面上
        /// </summary>
        /// <param name="p">待判别点</param>
        /// <returns></returns>
        public bool IsPtInFacet(Point3D p)
        {
            // The three triangles that p forms with the edges add up to the facet area only when p
            // lies inside or on the facet; a point outside the triangle or off its plane makes the
            // sum larger. For P1 (0,0,0), P2 (1,0,0), P3 (0,1,0) and p (0.25,0.25,0), the parts
            // are 0.125, 0.125 and 0.25, which sum to 0.5. Area rounds values below 0.0001 to
            // zero, so tiny sub-triangles vanish.
            double area1 = GeometryMethod.Area(p, this.P1, this.P2);
            double area2 = GeometryMethod.Area(p, this.P1, this.P3);
            double area3 = GeometryMethod.Area(p, this.P2, this.P3);
            double sumArea = area1 + area2 + area3;
            double P123 = GeometryMethod.Area(this.P1, this.P2, this.P3);
            // The tolerance is an absolute 0.0001 on the area difference and does not scale with
            // facet size.
            if (Math.Abs(P123 - sumArea) > 0.0001)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 获取点到三角面片的投影
        /// </summary>
        /// <param name="p">待投影点</param>
        /// <param name="projection">返回投影点</param>
        /// <returns>true：p在三角形内部时projection是p本身，否则projection是p在平面上的投影点且位于三角形内；
        /// false：projection是p在平面上的投影点，但不在三角形内。</returns>
        public bool ProjectionPoint(Point3D p, ref Point3D projection)
        {
            if (this.IsPtInFacet(p))
            {
                // p already counts as inside, so it is returned unchanged even if it sits slightly
                // off the plane within the area tolerance.
                projection = p;
                return true;
            }
            else
            {
                // This is the plane through P1 with normal N, and the projection is the foot of
                // the perpendicular. The bool only reports whether that foot falls inside the
                // triangle.
                Plane plane = new Plane(this.N, this.P1);
                projection = plane.ProjectionPoint(p);
                if (this.IsPtInFacet(projection))
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// 获取点到面的距离以及最近点
        /// </summary>
        /// <param name="p"></param>
        /// <param name="proj"></param>
        /// <returns></returns>
        public double NearestPoint(Point3D p, out Point3D proj)
        {
            Point3D pp = new Point3D();
            //如果点在三角形之内，直接返回投影点
            if (this.ProjectionPoint(p, ref pp))
            {
                // In the inside case the distance is the perpendicular distance to the plane, or
                // zero when p itself was inside.
                proj = new Point3D(pp.X, pp.Y, pp.Z);
                return p.DistanceToPoint(proj);
            }
            // Otherwise the nearest point lies on an edge or is a vertex. Each edge distance is
            // the perpendicular distance to the infinite line. It is replaced by double.MaxValue
            // when the foot falls outside the segment, as judged by IsPtInLine from direction and
            // length.
            Line line12 = new Line(this.P1, this.P2);
            Line line23 = new Line(this.P2, this.P3);
            Line line31 = new Line(this.P3, this.P1);
            double dt12 = line12.Point2LineDistance(p);
            if (!line12.IsPtInLine(line12.PointProjection(p)))
                dt12 = double.MaxValue;
            double dt23 = line23.Point2LineDistance(p);
            if (!line23.IsPtInLine(line23.PointProjection(p)))
                dt23 = double.MaxValue;
            double dt31 = line31.Point2LineDistance(p);
            if (!line31.IsPtInLine(line31.PointProjection(p)))
                dt31 = double.MaxValue;
            // Vertex distances cover the regions where no edge foot lies on its segment.
            double dtp1 = P1.DistanceToPoint(p);
            double dtp2 = P2.DistanceToPoint(p);
            double dtp3 = P3.DistanceToPoint(p);
            //垂线
            if ((dt12 < dt23) && (dt12 < dt31) &&
                (dt12 < dtp1) && (dt12 < dtp2) && (dt12 < dtp3))
            {
                // Each branch needs its candidate to be strictly smaller than all five others, and
                // the edge foot is recomputed for the returned point.
                proj = line12.PointProjection(p);
                return dt12;
            }
            if ((dt23 < dt12) && (dt23 < dt31) &&
                (dt23 < dtp1) && (dt23 < dtp2) && (dt23 < dtp3))
            {
                proj = line23.PointProjection(p);
                return dt23;
            }
            if ((dt31 < dt12) && (dt31 < dt23) &&
                (dt31 < dtp1) && (dt31 < dtp2) && (dt31 < dtp3))
            {
                proj = line31.PointProjection(p);
                return dt31;
            }
            if ((dtp1 < dt12) && (dtp1 < dt23) &&
                (dtp1 < dt31) && (dtp1 < dtp2) && (dtp1 < dtp3))
            {
                proj = new Point3D(this.P1.X, this.P1.Y, this.P1.Z);
                return dtp1;
            }
            if ((dtp2 < dt12) && (dtp2 < dt23) &&
                (dtp2 < dt31) && (dtp2 < dtp1) && (dtp2 < dtp3))
            {
                proj = new Point3D(this.P2.X, this.P2.Y, this.P2.Z);
                return dtp2;
            }
            if ((dtp3 < dt12) && (dtp3 < dt23) &&
                (dtp3 < dt31) && (dtp3 < dtp1) && (dtp3 < dtp2))
            {
                proj = new Point3D(this.P3.X, this.P3.Y, this.P3.Z);
                return dtp3;
            }
            else
            {
                // This is reached only when no candidate is strictly smallest, for example when
                // two distances are equal. The origin and double.MaxValue are then returned.
                proj = new Point3D(0, 0, 0);
                return double.MaxValue;
            }
        }
        /// <summary>
        /// t counts length units along the unit Direction(), so only crossings between Begin and End
        /// pass the range check.
        /// </summary>
        public bool IntersectionWithLine(Line line, ref Point3D intersect)
        {
            // Each cast builds a fresh Plane from the vertices, and A, B, C form its unit normal.
            double A = ((Plane)this).A;
            double B = ((Plane)this).B;
            double C = ((Plane)this).C;
            double D = ((Plane)this).D;
            // Solves A(x0+t·dx)+B(y0+t·dy)+C(z0+t·dz)+D=0 for t, where (dx,dy,dz) is the unit
            // direction. A direction parallel to the plane gives a zero denominator, so t is
            // infinite, or NaN when Begin is also on the plane.
            double t = -(A * line.Begin.X + B * line.Begin.Y + C * line.Begin.Z + D) / (A * line.Direction().X + B * line.Direction().Y + C * line.Direction().Z);
            // An infinite t is rejected by this range check as well, since +∞ exceeds Length and
            // -∞ is negative.
            if (double.IsNaN(t) || t < 0 || t > line.Length())
            {
                return false;
            }
            intersect = new Point3D(line.Begin.X + t * line.Direction().X,
                line.Begin.Y + t * line.Direction().Y,
                line.Begin.Z + t * line.Direction().Z);
            // The crossing lies on the plane, and the area test then decides whether it is inside
            // the triangle.
            if (this.IsPtInFacet(intersect))
                return true;
            return false;
        }
        /// <summary>
        /// 面与无限长直线的交点计算
        /// </summary>
        /// <param name="line"></param>
        /// <param name="intersect"></param>
        /// <returns></returns>
        public bool IntersectionWithUnlimitLine(Line line, ref Point3D intersect)
        {
            double A = ((Plane)this).A;
            double B = ((Plane)this).B;
            double C = ((Plane)this).C;
            double D = ((Plane)this).D;
            // Uses the same parameter as the bounded version, but t may be negative or beyond End,
            // so the whole infinite line through Begin and End is tested.
            double t = -(A * line.Begin.X + B * line.Begin.Y + C * line.Begin.Z + D) / (A * line.Direction().X + B * line.Direction().Y + C * line.Direction().Z);
            // With no range check, infinity must be rejected explicitly for a line parallel to the
            // plane.
            if (double.IsNaN(t) || double.IsInfinity(t))
                return false;
            intersect = new Point3D(line.Begin.X + t * line.Direction().X,
                line.Begin.Y + t * line.Direction().Y,
                line.Begin.Z + t * line.Direction().Z);
            if (this.IsPtInFacet(intersect))
                return true;
            return false;
        }
        public bool IntersectionWithLine(Point3D p, Vector3D v, ref Point3D intersect)
        {
            double A = ((Plane)this).A;
            double B = ((Plane)this).B;
            double C = ((Plane)this).C;
            double D = ((Plane)this).D;
            // v need not be unit length, because t counts multiples of v. Negative t is accepted,
            // so the full line through p is used.
            double t = -(A * p.X + B * p.Y + C * p.Z + D) / (A * v.X + B * v.Y + C * v.Z);
            if (double.IsNaN(t) || double.IsInfinity(t))
                return false;
            intersect = new Point3D(p.X + t * v.X, p.Y + t * v.Y, p.Z + t * v.Z);
            if (this.IsPtInFacet(intersect))
                return true;
            return false;
        }
        /// <summary>
        /// p1OnPlane, p2OnPlane and p3OnPlane mark whether P1, P2 and P3 respectively lie within 0.0001 of E. With
        /// two or more such vertices they are returned directly; otherwise the result is the edge
        /// crossings, or null when there are none.
        /// </summary>
        public Point3D[] IntersectionWithPlane(Plane E)
        {
            bool p1OnPlane = false;
            bool p2OnPlane = false;
            bool p3OnPlane = false;
            // Point2PlaneDistance already returns an absolute value divided by the normal length,
            // so this is a true distance tolerance.
            if (Math.Abs(E.Point2PlaneDistance(P1)) < 0.0001)
                p1OnPlane = true;
            if (Math.Abs(E.Point2PlaneDistance(P2)) < 0.0001)
                p2OnPlane = true;
            if (Math.Abs(E.Point2PlaneDistance(P3)) < 0.0001)
                p3OnPlane = true;
            // A facet lying in E returns its three vertices, and an edge lying in E returns that
            // edge's two endpoints, without computing any edge crossings.
            if (p1OnPlane && p2OnPlane && p3OnPlane)
                return new Point3D[] { P1, P2, P3 };
            else if (p1OnPlane && p2OnPlane)
                return new Point3D[] { P1, P2 };
            else if (p2OnPlane && p3OnPlane)
                return new Point3D[] { P2, P3 };
            else if (p3OnPlane && p1OnPlane)
                return new Point3D[] { P3, P1 };
            else
            {
                //剩余情况是至多有一个顶点在平面上
                Point3D ip12 = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
                Point3D ip23 = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
                Point3D ip31 = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
                double t12;
                // E.Intersection overwrites each point. An edge whose crossing parameter lies
                // outside [0,1], or is NaN, gets double.MaxValue coordinates, which the checks
                // below treat as the no-crossing mark.
                E.Intersection(P1, P2, out ip12, out t12);
                double t23;
                E.Intersection(P2, P3, out ip23, out t23);
                double t31;
                E.Intersection(P3, P1, out ip31, out t31);
                if (ip12.X == double.MaxValue
                    && ip23.X == double.MaxValue
                    && ip31.X == double.MaxValue)
                    return null;
                // A single vertex on E is reported by both edges that meet there, because
                // E.Intersection snaps t near 0 or 1 to the endpoint. If the opposite edge is also
                // crossed, the array then holds that vertex twice.
                if (ip12.X != double.MaxValue
                    && ip23.X != double.MaxValue
                    && ip31.X != double.MaxValue)
                    return new Point3D[] { ip12, ip23, ip31 };
                if (ip12.X != double.MaxValue
                    && ip23.X != double.MaxValue)
                    return new Point3D[] { ip12, ip23 };
                if (ip23.X != double.MaxValue
                    && ip31.X != double.MaxValue)
                    return new Point3D[] { ip23, ip31 };
                if (ip31.X != double.MaxValue
                    && ip12.X != double.MaxValue)
                    return new Point3D[] { ip31, ip12 };
                // The remaining cases have exactly one crossing, which is returned alone. ip31 is
                // the last possibility, because the case with no crossings already returned null.
                if (ip12.X != double.MaxValue)
                    return new Point3D[] { ip12 };
                if (ip23.X != double.MaxValue)
                    return new Point3D[] { ip23 };
                return new Point3D[] { ip31 };
            }
        }
    }
}
