/*
 * Predicts a step beyond the latest point of a 4-component path, using the scalar value recorded
 * at each point. SetPointsNValues stores the point/value pairs and builds the state that all later
 * calls read: signed arc lengths that end at 0 for the last point, a unit direction of the last
 * step over X, Y, Z and W, and a step cap. Least-squares line and parabola fits of value against
 * arc length give two candidate distances, a zero crossing and a vertex. GetExtrapolationPoint
 * moves from the last point along the direction by the smallest positive candidate.
 * IfDirectionAlignmentGood measures the turn between the last two steps against a maximum angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDor.Geometry.Registration
{
    using BrileDor.MathLib;

    class ExtrapolatorOld
    {
        /// <summary>
        /// Each tuple pairs a point with its value, kept in the order given.
        /// </summary>
        List<Tuple<HVector, double>> pairsPtsVals;
        HVector dirUnitOptimum;
        /// <summary>
        /// Holds one entry per point: the signed cumulative distance to the last point, so the last
        /// entry is 0 and earlier entries are negative.
        /// </summary>
        List<double> lengthsArc;
        /// <summary>
        /// Holds the length of the last step times lengthArcMaxRatio, used as the upper bound for
        /// the step.
        /// </summary>
        double lengthArcOptMax;
        private static int lengthArcMaxRatio = 25;
        double angMaxAllowedExtrapolation;
        public IEnumerable<HVector> Points
        {
            get
            {
                // Both constructor and SetPointsNValues assign a new list here, so after
                // construction these getters yield a sequence, empty when setup failed.
                if (pairsPtsVals != null)
                    return pairsPtsVals.Select<Tuple<HVector, double>, HVector>(tpl => tpl.Item1).AsEnumerable<HVector>();
                return null;
            }
        }
        public IEnumerable<double> Values
        {
            get
            {
                if (pairsPtsVals != null)
                    return pairsPtsVals.Select<Tuple<HVector, double>, double>(tpl => tpl.Item2).AsEnumerable<double>();
                return null;
            }
        }
        public double AngleMaxAllowedExtrapolation
        {
            get
            {
                return this.angMaxAllowedExtrapolation;
            }
        }
        public ExtrapolatorOld(
          IEnumerable<HVector> ptsGiven, IEnumerable<double> valsGiven,
          double angMaxUserDef = -1)
        {
            pairsPtsVals = new List<Tuple<HVector, double>>();
            lengthsArc = new List<double>();
            // A zero, negative or omitted (-1) angle falls back to
            // RegistCriteria.MaxAngleAllowedExtrapolation.
            if (angMaxUserDef <= 0)
            {
                angMaxAllowedExtrapolation = RegistCriteria.MaxAngleAllowedExtrapolation;
            }
            else
            {
                angMaxAllowedExtrapolation = angMaxUserDef;
            }
            // The bool result is not kept here.
            SetPointsNValues(ptsGiven, valsGiven);
        }
        public bool SetPointsNValues(
            IEnumerable<HVector> ptsGiven, IEnumerable<double> valsGiven)
        {
            // State is reset before validation, so a false return leaves empty lists and a default
            // direction behind.
            pairsPtsVals = new List<Tuple<HVector, double>>();
            lengthsArc = new List<double>();
            dirUnitOptimum = new HVector();
            // Needs at least NumIterationGoodAlignment (3) points and exactly one value per point.
            if (
                ptsGiven.Count<HVector>() < RegistCriteria.NumIterationGoodAlignment ||
                valsGiven.Count<double>() < RegistCriteria.NumIterationGoodAlignment ||
                ptsGiven.Count<HVector>() != valsGiven.Count<double>())
                return false;
            // set pairsPtsVals
            for (int k = 0; k < ptsGiven.Count(); k++)
            {
                pairsPtsVals.Add(new Tuple<HVector, double>(ptsGiven.ElementAt<HVector>(k), valsGiven.ElementAt<double>(k)));
            }
            //set lengthsArc
            lengthsArc.Add(0);
            // Builds the distances backward from the last point. Steps of length 1 then 2 over
            // three points give [0], then [-2, 0], then [-3, -2, 0].
            for (int k = this.pairsPtsVals.Count() - 2; k >= 0; k--)
            {
                lengthsArc.Insert(0, lengthsArc.ElementAt<double>(0) - ExtrapolatorOld.LengthAllComponents(this.pairsPtsVals[k].Item1, this.pairsPtsVals[k + 1].Item1));
            }
            // set dirUnitOptimum
            HVector diff = this.pairsPtsVals.Last<Tuple<HVector, double>>().Item1 - this.pairsPtsVals[this.pairsPtsVals.Count - 2].Item1;
            // The W component is taken as its own difference, because LengthAllComponents and the
            // unit direction treat W as a fourth axis.
            this.dirUnitOptimum = new HVector(
                diff.X,
                diff.Y,
                diff.Z,
                this.pairsPtsVals.Last<Tuple<HVector, double>>().Item1.W -
                    this.pairsPtsVals[this.pairsPtsVals.Count - 2].Item1.W);
            this.lengthArcOptMax = ExtrapolatorOld.LengthAllComponents(this.dirUnitOptimum);
            // Dividing by the 4-component length makes the direction unit length. A zero-length
            // last step gives NaN here.
            this.dirUnitOptimum = new HVector(
                dirUnitOptimum.X / lengthArcOptMax,
                dirUnitOptimum.Y / lengthArcOptMax,
                dirUnitOptimum.Z / lengthArcOptMax,
                dirUnitOptimum.W / lengthArcOptMax);
            // A last step of length 0.2 gives a cap of 5.
            lengthArcOptMax *= ExtrapolatorOld.lengthArcMaxRatio;
            return true;
        }
        public double LineExtrapolation()
        {
            double coeffOrder1, coeffOrder0;

            SolveLinearFitting(out coeffOrder1, out coeffOrder0);

            // Gives the arc length where the fitted line reaches value 0, measured from the last
            // point, so a positive result lies ahead of it.
            return (-coeffOrder0 / coeffOrder1);
        }
        public void SolveLinearFitting(
            out double coeffOrder1,
            out double coeffOrder0)
        {
            // Least-squares fit of vals = coeffOrder1 * s + coeffOrder0, where s is the arc
            // length, using the closed-form sums below.
            double lengthsArcAverage = lengthsArc.Average();

            double valsAverage = pairsPtsVals.Select<Tuple<HVector, double>, double>
                (pair => pair.Item2).Average();

            //Matrix[0,0]*Res[0]
            double dbl_00 = 0;

            //Res[0]
            double dbl_30 = 0;

            double objCount = pairsPtsVals.Count;

            for (int k = 0; k < pairsPtsVals.Count; k++)
            {
                dbl_00 += this.lengthsArc[k] * this.lengthsArc[k];
                dbl_30 += this.lengthsArc[k] * this.pairsPtsVals[k].Item2;
            }

            // vals = coeff1 * lengthsArc + coeff0

            coeffOrder1 = (dbl_30 - objCount * lengthsArcAverage * valsAverage) /
                (dbl_00 - objCount * lengthsArcAverage * lengthsArcAverage);
            // Uses the same denominator as the slope. It is zero when all arc lengths are equal.
            coeffOrder0 = (valsAverage * dbl_00 - lengthsArcAverage * dbl_30) /
                (dbl_00 - objCount * lengthsArcAverage * lengthsArcAverage);
        }
        /// <summary>
        /// Fits vals = c2*s^2 + c1*s + c0 by solving the 3x3 normal equations. The matrix rows hold
        /// sums of s^4, s^3, s^2, then s^3, s^2, s, then s^2, s, n, and the right-hand side holds
        /// the sums of s^2*v, s*v and v.
        /// </summary>
        public void SolveSecondOrderCurveFitting(
            out double coeffOrder2,
            out double coeffOrder1,
            out double coeffOrder0)
        {
            //Matrix[0,0]*Res[0]
            double dbl_00 = 0;

            //Res[1]*Matrix[0,1] or Res[1]*Matrix[1,0]
            double dbl_01 = 0, dbl_22 = 0;

            //Res[0]
            double dbl_30 = 0;

            //Res[2]
            double dbl_31 = 0;

            for (int k = 0; k < pairsPtsVals.Count; k++)
            {
                dbl_00 += Math.Pow(lengthsArc[k], 4);
                dbl_01 += Math.Pow(lengthsArc[k], 3);
                dbl_22 += Math.Pow(lengthsArc[k], 2);

                dbl_30 += Math.Pow(lengthsArc[k], 2) * pairsPtsVals[k].Item2;
                dbl_31 += lengthsArc[k] * pairsPtsVals[k].Item2;
            }
            double dbl_12 = lengthsArc.Sum();
            double dbl_32 = pairsPtsVals.Select<Tuple<HVector, double>, double>(pair => pair.Item2).Sum();

            Matrix mtx1 = new Matrix(3, 3);
            mtx1[0, 0] = dbl_00;
            mtx1[0, 1] = mtx1[1, 0] = dbl_01;
            // Sum of s^2 appears in three places of the symmetric matrix.
            mtx1[0, 2] = mtx1[2, 0] = mtx1[1, 1] = dbl_22;
            mtx1[1, 2] = mtx1[2, 1] = dbl_12;
            mtx1[2, 2] = lengthsArc.Count;

            Matrix mtx2 = new Matrix(3, 1);
            mtx2[0, 0] = dbl_30;
            mtx2[1, 0] = dbl_31;
            mtx2[2, 0] = dbl_32;

            // Relies on the matrix being invertible, which needs at least three distinct arc
            // lengths.
            Matrix mtxRes = mtx1.GetInverse() * mtx2;
            coeffOrder2 = mtxRes[0, 0];
            coeffOrder1 = mtxRes[1, 0];
            coeffOrder0 = mtxRes[2, 0];
        }

        public double SecondOrderCurveExtrapolation()
        {
            double coeffOrder2, coeffOrder1, coeffOrder0;
            SolveSecondOrderCurveFitting(out coeffOrder2, out coeffOrder1, out coeffOrder0);
            // Returns the parabola's vertex, -c1/(2*c2), where the fitted value reaches its
            // extreme.
            return (-coeffOrder1 / 2 / coeffOrder2);
        }

        public HVector GetExtrapolationPoint()
        {
            List<double> lstLengths = new List<double>();
            lstLengths.Add(LineExtrapolation());
            lstLengths.Add(SecondOrderCurveExtrapolation());
            lstLengths.Add(this.lengthArcOptMax);
            // Non-positive candidates drop out, and so does NaN, since it fails the > 0 test.
            lstLengths = lstLengths.Where(lngth => lngth > 0).ToList();
            HVector vec = this.pairsPtsVals.Last<Tuple<HVector, double>>().Item1;
            // With at most one candidate left, for example only the cap, no step is taken and the
            // last point is returned.
            if (lstLengths.Count <= 1)
                return vec;
            else
            {
                // For example, a line root of 1.3, a vertex of -0.4 and a cap of 5 leave [1.3, 5],
                // so the point moves 1.3 along the direction.
                double minLength = lstLengths.Min();
                return new HVector(
                    vec.X + minLength * dirUnitOptimum.X,
                    vec.Y + minLength * dirUnitOptimum.Y,
                    vec.Z + minLength * dirUnitOptimum.Z,
                    vec.W + minLength * dirUnitOptimum.W);
            }
        }
        public bool IfDirectionAlignmentGood()
        {
            // Uses only the last three points, the most recent steps.
            int n = pairsPtsVals.Count;
            // Compares the included angle of the last two step vectors with the allowed maximum.
            // The 3-point minimum checked in SetPointsNValues makes index n-3 valid after a
            // successful setup.
            if ((pairsPtsVals[n - 1].Item1 -
                pairsPtsVals[n - 2].Item1).IncludedAngle(pairsPtsVals[n - 2].Item1 -
                    pairsPtsVals[n - 3].Item1) <= this.angMaxAllowedExtrapolation)
                return true;
            return false;
        }

        /// <summary>
        /// Distance over X, Y, Z and W: the squared W difference is added to the squared Length of
        /// vecA - vecB. A default second argument is replaced by the zero vector, so a single
        /// argument measures vecA itself.
        /// </summary>
        public static double LengthAllComponents(HVector vecA, HVector vecB = new HVector())
        {
            if (vecB.Equals(new HVector()))
                vecB = new HVector(0, 0, 0, 0);
            HVector hvDiff = vecA - vecB;
            return Math.Sqrt(Math.Pow(hvDiff.Length, 2) + Math.Pow(vecB.W - vecA.W, 2));
        }
        public static double DotProductAllComponents(HVector vecA, HVector vecB)
        {
            // Adds the W product to the Dot result, matching the 4-axis length above.
            return vecA.Dot(vecB) + vecA.W * vecB.W;
        }
    }
}
