using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Represents a 3D vector for e.g. position
    /// </summary>
    public struct HVector : IComparable
    {
        /// <summary>
        /// Constructor of HVector
        /// </summary>
        /// <param name="x">The x position</param>
        /// <param name="y">The y position</param>
        /// <param name="z">The z position</param>
        /// <param name="w">The 4-th dimension position, it is 1 in general</param>
        public HVector(double x, double y, double z, double w = 1.0)
            :this()
        {
            // Struct auto-properties can only be set after the this() call initialises the struct.
            // Each constructor chains to it for that reason.
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="opr"></param>
        public HVector(HVector opr):this(opr.X, opr.Y, opr.Z, opr.W)
        { }
        /// <summary>
        /// Constructor from array of double
        /// </summary>
        /// <param name="data">data array with index {0, 1, 2[, 3]} has corresponding X, Y, Z[, W]</param>
        public HVector(double[] data):this()
        {
            // A null array throws before this check is reached.
            if (data.Length < 3) {
                throw new ArgumentException("data.Length less than 3");
            }
            X = data[0];
            Y = data[1];
            Z = data[2];
            // Elements past index 3 are ignored. W defaults to 1 when only three are given.
            W = data.Length >= 4 ? data[3] : 1;
        }

        /// <summary>
        /// Constructor from array of float
        /// </summary>
        /// <param name="data">data array with index {0, 1, 2[, 3]} has corresponding X, Y, Z[, W]</param>
        public HVector(float[] data):this()
        {
            if (data.Length < 3) {
                throw new ArgumentException("data.Length less than 3");
            }
            X = data[0];
            Y = data[1];
            Z = data[2];
            W = data.Length >= 4 ? data[3] : 1;
        }

        /// <summary>
        /// Constructor from IPositionValue
        /// </summary>
        /// <param name="pos">IPositionValue</param>
        public HVector(IPositionValue pos):this(pos.Pos)
        { }

        /// <summary>
        /// The x position
        /// </summary>
        public double X { get; set; }
        /// <summary>
        /// The y position
        /// </summary>
        public double Y { get; set; }
        /// <summary>
        /// The z position
        /// </summary>
        public double Z { get; set; }
        /// <summary>
        /// The 4-th dimension position, it is 1.0 in general
        /// </summary>
        public double W { get; set; }
        /// <summary>
        /// The length of this position
        /// </summary>
        public double Length { 
            get
            {
                return Math.Sqrt(X * X + Y * Y + Z * Z);
            }
        }
        /// <summary>
        /// Return the normal vector of this instance
        /// </summary>
        public HVector Normal
        {
            get {
                // Length ignores W. W is set to 0 so the result reads as a direction. A zero
                // vector returns all zeros, W included.
                double length = Length;
                if (length != 0)
                {
                    length = 1.0 / length;
                    return new HVector(length * X, length * Y, length * Z, 0.0);
                }
                else
                {
                    return new HVector(0, 0, 0, 0);
                }
                
            }

        }
        /// <summary>
        /// Gets and sets value on the specified index
        /// </summary>
        /// <param name="dir">The axis direction to index</param>
        /// <returns>value with specified index</returns>
        public double this[AxisDir dir]
        {
            get {
                // Any value outside X, Y and Z reads W. On set, an unknown value is ignored.
                switch (dir)
                {
                    case AxisDir.X:
                        return X;
                    case AxisDir.Y:
                        return Y;
                    case AxisDir.Z:
                        return Z;
                    case AxisDir.W:
                        default:
                        return W;
                }
            }
            set {
                switch (dir)
                {
                    case AxisDir.X:
                        X = value;
                        break;
                    case AxisDir.Y:
                        Y = value;
                        break;
                    case AxisDir.Z:
                        Z = value;
                        break;
                    case AxisDir.W:
                        W = value;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Determine if this instance is a valid position
        /// </summary>
        public bool IsValid { 
            get
            {
                // Only NaN is rejected. Infinities pass, and W is not checked.
                return !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z);
            }
        }
        /// <summary>
        /// Support comparison instance with other HVector
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            if (!(obj is HVector))
            {
                return 1;
            }
            HVector dst = (HVector)(obj);
            // Exact equality needs all four components to match, including W. Otherwise the order
            // is by squared length, which avoids a square root, with ties broken by component.
            if(X == dst.X && Y == dst.Y && Z == dst.Z && W == dst.W)
            {
                return 0;
            }
            else if(X * X + Y * Y + Z * Z != dst.X * dst.X + dst.Y*dst.Y + dst.Z * dst.Z)
            {
                return X * X + Y * Y + Z * Z > dst.X * dst.X + dst.Y*dst.Y + dst.Z * dst.Z ? 1 : -1;
            }
            else
            {
                int c = X.CompareTo(dst.X);
                if (c == 0) c = Y.CompareTo(dst.Y);
                if (c == 0) c = Z.CompareTo(dst.Z);
                if (c == 0) c = W.CompareTo(dst.W);
                return c;
            }
        }
        /// <summary>
        /// Equals method
        /// </summary>
        /// <param name="obj">object needs to be determined equal or not</param>
        /// <returns>true if equal</returns>
        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }
        /// <summary>
        /// Equality must be determined with tolerance
        /// </summary>
        /// <param name="rhs">right hand side</param>
        /// <param name="tolerance">tolerance</param>
        /// <returns>true if equal</returns>
        public bool LooselyEquals(HVector rhs, double tolerance)
        {
            // Squaring the tolerance lets squared differences be compared without Math.Abs.
            // Example: tolerance 0.01 becomes 0.0001, and a difference of 0.005 squares to
            // 0.000025, which passes. A negative tolerance acts like its positive value. W is
            // compared too. A NaN component makes every test false.
            tolerance *= tolerance;
            return (this.X - rhs.X) * (this.X - rhs.X) <= tolerance && (this.Y - rhs.Y) * (this.Y - rhs.Y) <= tolerance && (this.Z - rhs.Z) * (this.Z - rhs.Z) <= tolerance
                && (this.W - rhs.W) * (this.W - rhs.W) <= tolerance;
        }
        /// <summary>
        /// Unequalities must be determined with tolerance
        /// </summary>
        /// <param name="rhs">right hand side</param>
        /// <param name="tolerance">tolerance</param>
        /// <returns>true if unequal</returns>
        public bool LooselyUnequals(HVector rhs, double tolerance)
        {
            // Same squared test, inverted. With a NaN component this also returns false, so it is
            // not always the opposite of LooselyEquals.
            tolerance *= tolerance;
            return (this.X - rhs.X) * (this.X - rhs.X) > tolerance || (this.Y - rhs.Y) * (this.Y - rhs.Y) > tolerance || (this.Z - rhs.Z) * (this.Z - rhs.Z) > tolerance
                || (this.W - rhs.W) * (this.W - rhs.W) > tolerance;
        }
        /// <summary>
        /// Used for hashtable etc.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // W is left out. Equal vectors still share X, Y and Z, so they hash alike.
            return ((17 * 23 + X.GetHashCode()) * 23 + Y.GetHashCode()) * 23 + Z.GetHashCode();
        }
        /// <summary>
        /// Overloading ==
        /// </summary>
        /// <param name="leftOperand">left operand</param>
        /// <param name="rightOperand">right operand</param>
        /// <returns>true if equal</returns>
        public static bool operator ==(HVector leftOperand, HVector rightOperand)
        {
            if ((object)leftOperand == null && (object)rightOperand == null) { 
                return true; 
            }
            // If only one is null
            if ((object)leftOperand == null)
            {
                return false;
            }
            if ((object)rightOperand == null)
            {
                return false;
            }

            return leftOperand.Equals(rightOperand);
        }
        /// <summary>
        /// Overloading !=
        /// </summary>
        /// <param name="leftOperand">left operand</param>
        /// <param name="rightOperand">right operand</param>
        /// <returns>true if not equal</returns>
        public static bool operator !=(HVector leftOperand, HVector rightOperand)
        {
            return !(leftOperand == rightOperand);
        }
        /// <summary>
        /// Overloading +
        /// </summary>
        /// <param name="leftOperand">left operand</param>
        /// <param name="rightOperand">right operand</param>
        /// <returns>leftOperand + rightOperand</returns>
        public static HVector operator+(HVector leftOperand, HVector rightOperand)
        {
            // The result takes the constructor's default W of 1, whatever the operands' W.
            return new HVector(
                leftOperand.X + rightOperand.X,
                leftOperand.Y + rightOperand.Y,
                leftOperand.Z + rightOperand.Z);
        }
        /// <summary>
        /// Overloading -
        /// </summary>
        /// <param name="leftOperand">left operand</param>
        /// <param name="rightOperand">right operand</param>
        /// <returns>leftOperand - rightOperand</returns>
        public static HVector operator -(HVector leftOperand, HVector rightOperand)
        {
            return new HVector(
                leftOperand.X - rightOperand.X,
                leftOperand.Y - rightOperand.Y,
                leftOperand.Z - rightOperand.Z);
        }

        /// <summary>
        /// Overloading -
        /// </summary>
        /// <param name="rightOperand">right operand</param>
        /// <returns>-rightOperand</returns>
        public static HVector operator -(HVector rightOperand)
        {
            // Negation, like scaling, keeps W unchanged.
            return new HVector(-rightOperand.X, -rightOperand.Y, -rightOperand.Z, rightOperand.W);
        }
        /// <summary>
        /// Overloading *
        /// </summary>
        /// <param name="leftOperand">left operand</param>
        /// <param name="scale">the scale ratio</param>
        /// <returns>leftOperand * scale</returns>
        public static HVector operator *(HVector leftOperand, double scale)
        {
            return new HVector(
                scale * leftOperand.X,
                scale * leftOperand.Y,
                scale * leftOperand.Z, 
                leftOperand.W);
        }
        /// <summary>
        /// use double * HVector 
        /// </summary>
        /// <param name="scale">the scale ration</param>
        /// <param name="v">the vector</param>
        /// <returns></returns>
        public static HVector operator *(double scale, HVector v)
        {
            return new HVector(
                scale * v.X,
                scale * v.Y,
                scale * v.Z,
                v.W);
        }
        /// <summary>
        /// Overloading /
        /// </summary>
        /// <param name="leftOperand">left operand</param>
        /// <param name="scale">the divisor</param>
        /// <returns>leftOperand / scale</returns>
        public static HVector operator /(HVector leftOperand, double scale)
        {
            // A zero divisor gives back the components unscaled, with W set to 0, instead of
            // infinities.
            if(scale == 0)
            {
                return new HVector(leftOperand.X, leftOperand.Y, leftOperand.Z, 0);
            }
            return new HVector(
                leftOperand.X /scale,
                leftOperand.Y /scale,
                leftOperand.Z / scale,
                leftOperand.W);
        }

        /// <summary>
        /// Convert to Point3D
        /// </summary>
        /// <param name="vector"></param>
        public static explicit operator Point3D(HVector vector)
        {
            return new Point3D(vector.X, vector.Y, vector.Z);
        }
        /// <summary>
        /// Convert to Point2D
        /// </summary>
        /// <param name="vector"></param>
        public static explicit operator Point2D(HVector vector)
        {
            // Z and W are dropped.
            return new Point2D(vector.X, vector.Y);
        }

        /// <summary>
        /// Do dot product of 3D vector
        /// </summary>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public double Dot(HVector rightOperand)
        {
            // W takes no part in the product.
            return X * rightOperand.X + Y * rightOperand.Y + Z * rightOperand.Z;
        }

        /// <summary>
        /// Do cross product of 3 dimension HVector, the 4-th dimension of returned value is 1.0
        /// </summary>
        /// <param name="opr">right hand operand</param>
        /// <returns>returned result</returns>
        public HVector Cross(HVector opr)
        {
            // W is fixed at 1 even when both operands are directions. Example: (1, 0, 0) × (0, 1,
            // 0) = (0, 0, 1).
            return new HVector(
                Y * opr.Z - Z * opr.Y,
                Z * opr.X - X * opr.Z,
                X * opr.Y - Y * opr.X, 
                1.0);
        }

        /// <summary>
        /// Returns the included angle between this and v2 in radians
        /// </summary>
        /// <param name="v2">the other HVector</param>
        /// <returns>the radians value</returns>
        public double IncludedAngle(HVector v2)
        {
            var dotProduct = Normal.Dot(v2.Normal);

            // Rounding can push the dot product of two unit vectors slightly past ±1, and
            // Math.Acos returns NaN outside [-1, 1]. If either vector is zero its Normal is zero,
            // the dot is 0, and the result is π/2.
            if (dotProduct > 1)
                dotProduct = 1;
            else if (dotProduct < -1)
                dotProduct = -1;

            return Math.Acos(dotProduct);
        }
        /// <summary>
        /// Return the longest length's axis direction
        /// </summary>
        /// <returns></returns>
        public AxisDir MaxAxis()
        {
            double x = X * X;
            double y = Y * Y;
            double z = Z * Z;
            // Squares are compared, so sign is ignored. Ties favour X, then Y. Example: (-3, 2, 3)
            // gives 9, 4, 9 and returns X.
            if(x >= y && x >= z)
            {
                return AxisDir.X;
            }
            if (y >= x && y >= z)
            {
                return AxisDir.Y;
            }
            return AxisDir.Z;
        }
        /// <summary>
        /// Converts the numeric X, Y, Z and W dimensions of this instance to its equivalent string representation.
        /// </summary>
        /// <returns>string format like (X, Y, Z, W)</returns>
        public override string ToString()
        {
            // g4 keeps four significant digits, so this text may not parse back to the same
            // values.
            return string.Format(CultureInfo.InvariantCulture, "({0:g4}, {1:g4}, {2:g4}, {3:g4})", X, Y, Z, W);
        }
        /// <summary>
        /// Converts the numeric X, Y, Z and W dimensions of this instance to its equivalent string representation.
        /// </summary>
        /// <param name="precision">Decimal precision of the values</param>
        /// <returns>string format like (X, Y, Z, W)</returns>
        public string ToString(int precision)
        {
            // Math.Round accepts precision 0 to 15 and throws ArgumentOutOfRangeException
            // otherwise.
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", Math.Round(X, precision), Math.Round(Y, precision), Math.Round(Z, precision), Math.Round(W, precision));
        }

        /// <summary>
        /// Convenient operator to convert HVector to array of doubles
        /// </summary>
        /// <param name="opr"></param>
        public static explicit operator double[] (HVector opr)
        {
            return new double[] { opr.X, opr.Y, opr.Z, opr.W };
        }

        /// <summary>
        /// Convenient operator to convert HVector to array of floats
        /// </summary>
        /// <param name="opr"></param>
        public static explicit operator float[] (HVector opr)
        {
            // Each component is narrowed to single precision.
            return new float[] { (float)opr.X, (float)opr.Y, (float)opr.Z, (float)opr.W };
        }

        /// <summary>
        /// Convenient operator to convert HVector to array of bytes
        /// </summary>
        /// <param name="opr"></param>
        public static explicit operator byte[](HVector opr)
        {
            // 32 bytes is four 8-byte doubles. BlockCopy counts bytes, and the layout is X, Y, Z,
            // W in machine byte order.
            byte[] bytes = new byte[32];
            double[] data = (double[])opr;
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Returns the mutually perpendicular directions to input
        /// </summary>
        /// <param name="nor">The normalized vector</param>
        /// <param name="uDir">First perpendicular direction</param>
        /// <param name="vDir">Sencond perpendicular direction</param>
        [Obsolete("Use Tuple return method", false)]
        public static void SetOrthoDirs(HVector nor, out HVector uDir, out HVector vDir)
        {
            (HVector uDir, HVector vDir) dirs = GetOrthoDirs(nor);
            uDir = dirs.uDir;
            vDir = dirs.vDir;
        }

        /// <summary>
        /// Get orthogonal directions to input
        /// </summary>
        /// <param name="nor">The input direction</param>
        /// <returns>Returns orthogonal directions</returns>
        public static (HVector uDir, HVector vDir) GetOrthoDirs(HVector nor)
        {
            HVector uDir, vDir;
            switch (nor.MaxAxis())
            {
                // The helper axis is never the dominant one, so the cross product stays well away
                // from zero. For a unit input, (uDir, vDir, nor) come out mutually perpendicular
                // and right-handed, with uDir × vDir = nor. Example: nor = (0, 0, 1) gives vDir =
                // (0, 1, 0) and uDir = (1, 0, 0).
                case AxisDir.X:
                    vDir = nor.Cross(new HVector(0, 1, 0)).Normal;
                    uDir = vDir.Cross(nor).Normal;
                    break;
                case AxisDir.Y:
                    vDir = nor.Cross(new HVector(0, 0, 1)).Normal;
                    uDir = vDir.Cross(nor).Normal;
                    break;
                case AxisDir.Z:
                    vDir = nor.Cross(new HVector(1, 0, 0)).Normal;
                    uDir = vDir.Cross(nor).Normal;
                    break;
                // MaxAxis only returns X, Y or Z, so this branch is not reached. A zero input
                // takes the X branch and yields two zero vectors, because Normal maps zero to
                // zero.
                default:
                    vDir = new HVector(0, 0, 0);
                    uDir = new HVector(0, 0, 0);
                    break;
            }
            // Both directions come from Normal, so their W is 0.
            return (uDir, vDir);
        }

        /// <summary>
        /// Parse string to HVector
        /// </summary>
        /// <param name="text">the input string</param>
        /// <returns>HVector constructed from input string</returns>
        public static HVector Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException(text + " is empty or null");
            }
            // Parentheses become spaces, so "(1, 2, 3)", "1 2 3" and "1,2,3" are all accepted.
            // Elements past the fourth are ignored.
            text = text.Replace('(', ' ');
            text = text.Replace(')', ' ');
            var elements = text.Split (new char[]{ ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (elements.Length < 3)
            {
                throw new ArgumentException("HVector.Parse: argument has fewer than 3 elements");
            }
            // if the data only contains 3 elements, we assign 1 to W
            double x = double.Parse(elements[0], CultureInfo.InvariantCulture);
            double y = double.Parse(elements[1], CultureInfo.InvariantCulture);
            double z = double.Parse(elements[2], CultureInfo.InvariantCulture);
            double w = elements.Length >= 4 ?  double.Parse(elements[3], CultureInfo.InvariantCulture) : 1;
            return new HVector(x, y, z, w);
        }

        /// <summary>
        /// Try parse string to HVector
        /// </summary>
        /// <param name="text">The input string</param>
        /// <returns>true if parsing succeeds</returns>
        public static bool TryParse(string text, out HVector result)
        {
            text = (text ?? string.Empty).Replace('(', ' ');
            text = text.Replace(')', ' ');
            // Only commas separate elements here, unlike Parse.
            var elements = text.Split(new char[] { ',' });
            bool isSucceeded = true;
            double x = 0;
            double y = 0;
            double z = 0;
            double w = 1;
            if (elements.Length < 3)
            {
                isSucceeded = false;
            }
            else
            {
                // On failure, a field that failed is 0 (W is 1), while fields that parsed keep
                // their values. result is always assigned.
                if(!double.TryParse(elements[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x))
                {
                    x = 0;
                    isSucceeded = false;
                }
                if (!double.TryParse(elements[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y))
                {
                    y = 0;
                    isSucceeded = false;
                }
                if (!double.TryParse(elements[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out z))
                {
                    z = 0;
                    isSucceeded = false;
                }
                if (elements.Length >= 4)
                {
                    if(!double.TryParse(elements[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out w))
                    {
                        w = 1;
                        isSucceeded = false;
                    }
                }
            }
            result = new HVector(x, y, z, w);
            return isSucceeded;
        }
        /// <summary>
        /// Save data as asc file
        /// </summary>
        /// <param name="data">The data source</param>
        /// <param name="path">file path</param>
        public static void SaveAscFile(IEnumerable<HVector> data, string path)
        {
            // The extension check ignores case, so ".ASC" is not doubled. Any other name gets
            // ".asc" appended, so "points.txt" becomes "points.txt.asc".
            if (!path.ToLower().EndsWith(".asc"))
            {
                path = path + ".asc";
            }
            // StreamWriter overwrites an existing file. Disposing it flushes the output.
            using (var writer = new StreamWriter(path))
            {
                foreach (var v in data)
                {
                    // Each line holds X, Y, Z only. W is not written.
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.X, v.Y, v.Z));
                }
            }
        }
    }
}
