/*
 * Fits a full cubic polynomial in x, y and z (twenty terms) to target values at sample points by
 * linear least squares, then evaluates that polynomial as a scalar field. The constructor builds
 * the normal equations one point at a time, solves them with a matrix inverse and stores the
 * solution in coefficients. GetValue reads the coefficients in the same term order, and that
 * shared order is what ties the two together. GoodQuality reports whether the solve produced only
 * finite numbers.
 */
using System;
using System.Collections.Generic;


namespace BrileDor.MathLib.ImplicitFunc
{
    public class CubicImplicitFunc : AbstractScalarField
    {
        /// <summary>
        /// Twenty values: indices 0 to 9 are cubic terms, 10 to 15 quadratic, 16 to 18 linear and
        /// 19 the constant. During construction the array first serves as per-point scratch space
        /// for the monomials, then is overwritten by the solution.
        /// </summary>
        protected double[] coefficients;

        /// <param name="constraints">three dimentioal points located on the surface</param>
        /// <param name="dists">dists to surface, 0 should be set for points located on the surface</param>
        public CubicImplicitFunc(IList<HVector> constraints, IList<double> dists, BoundingBox domain)
            : base(domain)
        {
            this.GoodQuality = true;

            // A is a sum of one rank-one matrix per point, so with fewer than twenty points it
            // cannot have full rank.
            const int n = 20;

            Matrix A = new Matrix(n, n);
            Matrix b = new Matrix(n, 1);
            coefficients = new double[n];
            // Each point adds the outer product of its monomial vector to A, and that vector times
            // its target distance to b. A ends as M transpose M and b as M transpose d, and dists
            // needs at least as many entries as constraints. If every dist is 0 and A inverts, the
            // solution is all zeros.
            for (int t = 0; t < constraints.Count; t++)
            {
                coefficients[10] = constraints[t].X * constraints[t].X;
                coefficients[11] = constraints[t].Y * constraints[t].Y;
                coefficients[12] = constraints[t].Z * constraints[t].Z;
                coefficients[13] = constraints[t].X * constraints[t].Y;
                coefficients[14] = constraints[t].Y * constraints[t].Z;
                coefficients[15] = constraints[t].Z * constraints[t].X;
                coefficients[16] = constraints[t].X;
                coefficients[17] = constraints[t].Y;
                coefficients[18] = constraints[t].Z;
                coefficients[19] = 1;

                // The cubic terms reuse the squares above, so the quadratic entries must be filled
                // first. For the point (1, 2, 3), entry 3 is x squared times y = 2, entry 8 is z
                // squared times y = 18, and entry 9 is 6.
                coefficients[0] = coefficients[10] * constraints[t].X;
                coefficients[1] = coefficients[11] * constraints[t].Y;
                coefficients[2] = coefficients[12] * constraints[t].Z;
                coefficients[3] = coefficients[10] * constraints[t].Y;
                coefficients[4] = coefficients[11] * constraints[t].Z;
                coefficients[5] = coefficients[12] * constraints[t].X;
                coefficients[6] = coefficients[10] * constraints[t].Z;
                coefficients[7] = coefficients[11] * constraints[t].X;
                coefficients[8] = coefficients[12] * constraints[t].Y;
                coefficients[9] = constraints[t].X * constraints[t].Y * constraints[t].Z;

                for (ushort i = 0; i < A.Row; i++)
                {
                    for (ushort j = 0; j < A.Col; j++)
                        A[i, j] = A[i, j] + coefficients[i] * coefficients[j];
                    b[i, 0] = b[i, 0] + coefficients[i] * dists[t];
                }
            }
            // If inversion throws, the exception is swallowed and coefficients keep the last
            // point's monomials while GoodQuality is set to false.
            try
            {
                b = A.GetInverse() * b;
                for (ushort i = 0; i < b.Row; i++)
                {
                    // A non-finite entry marks the fit as poor, but all twenty values are still
                    // copied.
                    if (Double.IsNaN(b[i, 0]) || Double.IsInfinity(b[i, 0]))
                        this.GoodQuality = false;
                    coefficients[i] = b[i, 0];
                }
            }
            catch (Exception) { this.GoodQuality = false; }
        }

        public override double GetValue(Point3D pos)
        {
            double x2 = pos.X * pos.X;
            double y2 = pos.Y * pos.Y;
            double z2 = pos.Z * pos.Z;
            return
                 coefficients[0] * x2 * pos.X
                 + coefficients[1] * y2 * pos.Y
                 + coefficients[2] * z2 * pos.Z
                 + coefficients[3] * x2 * pos.Y
                 + coefficients[4] * y2 * pos.Z
                 + coefficients[5] * z2 * pos.X
                 + coefficients[6] * x2 * pos.Z
                 + coefficients[7] * y2 * pos.X
                 + coefficients[8] * z2 * pos.Y
                 + coefficients[9] * pos.X * pos.Y * pos.Z
                 + coefficients[10] * x2
                 + coefficients[11] * y2
                 + coefficients[12] * z2
                 + coefficients[13] * pos.X * pos.Y
                 + coefficients[14] * pos.Y * pos.Z
                 + coefficients[15] * pos.Z * pos.X
                 + coefficients[16] * pos.X
                 + coefficients[17] * pos.Y
                 + coefficients[18] * pos.Z
                 + coefficients[19];
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        public override bool GoodQuality { get; protected set; }
        /// <summary>
        /// Returns the live coefficient array itself, in the index order described on the field.
        /// </summary>
        internal IList<double> Params { get { return coefficients; } }
    }
}
