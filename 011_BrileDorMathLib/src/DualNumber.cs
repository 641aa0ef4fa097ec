using System;

namespace BrileDor.MathLib
{
    /// <summary>
    /// DualNumber represents dual number struct.
    /// </summary>
    /// <remarks>
    /// A dual number is defined as "A+Bε", where A is non-infinitesimal real number, B is infinitesimal real number, and ε is infinitesimal number which meets ε*ε=0. However, it can not directly divide by 0, i.e. not (1/0).
    /// </remarks>
    public struct DualNumber : IComparable
    {
        /// <summary>
        /// Gets or sets A in "A+Bε.
        /// </summary>
        public double A { get; set; }

        /// <summary>
        /// Gets or sets B in "A+Bε".
        /// </summary>
        public double B { get; set; }

        /// <summary>
        /// B defaults to 0, which gives a plain real number.
        /// </summary>
        public DualNumber(double a, double b = 0.0)
            : this()
        {
            A = a;
            B = b;
        }

        public int CompareTo(object obj)
        {
            // The unboxing cast throws for null or any other type, so Equals throws for them
            // instead of returning false.
            var dN = (DualNumber)obj;

            // Equal only when both parts match; otherwise ordered by A, then by B when A matches.
            // A NaN A gives 1.
            return A == dN.A && B == dN.B ? 0 : A < dN.A || (A == dN.A && B < dN.B) ? -1 : 1;
        }

        public static bool operator >(DualNumber leftOperand, DualNumber rightOperand)
        {
            return leftOperand.CompareTo(rightOperand) == 1;
        }

        public static bool operator <(DualNumber leftOperand, DualNumber rightOperand)
        {
            return leftOperand.CompareTo(rightOperand) == -1;
        }

        public static bool operator >=(DualNumber leftOperand, DualNumber rightOperand)
        {
            return leftOperand.CompareTo(rightOperand) >= 0;
        }

        public static bool operator <=(DualNumber leftOperand, DualNumber rightOperand)
        {
            return leftOperand.CompareTo(rightOperand) <= 0;
        }

        public static bool operator ==(DualNumber leftOperand, DualNumber rightOperand)
        {
            return leftOperand.CompareTo(rightOperand) == 0;
        }

        public static bool operator !=(DualNumber leftOperand, DualNumber rightOperand)
        {
            return !(leftOperand == rightOperand);
        }

        public override string ToString()
        {
            // A negative B prints as a subtraction, so (1, -2) gives "(1 - 2ε)". Numbers are
            // formatted with the current culture.
            return B >= 0 ? string.Format($"({A} + {B}\u03B5)") : string.Format($"({A} - {-B}\u03B5)");
        }

        public override bool Equals(object obj)
        {
            return CompareTo(obj) == 0;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Gets an dual number that has the same A value and opposite B value.
        /// </summary>
        /// <param name="rightOperand">DualNumber.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator ~(DualNumber rightOperand)
        {
            // Conjugate: (a + bε)(a - bε) = a², since ε² = 0.
            return new DualNumber(rightOperand.A, -rightOperand.B);
        }

        /// <summary>
        /// Adds two dual numbers.
        /// </summary>
        /// <param name="leftOperand">DualNumberLeft-operand.</param>
        /// <param name="rightOperand">DualNumberRight-operand.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator +(DualNumber leftOperand, DualNumber rightOperand)
        {
            return new DualNumber(leftOperand.A + rightOperand.A, leftOperand.B + rightOperand.B);
        }

        /// <summary>
        /// Subtracts one dual number from another.
        /// </summary>
        /// <param name="leftOperand">Left-operand.</param>
        /// <param name="rightOperand">Right-operand.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator -(DualNumber leftOperand, DualNumber rightOperand)
        {
            return new DualNumber(leftOperand.A - rightOperand.A, leftOperand.B - rightOperand.B);
        }

        /// <summary>
        /// Gets an dual number that has the opposite A value and opposite B value.
        /// </summary>
        /// <param name="rightOperand">DualNumber.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator -(DualNumber rightOperand)
        {
            return new DualNumber(-rightOperand.A, -rightOperand.B);
        }

        /// <summary>
        /// Multiplies one dual number by another.
        /// </summary>
        /// <param name="leftOperand">Left-multiplicand.</param>
        /// <param name="rightOperand">Right-multiplicand.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator *(DualNumber leftOperand, DualNumber rightOperand)
        {
            // Because ε² = 0, the B * B term drops: (2 + 3ε)(4 + 5ε) = 8 + 22ε.
            return new DualNumber(leftOperand.A * rightOperand.A, leftOperand.A * rightOperand.B + leftOperand.B * rightOperand.A);
        }

        /// <summary>
        /// Multiplies dual number by left-multiplicand.
        /// </summary>
        /// <param name="leftOperand">DualNumber.</param>
        /// <param name="rightOperand">Double.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator *(DualNumber leftOperand, double rightOperand)
        {
            return new DualNumber(leftOperand.A * rightOperand, leftOperand.B * rightOperand);
        }

        /// <summary>
        /// Multiplies dual number by right-multiplicand.
        /// </summary>
        /// <param name="leftOperand">Double.</param>
        /// <param name="rightOperand">DualNumber.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator *(double leftOperand, DualNumber rightOperand)
        {
            return new DualNumber(leftOperand * rightOperand.A, leftOperand * rightOperand.B);
        }

        /// <summary>
        /// Divides one dual number by another.
        /// </summary>
        /// <param name="leftOperand">Dividend.</param>
        /// <param name="rightOperand">Divisor.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator /(DualNumber leftOperand, DualNumber rightOperand)
        {
            // (a + bε)/(c + dε) = a/c + (bc - ad)/c² ε, defined only for c ≠ 0. With c = 0, double
            // division yields infinity or NaN rather than an exception. Example: (8 + 22ε)/(4 +
            // 5ε) = 2 + 3ε.
            return new DualNumber(leftOperand.A / rightOperand.A, (leftOperand.B * rightOperand.A - leftOperand.A * rightOperand.B) / (rightOperand.A * rightOperand.A));
        }


        /// <summary>
        /// Divides dual number by double.
        /// </summary>
        /// <param name="leftOperand">Dividend.</param>
        /// <param name="rightOperand">Divisor.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator /(DualNumber leftOperand, double rightOperand)
        {
            return new DualNumber(leftOperand.A / rightOperand, leftOperand.B / rightOperand);
        }


        /// <summary>
        /// Divides double by dual number.
        /// </summary>
        /// <param name="leftOperand">Dividend.</param>
        /// <param name="rightOperand">Divisor.</param>
        /// <returns>Dual number.</returns>
        public static DualNumber operator /(double leftOperand, DualNumber rightOperand)
        {
            // x/(c + dε) = x/c - x·d/c² ε, so 1/(2 + ε) = 0.5 - 0.25ε.
            return new DualNumber(leftOperand / rightOperand.A, -leftOperand * rightOperand.B / (rightOperand.A * rightOperand.A));
        }
    }

}
