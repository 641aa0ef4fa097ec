/*
 * Chooses among linear, quadratic, cubic and fourth-power height fits of the same points by their
 * mean absolute error.
 */
using System.Collections.Generic;


namespace BrileDor.MathLib.ImplicitFunc
{
    public class HeightFuncFactory
    {
        /// <summary>
        /// Builds all four fits and keeps the linear one unless a later fit has GoodQuality and a
        /// strictly smaller AvgError than the best so far. Ties keep the lower degree, and a NaN
        /// error never wins. Errors 0.5, 0.2, 0.2 and 0.1, with the last fit poor, select the
        /// quadratic.
        /// </summary>
        public static IHeightFunction GenerateFunc(IList<HVector> constraints, BoundingBox domain)
        {
            LinearHeightFunc ln = new LinearHeightFunc(constraints, domain);
            IHeightFunction qd = new QuadraticHeightFunc(constraints, domain);
            IHeightFunction cb = new CubicHeightFunc(constraints, domain);
            IHeightFunction fp = new FourthPowerHeightFunc(constraints, domain);
            double minError = ((IHeightFunction)ln).AvgError;
            IHeightFunction resFunc = ln;
            if (minError > qd.AvgError && qd.GoodQuality)
            {
                minError = qd.AvgError;
                resFunc = qd;
            }
            if (minError > cb.AvgError && cb.GoodQuality)
            {
                minError = cb.AvgError;
                resFunc = cb;
            }
            if (minError > fp.AvgError && fp.GoodQuality)
            {
                minError = fp.AvgError;
                resFunc = fp;
            }
            return resFunc;
        }

        /// <summary>
        /// Builds fits in increasing degree and returns the first whose AvgError is below
        /// tolerance, checking only that error; fits of higher degree are then never built. If none
        /// passes, the same selection as the first overload runs.
        /// </summary>
        public static IHeightFunction GenerateFunc(IList<HVector> constraints, BoundingBox domain, 
            double tolerance)
        {
            IHeightFunction ln = new LinearHeightFunc(constraints, domain);
            if (ln.AvgError < tolerance)
            {
                return ln;
            }
            IHeightFunction qd = new QuadraticHeightFunc(constraints, domain);
            if (qd.AvgError < tolerance)
            {
                return qd;
            }
            IHeightFunction cb = new CubicHeightFunc(constraints, domain);
            if (cb.AvgError < tolerance)
            {
                return cb;
            }
            IHeightFunction fp = new FourthPowerHeightFunc(constraints, domain);
            if (fp.AvgError < tolerance)
            {
                return fp;
            }
            double minError = ln.AvgError; 
            IHeightFunction resFunc = ln;
            if (minError > qd.AvgError && qd.GoodQuality)
            {
                minError = qd.AvgError;
                resFunc = qd;
            }
            if (minError > cb.AvgError && cb.GoodQuality)
            {
                minError = cb.AvgError;
                resFunc = cb;
            }
            if (minError > fp.AvgError && fp.GoodQuality)
            {
                minError = fp.AvgError;
                resFunc = fp;
            }
            return resFunc;
        }
    }
}
