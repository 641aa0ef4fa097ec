using System;
using System.Globalization;

namespace BrileDor.MathLib
{
    
    /// <summary>
    /// 2d space point
    /// </summary>
    public struct Point2D :IComparable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="x">X-axis</param>
        /// <param name="y">Y-axis</param>
        public Point2D(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Construction from double[]
        /// data[0]: X
        /// data[1]: Y
        /// </summary>
        /// <param name="data"></param>
        public Point2D(double[] data)
        {
            // Only the first two elements are read. A longer array is accepted and the rest is
            // ignored.
            if (data.Length < 2)
            {
                throw new ArgumentException("data.Length less than 2");
            }
            this.X = data[0];
            this.Y = data[1];
        }

        /// <summary>
        /// Construction from float[]
        /// data[0]: X
        /// data[1]: Y
        /// </summary>
        /// <param name="data"></param>
        public Point2D(float[] data)
        {
            if (data.Length <2)
            {
                throw new ArgumentException("data.Length less than 2");
            }
            this.X = data[0];
            this.Y = data[1];
        }

        /// <summary>
        /// X-axis.
        /// </summary>
        public double X { get; internal set; }
        /// <summary>
        /// Y-axis.
        /// </summary>
        public double Y { get; internal set; }

        /// <summary>
        /// Determine if this point is valid (Double.NaN)
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Only NaN marks a point as invalid. Infinite coordinates still count as valid.
                return !double.IsNaN(this.X) && !double.IsNaN(this.Y);
            }
        }


        #region override methods
        /// <summary>
        /// Compare.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(Object obj)
        {
            // A null or non-Point2D argument throws at this unboxing cast. Equals checks the
            // type first and returns false for such arguments.
            var opr = (Point2D)obj;
            // Equality is exact coordinate equality. A point holding NaN falls through to the
            // ordering below, where double.CompareTo treats NaN as equal to NaN.
            if (this.X == opr.X && this.Y == opr.Y)
            {
                return 0;
            }           
            // Unequal points are ordered by squared distance from the origin. Distinct points at
            // the same distance, such as (3,4) and (5,0), are then ordered by X and then by Y.
            int cmp = (this.X * this.X + this.Y * this.Y).CompareTo(opr.X * opr.X + opr.Y * opr.Y);
            if (cmp != 0)
            {
                return cmp;
            }
            cmp = this.X.CompareTo(opr.X);
            if (cmp != 0)
            {
                return cmp;
            }
            return this.Y.CompareTo(opr.Y);
        }

        public override int GetHashCode()
        {
            // Equal coordinates give equal hashes, which keeps this consistent with Equals.
            int hash = 17;
            // Overflow is fine, just wrap
            unchecked
            {
                hash = hash * 23 + this.X.GetHashCode();
                hash = hash * 23 + this.Y.GetHashCode();
            }

            return hash;
        }
        #endregion

        #region Operator
        
        /// <summary>
        /// Operator plus.
        /// </summary>
        /// <param name="leftOperand"></param>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public static Point2D operator +(Point2D leftOperand, HVector rightOperand)
        {
            return new Point2D(leftOperand.X + rightOperand.X, leftOperand.Y + rightOperand.Y);
        }

        public static Point2D operator -(Point2D leftOperand, HVector rightOperand)
        {
            return new Point2D(leftOperand.X - rightOperand.X, leftOperand.Y - rightOperand.Y);
        }

        public static HVector operator -(Point2D leftOperand, Point2D rightOperand)
        {
            // A 2D point has no depth, so the difference gets z = 0.
            return new HVector(leftOperand.X - rightOperand.X, leftOperand.Y - rightOperand.Y,0,1);
        }

        /// <summary>
        /// Operator ==
        /// </summary>
        /// <param name="leftOperand"></param>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public static bool operator ==(Point2D leftOperand, Point2D rightOperand)
        {
            if (object.ReferenceEquals(leftOperand, null))
                return object.ReferenceEquals(rightOperand, null);
            return leftOperand.CompareTo(rightOperand) == 0;
        }
        /// <summary>
        /// Operator !=
        /// </summary>
        /// <param name="leftOperand"></param>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public static bool operator !=(Point2D leftOperand, Point2D rightOperand)
        {
            return !(leftOperand == rightOperand);
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            return obj is Point2D && this.CompareTo(obj) == 0;
        }

        #endregion

        #region Explicit converter
        /// <summary>
        /// Converted as a position, with z = 0 and w = 1.
        /// </summary>
        public static implicit operator HVector(Point2D point)
        {
            return new HVector(point.X,point.Y,0,1);
        }

        public static explicit operator double[](Point2D opr)
        {
            return new double[2] { opr.X, opr.Y };
        }

        public static explicit operator float[](Point2D opr)
        {
            // The float cast keeps about 7 significant digits.
            return new float[2] { (float)opr.X, (float)opr.Y };
        }
        #endregion

        #region Static methods

        /// <summary>
        /// The centroid is the arithmetic mean. For (0,0) and (2,4) it is (1,2). With no points the
        /// division is 0/0 and gives a NaN point, so IsValid is false.
        /// </summary>
        public static Point2D GetCenter(params Point2D[] pts)
        {
            double x = 0, y = 0;
            foreach (var pt in pts)
            {
                x = x + pt.X;
                y = y + pt.Y;
            }
            return new Point2D(x / (pts.Length), y / (pts.Length));
        }

        /// <summary>
        /// Same mean as the array overload. An empty collection gives a NaN point.
        /// </summary>
        public static Point2D GetCenter(System.Collections.Generic.ICollection<Point2D> pts)
        {
            double x = 0, y = 0;
            foreach (var pt in pts)
            {
                x = x + pt.X;
                y = y + pt.Y;
            }
            return new Point2D(x / (pts.Count), y / (pts.Count));
        }
        /// <summary>
        /// Format (x,y) or (x, y)
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static Point2D Parse(string text)
        {
            // Parentheses become spaces, not removed, because double.Parse accepts leading and
            // trailing white space by default.
            text = text.Replace('(', ' ');
            text = text.Replace(')', ' ');
            // Only the first two comma-separated items are used, so "(1,2,3)" parses as (1, 2).
            // Parsing uses the invariant culture, as ToString does, so a decimal separator never
            // clashes with this split.
            var items = text.Split(',');
            if (items.Length < 2)
            {
                throw new ArgumentException("Point2D.Parse: argument has fewer than 2 elements");
            }

            double x = double.Parse(items[0], CultureInfo.InvariantCulture);
            double y = double.Parse(items[1], CultureInfo.InvariantCulture);

            return new Point2D(x, y);
        }
        /// <summary>
        /// Formate (x,y) or (x, y)
        /// </summary>
        /// <param name="text"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryParse(string text, out Point2D result)
        {
            // Null text counts as empty. Result is always assigned. Each coordinate is tried on its
            // own and a failed one becomes 0, so "(1,x)" gives (1, 0) and returns false.
            text = (text ?? string.Empty).Replace('(', ' ');
            text = text.Replace(')', ' ');

            var items = text.Split(',');
            bool flag = true;

            Double x = 0, y = 0;
            if (items.Length < 2)
            {                
                flag = false;
            }
            else
            {
                if (!Double.TryParse(items[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x))
                {
                    x = 0;
                    flag = false;
                }
                if (!Double.TryParse(items[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y))
                {
                    y = 0;
                    flag = false;
                }
            }

            result = new Point2D(x, y);
            return flag;
        }
        #endregion

        #region String formater
        /// <summary>
        /// (x, y), full accuracy, without rounding, G14
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // This prints the "(x, y)" form that Parse reads, with up to 14 significant digits in
            // the invariant culture.
            return string.Format(CultureInfo.InvariantCulture, "({0:g14}, {1:g14})",
                    this.X, this.Y);
        }
        /// <summary>
        /// (x, y), reserve decimals to precision, with rounding
        /// </summary>
        /// <returns></returns>
        public string ToString(int precision)
        {
            // Math.Round rounds midpoints to even by default, so 2.5 at precision 0 prints 2. A
            // precision outside 0..15 throws.
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1})",
                Math.Round(X, precision), Math.Round(Y, precision));
        }
        #endregion
    }
}
