/*
 * Groups one-dimensional values with a k-means style iteration. MeanClustering seeds centers at
 * evenly spaced positions of the sorted values. It then repeatedly calls UpdateClusterCenters,
 * which assigns each value to its nearest center through DistributeAccordingToClusterCenters and
 * GetClosestCluster, and replaces each center with its group's mean. Centers live in a SortedSet,
 * so they stay in ascending order and equal centers merge; a merge shrinks the set and ends the
 * iteration. The index groups can be mapped onto a parallel HVector list with
 * ApplyDistributedIndicesToList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDor.MathLib
{
    public class ClusteringTool
    {
        /// <summary>
        /// Convergence tolerance: the iteration stops once every center moves by no more than this
        /// between two passes.
        /// </summary>
        static double DistanceAllowedBetweenCenters = 0.00001;

        /// <summary>
        /// returns the index of the closest cluster center to valTarget
        /// </summary>
        /// <param name="valTarget"></param>
        /// <param name="centersCluster"></param>
        /// <returns></returns>
        internal static int GetClosestCluster(double valTarget, SortedSet<double> centersCluster)
        {
            // The index refers to the ascending order of the set. On a tie the lower center wins
            // because the comparison is strict, and an empty set yields 0.
            int indClosest = 0;
            for (int i = 1; i < centersCluster.Count; i++)
            {
                if (Math.Abs(valTarget - centersCluster.ElementAt(i)) < Math.Abs(valTarget - centersCluster.ElementAt(indClosest)))
                {
                    indClosest = i;
                }
            }

            return indClosest;
        }

        /// <summary>
        /// Returns array of lists, lists contains index of vals (from valsAll) that are close to the clusterCenter (denoted by their index)
        /// </summary>
        /// <param name="valsAll"></param>
        /// <param name="centersCluster"></param>
        /// <returns></returns>
        public static IList<int>[] DistributeAccordingToClusterCenters(IList<double> valsAll, SortedSet<double> centersCluster)
        {
            // Slot i collects the indices of values whose nearest center is the i-th smallest
            // center, so each value lands in exactly one slot.
            IList<int>[] arrIndClust = new IList<int>[centersCluster.Count];
            for (int i = 0; i < centersCluster.Count; i++) //initialize lists
            {
                arrIndClust[i] = new List<int>();
            }
            for (int i = 0; i < valsAll.Count; i++)
            {
                arrIndClust[GetClosestCluster(valsAll[i], centersCluster)].Add(i);
            }

            return arrIndClust;
        }

        public static IList<HVector>[] ApplyDistributedIndicesToList(IList<int>[] indicesDist, IList<HVector> ptsToApply)
        {
            // Every index in indicesDist must be a valid position in ptsToApply, as when the
            // groups come from DistributeAccordingToClusterCenters over a parallel value list.
            // Group order and the order within each group are kept.
            IList<HVector>[] clusterPts = new IList<HVector>[indicesDist.Length];
            for (int i = 0; i < indicesDist.Length; i++)
            {
                clusterPts[i] = new List<HVector>();
                foreach (int ind in indicesDist[i])
                {
                    clusterPts[i].Add(ptsToApply[ind]);
                }
            }

            return clusterPts;
        }

        internal static SortedSet<double> UpdateClusterCenters(IList<double> valsAll, SortedSet<double> centersCluster)
        {
            IList<int>[] arrIndClust = DistributeAccordingToClusterCenters(valsAll, centersCluster);

            // null replacement centers
            int countNullReplacementCenter = arrIndClust.Where(indices => indices.Count == 0).Count();
            // The divisor is one more than the number of empty groups, so replacements fall
            // strictly inside the value range. With values from 0 to 10 and two empty groups, the
            // divisor is 3 and the replacements are 10/3 and 20/3.
            countNullReplacementCenter++;
            SortedSet<double> newCenters = new SortedSet<double>();
            int noOfNullReplacement = 0;
            for (int i = 0; i < arrIndClust.Length; i++)
            {
                if (arrIndClust[i].Count != 0)
                {
                    // For a non-empty group, the new center is the mean of its member values.
                    newCenters.Add(arrIndClust[i].Select(ind => valsAll[ind]).Average());
                }
                else
                {
                    noOfNullReplacement++;
                    // The set drops a value already present. A replacement or mean equal to
                    // another center therefore makes the result smaller than the input, which
                    // MeanClustering treats as a stop.
                    newCenters.Add(valsAll.Min() + ((valsAll.Max() - valsAll.Min()) / countNullReplacementCenter) * noOfNullReplacement);
                }
            }

            return newCenters;
        }

        /// <summary>
        /// Returns the cluster centers as SortedSet<double>
        /// </summary>
        /// <param name="valsAll"></param>
        /// <param name="numOfClusters"></param>
        /// <returns></returns>
        public static SortedSet<double> MeanClustering(IList<double> valsAll, int numOfClusters)
        {
            // Empty input gives an empty set, while fewer than two requested clusters gives null.
            if (valsAll.Count == 0) return new SortedSet<double>();
            if ((numOfClusters - 1) <= 0) return null;
            // If there are fewer values than clusters, the seed has one center, the loop is
            // skipped and that one-element set is returned.
            SortedSet<double> centersClus = GetPositionWiseSpacedCenters(valsAll, numOfClusters);
            bool areCentersClose = false;
            int breakLoop = 0;
            while (!areCentersClose && centersClus.Count == numOfClusters)
            {
                areCentersClose = true;
                SortedSet<double> prevCenterClus = centersClus;
                centersClus = UpdateClusterCenters(valsAll, prevCenterClus);
                // A merged center ends the run, and the smaller set is returned as it is.
                if (centersClus.Count != numOfClusters) break;
                // Centers are paired by rank, smallest with smallest, since both sets are sorted.
                for (int i = 0; i < numOfClusters; i++)
                {
                    if (Math.Abs(prevCenterClus.ElementAt(i) - centersClus.ElementAt(i)) > DistanceAllowedBetweenCenters)
                    {
                        areCentersClose = false;
                        break;
                    }
                }
                breakLoop++;
                // Caps the work at 201 update passes when the centers keep drifting.
                if (breakLoop > 200) break;
            }

            return centersClus;
        }

        static SortedSet<double> GetPositionWiseSpacedCenters(IList<double> valsAll, int numOfClusters)
        {
            List<double> sortedVals = valsAll.OrderBy(val => val).ToList();
            // Integer division: 10 values and 3 clusters give groupSize 3, so seeds are taken at
            // sorted positions 1, 4 and 7.
            int groupSize = valsAll.Count / numOfClusters;
            SortedSet<double> centerCluster = new SortedSet<double>();
            if (groupSize < 1)
            {
                centerCluster.Add(valsAll.Average());
                return centerCluster;
            }
            int currInd = groupSize / 2;
            centerCluster.Add(sortedVals[currInd]);
            // Stops at numOfClusters seeds or at the end of the list. Repeated values can yield
            // fewer distinct seeds than requested.
            while (((currInd += groupSize) < sortedVals.Count) && centerCluster.Count != numOfClusters)
            {
                centerCluster.Add(sortedVals[currInd]);
            }
            return centerCluster;
        }
    }
}
