using System;
using System.Collections.Generic;
using System.Linq;

using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry
{
    /// <summary>
    /// Maps a mesh's boundary onto angular sections around one rotation axis and plans rotation and
    /// translation steps that stay within MatrixProcessor limits.
    /// </summary>
    class TransformationMapper
    {
        /// <summary>
        /// Assigned number of planes attributed to rotation angle in the range of 2 * pi with respect to rotation axis provided
        /// </summary>
        internal static int numSection = 360;

        /// <summary>
        /// Boundary points of mesh provided filtered by planes attributed to rotation angle
        /// </summary>
        internal IDictionary<int, HVector> sectionsAndPts;

        /// <summary>
        /// Displacement organizer destined
        /// </summary>
        internal DisplacementOrganizer dispToDest;

        /// <summary>
        /// Begin vector of the mesh origin to be used as baseline to calculate angles of the planes stated below
        /// </summary>
        internal HVector dirOrg;
        /// <summary>
        /// Plane normal to the rotation axis to study displacement
        /// </summary>
        Plane plnAxis;
        /// <summary>
        /// Aligned point with rotation axis
        /// </summary>
        HVector centerRot;

        /// <summary>
        /// Access method to provide the max radius of rotation for the mesh studied under mapper
        /// </summary>
        public double RotationRadiusMax
        {
            get {
                return sectionsAndPts.Select(kvp => (centerRot - plnAxis.Project(kvp.Value)).Length).Max();
            }
        }
        /// <summary>
        /// Parametric construction
        /// </summary>
        /// <param name="meshGiven">Mesh to study boundary points of</param>
        /// <param name="matDest">Matrix form destination to calculate displacement from</param>
        /// <param name="centerGiven">Rotation center</param>
        public TransformationMapper(IMesh meshGiven, XForm matDest, HVector centerGiven)
        {
            // The destination is split into a rotation about centerGiven and a translation; the
            // rotation axis then sets the plane used for every later angle.
            MatrixProcessor.GetIndependentRotationTranslation(matDest, out Quaternion quatDest, out HVector transDest, centerGiven);
            HVector axisDest = MatrixProcessor.Quaternion2AngleAxis(quatDest);

            // The W part of the axis vector is used as the target rotation angle.
            dispToDest = new DisplacementOrganizer(axisDest.W, transDest);

            plnAxis = new Plane(axisDest, centerGiven);
            centerRot = centerGiven;

            // The origin direction must be set before the radius map, because section numbers are
            // measured from it.
            SetOriginDirection(meshGiven);
            BuildRadiusMap(meshGiven);
        }

        /// <summary>
        /// Set the baseline direction from the lower left corner of the mesh extent box and the center of rotation
        /// </summary>
        /// <param name="meshGiven">The mesh to set the direction over</param>
        private void SetOriginDirection(IMesh meshGiven)
        {
            // A lower-left corner that projects onto the rotation center gives a zero-length
            // direction, and the division below has nothing to scale.
            dirOrg = plnAxis.Project(meshGiven.ExtendBox.LowerLeft) - centerRot;
            dirOrg /= dirOrg.Length;
        }

        /// <summary>
        /// Get the section number of the vector given
        /// </summary>
        /// <param name="ptGiven">Vector qualified</param>
        /// <returns>The section number, negative on the clockwise side</returns>
        internal int GetSectionNumber(HVector ptGiven)
        {
            HVector dirPart = plnAxis.Project(ptGiven) - centerRot;
            dirPart /= dirPart.Length;
            double angle = dirPart.IncludedAngle(dirOrg);
            // Rounds up, so an angle of 1.5 degrees falls in section 2 and only an exact zero
            // angle gives section 0.
            int toRet = (int)(angle / (2 * Math.PI / numSection));
            if (toRet * (2 * Math.PI / numSection) < angle) toRet++;
            // The cross product's side of the axis normal decides the sign, so sections run from
            // -360 to 360 and points on opposite sides never share a key.
            if (dirOrg.Cross(dirPart).IncludedAngle(plnAxis.Normal) > Math.PI / 2)
                toRet *= -1;
            return toRet;
        }

        /// <summary>
        /// Access method to the rotation radius of the vector given
        /// </summary>
        /// <param name="ptGiven">Vector qualified</param>
        /// <returns>Distance from the rotation center</returns>
        internal double GetRotationRadius(HVector ptGiven)
        {
            return (plnAxis.Project(ptGiven) - centerRot).Length;
        }

        /// <summary>
        /// Build the <c>sectionsAndPts</c> array from boundary points of a mesh given
        /// </summary>
        /// <param name="meshGiven">To get the point set from</param>
        internal void BuildRadiusMap(IMesh meshGiven)
        {
            sectionsAndPts = new Dictionary<int, HVector>();

            for (uint ind = 0U; ind < meshGiven.NumOfPoints; ind++)
            {
                HVector ptCurr = meshGiven[ind];
                int secNum = GetSectionNumber(ptCurr);
                double radCurr = GetRotationRadius(ptCurr);

                // Each section keeps only its farthest point from the axis, so every radius-based
                // limit uses the outermost boundary.
                if (sectionsAndPts.ContainsKey(secNum)) { // This could have been map strategy of operator[] but before we don't have sectionsAndPost[secNum]
                    double radExist = GetRotationRadius( sectionsAndPts[secNum] );
                    if (radCurr > radExist) sectionsAndPts.Remove(secNum);
                    else continue;
                }
                sectionsAndPts.Add(secNum, ptCurr);
            }
        }

        /// <summary>
        /// Get the allowable angle within a certain translation limit
        /// </summary>
        /// <param name="angStart">Angle of rotation at start</param>
        /// <param name="transStart">Translation encountered thus far</param>
        /// <param name="processorLimit">Processor providing incremental motion limitation</param>
        /// <returns>Angle possible to rotate within the translation limitation provided</returns>
        internal double GetAllowedAngle(double angStart, HVector transStart, MatrixProcessor processorLimit)
        {
            // Once the preexisting translation uses up the step length, no rotation is left.
            if (transStart.Length >= processorLimit.MaxIncrementTranslationLength) return 0;
            // Each section point is rotated by the starting angle about centerRot, so the limit is
            // measured from the current pose rather than the mesh's rest pose.
            XForm matStart = XForm.Translate(centerRot) * XForm.Rotate(plnAxis.Normal, angStart)
                               * XForm.Translate(-centerRot);

            double angMin = 2d * Math.PI;
            foreach (var mem in sectionsAndPts.Values)
            {
                HVector vecRotate = matStart * mem;
                double angAllowed = GetAllowedAngleAtPos(vecRotate, transStart, processorLimit);
                // A NaN result from a point never replaces angMin, because comparisons with NaN
                // are false.
                if (angAllowed < angMin) angMin = angAllowed;
            }
            // The final step is capped at the rotation limit even when every point allows more.
            if (angMin > processorLimit.MaxIncrementRotationAngle) angMin = processorLimit.MaxIncrementRotationAngle;
            return angMin;
        }

        /// <summary>
        /// Co-planar rotation center assumed for translation limit assessment
        /// </summary>
        /// <param name="posToBeRotated">Three dimensional position to be rotated</param>
        /// <returns>The point the center of rotation assumed</returns>
        internal HVector GetCoplanarRotCenter(HVector posToBeRotated)
        {
            HVector toRet = posToBeRotated - centerRot;
            // Moves centerRot along the axis to the point's height, so each point rotates on a
            // circle in its own plane.
            return centerRot + toRet.Dot(plnAxis.Normal) * plnAxis.Normal;
        }

        /// <summary>
        /// Get the allowable angle within a certain translation limit for a point given
        /// </summary>
        /// <param name="posStart">Starting position</param>
        /// <param name="transStart">Translation encountered thus far</param>
        /// <param name="processorLimit">Processor providing incremental motion limitation</param>
        /// <returns>Angle possible to rotate within the translation limitation provided</returns>
        internal double GetAllowedAngleAtPos(HVector posStart, HVector transStart, MatrixProcessor processorLimit)
        {
            HVector rotCenter = GetCoplanarRotCenter(posStart);
            var circIntersect = GetCircleIntersection(posStart, transStart, processorLimit);
            SortedSet<double> angAllowable = new SortedSet<double>();
            foreach (var mem in circIntersect)
            {
                HVector vecTo = mem - transStart;
                HVector vecFrom = posStart - rotCenter;
                HVector vecToCentered = vecTo - rotCenter;
                double dirFactor = vecFrom.Cross(vecToCentered).Dot(plnAxis.Normal);
                // The cross product's sign against the axis decides the turn direction; a
                // collinear pair gives 0/0 and a NaN factor, which falls into the plain angle
                // branch.
                dirFactor /= Math.Abs(dirFactor);
                angAllowable.Add( dirFactor < 0 ? 2 * Math.PI - vecFrom.IncludedAngle(vecToCentered) : vecFrom.IncludedAngle(vecToCentered) );
            }
            // No intersection means this point puts no limit on the angle, shown as NaN.
            if (angAllowable.Count == 0) return double.NaN;
            return angAllowable.Min();
        }

        /// <summary>
        /// Get the circle intersection 
        /// </summary>
        /// <param name="posStart">Starting position</param>
        /// <param name="transStart">Translation encountered thus far</param>
        /// <param name="processorLimit">Processor providing incremental motion limitation</param>
        /// <returns>Collection of intersection points</returns>
        private ICollection<HVector> GetCircleIntersection(HVector posStart, HVector transStart, MatrixProcessor processorLimit)
        {
            HVector rotCenter = GetCoplanarRotCenter(posStart);

            double radRot = (posStart - rotCenter).Length;
            HVector posEnd = rotCenter + transStart;
            // The part of the translation along the axis uses up step length that the sideways
            // motion cannot use, hence the reduced radius below.
            HVector transParallel = transStart.Dot(plnAxis.Normal) * plnAxis.Normal;
            HVector transPerp = transStart - transParallel;
            HVector centerEnd = posStart + transParallel;
            double radLocus = (posEnd - centerEnd).Length; 
            // If the axial part exceeds the step limit the square root is NaN; every comparison
            // below is then false, so the code goes on with a NaN radius.
            double radTrans = Math.Sqrt(Math.Pow(processorLimit.MaxIncrementTranslationLength, 2) - Math.Pow(transParallel.Length, 2));

            double denom = 2 * radRot * radLocus;

            SortedSet<HVector> toRet = new SortedSet<HVector>();

            // Returns empty when either radius is zero or the circles cannot meet, by the triangle
            // inequality.
            if (denom == 0 || radRot + radLocus < radTrans || radRot + radTrans < radLocus) return toRet;

            // Law of cosines: radii 3 and 4 with a limit of 5 give cos = 0, an angle of π/2.
            double ang = Math.Acos((Math.Pow(radRot, 2) + Math.Pow(radLocus, 2) - Math.Pow(radTrans, 2)) / denom);
            HVector vecOrt = (posEnd - centerEnd).Cross(plnAxis.Normal);
            vecOrt /= vecOrt.Length;
            HVector vecDir = centerEnd - posEnd;
            vecDir /= vecDir.Length;

            // The two mirrored solutions on either side of the line between centers; the SortedSet
            // keeps one if they are equal.
            toRet.Add(posEnd + (radRot * Math.Cos(ang)) * vecDir + radRot * Math.Sin(ang) * vecOrt);
            toRet.Add(posEnd + (radRot * Math.Cos(ang)) * vecDir - radRot * Math.Sin(ang) * vecOrt);
            return toRet;
        }

        /// <summary>
        /// Get the matrix form for a displacement given
        /// </summary>
        /// <param name="dispAssigned">Displacement organizer to get matrix from</param>
        /// <returns>The <c>Xform</c> of the matrix</returns>
        public XForm GetMatrixForm(DisplacementOrganizer dispAssigned)
        {
            if (dispAssigned is null) return null;
            // Rotates about centerRot, then applies the translation, so GetDisplacementForm
            // reverses this for a matrix rotating about the same axis.
            return XForm.Translate(centerRot + dispAssigned.trans) * XForm.Rotate(plnAxis.Normal, dispAssigned.angRot)
                               * XForm.Translate(-centerRot);
        }

        /// <summary>
        /// Get the displacement form for matrix given
        /// </summary>
        /// <param name="matGiven">Matrix to break to displacement</param>
        /// <returns>Displacement broken, with a NaN angle if the rotation axis does not match</returns>
        public DisplacementOrganizer GetDisplacementForm(XForm matGiven)
        {
            if (matGiven is null) return null;

            MatrixProcessor.GetIndependentRotationTranslation(matGiven, out Quaternion quatGiven, out HVector translationGiven, centerRot);
            HVector rotationGiven = MatrixProcessor.Quaternion2AngleAxis(quatGiven);

            // A near-zero rotation is accepted whatever its axis; otherwise the axis must be
            // parallel or antiparallel to the plane normal within Criteria.Precision.
            if( Math.Abs(rotationGiven.W) > Criteria.Precision && Math.Abs( Math.Abs(rotationGiven.Dot(plnAxis.Normal)) - 1) > Criteria.Precision)
            {
                Utility.DebugWriteLine(String.Format("Rotation axis dihedral angle {0:0.000} deg found, {1} expected but {2} present",
                    rotationGiven.IncludedAngle(plnAxis.Normal) * Criteria.RadianToDegree, plnAxis.Normal, rotationGiven));
                // A NaN angle marks the mismatch instead of null, so callers get an object and
                // must check the angle.
                return new DisplacementOrganizer(double.NaN);
            }
            return new DisplacementOrganizer(rotationGiven.W, translationGiven);
        }
        internal DisplacementOrganizer GetFullDisplacement(HVector transPreexist, MatrixProcessor processorLimit,
                                                                DisplacementOrganizer posStart = null)
        {
            if (posStart is null) posStart = new DisplacementOrganizer();

            // Uses exact floating-point equality, so a pose only near the destination still plans
            // a step.
            if (posStart.Equals(dispToDest)) return new DisplacementOrganizer(0, new HVector());

            // When the existing translation alone is past the limit, the step is that translation
            // cut to the limit length with no rotation.
            if (transPreexist.Length > processorLimit.MaxIncrementTranslationLength)
                return new DisplacementOrganizer(0, processorLimit.MaxIncrementTranslationLength * transPreexist.Normal);

            double angDiff = dispToDest.angRot - posStart.angRot;
            double angRot = GetAllowedAngle(posStart.angRot, transPreexist, processorLimit);
            // The target is never overshot; the angle is compared by absolute value and then
            // takes the sign of angDiff.
            if (angRot > Math.Abs(angDiff)) angRot = Math.Abs(angDiff);
            if (angDiff < 0) angRot = -angRot;

            DisplacementOrganizer dispNext = new DisplacementOrganizer(angRot, transPreexist) + posStart;
            XForm matNext = GetMatrixForm(dispNext);
            XForm matCurr = GetMatrixForm(posStart);

            // Measures the remaining gap at the rotation center after the planned rotation.
            HVector dirTran = GetMatrixForm(dispToDest) * centerRot - matNext * centerRot;
            HVector vecNormDir = dirTran / dirTran.Length;

            double lenCheck = double.MaxValue;
            foreach (var mem in sectionsAndPts.Values)
            {
                // Each section point's motion from this rotation step reduces the translation
                // still allowed along the gap direction.
                HVector ptLocus = matNext * mem - matCurr * mem;
                double lenAllowable = processorLimit.GetPtTranslationMargin(ptLocus, vecNormDir);
                if (lenAllowable < lenCheck) lenCheck = lenAllowable;
            }

            // If every point can take the whole gap, the step closes it in one move.
            if (lenCheck >= dirTran.Length) return new DisplacementOrganizer(angRot, dirTran + transPreexist);

            if (lenCheck > dirTran.Length) lenCheck = dirTran.Length;
            // A negative margin is raised to zero, so the step never moves backward along the gap.
            return new DisplacementOrganizer(angRot, transPreexist + (lenCheck > 0 ? lenCheck : 0) * vecNormDir);
        }

        /// <summary>
        /// Get the next increment to rush towards destination within limits provided
        /// </summary>
        /// <param name="transPreexist">Translation encountered thus far</param>
        /// <param name="processorLimit">Processor providing incremental motion limitation</param>
        /// <returns>The next increment to rush towards destination</returns>
        public DisplacementOrganizer GetNextIncrementInDispForm(HVector transPreexist, MatrixProcessor processorLimit,
                                                                    DisplacementOrganizer posStart = null)
        {
            if (posStart is null) posStart = new DisplacementOrganizer();

            if (posStart.Equals(dispToDest)) return dispToDest;

            // When both the remaining angle and the farthest point's motion fit in one step, the
            // destination is returned directly.
            if (Math.Abs(dispToDest.angRot - posStart.angRot) <= processorLimit.MaxIncrementRotationAngle
                    && GetMaximalDisplacement(dispToDest, posStart) <= processorLimit.MaxIncrementTranslationLength) return dispToDest;

            DisplacementOrganizer dispStep = GetFullDisplacement(transPreexist, processorLimit, posStart);
            return posStart + dispStep;
        }

        /// <summary>
        /// Access method to provide maximal displacement between point transforming with CurrentDisp passed and InitialDisplacement provided
        /// </summary>
        /// <param name="posCurr">Displacement organizer to consider</param>
        /// <param name="posInit">Assumed initial position of the sections during rotation, null if zero considering trans mapper</param>
        /// <returns>Length of maximum displacement encountered along translatonal vector</returns>
        public double GetMaximalDisplacement(DisplacementOrganizer posCurr, DisplacementOrganizer posInit = null)
        {
            XForm matInit = new XForm();
            // Without posInit the identity matrix is used, so motion is measured from the mesh's
            // untransformed points.
            if (posInit != null) matInit = GetMatrixForm(posInit);
            XForm matCurr = GetMatrixForm(posCurr);

            double toRet = 0.0;

            foreach (var mem in sectionsAndPts.Values)
            {
                double locus = (matCurr * mem - matInit * mem).Length;
                if (locus > toRet)
                    toRet = locus;
            }
            return toRet;
        }
    }
}
