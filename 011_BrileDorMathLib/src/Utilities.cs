/*
 * Collects static numeric helpers: clamping, angle and length conversion, swapping, step rounding,
 * a balanced-histogram threshold, byte packing of number lists, and rigid registration of paired
 * 3D points. BhT calls its helpers in a fixed order. GetLowerBound and GetUpperBound trim the
 * sparse tails of the histogram, and GetBhThreshold then balances the bin weights between those
 * bounds. PointRegister solves the registration in closed form from a symmetric 4x4 matrix. It
 * hands the same inputs to RegisterBySpringMassesSystem when its eigenvector check fails or a
 * DivideByZeroException is thrown. No state is kept between calls.
 */
using System;
using System.Linq;

namespace BrileDor.MathLib
{
    using System.Collections.Generic;

    /// <summary>
    /// Utilities class provides handy methods.
    /// </summary>
    public static class Utilities
    {
        public const double halfpi = Math.PI / 2;
        public const double twopi = Math.PI * 2;

        /// <summary>
        /// Limits the value to a specified range.
        /// </summary>
        /// <param name="val">Value to be clamped.</param>
        /// <param name="lower">Lower limit.</param>
        /// <param name="upper">Upper limit.</param>
        /// <returns>Clamped value.</returns>
        public static double Clamp(double val, double lower, double upper)
        {
            // Lower is tested first. If lower exceeds upper, any value at or below lower returns
            // lower and anything above returns upper. A NaN value fails both tests and comes back
            // unchanged.
            if (val <= lower)
                return lower;
            if (val >= upper)
                return upper;
            return val;
        }

        /// <summary>
        /// Convert degree to radian.
        /// </summary>
        /// <param name="deg">Degree.</param>
        /// <returns>Radian.</returns>
        public static double Deg2Rad(double deg)
        {
            return deg * Math.PI / 180.0;
        }

        /// <summary>
        /// Convert radian to degree.
        /// </summary>
        /// <param name="rad">Radian.</param>
        /// <returns>Degree.</returns>
        public static double Rad2Deg(double rad)
        {
            return rad * 180.0 / Math.PI;
        }

        /// <summary>
        /// Convert mm to inch.
        /// </summary>
        /// <param name="mm">mm.</param>
        /// <returns>inch.</returns>
        public static double Mm2Inch(double mm)
        {
            return mm / 25.4;
        }

        /// <summary>
        /// Convert inch to mm.
        /// </summary>
        /// <param name="inch">inch.</param>
        /// <returns>mm.</returns>
        public static double Inch2Mm(double inch)
        {
            return inch * 25.4;
        }

        /// <summary>
        /// Swaps values.
        /// </summary>
        /// <typeparam name="T">Type of operands.</typeparam>
        /// <param name="leftOperand">Left operand.</param>
        /// <param name="rightOperand">Right operand.</param>
        public static void Swap<T>(ref T leftOperand, ref T rightOperand)
        {
            var temp = leftOperand;

            leftOperand = rightOperand;
            rightOperand = temp;
        }

        /// <summary>
        /// Swaps values within a list.
        /// </summary>
        /// <typeparam name="T">Type of list.</typeparam>
        /// <param name="list">List.</param>
        /// <param name="index0">Index of value.</param>
        /// <param name="index1">Index of the other value to be swapped.</param>
        public static void Swap<T>(IList<T> list, int index0, int index1)
        {
            // When index0 equals index1 the list ends up unchanged.
            var temp = list[index0];

            list[index0] = list[index1];
            list[index1] = temp;
        }

        /// <summary>
        /// Optimize a double value by rounding with a step.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <param name="step">Step.</param>
        /// <returns>New value.</returns>
        public static double Round(double value, double step)
        {
            // The step becomes a whole count of steps per unit. For example, step 0.01 gives
            // factor 100, so 1.234 becomes round(123.4)/100 = 1.23. Because the reciprocal is
            // rounded, step 0.3 gives factor 3 and snaps to thirds. A step of 2 or more rounds the
            // reciprocal to 0, and that case takes the branch below.
            int factor = (int)Math.Round(1.0 / step, 0);

            // With factor 0 the value is rounded to a multiple of step itself.
            if (factor == 0)
                return Math.Round(value / step, 0) * step;

            // Math.Round's default half-to-even mode applies here. For example, value 0.125 with
            // factor 4 gives round(0.5) = 0, so the result is 0.
            return Math.Round(value * factor, 0) / factor;
        }

        /// <summary>
        /// Calculates binary threshold.
        /// </summary>
        /// <param name="histogram">Histogram of image.</param>
        /// <param name="sampleCount">Number of samples.</param>
        /// <param name="percentage">Bounds.</param>
        /// <returns>Threshold.</returns>
        /// <seealso href="http://ijcsit.com/docs/Volume%205/vol5issue01/ijcsit20140501134.pdf">Bhattacharya’s Threshold Selection </seealso>
        public static int BhT(int[] histogram, int sampleCount, float percentage)
        {
            // Both bounds use the same budget of percentage * sampleCount, one counted from each
            // end. The threshold is then searched only between them.
            var lower = Utilities.GetLowerBound(histogram, sampleCount, percentage);
            var upper = Utilities.GetUpperBound(histogram, sampleCount, percentage);
            return Utilities.GetBhThreshold(histogram, lower, upper);
        }

        private static int GetBhThreshold(int[] histogram, int lower, int upper)
        {
            // Mid splits the trimmed range. LeftWeight covers bins lower..mid and rightWeight
            // covers mid+1..upper, since GetWeight's upper index is exclusive.
            int mid = (lower + upper) / 2;
            int leftWeight = Utilities.GetWeight(lower, mid + 1, histogram);
            int rightWeight = Utilities.GetWeight(mid + 1, upper + 1, histogram);

            // Each pass drops the end bin of the heavier side, with a tie dropping from the left.
            // This narrows lower..upper by one bin until the two meet.
            while (lower < upper)
            {
                if (leftWeight >= rightWeight)
                {
                    leftWeight -= histogram[lower++];

                    // When the range's midpoint moves right past mid, bin mid+1 moves from the
                    // right weight to the left one. Both weights then stay sums over their own
                    // halves without re-summing.
                    if ((lower + upper) / 2 >= mid)
                    {
                        leftWeight += histogram[++mid];
                        rightWeight -= histogram[mid];
                    }
                }
                else
                {
                    rightWeight -= histogram[upper--];

                    // In the mirror case, when the midpoint falls below mid, bin mid moves from
                    // the left weight to the right one before mid steps back.
                    if ((lower + upper) / 2 < mid)
                    {
                        rightWeight += histogram[mid];
                        leftWeight -= histogram[mid--];
                    }
                }
            }

            // The result is the final midpoint, a bin index rather than a count.
            return mid;
        }

        /// <summary>
        /// Sums bins from lower up to but not including upper. It returns 0 when lower is not below
        /// upper.
        /// </summary>
        private static int GetWeight(int lower, int upper, int[] histogram)
        {
            int sum = 0;

            for (int i = lower; i < upper; ++i)
                sum += histogram[i];
            return sum;
        }

        private static int GetLowerBound(int[] histogram, int sampleCount, float percentage)
        {
            // Scanning starts at bin 1, so bin 0 never counts toward the lower tail.
            int bottom = 1;
            int partialSum = 0;

            for (int i = bottom; i < histogram.Length; ++i)
            {
                if (histogram[i] > 0)
                {
                    bottom = i;
                    partialSum += histogram[i];

                    // With percentage 0.05 and 1000 samples, the scan stops at the first nonzero
                    // bin where the running sum passes 50. If no bin passes, bottom is the last
                    // nonzero bin seen, or stays 1 when all bins are empty.
                    if (partialSum > percentage * sampleCount)
                        break;
                }
            }
            return bottom;
        }

        private static int GetUpperBound(int[] histogram, int sampleCount, float percentage)
        {
            // The downward scan starts at the second-to-last bin, so the last bin is skipped, but
            // it does reach bin 0. If every scanned bin is empty, head stays at Length - 2.
            int head = histogram.Length - 1 - 1;
            int partialSum = 0;

            for (int i = head; i >= 0; --i)
            {
                if (histogram[i] > 0)
                {
                    head = i;
                    partialSum += histogram[i];

                    if (partialSum > percentage * sampleCount)
                        break;
                }
            }
            return head;
        }

        /// <summary>
        /// Converts a list of double into its byte expression.
        /// </summary>
        /// <param name="list">A list of double.</param>
        /// <returns>Byte expression.</returns>
        public static byte[] GetBytes(IList<double> list)
        {
            // BitConverter writes each value in the machine's byte order, 8 bytes per double,
            // appended in list order. Three values give a 24-byte array.
            return list.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
        }

        /// <summary>
        /// Converts a list of float into its byte expression.
        /// </summary>
        /// <param name="list">A list of float.</param>
        /// <returns>Byte expression.</returns>
        public static byte[] GetBytes(IList<float> list)
        {
            // Each float gives 4 bytes in list order.
            return list.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
        }

        /// <summary>
        /// Converts a list of int into its byte expression.
        /// </summary>
        /// <param name="list">A list of int.</param>
        /// <returns>Byte expression.</returns>
        public static byte[] GetBytes(IList<int> list)
        {
            // Each int gives 4 bytes, and the uint overload below does the same.
            return list.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
        }

        /// <summary>
        /// Converts a list of uint into its byte expression.
        /// </summary>
        /// <param name="list">A list of uint.</param>
        /// <returns>Byte expression.</returns>
        public static byte[] GetBytes(IList<uint> list)
        {
            return list.SelectMany(value => BitConverter.GetBytes(value)).ToArray();
        }

        /// <summary>
        /// Converts bytes to array of double.
        /// </summary>
        /// <param name="bytes">Bytes.</param>
        /// <returns>Array of bytes.</returns>
        public static double[] GetDoubles(byte[] bytes)
        {
            // Integer division drops trailing bytes that cannot fill a whole double. For example,
            // 20 bytes give 2 values and the last 4 bytes are ignored. Output of GetBytes reads
            // back correctly only when it was written with the same byte order.
            return Enumerable.Range(0, bytes.Length / sizeof(double)).Select(offset => BitConverter.ToDouble(bytes, offset * sizeof(double))).ToArray();
        }

        /// <summary>
        /// Converts bytes to array of single.
        /// </summary>
        /// <param name="bytes">Bytes.</param>
        /// <returns>Array of bytes.</returns>
        public static float[] GetSingles(byte[] bytes)
        {
            return Enumerable.Range(0, bytes.Length / sizeof(float)).Select(offset => BitConverter.ToSingle(bytes, offset * sizeof(float))).ToArray();
        }

        /// <summary>
        /// Minimize the distance between points.
        /// </summary>
        /// <param name="samples">Base points.</param>
        /// <param name="targets">Points to be registered.</param>
        /// <returns>Transformation.</returns>
        public static XForm PointRegister(IList<HVector> samples, IList<HVector> targets)
        {
            // Every sample is averaged into this centroid, even when targets has a different
            // count.
            var centerOfSamples = new HVector(0, 0, 0, 1);

            for (var i = 0; i < samples.Count; ++i)
                centerOfSamples += samples[i];
            centerOfSamples /= samples.Count;

            var centerOfTargets = new HVector(0, 0, 0, 1);

            for (var i = 0; i < targets.Count; ++i)
                centerOfTargets += targets[i];
            centerOfTargets /= targets.Count;

            // Only the first count pairs, matched by index, feed the cross-covariance.
            var count = Math.Min(samples.Count, targets.Count);

            try
            {
                var m = new Matrix(3, 3);
                double trace;

                // m[i, j] is the average over pairs of centered sample component i times centered
                // target component j.
                for (var i = AxisDir.X; i <= AxisDir.Z; ++i)
                    for (var j = AxisDir.X; j <= AxisDir.Z; ++j)
                    {
                        for (var index = 0; index < count; ++index)
                            m[(ushort)i, (ushort)j] += (samples[index][i] - centerOfSamples[i]) * (targets[index][j] - centerOfTargets[j]);
                        m[(ushort)i, (ushort)j] /= count;
                    }
                trace = m.GetTrace();

                var quaternion = new Matrix(4, 4);

                // The diagonal comes from the trace and 2 * m[k, k]. The off-diagonal entries are
                // differences and sums of mirrored m entries, each written twice so the matrix is
                // symmetric.
                quaternion[0, 0] = trace;
                quaternion[1, 1] = 2 * m[0, 0] - trace;
                quaternion[2, 2] = 2 * m[1, 1] - trace;
                quaternion[3, 3] = 2 * m[2, 2] - trace;

                quaternion[0, 1] = m[1, 2] - m[2, 1];
                quaternion[1, 0] = quaternion[0, 1];
                quaternion[0, 2] = m[2, 0] - m[0, 2];
                quaternion[2, 0] = quaternion[0, 2];
                quaternion[0, 3] = m[0, 1] - m[1, 0];
                quaternion[3, 0] = quaternion[0, 3];

                quaternion[1, 2] = m[0, 1] + m[1, 0];
                quaternion[2, 1] = quaternion[1, 2];
                quaternion[1, 3] = m[0, 2] + m[2, 0];
                quaternion[3, 1] = quaternion[1, 3];
                quaternion[2, 3] = m[1, 2] + m[2, 1];
                quaternion[3, 2] = quaternion[2, 3];

                // The diagonal sums to trace + 2·trace − 3·trace, so this trace is zero up to
                // rounding.
                trace = quaternion.GetTrace();

                // Quadratic sums the six 2x2 principal minors, linear is the negated sum of the
                // four 3x3 principal minors, and constant is assembled from products of 2x2
                // minors. Together they form the quartic passed to QuarticSolver.
                var quadratic = quaternion[0, 0] * quaternion[1, 1] - quaternion[0, 1] * quaternion[0, 1] +
                        (quaternion[0, 0] * quaternion[2, 2] - quaternion[0, 2] * quaternion[0, 2]) +
                        (quaternion[0, 0] * quaternion[3, 3] - quaternion[0, 3] * quaternion[0, 3]) +
                        (quaternion[1, 1] * quaternion[2, 2] - quaternion[1, 2] * quaternion[1, 2]) +
                        (quaternion[1, 1] * quaternion[3, 3] - quaternion[1, 3] * quaternion[1, 3]) +
                        (quaternion[2, 2] * quaternion[3, 3] - quaternion[2, 3] * quaternion[2, 3]);
                var linear = -quaternion[1, 1] * (quaternion[2, 2] * quaternion[3, 3] - quaternion[2, 3] * quaternion[2, 3]) +
                        quaternion[1, 2] * (quaternion[3, 3] * quaternion[1, 2] - quaternion[2, 3] * quaternion[1, 3]) -
                        quaternion[1, 3] * (quaternion[1, 2] * quaternion[2, 3] - quaternion[2, 2] * quaternion[1, 3]) -
                        quaternion[0, 0] * (quaternion[2, 2] * quaternion[3, 3] - quaternion[2, 3] * quaternion[2, 3]) +
                        quaternion[0, 2] * (quaternion[3, 3] * quaternion[0, 2] - quaternion[2, 3] * quaternion[0, 3]) -
                        quaternion[0, 3] * (quaternion[2, 3] * quaternion[0, 2] - quaternion[2, 2] * quaternion[0, 3]) -
                        quaternion[0, 0] * (quaternion[1, 1] * quaternion[3, 3] - quaternion[1, 3] * quaternion[1, 3]) +
                        quaternion[0, 1] * (quaternion[3, 3] * quaternion[0, 1] - quaternion[1, 3] * quaternion[0, 3]) -
                        quaternion[0, 3] * (quaternion[0, 1] * quaternion[1, 3] - quaternion[1, 1] * quaternion[0, 3]) -
                        quaternion[0, 0] * (quaternion[1, 1] * quaternion[2, 2] - quaternion[1, 2] * quaternion[1, 2]) +
                        quaternion[0, 1] * (quaternion[2, 2] * quaternion[0, 1] - quaternion[1, 2] * quaternion[0, 2]) -
                        quaternion[0, 2] * (quaternion[0, 1] * quaternion[1, 2] - quaternion[1, 1] * quaternion[0, 2]);
                var constant = (quaternion[0, 0] * quaternion[1, 1] - quaternion[0, 1] * quaternion[0, 1]) * (quaternion[2, 2] * quaternion[3, 3] - quaternion[2, 3] * quaternion[2, 3]) +
                        (quaternion[0, 1] * quaternion[0, 2] - quaternion[0, 0] * quaternion[1, 2]) * (quaternion[1, 2] * quaternion[3, 3] - quaternion[2, 3] * quaternion[1, 3]) +
                        (quaternion[0, 0] * quaternion[1, 3] - quaternion[0, 1] * quaternion[0, 3]) * (quaternion[1, 2] * quaternion[2, 3] - quaternion[2, 2] * quaternion[1, 3]) +
                        (quaternion[0, 1] * quaternion[1, 2] - quaternion[1, 1] * quaternion[0, 2]) * (quaternion[0, 2] * quaternion[3, 3] - quaternion[2, 3] * quaternion[0, 3]) +
                        (quaternion[1, 1] * quaternion[0, 3] - quaternion[0, 1] * quaternion[1, 3]) * (quaternion[0, 2] * quaternion[2, 3] - quaternion[2, 2] * quaternion[0, 3]) +
                        (quaternion[0, 2] * quaternion[1, 3] - quaternion[1, 2] * quaternion[0, 3]) * (quaternion[0, 2] * quaternion[1, 3] - quaternion[1, 2] * quaternion[0, 3]);
                var solver = new QuarticSolver(1.0, trace, quadratic, linear, constant);
                // The eigenvector is taken for the real part of Root0. Its four components become
                // the rotation quaternion in order.
                var eigenVector = quaternion.GetEigenVector(solver.Root0.Real);
                var rotationQuaternion = new Quaternion(eigenVector[0, 0], eigenVector[1, 0], eigenVector[2, 0], eigenVector[3, 0]);
                // The residual (Q − λI)v checks that vector, and its largest absolute entry
                // becomes the error.
                var residual = (quaternion - solver.Root0.Real * Matrix.IdentityMatrix(4)) * eigenVector;

                var error = 0.0;

                for (ushort i = 0; i < residual.Row; i++)
                    error = Math.Max(error, Math.Abs(residual[i, 0u]));

                // An error above SingleEpsilon, or a NaN error, sends the original inputs to the
                // iterative solver.
                if (error > Constants.SingleEpsilon || double.IsNaN(error))
                    return RegisterBySpringMassesSystem(samples, targets);

                var rotation = (XForm)rotationQuaternion;

                // The translation moves the rotated sample centroid onto the target centroid, so
                // the result maps samples onto targets.
                var translation = centerOfTargets - rotation * centerOfSamples;
                rotation.Translation = translation;

                return rotation;
            }
            catch (DivideByZeroException)
            {
                // A DivideByZeroException from any step in the block also falls back to the
                // iterative solver.
                return RegisterBySpringMassesSystem(samples, targets);
            }
        }

        /// <summary>
        /// Register pairs of points samples and targets by transforming targets into samples.
        /// </summary>
        /// <param name="samples">Base.</param>
        /// <param name="targets">Points to be registered.</param>
        /// <returns>Transformation.</returns>
        public static XForm RegisterBySpringMassesSystem(IList<HVector> samples, IList<HVector> targets)
        {
            var transformation = new XForm();
            // Starting at float.MaxValue makes the first stop-ratio test fail.
            double lastDistances = float.MaxValue;
            var centerOfTargets = new HVector(0, 0, 0, 1);

            for (var index = 0; index < targets.Count; ++index)
                centerOfTargets += targets[index];
            centerOfTargets /= targets.Count;

            // Runs at most 2100 passes. Each pass treats pair differences as pulls moving the
            // transformed targets toward the samples.
            for (var index = 0; index < 2100; ++index)
            {
                var translation = new HVector(0, 0, 0, 1);
                var rotation = new HVector(0, 0, 0, 1);
                var center = (Point3D)(transformation * centerOfTargets);
                double distances = 0;

                for (var i = 0; i < targets.Count; ++i)
                {
                    var target = (Point3D)(transformation * targets[i]);

                    // Translation sums the pulls, and rotation sums their torques about the
                    // transformed centroid.
                    translation += (Point3D)samples[i] - target;
                    rotation += (target - center).Cross((Point3D)samples[i] - target);
                }

                // The axis runs through the centroid along the torque direction. Distances sums
                // the squared distances of the transformed targets from that axis.
                var line = new Line(center, rotation.Normal);

                for (var i = 0; i < targets.Count; ++i)
                {
                    var target = (Point3D)(transformation * targets[i]);
                    var distance = line.DistanceTo(target);

                    distances += distance * distance;
                }

                // In some cases, same distances would be returned continuously even the transformation is improved. Thus, improving transform must be exited immediately if transformed distance is the same as last maximum distance.
                translation /= targets.Count * 2;
                // Translation was just scaled by 1/(2n), so 4 targets give one eighth of the
                // summed pull. The torque is divided by four times the summed squared distances,
                // and its length is then passed to the screw motion.
                rotation /= distances * 4;

                // This condition holds only at index 0. There, a first torque shorter than
                // SingleEpsilon is reset to length π/10 along its own direction.
                if (index < 10 && index % 10 == 0 && rotation.Length < Constants.SingleEpsilon)
                    rotation = (Math.PI / ((index + 1) * 10)) * rotation.Normal;

                var screwMotion = new ScrewMotion(line, 0.0);

                // The new motion is composed in front of the current transformation, and the
                // translation is then added to its last column.
                transformation = screwMotion.getXForm(0, rotation.Length) * transformation;
                transformation[0, 3u] += translation.X;
                transformation[1, 3u] += translation.Y;
                transformation[2, 3u] += translation.Z;

                var maxDistance = 0.0;

                // The loop runs over targets.Count and indexes samples by i, so samples must have
                // at least as many entries as targets.
                for (var i = 0; i < targets.Count; ++i)
                    maxDistance = Math.Max(maxDistance, (samples[i] - transformation * targets[i]).Length);
                // The loop stops only when the maximum distance shrank by less than one part in a
                // million. For example, 2.0 to 1.999999 gives a ratio of 0.9999995. A distance
                // that grows or stays equal keeps the loop going.
                if (maxDistance / lastDistances > 0.999999 && maxDistance / lastDistances < 1)
                    break;
                lastDistances = maxDistance;
            }

            // The transformation is inverted so the result maps samples onto targets, the same
            // direction as the closed-form result in PointRegister.
            return transformation.GetInverse();
        }
    }
}
