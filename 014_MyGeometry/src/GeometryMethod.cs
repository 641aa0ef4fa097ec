/*
 * Computes triangle areas from vertex positions. Overloads accept a Facet, or integer 2D points
 * lifted to the plane z = 1. Facet.IsPtInFacet relies on these areas.
 */
using System;
using System.Windows.Media.Media3D;

namespace MyGeometry
{
    public static class GeometryMethod
    {
        /// <summary>
        /// 计算三角形面积
        /// <param name="p1">P1</param>
        /// <param name="p2">P2</param>
        /// <param name="p3">P3</param>
        /// </summary>
        public static double Area(Point3D p1, Point3D p2, Point3D p3)
        {
            //计算三边长
            Vector3D vP1toP2 =  p2 - p1;
            Vector3D vP1toP3 = p3 - p1;
            Vector3D vP2toP3 = p2 - p3;
            double[] lengths = new double[]
            {
                vP1toP2.Length, vP1toP3.Length, vP2toP3.Length
            };
            // Sorting orders the side lengths as a ≤ b ≤ c for the formula below.
            Array.Sort(lengths);

            //海伦公式计算面积
            double area = Math.Sqrt(Math.Max(0, 0.25 * (lengths[2] * lengths[2] * lengths[0] * lengths[0] - Math.Pow(0.5 * (lengths[2] * lengths[2] + lengths[0] * lengths[0] - lengths[1] * lengths[1]), 2))));
            // Uses K² = ¼(a²c² − ((a²+c²−b²)/2)²); for sides 3, 4 and 5 this is ¼(225−81) = 36, so
            // K = 6. Math.Max clamps a value pushed below zero by rounding, and areas under 0.0001
            // return 0.
            if (Math.Abs(area) < 0.0001)
            {
                return 0;
            }
            else
            {
                return area;
            }
        }

        public static double Area(Facet f)
        {
            return Area(f.P1, f.P2, f.P3);
        }

        public static double Area(System.Drawing.Point p1, System.Drawing.Point p2, System.Drawing.Point p3)
        {
            return Area(
                new Point3D(p1.X, p1.Y, 1),
                new Point3D(p2.X, p2.Y, 1),
                new Point3D(p3.X, p3.Y, 1));
        }
    }
}
