using System;

namespace BrileDor.MathLib
{
	/// <summary>
	/// Solves quadratic equations in the form ax^2+bx+c=0 for real or complex roots.
	/// Roots can be obtained in the Root0 and Root1 properties.
	/// </summary>
	public class QuadraticSolver
	{
		private readonly double b, c;

		/// <summary>
		/// Creates an instance of QuadraticSolver. Throws an exception if the argument 'a' is zero.
		/// </summary>
		public QuadraticSolver(double a, double b, double c)
		{
			if (a == 0)
				throw new System.ArgumentException("QuadraticSolver: a==0");
			// Dividing by a normalises to x^2 + bx + c = 0, which the solver below assumes.
			this.b = b/a;
			this.c = c/a;
			this.SolveEq();
		}

		public Complex Root0 { get; private set; }

		public Complex Root1 { get; private set; }

		private void SolveEq()
		{
			// With a = 1 the discriminant is b^2 - 4c: for x^2 - 3x + 2 it is 1, roots 2 and 1.
			double det = b*b - 4 * c;
			if (det < 0)
			{
				// A negative discriminant gives a conjugate pair -b/2 ± i*sqrt(-det)/2; Root0 has
				// the positive imaginary part.
				det = System.Math.Sqrt(-det);
				this.Root0 = new Complex(-b*0.5, det*0.5);
				this.Root1 = new Complex(-b*0.5, -det*0.5);
			}
			else
			{
				det = System.Math.Sqrt(det);
				this.Root0 = new Complex(0.5*(-b+det), 0.0);
				this.Root1 = new Complex (0.5*(-b-det), 0.0);
			}
		}
	}
}
