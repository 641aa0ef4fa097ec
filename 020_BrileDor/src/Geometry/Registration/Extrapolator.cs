using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDor.Geometry.Registration
{
    using BrileDor.MathLib;

    class Extrapolator
    {
        /// <summary>
        /// Each iterate as a vector paired with its objective value.
        /// </summary>
        List<Tuple<MultiSpaceVector, double>> vecsAndIndicators;

        /// <summary>
        /// [0] = null
        /// [k] = V[k] - V[k-1]
        /// </summary>
        List<MultiSpaceVector> vecDiffs;

        /// <summary>
        /// The histopry of arch length, so that it would be a metric for extrapolation
        /// </summary>
        List<double> vsTransformed;
        internal IEnumerable<double> Values
        {
            get { return vsTransformed; }
        }

        /// <summary>
        /// Allow extrapolation only when the angle of incidence is decent enough.
        /// The incidence angle is defined to be an acute angle, such that 0 (degree) ~ Pi/2 (radian)
        /// </summary>
        internal static double RadianAlignment = 0.17453292519943295;

        /// <summary>
        /// Maximum arc-length extrapolation, as a multiple of the last step.
        /// </summary>
        internal static double vMultiplierMax = 25;
        private static int numItemsMin = 3;
        public Extrapolator(
            IEnumerable<Object> objsGiven,
            IEnumerable<double> tsGiven)
        {
            this.vecsAndIndicators = new List<Tuple<MultiSpaceVector, double>>();

            this.vecDiffs = new List<MultiSpaceVector>();

            // Count() and ElementAt are called every pass, so both sequences are walked
            // repeatedly; tsGiven must be at least as long as objsGiven.
            for (int itemPos = 0; itemPos < objsGiven.Count(); itemPos++)
            {
                MultiSpaceVector vec = new MultiSpaceVector(objsGiven.ElementAt<Object>(itemPos));
                this.vecsAndIndicators.Add(new Tuple<MultiSpaceVector, double>(
                    vec,
                    tsGiven.ElementAt<double>(itemPos)));

                // The first entry has no predecessor, so its difference slot holds null to keep
                // indices aligned with the iterates.
                if (itemPos == 0)
                    this.vecDiffs.Add(null);
                else
                    this.vecDiffs.Add(vec - vecsAndIndicators.ElementAt<Tuple<MultiSpaceVector, double>>(itemPos - 1).Item1);
            }
            InitArchLengthValues();
        }

        /// <summary>
        /// From [list_count-1] to [0], follow the arch length calc recurrence formula: t[k+1] = t[k] + |V[k+1] - V[k]|, cumsum from 0
        /// ATTENTION: suppose that this code manipulates over multi space vector only;
        /// suppose that there are always more than two items in this.vecDiffs;
        /// </summary>
        private void InitArchLengthValues()
        {
            this.vsTransformed = new List<double>();
            this.vsTransformed.Add(0);

            // Built backwards so the last iterate sits at 0 and earlier ones are negative.
            // Example: step lengths 2 and 3 give 5 below 0, then -3, then 0.
            for (int ptPos = this.vecsAndIndicators.Count - 2; ptPos >= 0; ptPos--)
            {
                this.vsTransformed.Insert(0, this.vsTransformed[0] - this.vecDiffs[ptPos + 1].Length);
            }
        }

        public bool IfAligned()
        {
            // Starts at 2 because the first difference is null and an angle needs two consecutive
            // differences.
            for (int ptPos = 2; ptPos < this.vecsAndIndicators.Count; ptPos++)
            {
                // A NaN angle fails this comparison, so degenerate steps count as aligned.
                if (GetDihedralAngleOfLast2Dirs(ptPos) > Extrapolator.RadianAlignment)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// gwPos = 2 for last and last but one vector, and is exhaustive
        /// </summary>
        public double GetDihedralAngleOfLast2Dirs(int gwPos)
        {
            // Guards the null first difference; gwPos beyond the list still throws.
            if (
                gwPos - 1 < 0 ||
                this.vecDiffs[gwPos - 1] == null)
                return double.NaN;
            return this.vecDiffs[gwPos].GetDihedralAngle(this.vecDiffs[gwPos - 1]);
        }
        public static double LinearExtrapolation(IEnumerable<double> vs, IEnumerable<double> ts)
        {
            double v = vs.Average();
            double t = ts.Average();

            double dbl_numer = 0;
            double dbl_denumer = 0;
            int cnt = vs.Count();
            for (int compPos = 0; compPos < cnt; compPos++)
            {
                dbl_numer += vs.ElementAt<double>(compPos) * ts.ElementAt<double>(compPos);
                dbl_denumer += vs.ElementAt<double>(compPos) * vs.ElementAt<double>(compPos);
            }
            // Least-squares slope of t against v; equal v values make the denominator 0.
            double dbl_coeff1 = (dbl_numer - cnt * v * t) / (dbl_denumer - cnt * v * v);

            // Intercept divided by slope with sign flipped: the v where the fitted line reaches t
            // = 0.
            return -(t * dbl_denumer - v * dbl_numer) / (dbl_denumer - cnt * v * v) / dbl_coeff1;
        }

        public static double ParabolicExtrapolation(IEnumerable<double> vs, IEnumerable<double> ts)
        {
            int cnt = vs.Count();
            // Three points are the fewest that fix a parabola.
            if (cnt < 3)
                return double.NaN;

            //Matrix[0,0]*Res[0]
            double dbl_00 = 0;

            //Res[1]*Matrix[0,1] or Res[1]*Matrix[1,0]
            double dbl_01 = 0;
            // Power sums of v: 4th, 3rd, 2nd, 1st and count form the normal equations for t = a
            // v^2 + b v + c.
            double dbl_22 = dbl_01;

            //Res[0]
            double dbl_30 = 0;

            //Res[2]
            double dbl_31 = 0;

            for (int k = 0; k < cnt; k++)
            {
                dbl_00 += Math.Pow(vs.ElementAt<double>(k), 4);
                dbl_01 += Math.Pow(vs.ElementAt<double>(k), 3);
                dbl_22 += Math.Pow(vs.ElementAt<double>(k), 2);

                dbl_30 += Math.Pow(vs.ElementAt<double>(k), 2) * ts.ElementAt<double>(k);
                dbl_31 += vs.ElementAt<double>(k) * ts.ElementAt<double>(k);
            }
            double dbl_12 = vs.Sum();
            double dbl_32 = ts.Sum();

            Matrix mtx1 = new Matrix(3, 3);
            mtx1[0, 0] = dbl_00;
            mtx1[0, 1] = mtx1[1, 0] = dbl_01;
            mtx1[0, 2] = mtx1[2, 0] = mtx1[1, 1] = dbl_22;
            mtx1[1, 2] = mtx1[2, 1] = dbl_12;
            mtx1[2, 2] = cnt;

            Matrix mtx2 = new Matrix(3, 1);
            mtx2[0, 0] = dbl_30;
            mtx2[1, 0] = dbl_31;
            mtx2[2, 0] = dbl_32;

            Matrix mtxRes = mtx1.GetInverse() * mtx2;
            double dbl_coeff2, dbl_coeff1;
            dbl_coeff2 = mtxRes[0, 0];
            dbl_coeff1 = mtxRes[1, 0];

            // Vertex of the fitted parabola, v = -b / (2a); a flat fit gives infinity or NaN.
            return -dbl_coeff1 / 2 / dbl_coeff2;
        }

        public object GetExtrapolatedOpt()
        {
            return null;
        }
    }
}
