using System;
using System.Linq;
using System.Runtime.InteropServices; // For StructLayout
using System.Diagnostics; // For Debug and Trace

namespace BrileDor.MathLib
{
	/// <summary> The class solves the cubic equation and returns 3 real or complex roots.
	///           Based on the theory by G. Birkhoff and S. McLane
	///           It solves cubics of the form: a*x^3 + b*x^2 + c*x + d = 0
	/// </summary>
	public class CubicSolver
	{
		/// <summary>
		/// b-coeff, from b/a
		/// </summary>
		private readonly decimal b;

		/// <summary>
		/// c-coeff, from c/a
		/// </summary>
		private readonly decimal c;

		/// <summary>
		/// d-coeff, from d/a
		/// </summary>
		private readonly decimal d;

		/// <summary>
		/// discriminant tolerance
		/// </summary>
		private double delta_Tol;

		/// <summary>
		/// p*p*p + q*q tolerance
		/// </summary>
		private double delta0_Tol;

		/// <summary>
		/// The first root is always real.
		/// </summary>
		private double root0;

		/// <summary>
		/// The second root  may be real or complex, dependent upon 
		/// the magnitude of the discriminant
		/// In case of a real root, only the REAL part of Root1 is valid
		/// </summary>
		private Complex root1;

		/// <summary>
		/// The third root  may be real or complex, dependent upon 
		/// the magnitude of the discriminant
		/// In case of a real root, only the REAL part of Root2 is valid
		/// </summary>
		private Complex root2;

		/// <summary>
		/// Solves a*x^3 + b*x^2 + c*x + d = 0
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <param name="c"></param>
		/// <param name="d"></param>
		public CubicSolver(double a, double b, double c, double d)
		{
			// A zero leading coefficient would make the divisions below by a meaningless; the
			// equation is then not cubic and is rejected.
			if (a == 0.0D)
			{
				throw (new ArgumentException("CubicSolver: a == 0"));
			}
			// Dividing through by a makes the cubic monic, so every later formula assumes a
			// leading coefficient of 1. For example 2x^3 - 4x^2 + 2x - 6 becomes x^3 - 2x^2 + x -
			// 3.
			this.b = (decimal)(b / a);
			this.c = (decimal)(c / a);
			this.d = (decimal)(d / a);

			// Tolerances must exist before solving, because SolveCubicEq compares the discriminant
			// against delta_Tol.
			GetCubicTolerance();
			SolveCubicEq(); // Solve the cubic.
		}

		/// <summary>
		/// The first root is always real.
		/// </summary>
		public double Root0
		{
			get
			{
				return this.root0;
			}
		}

		/// <summary>
		/// The second root  may be real or complex, dependent upon 
		/// the magnitude of the discriminant
		/// </summary>
		public Complex Root1
		{
			get
			{
				return this.root1;
			}
		}

		/// <summary>
		/// The third root  may be real or complex, dependent upon 
		/// the magnitude of the discriminant
		/// </summary>
		public Complex Root2
		{
			get
			{
				return this.root2;
			}
		}

		/// <summary>
		/// THe smallest value meaningful at this scale
		/// </summary>
		public double Epsilon
		{
			get
			{
				return this.delta_Tol;
			}
		}

		public void GetCubicTolerance()
		{
			decimal ThirdB = b / 3.0M;
			this.delta0_Tol = Math.Max(
											Math.Abs((double)(c / 3.0M)),
											((double)(ThirdB)) * ((double)(ThirdB))
										);

			// e is the largest magnitude among the terms that make up q/2, so e*e is the scale of
			// q*q in the discriminant.
			double e = new double[]
			{
				Math.Abs((double)(0.5M * d)),
				Math.Abs(0.5 * ((double)ThirdB) * ((double)(c))),
				Math.Abs(((double)(ThirdB)) * ((double)(ThirdB)) * ((double)(ThirdB)))
			}.Max();

			// f is the scale of the discriminant, taken as the larger of |p/3|^3 and (q/2)^2. The
			// zero test then stays relative to the size of the coefficients.
			double f = Math.Max(this.delta0_Tol * this.delta0_Tol * this.delta0_Tol, e * e);
			
			// Scale the parameters based on the precision of the machine
			this.delta0_Tol *= 10.0 * Constants.SingleEpsilon;
			// f is a squared or cubed quantity, so it gets a much smaller relative factor than
			// delta0_Tol.
			f *= 10.0 * Constants.SingleEpsilon * Constants.SingleEpsilon;

			this.delta_Tol = f;
		}

		// Find the roots of the cubic. An algorithm by
		// G. Birkhoff and S. McLane yields the roots and determines
		// if they are complex or not
		private double SolveCubicEq()
		{
			// With d = 0, x = 0 is a root and the rest factor to x^2 + b*x + c. Root0 is then 0
			// and the other two come from the quadratic.
			if (d == 0.0M)
			{
				var rt = new QuadraticSolver(1.0, (double)(b), (double)(c));

				root0 = 0.0;
				root1 = rt.Root0;
				root2 = rt.Root1;

				return 0.0;
			} 

			decimal p_Third; // p / 3
			decimal q_Half;  // q / 2 (q is the cubic's q, not a quadratic's q)
			double discriminant; // p*p*p + q*q

			decimal ThirdB = b / 3.0M;

			// Substituting x = t - b/3 removes the squared term and gives t^3 + p*t + q = 0. This
			// line is p/3 = c/3 - (b/3)^2.
			p_Third = -ThirdB * ThirdB + (c / 3.0M);

			q_Half = -ThirdB * ThirdB * ThirdB + 0.5M * ThirdB * c - 0.5M * d;

			discriminant = GetDiscriminant((double)(p_Third), (double)(q_Half));

			this.root0 = 0.0;
			this.root1 = new Complex(0.0, 0.0);
			this.root2 = new Complex(0.0, 0.0);

			// A discriminant within tolerance of zero counts as a repeated root. The test comes
			// first so that rounding noise never sends near-double roots into the complex or
			// trigonometric branches.
			if (Math.Abs(discriminant) <= delta_Tol)
			{
				// The branch methods return delta_Tol unchanged, so Epsilon still reports the
				// discriminant tolerance after solving.
				delta_Tol = IdenticalRealRoots((double)p_Third, q_Half);
			}
			else if (discriminant > 0.0)
			{
				delta_Tol = ConjugateRoots(discriminant, q_Half);
			}
			else
			{
				delta_Tol = DifferentRealRoots((double)p_Third, q_Half);
			}

			return delta_Tol;
		}

		private static double GetDiscriminant(double p_Third, double q_Half)
		{
			return (p_Third) * (p_Third) * (p_Third) + (q_Half) * (q_Half);
		}

		// Call this method if the discriminant is less than 0
		private double DifferentRealRoots(double p_Third, decimal q_Half)
		{
			// In this branch the discriminant is negative, which needs p < 0, so -p/3 is positive
			// and its square root is real.
			p_Third = -p_Third;
			double temp = (p_Third) * (p_Third) * (p_Third);
			Debug.Assert(temp >= 0.0);

			double phi = ((double)q_Half) / Math.Sqrt(temp);

			// Rounding can push the ratio slightly past ±1, and Acos would then return NaN. The
			// clamp prevents that.
			phi = Math.Acos(Utilities.Clamp(phi, -1.0, 1.0));
			Debug.Assert(phi >= 0.0 && phi <= Math.PI);

			double root_Discriminant = 2.0 * Math.Sqrt(p_Third);
			double frac_ThirdB = (double)((b / 3.0M)); // The coefficient in the first term in S&M

			// In the trigonometric form the roots are 2*sqrt(-p/3)*cos((phi + 2kπ)/3) - b/3 for k
			// = 0, 1, 2. All three are real, and only the Real parts of root1 and root2 are set.
			root0 = -frac_ThirdB + root_Discriminant * Math.Cos(phi / 3.0);
			root1.Real = -frac_ThirdB + root_Discriminant * Math.Cos((phi + 2.0 * Math.PI) / 3.0);
			root2.Real = -frac_ThirdB + root_Discriminant * Math.Cos((phi + 4.0 * Math.PI) / 3.0);

			return delta_Tol;
		}

		// Call this method if the discriminant is greater than 0
		private double ConjugateRoots(double discriminant, decimal q_Half)
		{
			double frac_ThirdB = (double)b / 3.0; // The coefficient in the first term in S&M

			// Compute an cube roots
			double alpha = (double)q_Half + Math.Sqrt(discriminant);
			// Math.Pow returns NaN for a negative base with a fractional exponent, so the real
			// cube root is taken of the magnitude and the sign is restored.
			alpha = (alpha < 0.0) ? -Math.Pow(-alpha, 1.0 / 3.0) : Math.Pow(alpha, 1.0 / 3.0);

			double beta = (double)q_Half - Math.Sqrt(discriminant);
			beta = (beta < 0.0) ? -Math.Pow(-beta, 1.0 / 3.0) : Math.Pow(beta, 1.0 / 3.0);

			root0 = -frac_ThirdB + alpha + beta;
			// The pair of complex roots is -(b/3) - (alpha+beta)/2 ± i*sqrt(3)*(alpha-beta)/2.
			double real = frac_ThirdB + (alpha + beta) * 0.5; // The real part of the complex roots
			root1.Real = -real;
			root2.Real = -real;

			real = Math.Sqrt(3.0) * (-beta + alpha) * 0.5; // The imaginary part of the complex roots
			root1.Img = real;
			root2.Img = -real;

			return delta_Tol;
		}

		// Call this method if the discriminant is 0
		private double IdenticalRealRoots(double p_Third, decimal q_Half)
		{
			// When p is also near zero, the root is triple at -b/3. Forcing q to zero keeps
			// cube-root noise out of the result.
			if (Math.Abs(p_Third) < delta0_Tol)
			{
				q_Half = 0.0M;
			}

			double cuberoot_Q = (q_Half < 0.0M) ? -Math.Pow(-((double)(q_Half)), 1.0 / 3.0) : Math.Pow(((double)(q_Half)), 1.0 / 3.0);

			// For a zero discriminant the roots are 2*cbrt(q/2) - b/3 and a double root at
			// -cbrt(q/2) - b/3.
			root0 = -((double)(b)) / 3.0 + 2.0 * cuberoot_Q;
			root1.Real = -(((double)(b)) / 3.0 + cuberoot_Q);
			root2.Real = root1.Real;

			return delta_Tol;
		}
	}
}
