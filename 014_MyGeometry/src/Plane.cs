/*
 * Represents a plane as A·x + B·y + C·z + D = 0 and provides distances, projection, mirroring,
 * side tests, and intersections with lines, segments, another plane, or two other planes. The
 * constructors from points or from a Facet store a unit normal, while the others keep the
 * coefficients as given, so methods that need a true distance divide by the normal length. Facet
 * casts itself to Plane and relies on the segment Intersection writing double.MaxValue when there
 * is no crossing.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;

namespace MyGeometry
{
    public class Plane
    {
        /// <summary>
        /// Coefficients are set only in constructors, so a Plane does not change after creation.
        /// </summary>
        public double A { get; private set; }
        public double B { get; private set; }
        public double C { get; private set; }
        public double D { get; private set; }

        public Plane(double a, double b, double c, double d)
        {
            this.A = a;
            this.B = b;
            this.C = c;
            this.D = d;
        }

        public Plane(Vector3D n, Point3D p)
        {
            this.A = n.X;
            this.B = n.Y;
            this.C = n.Z;
            // n is stored as given, without normalizing, and D is chosen so that p satisfies the
            // equation.
            this.D = -(A * p.X + B * p.Y + C * p.Z);
        }

        public Plane(Point3D p1, Point3D p2, Point3D p3)
        {
            // The normal is (p3−p2)×(p1−p2), normalized. For p1 (0,0,0), p2 (1,0,0) and p3
            // (0,1,0), this is (−1,1,0)×(−1,0,0) = (0,0,1), so the plane is z = 0 with D = 0.
            Vector3D v31 = new Vector3D(p3.X - p2.X, p3.Y - p2.Y, p3.Z - p2.Z);
            Vector3D v21 = new Vector3D(p1.X - p2.X, p1.Y - p2.Y, p1.Z - p2.Z);
            Vector3D n = Vector3D.CrossProduct(v31, v21);
            n.Normalize();
            A = n.X;
            B = n.Y;
            C = n.Z;
            D = -(A * p1.X + B * p1.Y + C * p1.Z);
        }

        /// <summary>
        /// 通过一个三角面片来初始化一个面
        /// </summary>
        /// <param name="f"></param>
        public Plane(Facet f)
        {
            // Uses the same construction as the three-point constructor on the facet's vertices;
            // f.N is not used.
            Vector3D v31 = new Vector3D(f.P3.X - f.P2.X, f.P3.Y - f.P2.Y, f.P3.Z - f.P2.Z);
            Vector3D v21 = new Vector3D(f.P1.X - f.P2.X, f.P1.Y - f.P2.Y, f.P1.Z - f.P2.Z);
            Vector3D n = Vector3D.CrossProduct(v31, v21);
            n.Normalize();
            A = n.X;
            B = n.Y;
            C = n.Z;
            D = -(A * f.P1.X + B * f.P1.Y + C * f.P1.Z);
        }

        /// <summary>
        /// 获取平面法向量
        /// </summary>
        /// <returns></returns>
        public Vector3D Normal()
        {
            Vector3D n = new Vector3D(A, B, C);
            n.Normalize();
            return n;
        }
        /// <summary>
        /// 点到平面的距离
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>

        public double Point2PlaneDistance(Point3D p)
        {
            // Dividing by the normal length makes this a true distance even when the coefficients
            // are not unit length.
            return Math.Abs(A * p.X + B * p.Y + C * p.Z + D)
            / Math.Sqrt(A * A + B * B + C * C);
        }
        /// <summary>
        /// 计算点到平面的投影
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public Point3D ProjectionPoint(Point3D p)
        {
            // k scales the normal so that p − k·(A,B,C) satisfies the equation. For z = 0 and p
            // (1,2,3), k = 3 and the projection is (1,2,0).
            double k = (A * p.X + B * p.Y + C * p.Z + D) / (A * A + B * B + C * C);
            return new Point3D(p.X - k * A, p.Y - k * B, p.Z - k * C);
        }
        /// <summary>
        /// 计算点关于平面的镜面点
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public Point3D MirrorPoint(Point3D p)
        {
            double k = (A * p.X + B * p.Y + C * p.Z + D) / (A * A + B * B + C * C);
            // Moves p by twice the projection offset, so the same example mirrors to (1,2,−3).
            double x = p.X - 2 * (k * A);
            double y = p.Y - 2 * (k * B);
            double z = p.Z - 2 * (k * C);
            return new Point3D(x, y, z);
        }
        /// <summary>
        /// 计算过点P的射线与平面的交点
        /// </summary>
        /// <param name="p"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public Point3D Intersection(Point3D p, Vector3D v)
        {
            double t = 0.0;
            // t counts multiples of v and may be negative, so the result lies on the full line
            // through p.
            t = -(A * p.X + B * p.Y + C * p.Z + D) / (A * v.X + B * v.Y + C * v.Z);
            return new Point3D(p.X + v.X * t, p.Y + v.Y * t, p.Z + v.Z * t);
        }
        /// <summary>
        /// 计算过点p1,p2的直线和平面的交点
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="intersect"></param>
        public bool Intersection(Point3D p1, Point3D p2, out Point3D intersect, out double t)
        {
            Vector3D v = p2-p1;
            t = 0.0;
            // t is the fraction from p1 to p2: 0 at p1 and 1 at p2. A segment parallel to the
            // plane gives ±infinity, which the range check rejects, or NaN when the segment lies
            // in the plane.
            t = -(A * p1.X + B * p1.Y + C * p1.Z + D) / (A * v.X + B * v.Y + C * v.Z);
            if (t > 1 || t < 0 || double.IsNaN(t))
            {
                // double.MaxValue coordinates are the no-crossing mark that
                // Facet.IntersectionWithPlane tests for, and t keeps its computed value.
                intersect = new Point3D(double.MaxValue, double.MaxValue, double.MaxValue);
                return false;
            }
            else
            {
                // A t within 0.0001 of an end snaps to that exact endpoint, so vertices touching
                // the plane come back unchanged.
                if (Math.Abs(t - 1) <= 0.0001)
                {
                    intersect = p2;
                }
                else if (Math.Abs(t - 0) <= 0.0001)
                {
                    intersect = p1;
                }
                else
                {
                    intersect = new Point3D(p1.X + v.X * t, p1.Y + v.Y * t, p1.Z + v.Z * t);
                }
            }
            return true;
        }
        /// <summary>
        /// 判断两点是否在面的同侧
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public bool IsSameSide(Point3D p1, Point3D p2)
        {
            double v = A * p1.X + B * p1.Y + C * p1.Z + D;
            double w = A * p2.X + B * p2.Y + C * p2.Z + D;
            // A value of zero counts on both sides, so a point lying on the plane is on the same
            // side as any other point.
            if ((v >= 0 && w >= 0) || (v <= 0 && w <= 0)) return true;
            return false;
        }

        /// <summary>
        /// 计算两个平面所成夹角
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public double AngleBetweenTwoPlane(Plane plane)
        {
            // Vector3D.AngleBetween gives the angle between the unit normals in degrees, from 0 to
            // 180, so the same plane with the opposite orientation gives 180.
            return Vector3D.AngleBetween(this.Normal(), plane.Normal());
        }

        /// <summary>
        /// 计算两平面交线
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public Line Intersection(Plane plane)
        {
            //交线方向与两平面法向量垂直
            Vector3D v = Vector3D.CrossProduct(Normal(), plane.Normal());
            v.Normalize();
            Vector3D n1 = new Vector3D(A, B, C);
            Vector3D n2 = new Vector3D(plane.A, plane.B, plane.C);
            Vector3D u = Vector3D.CrossProduct(n1, n2);
            // With h = −D, q = (h1(n2×u) + h2(u×n1))/|u|². Since n1·(n2×u) = |u|² and n1·(u×n1) =
            // 0, q satisfies the first plane, and likewise the second. Because q is perpendicular
            // to u, it is the point of the line nearest the origin.
            Vector3D q = (-D * Vector3D.CrossProduct(n2, u) - plane.D * Vector3D.CrossProduct(u, n1)) / u.LengthSquared;
            Point3D begin = new Point3D(q.X, q.Y, q.Z);
            // End is placed 10 length units along the unit direction, giving the Line a finite
            // extent.
            Point3D end = new Point3D(begin.X + v.X * 10, begin.Y + v.Y * 10, begin.Z + v.Z * 10);
            return new Line(begin, end);
        }

        /// <summary>
        /// 已知平面上的一点的y，z坐标求出x坐标
        /// </summary>
        /// <returns></returns>
        public double GetX(double y, double z)
        {
            // Solves the equation for x. For 2x + 0y + 0z − 4 = 0, GetX gives 2 for any y and z.
            return (-1 * D - B * y - C * z) / A;
        }
        /// <summary>
        /// 已知平面上的一点的x，z坐标求出y坐标
        /// </summary>
        /// <param name="x"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public double GetY(double x, double z)
        {
            return (-1 * D - A * x - C * z) / B;
        }
        /// <summary>
        /// 已知平面上的一点的x，y坐标求出z坐标
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public double GetZ(double x, double y)
        {
            return (-1 * D - A * x - B * y) / C;
        }
        public static bool Intersection(Plane plane1, Plane plane2, Plane plane3, out Point3D p)
        {
            // Cramer's rule: AA holds the coefficients, and BB, CC and DD replace its first,
            // second and third column with −D. x, y and z are each a numerator determinant divided
            // by det(AA).
            MatrixLibrary.Matrix AA = new MatrixLibrary.Matrix(3, 3);
            AA[0, 0] = plane1.A;
            AA[0, 1] = plane1.B;
            AA[0, 2] = plane1.C;
            AA[1, 0] = plane2.A;
            AA[1, 1] = plane2.B;
            AA[1, 2] = plane2.C;
            AA[2, 0] = plane3.A;
            AA[2, 1] = plane3.B;
            AA[2, 2] = plane3.C;
            MatrixLibrary.Matrix BB = new MatrixLibrary.Matrix(3, 3);
            BB[0, 0] = -plane1.D;
            BB[0, 1] = plane1.B;
            BB[0, 2] = plane1.C;
            BB[1, 0] = -plane2.D;
            BB[1, 1] = plane2.B;
            BB[1, 2] = plane2.C;
            BB[2, 0] = -plane3.D;
            BB[2, 1] = plane3.B;
            BB[2, 2] = plane3.C;
            MatrixLibrary.Matrix CC = new MatrixLibrary.Matrix(3, 3);
            CC[0, 0] = plane1.A;
            CC[0, 1] = -plane1.D;
            CC[0, 2] = plane1.C;
            CC[1, 0] = plane2.A;
            CC[1, 1] = -plane2.D;
            CC[1, 2] = plane2.C;
            CC[2, 0] = plane3.A;
            CC[2, 1] = -plane3.D;
            CC[2, 2] = plane3.C;
            MatrixLibrary.Matrix DD = new MatrixLibrary.Matrix(3, 3);
            DD[0, 0] = plane1.A;
            DD[0, 1] = plane1.B;
            DD[0, 2] = -plane1.D;
            DD[1, 0] = plane2.A;
            DD[1, 1] = plane2.B;
            DD[1, 2] = -plane2.D;
            DD[2, 0] = plane3.A;
            DD[2, 1] = plane3.B;
            DD[2, 2] = -plane3.D;
            double m = MatrixLibrary.Matrix.Det(AA);
            double mx = MatrixLibrary.Matrix.Det(BB);
            double my = MatrixLibrary.Matrix.Det(CC);
            double mz = MatrixLibrary.Matrix.Det(DD);
            // A determinant below 0.00001 in size means the three normals are nearly linearly
            // dependent, so no single common point is computed. In that case p is set to the
            // origin and false is returned.
            if (Math.Abs(m) >= 0.00001)
            {
                p = new Point3D(mx / m, my / m, mz / m);
                return true;
            }
            p = new Point3D(0, 0, 0);
            return false;
        }


        /// <summary>
        /// 获取面的一般方程描述的字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder resultString = new StringBuilder();
            // Coefficients are printed with three decimals; the plane z = 0 from the point
            // constructor prints as 0.000X + 0.000Y + 1.000Z + 0.000 = 0.
            resultString.Append(A.ToString("0.000"));
            resultString.Append("X + ");
            resultString.Append(B.ToString("0.000"));
            resultString.Append("Y + ");
            resultString.Append(C.ToString("0.000"));
            resultString.Append("Z + ");
            resultString.Append(D.ToString("0.000"));
            resultString.Append(" = 0");
            return resultString.ToString();
        }

    }
}
