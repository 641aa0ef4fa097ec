using System;
using System.Collections.Generic;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Represents a bounding box (for a given coordinate system).
    /// </summary>
    public class BoundingBox : ICloneable, IComparable
    {
        // The <lowerLeft> corner of the bounding box ("minimum" corner).
        HVector lowerLeft;

        // The <upperRight> corner of the bounding box ("maximum" corner).
        HVector upperRight;

        /// <summary>
        /// Constructs an empty (invalid) bounding box.
        /// </summary>
        public BoundingBox()
        {
            // The empty box keeps every lower coordinate at float.MaxValue and every upper one at
            // float.MinValue. IsValid is then false, and the first AddPoint replaces both corners
            // on every axis.
            lowerLeft = new HVector(float.MaxValue, float.MaxValue, float.MaxValue, 1.0);
            upperRight = new HVector(float.MinValue, float.MinValue, float.MinValue, 1.0);
        }

        /// <summary>
        /// Constructs a bounding box containing a single point.
        /// </summary>
        /// <param name="centre">Point around which the bounding box is constructed.</param>
        public BoundingBox(HVector centre)
        {
            // A single point gives a valid box of zero size.
            lowerLeft = centre;
            upperRight = centre;
        }

        /// <summary>
        /// Constructs a bounding box from its centre and a dimension vector.
        /// </summary>
        /// <param name="centre">Point around which the bounding box is constructed.</param>
        /// <param name="size">Vector specifying the side-lengths of the bounding box.</param>
        public BoundingBox(HVector centre, HVector size)
        {
            // The corners lie half the size on either side of the centre. Centre (1,1,1) with size
            // (2,4,6) gives (0,-1,-2) to (2,3,4). A negative size component leaves the box
            // invalid.
            lowerLeft = centre - 0.5 * size;
            upperRight = centre + 0.5 * size;
        }

        /// <summary>
        /// Constructs a bounding box containing a single point.
        /// </summary>
        /// <param name="centre">Point around which the bounding box is constructed.</param>
        public BoundingBox(Point3D centre)
            : this((HVector)centre)
        {
        }

        /// <summary>
        /// Constructs a bounding box from its centre and a dimension vector.
        /// </summary>
        /// <param name="centre">Point around which the bounding box is constructed.</param>
        /// <param name="size">Vector specifying the side-lengths of the bounding box.</param>
        public BoundingBox(Point3D centre, HVector size)
            : this((HVector)centre, size)
        {
        }

        /// <summary>
        /// An empty sequence leaves the box empty and invalid.
        /// </summary>
        public BoundingBox(IEnumerable<HVector> points) : this()
        {
            foreach (var e in points)
                AddPoint(e);
        }
        public BoundingBox(IEnumerable<Point3D> points) : this()
        {
            foreach (var e in points)
                AddPoint(e);
        }

        /// <summary>
        /// Constructs a bouding box from an existing one.
        /// </summary>
        /// <param name="rhs">Existing bounding box.</param>
        [Obsolete("Call Clone()")]
        public BoundingBox(BoundingBox rhs)
        {
            lowerLeft = rhs.LowerLeft;
            upperRight = rhs.UpperRight;
        }

        /// <summary>
        /// Compares a bouding box to another one.
        /// </summary>
        /// <param name="obj">Bounding box to compare with.</param>
        public int CompareTo(object obj)
        {
            // A null argument or one that is not a BoundingBox returns 1, so this box sorts after
            // it.
            BoundingBox rhs = obj as BoundingBox;
            if (rhs == null)
                return 1;
            // Boxes with identical corners are equal. Any others are ordered by the Length of
            // Dimension, and equal lengths by the lower corner, then the upper corner.
            if (lowerLeft.CompareTo(rhs.lowerLeft) == 0 && upperRight.CompareTo(rhs.upperRight) == 0)
                return 0;
            else if (!(this.Dimension.Length >= rhs.Dimension.Length))
                return -1;
            else if (this.Dimension.Length > rhs.Dimension.Length)
                return 1;
            int c = lowerLeft.CompareTo(rhs.lowerLeft);
            return c != 0 ? c : upperRight.CompareTo(rhs.upperRight);
        }

        public object Clone()
        {
            // Starting from the empty box does no harm because both corners are overwritten.
            var bb = new BoundingBox();
            bb.lowerLeft = this.LowerLeft;
            bb.upperRight = this.UpperRight;
            return bb;
        }

        // This overrides Object.Equals
        public override bool Equals(object obj)
        {
            return (this.CompareTo(obj) == 0);
        }

        // This overrides Object.GetHashCode
        public override int GetHashCode()
        {
            return lowerLeft.GetHashCode() * 17 + upperRight.GetHashCode();
        }

        public static bool operator ==(BoundingBox leftOperand, BoundingBox rightOperand)
        {
            // The casts to object stop the null checks from calling this operator again.
            if ((object)leftOperand == null)
                return ((object)rightOperand == null);
            return leftOperand.Equals(rightOperand);
        }
        public static bool operator !=(BoundingBox leftOperand, BoundingBox rightOperand)
        {
            return !(leftOperand == rightOperand);
        }
        public static bool operator >(BoundingBox leftOperand, BoundingBox rightOperand)
        {
            // The left operand must not be null, since CompareTo is called on it directly.
            return (leftOperand.CompareTo(rightOperand) > 0);
        }
        public static bool operator <=(BoundingBox leftOperand, BoundingBox rightOperand)
        {
            return (leftOperand.CompareTo(rightOperand) <= 0);
        }
        public static bool operator <(BoundingBox leftOperand, BoundingBox rightOperand)
        {
            return (leftOperand.CompareTo(rightOperand) < 0);
        }
        public static bool operator >=(BoundingBox leftOperand, BoundingBox rightOperand)
        {
            return (leftOperand.CompareTo(rightOperand) >= 0);
        }

        public void AddPoint(HVector point)
        {
            AddPoint((Point3D)point);
        }

        public void AddPoint(Point3D point)
        {
            // Each axis widens on its own. Against the empty box every comparison succeeds, so the
            // first point becomes both corners.
            if (lowerLeft.X > point.X) lowerLeft.X = point.X;
            if (upperRight.X < point.X) upperRight.X = point.X;
            if (lowerLeft.Y > point.Y) lowerLeft.Y = point.Y;
            if (upperRight.Y < point.Y) upperRight.Y = point.Y;
            if (lowerLeft.Z > point.Z) lowerLeft.Z = point.Z;
            if (upperRight.Z < point.Z) upperRight.Z = point.Z;
        }

        public void Expand(double amount)
        {
            // A negative amount shrinks the box, and shrinking by more than half a side makes it
            // invalid. Expanding (0,0,0)-(2,2,2) by 1 gives (-1,-1,-1)-(3,3,3).
            lowerLeft.X -= amount; lowerLeft.Y -= amount; lowerLeft.Z -= amount;
            upperRight.X += amount; upperRight.Y += amount; upperRight.Z += amount;
        }

        [Obsolete("Use Contains(HVector)")]
        public bool IsInside(HVector point)
        {
            return Contains(point);
        }

        /// <summary>
        /// Tests if a point is contained within a boundary box.
        /// </summary>
        /// <param name="point">Point to be tested for containment.</param>
        public bool Contains(HVector point)
        {
            return Contains((Point3D)point);
        }

        /// <summary>
        /// Tests if a point is contained within a boundary box.
        /// </summary>
        /// <param name="point">Point to be tested for containment.</param>
        public bool Contains(Point3D point)
        {
            // Points on a face count as inside. The empty box contains no point, because its lower
            // corner lies above its upper one on every axis.
            if (point.X < lowerLeft.X || upperRight.X < point.X)
                return false;
            if (point.Y < lowerLeft.Y || upperRight.Y < point.Y)
                return false;
            if (point.Z < lowerLeft.Z || upperRight.Z < point.Z)
                return false;
            return true;
        }

        // This method will return a box that contains the 
        // entire volume of both operands.
        public BoundingBox Union(BoundingBox opr)
        {
            // The empty box acts as an identity here. Its float.MaxValue lower corner and
            // float.MinValue upper corner lose every Min and Max, so the union with it equals the
            // other box.
            BoundingBox ret = new BoundingBox();
            ret.lowerLeft.X = Math.Min(lowerLeft.X, opr.lowerLeft.X);
            ret.lowerLeft.Y = Math.Min(lowerLeft.Y, opr.lowerLeft.Y);
            ret.lowerLeft.Z = Math.Min(lowerLeft.Z, opr.lowerLeft.Z);
            ret.upperRight.X = Math.Max(upperRight.X, opr.upperRight.X);
            ret.upperRight.Y = Math.Max(upperRight.Y, opr.upperRight.Y);
            ret.upperRight.Z = Math.Max(upperRight.Z, opr.upperRight.Z);
            return ret;
        }

        // This method will return a box representing the overlap of 
        // the two operands.
        public BoundingBox Intersect(BoundingBox opr)
        {
            BoundingBox ret = new BoundingBox();
            ret.lowerLeft.X = Math.Max(lowerLeft.X, opr.lowerLeft.X);
            ret.lowerLeft.Y = Math.Max(lowerLeft.Y, opr.lowerLeft.Y);
            ret.lowerLeft.Z = Math.Max(lowerLeft.Z, opr.lowerLeft.Z);
            ret.upperRight.X = Math.Min(upperRight.X, opr.upperRight.X);
            ret.upperRight.Y = Math.Min(upperRight.Y, opr.upperRight.Y);
            ret.upperRight.Z = Math.Min(upperRight.Z, opr.upperRight.Z);
            // Disjoint boxes leave some axis with lower above upper. Resetting gives the same
            // empty box as the default constructor. Boxes that only touch give a valid box of zero
            // thickness.
            if (!ret.IsValid())
            {   // reset to default value
                ret.lowerLeft = new HVector(float.MaxValue, float.MaxValue, float.MaxValue, 1.0);
                ret.upperRight = new HVector(float.MinValue, float.MinValue, float.MinValue, 1.0);
            }
            return ret;
        }

        /// <summary>
        /// Returns the lower-left corner of the bounding box.
        /// </summary>
        public HVector LowerLeft { get { return lowerLeft; } }

        /// <summary>
        /// Returns the top-right corner of the bounding box.
        /// </summary>
        public HVector UpperRight { get { return upperRight; } }

        /// <summary>
        /// Returns the corner selected by the bits of <paramref name="code"/> (1: X, 2: Y, 4: Z).
        /// </summary>
        [Obsolete("Use GetCorner")]
        public HVector get_Corner(byte code)
        {
            double x = ((code & 1) == 0) ? lowerLeft.X : upperRight.X;
            double y = ((code & 2) == 0) ? lowerLeft.Y : upperRight.Y;
            double z = ((code & 4) == 0) ? lowerLeft.Z : upperRight.Z;
            return new HVector(x, y, z, 1.0);
        }

        /// <summary>
        /// The corner selected by the bits of <paramref name="code"/>, as get_Corner gives it.
        /// </summary>
        public HVector this[int code] => get_Corner((byte)code);

        /// <summary>
        /// Returns the corner selected by the bits of <paramref name="code"/> (1: X, 2: Y, 4: Z).
        /// </summary>
        public Point3D GetCorner(byte code)
        {
            // A clear bit picks lowerLeft and a set bit picks upperRight. Code 0 is the lower-left
            // corner and 7 the upper-right. Code 5 takes X and Z from upperRight and Y from
            // lowerLeft. Bits above 4 are ignored.
            var x = ((code & 1) == 0) ? lowerLeft.X : upperRight.X;
            var y = ((code & 2) == 0) ? lowerLeft.Y : upperRight.Y;
            var z = ((code & 4) == 0) ? lowerLeft.Z : upperRight.Z;
            return new Point3D(x, y, z);
        }

        /// <summary>
        /// Returns the bounding box of the corners transformed by <paramref name="t1"/>.
        /// </summary>
        public BoundingBox Relocate(XForm t1)
        {
            BoundingBox ret = new BoundingBox();
            // All eight corners are transformed because under a rotation any corner can become an
            // extreme. The result is axis-aligned and can be larger than the transformed box.
            for (byte i = 0; i < 8; i++)
                ret.AddPoint(t1 * GetCorner(i));
            return ret;
        }

        /// <summary>
        /// Returns the centre of the bounding box.
        /// </summary>
        public HVector Center
        {
            get
            {
                // For the empty box this is 0 on each axis, since float.MinValue is the negation
                // of float.MaxValue.
                return 0.5 * (upperRight + lowerLeft);
            }
            set
            {
                // An invalid box has no size to keep, so the centre is added as a point instead.
                // On the empty box this gives a zero-size box at the new centre.
                if (!IsValid())
                {
                    AddPoint(value);
                    return;
                }
                HVector dims = Dimension;
                lowerLeft = value - 0.5 * dims;
                upperRight = value + 0.5 * dims;
            }
        }

        /// <summary>
        /// Returns the centre of the bounding box.
        /// </summary>
        public Point3D CenterPt
        {
            get
            {
                return (Point3D)(0.5 * (upperRight + lowerLeft));
            }
            set
            {
                if (!IsValid())
                {
                    AddPoint(value);
                    return;
                }
                HVector dims = Dimension;
                lowerLeft = (HVector)value - 0.5 * dims;
                upperRight = (HVector)value + 0.5 * dims;
            }
        }
        
        /// <summary>
        /// Gets or sets the side lengths of the bounding box, keeping its centre.
        /// </summary>
        public HVector Dimension
        {
            get
            {
                return upperRight - lowerLeft;
            }
            set
            {
                // The centre must be read before either corner changes. Setting (4,2,0) around
                // centre (1,1,1) gives (-1,0,1) to (3,2,1). Negative components make the box
                // invalid.
                var c = Center;
                lowerLeft = c - 0.5 * value;
                upperRight = c + 0.5 * value;
            }
        }

        /// <summary>
        /// Checks the validity of a particular bounding box.
        /// </summary>
        public bool IsValid()
        {
            // Zero extent on an axis still counts as valid.
            return upperRight.X >= lowerLeft.X && upperRight.Y >= lowerLeft.Y && upperRight.Z >= lowerLeft.Z;
        }

        /// <summary>
        /// Converts <c>BoundingBox</c> to a string.
        /// </summary>
        public override string ToString()
        {
            // The corners are appended straight after the type name, with no separator.
            return base.ToString() + String.Format("{0} {1}", LowerLeft, UpperRight);
        }

    }
}
