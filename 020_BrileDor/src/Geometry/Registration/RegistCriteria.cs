/*
 * Holds the registration tolerances and limits as static read-only values. ExtrapolatorOld reads
 * MaxAngleAllowedExtrapolation as its default angle and NumIterationGoodAlignment as its minimum
 * point count.
 */
using System;

namespace BrileDor.Geometry.Registration
{
    public class RegistCriteria
    {
        internal static readonly double MinObjFuncImproveTemp = 0.00001;
        internal static readonly double MaxObjFuncDeviation = 0.05;
        internal static readonly double MaxObjFuncIncrease = 0.0005;
        internal static readonly double MaxObjFuncIncreaseRatio = 0.05;

        /// <summary>
        /// The angle is in radians.
        /// </summary>
        public static readonly double MaxAngleAllowedExtrapolation = 0.175;      //10 degrees
        /// <summary>
        /// Also sets how many points extrapolation needs, since the three-point angle test depends
        /// on it.
        /// </summary>
        public static readonly int NumIterationGoodAlignment = 3;
        internal static readonly double QualityGauss = 0.3;
        public RegistCriteria()
        {

        }
        internal static readonly double MinRegistIterationImprove = Math.Pow(10, -5);
        public static readonly UInt32 MinRegistIteration = 3;
        public static readonly UInt32 MaxRegistIteration = 300;
        internal static readonly double MinIterationRot = 0.000175;
        internal static readonly double MinIterationTrans = 0.001;
    }

}
