/*
 * Interpolates scattered 3D values with a thin-plate radial basis plus a linear term. For N points
 * the constructor builds an (N+4)×(N+4) system. Its top-left block holds the kernel of each pair's
 * squared distance, and the last four rows and columns hold 1, X, Y, Z of each point. The right
 * side holds dists followed by four entries left as created. Solving gives N kernel weights and
 * four affine weights, and GetValue sums kernels centred on the stored points and adds the affine
 * part.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDor.MathLib.ImplicitFunc
{
    public class RBFunc : AbstractScalarField
    {
        #region Data Members
        /// <summary>
        /// Kept by reference and read by GetValue, so the list must still hold the fitted points in
        /// the same order.
        /// </summary>
        IList<HVector> constraints;
        double[] weights;

        #endregion

        #region Public Members
        public RBFunc(IList<HVector> constraints, IList<double> dists, BoundingBox domain)
            : base(domain)
        {
            GoodQuality = true;
            this.constraints = constraints;
            Matrix sumX = new Matrix((uint)constraints.Count + 4, (uint)constraints.Count + 4);
            var XArr = new Matrix((uint)constraints.Count + 4, 1);
            for (ushort i = 0; i < constraints.Count; ++i)
            {
                XArr[i, 0] = dists[i];
            }
            for (int i = 0; i < constraints.Count; ++i)
            {
                // The kernel depends only on distance, so each pair is computed once and written
                // to both symmetric cells; the diagonal gets ThinPlateSpline(0) = 0.
                for (int j = i; j < constraints.Count; ++j)
                {
                    double r = (constraints[i] - constraints[j]).Length;
                    sumX[(uint)i, (uint)j] = sumX[(uint)j, (uint)i] = ThinPlateSpline(r * r);
                }
            }
            for (int i = 0; i < constraints.Count; ++i)
            {
                sumX[(uint)i, (uint)constraints.Count] = 1;
                sumX[(uint)constraints.Count, (uint)i] = 1;
                sumX[(uint)i, (uint)constraints.Count + 1] = constraints[i].X;
                sumX[(uint)constraints.Count + 1, (uint)i] = constraints[i].X;
                sumX[(uint)i, (uint)constraints.Count + 2] = constraints[i].Y;
                sumX[(uint)constraints.Count + 2, (uint)i] = constraints[i].Y;
                sumX[(uint)i, (uint)constraints.Count + 3] = constraints[i].Z;
                sumX[(uint)constraints.Count + 3, (uint)i] = constraints[i].Z;
            }

            try
            {
                XArr = sumX.GetInverse() * XArr;
                weights = new double[XArr.Row];
                for (uint i = 0; i < XArr.Row; i++)
                {
                    if (double.IsInfinity(XArr[i, 0]) || double.IsNaN(XArr[i, 0]))
                        GoodQuality = false;
                    weights[i] = XArr[i, 0];
                }
            }
            catch (Exception)
            {
                GoodQuality = false;
            }
        }

        /// <summary>
        /// Takes the squared distance d = r² and returns 0.5·d·ln d, which equals r²·ln r; for r =
        /// 2, d = 4 and the result is 2·ln 4 ≈ 2.77. For d = 0 it returns the limit 0 rather than 0
        /// times negative infinity.
        /// </summary>
        double ThinPlateSpline(double d)
        {
            if (d == 0)
                return 0;
            return 0.5 * d * Math.Log(d);
        }

        public override double GetValue(Point3D pos)
        {
            double result = 0;
            for (int i = 0; i < constraints.Count; ++i)
            {
                double d = (constraints[i] - (HVector)pos).Length;
                result += weights[i] * ThinPlateSpline(d * d);
            }
            // Entries N to N+3 are the affine weights, for the constant, X, Y and Z terms in the
            // order of the constraint rows built above.
            result += weights[constraints.Count]
                + weights[constraints.Count + 1] * pos.X
                + weights[constraints.Count + 2] * pos.Y
                + weights[constraints.Count + 3] * pos.Z;
            return result;
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        public override bool GoodQuality { get; protected set; }
        #endregion
    }
}
