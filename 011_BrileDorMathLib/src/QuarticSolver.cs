using System;
namespace BrileDor.MathLib
{
    /// <summary> 
    /// This class provides a quartic equation solver, for a general equation.
    /// It also provides methods to find real roots and those with least imaginary parts.
    /// </summary>
    public class QuarticSolver
    {
        private readonly double b, c, d, e;
        private const double realRatioThreshold = 0.0001;

        /// <summary>
        /// Construct a quartic solver of (a*x^4+b*x^3+c*x^2+d*x+e=0)
        /// </summary>
        /// <param name="a"> Coefficient of X^4 </param>
        /// <param name="b"> Coefficient of X^3 </param>
        /// <param name="c"> Coefficient of X^2 </param>
        /// <param name="d"> Coefficient of X </param>
        /// <param name="e"> Constant term </param>
        public QuarticSolver(double a, double b, double c, double d, double e)
        {
            // The equation is normalized to a monic form, so a must be nonzero.
            if (a == 0) throw new ArgumentException("QuarticSolver: a == 0");
            this.b = b / a;
            this.c = c / a;
            this.d = d / a;
            this.e = e / a;

            // When e = 0, x = 0 is a root and the rest comes from the cubic with the original
            // coefficients. Root1 keeps only the real part of cs.Root0.
            if (this.e == 0)
            {
                CubicSolver cs = new CubicSolver(a, b, c, d);
                Root0 = new Complex(0.0, 0.0);
                Root1 = new Complex(cs.Root0, 0.0);
                Root2 = cs.Root1;
                Root3 = cs.Root2;
            }
            else SolveQuarticEq();

            SortRoot();
        }

        // Solve a general quartic function, return all real roots and 
        // imaginary roots.
        private void SolveQuarticEq()
        {
            // The substitution x = t - b/4 removes the cubic term, leaving t^4 + p t^2 + q t + r.
            double p = c - 3.0 * b * b / 8.0;
            double q = d - b * c / 2.0 + b * b * b / 8.0;
            double r = e - b * d / 4.0 + b * b * c / 16.0 - 3.0 * b * b * b * b / 256.0;

            // The resolvent cubic 8y^3 - 4py^2 - 8ry + (4pr - q^2) = 0 has a root y for which 2y -
            // p splits the depressed quartic into two quadratics.
            CubicSolver cs = new CubicSolver(8, -4.0 * p, -8.0 * r, 4.0 * p * r - q * q);

            double y = cs.Root0;
            Complex l_1, l1, l2;

            l_1 = new Complex(2.0 * y - p, 0.0).Sqrt();
            // If 2y - p is zero, dividing by l_1 would fail, and if it is only rounding noise the
            // division loses the roots. q is then zero, so when q is zero to single precision for
            // the size of p and r, the depressed quartic t^4 + p t^2 + r is solved as a quadratic
            // in t^2.
            double scale = Math.Abs(p) + Math.Sqrt(Math.Abs(r));
            if (Math.Abs(q) <= Constants.SingleEpsilon * scale * Math.Sqrt(scale) || l_1 == new Complex(0, 0)) // quartic freak case
            {
                double disc = p * p - 4.0 * r;
                Complex s = new Complex(disc, 0.0).Sqrt();
                Complex t1 = (-0.5 * p + 0.5 * s).Sqrt();
                Complex t2 = (-0.5 * p - 0.5 * s).Sqrt();
                Root0 = t1 - b / 4.0;
                Root3 = -b / 4.0 - t2;
                if (disc < 0)
                {
                    Root1 = t2 - b / 4.0;
                    Root2 = -b / 4.0 - t1;
                }
                else
                {
                    Root1 = -b / 4.0 - t1;
                    Root2 = t2 - b / 4.0;
                }
                return;
            }
            // Each quadratic factor yields two roots. The result is shifted back by -b/4.
            l1 = (-2.0 * y - p + 2.0 * q / l_1).Sqrt();
            l2 = (-2.0 * y - p - 2.0 * q / l_1).Sqrt();
            Root0 = -0.5 * l_1 + 0.5 * l1 - b / 4.0;
            Root1 = -0.5 * l_1 - 0.5 * l1 - b / 4.0;
            Root2 = 0.5 * l_1 + 0.5 * l2 - b / 4.0;
            Root3 = 0.5 * l_1 - 0.5 * l2 - b / 4.0;
        }

        // Sort roots. Real roots in the beginning, and image parts in decreasing order.
        private void SortRoot()
        {
            Complex[] r = new Complex[] { Root0, Root1, Root2, Root3 };
            // A root counts as real when its imaginary part is at most 1e-4 of its real part. A root
            // with real part 0 is therefore real only when its imaginary part is 0. Roots are assumed
            // to come in pairs (0,1) and (2,3).
            if (Math.Abs(Root0.Img) <= realRatioThreshold * Math.Abs(Root0.Real))
            {
                if (Math.Abs(Root2.Img) <= realRatioThreshold * Math.Abs(Root2.Real))
                {
                    // Four real roots.
                    double[] real = new double[] { Root0.Real, Root1.Real, Root2.Real, Root3.Real };
                    // Array.Sort is ascending, so the roots are stored in reverse to put them in
                    // descending order.
                    Array.Sort(real);
                    Root0 = new Complex(real[3], 0);
                    Root1 = new Complex(real[2], 0);
                    Root2 = new Complex(real[1], 0);
                    Root3 = new Complex(real[0], 0);
                    return;
                }

            }

            if (Math.Abs(Root0.Img) <= realRatioThreshold * Math.Abs(Root0.Real))
            {
                // Root0, root1 real, root2, root3 imaginary
                if (Root0.Real < Root1.Real)
                {
                    Complex temp = Root0;
                    Root0 = Root1;
                    Root1 = temp;
                }
                if (Root2.Img < Root3.Img)
                {
                    Complex temp = Root2;
                    Root2 = Root3;
                    Root3 = temp;
                }
                return;
            }

            // The real pair moves to the front, larger first. The complex pair follows with the
            // larger imaginary part first.
            if (Math.Abs(Root2.Img) <= realRatioThreshold * Math.Abs(Root2.Real))
            {
                // Root2, root3 real, root0, root1 imaginary
                if (Root2.Real > Root3.Real)
                {
                    Root0 = r[2];
                    Root1 = r[3];
                }
                else
                {
                    Root0 = r[3];
                    Root1 = r[2];
                }
                if (r[0].Img > r[1].Img)
                {
                    Root2 = r[0];
                    Root3 = r[1];
                }
                else
                {
                    Root2 = r[1];
                    Root3 = r[0];
                }
                return;
            }

            // Four imaginary roots.
            if (Root0.Real < Root2.Real)
            {
                Root0 = r[2];
                Root1 = r[3];
                Root2 = r[0];
                Root3 = r[1];
            }
            if (Root0.Img < Root1.Img)
            {
                Complex temp = Root0;
                Root0 = Root1;
                Root1 = temp;
            }
            if (Root2.Img < Root3.Img)
            {
                Complex temp = Root2;
                Root2 = Root3;
                Root3 = temp;
            }
        }

        #region Public Properties
        /// <summary> The Root of x^4+bx^3+cx^2+dx+e=0 </summary>
        public Complex Root0 { get; private set; }

        /// <summary> The Root of x^4+bx^3+cx^2+dx+e=0 </summary>
        public Complex Root1 { get; private set; }

        /// <summary> The Root of x^4+bx^3+cx^2+dx+e=0 </summary>
        public Complex Root2 { get; private set; }

        /// <summary> The Root of x^4+bx^3+cx^2+dx+e=0 </summary>
        public Complex Root3 { get; private set; }
        #endregion
    }
}
