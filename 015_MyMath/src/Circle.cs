/*
 * Models a 2D circle by radius and center, and solves its equation for the missing coordinate of a
 * point on it. A separate static helper finds the center of the circle through three points in 3D
 * space. Instances hold only the two settable properties. R and Center can be changed at any time,
 * and later GetX and GetY calls use the new values.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace MyMath
{
    public class Circle
    {
        // 圆的半径
        public double R { get; set; }
        // 中心点
        public Point Center { get; set; }

        // 构造函数一：默认半径为1，中心点为原点
        public Circle()
        {
            R = 1;
            Center = new Point(0, 0);
        }
        // 构造函数二：指定半径和中心点
        public Circle(double r, Point center)
        {
            R = r;
            Center = center;
        }
        // 构造函数三：指定中心点，和圆上的一点
        public Circle(Point center, Point pt)
        {
            Center = center;
            // R is the Euclidean distance from center to pt; center (0, 0) and pt (3, 4) give R =
            // 5, and equal points give R = 0.
            R = Math.Sqrt((center.X - pt.X) * (center.X - pt.X) + (center.Y - pt.Y) * (center.Y - pt.Y));
        }
        // 获取圆在指定Y坐标的点上,返回两个X的坐标
        public double[] GetX(double y)
        {
            // Solves (x - cx)² + (y - cy)² = R² for x, with the plus root in element 0 and the
            // minus root in element 1. With R = 5 at the origin and y = 3 it returns {4, -4}. A
            // tangent y gives two equal values, and |y - cy| > R makes Math.Sqrt return NaN for
            // both.
            return new double[]{
                Center.X+Math.Sqrt(R * R - (y - Center.Y) * (y - Center.Y)),
                Center.X-Math.Sqrt(R * R - (y - Center.Y) * (y - Center.Y))};
        }
        // 获取圆在指定X坐标的点上,返回两个Y的坐标
        public double[] GetY(double x)
        {
            // Same as GetX with the axes swapped; element 0 always holds the larger Y.
            return new double[] {
                Center.Y + Math.Sqrt(R * R - (x - Center.X) * (x - Center.X)),
                Center.Y - Math.Sqrt(R * R - (x - Center.X) * (x - Center.X))
            };
        }
        /// <summary>  
        /// 已知空间中圆上的三个点，求圆心  
        /// </summary>  
        public static Point3D FindCenterPoint(Point3D pd, Point3D pd2, Point3D pd3)
        {
            double a, b, c, d, e, f, g, h, i, j, k, l;
            Point3D o;
            // a, b, c, d are the coefficients of the plane ax + by + cz + d = 0 that holds all
            // three points; (a, b, c) is the cross product of pd2 - pd and pd3 - pd.
            a = (pd.Y) * (pd2.Z) - (pd2.Y) * (pd.Z) - (pd.Y) * (pd3.Z) +
            (pd3.Y) * (pd.Z) + (pd2.Y) * (pd3.Z) - (pd3.Y) * (pd2.Z);
            b = -((pd.X) * (pd2.Z) - (pd2.X) * (pd.Z) - (pd.X) * (pd3.Z) +
            (pd3.X) * (pd.Z) + (pd2.X) * (pd3.Z) - (pd3.X) * (pd2.Z));
            c = (pd.X) * (pd2.Y) - (pd2.X) * (pd.Y) - (pd.X) * (pd3.Y) +
            (pd3.X) * (pd.Y) + (pd2.X) * (pd3.Y) - (pd3.X) * (pd2.Y);
            d = -((pd.X) * (pd2.Y) * (pd3.Z) - (pd.X) * (pd3.Y) * (pd2.Z) -
            (pd2.X) * (pd.Y) * (pd3.Z) + (pd2.X) * (pd3.Y) * (pd.Z) +
            (pd3.X) * (pd.Y) * (pd2.Z) - (pd3.X) * (pd2.Y) * (pd.Z));
            // e..h and i..l are the planes of points equidistant from pd and pd2, and from pd and
            // pd3, each obtained by expanding |p - pd|² = |p - pd2|².
            e = 2 * ((pd2.X) - (pd.X));
            f = 2 * ((pd2.Y) - (pd.Y));
            g = 2 * ((pd2.Z) - (pd.Z));
            h = (pd.X) * (pd.X) + (pd.Y) * (pd.Y) + (pd.Z) * (pd.Z) -
            (pd2.X) * (pd2.X) - (pd2.Y) * (pd2.Y) - (pd2.Z) * (pd2.Z);
            i = 2 * ((pd3.X) - (pd.X));
            j = 2 * ((pd3.Y) - (pd.Y));
            k = 2 * ((pd3.Z) - (pd.Z));
            l = (pd.X) * (pd.X) + (pd.Y) * (pd.Y) + (pd.Z) * (pd.Z) -
            (pd3.X) * (pd3.X) - (pd3.Y) * (pd3.Y) - (pd3.Z) * (pd3.Z);
            o = new Point3D();
            // Cramer's rule on the three planes, with their shared determinant as the denominator.
            // Collinear or coincident points make it zero, and double division then yields
            // infinity or NaN rather than an exception.
            o.Y = (a * g * l - a * k * h - e * c * l + e * k * d + i * c * h - i * g * d) / (a * f * k - a * j * g - e * b * k + e * j * c + i * b * g - i * f * c);
            o.Z = -(a * f * l - a * j * h - e * b * l + e * j * d + i * b * h - i * f * d) / (a * f * k - a * j * g - e * b * k + e * j * c + i * b * g - i * f * c);
            o.X = -(b * g * l - b * k * h - f * c * l + f * k * d + j * c * h - j * g * d) / (a * f * k - a * j * g - e * b * k + e * j * c + i * b * g - i * f * c);
            return o;
        }
    }
}
