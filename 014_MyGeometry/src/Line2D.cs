/*
 * Represents a 2D segment on System.Windows points, with parametric position, lookup of one
 * coordinate from the other, and segment intersection. Intersection decides from orientation signs
 * whether two segments meet. IntersectionPoint uses that answer to choose between computing the
 * crossing from cross products and falling back to endpoint-contact checks, and it returns
 * (double.MaxValue, double.MaxValue) when neither finds a point.
 */
using System;
using System.Linq;
using System.Windows;

namespace MyGeometry
{
    public class Line2D
    {
        public Point Begin { get; set; }
        public Point End { get; set; }

        private Line2D() { }
        public Line2D(Point begin, Point end)
        {
            Begin = new Point(begin.X, begin.Y);
            End = new Point(end.X, end.Y);
        }

        public Vector Direction()
        {
            Vector v = new Vector(End.X - Begin.X, End.Y - Begin.Y);
            v.Normalize();
            return v;
        }
        public Point GetPosition(double k)
        {
            double x = End.X - Begin.X;
            double y = End.Y - Begin.Y;
            return new Point(Begin.X + x * k, Begin.Y + y * k);
        }
        /// <summary>
        /// Inverse of GetPosition: the fractions along x and along y must agree within 0.001,
        /// otherwise double.MaxValue is returned. When the segment has no x extent and pt.X equals
        /// Begin.X, fx is NaN, the comparison is false, and fy is returned.
        /// </summary>
        public double GetK(Point pt)
        {
            double x = End.X - Begin.X;
            double y = End.Y - Begin.Y;
            double fx = (pt.X - Begin.X) / x;
            double fy = (pt.Y - Begin.Y) / y;
            if (Math.Abs(fx - fy) > 0.001)
                return double.MaxValue;
            return double.IsNaN(fx) ? fy : fx;
        }

        /// <summary>
        /// Finds the fraction of the way from Begin.Y to End.Y and reads x at that fraction on the
        /// infinite line. For Begin (0,0), End (4,2) and y = 1, the fraction is 0.5 and x is 2.
        /// </summary>
        public double GetX(double y)
        {
            double dy = End.Y - Begin.Y;
            double fy = (y - Begin.Y) / dy;
            Point pt = GetPosition(fy);
            return pt.X;
        }

        public double GetY(double x)
        {
            double dx = End.X - Begin.X;
            double fx = (x - Begin.X) / dx;
            Point pt = GetPosition(fx);
            return pt.Y;
        }

        /// <summary>
        /// 计算两线段的交点
        /// 如果存在交点，则返回交点
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public Point IntersectionPoint(Line2D line)
        {
            //直线1两点坐标
            Point p1 = this.Begin;
            Point p2 = this.End;

            //线段2两点坐标
            Point pt3 = line.Begin;
            Point pt4 = line.End;

            //用向量求解
            Vector VL1 = p2 - p1;   //方向向量
            Vector VL2 = pt4 - pt3;   //方向向量
            Vector vl1_vl2 = pt3 - p1;
            // The fallback covers parallel or collinear segments and segments that Intersection
            // says do not meet. It only reports an endpoint of one segment that lies on the other.
            if (Math.Abs(Vector.CrossProduct(VL1, VL2)) < 0.00001/*叉集为0、平行或者共线*/ || !this.Intersection(line)/*线段没有交点*/)
            {
                //求端点距离线段最近的点
                Vector r_p1_p2 = p2 - p1;
                Vector r_pt3_pt4 = pt4 - pt3;
                Vector r_pt3_p1 = pt3 - p1;
                Vector r_pt4_p1 = pt4 - p1;
                Vector r_p1_pt3 = p1 - pt3;
                Vector r_p2_pt3 = p2 - pt3;
                // t and s are the fractions of an endpoint along the other segment, measured
                // separately on x and y. Endpoints of line are tried before this segment's own
                // ends, so when the segments overlap, pt3 wins.
                double t11 = r_pt3_p1.X / r_p1_p2.X;
                double t12 = r_pt4_p1.X / r_p1_p2.X;
                double t21 = r_p1_pt3.X / r_pt3_pt4.X;
                double t22 = r_p2_pt3.X / r_pt3_pt4.X;
                double s11 = r_pt3_p1.Y / r_p1_p2.Y;
                double s12 = r_pt4_p1.Y / r_p1_p2.Y;
                double s21 = r_p1_pt3.Y / r_pt3_pt4.Y;
                double s22 = r_p2_pt3.Y / r_pt3_pt4.Y;
                if (onSegment(t11, s11))
                    return pt3;
                else if (onSegment(t12, s12))
                    return pt4;
                else if (onSegment(t21, s21))
                    return p1;
                else if (onSegment(t22, s22))
                    return p2;
                else
                    return new Point(double.MaxValue, double.MaxValue);
            }


            // k is the fraction along this segment where the two lines cross. For p1 (0,0), p2
            // (2,2), pt3 (0,2) and pt4 (2,0), k = −4/−8 = 0.5, which gives (1,1).
            double k = Vector.CrossProduct(vl1_vl2, VL2) / Vector.CrossProduct(VL1, VL2);    //相交比例

            Vector vPointVL1 = VL1 * k;    //交点相对于线段VL1Begin的位置向量
            Point pt = p1 + vPointVL1;     //交点坐标
            return pt;
        }
        /// <summary>
        /// 2D判断两线段是否相交
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool Intersection(Line2D line)
        {
            Point left_p1 = this.Begin;
            Point left_p2 = this.End;
            Point right_p1 = line.Begin;
            Point right_p2 = line.End;
            // cross(o,a,b) is positive, negative or zero as b lies to the left of, to the right
            // of, or on the line o→a. Opposite signs for both pairs mean the segments properly
            // cross.
            double cross_left = this.cross(left_p1, left_p2, right_p1);
            double cross_right = this.cross(left_p1, left_p2, right_p2);
            double cross_left_new = this.cross(right_p1, right_p2, left_p1);
            double cross_right_new = this.cross(right_p1, right_p2, left_p2);
            // A zero cross product means an endpoint is collinear with the other segment, and the
            // bounding-box test then decides contact. As a result, shared endpoints and overlaps
            // return true.
            if (cross_left * cross_right < 0 && cross_left_new * cross_right_new < 0)
                return true;
            else if (cross_left == 0 && this.intersect(left_p1, left_p2, right_p1))
                return true;
            else if (cross_right == 0 && this.intersect(left_p1, left_p2, right_p2))
                return true;
            else if (cross_left_new == 0 && this.intersect(right_p1, right_p2, left_p1))
                return true;
            else if (cross_right_new == 0 && this.intersect(right_p1, right_p2, left_p2))
                return true;
            else
                return false;
        }
        /// <summary>
        /// True when p lies within the axis-aligned box of s and e. Intersection calls it only for
        /// collinear points, where that means lying on the segment.
        /// </summary>
        private bool intersect(Point p, Point s, Point e)
        {
            return p.X >= Math.Min(s.X, e.X) &&
                p.X <= Math.Max(s.X, e.X) &&
                p.Y >= Math.Min(s.Y, e.Y) &&
                p.Y <= Math.Max(s.Y, e.Y);
        }
        private double cross(Point o, Point a, Point b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
        /// <summary>
        /// True when the x ratio t and y ratio s agree and lie in [0,1]. A NaN ratio (zero extent on that axis) takes the other.
        /// </summary>
        private static bool onSegment(double t, double s)
        {
            if (double.IsNaN(t)) t = s;
            if (double.IsNaN(s)) s = t;
            return t >= 0 && t <= 1 && Math.Abs(t - s) < 0.00001;
        }
    }
}
