/*
 * Fits the quadratic height surface z = a*u*u + b*u*v + c*v*v + d*u + e*v + f to 3D points by
 * least squares, with each point's X and Y as inputs and Z as the target. It follows the same
 * steps as the linear height fit, but with six basis terms. It accumulates the normal equations,
 * inverts them and copies the solution. GoodQuality is cleared on an exception or a non-finite
 * value, and the mean absolute residual is stored last.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    /*
     * Least squares fit of a quadratic function to the heights described by 
     * a height distribution. f = a*u*u + b*u*v + c*v*v + d*u + e*v + f
     */
    public class QuadraticHeightFunc : AbstractScalarField, IHeightFunction
    {
        #region Data Members
        protected IList<double> coefficients;

        #endregion

        #region Public Members
        public QuadraticHeightFunc(IList<HVector> constraints, BoundingBox domain)
            : base(domain)
        {
            GoodQuality = true;
            Matrix sumX = new Matrix(6, 6);
            Matrix X = new Matrix(6, 1);

            coefficients = new double[6];
            foreach (var point in constraints)
            {
                // The basis order here must match the term order in GetValue(u, v): u², uv, v², u,
                // v, 1.
                coefficients[0] = point.X * point.X;
                coefficients[1] = point.X * point.Y;
                coefficients[2] = point.Y * point.Y;
                coefficients[3] = point.X;
                coefficients[4] = point.Y;
                coefficients[5] = 1;

                // sumX is a sum of rank-one terms, so fewer than six points leave it singular, as
                // do points whose XY all lie on one conic.
                for (ushort i = 0; i < sumX.Row; i++)
                {
                    for (ushort j = 0; j < sumX.Col; j++)
                        sumX[i, j] += coefficients[i] * coefficients[j];
                    X[i, 0] += coefficients[i] * point.Z;
                }
            }

            try
            {
                X = sumX.GetInverse() * X;
                for (ushort i = 0; i < X.Row; i++)
                {
                    if (double.IsInfinity(X[i, 0]) || double.IsNaN(X[i, 0]))
                        GoodQuality = false;
                    coefficients[i] = X[i, 0];
                }
            }
            catch (Exception)
            {
                GoodQuality = false;
            }

            AvgError = 0;
            foreach (HVector p in constraints)
            {
                var e = Math.Abs(GetValue(p.X, p.Y) - p.Z); ;
                AvgError += e;
            }
            // An empty constraint list makes this 0/0, giving NaN.
            AvgError = AvgError / constraints.Count;
        }
        #endregion

        public double AvgError { get; private set; }

        public override bool GoodQuality { get; protected set; }

        public override double GetValue(HVector pos)
        {
            return GetValue(pos.X, pos.Y);
        }

        /// <summary>
        /// The Z of the position is ignored; the surface is evaluated at its X and Y.
        /// </summary>
        public override double GetValue(Point3D pos)
        {
            return GetValue(pos.X, pos.Y);
        }

        public double GetValue(double u, double v)
        {
            return coefficients[0] * u * u + coefficients[1] * u * v + coefficients[2] * v * v + coefficients[3] * u + coefficients[4] * v + coefficients[5];
        }
    }
}
