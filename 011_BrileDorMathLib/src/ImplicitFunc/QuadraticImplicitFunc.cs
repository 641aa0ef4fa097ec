/*
 * Fits a general quadric over x, y, z to sampled values by least squares. Each constraint point is
 * expanded into ten basis terms, and the matching entry of dists is its target. The 10×10 normal
 * matrix is the sum of outer products of these basis rows, and the right side is the sum of the
 * rows scaled by their targets. Solving through the inverse gives the ten coefficients. A thrown
 * exception or a non-finite coefficient clears GoodQuality, and GetValue evaluates the quadric at
 * any point.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    /*
     * Least squares fit of a Implicit function defined by 
     * f = a*x*x + b*y*y + c*z*z + d*x*y + e*y*z + f*z*x + g*x + h*y + i*z + j
     * is fit to a set of points 
     */
    public class QuadraticImplicitFunc : AbstractScalarField
    {
        #region Data Members
        double[] coefficients;

        #endregion

        #region Public Members
        public QuadraticImplicitFunc(IList<HVector> constraints, IList<double> dists, BoundingBox domain)
            : base(domain)
        {
            GoodQuality = true;
            Matrix sumX = new Matrix(10, 10);
            Matrix XArr = new Matrix(10, 1);

            coefficients = new double[10];
            for (int pointNum = 0; pointNum < constraints.Count; pointNum++)
            {
                // Basis order is x², y², z², xy, yz, zx, x, y, z, 1; GetValue uses the same order,
                // so the two must change together.
                coefficients[0] = constraints[pointNum].X * constraints[pointNum].X;
                coefficients[1] = constraints[pointNum].Y * constraints[pointNum].Y;
                coefficients[2] = constraints[pointNum].Z * constraints[pointNum].Z;
                coefficients[3] = constraints[pointNum].X * constraints[pointNum].Y;
                coefficients[4] = constraints[pointNum].Y * constraints[pointNum].Z;
                coefficients[5] = constraints[pointNum].Z * constraints[pointNum].X;
                coefficients[6] = constraints[pointNum].X;
                coefficients[7] = constraints[pointNum].Y;
                coefficients[8] = constraints[pointNum].Z;
                coefficients[9] = 1;

                // At least ten points are needed for an invertible sumX; points that all lie on
                // one quadric surface also leave it singular.
                for (ushort i = 0; i < sumX.Row; i++)
                {
                    for (ushort j = 0; j < sumX.Col; j++)
                        sumX[i, j] += coefficients[i] * coefficients[j];
                    XArr[i, 0] += coefficients[i] * dists[pointNum];
                }
            }

            try
            {
                // Row i of the solution becomes coefficient i, so the basis order above fixes
                // which term each coefficient multiplies.
                XArr = sumX.GetInverse() * XArr;
                for (ushort i = 0; i < XArr.Row; i++)
                {
                    if (double.IsInfinity(XArr[i, 0]) || double.IsNaN(XArr[i, 0]))
                        GoodQuality = false;
                    coefficients[i] = XArr[i, 0];
                }
            }
            catch (Exception)
            {
                GoodQuality = false;
            }
        }
        #endregion

        public override double GetValue(Point3D pos)
        {
            return coefficients[0] * pos.X * pos.X
                + coefficients[1] * pos.Y * pos.Y
                + coefficients[2] * pos.Z * pos.Z
                + coefficients[3] * pos.X * pos.Y
                + coefficients[4] * pos.Y * pos.Z
                + coefficients[5] * pos.Z * pos.X
                + coefficients[6] * pos.X
                + coefficients[7] * pos.Y
                + coefficients[8] * pos.Z
                + coefficients[9];
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        public override bool GoodQuality { get; protected set; }

        /// <summary>
        /// Exposes the same array that GetValue reads, typed as IList&lt;double&gt;.
        /// </summary>
        internal IList<double> Params { get { return coefficients; } }
    }
}
