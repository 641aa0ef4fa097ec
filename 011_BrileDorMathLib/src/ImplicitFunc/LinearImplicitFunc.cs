/*
 * Fits f = a*x + b*y + c*z + d by least squares, so that f at each constraint point approximates
 * the matching entry of distances. The constructor builds and solves the 4×4 normal equations. It
 * treats a thrown exception or a non-finite coefficient as a failed fit and clears GoodQuality.
 * GetValue then evaluates the fitted linear field anywhere in space.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    /*
     * Least squares fit of a Implicit function defined by 
     * f = a*x + b*y + c*z + d
     */
    public class LinearImplicitFunc : AbstractScalarField
    {
        #region Data Members
        double[] coefficients;

        #endregion

        #region Public Members
        public LinearImplicitFunc(IList<HVector> constraints, IList<double> distances, BoundingBox domain)
            : base(domain)
        {
            GoodQuality = true;
            Matrix sumX = new Matrix(4, 4);
            Matrix XArr = new Matrix(4, 1);

            coefficients = new double[4];
            // distances is indexed in step with constraints and needs at least as many entries. At
            // least four points not on one plane are needed, since fewer make sumX singular.
            for (int pointNum = 0; pointNum < constraints.Count; pointNum++)
            {
                coefficients[0] = constraints[pointNum].X;
                coefficients[1] = constraints[pointNum].Y;
                coefficients[2] = constraints[pointNum].Z;
                coefficients[3] = 1;

                for (ushort i = 0; i < sumX.Row; i++)
                {
                    for (ushort j = 0; j < sumX.Col; j++)
                        sumX[i, j] += coefficients[i] * coefficients[j];
                    XArr[i, 0] += coefficients[i] * distances[pointNum];
                }
            }

            try
            {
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

        public override double GetValue(Point3D pos)
        {
            return coefficients[0] * pos.X + coefficients[1] * pos.Y + coefficients[2] * pos.Z + coefficients[3];
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        public override bool GoodQuality { get; protected set; }

        /// <summary>
        /// Returns the coefficient array itself, so a change made through it alters GetValue.
        /// </summary>
        internal double[] Params { get { return coefficients; } }
        #endregion
    }
}
