/*
 * Models a 3D line in Plücker form: a unit direction plus a moment equal to a point on the line
 * crossed with that direction. The distance, intersection and common-perpendicular methods work on
 * this pair, and the point getters recover a point from it. The point-to-line distance feeds the
 * parallel case of the line-to-line distance. PerpendicularLineSegment builds the common
 * perpendicular and then intersects each line with it. Equality, hashing and ordering compare
 * moment and direction only.
 */
using System;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Represents a line given by its direction and moment
    /// </summary>
    public class Line : System.IComparable, System.ICloneable
    {
        /// <summary>
        /// Normalised on construction, so the distance formulas can use cross products without
        /// dividing by the length.
        /// </summary>
        HVector dir;
        /// <summary>
        /// Same for every point on the line, since moving the point along dir adds a multiple of
        /// dir × dir, which is zero.
        /// </summary>
        HVector moment;

        public Line()
        { }

        public Line(HVector point, HVector dir)
        {
            // The direction is normalised before the moment is taken, so the moment's length
            // equals the line's distance from the origin.
            this.dir = dir.Normal;
            this.moment = point.Cross(this.dir);
        }

        public Line(Point3D point, HVector dir)
        {
            this.dir = dir.Normal;
            // The point is lifted to a homogeneous vector with weight 1 before the cross product.
            this.moment = (new HVector(point.X, point.Y, point.Z, 1)).Cross(this.dir);
        }

        /// <summary>
        /// Creates a copy of the given line
        /// </summary>
        /// <param name="rightOperand">Line to copy</param>
        public Line(Line rightOperand)
        {
            this.dir = rightOperand.dir;
            this.moment = rightOperand.moment;
        }

        /// <summary>
        /// Lines are ordered by moment first and then by direction. Any non-Line argument,
        /// including null, sorts before this line by returning 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            Line l2 = obj as Line;

            if (l2 == null)
            {
                // If object is not a line return
                return 1;
            }

            if (this.dir.CompareTo(l2.dir) == 0 && this.moment.CompareTo(l2.moment) == 0)
            {
                return 0;
            }
            else
            {
                int result = this.moment.CompareTo(l2.moment);
                return result != 0 ? result : this.dir.CompareTo(l2.dir);
            }
        }

        public object Clone()
        {
            return new Line
            {
                dir = this.Direction,
                moment = this.Moment
            };
        }

        public override bool Equals(object obj)
        {
            return (this.CompareTo(obj) == 0);
        }

        /// <summary>
        /// Combines the same two fields that CompareTo tests, so lines that compare equal hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.dir.GetHashCode() * 17 + this.moment.GetHashCode());
        }

        /// <summary>
        /// Computes |moment − p × dir| = |(p0 − p) × dir|. Because dir is a unit vector, this is
        /// the perpendicular distance from p to the line.
        /// </summary>
        public double DistanceTo(Point3D p1)
        {
            HVector vec1 = (HVector)p1;
            HVector vec2 = vec1.Cross(this.dir);
            HVector vec3 = this.moment - vec2;

            return vec3.Length;
        }


        public double DistanceTo(HVector p1)
        {
            return DistanceTo((Point3D)p1);
        }

        public double DistanceTo(Line l2)
        {
            double distance;
            double angle = this.Direction.IncludedAngle(l2.Direction);

            if (Math.Sin(angle) != 0)
            {
                // Reciprocal product d1·m2 + d2·m1 divided by the sine of the angle between the
                // lines. For example, the x-axis and a line along y through (0,0,3) give −3/1, and
                // Abs returns 3.
                distance = (this.dir.Dot(l2.moment) + l2.dir.Dot(this.moment)) / Math.Sin(angle);
            }
            else
                distance = this.DistanceTo(l2.PointOnLine);

            return Math.Abs(distance);
        }

        public Line CommonPerpendicular(Line l2)
        {
            Line PerLine = new Line();

            // The cross of both directions is perpendicular to each. A zero length means the lines
            // are parallel or coincide.
            HVector dir = this.dir.Cross(l2.dir);
            if (dir.Length != 0)
            {
                PerLine.dir = dir.Normal;

                // The rows solve d1·m = −n·m1 and d2·m = −n·m2, which make the reciprocal product
                // with each line zero so the result meets both. The row n·m = 0 keeps the moment
                // perpendicular to its direction.
                Matrix m1 = new Matrix(3, 3);
                Matrix m2 = new Matrix(3, 1);
                m1[0, 0] = this.dir.X;
                m1[0, 1] = this.dir.Y;
                m1[0, 2] = this.dir.Z;
                m1[1, 0] = l2.dir.X;
                m1[1, 1] = l2.dir.Y;
                m1[1, 2] = l2.dir.Z;
                m1[2, 0] = PerLine.dir.X;
                m1[2, 1] = PerLine.dir.Y;
                m1[2, 2] = PerLine.dir.Z;
                m2[0, 0] = -PerLine.dir.Dot(this.moment);
                m2[1, 0] = -PerLine.dir.Dot(l2.moment);
                m2[2, 0] = 0;
                m2 = m1.GetInverse() * m2;
                PerLine.moment.X = m2[0, 0];
                PerLine.moment.Y = m2[1, 0];
                PerLine.moment.Z = m2[2, 0];
            }
            else
            {
                HVector p1 = this.PointOnLine;
                HVector p2 = l2.PointOnLine;
                HVector v12 = p1 - p2;

                if (v12.Length > 0)
                {
                    // For parallel lines, the part of the offset between the two foot points that
                    // lies across the shared direction becomes the perpendicular's direction.
                    PerLine.dir = this.dir.Cross(v12.Cross(this.dir)).Normal;
                }
                else
                {
                    (HVector vec, HVector _) = HVector.GetOrthoDirs(this.dir);
                    PerLine.dir = vec;
                }

                // A zero direction cannot be normalised into a valid line, so the line is returned
                // before a moment is set.
                if (PerLine.dir.Length == 0)
                    return PerLine;

                PerLine.moment = p1.Cross(PerLine.dir);
            }

            return PerLine;

        }

        public LineSeg PerpendicularLineSegment(Line l2)
        {
            Line l3 = this.CommonPerpendicular(l2);
            HVector p1 = this.Intersect(l3);
            HVector p2 = l2.Intersect(l3);

            return new LineSeg(p1, p2);
        }

        /// <summary>
        /// Solves (p1 + t·d1) × d2 = m2 for t, using the first component of d1 × d2 whose size
        /// exceeds the epsilon. Only that one component equation is solved. Parallel lines fail all
        /// three tests and return the Single.MaxValue sentinel with weight 0.
        /// </summary>
        public BrileDor.MathLib.HVector Intersect(Line l2)
        {
            HVector p1 = this.PointOnLine;
            HVector p2 = l2.PointOnLine;
            double t1;

            t1 = Double.MaxValue;

            HVector P = new HVector(Single.MaxValue, Single.MaxValue, Single.MaxValue, 0);

            //try simple method
            if (Math.Abs(this.dir.Y * l2.dir.Z - this.dir.Z * l2.dir.Y) > Constants.DoubleEpsilon)
            {
                t1 = (l2.moment.X + p1.Z * l2.dir.Y - p1.Y * l2.dir.Z) / (this.dir.Y * l2.dir.Z - this.dir.Z * l2.dir.Y);
                P = p1 + t1 * this.dir;
            }
            else if (Math.Abs(this.dir.Z * l2.dir.X - this.dir.X * l2.dir.Z) > Constants.DoubleEpsilon)
            {
                t1 = (l2.moment.Y + p1.X * l2.dir.Z - p1.Z * l2.dir.X) / (this.dir.Z * l2.dir.X - this.dir.X * l2.dir.Z);
                P = p1 + t1 * this.dir;
            }
            else if (Math.Abs(this.dir.X * l2.dir.Y - this.dir.Y * l2.dir.X) > Constants.DoubleEpsilon)
            {
                t1 = (l2.moment.Z + p1.Y * l2.dir.X - p1.X * l2.dir.Y) / (this.dir.X * l2.dir.Y - this.dir.Y * l2.dir.X);
                P = p1 + t1 * this.dir;
            }

            return P;
        }

        /// <summary>
        /// Same solve as Intersect, using Point3D in place of HVector. Parallel lines give a
        /// Point3D at Single.MaxValue.
        /// </summary>
        public Point3D GetIntersectPt(Line l2)
        {
            Point3D p1 = this.PointOnLine2;
            Point3D p2 = l2.PointOnLine2;
            double t1;

            t1 = Double.MaxValue;

            Point3D P = new Point3D(Single.MaxValue, Single.MaxValue, Single.MaxValue);

            //try simple method
            if (Math.Abs(this.dir.Y * l2.dir.Z - this.dir.Z * l2.dir.Y) > Constants.DoubleEpsilon)
            {
                t1 = (l2.moment.X + p1.Z * l2.dir.Y - p1.Y * l2.dir.Z) / (this.dir.Y * l2.dir.Z - this.dir.Z * l2.dir.Y);
                P = p1 + t1 * this.dir;
            }
            else if (Math.Abs(this.dir.Z * l2.dir.X - this.dir.X * l2.dir.Z) > Constants.DoubleEpsilon)
            {
                t1 = (l2.moment.Y + p1.X * l2.dir.Z - p1.Z * l2.dir.X) / (this.dir.Z * l2.dir.X - this.dir.X * l2.dir.Z);
                P = p1 + t1 * this.dir;
            }
            else if (Math.Abs(this.dir.X * l2.dir.Y - this.dir.Y * l2.dir.X) > Constants.DoubleEpsilon)
            {
                t1 = (l2.moment.Z + p1.Y * l2.dir.X - p1.X * l2.dir.Y) / (this.dir.X * l2.dir.Y - this.dir.Y * l2.dir.X);
                P = p1 + t1 * this.dir;
            }

            return P;
        }

        static public bool operator ==(Line leftOperand, Line rightOperand)
        {
            // Two nulls are equal, and a null left operand never equals a line. A null right
            // operand makes CompareTo return 1, so the result is false.
            if (((object)leftOperand) == null && ((object)rightOperand) == null)
                return true;
            else if (((object)leftOperand) == null)
                return false;
            else
                return (leftOperand.CompareTo(rightOperand) == 0);
        }

        static public bool operator !=(Line leftOperand, Line rightOperand)
        {
            return !(leftOperand == rightOperand);
        }

        #region Properties
        public HVector Direction
        {
            get { return this.dir; }
        }

        public HVector PointOnLine
        {
            // For a unit dir, dir × (p × dir) = p − (dir·p)·dir, the foot of the perpendicular
            // from the origin.
            get { return this.dir.Cross(this.moment); }
        }

        public Point3D PointOnLine2
        {
            get { return (Point3D)this.dir.Cross(this.moment); }
        }

        internal HVector Moment
        {
            get { return this.moment; }
            set { this.moment = value; }
        }
        #endregion
    }
}
