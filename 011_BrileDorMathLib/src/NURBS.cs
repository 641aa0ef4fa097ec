/*
 * Builds and evaluates rational B-spline curves and surfaces. The control points sit in one flat
 * array, and each parameter direction has its own blending functions and knots. The evaluators sum
 * weighted control points and apply the quotient rule to get a point and its first and second
 * partials. Normals, curvatures, lengths and closest-point searches are built on those results.
 * The static builders make curves with one u control point and a cubic v direction: one
 * interpolates every sample, and two repeat a cycle of chord-length parameterization,
 * least-squares fitting, error measurement, outlier culling and knot insertion. The steps of that
 * cycle share the active flags, parameters and error arrays, and each step reads what the one
 * before it wrote.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib {
    // A Class for representing NURBS surface with multiple dimension points in the control polygon.
    public class Nurbs {
        /// <summary>
        /// Blending functions and knots for u; every builder here passes order 1 with a single
        /// control point, so the object acts as a curve in v.
        /// </summary>
        private BasisFunc _uDirection;
        /// <summary>
        /// Blending functions and knots for v; the builders use order 4 (cubic), and its
        /// control-point count sets the stride of _ctrlPts and grows as fitting inserts knots.
        /// </summary>
        private BasisFunc _vDirection;
        /// <summary>
        /// Control points flattened u-major: the evaluators read entry uIndex * vCount + vIndex,
        /// where vCount is _vDirection.NumberOfCtrlPoint, so a curve stores its v control points in
        /// order.
        /// </summary>
        private HVector[] _ctrlPts;
        private bool uClosed;
        /// <summary>
        /// When set, DistanceTo wraps v back into [0, 1) after each Newton step instead of clamping
        /// at the ends; ApproximateLoop sets it.
        /// </summary>
        private bool _vClosed;
        /// <summary>
        /// Returns the internal array itself, not a copy, so changing its elements changes this
        /// object's shape.
        /// </summary>
        public HVector[] CtrlPts {
            get { return _ctrlPts; }
        }

        #region construct

        // Construct a NURBS with the specified U- and V-direction degrees and number of control points.
        private Nurbs(byte uOrder, byte vOrder, ushort uCtrlPts, ushort vCtrlPts) {
            // Callers outside the class get instances from the static builders, which fill the
            // control array of uCtrlPts * vCtrlPts entries and the knot values after this returns.
            _uDirection = new BasisFunc(uOrder, uCtrlPts);
            _vDirection = new BasisFunc(vOrder, vCtrlPts);
            uClosed = false;
            _vClosed = false;
            _ctrlPts = new HVector[(uCtrlPts * vCtrlPts)];
        }
        #endregion


        #region uv Calc

        /// <summary>
        /// Fits a cubic curve to pData. n caps the starting control-point count at the number of
        /// samples, e.g. n = 10 with 6 samples starts with 6. Each pass re-parameterizes the active
        /// points, resizes _ctrlPts to the current v count, fits, measures error, culls points
        /// above three times the mean error, then bisects spans whose active points stray past
        /// tolerance. The loop ends on the first pass that asks for no new knot.
        /// </summary>
        public static Nurbs ApproximateCurve(ushort n, HVector[] pData, double tolerance) {
            if (pData.Length < n) {
                n = (ushort)pData.Length;
            }

            Nurbs newCurveD = new Nurbs(1, 4, 1, n);
            newCurveD.uClosed = false;
            newCurveD._vClosed = false;

            newCurveD._uDirection.Knots[0] = 0.0;
            newCurveD._uDirection.Knots[1] = 1.0;
            newCurveD._vDirection.InitaliseNonUniform();

            double[] uParameters = new double[pData.Length];
            uParameters[0] = 0;
            double[] fError = new double[pData.Length];
            // Once CullOutliers clears an entry here it stays cleared for every later pass of this
            // builder.
            bool[] bActive = new bool[pData.Length];
            for (int j = 0; j < pData.Length; j++) {
                bActive[j] = true;
            }

            bool moreKnots = false;
            do {
                moreKnots = false;

                newCurveD.SetCurveApproximateParameters(pData, uParameters, bActive);
                // Knot insertion at the end of the previous pass raises NumberOfCtrlPoint, so the
                // array must grow before FitCurve writes one point per basis function.
                Array.Resize(ref newCurveD._ctrlPts, (int)newCurveD._vDirection.NumberOfCtrlPoint);
                moreKnots = false; //max

                newCurveD.FitCurve(pData, uParameters, bActive);

                double Curveerror = newCurveD.GetApproximateCurveError(pData, uParameters, fError, bActive);

                newCurveD.CullOutliers(fError, bActive, Curveerror);

                // currentPoint walks backward through the samples across all spans without being
                // reset, so each sample is visited once and the scan depends on parameters rising
                // with sample index.
                int currentPoint = pData.Length - 1;

                List<double> newKnotsRequired = new List<double>();
                // Spans run from the last, [Knots[n-1], Knots[n]], down to the first,
                // [Knots[Order-1], Knots[Order]], where n is the control-point count; for a cubic
                // with 6 control points that is i = 5 down to 3.
                for (int i = (int)newCurveD._vDirection.NumberOfCtrlPoint - 1; i >= newCurveD._vDirection.Order - 1; i--) {
                    double minParameter = newCurveD._vDirection.Knots[i];
                    double maxParameter = newCurveD._vDirection.Knots[i + 1];

                    double sum = 0.0;
                    double maxError = -float.MaxValue;
                    int n_terms = 0;
                    // Samples whose parameter is at or above the span start belong to this span;
                    // the first one below it ends the scan and is left for the next, lower span.
                    for (; currentPoint >= 0; currentPoint--) {
                        if (uParameters[currentPoint] < minParameter) {
                            break;
                        }

                        if (bActive[currentPoint]) {
                            sum += fError[currentPoint];
                            n_terms++;

                            if (fError[currentPoint] > maxError) {
                                maxError = fError[currentPoint];
                            }
                        }
                    }

                    // A span is split only when it holds more than three active samples, so
                    // sparsely sampled spans never ask for refinement.
                    if (3 < n_terms) {
                        sum /= n_terms;

                        if (maxError > tolerance) {
                            // The new knot bisects the span, e.g. span [0.25, 0.5] gets 0.375.
                            newKnotsRequired.Add(0.5 * (minParameter + maxParameter));
                            moreKnots = true;
                        }
                    }
                }
                // Knots are inserted only after the scan, so the Knots indices read above stay
                // fixed while the spans are being examined.
                foreach (double newKnot in newKnotsRequired) {
                    newCurveD._vDirection.InsertKnot(newKnot, 1);
                }
            } while (moreKnots);

            return (newCurveD);
        }
        /// <summary>
        /// Fit the control points using a least squares approach to the actual data
        /// </summary>
        /// <param name="dataPts">Supplies the data points
        /// from which to approximate</param>
        /// <param name="vParam">Supplies the parameters that define
        /// the values of v for which we have actual data</param>
        /// <param name="bActive">Supplies a vector of booleans indicating if the data
        ///	point is active or not</param>
        protected virtual void FitCurve(HVector[] dataPts, double[] vParam, bool[] bActive) {
            // For one parameter only Order blending values starting at firstBasis are nonzero;
            // temp spreads them into a full-length row so products can be formed against every
            // control point.
            double[] temp = new double[_vDirection.NumberOfCtrlPoint];
            double[,] nDerivs = new double[1, _vDirection.Order];
            // C sums the outer product of each active sample's basis row with itself, and X sums
            // that row times the sample's coordinates, giving the least-squares normal equations
            // C·P = X for the control points P.
            Matrix C = new Matrix(_vDirection.NumberOfCtrlPoint, _vDirection.NumberOfCtrlPoint);
            Matrix X = new Matrix(_vDirection.NumberOfCtrlPoint, 3);

            //  Initialize the matrices
            for (int i = 0; i < dataPts.Length; i++) {
                if (bActive[i]) {
                    double v = vParam[i];

                    // temp is cleared for every sample because only Order entries are written
                    // below; values left over from the previous sample would otherwise stay in the
                    // row.
                    for (int count = 0; count < temp.Length; count++) {
                        temp[count] = 0.0;
                    }

                    // The return value is used as the index of the first control point that the
                    // Order values in nDerivs apply to; derivative level 0 fills row 0 only.
                    uint firstBasis = _vDirection.dBlendSlim(v, 0, ref nDerivs);
                    for (uint v_j = 0; v_j < nDerivs.Length; v_j++) {
                        temp[firstBasis + v_j] = nDerivs[0, v_j];
                    }

                    //	Add this term to the matrix
                    for (ushort j = 0; j < _vDirection.NumberOfCtrlPoint; j++) {
                        for (ushort k = 0; k < _vDirection.NumberOfCtrlPoint; k++) {
                            C[j, k] += temp[j] * temp[k];
                        }

                        X[j, 0] += temp[j] * dataPts[i].X;
                        X[j, 1] += temp[j] * dataPts[i].Y;
                        X[j, 2] += temp[j] * dataPts[i].Z;
                    }
                }
            }


            //	Solve the matrices
            C = C.GetInverse();
            // Each row of the product holds one control point's x, y and z.
            X = C * X;

            //	Set the data
            for (ushort j = 0; j < _vDirection.NumberOfCtrlPoint; j++) {
                // Weight 1 on every point keeps the fitted curve polynomial, so evaluation reduces
                // to a plain sum of basis values times points.
                CtrlPts[j] = new HVector(X[j, 0], X[j, 1], X[j, 2], 1);
            }
        }

        /// <summary>
        /// Gives active samples chord-length parameters, from 0 at the first active sample to 1 at
        /// the last. Inactive samples are skipped and keep whatever value they held. For active
        /// points (0,0,0), (3,0,0), (3,4,0) the distances 3 and 4 give 0, 3/7 and 1.
        /// </summary>
        protected virtual void SetCurveApproximateParameters(HVector[] pData, double[] Param, bool[] bActive) {
            int old_index = pData.Length - 1;

            //	Locate the first active point
            for (int i = 0; i < pData.Length; i++) {
                if (bActive[i]) {
                    old_index = i;
                    break;
                }
            }

            double totalLength = 0.0;
            Param[old_index] = 0.0;

            //	Do the percentages by length
            for (int i = old_index + 1; i < pData.Length; i++) {
                if (bActive[i]) {
                    // Distance is measured from the previous active sample, so an inactive sample
                    // lying between two active ones has no effect on the chord.
                    double delta = (pData[i] - pData[old_index]).Length;

                    Param[i] = delta + totalLength;
                    totalLength += delta;
                    old_index = i;
                }
            }

            for (int i = 0; i < pData.Length; i++) {
                if (bActive[i]) {
                    Param[i] /= totalLength;
                }
            }
        }

        /// <summary>
        /// Evaluates the curve at each active sample's parameter, stores the distance to the sample
        /// in fError, and returns the mean over active samples; inactive entries of fError keep
        /// older values and are passed over through bActive.
        /// </summary>
        protected virtual double GetApproximateCurveError(HVector[] pData, double[] Param, double[] fError, bool[] bActive) {
            int count = 0;
            double avgError = 0.0;

            for (int j = 0; j < pData.Length; j++) {
                if (bActive[j]) {
                    double v = Param[j];

                    // u is 0 because these curves have a single u control point.
                    HVector modelPoint = Position(0, v);
                    double error = (pData[j] - modelPoint).Length;

                    avgError += error;
                    fError[j] = error;
                    count++;
                }
            }

            avgError /= count;
            return (avgError);
        }
        /// <summary>
        /// Least-squares fit for a closed cubic. Only the first NumberOfCtrlPoint - 3 control
        /// points are unknowns, and the last three are tied to the first three so the curve repeats
        /// its start at the end. The 3 matches the order-4 v direction that ApproximateLoop sets
        /// up.
        /// </summary>
        private void FitLoop(HVector[] dataPts, double[] uParam, bool[] bActive) {
            ushort numCtrl = (ushort)(_vDirection.NumberOfCtrlPoint - 3);
            double[] temp = new double[_vDirection.NumberOfCtrlPoint];
            double[,] nDerivs = new double[1, _vDirection.Order];

            Matrix C = new Matrix(numCtrl, numCtrl);
            Matrix X = new Matrix(numCtrl, 3);

            //	Initialize the matrices
            for (int i = 0; i < dataPts.Length; i++) {
                if (bActive[i]) {
                    HVector point = dataPts[i];
                    double u = uParam[i];

                    for (int count = 0; count < temp.Length; count++) {
                        temp[count] = 0.0;
                    }

                    uint firstBasis = _vDirection.dBlendSlim(u, 0, ref nDerivs);
                    for (uint v_j = 0; v_j < nDerivs.Length; v_j++) {
                        temp[firstBasis + v_j] = nDerivs[0, v_j];
                    }

                    //	Add this term to the matrix
                    for (ushort j = 0; j < numCtrl; j++) {
                        double eq_j;
                        // The basis value of a tied control point numCtrl + j is added to column
                        // j. For example, with 7 control points numCtrl is 4, and basis functions
                        // 4, 5 and 6 fold into 0, 1 and 2.
                        switch (j) {
                            case 0:
                            eq_j = temp[j] + temp[numCtrl];

                            break;

                            case 1:
                            eq_j = temp[j] + temp[numCtrl + 1];
                            break;

                            case 2:
                            eq_j = temp[j] + temp[numCtrl + 2];
                            break;

                            default:
                            eq_j = temp[j];
                            break;
                        }

                        // The column index folds the same way, so C stays symmetric.
                        for (ushort k = 0; k < numCtrl; k++) {
                            double eq_k;
                            switch (k) {
                                case 0:
                                eq_k = temp[0] + temp[numCtrl];
                                break;

                                case 1:
                                eq_k = temp[1] + temp[numCtrl + 1];
                                break;

                                case 2:
                                eq_k = temp[2] + temp[numCtrl + 2];
                                break;

                                default:
                                eq_k = temp[k];
                                break;
                            }

                            C[j, k] += eq_j * eq_k;
                        }

                        X[j, 0] += eq_j * point.X;
                        X[j, 1] += eq_j * point.Y;
                        X[j, 2] += eq_j * point.Z;
                    }
                }
            }

            //	Solve the matrices
            C = C.GetInverse();
            X = C * X;

            //	Set the data
            for (int j = 0; j < CtrlPts.Length; j++) {
                CtrlPts[j].X = X[(uint)(j % numCtrl), 0];
                CtrlPts[j].Y = X[(uint)(j % numCtrl), 1];
                CtrlPts[j].Z = X[(uint)(j % numCtrl), 2];
                CtrlPts[j].W = 1.0;
            }
        }
        /// <summary>
        /// Fits a closed cubic loop to pData. It starts with n + 3 control points, so n stay free
        /// after FitLoop ties the last three to the first three. Each pass parameterizes with a
        /// closing segment, fits, measures error, culls and refines. Too much error in the first or
        /// last span moves the seam knots instead of adding a midpoint knot.
        /// </summary>
        public static Nurbs ApproximateLoop(ushort n, HVector[] pData, double tolerance) {
            if (pData.Length < n) {
                n = (ushort)pData.Length;
            }
            Nurbs newCurveD = new Nurbs(1, 4, 1, (ushort)(n + 3));

            newCurveD._uDirection.Knots[0] = 0.0;
            newCurveD._uDirection.Knots[1] = 1.0;
            newCurveD.uClosed = false;
            newCurveD._vClosed = true;

            // One slot more than pData: the last slot stands for the return to the first active
            // sample at parameter 1, so the closing segment is fitted and measured too.
            bool[] bActive = new bool[pData.Length + 1];
            double[] uParameters = new double[pData.Length + 1];
            double[] fError = new double[pData.Length + 1];

            for (ushort j = 0; j < bActive.Length; j++) {
                bActive[j] = true;
            }

            newCurveD._vDirection.InitializeUniform();

            bool moreKnots = false;
            do {
                // The closing slot is re-activated at the start of every pass, so culling never
                // drops it for good.
                bActive[bActive.Length - 1] = true;

                //	Check if we need to reshape - we didn't by default
                bool push_first = false;
                bool push_last = false;
                moreKnots = false;

                // Returns the index of the first active sample, which the error step compares with
                // the closing slot.
                int firstKnotToFit = SetLoopApproximateParameter(pData, bActive, uParameters);
                Array.Resize(ref newCurveD._ctrlPts, (int)newCurveD._vDirection.NumberOfCtrlPoint);
                newCurveD.FitLoop(pData, uParameters, bActive);

                double approximateAvgLoopError = newCurveD.GetApproximateAvgLoopError(pData, bActive, uParameters, fError, firstKnotToFit);

                newCurveD.CullOutliers(fError, bActive, approximateAvgLoopError);

                // The scan starts at pData.Length - 1, so the closing slot at parameter 1 is not
                // counted in any span.
                int currentPoint = pData.Length - 1;

                List<double> newKnotsRequired = new List<double>();

                double knotChangeMinCombined;
                for (int i = (int)newCurveD._vDirection.NumberOfCtrlPoint - 1; i >= newCurveD._vDirection.Order - 1; i--) {
                    double minParameter = newCurveD._vDirection.Knots[i];
                    double maxParameter = newCurveD._vDirection.Knots[i + 1];

                    double sum = 0.0;
                    double maxError = -float.MaxValue;
                    int n_terms = 0;
                    for (; currentPoint >= 0; currentPoint--) {
                        if (uParameters[currentPoint] < minParameter) {
                            break;
                        }

                        if (bActive[currentPoint]) {
                            sum += fError[currentPoint];
                            n_terms++;

                            if (fError[currentPoint] > maxError) {
                                maxError = fError[currentPoint];
                            }
                        }
                    }

                    if (3 < n_terms) {
                        sum /= n_terms;


                        // i equal to the control-point count minus 1 is the last span, and i == 3
                        // is the first span of the order-4 basis; too much error there sets
                        // push_last or push_first instead of adding a midpoint knot.
                        if ((maxError > tolerance) && (i == newCurveD._vDirection.NumberOfCtrlPoint - 1)) {
                            push_last = true;
                            moreKnots = true;
                        } else if ((maxError > tolerance) && (i == 3)) {
                            push_first = true;
                            moreKnots = true;
                        } else if (maxError > tolerance) {
                            newKnotsRequired.Add(0.5 * (minParameter + maxParameter));
                            moreKnots = true;
                        }
                    }
                }

                // Half the width of the first interior span, Knots[3] to Knots[4], is the step
                // used both for the extra seam knots and for respacing the end knots below.
                knotChangeMinCombined = (newCurveD._vDirection.Knots[4] - newCurveD._vDirection.Knots[3]) * 0.5;
                if (push_first || push_last) {
                    // A seam push adds two knots: one half-step before Knots[NumberOfCtrlPoint]
                    // and one half-step before Knots[4]. E.g. Knots[3] = 0 and Knots[4] = 0.2 give
                    // a step of 0.1 and a second knot at 0.1.
                    newKnotsRequired.Add(newCurveD._vDirection.Knots[(int)newCurveD._vDirection.NumberOfCtrlPoint] - knotChangeMinCombined);
                    newKnotsRequired.Add(newCurveD._vDirection.Knots[4] - knotChangeMinCombined);
                }

                foreach (double newKnot in newKnotsRequired) {
                    newCurveD._vDirection.InsertKnot(newKnot, 1);
                }

                if (push_first || push_last) {
                    // After insertion, the last four knots become Knots[Count-4] plus 0, 1, 2 and
                    // 3 steps, and the first four become Knots[4] minus 1 to 4 steps, so both ends
                    // get even spacing. E.g. a step of 0.05 with Knots[4] = 0.1 gives Knots[3..0]
                    // = 0.05, 0, -0.05, -0.1.
                    for (int a = 0; a < 4; a++) {
                        newCurveD._vDirection.Knots[newCurveD._vDirection.Knots.Count - 4 + a] = newCurveD._vDirection.Knots[newCurveD._vDirection.Knots.Count - 4] + a * knotChangeMinCombined;
                        newCurveD._vDirection.Knots[3 - a] = newCurveD._vDirection.Knots[4] - ((a + 1) * knotChangeMinCombined);
                    }
                }
            } while (moreKnots);

            return (newCurveD);
        }

        // Calc the average error based on the approximated parameters and the active flags.
        private double GetApproximateAvgLoopError(HVector[] samples, bool[] activeFlags, double[] parameters, double[] errors, int firstActive) {
            // Loops over errors, which is one slot longer than samples; the closing slot is
            // compared with samples[firstActive], the point the loop returns to. The mean includes
            // the closing slot when it is active.
            double errorSum = 0.0;
            int count = 0;
            for (int j = 0; j < errors.Length; j++) {
                if (activeFlags[j]) {
                    HVector modelPoint = Position(0, parameters[j]);
                    count++;
                    int index = 0;
                    if (j < samples.Length) {
                        index = j;
                    } else {
                        index = firstActive;
                    }

                    double error = (modelPoint - samples[index]).Length;
                    errors[j] = error;
                    errorSum += error;
                }
            }

            return errorSum / count;
        }

        //set the active and parameters based on the length and return the start of loop index.
        private static int SetLoopApproximateParameter(HVector[] samples, bool[] activeFlags, double[] parameters) {
            // Accumulates chord length over the active samples in order, adds the distance from
            // the last active sample back to the first for the closing slot, then divides by the
            // total, so the first active sample gets 0 and the closing slot gets 1. Four
            // unit-square corners give 0, 0.25, 0.5, 0.75 and 1. activeFlags and parameters need
            // samples.Length + 1 entries.
            HVector lastActive = samples[0];
            int old_index = 0;
            double totalLength = 0.0;
            HVector lastSample = samples[0];
            // lastActive keeps the first active sample as the end of the closing segment, while
            // lastSample follows the most recent active sample.
            for (int i = 0; i < samples.Length; i++) {
                if (activeFlags[i]) {
                    old_index = i;
                    lastActive = samples[i];
                    lastSample = samples[i];
                    parameters[old_index] = 0.0;
                    break;
                }
            }

            for (int i = old_index + 1; i < samples.Length + 1; i++) {
                if (activeFlags[i]) {
                    double delta;
                    if (i != samples.Length) {
                        delta = (samples[i] - lastSample).Length;
                        lastSample = samples[i];
                    } else {
                        // Closing slot: the distance from the last active sample back to the first
                        // one.
                        delta = (lastActive - lastSample).Length;
                    }

                    totalLength += delta;
                    parameters[i] = totalLength;
                }
            }

            for (int i = 0; i < samples.Length + 1; i++) {
                if (activeFlags[i]) {
                    parameters[i] /= totalLength;
                }
            }

            return (old_index);
        }

        /// <summary>
        /// Each control point counts as w·(x, y, z) with weight w. Sums A = Σ N w P and W = Σ N w
        /// and their u and v derivatives are formed, and the quotient rule gives (A'W − A W')/W².
        /// With no control points, all three outputs are zero vectors with W = 0.
        /// </summary>
        public void d1Position(double u, double v, out HVector Pos, out HVector uPos, out HVector vPos) {
            Pos = new HVector(0.0, 0.0, 0.0, 0.0);
            uPos = new HVector(0.0, 0.0, 0.0, 0.0);
            vPos = new HVector(0.0, 0.0, 0.0, 0.0);

            if (_ctrlPts.Length == 0) {
                return;
            }

            // Row 0 receives blending values and row 1 their first derivatives; argument 1 asks
            // dBlendSlim for derivatives up to first order.
            double[,] uK = new double[2, _uDirection.Order];
            double[,] vK = new double[2, _vDirection.Order];

            uint uFB = _uDirection.dBlendSlim(u, 1, ref uK);
            uint vFB = _vDirection.dBlendSlim(v, 1, ref vK);

            // Do the control points.
            for (int j = 0; j < _uDirection.Order; j++) {
                for (int k = 0; k < _vDirection.Order; k++) {
                    for (AxisDir i = AxisDir.X; i <= AxisDir.Z; i++) {
                        // Index (j + uFB) * vCount + k + vFB picks the control point in u row j +
                        // uFB and v column k + vFB of the flat array.
                        Pos[i] += uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        uPos[i] += uK[1, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        vPos[i] += uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    }

                    Pos.W += uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    uPos.W += uK[1, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    vPos.W += uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                }
            }


            // Apply quotient rule
            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; i++) {
                // These are quotient-rule numerators, divided by W² below; Pos[i] must still be
                // undivided when it is read here.
                uPos[i] = uPos[i] * Pos.W - Pos[i] * uPos.W;
                vPos[i] = vPos[i] * Pos.W - Pos[i] * vPos.W;
            }

            // Perform quotenet and weight division
            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; i++) {
                // A zero total weight zeroes x, y and z instead of dividing; each output's W is
                // then set to 1.
                if (Pos.W != 0) {
                    Pos[i] /= Pos.W;
                    uPos[i] /= (Pos.W * Pos.W);
                    vPos[i] /= (Pos.W * Pos.W);
                } else {
                    Pos[i] = 0;
                    uPos[i] = 0;
                    vPos[i] = 0;
                }
            }
            Pos.W = 1;
            uPos.W = 1;
            vPos.W = 1;
        }

        /// <summary>
        /// Adds second partials. For A/W the second derivative is (A''W² − (2A'W' + A W'')W + 2A
        /// W'²)/W³. The mixed partial replaces 2A'W' with A_v W_u + A_u W_v and 2A W'² with 2A W_u
        /// W_v.
        /// </summary>
        public void d2Position(double u, double v, out HVector Pos, out HVector uPos, out HVector vPos, out HVector uuPos, out HVector uvPos, out HVector vvPos) {
            Pos = new HVector(0.0, 0.0, 0.0, 0.0);
            uPos = new HVector(0.0, 0.0, 0.0, 0.0);
            vPos = new HVector(0.0, 0.0, 0.0, 0.0);
            uuPos = new HVector(0.0, 0.0, 0.0, 0.0);
            uvPos = new HVector(0.0, 0.0, 0.0, 0.0);
            vvPos = new HVector(0.0, 0.0, 0.0, 0.0);
            if (_ctrlPts.Length == 0) {
                return;
            }

            double[,] uK = new double[3, _uDirection.Order];
            double[,] vK = new double[3, _vDirection.Order];

            uint uFB = _uDirection.dBlendSlim(u, 2, ref uK);
            uint vFB = _vDirection.dBlendSlim(v, 2, ref vK);

            // Do the control points.
            for (int j = 0; j < _uDirection.Order; j++) {
                for (int k = 0; k < _vDirection.Order; k++) {
                    for (AxisDir i = AxisDir.X; i <= AxisDir.Z; i++) {
                        Pos[i] += uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        uPos[i] += uK[1, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        vPos[i] += uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        uuPos[i] += uK[2, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        uvPos[i] += uK[1, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                        vvPos[i] += uK[0, j] * vK[2, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB][i] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    }
                    Pos.W += uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    uPos.W += uK[1, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    vPos.W += uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    uuPos.W += uK[2, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    uvPos.W += uK[1, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                    vvPos.W += uK[0, j] * vK[2, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W;
                }
            }

            // Apply quotient rule
            for (AxisDir i = AxisDir.X; i <= AxisDir.Z; i++) {
                // The second-derivative numerators are formed before uPos and vPos are overwritten
                // below, because they need the raw A' and W' sums; reversing the order would
                // corrupt them.
                uuPos[i] = uuPos[i] * Pos.W * Pos.W - (2 * uPos[i] * uPos.W + Pos[i] * uuPos.W) * Pos.W + 2 * Pos[i] * uPos.W * uPos.W;
                uvPos[i] = uvPos[i] * Pos.W * Pos.W - (vPos[i] * uPos.W + uPos[i] * vPos.W + Pos[i] * uvPos.W) * Pos.W +
                    2 * Pos[i] * uPos.W * vPos.W;
                vvPos[i] = vvPos[i] * Pos.W * Pos.W - (2 * vPos[i] * vPos.W + Pos[i] * vvPos.W) * Pos.W +
                    2 * Pos[i] * vPos.W * vPos.W;

                uPos[i] = uPos[i] * Pos.W - Pos[i] * uPos.W;
                vPos[i] = vPos[i] * Pos.W - Pos[i] * vPos.W;
            }

            // Perform quotenet and weight division
            if (Pos.W != 0) {
                double inv_W = 1.0 / Pos.W;
                double inv_W2 = inv_W * inv_W;
                double inv_W3 = inv_W2 * inv_W;
                for (AxisDir i = AxisDir.X; i <= AxisDir.Z; i++) {
                    Pos[i] *= inv_W;
                    uPos[i] *= inv_W2;
                    vPos[i] *= inv_W2;
                    uuPos[i] *= inv_W3;
                    uvPos[i] *= inv_W3;
                    vvPos[i] *= inv_W3;
                }
            } else {
                // With zero weight every output becomes the origin with W = 1.
                Pos = new HVector(0, 0, 0, 1);
                uPos = new HVector(0, 0, 0, 1);
                vPos = new HVector(0, 0, 0, 1);
                uuPos = new HVector(0, 0, 0, 1);
                uvPos = new HVector(0, 0, 0, 1);
                vvPos = new HVector(0, 0, 0, 1);
            }

            Pos.W = 1;
            uPos.W = 1;
            vPos.W = 1;
            uuPos.W = 1;
            uvPos.W = 1;
            vvPos.W = 1;
        }
        #endregion
        #region Interpolation and Approximation



        // dataPts are the points we want the NURBS to pass through
        public static Nurbs LineInterpolation(HVector[] dataPts) {
            // Builds a cubic curve through every point of dataPts, with one v control point per
            // data point, by solving the square collocation system N·P = D.
            Nurbs newCurveD = new Nurbs(1, 4, 1, (ushort)dataPts.Length);

            double total_length = 0.0;
            for (int i = 1; i < dataPts.Length; i++) {
                HVector temp = dataPts[i] - dataPts[i - 1];
                total_length += temp.Length;
            }

            // Chord-length parameters: each point adds its share of the total polyline length to
            // the previous parameter, and the last is set to exactly 1 to absorb rounding.
            double[] tData = new double[dataPts.Length];
            tData[0] = 0.0;
            for (int i = 1; i < dataPts.Length; i++) {
                tData[i] = tData[i - 1] + (dataPts[i] - dataPts[i - 1]).Length / total_length;
            }

            tData[tData.Length - 1] = 1.0f;

            // Interior knot j + 3 is the mean of the three parameters tData[j..j+2]. For
            // parameters 0, 0.2, 0.5, 0.7, 1 only j = 1 runs, and Knots[4] = (0.2 + 0.5 + 0.7) / 3
            // ≈ 0.467.
            for (int j = 1; j < dataPts.Length - 3; j++) {
                newCurveD._vDirection.Knots[j + 3] = 0;
                for (int i = j; i < j + 3; i++) {
                    newCurveD._vDirection.Knots[j + 3] += tData[i] / 3;
                }
            }

            // Row i holds the blending value of every control point at tData[i], so row i times
            // the control points must equal data point i.
            Matrix temp1 = new Matrix((uint)dataPts.Length, (uint)dataPts.Length);
            for (uint i = 0; i < dataPts.Length; i++) {
                double[,] nDiv;
                nDiv = new double[1, newCurveD._vDirection.Order];
                uint firstBasis = newCurveD._vDirection.dBlendSlim(tData[i], 0, ref nDiv);
                for (uint j = 0; j < newCurveD._vDirection.Order; j++) {
                    temp1[i, firstBasis + j] = nDiv[0, j];
                    if ((i == (dataPts.Length - 1)) && (j == (dataPts.Length - 1))) {
                        temp1[i, j] = 1;
                    }
                }
            }


            // Inverting, then multiplying by the coordinate matrix, gives the control points row
            // by row.
            temp1 = temp1.GetInverse();
            Matrix temp2 = new Matrix((uint)dataPts.Length, 3);

            for (uint i = 0; i < dataPts.Length; i++) {
                temp2[i, 0] = dataPts[i].X;
                temp2[i, 1] = dataPts[i].Y;
                temp2[i, 2] = dataPts[i].Z;
            }

            temp2 = temp1 * temp2;

            for (uint i = 0; i < dataPts.Length; i++) {
                newCurveD._ctrlPts[0 + i] = new HVector(temp2[i, 0], temp2[i, 1], temp2[i, 2], 1.0);
            }

            return (newCurveD);
        }


        /// <summary>
        /// Deactivates each active sample whose error exceeds three times avgError; with a mean of
        /// 2, an error of 7 is dropped and 5.9 is kept. Nothing here sets an entry back to active.
        /// </summary>
        protected virtual void CullOutliers(double[] fError, bool[] bActive, double avgError) {
            for (int i = 0; i < bActive.Length; i++) {
                if (bActive[i] && fError[i] > 3.0 * avgError) {
                    bActive[i] = false;
                }
            }
        }
        #endregion
        #region Position
        // Calculate the position at u, v
        public HVector Position(double u, double v) {
            // With no control points the origin is returned.
            if (_ctrlPts.Length == 0) {
                return new HVector(0, 0, 0, 1);
            }

            // Same weighted sums as d1Position without derivatives; x, y and z are divided by the
            // summed weight W at the end.
            HVector Position = new HVector(0.0, 0.0, 0.0, 0.0);
            double[,] uK = new double[1, _uDirection.Order];
            double[,] vK = new double[1, _vDirection.Order];

            uint uFB = _uDirection.dBlendSlim(u, 0, ref uK);
            uint vFB = _vDirection.dBlendSlim(v, 0, ref vK);

            for (int j = 0; j < _uDirection.Order; j++) {
                for (int k = 0; k < _vDirection.Order; k++) {
                    Position.X +=
                        (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].X *
                        _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);

                    Position.Y +=
                        (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Y *
                        _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);

                    Position.Z +=
                        (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Z *
                        _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);

                    Position.W +=
                        (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                }
            }

            Position.X /= Position.W;
            Position.Y /= Position.W;
            Position.Z /= Position.W;
            Position.W = 1.0;

            return (Position);
        }

        // Return the Normal to the surface at u, v
        public HVector Normal(double u, double v) {
            // The u and v partials span the tangent plane, so their cross product is perpendicular
            // to it; swapping the roles of u and v would flip its sign.
            HVector Pos, uPos, vPos;
            d1Position(u, v, out Pos, out uPos, out vPos);
            return uPos.Cross(vPos).Normal;
        }

        /// <summary>
        /// Returns the distance from pos to the nearest point found, with its parameters in u and
        /// v; with no control points it returns float.MaxValue and (0, 0).
        /// </summary>
        public double DistanceTo(HVector pos, out double u, out double v) {
            double minDistance = float.MaxValue;

            u = 0.0;
            v = 0.0;
            if (_ctrlPts.Length == 0) {
                return minDistance;
            }

            // Loops run from 0 to numSamples inclusive, giving 51 parameter values per axis: 0,
            // 0.02, …, 1.
            float numSamples = 50f;

            // estimate u, v

            if (_uDirection.NumberOfCtrlPoint > 1) {
                double u0, v0;
                u0 = 0;
                v0 = 0;

                for (int i = 0; i <= numSamples; i++) {
                    for (int j = 0; j <= numSamples; j++) {
                        HVector temp = Position(i / numSamples, j / numSamples);
                        double mindist_t1 = minDistance;

                        double ta = (temp - pos).Length;
                        if (mindist_t1 > ta) {
                            ta = (temp - pos).Length;
                            minDistance = ta;

                            u0 = i / numSamples;
                            v0 = j / numSamples;
                        }
                    }
                }

                u = u0;
                v = v0;

                return minDistance;
            }

            // Curve case: a coarse search over 51 samples in v, then Newton steps on F(v) = (pos -
            // P) · Pv, whose derivative is -Pv · Pv + (pos - P) · Pvv. A zero derivative gives a
            // zero step. At most numSamples steps are taken, so a zero step or a cycle ends.
            HVector diff;
            double vN = 0;
            for (int j = 0; j <= numSamples; j++) {
                diff = Position(0, j / numSamples);
                double t = (diff - pos).Length;

                if (minDistance > t) {
                    minDistance = t;
                    vN = j / numSamples;
                }
            }

            v = vN;

            HVector r_v;
            HVector r_uv;
            HVector r_uu;
            HVector r_vv;
            HVector temp_d1;
            HVector temp_uv;
            double Fu;
            double denom;
            int iteration = 0;
            do {
                // u keeps its starting value 0 in the curve case, so only v moves; temp_d1
                // receives the u partial, which this loop does not read.
                d2Position(u, v, out diff, out temp_d1, out r_v, out r_uu, out r_uv, out r_vv);
                temp_uv = (pos - diff);
                Fu = temp_uv.Dot(r_v);

                denom = (-r_v.Dot(r_v) + temp_uv.Dot(r_vv));

                temp_uv = (pos - diff);
                // The returned distance is measured at the v held at the start of the final
                // iteration, before that iteration's step is applied.
                minDistance = temp_uv.Length;

                double delta_v = 0.0f;

                if (denom != 0.0)
                    delta_v = -Fu / denom;

                // On a closed curve v wraps by one period, e.g. 0.98 + 0.05 becomes 0.03; an open
                // curve clamps at 0 or 1 and stops iterating.
                if (_vClosed) {
                    v = v + delta_v;

                    if (v >= 1.0) {
                        v = v - 1;
                    } else if (v < 0.0) {
                        v = v + 1;
                    }
                } else {
                    if ((v + delta_v) >= 1.0) {
                        v = 1.0;
                        break;
                    } else if ((v + delta_v) < 0.0) {
                        v = 0.0;
                        break;
                    } else {
                        v = v + delta_v;
                    }
                }
            } while ((Math.Abs(Fu)) > Constants.SingleEpsilon && ++iteration < numSamples);

            return minDistance;
        }

        /// <summary>
        /// Measures path length by recursive bisection. If the chord is at least (1 − epsilon) of
        /// the two-segment path through the midpoint, that path length is returned; otherwise each
        /// half is measured. Three points on a straight line give a ratio of 1 and return at once.
        /// </summary>
        public double GetLength(double u0, double v0, double u1, double v1) {
            HVector P0 = Position(u0, v0);
            HVector P1 = Position(u1, v1);
            HVector Pm = Position(0.5 * (u0 + u1), 0.5 * (v0 + v1));

            double line_legnth = (P0 - P1).Length;

            double len_by_parts = (P0 - Pm).Length + (Pm - P1).Length;
            if ((line_legnth / len_by_parts) > 1.0 - Constants.SingleEpsilon) {
                return len_by_parts;
            }

            // Recursion also stops once the v values nearly coincide, so a pair differing only in
            // u returns after a single midpoint check.
            if (Math.Abs(v0 - v1) < Constants.SingleEpsilon) {
                return len_by_parts;
            } else {
                return GetLength(u0, v0, 0.5 * (u0 + u1), 0.5 * (v0 + v1)) + GetLength(0.5 * (u0 + u1), 0.5 * (v0 + v1), u1, v1);
            }
        }
        /// <summary>
        /// (B, C, D) is Pu × Pv with length h, and the unit normal is that vector over h. Its
        /// partials follow the quotient rule (dN·h − N·h')/h² with h' = (N·dN)/h. The method always
        /// returns true.
        /// </summary>
        public bool dNormal(double u, double v, out HVector Nor, out HVector Nu, out HVector Nv) {
            HVector pos, Pu, Pv, Puu, Puv, Vvv;
            d2Position(u, v, out pos, out Pu, out Pv, out Puu, out Puv, out Vvv);

            double B = Pu.Y * Pv.Z - Pv.Y * Pu.Z;
            double C = Pv.X * Pu.Z - Pu.X * Pv.Z;
            double D = Pu.X * Pv.Y - Pv.X * Pu.Y;
            double dB, dC, dD;
            double p, q, r;
            double h = Math.Sqrt((B * B) + (C * C) + (D * D));

            Nor = new HVector(B / h, C / h, D / h, 1);

            // u derivative of the cross product, Puu × Pv + Pu × Puv, written out per component.
            dB = Puu.Y * Pv.Z + Pu.Y * Puv.Z - Puv.Y * Pu.Z - Pv.Y * Puu.Z;
            dC = Puv.X * Pu.Z + Pv.X * Puu.Z - Puu.X * Pv.Z - Pu.X * Puv.Z;
            dD = Puu.X * Pv.Y + Pu.X * Puv.Y - Puv.X * Pu.Y - Pv.X * Puu.Y;

            // v derivative of the cross product, Puv × Pv + Pu × Pvv, held in p, q and r.
            p = Puv.Y * Pv.Z + Pu.Y * Vvv.Z - Vvv.Y * Pu.Z - Pv.Y * Puv.Z;
            q = Vvv.X * Pu.Z + Pv.X * Puv.Z - Puv.X * Pv.Z - Pu.X * Vvv.Z;
            r = Puv.X * Pv.Y + Pu.X * Vvv.Y - Vvv.X * Pu.Y - Pv.X * Puv.Y;

            double Hu = (B * dB + C * dC + D * dD) / h;
            double Hv = (B * p + C * q + D * r) / h;

            Nu = new HVector((dB * h - B * Hu) / (h * h), (dC * h - C * Hu) / (h * h),
                (dD * h - D * Hu) / (h * h), 1.0);

            Nv = new HVector((p * h - B * Hv) / (h * h), (q * h - C * Hv) / (h * h),
                (r * h - D * Hv) / (h * h), 1.0);

            return true;
        }
        #endregion
        #region Curvature
        // Calculate the curvature at u, v along the du, dv direction
        public double Curvature(double u, double v, double du, double dv) {
            // This branch is taken for a curve (one u control point). It evaluates
            // along v only, using first and second v derivatives with the same quotient rule as
            // d2Position.
            if (_uDirection.NumberOfCtrlPoint == 1) {
                // du and dv are not used in this branch; only v derivatives of the single u row
                // are formed.
                HVector Pu, Puu;
                HVector P = new HVector(0, 0, 0, 0);
                Pu = new HVector(0, 0, 0, 0);
                Puu = new HVector(0, 0, 0, 0);

                double[,] uK = new double[1, _uDirection.Order];
                double[,] vK = new double[3, _vDirection.Order];

                uint uFB = _uDirection.dBlendSlim(u, 0, ref uK);
                uint vFB = _vDirection.dBlendSlim(v, 2, ref vK);

                P.W = 0.0;
                Pu.W = 0.0;
                Puu.W = 0.0;

                for (int j = 0; j < _uDirection.Order; j++) {
                    for (int k = 0; k < _vDirection.Order; k++) {
                        P.X += (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].X * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Pu.X += (uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].X * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Puu.X += (uK[0, j] * vK[2, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].X * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);

                        P.Y += (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Y * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Pu.Y += (uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Y * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Puu.Y += (uK[0, j] * vK[2, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Y * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);

                        P.Z += (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Z * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Pu.Z += (uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Z * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Puu.Z += (uK[0, j] * vK[2, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].Z * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);

                        P.W += (uK[0, j] * vK[0, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Pu.W += (uK[0, j] * vK[1, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                        Puu.W += (uK[0, j] * vK[2, k] * _ctrlPts[(j + uFB) * (int)_vDirection.NumberOfCtrlPoint + k + vFB].W);
                    }
                }

                // Apply quotient rule
                Puu.X = Puu.X * P.W * P.W - (2 * Pu.X * Pu.W + P.X * Puu.W) * P.W + 2 * P.X * Pu.W * Pu.W;
                Pu.X = Pu.X * P.W - P.X * Pu.W;

                Puu.Y = Puu.Y * P.W * P.W - (2 * Pu.Y * Pu.W + P.Y * Puu.W) * P.W + 2 * P.Y * Pu.W * Pu.W;
                Pu.Y = Pu.Y * P.W - P.Y * Pu.W;

                Puu.Z = Puu.Z * P.W * P.W - (2 * Pu.Z * Pu.W + P.Z * Puu.W) * P.W + 2 * P.Z * Pu.W * Pu.W;
                Pu.Z = Pu.Z * P.W - P.Z * Pu.W;

                // Perform quotenet and weight division
                if (P.W != 0) {
                    P.X /= P.W;
                    Pu.X /= (P.W * P.W);
                    Puu.X /= (Math.Pow(P.W, 3.0f));

                    P.Y /= P.W;
                    Pu.Y /= (P.W * P.W);
                    Puu.Y /= (Math.Pow(P.W, 3.0f));

                    P.Z /= P.W;
                    Pu.Z /= (P.W * P.W);
                    Puu.Z /= (Math.Pow(P.W, 3.0f));
                } else {
                    P.X = 0;
                    Pu.X = 0;
                    Puu.X = 0;

                    P.Y = 0;
                    Pu.Y = 0;
                    Puu.Y = 0;

                    P.Z = 0;
                    Pu.Z = 0;
                    Puu.Z = 0;
                }

                P.W = 1;
                Pu.W = 1;
                Puu.W = 1;

                // The result is |P'' − (P'·P''/|P'|²)P'| / |P'|²: the part of the second
                // derivative perpendicular to the tangent, divided by the squared speed, which is
                // the curvature of a space curve.
                double PuLength = Pu.Length;
                double PuDotPuu = ((Pu.X * Puu.X) / PuLength) + ((Pu.Y * Puu.Y) / PuLength) + ((Pu.Z * Puu.Z) / PuLength);
                HVector PP = (Puu * PuLength - Pu * PuDotPuu) / (PuLength * PuLength);

                return (PP.Length / PuLength);

            } else {
                // Normal curvature along (du, dv): the direction is scaled to unit length, e.g.
                // (3, 4) becomes (0.6, 0.8), then β·N is divided by α·α. The sign follows the
                // orientation that Normal gives.
                double uvNorm = Math.Sqrt(du * du + dv * dv);
                du /= uvNorm;
                dv /= uvNorm;

                HVector P, Pu, Pv, Puu, Puv, Pvv;
                d2Position(u, v, out P, out Pu, out Pv, out Puu, out Puv, out Pvv);
                HVector alpha = du * Pu + dv * Pv;
                HVector beta = Puu * (du * du) + 2 * Puv * du * dv + Pvv * dv * dv;

                HVector mNormal = Normal(u, v);
                return (beta.Dot(mNormal) / alpha.Dot(alpha));
            }
        }

        // Calculate the principal curvature at u, v
        public double PrincipalCurvature(double u, double v, out double R1, out double R2, out double K1, out double K2) {
            // All four outputs start at zero and stay zero for a curve, or when the quadratic
            // below has no real roots; 0 is returned in those cases.
            R1 = 0.0;
            R2 = 0.0;
            K1 = 0.0;
            K2 = 0.0;

            if (_uDirection.NumberOfCtrlPoint == 1) {
                return (0.0);
            }

            HVector P, Pu, Pv;
            d1Position(u, v, out P, out Pu, out Pv);

            HVector N, Nu, Nv;

            dNormal(u, v, out N, out Nu, out Nv);

            // E, F and G are coefficients of E R² + F R + G = 0. The equation requires the x and y
            // components of Nu R + Nv to be proportional to those of Pu R + Pv by one shared
            // factor, where R is the direction ratio du:dv.
            double E = Nu.X * Pu.Y - Nu.Y * Pu.X;
            double F = Nv.X * Pu.Y + Nu.X * Pv.Y - Nu.Y * Pv.X - Nv.Y * Pu.X;
            double G = Nv.X * Pv.Y - Nv.Y * Pv.X;


            double A = F * F - 4 * E * G;
            if (A < 0.0) {
                return (0.0f);
            }

            // Roots of that quadratic; e.g. E = 1, F = -3, G = 2 give A = 1, R1 = 2 and R2 = 1.
            R1 = (-F + Math.Sqrt(A)) / (2 * E);
            R2 = (-F - Math.Sqrt(A)) / (2 * E);

            // For each root, K is the negated ratio of the z component of the position change Pu R
            // + Pv to that of the normal change Nu R + Nv; the product K1·K2 is returned.
            K1 = -(Pu.Z * R1 + Pv.Z) / (Nu.Z * R1 + Nv.Z);
            K2 = -(Pu.Z * R2 + Pv.Z) / (Nu.Z * R2 + Nv.Z);

            return (K1 * K2);

        }
        #endregion
    }
}
