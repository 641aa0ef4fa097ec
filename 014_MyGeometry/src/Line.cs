/*
 * Stores a 3D segment from Begin to End and offers its direction and length, parametric positions,
 * point-on-segment tests, and perpendicular projection and distance. Facet uses PointProjection,
 * Point2LineDistance and IsPtInLine on its edges, and Plane returns a Line for a plane–plane
 * intersection. Both 2D constructors place the points on z = 0.
 */
using System.Windows.Media.Media3D;

namespace MyGeometry
{
    public class Line
    {
        public Point3D Begin { get; set; }
        public Point3D End { get; set; }

        private Line() { }
        public Line(Point3D begin, Point3D end)
        {
            Begin = begin;
            End = end;
        }
        public Line(System.Drawing.Point begin, System.Drawing.Point end)
        {
            Begin = new Point3D(begin.X, begin.Y, 0);
            End = new Point3D(end.X, end.Y, 0);
        }
        public Line(System.Windows.Point begin, System.Windows.Point end)
        {
            Begin = new Point3D(begin.X, begin.Y, 0);
            End = new Point3D(end.X, end.Y, 0);
        }
        public Vector3D Direction()
        {
            Vector3D v = new Vector3D(End.X - Begin.X, End.Y - Begin.Y, End.Z - Begin.Z);
            v.Normalize();
            return v;
        }
        /// <summary>
        /// k is the fraction of the Begin-to-End vector: 0 gives Begin and 1 gives End. Values
        /// outside 0..1 extend past either end.
        /// </summary>
        public Point3D GetPosition(double k)
        {
            double x = End.X - Begin.X;
            double y = End.Y - Begin.Y;
            double z = End.Z - Begin.Z;
            return new Point3D(Begin.X + x * k, Begin.Y + y * k, Begin.Z + z * k);
        }
        /// <summary>
        /// Projects onto the unit direction, so the result is the distance from Begin, not the 0..1
        /// fraction GetPosition takes. For Begin (0,0,0), End (2,2,2) and pt (1,1,1), it is √3.
        /// Returns double.MaxValue when pt is not on the segment.
        /// </summary>
        public double GetK(Point3D pt)
        {
            if(!IsPtInLine(pt))
                return double.MaxValue;
            Vector3D direct = this.Direction();
            return Vector3D.DotProduct(new Vector3D(pt.X - Begin.X, pt.Y - Begin.Y, pt.Z - Begin.Z), direct);
        }
        /// <summary>
        /// 判断点是否在直线上
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool IsPtInLine(Point3D p)
        {
            // A point equal to Begin counts as on the segment before any direction is computed.
            Vector3D v = new Vector3D(p.X - Begin.X, p.Y - Begin.Y, p.Z - Begin.Z);
            if (v.Length == 0)
                return true;
            v.Normalize();
            // AngleBetween returns degrees, so the point must lie within 0.001 degree of the
            // Begin-to-End direction. Points behind Begin fail here, and points beyond End fail
            // the length check below.
            if (System.Math.Abs(Vector3D.AngleBetween(v, Direction())) < 0.001)
            {
                Vector3D v2 = new Vector3D(p.X - Begin.X, p.Y - Begin.Y, p.Z - Begin.Z);
                if (v2.Length > this.Length())
                    return false;
                else
                    return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 计算线段均分后的间距，number引入了循环次数
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public double GetIntervalWidth(int number)
        {
            // Returns the length divided by number, which is the spacing when the segment is cut
            // into number equal parts. Begin (0,0,0), End (0,0,10) and number 4 give 2.5.
            double x = (End.X - Begin.X) / number;
            double y = (End.Y - Begin.Y) / number;
            double z = (End.Z - Begin.Z) / number;
            return System.Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// 获取反向向量
        /// </summary>
        /// <returns></returns>
        public Vector3D InverseDirection()
        {
            Vector3D v = new Vector3D(Begin.X - End.X, Begin.Y - End.Y, Begin.Z - End.Z);
            v.Normalize();
            return v;
        }
        public double Length()
        {
            return System.Math.Sqrt((End.X - Begin.X) * (End.X - Begin.X) +
                (End.Y - Begin.Y) * (End.Y - Begin.Y) +
                (End.Z - Begin.Z) * (End.Z - Begin.Z));
        }
        /// <summary>
        /// 获取点到直线的正投影
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public Point3D PointProjection(Point3D p)
        {
            // A point already on the infinite line is returned as is.
            if (this.Point2LineDistance(p) == 0)
            {
                return p;
            }
            Vector3D normal = this.Direction();
            normal.Normalize();
            // This is the signed distance of the foot from Begin along the unit direction. It can
            // be negative or exceed Length, so the result lies on the infinite line but not
            // necessarily on the segment.
            double len = Vector3D.DotProduct(new Vector3D(p.X - Begin.X, p.Y - Begin.Y, p.Z - Begin.Z), normal);
            double proj_X = Begin.X + len * normal.X;
            double proj_Y = Begin.Y + len * normal.Y;
            double proj_Z = Begin.Z + len * normal.Z;
            return new Point3D(proj_X, proj_Y, proj_Z);
        }
        /// <summary>
        /// 计算点到直线的距离
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public double Point2LineDistance(Point3D p)
        {
            // By Pythagoras, |v|² splits into the part a along the unit direction and a
            // perpendicular part, whose length is returned. For Begin (0,0,0), End (1,0,0) and p
            // (3,4,0): e = 5, a = 3, and the result is 4.
            Vector3D v = new Vector3D(p.X - Begin.X, p.Y - Begin.Y, p.Z - Begin.Z);
            double e = v.Length;
            double a = Vector3D.DotProduct(v, this.Direction());
            return System.Math.Sqrt(e * e - a * a);
        }
    }
}
