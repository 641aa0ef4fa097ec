/*
 * Computes robot speed settings so that segments of different lengths reach the same actual speed.
 * For each move type, three coefficient equations evaluated at a length give a quadratic in the
 * speed setting; the constructor evaluates it at a standard length and speed to fix
 * ActualTargetSpeed, and later calls solve it for other lengths. MOVES speeds are also multiplied
 * by a factor from the angle change, taken from the degree/ratio table or a log trend line as
 * VerJ4 selects, and both public results are capped at 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrileDor.MathLib;

namespace BrileDor.Geometry.Tracing
{
    internal class SpeedAdjuster
    {
        internal static readonly PlateauBuilder.QuadraticEq MOVECParaA
            = new PlateauBuilder.QuadraticEq(0, -0.0009, -0.0032);
        internal static readonly PlateauBuilder.QuadraticEq MOVECParaB
            = new PlateauBuilder.QuadraticEq(0, 0.1535, 0.3541);
        internal static readonly PlateauBuilder.QuadraticEq MOVECParaC
            = new PlateauBuilder.QuadraticEq(0, -0.6659, -0.1731);

        internal static readonly PlateauBuilder.QuadraticEq SegLengthParaA
            = new PlateauBuilder.QuadraticEq(0, -0.0058, -0.0024);
        internal static readonly PlateauBuilder.QuadraticEq SegLengthParaB
            = new PlateauBuilder.QuadraticEq(0, 0.6357, 0.1944);
        internal static readonly PlateauBuilder.QuadraticEq SegLengthParaC
            = new PlateauBuilder.QuadraticEq(0, -2.2812, 0.4841);
        /// <summary>
        /// Keys are distinct and increasing, as the SortedList built from them and the
        /// interpolation loop require.
        /// </summary>
        internal static readonly Tuple<double, double>[] Data_AngInDegAndSpeedRatio
            = new Tuple<double, double>[]
            {
                Tuple.Create(0d, 1d),
                Tuple.Create(1d, 0.591168569),
                Tuple.Create(2d, 0.421394118),
                Tuple.Create(3d, 0.344791918),
                Tuple.Create(5d, 0.272155594),
                Tuple.Create(10d, 0.19446241),
                Tuple.Create(20d, 0.140867229),
                Tuple.Create(50d, 0.098048272),
                Tuple.Create(60d, 0.091295368),
                Tuple.Create(70d, 0.087387147),
                Tuple.Create(80d, 0.086481895),
                Tuple.Create(90d, 0.083929105),
                Tuple.Create(100d, 0.082926413),
                Tuple.Create(110d, 0.082761106),
            };

        internal enum VersionJ4Adjustment
        {
            Interpolation, TrendLine
        }
        private SortedList<double, double> AngleInDegAndSpeedRatio;
        private static double J4TrendLineFunction(double angDeltaInDeg)
        {
            // Shifting the angle by one keeps Log defined at zero; the result is held at no less
            // than the ratio of 1 that the table gives at 0 degrees.
            double ang = angDeltaInDeg + 1d;
            return Math.Max(1d, 2.0164 * Math.Log(ang) - 0.5878);
        }
        /// <summary>
        /// Static, so switching it changes the branch for every instance.
        /// </summary>
        internal static VersionJ4Adjustment VerJ4 = VersionJ4Adjustment.Interpolation;
        internal double ActualTargetSpeed { get; private set; }
        /// <summary>
        /// Every later solve aims for this value, the MOVES equation for segStd evaluated at
        /// speedStd.
        /// </summary>
        internal SpeedAdjuster(double segStd, double speedStd)
        {
            InitializeAngleInDegAndSpeedRatio();
            var plnEq = GetEquationOfSegmentLength(segStd, RobotMoveType.MOVES);
            ActualTargetSpeed = plnEq.GetVal_WithXInEqSpace(speedStd);
        }
        private void InitializeAngleInDegAndSpeedRatio()
        {
            AngleInDegAndSpeedRatio = new SortedList<double, double>();
            for (int i = 0; i < Data_AngInDegAndSpeedRatio.Length; i++)
                AngleInDegAndSpeedRatio
                    .Add(Data_AngInDegAndSpeedRatio[i].Item1, Data_AngInDegAndSpeedRatio[i].Item2);
        }
        public double GetSpeedAdjusted_MOVEC(double lengthGiven)
        {
            var speed = GetSpeedToSetForSegmentLength(lengthGiven, RobotMoveType.MOVEC);
            if (speed > 100d)
                return 100d;
            else
                return speed;
        }
        /// <summary>
        /// The angle factor multiplies the length-based speed before the cap at 100.
        /// </summary>
        public double GetSpeedAdjusted_MOVES(double lengthGiven, double angDeltaInRadian)
        {
            var speed = GetSpeedAdjustRatioForJ4Ang(angDeltaInRadian)
                * GetSpeedToSetForSegmentLength(lengthGiven, RobotMoveType.MOVES);
            if (speed > 100d)
                return 100d;
            else
                return speed;
        }

        /// <summary>
        /// Negative lengths give 1 and unreachable targets give 100; otherwise the roots of
        /// equation = ActualTargetSpeed are filtered to (0, 100] and the smallest is taken, and
        /// First throws when none remain.
        /// </summary>
        internal double GetSpeedToSetForSegmentLength(double lengthGiven, RobotMoveType moveGiven = RobotMoveType.MOVES)
        {
            if (lengthGiven < 0d)
                return 1d;
            else if (!IfTargetSpeedFeasible(lengthGiven, moveGiven))
                return 100d;
            var plnEq = GetEquationOfSegmentLength(lengthGiven, moveGiven);
            var potVals = plnEq.GetRoots(ActualTargetSpeed);
            return new[] { potVals.Item1, potVals.Item2 }
                .Where(val => val > 0 && val <= 100d)
                .OrderBy(val => val)
                .First();
        }
        /// <summary>
        /// Returns the reciprocal of the interpolated ratio. Example: 1.5° lies between 1° and 2°,
        /// so t = 0.5, the ratio is about 0.5063 and the factor is about 1.975; exact keys give
        /// 1/value, so 0° gives 1, and angles past 110° use the last entry, about 12.08.
        /// </summary>
        internal double GetSpeedAdjustRatioForJ4Ang(double angDeltaInRadian)
        {
            var ang = Math.Abs(angDeltaInRadian) * Criteria.RadianToDegree;
            if (VerJ4 == VersionJ4Adjustment.Interpolation)
            {
                for (int i = 0; i < AngleInDegAndSpeedRatio.Count - 1; i++)
                {
                    var t = (ang - AngleInDegAndSpeedRatio.ElementAt(i).Key) /
                    (AngleInDegAndSpeedRatio.ElementAt(i + 1).Key - AngleInDegAndSpeedRatio.ElementAt(i).Key);
                    if (t == 0d)
                        return 1d / AngleInDegAndSpeedRatio.ElementAt(i).Value;
                    if (t < 1d)
                        return 1d / (t * (AngleInDegAndSpeedRatio.ElementAt(i + 1).Value - AngleInDegAndSpeedRatio.ElementAt(i).Value)
                            + AngleInDegAndSpeedRatio.ElementAt(i).Value);
                }

                return 1d / AngleInDegAndSpeedRatio.Last().Value;
            }
            else
            {
                return J4TrendLineFunction(ang);
            }
        }
        /// <summary>
        /// The target is feasible when the value GetExtrema returns for this length's equation is
        /// at least ActualTargetSpeed.
        /// </summary>
        internal bool IfTargetSpeedFeasible(double lengthGiven, RobotMoveType moveGiven)
        {
            var plnEq = GetEquationOfSegmentLength(lengthGiven, moveGiven);
            return plnEq.GetExtrema() >= ActualTargetSpeed;
        }
        /// <summary>
        /// Evaluates each coefficient equation at lengthGiven; any move type other than MOVEC uses
        /// the segment-length set.
        /// </summary>
        internal static PlateauBuilder.QuadraticEq GetEquationOfSegmentLength(
            double lengthGiven, RobotMoveType moveGiven)
        {
            if (moveGiven == RobotMoveType.MOVEC)
                return new PlateauBuilder.QuadraticEq(
                    MOVECParaA.GetVal_WithXInEqSpace(lengthGiven),
                    MOVECParaB.GetVal_WithXInEqSpace(lengthGiven),
                    MOVECParaC.GetVal_WithXInEqSpace(lengthGiven));
            else
                return new PlateauBuilder.QuadraticEq(
                    SegLengthParaA.GetVal_WithXInEqSpace(lengthGiven),
                    SegLengthParaB.GetVal_WithXInEqSpace(lengthGiven),
                    SegLengthParaC.GetVal_WithXInEqSpace(lengthGiven));
        }
    }
}
