/*
 * Fits a quadratic curve y = A·x² + B·x + C to 3D points inside a local planar frame, then samples
 * it back into world space as a polyline that can be deformed toward a contact segment. Each
 * constructor builds MatrixFromOrgToEq from a reference point and two points that set the local x
 * axis, and maps the input points into that frame. It then solves or least-squares fits the
 * coefficients, inverts the matrix, and lastly sets RangeOfX from the curve's roots at a base
 * height or base plane. GetPos and GetPolyline map a parameter t in [0, 1] linearly across
 * RangeOfX, evaluate the curve locally and transform back. The contact methods reshape that
 * sampled polyline with Gaussian falloff and straight interpolation so it meets the contact
 * endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using static BrileDor.Geometry.PlateauBuilder;
using static BrileDor.Geometry.Utilities.OtherTools;
using static BrileDor.MathLib.Criteria;
using static BrileDor.MathLib.MatrixProcessor;
using static BrileDor.MathLib.Plane;

namespace BrileDor.Geometry
{
    
    /// <summary>
    /// Holds a quadratic curve in its own 2D equation frame together with the transforms to and
    /// from world coordinates, and the x interval between the curve's crossings of its base.
    /// </summary>
    internal class PlateauBuilder
    {
        /// <summary>
        /// Interpolates exactly through three points: the frame's origin is their centroid and its
        /// x axis runs from ptOnX_a to ptOnX_b.
        /// </summary>
        public PlateauBuilder(HVector orgTarget, HVector ptOnX_a, HVector ptOnX_b)
        {
            MatrixFromOrgToEq = GetTransformationMatrix((orgTarget + ptOnX_a + ptOnX_b) / 3, ptOnX_a, ptOnX_b);
            ptsFitted = new[] { orgTarget, ptOnX_a, ptOnX_b };

            List<Tuple<double, double>> ptsTransformed = new List<Tuple<double, double>>();
            foreach (var pt in ptsFitted)
            {
                var ptComputed = MatrixFromOrgToEq * pt;
                ptsTransformed.Add(Tuple.Create(ptComputed.X, ptComputed.Y));
            }

            eqOrg = QuadraticEq.GetQuadraticEquation(ptsTransformed);
            matEqToOrg = MatrixFromOrgToEq.GetInverse();
            // GetTransformationMatrix places both axis points on one horizontal line, so their
            // mean y is that line's height and the roots land near their x values.
            SetBaseYAndRangeOfX(0.5 * (ptsTransformed[1].Item2 + ptsTransformed[2].Item2));
        }

        /// <summary>
        /// Least-squares fits all given points, with optional per-point weights, in a frame whose
        /// origin is their average and whose x axis follows xAxisRef.
        /// </summary>
        public PlateauBuilder(LineSeg xAxisRef, IList<HVector> ptsFittingEq, IList<double> wsFittingEq = null)
        {
            var ptRef = GetAverageHVector(ptsFittingEq);
            MatrixFromOrgToEq = GetTransformationMatrix(ptRef, xAxisRef.Org, xAxisRef.Dest);
            matEqToOrg = MatrixFromOrgToEq.GetInverse();

            ptsFitted = ptsFittingEq;
            List<Tuple<double, double>> ptsTransformed = new List<Tuple<double, double>>();
            foreach (var pt in ptsFittingEq)
            {
                var ptComputed = MatrixFromOrgToEq * pt;
                ptsTransformed.Add(Tuple.Create(ptComputed.X, ptComputed.Y));
            }

            eqOrg = QuadraticEq.FitQuadraticEquation(ptsTransformed, wsFittingEq);
            // The base height is the mean local y of the reference segment's endpoints; the curve
            // is clipped where it crosses that height.
            SetBaseYAndRangeOfX(0.5 * ((MatrixFromOrgToEq * xAxisRef.Org).Y + (MatrixFromOrgToEq * xAxisRef.Dest).Y));
        }

        /// <summary>
        /// Fits all points with equal weights, using the first and last points as the x axis, and
        /// clips the curve where it meets plnBase rather than a fixed height.
        /// </summary>
        public PlateauBuilder(IList<HVector> ptsFittingEq, Plane plnBase)
        {
            var ptRef = GetAverageHVector(ptsFittingEq);
            MatrixFromOrgToEq = GetTransformationMatrix(ptRef, ptsFittingEq.First(), ptsFittingEq.Last());
            matEqToOrg = MatrixFromOrgToEq.GetInverse();

            ptsFitted = ptsFittingEq;
            List<Tuple<double, double>> ptsTransformed = new List<Tuple<double, double>>();
            foreach (var pt in ptsFittingEq)
            {
                var ptComputed = MatrixFromOrgToEq * pt;
                ptsTransformed.Add(Tuple.Create(ptComputed.X, ptComputed.Y));
            }

            eqOrg = QuadraticEq.FitQuadraticEquation(ptsTransformed);
            // Must follow the assignments of eqOrg and matEqToOrg, because the RangeOfX setter
            // reads both of them.
            SetBasePlaneAndRangeOfX(plnBase);
        }

        /// <summary>
        /// Solves A·x² + B·x + C = yGiven; the RangeOfX setter sorts the two roots.
        /// </summary>
        private void SetBaseYAndRangeOfX(double yGiven)
        {
            var roots = eqOrg.GetRoots(yGiven);
            RangeOfX = new double[] { roots.Item1, roots.Item2 };
        }

        /// <summary>
        /// t = 0 and t = 1 give the two range ends in world coordinates; values outside [0, 1]
        /// extrapolate along the parabola.
        /// </summary>
        public HVector GetPos(double t)
        {
            var x = GetX(t);
            return (matEqToOrg * eqOrg.GetPos(x));
        }

        /// <summary>
        /// Linear map, e.g. range [-2, 2] and t = 0.25 give x = -1.
        /// </summary>
        private double GetX(double t) => RangeOfX[0] + t * (RangeOfX[1] - RangeOfX[0]);

        /// <summary>
        /// Quadratic in the equation frame; A = 0 is accepted and handled as a straight line in
        /// GetRoots.
        /// </summary>
        internal struct QuadraticEq
        {
            #region Properties
            /// <summary>
            /// Stored lowest power first: index 0 is C, index 2 is A.
            /// </summary>
            double[] coefficientsEq;

            internal double A => coefficientsEq[2];
            internal double B => coefficientsEq[1];
            internal double C => coefficientsEq[0];

            #endregion

            /// <summary>
            /// Only rejects A and B both zero, since that leaves no x to solve for.
            /// </summary>
            public QuadraticEq(double aGiven = 1, double bGiven = 0, double cGiven = 0)
            {
                if (aGiven == 0 && bGiven == 0)
                    throw new ArgumentException("Coefficient for quadratic component cannot be zero!");
                coefficientsEq = new[] { cGiven, bGiven, aGiven };
            }

            public double GetVal_WithXInEqSpace(double x) => A * x * x + B * x + C;

            /// <summary>
            /// Returns both roots of A·x² + B·x + C = yGiven, smaller-sign root first; e.g. A = 1,
            /// B = 0, C = 0, yGiven = 4 gives c = -4, determinant 16, roots (-2, 2).
            /// </summary>
            public Tuple<double, double> GetRoots(double yGiven)
            {
                var c = C - yGiven;
                #region Linear Case
                // A line has a single crossing, so the same root is returned twice.
                if (A == 0)
                    return Tuple.Create(-c / B, -c / B);

                #endregion

                var determinant = (B * B) - (4 * A * c);
                // A slightly negative determinant (magnitude below Precision³) is treated as a
                // tangent touch; larger negative values make Math.Sqrt return NaN.
                if (determinant < 0 && Math.Abs(determinant) < Math.Pow(Precision, 3))
                {
                    determinant = 0;
                    Tools.Utility.DebugWriteLine($"[ QuadraticEq.GetRoots: {this.ToString()} = {yGiven:0.00000}, determinant {determinant:0.00000} smaller or almost equal to zero]");
                }

                var rootsSqrt = Math.Sqrt(determinant);

                var denomRoots = 2 * A;
                // When A < 0, Item1 is the larger root.
                Tuple<double, double> roots = Tuple.Create((-B - rootsSqrt) / denomRoots, (-B + rootsSqrt) / denomRoots);

                if (double.IsNaN(roots.Item1) || double.IsNaN(roots.Item2))
                    Console.WriteLine("[ QuadraticEq.GetRoots: Bad roots! ]");
                return roots;
            }

            /// <summary>
            /// Value of y at the vertex x = -B/(2A); e.g. A = 1, B = -2, C = 3 gives 3 - 4/4 = 2.
            /// </summary>
            public double GetExtrema() => C - (Math.Pow(B, 2) / (4 * A));

            public HVector GetPos(double x) => new HVector(x, GetVal_WithXInEqSpace(x), 0);

            public override string ToString() => $"{A:0.00000} * x^2 + {B:0.00000} * x + {C:0.00000} = y";

            #region Static Methods

            /// <summary>
            /// Solves the 3x3 system with rows [x², x, 1] for the first three points only, so the
            /// curve passes through them exactly; equal x values make the system singular.
            /// </summary>
            public static QuadraticEq GetQuadraticEquation(IList<Tuple<double, double>> ptsTransformed)
            {
                // With fewer than three points the default struct comes back, which has no
                // coefficient array.
                if (ptsTransformed.Count < 3)
                    return default;

                var mVal = new Matrix(3, 1);
                var mCoef = new Matrix(3, 3);
                for (uint i = 0; i < 3; i++)
                {
                    // Fill M Val and M Coef
                    {
                        mVal[i, 0] = ptsTransformed[(int)i].Item2;
                        mCoef[i, 2] = 1;
                        mCoef[i, 1] = ptsTransformed[(int)i].Item1;
                        mCoef[i, 0] = mCoef[i, 1] * mCoef[i, 1];
                    }
                }
                // The solution vector is ordered [A, B, C] to match the column order x², x, 1.
                var matRes = mCoef.GetInverse() * mVal;
                return new QuadraticEq(matRes[0, 0], matRes[1, 0], matRes[2, 0]);
            }

            /// <summary>
            /// Weighted least squares: it minimises Σ w²·(A·x² + B·x + C − y)², so weights act
            /// squared; null or mismatched weights become all ones.
            /// </summary>
            public static QuadraticEq FitQuadraticEquation(IList<Tuple<double, double>> ptsTransformed, IList<double> wsOnPts = null)
            {
                // Replaces the caller's list reference locally only; the caller's list is not
                // modified.
                if (wsOnPts == null || wsOnPts.Count != ptsTransformed.Count)
                {
                    wsOnPts = new List<double>();
                    for (int i = 0; i < ptsTransformed.Count; i++)
                        wsOnPts.Add(1);
                }

                // Rows 0 to 2 are the normal equations for C, B and A; row 3 stays the identity
                // row [0, 0, 0, 1], which, together with mVal[3] = 1, fixes the fourth unknown
                // (the y multiplier) at 1.
                var mCoef = Matrix.IdentityMatrix(4);
                var mVal = new Matrix(4, 1);
                for (uint i = 0; i <= 2; i++)
                {
                    var mPartCurr = new Matrix(1, 4);
                    for (int j = 0; j < ptsTransformed.Count; j++)
                    {
                        var matDiff = GetPartialDifferential(ptsTransformed[j], i, wsOnPts[j]);
                        mPartCurr += matDiff;
                    }

                    for (uint j = 0; j < 4; j++)
                        mCoef[i, j] = mPartCurr[0, j];
                }
                // Right side is zero for the three derivative rows and 1 for the fixing row, so
                // the solve gives [A, B, C, 1].
                mVal[3, 0] = 1;
                var matRes = mCoef.GetInverse() * mVal;
                return new QuadraticEq(matRes[0, 0], matRes[1, 0], matRes[2, 0]);
            }

            /// <summary>
            /// Builds w·[x², x, 1, −y] and scales it by w·x^diffOverOrder (column 2 − order holds
            /// w·x^order); dotted with [A, B, C, 1] this is one point's share of the derivative of
            /// the squared error with respect to the coefficient of x^order.
            /// </summary>
            internal static Matrix GetPartialDifferential(Tuple<double, double> ptCurr, uint diffOverOrder = 0, double wCurr = 1)
            {
                var x = ptCurr.Item1;
                var y = ptCurr.Item2;
                var m_PartA_PartANGdA = new Matrix(1, 4);
                for (uint i = 0; i <= 2; i++)
                {
                    var j = 2 - i;
                    m_PartA_PartANGdA[0, i] = wCurr * Math.Pow(x, j);
                }
                m_PartA_PartANGdA[0, 3] = -wCurr * y;

                // E.g. order 1 picks column 1, w·x, giving w²·x·[x², x, 1, −y].
                m_PartA_PartANGdA = m_PartA_PartANGdA[0, 2 - diffOverOrder] * m_PartA_PartANGdA;
                return m_PartA_PartANGdA;
            }

            #endregion
        }

        internal QuadraticEq eqOrg;
        internal IList<HVector> ptsFitted;
        /// <summary>
        /// Inverse of MatrixFromOrgToEq, used to carry curve points back to world coordinates.
        /// </summary>
        XForm matEqToOrg;

        internal XForm MatrixFromOrgToEq { get; private set; }

        double[] xsRange;
        /// <summary>
        /// Lower and upper local x bounds of the curve segment that is sampled.
        /// </summary>
        internal double[] RangeOfX
        {
            get => xsRange;
            private set
            {
                // Sorting keeps index 0 the smaller bound whatever root order GetRoots returned.
                xsRange = value.OrderBy(t => t).ToArray();
                // Depends on matEqToOrg and eqOrg already being set; it stores the world-space
                // chord between the two range ends.
                rangeOfPlateauInOrgCoord = new LineSeg(matEqToOrg * eqOrg.GetPos(RangeOfX[0]), matEqToOrg * eqOrg.GetPos(RangeOfX[1]));
            }
        }
        LineSeg rangeOfPlateauInOrgCoord;

        static uint DefaultNumOfPointsInPolyline = 100;
        /// <summary>
        /// Values below 2, including the default 0, fall back to DefaultNumOfPointsInPolyline.
        /// </summary>
        public uint NumOfPointsInPolyline { get; set; }
        /// <summary>
        /// Samples evenly over RangeOfX, both ends included; e.g. 3 points give t = 0, 0.5, 1.
        /// </summary>
        public IPolyline2 GetPolyline()
        {
            var nNumOfPoints = NumOfPointsInPolyline;
            if (nNumOfPoints < 2)
                nNumOfPoints = DefaultNumOfPointsInPolyline;
            double numDenom = nNumOfPoints - 1;

            List<HVector> ptsRes = new List<HVector>();
            for (double i = 0; i < nNumOfPoints; i++)
            {
                double t = i / numDenom;
                var x = GetX(t);
                // A NaN bound (from failed roots) makes the whole polyline null instead of a
                // partial one.
                if (double.IsNaN(x))
                    return null;
                ptsRes.Add(matEqToOrg * new HVector(x, eqOrg.GetVal_WithXInEqSpace(x), 0));
            }
            return BuildPolylineFromPts(ptsRes);
        }

        /// <summary>
        /// Returns the first polyline the factory produces from the points as one strip, or null if
        /// it produces none.
        /// </summary>
        internal static IPolyline2 BuildPolylineFromPts(IList<HVector> pts)
        {
            PolylineFactory fctPlyline = new PolylineFactory(new BoundingBox(pts), 0);
            fctPlyline.AddStrip(pts);
            var plines = fctPlyline.Close();
            return plines.Count > 0 ? plines[0] : null;
        }


        /// <summary>
        /// Translates orgTarget to the origin, then rotates so that the line through ptOnX_a and
        /// ptOnX_b becomes parallel to the x axis at y = −h, where h is orgTarget's distance from
        /// that line, with z = 0.
        /// </summary>
        internal static XForm GetTransformationMatrix(HVector orgTarget, HVector ptOnX_a, HVector ptOnX_b)
        {
            var xAxisUnitVec = (ptOnX_b - ptOnX_a).Normal;
            var vecProjOnToXAxis = ((orgTarget - ptOnX_a).Dot(xAxisUnitVec) * xAxisUnitVec);
            var vecCascade = orgTarget - ptOnX_a - vecProjOnToXAxis;

            // Target x values are the projections of each axis point onto the axis direction
            // relative to orgTarget, so the rotation preserves distances.
            var ptFix0 = new HVector(xAxisUnitVec.Dot(ptOnX_a - orgTarget), -vecCascade.Length, 0);
            var ptFix1 = new HVector(xAxisUnitVec.Dot(ptOnX_b - orgTarget), -vecCascade.Length, 0);
            var rotationInv = GetRotation(Tuple.Create(orgTarget, ptOnX_a, ptOnX_b), Tuple.Create(new HVector(0, 0, 0), ptFix0, ptFix1));
            // The translation applies first, since it is the right-hand factor.
            return XForm.Rotate(rotationInv, rotationInv.W) * XForm.Translate(-orgTarget);
        }

        /// <summary>
        /// Moves the closest vertex onto each contact endpoint with a full-width Gaussian falloff,
        /// then straightens the span between them; the second move can shift the first slightly.
        /// </summary>
        [System.Obsolete]
        internal IPolyline2 GetPolylineAdjustedToContactRegion(LineSeg rgnContact, out IList<int> indicesContact)
        {
            var polyCurr = GetPolyline();
            indicesContact = new List<int>();
            if (rgnContact.Length == 0 || polyCurr == null) return polyCurr;

            var ptsToApply = new[] { rgnContact.Org, rgnContact.Dest };
            foreach (var pt in ptsToApply)
            {
                var ind = polyCurr.GetClosestIndex(pt);
                indicesContact.Add(ind);
                polyCurr = DistributeDeformation(polyCurr, ind, (pt - polyCurr[ind]));
            }
            return SinkContactRegion(polyCurr, rgnContact);
        }

        /// <summary>
        /// Like the full version, but the first contact (lower index after sorting) bends only
        /// vertices at or below its index and the second only those at or above, so the two moves
        /// do not overlap.
        /// </summary>
        [Obsolete]
        internal IPolyline2 GetPolylineAdjustedToContactRegion_Half(LineSeg rgnContact, out IList<int> indicesContact)
        {
            var polyToAdjust = GetPolyline();
            indicesContact = new List<int>();
            if (rgnContact.Length == 0 || polyToAdjust == null) return polyToAdjust;

            var ptsToApply = new[] { rgnContact.Org, rgnContact.Dest };
            // Sorting by closest vertex index makes i == 0 the contact nearer the polyline start.
            ptsToApply = ptsToApply.OrderBy(pt => polyToAdjust.GetClosestIndex(pt)).ToArray();
            for (int i = 0; i < ptsToApply.Length; i++)
            {
                var ind = polyToAdjust.GetClosestIndex(ptsToApply[i]);
                indicesContact.Add(ind);
                // i == 0 passes sidePositive = false, so only vertices with index ≤ ind move.
                polyToAdjust = DistributeDeformationInHalf(polyToAdjust, ind,
                    ptsToApply[i] - polyToAdjust[ind], i == 0 ? false : true);
            }
            return SinkContactRegion(polyToAdjust, rgnContact);
        }

        /// <summary>
        /// Delegates to PolylineDeformer; indicesContact receives the two vertex indices it chose,
        /// or stays empty when the polyline is returned unchanged.
        /// </summary>
        internal IPolyline2 GetPolylineAdjustedToContactRegion_LingualBuccal(LineSeg rgnContact, out IList<int> indicesContact, double ratioTrim = 0, bool flagFlatInEdentulous = true)
        {
            var polyToAdjust = GetPolyline();
            indicesContact = new List<int>();
            // With no contact and flat edentulous mode off, a contact is made between the vertices
            // at 40% and 60% of the count; e.g. 100 vertices give indices 40 and 60.
            if (!flagFlatInEdentulous && rgnContact.Length == 0 && polyToAdjust != null)
                rgnContact = new LineSeg(polyToAdjust[Convert.ToInt32(0.4 * polyToAdjust.Count)], polyToAdjust[Convert.ToInt32(0.6 * polyToAdjust.Count)]);

            if (rgnContact.Length == 0 || polyToAdjust == null)
                return polyToAdjust;

            PolylineDeformer deformer = new PolylineDeformer(polyToAdjust, rgnContact);
            indicesContact = deformer.IndicesAndDeformation.Select(tpl => tpl.Item1).ToList();

            return deformer.GetDeformedPolyline(ratioTrim);
        }

        /// <summary>
        /// Replaces the vertices strictly between the two contact indices with evenly spaced points
        /// on the contact segment, and the contact vertices themselves with its endpoints.
        /// </summary>
        private IPolyline2 SinkContactRegion(IPolyline2 polyCurr, LineSeg rgnContact)
        {
            var indsContact = new[] { polyCurr.GetClosestIndex(rgnContact.Org), polyCurr.GetClosestIndex(rgnContact.Dest) };
            double rankDiff = indsContact[1] - indsContact[0];
            List<HVector> ptsRes = new List<HVector>();
            for (int i = 0; i < polyCurr.Count; i++)
            {
                // The product is negative strictly between the indices, zero at either index and
                // positive outside; e.g. indices 10 and 20 with i = 15 give −25 and ratio 0.5, the
                // midpoint.
                var flag = (i - indsContact[0]) * (i - indsContact[1]);
                if (flag < 0)
                    ptsRes.Add(rgnContact.Org + (i - indsContact[0]) / rankDiff * (rgnContact.Dest - rgnContact.Org));
                else if (flag == 0)
                    ptsRes.Add(i == indsContact[0] ? rgnContact.Org : rgnContact.Dest);
                else
                    ptsRes.Add(polyCurr[i]);
            }

            // The bounding box comes from the input polyline, not from the moved points.
            PolylineFactory fctPlyline = new PolylineFactory(new BoundingBox(polyCurr), 0);
            fctPlyline.AddStrip(ptsRes);
            var plines = fctPlyline.Close();
            return plines[0];
        }

        /// <summary>
        /// Adds vecDeform to each vertex scaled by its Gaussian weight around indTarget, which
        /// moves indTarget by the full vector (weight 1).
        /// </summary>
        internal static IPolyline2 DistributeDeformation(IPolyline2 polyOrg, int indTarget, HVector vecDeform)
        {
            List<HVector> ptsRes = new List<HVector>();
            // Spread grows with the vertex count: 100 vertices give 7.5, so vertices 52.5 or more
            // indices away (7 × 7.5) do not move.
            var varGaussFunc = RatioEffectVariance * polyOrg.Count;
            for (int i = 0; i < polyOrg.Count; i++)
            {
                var ratioVec = GetGaussianDistributionRatio(i, indTarget, varGaussFunc);
                ptsRes.Add(polyOrg[i] + (ratioVec * vecDeform));
            }

            PolylineFactory fctPlyline = new PolylineFactory(new BoundingBox(ptsRes), 0);
            fctPlyline.AddStrip(ptsRes);
            return fctPlyline.Close()[0];
        }

        /// <summary>
        /// Same falloff as DistributeDeformation, applied only on one side of indTarget plus
        /// indTarget itself.
        /// </summary>
        internal static IPolyline2 DistributeDeformationInHalf(IPolyline2 polyOrg, int indTarget, HVector vecDeform, bool sidePositive = true)
        {
            List<HVector> ptsRes = new List<HVector>();
            var varGaussFunc = RatioEffectVariance * polyOrg.Count;
            for (int i = 0; i < polyOrg.Count; i++)
            {
                double ratioVec = 0;
                // Parsed as ((i > indTarget) == sidePositive) || i == indTarget: true selects i ≥
                // indTarget, false selects i ≤ indTarget.
                if (i > indTarget == sidePositive || i == indTarget)
                    ratioVec = GetGaussianDistributionRatio(i, indTarget, varGaussFunc);
                ptsRes.Add(polyOrg[i] + (ratioVec * vecDeform));
            }

            PolylineFactory fctPlyline = new PolylineFactory(new BoundingBox(ptsRes), 0);
            fctPlyline.AddStrip(ptsRes);
            return fctPlyline.Close()[0];
        }

        internal static double RatioEffectVariance = 0.075;
        internal static double MultiplierOnVarEffectRange = 7;
        /// <summary>
        /// Returns exp(−d² / (2·variance²)), with d the index distance, so the variance argument
        /// acts as the standard deviation; it is zero from MultiplierOnVarEffectRange spreads out.
        /// </summary>
        internal static double GetGaussianDistributionRatio(int indCurr, int indDeformCenter, double variance)
        {
            if (Math.Abs(indCurr - indDeformCenter) >= MultiplierOnVarEffectRange * variance)
                return 0;

            // E.g. d = 7.5 and variance 7.5 give e^−0.5 ≈ 0.61.
            return Math.Pow(Math.E, -Math.Pow(indCurr - indDeformCenter, 2) / 2 / variance / variance);
        }

        /// <summary>
        /// Transforms the plane's normal and one of its points, then rebuilds the plane with its
        /// constant set to normal·point.
        /// </summary>
        internal static Plane TransformPlaneWithXForm(Plane plnOrg, XForm matToApply)
        {
            var vecNormal = matToApply * plnOrg.Normal;
            var ptOnPlane = matToApply * plnOrg.PointOnPlane;
            // The fourth component becomes the plane constant, so the point still satisfies the
            // equation after transformation.
            vecNormal.W = vecNormal.X * ptOnPlane.X + vecNormal.Y * ptOnPlane.Y + vecNormal.Z * ptOnPlane.Z;
            return new Plane((double[])vecNormal);
        }

        /// <summary>
        /// Clips the curve where it meets the base plane in the z = 0 equation plane.
        /// </summary>
        private void SetBasePlaneAndRangeOfX(Plane plnBase)
        {
            var plnInEq = TransformPlaneWithXForm(plnBase, MatrixFromOrgToEq);
            // A plane whose normal is almost along the local z axis is parallel to the curve's
            // plane and does not cut it in a line, so no crossing exists.
            if (Math.Abs(Math.Abs(plnInEq.Normal.Dot(new HVector(0, 0, 1, 1))) - 1) < Precision)
                throw new ArgumentException("[ PlateauBuilder: Bad BasePlane is assigned ]");

            // Writing the plane's trace at z = 0 as A·x + B·y = D, substituting y = (D − A·x)/B
            // into the curve gives A·x² + (B + A/B)·x + (C − D/B) = 0; this needs the plane's B
            // nonzero.
            var eqShifted = new QuadraticEq(eqOrg.A, eqOrg.B + plnInEq.A / plnInEq.B, eqOrg.C - plnInEq.D / plnInEq.B);
            var roots = eqShifted.GetRoots(0);
            RangeOfX = new double[] { roots.Item1, roots.Item2 };
        }

        /// <summary>
        /// Deforms a sampled curve so that a vertex near each end of a contact segment meets it,
        /// with the span between lying on the segment.
        /// </summary>
        internal struct PolylineDeformer
        {
            IPolyline2 polyOrg;
            public Tuple<int, HVector>[] IndicesAndDeformation { get; }

            HVector peakPoly;
            LineSeg segPolyBase;
            LineSeg contactsDeform;
            /// <summary>
            /// In a struct constructor every field must be assigned before an instance method is
            /// called, hence the placeholder values set before SetIndicesAndDeformation.
            /// </summary>
            public PolylineDeformer(IPolyline2 polyGiven, LineSeg contactGiven)
            {
                polyOrg = polyGiven;
                segPolyBase = new LineSeg(polyOrg[0], polyOrg.Last());
                peakPoly = polyOrg[polyOrg.Count / 2];
                contactsDeform = new LineSeg(new HVector(), new HVector());

                IndicesAndDeformation = null;
                IndicesAndDeformation = SetIndicesAndDeformation(contactGiven);
            }

            /// <summary>
            /// Orients the contact along the polyline, then pairs its start with the start side and
            /// its end with the end side.
            /// </summary>
            internal Tuple<int, HVector>[] SetIndicesAndDeformation(LineSeg rgnContact)
            {
                var polylines = DividePolylineInHalves();
                SetContacts(rgnContact);
                var res = new Tuple<int, HVector>[2];
                for (int i = 0; i < 2; i++)
                {
                    var nSide = (BaseGenerator.BoundarySide)i;
                    var ptCurr = i == 0 ? contactsDeform.Org : contactsDeform.Dest;
                    res[i] = AssessDeformationPosAndAmount(ptCurr, nSide);
                }
                return res;
            }

            internal Tuple<int, HVector> AssessDeformationPosAndAmount(HVector ptContact, BaseGenerator.BoundarySide nSide)
            {
                // Side 0 searches inward from the first vertex, any other side from the last
                // vertex.
                var indBase = (nSide == 0 ? 0 : polyOrg.Count - 1);
                var sense = (nSide == 0 ? 1 : -1);
                var distToBase = segPolyBase.UnderlyingLine.DistanceTo(ptContact);
                var ind = indBase;
                // Walks at most to the middle and stops at the first vertex farther from the base
                // line than the contact, keeping the vertex nearest the contact so far; e.g. 100
                // vertices on the end side check indices 98 down to 50.
                for (int i = 1; i < polyOrg.Count / 2; i++)
                {
                    int j = indBase + (sense * i);
                    HVector ptCurr = polyOrg[j];
                    if (distToBase < segPolyBase.UnderlyingLine.DistanceTo(ptCurr))
                        break;
                    if ((ptContact - polyOrg[ind]).Length > (ptContact - ptCurr).Length)
                        ind = j;
                }
                return Tuple.Create(ind, (ptContact - polyOrg[ind]));
            }

            /// <summary>
            /// The first Count/2 vertices go low, the rest high; 5 vertices split 2 and 3.
            /// </summary>
            private IPolyline2[] DividePolylineInHalves()
            {
                var ptsLow = new List<HVector>();
                var ptsHigh = new List<HVector>();
                for (int i = 0; i < polyOrg.Count; i++)
                {
                    if (i < polyOrg.Count / 2)
                        ptsLow.Add(polyOrg[i]);
                    else
                        ptsHigh.Add(polyOrg[i]);
                }

                return new[] { ptsLow, ptsHigh }.Select(pts => BuildPolylineFromPts(pts)).ToArray();
            }

            /// <summary>
            /// Reverses the contact when it points against the first-to-last direction of the
            /// polyline, so Org is the contact end nearer the start.
            /// </summary>
            private void SetContacts(LineSeg rgnContact)
            {
                var vecNormalCheck = (polyOrg.Last() - polyOrg[0]).Normal;
                if (vecNormalCheck.Dot(rgnContact.Direction) < 0)
                    rgnContact.Reverse();
                contactsDeform = new LineSeg(rgnContact.Org, rgnContact.Dest);
            }

            /// <summary>
            /// Keeps both end vertices fixed, moves outer vertices by the Gaussian of the nearer
            /// contact, and spaces inner vertices evenly along the contact segment.
            /// </summary>
            IList<HVector> GetDeformedPoints()
            {
                var ptsCurr = new HVector[polyOrg.Count];
                // Each side's spread is its distance to the end divided by 7 × 1.2, so the cutoff
                // (7 spreads) falls short of the end vertex; e.g. contact index 42 gives spread 5
                // and a 35-vertex reach.
                var varGaussFunc = new double[] { IndicesAndDeformation[0].Item1, polyOrg.Count - 1 - IndicesAndDeformation[1].Item1 };
                varGaussFunc = varGaussFunc.Select(val => val / MultiplierOnVarEffectRange / 1.2).ToArray();

                for (int i = 0; i < polyOrg.Count; i++)
                {
                    if (i == 0 || i == polyOrg.Count - 1)
                        ptsCurr[i] = polyOrg[i];
                    else if ((i - IndicesAndDeformation.First().Item1) * (i - IndicesAndDeformation.Last().Item1) >= 0)
                    {
                        // At a contact index the weight is 1, so that vertex lands exactly on the
                        // contact endpoint.
                        var indLocal = i < IndicesAndDeformation.Last().Item1 ? 0 : 1;
                        var ratioVec = GetGaussianDistributionRatio(i, IndicesAndDeformation[indLocal].Item1, varGaussFunc[indLocal]);
                        ptsCurr[i] = polyOrg[i] + (ratioVec * IndicesAndDeformation[indLocal].Item2);
                    }
                    else
                    {
                        // E.g. contact indices 40 and 60 with i = 50 give 0.5, the contact
                        // midpoint.
                        var ratioPos = Convert.ToDouble(i - IndicesAndDeformation.First().Item1)
                            / Convert.ToDouble(IndicesAndDeformation.Last().Item1 - IndicesAndDeformation.First().Item1);
                        ptsCurr[i] = contactsDeform.Org + (ratioPos * contactsDeform.Length * contactsDeform.Direction);
                    }
                }

                return ptsCurr;
            }

            /// <summary>
            /// Projects the vertices outside two pull-in indices onto the line through each pull-in
            /// vertex and its foot on the first-to-last chord, which turns both flanks into
            /// straight walls.
            /// </summary>
            IList<HVector> StraightenEdgesFromDeformedPoints(IList<HVector> polyCurr, double ratioTrim)
            {
                var ptsCurr = polyCurr.ToArray();
                // ratioTrim 0 gives indices 0 and Count−1, so nothing changes; 1 gives the contact
                // indices; e.g. contacts 40 and 60, Count 101, ratio 0.5 give 20 and 80.
                var indPullInRequired = new[] {
                    Convert.ToInt32(ratioTrim * IndicesAndDeformation.First().Item1),
                    Convert.ToInt32(ratioTrim * IndicesAndDeformation.Last().Item1 + (1 - ratioTrim) * (polyCurr.Count - 1)) };
                var segFlat = new LineSeg(polyCurr.First(), polyCurr.Last());
                var lsContacts = new LineSeg[indPullInRequired.Length];
                for (int i = 0; i < indPullInRequired.Length; i++)
                {
                    var ind = indPullInRequired[i];
                    var ptRef = polyCurr[ind];
                    var vecProjOnContact = ptRef - segFlat.Org;
                    var vecProjPt = segFlat.Org + vecProjOnContact.Dot(segFlat.Direction) * segFlat.Direction;
                    lsContacts[i] = new LineSeg(ptRef, vecProjPt);
                }

                for (int i = 0; i < polyCurr.Count; i++)
                {
                    var ptCurr = ptsCurr[i];

                    var lsCurr = lsContacts.First();
                    // Vertices between or on the pull-in indices keep their deformed position.
                    if ((i - indPullInRequired.First()) * (i - indPullInRequired.Last()) <= 0)
                        continue;

                    if (i > indPullInRequired.Last())
                        lsCurr = lsContacts.Last();

                    // Orthogonal projection onto the wall line, keeping each vertex's height and
                    // dropping its sideways offset.
                    ptsCurr[i] = lsCurr.Org + (ptCurr - lsCurr.Org).Dot(lsCurr.Direction) * lsCurr.Direction;
                }

                return ptsCurr;
            }

            public IPolyline2 GetDeformedPolyline(double ratioTrim = 0)
            {
                // A ratioTrim outside [0, 1] is treated as 0, which skips straightening.
                return BuildPolylineFromPts(StraightenEdgesFromDeformedPoints(GetDeformedPoints(), (ratioTrim >= 0 && ratioTrim <= 1 ? ratioTrim : 0)));
            }

            /// <summary>
            /// Scales every vertex's perpendicular distance from the first-to-last base line so the
            /// middle vertex reaches heightTarget; e.g. height 2 and target 3 scale by 1.5. The
            /// middle vertex must lie off the base line.
            /// </summary>
            internal IPolyline2 AdjustPolylineHeightTo(double heightTarget)
            {
                var heightOrg = segPolyBase.UnderlyingLine.DistanceTo(peakPoly);
                var ratioHeight = heightTarget / heightOrg;
                List<HVector> ptsRes = new List<HVector>();
                for (int i = 0; i < polyOrg.Count; i++)
                    ptsRes.Add(AdjustHeightWithRatio(i, ratioHeight));
                return BuildPolylineFromPts(ptsRes);
            }

            /// <summary>
            /// Splits the offset from the base start into along-base and perpendicular parts and
            /// scales only the perpendicular part.
            /// </summary>
            HVector AdjustHeightWithRatio(int indPt, double ratioGiven)
            {
                var vecFromOrg = polyOrg[indPt] - segPolyBase.Org;
                var vecProjOnDir = segPolyBase.Direction.Dot(vecFromOrg) * segPolyBase.Direction;
                var vecCascade = vecFromOrg - vecProjOnDir;
                return segPolyBase.Org + vecProjOnDir + ratioGiven * vecCascade;
            }

        }
    }
}
