/*
 * Fits a height function z = f(x, y) to constraint points by linear least squares, using a full
 * fourth-degree polynomial in x and y with fifteen terms, and reports its mean absolute vertical
 * error. The constructor accumulates the normal equations, solves them and flags a non-finite
 * result or a failed solve through GoodQuality. It then measures AvgError on the same points. Each
 * input's Z is the fitting target and is ignored during evaluation.
 */
using System;
using System.Collections.Generic;


namespace BrileDor.MathLib.ImplicitFunc
{
    public class FourthPowerHeightFunc : AbstractScalarField, IHeightFunction
    {
        /// <summary>
        /// Fifteen terms, ordered from x to the fourth down to the constant, matching GetValue. The
        /// array also serves as per-point scratch space during construction.
        /// </summary>
        protected IList<double> coefficients;

        public FourthPowerHeightFunc(IList<HVector> constraints, BoundingBox domain)
            : base(domain)
        {
            this.GoodQuality = true;

            // With fewer than fifteen points, A is a sum of fewer than fifteen rank-one matrices
            // and is therefore singular.
            const int n = 15;
            Matrix A = new Matrix(n, n);
            Matrix b = new Matrix(n, 1);
            coefficients = new double[n];

            foreach (HVector point in constraints)
            {
                coefficients[0] = point.X*point.X*point.X*point.X;
                coefficients[1] = point.X*point.X*point.X*point.Y;
                coefficients[2] = point.X*point.X*point.Y*point.Y;
                coefficients[3] = point.X*point.Y*point.Y*point.Y;
                coefficients[4] = point.Y*point.Y*point.Y*point.Y;
                coefficients[5] = point.X*point.X*point.X;
                coefficients[6] = point.X*point.X*point.Y;
                coefficients[7] = point.X*point.Y*point.Y;
                coefficients[8] = point.Y*point.Y*point.Y;
                coefficients[9] = point.X*point.X;
                coefficients[10] = point.X*point.Y;
                coefficients[11] = point.Y*point.Y;
                coefficients[12] = point.X;
                coefficients[13] = point.Y;
                coefficients[14] = 1;

                // Accumulates A = M transpose M and b = M transpose z. For the point (1, 2, 5) the
                // row is 1, 2, 4, 8, 16, 1, 2, 4, 8, 1, 2, 4, 1, 2, 1, and b gains that row times
                // 5.
                for (ushort i = 0; i < A.Row; i++)
                {
                    for (ushort j = 0; j < A.Col; j++)
                        A[i, j] = A[i, j] + coefficients[i] * coefficients[j];
                    b[i, 0] = b[i, 0] + coefficients[i] * point.Z;
                }
            }
            // An inversion failure leaves the last point's monomials as coefficients and
            // sets GoodQuality to false.
            try
            {
                b = A.GetInverse() * b;
                for (ushort i = 0; i < b.Row; i++)
                {
                    if (Double.IsNaN(b[i, 0]) || Double.IsInfinity(b[i, 0]))
                        this.GoodQuality = false;
                    coefficients[i] = b[i, 0];
                }
            }
            catch (Exception) { this.GoodQuality = false; }

            // AvgError is computed even when GoodQuality is false. With no constraints it is 0/0,
            // which is NaN.
            AvgError = 0;
            foreach(HVector cons in constraints)
            {
                AvgError += Math.Abs(GetValue(cons.X, cons.Y) - cons.Z);
            }
            AvgError /= constraints.Count;
        }

        public double AvgError { get; private set; }

        public override bool GoodQuality { get; protected set; }

        /// <summary>
        /// Only X and Y take part in evaluation.
        /// </summary>
        public override double GetValue(HVector pos)
        {
            return GetValue(pos.X, pos.Y);
        }

        public override double GetValue(Point3D pos)
        {
            return GetValue(pos.X, pos.Y);
        }

        public double GetValue(double u, double v)
        {
            return
                coefficients[0] * u * u * u * u
                + coefficients[1] * u * u * u * v
                + coefficients[2] * u * u * v * v
                + coefficients[3] * u * v * v * v
                + coefficients[4] * v * v * v * v
                + coefficients[5] * u * u * u
                + coefficients[6] * u * u * v
                + coefficients[7] * u * v * v
                + coefficients[8] * v * v * v
                + coefficients[9] * u * u
                + coefficients[10] * u * v
                + coefficients[11] * v * v
                + coefficients[12] * u
                + coefficients[13] * v
                + coefficients[14];
        }
    }
}
