using System;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Represents a complex number.
    /// </summary>
    public struct Complex : IComparable
    {
        /// <summary>
        /// Gets or sets Real number.
        /// </summary>
        public double Real { get; set; }

        /// <summary>
        /// Gets or sets Imaginary number.
        /// </summary>
        public double Img { get; set; }

        /// <summary>
        /// Initializes a new Complex value.
        /// </summary>
        public Complex(double real, double img) : this()
        {
            // Chaining to this() zeroes the hidden backing fields first. A struct constructor
            // cannot use the property setters until every field is assigned.
            Real = real;
            Img = img;
        }

        #region IComparable Members

        public int CompareTo(object obj)
        {
            // Unboxing throws InvalidCastException for an argument that is not a Complex, and
            // NullReferenceException for null.
            Complex cRhs = (Complex)obj;
            // Equality is exact on both parts, with no tolerance.
            if (Real == cRhs.Real && Img == cRhs.Img) return 0;
            // Values are ordered by squared magnitude, which avoids a square root. Different
            // values with equal magnitude are ordered by real part, then imaginary part: 3+4i
            // against 5+0i compares as 25 to 25, then 3 to 5.
            double lhsMag = Real * Real + Img * Img;
            double rhsMag = cRhs.Real * cRhs.Real + cRhs.Img * cRhs.Img;
            if (lhsMag != rhsMag)
                return (lhsMag > rhsMag) ? 1 : -1;
            if (Real != cRhs.Real)
                return (Real > cRhs.Real) ? 1 : -1;
            if (Img > cRhs.Img)
                return 1;
            else
                return -1;
        }

        public override bool Equals(object obj)
        {
            // Checking the type first stops Equals from throwing on other types or null, as
            // CompareTo would.
            if (!(obj is Complex))
                return false;
            return (CompareTo(obj) == 0);
        }

        /// <summary>
        /// Performs a <see cref="Complex" /> comparison between two members.
        /// </summary>
        /// <param name="leftOperand"><see cref="Complex" /> operand.</param>
        /// <param name="rightOperand"><see cref="Complex" /> operand.</param>
        /// <returns><c>true</c> if <paramref name="leftOperand" /> is greater than <paramref name="rightOperand" />; otherwise <c>false</c>.</returns>
        public static bool operator >(Complex leftOperand, Complex rightOperand)
        {
            // CompareTo only returns -1, 0 or 1, so testing for exactly 1 matches testing for
            // greater than zero.
            return (leftOperand.CompareTo(rightOperand) == 1);
        }
        /// <summary>
        /// Performs a <see cref="Complex" /> comparison between two members.
        /// </summary>
        /// <param name="leftOperand"><see cref="Complex" /> operand.</param>
        /// <param name="rightOperand"><see cref="Complex" /> operand.</param>
        /// <returns><c>true</c> if <paramref name="leftOperand" /> is less than <paramref name="rightOperand" />; otherwise <c>false</c>.</returns>
        public static bool operator <(Complex leftOperand, Complex rightOperand)
        {
            return (leftOperand.CompareTo(rightOperand) == -1);
        }
        /// <summary>
        /// Performs a <see cref="Complex" /> comparison between two members.
        /// </summary>
        /// <param name="leftOperand"><see cref="Complex" /> operand.</param>
        /// <param name="rightOperand"><see cref="Complex" /> operand.</param>
        /// <returns><c>true</c> if <paramref name="leftOperand" /> is greater than or equal to <paramref name="rightOperand" />; otherwise <c>false</c>.</returns>
        public static bool operator >=(Complex leftOperand, Complex rightOperand)
        {
            return (leftOperand.CompareTo(rightOperand) >= 0);
        }
        /// <summary>
        /// Performs a <see cref="Complex" /> comparison between two members.
        /// </summary>
        /// <param name="leftOperand"><see cref="Complex" /> operand.</param>
        /// <param name="rightOperand"><see cref="Complex" /> operand.</param>
        /// <returns><c>true</c> if <paramref name="leftOperand" /> is less than or equal to <paramref name="rightOperand" />; otherwise <c>false</c>.</returns>
        public static bool operator <=(Complex leftOperand, Complex rightOperand)
        {
            return (leftOperand.CompareTo(rightOperand) <= 0);
        }
        /// <summary>
        /// Performs a <see cref="Complex" /> comparison between two members.
        /// </summary>
        /// <param name="leftOperand"><see cref="Complex" /> operand.</param>
        /// <param name="rightOperand"><see cref="Complex" /> operand.</param>
        /// <returns><c>true</c> if <paramref name="leftOperand" /> is equal to <paramref name="rightOperand" />; otherwise <c>false</c>.</returns>
        public static bool operator ==(Complex leftOperand, Complex rightOperand)
        {
            if (((object)leftOperand) == null)
                return ((object)rightOperand == null);
            return (leftOperand.CompareTo(rightOperand) == 0);
        }
        /// <summary>
        /// Performs a <see cref="Complex" /> comparison between two members.
        /// </summary>
        /// <param name="leftOperand"><see cref="Complex" /> operand.</param>
        /// <param name="rightOperand"><see cref="Complex" /> operand.</param>
        /// <returns><c>true</c> if <paramref name="leftOperand" /> is not equal to <paramref name="rightOperand" />; otherwise <c>false</c>.</returns>
        public static bool operator !=(Complex leftOperand, Complex rightOperand)
        {
            return !(leftOperand == rightOperand);
        }
        public override int GetHashCode()
        {
            return ((17 * 23) + Real.GetHashCode()) * 23 + Img.GetHashCode();
        }
        #endregion

        #region Mathematical operators

        public static Complex operator +(Complex leftOperand, Complex rightOperand)
        {
            return new Complex(leftOperand.Real + rightOperand.Real,
                leftOperand.Img + rightOperand.Img);
        }
        public static Complex operator +(double leftOperand, Complex rightOperand)
        {
            return new Complex(leftOperand + rightOperand.Real, rightOperand.Img);
        }
        public static Complex operator +(Complex leftOperand, double rightOperand)
        {
            return new Complex(leftOperand.Real + rightOperand, leftOperand.Img);
        }
        public static Complex operator -(Complex leftOperand, Complex rightOperand)
        {
            return new Complex(leftOperand.Real - rightOperand.Real,
                leftOperand.Img - rightOperand.Img);
        }
        public static Complex operator -(double leftOperand, Complex rightOperand)
        {
            return new Complex(leftOperand - rightOperand.Real, -rightOperand.Img);
        }
        public static Complex operator -(Complex leftOperand, double rightOperand)
        {
            return new Complex(leftOperand.Real - rightOperand, leftOperand.Img);
        }
        public static Complex operator -(Complex rightOperand)
        {
            return new Complex(-rightOperand.Real, -rightOperand.Img);
        }
        public static Complex operator *(Complex leftOperand, Complex rightOperand)
        {
            return new Complex(leftOperand.Real * rightOperand.Real - leftOperand.Img * rightOperand.Img,
                leftOperand.Real * rightOperand.Img + leftOperand.Img * rightOperand.Real);
        }
        public static Complex operator /(Complex leftOperand, Complex rightOperand)
        {
            // Numerator and divisor are both multiplied by the divisor's conjugate, so the
            // denominator is real. For example, (1+2i)/(3+4i) = (11+2i)/25 = 0.44+0.08i. A zero
            // divisor makes the denominator 0, which gives infinite or NaN parts rather than an
            // exception.
            double denominator = rightOperand.Real * rightOperand.Real + rightOperand.Img * rightOperand.Img;
            return new Complex((leftOperand.Real * rightOperand.Real + leftOperand.Img * rightOperand.Img) / denominator,
                (-leftOperand.Real * rightOperand.Img + leftOperand.Img * rightOperand.Real) / denominator);
        }
        public static Complex Divide(Complex leftOperand, Complex rightOperand)
        {
            return leftOperand / rightOperand;
        }
        public static Complex operator *(Complex leftOperand, double rightOperand)
        {
            return new Complex(leftOperand.Real * rightOperand, leftOperand.Img * rightOperand);
        }
        public static Complex operator *(double leftOperand, Complex rightOperand)
        {
            return new Complex(leftOperand * rightOperand.Real, leftOperand * rightOperand.Img);
        }
        public static Complex operator /(double leftOperand, Complex rightOperand)
        {
            // This computes a/(c+di) = a(c-di)/(c²+d²), so 2/(1+i) gives 1-i.
            double denominator = rightOperand.Real * rightOperand.Real + rightOperand.Img * rightOperand.Img;
            return new Complex(leftOperand * rightOperand.Real / denominator,
                -leftOperand * rightOperand.Img / denominator);
        }
        public static Complex operator /(Complex leftOperand, double rightOperand)
        {
            // Dividing by 0.0 follows double rules: the parts become infinite or NaN, and no
            // exception is thrown.
            return new Complex(leftOperand.Real / rightOperand, leftOperand.Img / rightOperand);
        }
        /// <summary>
        /// Returns the complex conjugate.
        /// </summary>
        public static Complex operator ~(Complex operand)
        {
            return new Complex(operand.Real, -operand.Img);
        }

        public Complex Pow(double power)
        {
            // Polar form is used: the modulus is raised to the power and the angle is multiplied
            // by it. Zero to a negative power gives an infinite real part and a NaN imaginary
            // part, because Arg of zero is 0 and infinity times sin 0 is NaN.
            double abs = Math.Pow(this.Abs, power);
            double arg = this.Arg;
            return new Complex(abs * Math.Cos(arg * power), abs * Math.Sin(arg * power));
        }
        public Complex Sqrt()
        {
            // Sqrt of -4+0i is about 2i, with a tiny real part from rounding cos(π/2). With Img at
            // -0.0, Arg is -π and the result is about -2i.
            return this.Pow(0.5);
        }
        public override string ToString()
        {
            // The negated test sends a NaN imaginary part to the minus branch. Each part shows at
            // most 7 significant digits, as in (1 - 2i).
            return (!(Img >= 0)) ? String.Format("({0:g7} - {1:g7}i)", Real, Math.Abs(Img)): String.Format("({0:g7} + {1:g7}i)", Real, Img);
        }

        #endregion

        #region Properties
        public double Abs
        {
            get
            {
                // Squaring overflows to infinity once a part exceeds about 1.3e154.
                return Math.Sqrt(Real * Real + Img * Img);
            }
        }
        public double Arg
        {
            get
            {
                // Atan2 returns angles in [-π, π], and Arg of zero is 0.
                return Math.Atan2(Img, Real);
            }
        }
        #endregion
    }
}
