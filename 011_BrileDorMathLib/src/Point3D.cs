/*
 * Represents a 3D point as a value type and connects it to the library's HVector, Matrix, Eigen
 * and XForm types. Equals, == and != all go through CompareTo, which treats points as equal only
 * when every coordinate matches exactly and otherwise orders them by squared distance from the
 * origin. Arithmetic with HVector and the conversions keep a convention: a point converts to an
 * HVector with fourth component 1, while the difference of two points has 0 there. GetDistribution
 * uses GetCenter to build a 3x3 scatter matrix, passes it to Eigen, and puts the resulting
 * eigenvectors into an XForm. Text goes out through ToString and comes back through Parse and
 * TryParse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrileDor.MathLib
{
    /// <summary>
    /// 3D space point
    /// </summary>
    public struct Point3D : IComparable
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="x">x-axis</param>
        /// <param name="y">y-axis</param>
        /// <param name="z">z-axis</param>
        public Point3D(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        /// <summary>
        /// Copies the three coordinates of pos.Point; a null pos throws at the member access.
        /// </summary>
        public Point3D(IPositionValue pos) : this(pos.Point.X,pos.Point.Y,pos.Point.Z)
        {

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data">
        /// data[0]: X
        /// data[1]: Y
        /// data[2]: Z
        /// </param>
        public Point3D(double[] data)
        {
            // A null array throws here. Elements past index 2 are ignored.
            if (data.Length < 3)
            {
                throw new System.ArgumentException("data.Length less than 3");
            }

            this.X = data[0];
            this.Y = data[1];
            this.Z = data[2];
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">
        /// data[0]: X
        /// data[1]: Y
        /// data[2]: Z
        /// </param>
        public Point3D(float[] data)
        {
            if (data.Length < 3)
            {
                throw new System.ArgumentException("data.Length less than 3");
            }

            // Each float widens to double exactly, so no precision is lost here.
            this.X = data[0];
            this.Y = data[1];
            this.Z = data[2];
        }
       
        /// <summary>
        /// X-axis
        /// </summary>
        public double X { get; internal set; }
        /// <summary>
        /// Y-axis
        /// </summary>
        public double Y { get; internal set; }
        /// <summary>
        /// Z-axis
        /// </summary>
        public double Z { get; internal set; }

        /// <summary>
        /// Read-only access by axis. Any AxisDir value other than X, Y or Z returns 1.0 instead of
        /// throwing.
        /// </summary>
        public double this[AxisDir dir]
        {
            get
            {
                switch(dir)
                {
                    case AxisDir.X:
                        return X;
                    case AxisDir.Y:
                        return Y;
                    case AxisDir.Z:
                        return Z;
                    default:
                        return 1.0;
                }
            }
        }
        /// <summary>
        /// Is point valid(number or NaN)
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Only NaN makes a point invalid; infinite coordinates still count as valid.
                return !double.IsNaN(this.X) && !double.IsNaN(this.Y) && !double.IsNaN(this.Z);
            }
        }

        #region override

        /// <summary>
        /// Compare the absolute values of two points, return 0, 1 or -1
        /// </summary>
        /// <param name="obj">Another Point3D</param>
        /// <returns></returns>
        public int CompareTo(Object obj)
        {
            // A null or non-Point3D argument throws at this cast.
            // Equality is exact, so a NaN coordinate makes a point unequal to itself.
            var another = (Point3D)obj;
            if (this.X == another.X && this.Y == another.Y && this.Z == another.Z)
            {
                return 0;
            }
            // Points are ordered by squared distance from the origin. (1,2,2) and (3,0,0) both
            // give 9, so ties are broken by X, then Y, then Z.
            double d1 = this.X * this.X + this.Y * this.Y + this.Z * this.Z;
            double d2 = another.X * another.X + another.Y * another.Y + another.Z * another.Z;
            // If either squared distance is NaN, d1 != d2 holds and d1 > d2 is false, so the
            // result is -1 whichever point is on the left.
            if (d1 != d2)
                return d1 > d2 ? 1 : -1;
            if (this.X != another.X)
                return this.X > another.X ? 1 : -1;
            if (this.Y != another.Y)
                return this.Y > another.Y ? 1 : -1;
            return this.Z > another.Z ? 1 : -1;
        }

        /// <summary>
        /// Mixes the three coordinate hashes with the 17/23 multiply-add scheme, so (1,2,3) and
        /// (3,2,1) usually get different hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            // Overflow is fine, just wrap
            unchecked
            {
                hash = hash * 23 + this.X.GetHashCode();
                hash = hash * 23 + this.Y.GetHashCode();
                hash = hash * 23 + this.Z.GetHashCode();
            }

            return hash;
        }
        #endregion

        #region Operator

        /// <summary>
        /// Only the vector's X, Y and Z are added; its fourth component plays no part.
        /// </summary>
        public static Point3D operator +(Point3D leftOperand, HVector rightOperand)
        {
            return new Point3D(leftOperand.X + rightOperand.X, leftOperand.Y + rightOperand.Y, leftOperand.Z + rightOperand.Z);
        }

        public static Point3D operator -(Point3D leftOperand, HVector rightOperand)
        {
            return new Point3D(leftOperand.X - rightOperand.X, leftOperand.Y - rightOperand.Y, leftOperand.Z - rightOperand.Z);
        }

        public static HVector operator -(Point3D leftOperand, Point3D rightOperand)
        {
            // The fourth component is 0, marking the result as a direction rather than a position.
            return new HVector(leftOperand.X - rightOperand.X, leftOperand.Y - rightOperand.Y, leftOperand.Z - rightOperand.Z, 0);
        }

        public static bool operator ==(Point3D leftOperand, Point3D rightOperand)
        {
            if (object.ReferenceEquals(leftOperand, null) && object.ReferenceEquals(rightOperand, null))
                return true;
            else if (object.ReferenceEquals(leftOperand, null))
                return false;
            else if (object.ReferenceEquals(rightOperand, null))
                return false;
            return leftOperand.CompareTo(rightOperand) == 0;
        }

        public static bool operator !=(Point3D leftOperand, Point3D rightOperand)
        {
            return !(leftOperand == rightOperand);
        }

        /// <summary>
        /// Deterimine whether two points are equal or not.
        /// Call Point3D.CompareTo(Object obj) to check.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Rejects null and other types before CompareTo, whose cast would otherwise throw.
            if (!(obj is Point3D))
                return false;
            return this.CompareTo(obj) == 0;
        }
        #endregion

        #region Explicit converter
        public static explicit operator HVector(Point3D point)
        {
            return new HVector(point.X,point.Y,point.Z,1);
        }

        /// <summary>
        /// Packs X, Y and Z as 8-byte doubles at offsets 0, 8 and 16 of a 24-byte buffer, in
        /// BitConverter's machine byte order.
        /// </summary>
        public static explicit operator byte[](Point3D opr)
        {
            var buffers = new byte[24];
            
            var xb = BitConverter.GetBytes(opr.X);
            xb.CopyTo(buffers, 0);

            var yb = BitConverter.GetBytes(opr.Y);
            yb.CopyTo(buffers, 8);

            var zb = BitConverter.GetBytes(opr.Z);
            zb.CopyTo(buffers, 16);

            return buffers;
        }

        public static explicit operator double[](Point3D point)
        {
            return new double[3] { point.X, point.Y, point.Z };
        }

        public static explicit operator float[](Point3D point)
        {
            // Narrowing to float rounds each coordinate to about 7 significant digits.
            return new float[3] { (float)point.X, (float)point.Y, (float)point.Z };
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Get centroid from a list of points
        /// </summary>
        /// <param name="pts"></param>
        /// <returns></returns>
        public static Point3D GetCenter(params Point3D[] pts)
        {
            // Returns the arithmetic mean: (0,0,0) and (2,4,6) give (1,2,3). An empty array gives
            // 0/0, so every coordinate is NaN; a null array throws at the foreach.
            double x = 0, y = 0, z = 0;
            foreach(var pt in pts)
            {
                x = x + pt.X;
                y = y + pt.Y;
                z = z + pt.Z;
            }
            return new Point3D( x/ (pts.Length),y / (pts.Length), z / (pts.Length));
        }

        /// <summary>
        /// Same mean as the array overload, divided by Count. An empty collection yields NaN
        /// coordinates.
        /// </summary>
        public static Point3D GetCenter(System.Collections.Generic.ICollection<Point3D> pts)
        {
            double x = 0, y = 0, z = 0;
            foreach (var pt in pts)
            {
                x = x + pt.X;
                y = y + pt.Y;
                z = z + pt.Z;
            }
            return new Point3D(x / (pts.Count), y / (pts.Count), z / (pts.Count));
        }
        /// <summary>
        /// Calculate the distribution direction based of a collection of points
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static XForm GetDistribution(ICollection<Point3D> collection)
        {
            // Every point is taken relative to the centroid before it is accumulated.
            var ctr = Point3D.GetCenter(collection);
            Matrix m = new Matrix(3, 3);

            foreach(var item in collection)
            {
                double[] v = new double[3] { item.X - ctr.X, item.Y - ctr.Y, item.Z - ctr.Z };

                for(byte i = 0; i < 3; i ++)
                {
                    for(byte j = 0; j < 3; j++)
                    {
                        // Adds the outer product v·vᵀ, so m becomes the scatter matrix. For
                        // example, (1,0,0) and (-1,0,0) have centroid (0,0,0) and give m[0,0] = 2
                        // with every other entry 0.
                        m[i, j] = m[i, j] + v[i] * v[j];
                    }
                }
            }
            Eigen eigen = new Eigen(m);
            XForm retVal = new XForm();
            // Eigenvectors 0, 1 and 2 of the scatter matrix, in the order Eigen returns them,
            // become the three directions of the XForm.
            retVal.SetDir(eigen.EigenVectors[0], eigen.EigenVectors[1], eigen.EigenVectors[2]);
            return retVal;
        }
        #endregion

        #region String formater
        /// <summary>
        /// (x, y, z), G4
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // g4 keeps 4 significant digits, so 1.23456 prints as 1.235, and parsing this text
            // back does not restore the full value.
            return string.Format(CultureInfo.InvariantCulture, "({0:g4}, {1:g4}, {2:g4})",
                    this.X, this.Y, this.Z);
        }

        /// <summary>
        /// (x, y, z), reserve decimals to precision, with rounding
        /// </summary>
        /// <returns></returns>
        public string ToString(int precision)
        {
            // Math.Round defaults to round-half-to-even, so 2.5 with precision 0 prints as 2. A
            // precision outside 0 to 15 throws.
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})",
                Math.Round(X, precision), Math.Round(Y, precision), Math.Round(Z, precision));
        }

        #endregion

        #region Static parse and convertors

        /// <summary>
        /// Format (x,y,z).
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static Point3D Parse(string text)
        {
            // Whitespace-only text passes this check and then fails the item count below.
            if (string.IsNullOrEmpty(text))
                throw new ArgumentException(text + " is empty or null");

            // Remove possible format flag
            text = text.Replace('(', ' ');
            text = text.Replace(')', ' ');

            // Splitting on commas, spaces and tabs with empty entries removed means "(1, 2, 3)",
            // "1,2,3" and "1 2 3" each yield three items. Items past the third are ignored.
            var items = text.Split(new char[] {',',' ','\t'}, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 3)
            {
                throw new ArgumentException("Point3D.Parse: argument has fewer than 3 elements");
            }
            // Invariant culture means '.' is the decimal separator. A malformed item throws
            // FormatException.
            double x = double.Parse(items[0], CultureInfo.InvariantCulture);
            double y = double.Parse(items[1], CultureInfo.InvariantCulture);
            double z = double.Parse(items[2], CultureInfo.InvariantCulture);
            return new Point3D(x, y, z);
        }

        /// <summary>
        /// Support format:"(x, y, z)", "(x,y,z)", " x, y, z",
        /// </summary>
        /// <param name="text"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryParse(string text, out Point3D result)
        {
            // Null or empty text returns false.
            if (string.IsNullOrEmpty(text))
            {
                // The default point is (0, 0, 0).
                result = new Point3D();
                return false;
            }

            text = text.Replace('(', ' ');
            text = text.Replace(')', ' ');

            // Only commas split the text here, so "1 2 3" forms a single item and returns false,
            // even though Parse accepts it. Spaces around each item are allowed by
            // NumberStyles.Float.
            var items = text.Split(',');
            bool flag = true;

            Double x = 0, y = 0, z = 0;
            if (items.Length < 3)
            {
                flag = false;
            }
            else
            {
                // Each coordinate is tried on its own. A failed one is set to 0 and clears the
                // flag, so "(1,x,3)" gives (1, 0, 3) and returns false.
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
                if (!Double.TryParse(items[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out z))
                {
                    z = 0;
                    flag = false;
                }
            }

            // Whenever there are at least three items, result holds the partially parsed point
            // even if the method returns false.
            result = new Point3D(x, y, z);
            return flag;
        }
        #endregion
    }
}
