using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;


namespace BrileDor.MathLib
{
	/// <summary>
	/// Splits a rigid transform into a rotation about a chosen centre plus a translation, converts
	/// rotations between matrix, quaternion and axis-angle form, reads and writes transforms as
	/// text, and cuts a motion into steps. The steps stay within the translation-length and
	/// rotation-angle limits held by the instance.
	/// </summary>
	public class MatrixProcessor
	{
        // Constructor
        public MatrixProcessor(double maxTransLength = -1, double maxRotAngle = -1) { MaxIncrementTranslationLength = maxTransLength; MaxIncrementRotationAngle = maxRotAngle; }

        # region Property

        // Maximum incremental translation distance
        private double lengthTransMaxIncre;
        public double MaxIncrementTranslationLength
        {
            get { return lengthTransMaxIncre; }
            set
            {
                // Zero or a negative value selects the library default, which is why the
                // constructor's -1 defaults mean "use Criteria.MaxMovementDistance". The getter
                // therefore never returns a non-positive value.
                if (value <= 0)
                    lengthTransMaxIncre = Criteria.MaxMovementDistance;
                else
                    lengthTransMaxIncre = value;
            }
        }

        // Maximum incremental rotation angle
        private double angleRotMaxIncre;
        public double MaxIncrementRotationAngle
        {
            get { return angleRotMaxIncre; }
            set
            {
                // As with the translation limit, any non-positive value falls back to
                // Criteria.MaxMovementRadian, so the stored angle is always positive.
                if (value <= 0)
                    angleRotMaxIncre = Criteria.MaxMovementRadian;
                else
                    angleRotMaxIncre = value;
            }
        }
        #endregion


        # region Basics

        /// <summary>
        /// Only the upper-left 3x3 block is read, so any translation in matGiven is ignored. The
        /// quaternion is the eigenvector of the largest eigenvalue of the symmetric 4x4 matrix
        /// built from that block.
        /// </summary>
        public static Quaternion Matrix2Quaternion(XForm matGiven)
        {
            XForm matCleared = new XForm();
            for (uint jj = 0; jj < 3; jj++)
                for (uint ii = 0; ii < 3; ii++)
                    matCleared[jj, ii] = matGiven[jj, ii];
            // If the copied rotation block equals a freshly constructed XForm, the identity
            // quaternion is returned directly and the eigen solve is skipped.
            if (matCleared.Equals(new XForm()))
                return new Quaternion(1, 0, 0, 0);

            var m00 = matCleared[0, 0];
            var m01 = matCleared[0, 1];
            var m02 = matCleared[0, 2];
            var m10 = matCleared[1, 0];
            var m11 = matCleared[1, 1];
            var m12 = matCleared[1, 2];
            var m20 = matCleared[2, 0];
            var m21 = matCleared[2, 1];
            var m22 = matCleared[2, 2];
            Matrix Mat = new Matrix(4, 4);
            // The diagonal holds m00-m11-m22, m11-m00-m22, m22-m00-m11 and the trace. The
            // off-diagonal terms pair symmetric sums with antisymmetric differences. Row and
            // column 3 carry the scalar part, so the order of the eigenvector entries is (X, Y, Z,
            // W).
            Mat[0, 0] = m00 - m11 - m22;
            Mat[1, 1] = m11 - m00 - m22;
            Mat[2, 2] = m22 - m00 - m11;
            Mat[3, 3] = m00 + m11 + m22;
            Mat[0, 1] = Mat[1, 0] = m01 + m10;
            Mat[0, 2] = Mat[2, 0] = m02 + m20;
            Mat[0, 3] = Mat[3, 0] = m21 - m12;
            Mat[1, 2] = Mat[2, 1] = m12 + m21;
            Mat[1, 3] = Mat[3, 1] = m02 - m20;
            Mat[2, 3] = Mat[3, 2] = m10 - m01;
            (double eigenValue, Matrix eigenVector) = Mat.GetSymmPrimaryEigenVector();
            // A NaN eigenvalue means the solver failed; the identity rotation is returned instead
            // of a quaternion with NaN components.
            if (double.IsNaN(eigenValue))
                return new Quaternion(1, 0, 0, 0);
            // Component 3 of the eigenvector is the scalar part and is passed first, because the
            // Quaternion constructor takes W before X, Y, Z.
            return new Quaternion(eigenVector[3, 0], eigenVector[0, 0], eigenVector[1, 0], eigenVector[2, 0]);
        }


        /// <summary>
        /// Returns the axis in X, Y, Z and the angle in radians in W. The quaternion is normalised
        /// first, so its magnitude does not affect the result.
        /// </summary>
        public static HVector Quaternion2AngleAxis(Quaternion qnGiven)
        {
            var radAng = 1.0;
            double dirX = 0, dirY = 0, dirZ = 0;
            
            Quaternion qn = qnGiven.Normal;
            // With a unit quaternion, W = cos(angle/2), so Acos gives half the angle in [0, pi].
            // The angle therefore lies in [0, 2*pi].
            radAng = 2 * Math.Acos(qn.W);
            // When sin(angle/2) is exactly zero, the angle is 0 or 2*pi and the vector part is
            // already zero or near it. The components are then copied instead of divided, to avoid
            // dividing by zero.
            if (Math.Sin(0.5 * radAng) == 0.0)
            {
                dirX = qn.X;
                dirY = qn.Y;
                dirZ = qn.Z;
            }
            else
            {
                // Dividing by sin(angle/2) turns the vector part of the quaternion into a unit
                // axis. For example, W = 0.7071 and X = 0.7071 give an angle of pi/2 and an axis
                // of (1, 0, 0).
                dirX = qn.X / Math.Sin(0.5 * radAng);
                dirY = qn.Y / Math.Sin(0.5 * radAng);
                dirZ = qn.Z / Math.Sin(0.5 * radAng);
            }
            var axisAngGot = new HVector(dirX, dirY, dirZ, radAng);

            // If the result is going to execced half circle, change it to negative to make for smoother interpolation
            if (radAng > Math.PI)
                return new HVector(-dirX, -dirY, -dirZ, 2 * Math.PI - radAng);
            // Flipping the axis and using 2*pi minus the angle describes the same rotation. An
            // angle of 1.5*pi about +Z is returned as 0.5*pi about -Z, so W always ends up in [0,
            // pi].
            return axisAngGot;
        }

        #endregion
        


        #region For IO

        /// <summary>
        /// Save the transformation matrix object to given file object.
        /// </summary>
        /// <param name="arrMat">The given collection of transformation matrix objects.</param>
        /// <param name="streamPath">The given stream to write.</param>
        /// <param name="precision">Allowed error of coded transformation matrices.</param>
        /// <returns>Whether the operation is successful.</returns>
        public static bool SaveMatrixToFile(IEnumerable<XForm> arrMat, Stream streamPath, double precision = -0)
        {
            // A non-writable stream returns false without writing anything. The StreamWriter below
            // disposes the stream it wraps, so the caller's stream is closed once this method
            // returns true.
            if (!streamPath.CanWrite)
                return false;
            if (precision <= 0)
                precision = Criteria.Precision;
            string formater = ":0.";
            int tmp = 0;
            // Adds one decimal place for each power of ten that is still above the precision. With
            // precision 0.001 the loop adds three zeros and ends with tmp = -4, so the format
            // becomes "{0,0:0.000}, ".
            while (Math.Pow(10, tmp--) > precision)
                formater += "0";
            // The alignment width is tmp + 4. This is 0 for three decimals and becomes negative,
            // meaning left-aligned, for finer precision.
            formater = "{0," + $"{tmp + 4 }" + formater;
            formater += "}, ";

            using (StreamWriter streamWriter = new StreamWriter(streamPath))
            {
                // Count() and ElementAt() enumerate arrMat again on every pass, so a lazily
                // produced sequence is evaluated more than once.
                for (int ii = 0; ii < arrMat.Count(); ii++)
                {
                    // Each matrix is written as four rows of four comma-separated values, followed
                    // by a blank line. ReadMatrixFromFile expects exactly this layout.
                    for (uint jj = 0; jj < 4; jj++)
                    {
                        for (uint kk = 0; kk < 4; kk++)
                            streamWriter.Write(string.Format(formater, arrMat.ElementAt(ii)[jj, kk]));
                        streamWriter.WriteLine();
                    }
                    streamWriter.WriteLine();
                }
            }
            return true;
        }

        /// <summary>
        /// Save the transformation matrix object to given file object.
        /// </summary>
        /// <param name="indicesAndMatsToSave">The given dictionary of matrices attached with their indices.</param>
        /// <param name="streamPath">The given stream to write.</param>
        /// <param name="precision">Allowed error of coded transformation matrices.</param>
        /// <returns>Whether the operation is successful.</returns>
        public static bool SaveMatrixToFile(IDictionary<int, XForm> indicesAndMatsToSave, Stream streamPath, double precision = -0)
        {
            // Same layout as the sequence overload, except that each matrix is preceded by a line
            // holding its integer key. ReadMatrixFromFileWithIndex expects that key line.
            if (!streamPath.CanWrite)
                return false;
            if (precision <= 0)
                precision = Criteria.Precision;
            string formater = ":0.";
            int tmp = 0;
            // Decimal places are derived exactly as in the sequence overload. For example,
            // precision 0.01 gives the format "{0,1:0.00}, ".
            while (Math.Pow(10, tmp--) > precision)
                formater += "0";
            formater = "{0," + $"{tmp + 4 }" + formater;
            formater += "}, ";

            using (StreamWriter streamWriter = new StreamWriter(streamPath))
            {
                foreach (var indWithMat in indicesAndMatsToSave)
                {
                    // This single-token line is what the indexed reader recognises as a key,
                    // because it has fewer than four tokens.
                    streamWriter.WriteLine("{0}", indWithMat.Key);
                    for (uint jj = 0; jj < 4; jj++)
                    {
                        for (uint kk = 0; kk < 4; kk++)
                            streamWriter.Write(string.Format(formater, indWithMat.Value[jj, kk]));
                        streamWriter.WriteLine();
                    }
                    streamWriter.WriteLine();
                }
            }
            return true;
        }

        /// <summary>
        /// Read and get the transformation matrices from a given stream.
        /// </summary>
        /// <param name="streamPath">The given stream to read from.</param>
        /// <returns>IEnumeroable object of transformation matrices read from the given file object.</returns>
        public static IEnumerable<XForm> ReadMatrixFromFile(Stream streamPath)
        {
            List<XForm> matsGot = new List<XForm>();
            // An unreadable stream yields an empty list rather than an exception. The StreamReader
            // below closes the stream when it is disposed.
            if (!streamPath.CanRead)
                return matsGot;

            XForm arrMat = new XForm();
            using (StreamReader streamReader = new StreamReader(streamPath))
            {
                // Indicies for reading top line and saving to arrMat
                uint indexLineRead = 0;
                while (streamReader.Peek() >= 0)
                {
                    // Read top line
                    string currentLineReadTop = streamReader.ReadLine();
                    // Blank lines separate matrices in the saved format and are skipped. Matrices
                    // are delimited only by counting four non-blank rows.
                    if (currentLineReadTop == "")
                        continue;

                    // Splitting on both ',' and ' ' turns the saved separator ", " into empty
                    // tokens, which the loop skips.
                    var vals = currentLineReadTop.Split(',', ' ');
                    uint indNums = 0;
                    for (int ii = 0; ii < vals.Length; ii++)
                    {
                        if (vals[ii] == "") 
                            continue;
                        // Values are parsed through decimal with NumberStyles.Float and the
                        // current culture, so the decimal separator must match the culture that
                        // wrote the file. Text that does not parse throws.
                        arrMat[indexLineRead, indNums] = Convert.ToDouble(decimal.Parse(vals[ii], NumberStyles.Float));
                        indNums++;
                    }
                    // Every non-blank line counts as one row, whatever number of values it holds.
                    // Entries missing from a short row keep the values of the new XForm.
                    indexLineRead++;

                    // If this transformation matrix has ended, store it in the list
                    if (indexLineRead == 4)
                    {
                        // A new XForm is started after each stored matrix, so the list never holds
                        // two references to the same instance. Rows left over at the end of the
                        // stream, short of four, are discarded.
                        matsGot.Add(arrMat);
                        indexLineRead = 0;
                        arrMat = new XForm();
                    }
                }
            }
            return matsGot;
        }

        /// <summary>
        /// Read and get the transformation matrices from a given stream.
        /// </summary>
        /// <param name="streamPath">The given stream to read from.</param>
        /// <returns>A dictionary containing a collection of read  object of transformation matrices  attached with their corresponding indices from the given file object.</returns>
        public static Dictionary<int, XForm> ReadMatrixFromFileWithIndex(Stream streamPath)
        {
            Dictionary<int, XForm> matsWithIndsGot = new Dictionary<int, XForm>();
            // An unreadable stream yields an empty dictionary.
            if (!streamPath.CanRead)
                return matsWithIndsGot;

            XForm arrMat = new XForm();
            // -1 means no key has been read for the current matrix yet. A matrix without a key
            // line is stored under -1.
            int indMat = -1;
            using (StreamReader streamReader = new StreamReader(streamPath))
            {
                // Indicies for reading top line and saving to arrMat
                uint indexLineRead = 0;
                while (streamReader.Peek() >= 0)
                {
                    // Read top line
                    string currentLineReadTop = streamReader.ReadLine();
                    if (currentLineReadTop == "")
                        continue;

                    var vals = currentLineReadTop.Split(',', ' ');
                    // A line with fewer than four tokens, read while no key is pending, is taken
                    // as the key line. With the saved format the key line splits into one token,
                    // while a row of four values splits into many more.
                    if (vals.Length < 4 && indMat < 0)
                    {
                        foreach (var num in vals)
                        {
                            if (num == "") continue;
                            // If several tokens are present, the last one that parses wins. A
                            // token that fails to parse sets indMat to 0.
                            Int32.TryParse(num, out indMat);
                        }
                        continue;
                    }

                    uint indNums = 0;
                    for (int ii = 0; ii < vals.Length; ii++)
                    {
                        if (vals[ii] == "") 
                            continue;
                        arrMat[indexLineRead, indNums] = Convert.ToDouble(decimal.Parse(vals[ii], NumberStyles.Float));
                        indNums++;
                    }
                    indexLineRead++;

                    // If this transformation matrix has ended, store it in the list
                    if (indexLineRead == 4)
                    {
                        // Dictionary.Add throws on a repeated key, so two matrices with the same
                        // key, including two unkeyed ones stored at -1, abort the read.
                        matsWithIndsGot.Add(indMat, arrMat);
                        indexLineRead = 0;
                        arrMat = new XForm();
                        // The key is reset so that the next short line is taken as the key of the
                        // next matrix.
                        indMat = -1;
                    }
                }
            }
            return matsWithIndsGot;
        }
        #endregion



        #region Transformation

        /// <summary>
        /// Find the vertices of the mesh that are displaced most and least between the previous and the given transformation matrices
        /// </summary>
        /// <param name="mod">The given mesh</param>
        /// <param name="mat">The given transformation matrix</param>
        /// <param name="indDistMax">Index of the vertex displaced most</param>
        /// <param name="indDistMin">Index of the vertex displaced least</param>
        /// <param name="matPrevious">Previous transformation matrix, by default identity</param>
        /// <returns>The maximum displacement</returns>
        public static double GetExtremeDisplaceInd(Geometry.MeshLib.IMesh mod, XForm mat, out uint indDistMax, out uint indDistMin, XForm matPrevious = null)
        {
            // A null previous matrix means displacement is measured from the identity, that is,
            // from the untransformed vertices.
            if (matPrevious == null)
                matPrevious = new XForm();
            // For an empty mesh, both indices stay 0 and the method returns 0.
            indDistMax = indDistMin = 0;
            double distMax = 0;
            double distMin = double.MaxValue;
            for (uint ii = 0; ii < mod.NumOfPoints; ii++)
            {
                // The distance is measured between the vertex's positions under the two matrices.
                // Ties keep the lowest index because the comparisons are strict.
                double distThis = (mat * mod[ii] - matPrevious * mod[ii]).Length;
                if (distThis > distMax)
                {
                    indDistMax = ii;
                    distMax = distThis;
                }
                if (distThis < distMin)
                {
                    indDistMin = ii;
                    distMin = distThis;
                }
            }
            return distMax;
        }

        /// <summary>
        /// Generate three reference points: the rotation center, then the points displaced most and least once the rotation centers are overlapped
        /// </summary>
        /// <param name="mat">The given transformation matrix</param>
        /// <param name="centerRot">The rotation center, by default the origin</param>
        /// <param name="ptsRef">Additional candidate points</param>
        /// <returns></returns>
        private static HVector[] GenerateReferencePoints(XForm mat, HVector centerRot = default, IEnumerable<HVector> ptsRef = null)
        {
            // The default HVector is treated as "not given" and replaced by the origin as a point
            // (W = 1).
            if (centerRot.Equals(default(HVector)))
                centerRot = new HVector(0, 0, 0, 1);

            Random rand = new Random();
            List<HVector> ptsInit = new List<HVector>();
            ptsInit.Add(centerRot);
            if (ptsRef != null)
                ptsInit.AddRange(ptsRef);
            // The SortedSet removes duplicate candidates, so the centre is never counted twice. It
            // depends on HVector's ordering.
            SortedSet<HVector> ptsCandidate = new SortedSet<HVector>(ptsInit);

            // Fill up with random points if not enough candidates are given
            int cntLimitGenerate = 20;
            // At least two points besides the centre are needed. Random points in [0, 10) on each
            // axis are added until the set has three entries.
            while (ptsCandidate.Count < 3)
            {
                HVector ptRand = new HVector(10 * rand.NextDouble(), 10 * rand.NextDouble(), 10 * rand.NextDouble(), 1);
                if (!ptsCandidate.Contains(ptRand))
                    ptsCandidate.Add(ptRand);
                // The counter allows a few more than 20 attempts before giving up, so a set that
                // cannot grow stops with an exception instead of looping forever.
                if (cntLimitGenerate-- < 0)
                    throw new Exception("Not able to generate enough reference points");
            }
            ptsCandidate.Remove(centerRot);
            List<HVector> ptsOthers = ptsCandidate.ToList();

            // Displacement of each point after the rotation centers are overlapped
            HVector transOverlapCenters = mat * centerRot - centerRot;
            // Subtracting the centre's own displacement leaves only the motion caused by rotation
            // about the centre. The largest and smallest of these become reference points 2 and 3.
            List<double> distAfterCenterOverlapped = ptsOthers.Select(pt => (mat * pt - (pt + transOverlapCenters)).Length).ToList();
            List<HVector> ptsRefGot = new List<HVector>() { centerRot };
            // FindIndex against Max and Min picks the first point that has that distance.
            int indFound = distAfterCenterOverlapped.FindIndex(dist => dist == distAfterCenterOverlapped.Max());
            ptsRefGot.Add(ptsOthers[indFound]);
            indFound = distAfterCenterOverlapped.FindIndex(dist => dist == distAfterCenterOverlapped.Min());
            ptsRefGot.Add(ptsOthers[indFound]);
            return ptsRefGot.ToArray();
        }

        /// <summary>
        /// Given a transformation matrix, get the primary direction and corresponding angle for rotation, and the remaining translation
        /// </summary>
        /// <param name="mat">The given transformation matrix</param>
        /// <param name="axisAng">Rotation axis with the rotation angle as W</param>
        /// <param name="trans">The remaining translation</param>
        /// <param name="centerRot">The rotation center</param>
        /// <param name="ptsRoot">Additional reference points</param>
        [Obsolete]
         internal static void GetSheerRotationAndTranslation(XForm mat, out HVector axisAng, out HVector trans, HVector centerRot = default, IEnumerable<HVector> ptsRoot = null)
        {
            // Generate three reference points
            // Make extra sure the translation matrix is correct. Limit the loops to at most 5.

            HVector dirRot;
            // Up to about seven attempts are made. Each one regenerates the random reference
            // points, then checks that removing the found rotation leaves a pure translation.
            double angRot;
            XForm matCorrectedForTranslation = mat;
            int cntLimitFailAndTryAgain = 5;
            do
            {
                var ptsRefOrgAll = GenerateReferencePoints(mat, centerRot, ptsRoot);
                var ptsRefDestAll = ptsRefOrgAll.Select(pt => mat * pt).ToArray();
                // Right-multiplying by Translate(centerRot) expresses the motion relative to the
                // rotation centre before the rotation is undone.
                XForm matMovingToPivot = mat * XForm.Translate(centerRot);
                GetRotation(ptsRefOrgAll[0], ptsRefDestAll[0], ptsRefOrgAll[1], ptsRefDestAll[1], ptsRefOrgAll[2], ptsRefDestAll[2], out dirRot, out angRot);
                matCorrectedForTranslation = matMovingToPivot * XForm.Rotate(dirRot, -angRot) * XForm.Translate(-centerRot);

                // The post-decrement lets the loop run until the counter passes below zero, then
                // throws instead of returning a partial decomposition.
                if (cntLimitFailAndTryAgain-- < 0)
                    throw new Exception("Translation matrix not ready in GetSheerRotationAndTranslation");
            } while (!CheckMatrixReadyForTranslationExtraction(matCorrectedForTranslation));

            axisAng = new HVector(dirRot.X, dirRot.Y, dirRot.Z, angRot);
            trans = matCorrectedForTranslation.Translation;
        }


        /// <summary>
        /// Check if this given matrix is ready for proper translation extraction, which means no other disturbance to the rigid object
        /// </summary>
        /// <param name="mat"></param>
        /// <returns></returns>
        internal static bool CheckMatrixReadyForTranslationExtraction(XForm mat)
        {
            // The upper-left 3x3 block must match the identity within Criteria.Precision, so only
            // translation remains. The last row and column are not checked.
            for (uint row = 0; row < 3; row++)
                for (uint col = 0; col < 3; col++)
                    if (row == col)
                    {
                        if (Math.Abs(mat[row, col] - 1) > Criteria.Precision)
                            return false;   // diag should be 1
                    }
                    else
                    if (Math.Abs(mat[row, col]) > Criteria.Precision)
                        return false;   // the rest should be 0
            return true;
        }


        /// <summary>
        /// Under given rotation matrix, given specified rotation center, return the equivalent rotation direction and angle at this rotation center. If second point of vertex is not defined, two points farthest away are selected.
        /// </summary>
        /// <remarks> This method is obsolete. Call <see cref="GetIndependentRotationTranslation"/> instead </remarks>
        [Obsolete("This method is obsolete. Call GetIndependentRotationTranslation instead")]
        internal static void GetRotationAtGivenCenter(Geometry.MeshLib.IMesh mod, XForm mat, uint indVerCenter, out HVector dirRot, out double angRot, uint indVerSec = uint.MaxValue)
        {
            dirRot = new HVector();
            angRot = 0;
            // An out-of-range or duplicate second index is replaced by the vertex farthest from
            // the centre vertex, which gives the provisional axis a usable length.
            if (indVerSec == indVerCenter || indVerSec > mod.NumOfPoints)
            {
                indVerSec = 0;
                for (uint ii = 0; ii < mod.NumOfPoints; ii++)
                    if ((mod[indVerCenter] - mod[ii]).Length > (mod[indVerCenter] - mod[indVerSec]).Length) indVerSec = ii;
            }

            // Find out three points that are furthest from the axis so that they do not overlap
            uint indDistMax = 0;
            // The vertex farthest from the line through the centre and second vertex is chosen, so
            // the three points are not collinear and the rotation is determined.
            Line lineRot = new Line(mod[indVerCenter], mod[indVerSec] - mod[indVerCenter]);
            for (uint ii = 0; ii < mod.NumOfPoints; ii++)
                if (lineRot.DistanceTo(mod[ii]) > lineRot.DistanceTo(mod[indDistMax]))
                    indDistMax = ii;
            GetRotation(mod[indVerCenter], mat * mod[indVerCenter], mod[indVerSec], mat * mod[indVerSec], mod[indDistMax], mat * mod[indDistMax], out dirRot, out angRot);
        }

        /// <summary>
        /// Decompose a given matrix into one rotation at the specified rotation center, and then one translation.
        /// </summary>
        /// <param name="matTarget">Given transformation matrix</param>
        /// <param name="rot">Quaternion of the rotation for decomposition, by default identity</param>
        /// <param name="trans"><see cref="HVector"/> of the translation for decomposition</param>
        /// <param name="ptRotCenter"><see cref="HVector"/> representing center rotation</param>
        public static void GetIndependentRotationTranslation(XForm matTarget, out Quaternion rot, out HVector trans, HVector ptRotCenter = default)
        {
            // A zero HVector, including W = 0, means "not given" and is replaced by the origin as
            // a point.
            if (ptRotCenter.Equals(new HVector()))
                ptRotCenter = new HVector(0, 0, 0, 1);

            XForm matRotCenter = XForm.Translate(ptRotCenter);
            // Because the result is built as target * Translate(c), the rotation block is
            // unchanged, and the translation part refers to the centre.
            XForm matChange = matTarget * matRotCenter;
            rot = Matrix2Quaternion(matChange);
            // Removing the rotation, then left-multiplying by Translate(-c), leaves a pure
            // translation t such that matTarget = Translate(c + t) * R * Translate(-c). This is
            // the form rebuilt by ScaleTransAndRotInMat.
            XForm matWithoutRot = matChange * ((XForm)rot).GetNonOrthonormalInverse();
            matWithoutRot = XForm.Translate(-ptRotCenter) * matWithoutRot;
            trans = matWithoutRot.Translation;
        }

        /// <summary>  Under given rotation matrix, given specified rotation center, return the equivalent rotation direction and angle </summary>
        /// <remarks> This method is obsolete. Call <see cref="GetRotation(Tuple{HVector, HVector, HVector}, Tuple{HVector, HVector, HVector})"/> instead </remarks>
        /// <param name="dirRot"> The rotation direction got </param>
        /// <param name="angRot"> The rotation angle got </param>
        [Obsolete("Use updated form instead")]
        public static void GetRotation(HVector pCenter_1, HVector pCenter_2, HVector p1_1, HVector p1_2, HVector p2_1, HVector p2_2, out HVector dirRot, out double angRot)
        {
            dirRot = new HVector();
            angRot = 0;

            // Check if the relative position for ref pts have been changed. If so, no rotation possible.
            if (Math.Abs((p1_1 - pCenter_1).IncludedAngle(p2_1 - pCenter_1) - (p1_2 - pCenter_2).IncludedAngle(p2_2 - pCenter_2)) > Criteria.Precision) return;

            // Force them into unit vectors originated at given points (use them as direction)
            HVector p1_1Direc = (p1_1 - pCenter_1).Normal;
            p1_1 = pCenter_1 + p1_1Direc;
            HVector p2_1Direc = (p2_1 - pCenter_1).Normal;
            p2_1 = pCenter_1 + p2_1Direc;
            HVector p1_2Direc = (p1_2 - pCenter_2).Normal;
            p1_2 = pCenter_2 + p1_2Direc;
            HVector p2_2Direc = (p2_2 - pCenter_2).Normal;
            p2_2 = pCenter_2 + p2_2Direc;

            // Move both reference points to the same rotation center
            HVector dirTrans = pCenter_2 - pCenter_1;
            p1_1 += dirTrans;
            p2_1 += dirTrans;

            // Rare condition: Check if belong to any singular conditions
            // Scenario 1. They include each other about the axis (due to precision), return no rotation (can be deemed as not singular)
            if ((p1_1 - p1_2).Length < Criteria.Precision && (p2_1 - p2_2).Length < Criteria.Precision)
            {
                dirRot = new HVector();
                angRot = 0;   // No rotation
                return;
            }

            // Scenario 2. One can be rotated to be toward the rotation center.
            if ((p1_1 - p1_2).Length < Criteria.Precision)
            {
                // When one direction is unchanged, it lies on the axis. The other point pair is
                // swapped into p1 so that the angle is measured on a point that actually moves.
                dirRot = p1_2 - pCenter_2;    //if p1_2 == pCenter_2, both vectors are zero vectors, the cross product of them is zero vector too. Rotation is singular.
                p1_1 = p2_1;
                p1_2 = p2_2;
            }
            else if ((p2_1 - p2_2).Length < Criteria.Precision)
                dirRot = p2_2 - pCenter_2;
            else
                // Get the rotation direction which is perpendicular to the direction of the difference of the two p vectors.
                dirRot = (p1_2 - p1_1).Cross(p2_2 - p2_1);
            dirRot = dirRot.Normal;

            /// Now we can be sure that pCenter_1 == pCenter_2
            /// Decide the angle of rotation by looking for the difference of px vectors in the perpendicular plane of the rotation direction
            Line axisRot = new Line(pCenter_2, dirRot);
            // Create a perpendicular plane along the rotation direction
            HVector interpoint = new Plane(dirRot, p1_1).Intersect(axisRot);
            // Determine the angle of rotation.
            angRot = (p1_2 - interpoint).IncludedAngle(p1_1 - interpoint);
            // Use the rotation matrix to apply transformation
            XForm matRot = XForm.Rotate(dirRot, angRot);
            HVector p1_1Trans = matRot * (p1_1 - interpoint);
            HVector p1_2Check = interpoint + p1_1Trans;
            // IncludedAngle has no sign. If rotating by +angle does not reproduce p1_2, the axis
            // is flipped, so that a positive angle about dirRot is always correct.
            if ((p1_2 - p1_2Check).Length > Criteria.Precision)
                dirRot *= -1;
        }

        #region GetRotationByRef

        /// <summary> Given a rotation matrix, calculate the rotation axis and rotation angle. Additional info in <see cref="GetRotation(Tuple{HVector, HVector}, Tuple{HVector, HVector})"/> </summary>
        /// <param name="ptsOrg"> The three vertices in such structure: 1. point of rotation center, 2. , 3.  </param>
        /// <param name="ptsDest"> The three vertices after rotation, follow the same structure </param>
        public static HVector GetRotation(Tuple<HVector, HVector, HVector> ptsOrg, Tuple<HVector, HVector, HVector> ptsDest)
        {
            // The points are turned into two direction vectors from the centre point (Item1), so
            // only the rotation part matters.
            var axesOrg = new Tuple<HVector, HVector>(ptsOrg.Item2 - ptsOrg.Item1, ptsOrg.Item3 - ptsOrg.Item1);
            var axesDest = new Tuple<HVector, HVector>(ptsDest.Item2 - ptsDest.Item1, ptsDest.Item3 - ptsDest.Item1);
            return GetRotation(axesOrg, axesDest);
        }

        /// <summary>  Given a rotation matrix, calculate the rotation axis and rotation angle  </summary>
        /// <param name="axesOrg"> Two axes defined by the points of rotation center and two additional reference points </param>
        /// <param name="axesDest"> Two axes defined by the points of rotation center and two additional reference points for the rotated mesh</param>
        public static HVector GetRotation(Tuple<HVector, HVector> axesOrg, Tuple<HVector, HVector> axesDest)
        {
            // Normalising makes the result depend only on directions, not on the distances of the
            // reference points from the centre.
            axesOrg = new Tuple<HVector, HVector>(axesOrg.Item1.Normal, axesOrg.Item2.Normal);
            axesDest = new Tuple<HVector, HVector>(axesDest.Item1.Normal, axesDest.Item2.Normal);
            // To check if the reference points overlap with the rotation center
            var axisDiff = new HVector[] { axesDest.Item1 - axesOrg.Item1, axesDest.Item2 - axesOrg.Item2 };
            // Both directions unchanged means no rotation, and a zero HVector is returned, with W
            // = 0 as the angle.
            if (axisDiff[0].Length < Criteria.Precision && axisDiff[1].Length < Criteria.Precision)
                return new HVector();
            else if (axisDiff[0].Length < Criteria.Precision)
            {
                // If only the first direction is unchanged, the two are swapped, so axisDiff[0] is
                // always a nonzero displacement for the angle measurement.
                axisDiff = new HVector[] { axisDiff[1], axisDiff[0]};
                axesOrg = new Tuple<HVector, HVector>(axesOrg.Item2, axesOrg.Item1);
                axesDest = new Tuple<HVector, HVector>(axesDest.Item2, axesDest.Item1);
            }

            // Keep the reference of axis 2 for rotational constraints
            // Get the rotational axis (which is perpendicular to the two directions this time)
            var axisPerp = axisDiff[1].Length < Criteria.Precision ? axesOrg.Item2 : axisDiff[0].Cross(axisDiff[1]).Normal;

            // Torque calculations to decide the translational component of information
            Line axisRot = new Line(0.5 * (axesOrg.Item1 + axesDest.Item1), axisPerp.Cross(axisDiff[0]));
            // When the second displacement is zero, the plane uses the line's own direction as its
            // normal, so the plane still crosses the line at a single point.
            Plane planeRot = new Plane(axisDiff[1].Length < Criteria.Precision ? axisRot.Direction : axisDiff[1], 0.5 * (axesOrg.Item2 + axesDest.Item2));
            HVector ptRotCenter = planeRot.Intersect(axisRot);

            // After get the center of rotation, calculate the rotation angle
            var angRot = (axesOrg.Item1 - ptRotCenter).IncludedAngle(axesDest.Item1 - ptRotCenter);
            var matRot = XForm.Rotate(axisPerp, angRot);

            // Check rotation direction
            if ((axesDest.Item1 - matRot * axesOrg.Item1).Length > Criteria.Precision || (axesDest.Item2 - matRot * axesOrg.Item2).Length > Criteria.Precision)
                axisPerp *= -1;
            // The axis is returned in X, Y, Z and the angle in W.
            return new HVector(axisPerp.X, axisPerp.Y, axisPerp.Z, angRot);
        }
        #endregion
        #endregion



        #region Derivative

        /// <summary>
        /// Given a translation direction, calculate the max translation distance for a single vertex
        /// </summary>
        /// <param name="displaceDueToRot"></param>
        /// <param name="dirTrans"></param>
        /// <returns></returns>
        internal double GetPtTranslationMargin(HVector displaceDueToRot, HVector dirTrans)
        {
            var angBetDirTransAndDispDueToRot = displaceDueToRot.IncludedAngle(dirTrans);

            // dirTrans is normalised here, so its length given by the caller does not matter; a
            // zero-length direction stays zero.
            dirTrans /= dirTrans.Length;
            double nonPerpendicularLength = displaceDueToRot.Dot(dirTrans);
            // This is the component of the rotational displacement perpendicular to the
            // translation direction. Rounding can make the square root argument slightly negative,
            // which gives NaN, and that case is treated as 0.
            double distToRotAxis = Math.Sqrt(displaceDueToRot.Length * displaceDueToRot.Length - nonPerpendicularLength * nonPerpendicularLength);
            if (double.IsNaN(distToRotAxis))
                distToRotAxis = 0;
            
            // failure case. 
            if (Math.Pow(MaxIncrementTranslationLength,2) - distToRotAxis * distToRotAxis < 0)
                return 0;

            // Solves |d + s*u| = L for s. For example, with d = (3, 0, 0), u = (1, 0, 0) and L =
            // 5: h = 0 and p = 3, so s = 5 - 3 = 2.
            return Math.Sqrt(Math.Pow(MaxIncrementTranslationLength, 2) - distToRotAxis * distToRotAxis) - nonPerpendicularLength;
        }

        /// <summary>
        /// Given a translation direction, find out the maximum translation distance for the mesh along that direction
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="dirTrans">The given translation direction</param>
        /// <param name="matPre">Matrix before last transformation, by default identity matrix</param>
        /// <param name="matNext">Matrix after last transformation, to decide their difference</param>
        /// <returns></returns>
        public double GetTranslationMargin(Geometry.MeshLib.IMesh mod, XForm matPre, XForm matNext, HVector dirTrans)
        {
            double lenTransMin = double.MaxValue;
            // The mesh margin is the smallest margin of any vertex, so no vertex exceeds the step
            // limit. The result is clamped to at least 0, and an empty mesh returns
            // double.MaxValue.
            for (uint ii = 0; ii < mod.NumOfPoints; ii++)
            {
                HVector displaceDueToRot = matNext * mod[ii] - matPre * mod[ii];
                double lenTransThis = GetPtTranslationMargin(displaceDueToRot, dirTrans);
                if (lenTransThis < lenTransMin)
                    lenTransMin = lenTransThis;
            }
            return lenTransMin < 0 ? 0 : lenTransMin;
        }



        /// <summary>
        /// Get the movement direction and then calculate minimum increment of given mesh by incremental matrices
        /// </summary>
        /// <param name="mod">The given mesh</param>
        /// <param name="matDest">The destination transformation matrix</param>
        /// <param name="matOrg">The original transformation matrix, by default identity</param>
        /// <returns></returns>
        public IEnumerable<XForm> GetDirectPathMatIncrement(Geometry.MeshLib.IMesh mod, XForm matDest, XForm matOrg = null)
        {
            Geometry.MeshLib.IMesh modCenterAsOrigin = mod;
            XForm matDestSetting = matDest;

            // With a start matrix, a copy of the mesh already moved by matOrg is built. The
            // remaining motion matDest * matOrg^-1 is then interpolated from there.
            if (matOrg != null)
            {
                modCenterAsOrigin = Geometry.DataAccess.MeshFactory.MakeMesh(mod.ExtendBox, 0f);
                for (uint ii = 0; ii < mod.NumOfTriangles; ii++)
                    modCenterAsOrigin.AddTriangle(matOrg * mod[ii, 0], matOrg * mod[ii, 1], matOrg * mod[ii, 2]);
                modCenterAsOrigin.Close();
                matDestSetting = matDest * matOrg.GetNonOrthonormalInverse();
            }
            else
                matOrg = new XForm();

            // The vertex that moves least over the whole motion becomes the rotation centre, which
            // keeps the translation part small.
            GetExtremeDisplaceInd(mod, matDest, out _, out uint indTarDistMin, matOrg);
            var ptRotCenter = matOrg * mod[indTarDistMin];  // The point that requires the least distance to move is set as the rotating center
            // Each interpolated matrix is relative to the moved copy, so multiplying by matOrg on
            // the right expresses it again relative to the original mesh.
            return GetInterpolatedMatrices(modCenterAsOrigin, matDestSetting, ptRotCenter).Select(m => m * matOrg);
        }
        #endregion


        #region Matrix2Generate   

        /// <summary>
        /// Use furthest distance line to rotation axis to find
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="lineRot"></param>
        /// <returns></returns>
        public static LineSeg GetMaxRadiusToAxis(Geometry.MeshLib.IMesh mod, Line lineRot, XForm matPos = null)
        {
            if (matPos == null)
                matPos = new XForm();
            // The projection divides by the squared length of the direction, so it does not need
            // to be a unit vector.
            HVector pt = lineRot.PointOnLine;
            HVector dir = lineRot.Direction;
            // A zero-length segment is the starting value. The returned segment runs from the foot
            // on the axis to the vertex farthest from the axis.
            LineSeg dist = new LineSeg(pt, pt);
            for (uint ii = 0; ii < mod.NumOfPoints; ii++)
            {
                HVector pCur = matPos * mod[ii];
                HVector ptVec = pCur - pt;
                double projLength = dir.Dot(ptVec) / (dir.Length * dir.Length);

                HVector minorLine = pt + projLength * dir;
                if ((pCur - minorLine).Length > dist.Length)
                    dist = new LineSeg(minorLine, pCur);
            }
            return dist;
        }

        /// <summary>
        /// Given the max radius from a point to the rotation pivot, calculate the rotation step angle given restricted translation distance
        /// </summary>
        /// <param name="meshToMove"></param>
        /// <param name="axisRotGiven"></param>
        /// <param name="matPos"></param>
        /// <returns></returns>
        public double GetMaxIncrementAngle(Geometry.MeshLib.IMesh meshToMove, Line axisRotGiven, XForm matPos = null)
        {
            // Safer smaller than real max, should be set >=1
            double ratioIncr = 1.00001;
            // The vertex farthest from the axis moves the most per radian, so it limits the step
            // angle.
            LineSeg distMax = GetMaxRadiusToAxis(meshToMove, axisRotGiven, matPos);

            // Initialize in formula the multiplier, note add a slight increment to overcome numerical error
            double angleIncr = 2 * Math.Sin(0.5 * (lengthTransMaxIncre + 0.000003) / distMax.Length);
            // The angle grows by 0.001% per iteration until the chord of the farthest vertex
            // reaches the translation limit. For example, L = 1 and r = 10 give about 0.1 rad. The
            // result is capped by the rotation limit.
            while (lengthTransMaxIncre > 2 * distMax.Length * Math.Sin(0.5 * angleIncr))
                angleIncr *= ratioIncr;
            return angleIncr < angleRotMaxIncre ? angleIncr : angleRotMaxIncre;
        }

        /// <summary>
        /// Given a full step, calculate the transformation matrix for this full step.
        /// </summary>
        /// <param name="meshToMove"></param>
        /// <param name="matDestined"></param>
        /// <param name="matStartPos"></param>
        /// <returns></returns>
        public XForm GetOneFullStep(Geometry.MeshLib.IMesh meshToMove, XForm matDestined, XForm matStartPos = null)
        {
            if (matStartPos == null)
                matStartPos = new XForm();

            // First let's find matrix of incremental step in terms of fixed rotation angle
            GetExtremeDisplaceInd(meshToMove, matDestined, out _, out uint indTarDistMin, matStartPos);
            var ptRotCenter = matStartPos * meshToMove[indTarDistMin];
            // The decomposition covers only the remaining motion from matStartPos to matDestined,
            // and it is centred on the current position of that vertex.
            GetIndependentRotationTranslation(matDestined * matStartPos.GetNonOrthonormalInverse(), out var rotQn, out var trans, ptRotCenter);
            var axisAng = Quaternion2AngleAxis(rotQn);
            var axisRot = new Line(ptRotCenter, axisAng);  // Direction normal line indicates direction it is pointing to
            var angIncr = GetMaxIncrementAngle(meshToMove, axisRot, matStartPos);   // Set max incremental angle

            // Cannot exceed given angle, Incr follow the sign of ar
            if (Math.Abs(angIncr) > Math.Abs(axisAng.W))
                angIncr = axisAng.W;
            XForm matRot = XForm.Translate(ptRotCenter) * XForm.Rotate(axisAng, angIncr) * XForm.Translate(-ptRotCenter);

            // Is it possible to rotate to the limit without any translation?
            double lenTransMargin = GetTranslationMargin(meshToMove, matStartPos, matRot * matStartPos, trans);
            if (lenTransMargin > trans.Length)
                lenTransMargin = trans.Length;

            //compare with movement limit
            return XForm.Translate(trans / trans.Length * lenTransMargin) * matRot * matStartPos;
        }

        /// <summary>
        /// Given a full step, calculate the transformation matrix for this full step rotating around the given center.
        /// </summary>
        /// <param name="meshOrg"></param>
        /// <param name="centerOrg"></param>
        /// <param name="matDest"></param>
        /// <param name="matCurr"></param>
        /// <returns></returns>
        public XForm GetOneFullStepAtCenter(Geometry.MeshLib.IMesh meshOrg, HVector centerOrg, XForm matDest, XForm matCurr = null)
        {
            if (matCurr == null)
                matCurr = new XForm();
            // If the current matrix already equals the target, it is returned without any work.
            if (matDest.Equals(matCurr))
                return matDest;

            HVector ptRotCenter = matCurr * centerOrg;
            // The remaining motion is decomposed about the current position of centreOrg, so the
            // same body point stays the pivot across successive steps.
            GetIndependentRotationTranslation(matDest * matCurr.GetInverse(), out var rotQn, out var trans, ptRotCenter);
            HVector axisAng = Quaternion2AngleAxis(rotQn);
            Line axisRot = new Line(ptRotCenter, axisAng);  // Direction normal line indicates direction it is pointing to
            double angIncr = GetMaxIncrementAngle(meshOrg, axisRot, matCurr);   // Set max incremental angle
            if (angIncr > axisAng.W)      // Cannot exceed given angle, Incr follow the sign of ar
                angIncr = axisAng.W;
            XForm matRot = XForm.Translate(ptRotCenter) * XForm.Rotate(axisAng, angIncr) * XForm.Translate(-ptRotCenter) * matCurr;

            // Is it possible to rotate to the limit without any translation?
            double timeTransMargin = GetTranslationMargin(meshOrg, matCurr, matRot, trans);
            // When both the remaining angle and the remaining translation fit within this step,
            // the exact target is returned, so accumulated rounding does not keep the loop short
            // of it.
            if (axisAng.W <= angIncr && trans.Length <= timeTransMargin)
                return matDest;
            return XForm.Translate(timeTransMargin * trans / trans.Length) * matRot;
        }

        /// <summary>
        /// Given the original and target transformation matrices, interpolate them in the output.
        /// </summary>
        /// <param name="meshToMove"></param>
        /// <param name="matToInterpolate"></param>
        /// <returns></returns>
        public IEnumerable<XForm> GetInterpolatedMatrices(Geometry.MeshLib.IMesh meshToMove, XForm matToInterpolate, HVector ptRotCenter)
        {
            /// Find out the furthest point from the rotation axis of the model
            var ptsFurthest = new HVector[2] { meshToMove[0], new HVector() };
            // The vertex farthest from the centre sets a provisional axis. The point farthest from
            // that axis is then found.
            for (uint ii = 1; ii < meshToMove.NumOfPoints; ii++)
                if ((meshToMove[ii] - ptRotCenter).Length > (ptsFurthest[0] - ptRotCenter).Length)
                    ptsFurthest[0] = meshToMove[ii];
            ptsFurthest[1] = GetMaxRadiusToAxis(meshToMove, new Line(ptRotCenter, ptsFurthest[0] - ptRotCenter)).Dest;

            /// Release the matrix into the transforamtion 
            GetIndependentRotationTranslation(matToInterpolate, out Quaternion rotMatToIntQn, out HVector transMatToInt_Vec, ptRotCenter);
            double time_transMatToInt = transMatToInt_Vec.Length;
            // The translation is split into a length, used as the parameter, and a unit direction.
            // A zero translation gives a zero direction, since dividing by zero returns the
            // vector unscaled.
            HVector dir_transMatToInt = transMatToInt_Vec / time_transMatToInt;
            HVector angAxRotMatToInt = Quaternion2AngleAxis(rotMatToIntQn);
            // The vector part of the rotation quaternion gives the axis direction, with W set to
            // 1.
            HVector dir_rotMatToInt = new HVector(rotMatToIntQn.Normal.X, rotMatToIntQn.Normal.Y, rotMatToIntQn.Normal.Z, 1);
            Line ln_rotMatToInt = new Line(ptRotCenter, dir_rotMatToInt);
            LineSeg ln_maxDistOfRot = GetMaxRadiusToAxis(meshToMove, ln_rotMatToInt);
            // The same angle step is used for every iteration, taken from the farthest vertex
            // relative to the rotation axis.
            double rotEachTime = GetMaxIncrementAngle(meshToMove, ln_rotMatToInt);

            var matsGot = new List<XForm>();
            var matLast = new XForm();
            double distAccu = 0, rotAccu = 0;   // Total move and rotate distance = needMove and angAxRotMatToInt.W.

            // Iteration continues until both the accumulated translation and the accumulated
            // rotation reach their totals. Each one is clamped to its total.
            while (distAccu < time_transMatToInt || rotAccu < angAxRotMatToInt.W)
            {
                // Accumulate rotation
                rotAccu += rotEachTime;
                if (rotAccu > angAxRotMatToInt.W) rotAccu = angAxRotMatToInt.W;

                // Raw transformation, the matrix I give to you is: rotating around the ptRotCenter point (the largest point) AND then translate 
                XForm matTryThis = XForm.Translate(ptRotCenter + distAccu * dir_transMatToInt) * XForm.Rotate(angAxRotMatToInt, rotAccu) * XForm.Translate(-ptRotCenter);

                // Accumulate translation, but pay extra attention to the rotational movement to make sure the mesh is trying to interpolate 
                double distMaxNonPerpDistTrans = GetTranslationMargin(meshToMove, matLast, matTryThis, dir_transMatToInt);
                distAccu += distMaxNonPerpDistTrans;
                if (distAccu > time_transMatToInt) distAccu = time_transMatToInt;

                // Dont forget to add the updated translation amount
                matTryThis = XForm.Translate(ptRotCenter + distAccu * dir_transMatToInt) * XForm.Rotate(angAxRotMatToInt, rotAccu) * XForm.Translate(-ptRotCenter);
                matsGot.Add(matTryThis);

                matLast = matsGot.Last();
            }

            if (matsGot.Count != 0)
            {
                // The last computed matrix is replaced by the exact input, so the sequence ends
                // precisely at the target without rounding drift.
                matsGot.Remove(matsGot.Last());
                matsGot.Add(matToInterpolate);
            }
            return matsGot;
        }
        #endregion

        #region Post-Process
        /// <summary>
        /// Remove all the minor perturbations caused by numeric errors
        /// </summary>
        /// <param name="matOrg"></param>
        /// <returns></returns>
        public static XForm ClearNumericalErrorInMat(XForm matOrg)
        {
            // Rebuilding the matrix from a quaternion and a translation about the origin removes
            // any non-rigid part from the rotation block.
            GetIndependentRotationTranslation(matOrg, out var rotOrg, out var transOrg, new HVector(0, 0, 0, 1));
            return XForm.Translate(transOrg) * (XForm)rotOrg;
        }

        /// <summary>
        /// Given a scale of transformation, interpolate the matrix
        /// </summary>
        /// <param name="matTarget"></param>
        /// <param name="scaleTrans"> Interpolation result of translation </param>
        /// <param name="scaleRot"> Interpolation result of rotation </param>
        /// <param name="centerRot"> The rotation center </param>
        /// <returns></returns>
        public static XForm ScaleTransAndRotInMat(XForm matTarget, double scaleTrans, double scaleRot, HVector centerRot = default)
        {
            if (centerRot.Equals(new HVector()))
                centerRot = new HVector(0, 0, 0, 1);

            // With both scales at 1, this rebuilds matTarget as Translate(c + t) * R *
            // Translate(-c). With 0.5 and 0.5, it gives half the translation and half the angle
            // about the same centre.
            GetIndependentRotationTranslation(matTarget, out var rot, out var trans, centerRot);
            var axisAng = Quaternion2AngleAxis(rot);
            return XForm.Translate(centerRot + scaleTrans * trans) * XForm.Rotate(axisAng, scaleRot * axisAng.W) * XForm.Translate(-centerRot);  
        }

        /// <summary>
        /// Get the transformation matrix that brings the plane of the given normal onto the XY plane, moving the given origin to the origin
        /// </summary>
        /// <param name="normalTargetTwoD"></param>
        /// <param name="org"></param>
        /// <returns></returns>
        public static XForm GetTwoDPlanarTransformationMatrix(HVector normalTargetTwoD, HVector org)
        {
            // Two directions orthogonal to the normal are mapped onto the X and Y axes, so the
            // normal ends up along Z after the origin is moved to zero.
            var pair = HVector.GetOrthoDirs(normalTargetTwoD.Normal);
            HVector dirRot = MatrixProcessor.GetRotation(Tuple.Create(pair.Item1, pair.Item2), Tuple.Create(new HVector(1, 0, 0, 1), new HVector(0, 1, 0, 1)));
            // The translation is applied first, moving org to the origin, then the rotation about
            // the origin.
            return XForm.Rotate(dirRot, dirRot.W) * XForm.Translate(-org);
        }
        #endregion

    }
}
