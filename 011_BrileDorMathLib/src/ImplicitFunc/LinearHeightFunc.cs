/*
 * Fits the plane z = a*u + b*v + c to a list of 3D points by least squares, using each point's X
 * and Y as inputs and Z as the height. The constructor builds the 3×3 normal equations, solves
 * them through a matrix inverse and stores the three coefficients. It then records whether the
 * solve succeeded and the mean absolute residual. Every GetValue overload evaluates the plane from
 * X and Y alone.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    /*
     * Least squares fit of a linear function to the heights described by 
     * a height distribution. f = a*u + b*v + c
     */
    public class LinearHeightFunc : AbstractScalarField, IHeightFunction
    {
        #region Data Members
        /// <summary>
        /// Holds a, b, c in that order; during the first constructor loop it also serves as the
        /// scratch basis row (X, Y, 1) of the current point.
        /// </summary>
        protected IList<double> coefficients;

        #endregion

        #region Public Members
        public LinearHeightFunc(IList<HVector> constraints, BoundingBox domain)
            : base(domain)
        {
            GoodQuality = true;
            //function is given by flat/plane
            Matrix sumX = new Matrix(3, 3);
            Matrix X = new Matrix(3, 1);

            coefficients = new double[3];
            // sumX sums the outer products of (X, Y, 1) and X sums (X, Y, 1) scaled by Z; at least
            // three points not on one line in XY are needed, or sumX is singular.
            foreach (var point in constraints)
            {
                coefficients[0] = point.X;
                coefficients[1] = point.Y;
                coefficients[2] = 1;

                for (ushort i = 0; i < sumX.Row; i++)
                {
                    for (ushort j = 0; j < sumX.Col; j++)
                        sumX[i, j] += coefficients[i] * coefficients[j];
                    X[i, 0] += coefficients[i] * point.Z;
                }
            }

            try
            {
                // Example: points (0,0,1), (1,0,3), (0,1,2) give a=2, b=1, c=1, and AvgError is 0
                // because the plane passes through all three.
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
            // An empty constraint list makes this 0/0, so AvgError becomes NaN.
            AvgError = AvgError / constraints.Count;
        }

        public double AvgError { get; private set; }

        public override bool GoodQuality { get; protected set; }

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
            return coefficients[0] * u + coefficients[1] * v + coefficients[2];
        }
        #endregion
    }
}
