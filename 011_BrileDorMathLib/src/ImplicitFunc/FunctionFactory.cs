/*
 * Breaks a set of surface points into several sphere fits. SphereicalFactory walks an ordered
 * point list and grows one SphereicalFunc until a new point makes the mean error jump; the next
 * sphere then starts at that point. Split instead fits all points at once. While the fit is poor,
 * it divides the points recursively at the largest distance gap and appends each final fit to the
 * shared _result list that MixedSphereicalFactory returns.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    public class FunctionFactory
    {
        private List<SphereicalFunc> _result;
        IList<EllipticalCylinderEquation> cylinders = new List<EllipticalCylinderEquation>();
        public FunctionFactory()
        {
            _result = new List<SphereicalFunc>();
        }

        public ICollection<SphereicalFunc> SphereicalFactory(IList<HVector> surfacePts, uint n)
        {
            SphereicalFunc[] result = new SphereicalFunc[n];
            // The previous mean error starts huge, so the first ratio test cannot fire.
            double oerr = float.MaxValue;
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                int first = start;
                result[i] = new SphereicalFunc();
                for (int j = start; j < surfacePts.Count; j++)
                {
                    double er = 0.0;
                    result[i].AccumulateData(surfacePts[j]);
                    // co[3,3] counts the accumulated points, and a fit needs at least four; with
                    // fewer points er stays 0.
                    if (result[i].co[3, 3] >= 4)
                    {
                        result[i].SetParameters();
                        for (int k = start; k <= j; k++)
                        {
                            er += Math.Abs(result[i].GetValue(surfacePts[k]));
                        }
                    }
                    er /= result[i].co[3, 3];
                    // A split needs the mean error to grow more than 10000-fold over the previous
                    // step and also exceed 0.0001. For example, going from 1e-9 to 0.01 qualifies.
                    if ((er / oerr) > 10000 && er > 0.0001)
                    {
                        // Removes point j and refits without it. Point j then becomes the first
                        // point of the next sphere, and oerr restarts from a large baseline.
                        result[i].DetachData(surfacePts[j]);
                        result[i].SetParameters();
                        oerr = 1.0E+10;
                        start = j;
                        break;
                    }
                    else
                    {
                        oerr = er;
                    }
                }
                // No split happened, so every remaining point joined this sphere; the array is
                // trimmed to the spheres built and the loop stops. If all n iterations split, n
                // spheres are returned.
                if (start == first)
                {
                    Array.Resize(ref result, i + 1);
                    break;
                }
            }
            return result;
        }

        public void Split(ICollection<HVector> origin)
        {
            // The constructor needs at least four points, or SetParameters throws
            // ArithmeticException. This holds for every recursive subset too.
            SphereicalFunc curr = new SphereicalFunc(origin);
            if (curr.GoodQuality)
            {
                _result.Add(curr);
                return;
            }
            double[] distFromRef = new double[origin.Count];
            int i = 0;
            HVector reference = new HVector(0, 0, 0, 1);
            foreach (HVector hVector in origin)
            {
                if (i == 0)
                {
                    reference = hVector;
                    distFromRef[0] = 0;
                }
                else
                {
                    // Distances are measured from the first enumerated point, which gets 0.
                    distFromRef[i] = (hVector - reference).Length;
                }
                i++;
            }
            Array.Sort(distFromRef);
            //Search biggest gap
            double maxDist = 0;
            int splitPoint = 0;
            // Finds the widest gap between consecutive sorted distances. For example, 0, 1, 2, 10,
            // 11 gives a gap of 8 at u = 2, so points within distance 2 go left.
            for (int u = 0; u < distFromRef.Length - 1; u++)
            {
                if (maxDist < (distFromRef[u + 1] - distFromRef[u]))
                {
                    maxDist = distFromRef[u + 1] - distFromRef[u];
                    splitPoint = u;
                }
            }
            List<HVector> left = new List<HVector>();
            List<HVector> right = new List<HVector>();
            i = 0;
            foreach (HVector hVector in origin)
            {
                if ((hVector - reference).Length <= distFromRef[splitPoint])
                {
                    left.Add(hVector);
                }
                else
                {
                    right.Add(hVector);
                }
            }
            // An empty side (for example, when all points coincide) leaves nothing to recurse on,
            // so the poor fit is kept and the recursion ends.
            if (left.Count == 0 || right.Count == 0)
            {
                _result.Add(curr);
                return;
            }
            Split(left);
            Split(right);
        }

        /// <summary>
        /// Returns the shared _result list itself, so fits from earlier calls on this factory
        /// remain in it.
        /// </summary>
        public ICollection<SphereicalFunc> MixedSphereicalFactory(ICollection<HVector> surfacePts, uint n)
        {
            Split(surfacePts);
            return _result;
        }
        public ICollection<EllipticalCylinderEquation> MixedEllipticalFactory(ICollection<HVector> surfacePts)
        {
            cylinders.Clear();
            return cylinders;
        }

        private void SplitCylinder(ICollection<HVector> surfaces)
        {
            EllipticalCylinderEquation equation = new EllipticalCylinderEquation(surfaces);
            if(equation.GoodQuality)
                cylinders.Add(equation);
        }


    }
}
