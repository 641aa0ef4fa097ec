/*
 * Finds parameters of a NurbsCurve where the curve comes closest to a Plane.
 * GetClosestPtToPlaneAroundT alternates between projecting a curve point onto the plane and asking
 * the curve for the parameter nearest that projection, falling back to small fixed probes when the
 * distance grows. GetClosestPtToPlaneAroundT_old, marked obsolete, runs the same alternation but
 * escapes stalls by extrapolating the last parameter step. GetClosestTOnCurveToPlane instead
 * samples the whole parameter range at a fixed step. The clamping and sampling treat parameters as
 * lying in [0, 1].
 */
using System;
using System.Linq;

namespace BrileDor.MathLib
{
    public class NurbsCurveTool
    {
        /// <summary>
        /// Returns the parameterized t which has minimum distance to plane around tInitial, with given precision
        /// </summary>
        /// <param name="tInitial"></param>
        /// <param name="crvTarget"></param>
        /// <param name="plnGiven"></param>
        /// <returns></returns>
        public static double GetClosestPtToPlaneAroundT(double tInitial, NurbsCurve crvTarget, Plane plnGiven)
        {
            // Iteration ends when the curve-to-plane distance changes by less than this between
            // passes.
            double precision = 1e-7;
            double tEvaluated = 0.0;
            HVector ptOfCurve = crvTarget.Position(tInitial);
            HVector ptProjectedOnPlane = plnGiven.Project(ptOfCurve);
            double lengthOfLastTry = Double.MaxValue;
            // The distance from a point to its projection is its distance to the plane, which is
            // the quantity being minimized.
            double lengthOfThisTry = (ptOfCurve - ptProjectedOnPlane).Length;
            int breakLoopCount = 0; //prevent infinite loop
            do
            {
                // On the first pass this is 0.0 from tEvaluated's initializer, not tInitial.
                double tOfLastTry = tEvaluated;
                // DistanceTo writes the parameter of the curve point nearest the projection into
                // tEvaluated; its return value is discarded.
                crvTarget.DistanceTo(ptProjectedOnPlane, out tEvaluated);
                ptOfCurve = crvTarget.Position(tEvaluated);
                ptProjectedOnPlane = plnGiven.Project(ptOfCurve);
                lengthOfLastTry = lengthOfThisTry;
                lengthOfThisTry = (ptOfCurve - ptProjectedOnPlane).Length;
                // The distance grew, so compare the previous parameter with points 0.005 either
                // side, clamped to 0 and 1. For example, 0.998 gives probes 0.998, 0.993 and 1.0.
                if (lengthOfThisTry > lengthOfLastTry)
                {
                    double deviation = 0.005;
                    double[] arrI = { tOfLastTry, (tOfLastTry - deviation) >= 0d ? (tOfLastTry - deviation) : 0d, (tOfLastTry + deviation) <= 1d ? (tOfLastTry + deviation) : 1d };
                    HVector[] arrPtOfCrv = arrI.Select(t => crvTarget.Position(t)).ToArray();
                    HVector[] arrPt = arrPtOfCrv.Select(pp => plnGiven.Project(pp)).ToArray(); //likely less value when tEvaluated is slightly changed
                    int indPrime = 0;
                    for (int i = 1; i < 3; i++)
                    {
                        if ((arrPtOfCrv[i] - arrPt[i]).Length < (arrPtOfCrv[indPrime] - arrPt[indPrime]).Length)
                        {
                            indPrime = i;
                        }
                    }
                    // Returns the best probe when the previous try is already the best of
                    // the three probes, or when the projection did not move.
                    if (arrPt[indPrime].Equals(ptProjectedOnPlane) || indPrime == 0) //escape the loop if stuck in certain iteration
                    {
                        return arrI[indPrime];
                    }
                    // Otherwise the alternation resumes from the better probe. Its distance
                    // replaces the one just measured, so the precision test compares the probe
                    // against the previous pass.
                    tEvaluated = arrI[indPrime];
                    ptProjectedOnPlane = arrPt[indPrime];
                    lengthOfThisTry = (arrPtOfCrv[indPrime] - arrPt[indPrime]).Length;
                }
                if (Math.Abs(lengthOfThisTry - lengthOfLastTry) < precision)
                {
                    break;
                }
            } while (breakLoopCount++ < 500);

            // Reached after convergence, or after the counter passes 500.
            return tEvaluated;
        }

        [Obsolete("Replaced with new version, the possibility of falling into infinite loop eliminated")]
        public static double GetClosestPtToPlaneAroundT_old(double tInitial, NurbsCurve crvTarget, Plane plnGiven)
        {
            double precision = 1e-7;
            double tEvaluated = 0.0;
            HVector ptOfCurve = crvTarget.Position(tInitial);
            HVector ptProjectedOnPlane = plnGiven.Project(ptOfCurve);
            double lengthOfLastTry = Double.MaxValue;
            double lengthOfThisTry = (ptOfCurve - ptProjectedOnPlane).Length;
            int breakLoopCount = 0; //prevent infinite loop
            do
            {
                double tOfLastTry = tEvaluated;
                crvTarget.DistanceTo(ptProjectedOnPlane, out tEvaluated);
                ptOfCurve = crvTarget.Position(tEvaluated);
                ptProjectedOnPlane = plnGiven.Project(ptOfCurve);
                lengthOfLastTry = lengthOfThisTry;
                lengthOfThisTry = (ptOfCurve - ptProjectedOnPlane).Length;
                // Once more than 100 passes have run, parameters ten steps beyond the current one
                // are tried on each side. With tOfLastTry 0.40 and tEvaluated 0.41, the probes are
                // 0.31 and 0.51.
                if (breakLoopCount++ > 100)
                {
                    double[] arrI = { tEvaluated + (10 * (tOfLastTry - tEvaluated)), tEvaluated - (10 * (tOfLastTry - tEvaluated))};
                    foreach (double t in arrI)
                    {
                        HVector pp = crvTarget.Position(t);
                        HVector ppProjOnPln = plnGiven.Project(pp);
                        // Each probe is compared with this pass's distance, not with the other
                        // probe, so the second wins when both are closer. Only the projected point
                        // changes; the next DistanceTo call derives the parameter from it.
                        if ((pp - ppProjOnPln).Length < lengthOfThisTry)
                        {
                            ptProjectedOnPlane = ppProjOnPln;
                        }
                    }
                    // An unchanged projection means neither probe helped, so the current parameter
                    // is returned. Otherwise the counter restarts for another 100 passes.
                    if (ptProjectedOnPlane.Equals(plnGiven.Project(ptOfCurve))) //escape the loop if stuck in certain iteration
                    {
                        return tEvaluated;
                    }
                    else
                    {
                        breakLoopCount = 0;
                    }
                }
            } while (Math.Abs(lengthOfThisTry - lengthOfLastTry) >= precision);

            return tEvaluated;
        }

        public static double GetClosestTOnCurveToPlane(NurbsCurve crvTarget, Plane plnTarget)
        {
            // Brute-force scan: t = 0 is the initial candidate, and sampling starts one step above
            // it, advancing by Criteria.Precision.
            double step = Criteria.Precision;
            double currClosest = 0.0;
            do
            {
                // Compares absolute signed plane distances, and the strict test keeps the smallest
                // t on ties.
                if (Math.Abs(plnTarget.DistanceTo(crvTarget.Position(step))) < Math.Abs(plnTarget.DistanceTo(crvTarget.Position(currClosest))))
                {
                    currClosest = step;
                }
                step += Criteria.Precision;
                // Ensures t = 1 is tested once when the step overshoots. With a step of 0.3 the
                // samples are 0.3, 0.6, 0.9 and then 1.0 instead of 1.2, after which 1.3 ends the
                // loop.
                if (step > 1.0 && step - Criteria.Precision < 1.0)
                {
                    step = 1.0;
                }
            } while (step <= 1.0);
            return currClosest;
        }

    }
}
