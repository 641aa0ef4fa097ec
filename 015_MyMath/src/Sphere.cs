/*
 * Models a sphere by center and radius. For a point given two of its coordinates, it returns both
 * values of the third that put the point on the surface. Each getter solves the sphere equation
 * directly from the current R and Center, with the plus root first.
 */
using System;
using System.Windows.Media.Media3D;

namespace MyMath
{
    public class Sphere
    {
        // 球的半径
        public double R { get; set; }
        // 中心点
        public Point3D Center { get; set; }
        // 构造函数一：默认半径为1，中心点为原点
        public Sphere()
        {
            R = 1;
            Center = new Point3D(0, 0, 0);
        }
        // 构造函数二：指定半径和中心点
        public Sphere(Point3D center, double r)
        {
            R = r;
            Center = center;
        }
        // 构造函数三：指定中心点，和球面上的一点
        public Sphere(Point3D center, Point3D pt)
        {
            // R is the 3D distance from center to pt; center at the origin and pt (1, 2, 2) give R
            // = 3.
            R = Math.Sqrt((center.X - pt.X) * (center.X - pt.X) + (center.Y - pt.Y) * (center.Y - pt.Y) + (center.Z - pt.Z) * (center.Z - pt.Z));
            Center = center;
        }
        // 获取球在指定Y和Z坐标的点上,返回两个X的坐标
        public double[] GetX(double y, double z)
        {
            // With R = 3 at the origin, y = 1 and z = 2 leave 9 - 1 - 4 = 4 under the root, giving
            // {2, -2}. A (y, z) pair farther than R from the center's (Y, Z) gives NaN for both.
            return new double[] {
                Center.X + Math.Sqrt(R * R-(y - Center.Y) * (y - Center.Y)-(z-Center.Z)*(z-Center.Z)),
                Center.X - Math.Sqrt(R * R-(y - Center.Y) * (y - Center.Y) - (z - Center.Z) * (z - Center.Z))};

        }
        // 获取球在指定X和Z坐标的点上,返回两个Y的坐标
        public double[] GetY(double x, double z)
        {
            return new double[] {
                Center.Y + Math.Sqrt(R * R-(x - Center.X) * (x - Center.X)-(z-Center.Z)* (z - Center.Z)),
                Center.Y - Math.Sqrt(R*R - (x - Center.X)*(x-Center.X)-(z-Center.Z)* (z - Center.Z)) };
        }
        // 获取球在指定X和Y坐标的点上,返回两个Z的坐标
        public double[] GetZ(double x, double y)
        {
            // As in GetX and GetY, two equal elements mean (x, y) lies on the sphere's outline as
            // seen along the Z axis.
            return new double[] {
                Center.Z + Math.Sqrt(R * R - (x - Center.X) * (x - Center.X)-(y-Center.Y)* (y - Center.Y)),
                Center.Z - Math.Sqrt(R * R - (x - Center.X) * (x - Center.X) -(y - Center.Y) * (y - Center.Y))
            };
        }
    }
}
