/*
 * Fits a general quadric to surface points by least squares and reinterprets it as an elliptical
 * cylinder. The result is an axis, two cross-section directions, radii R0 and R1, and a transform
 * R with a point aPt on the axis. AccumulateData adds points to the normal equations and
 * DetachData removes them, so a caller can change the point set and call SetParameters again.
 * SetParameters throws on a singular system; otherwise it solves, picks the axis among the
 * eigenvectors, rescales, finds the offset and builds R. The point-set constructor then scores the
 * fit by its mean absolute field value.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace BrileDor.MathLib.ImplicitFunc
{
    public class EllipticalCylinderEquation : AbstractScalarField
    {
        public XForm R { get; private set; }
        private double a, b, c, d, e, f, g, h, i, j;
        private float avgError;
        /// <summary>
        /// The field X is the accumulated right-hand side; the local of the same name in
        /// SetParameters holds the solution.
        /// </summary>
        private Matrix co;
        private Matrix X;
        public HVector Axis { get; private set; }
        public HVector Dir0 { get; private set; }
        public HVector Dir1 { get; private set; }
        public Point3D aPt { get; private set; }
        public double ratio { get; private set; }

        public double R0 { get; private set; }
        public double R1 { get; private set; }

        private bool goodQuality = true;

        /// <summary>
        /// Starts with empty normal equations and zero directions. R stays null until SetParameters
        /// gets past its early returns.
        /// </summary>
        public EllipticalCylinderEquation()
            : base(new BoundingBox())
        {
            co = new Matrix(9, 9);
            X = new Matrix(9, 1);

            Axis = new HVector(0, 0, 0, 0);
            Dir0 = new HVector(0, 0, 0, 0);
            Dir1 = new HVector(0, 0, 0, 0);
            aPt = new Point3D(0.0, 0.0, 0.0);
        }

        public EllipticalCylinderEquation(ICollection<HVector> surfacePts)
            : this()
        {
            foreach (HVector pt in surfacePts)
            {
                AccumulateData(pt);
                Domain.AddPoint(pt);
            }

            SetParameters(surfacePts);
            avgError = GetAvgError(surfacePts);
            // The fit is accepted when the mean residual is under 5% of the smaller radius; R0 = 2
            // and R1 = 4 give 0.1. After an early return the radii stay 0 and the test fails.
            GoodQuality = AvgError < Math.Min(R0, R1) * 0.05;
        }

        public double AvgError { get { return avgError; } }

        private float GetAvgError(IEnumerable<HVector> surfacePts)
        {
            if (!GoodQuality)
                return Single.MaxValue;
            int cnt = 0;
            float distance = 0.0f;
            foreach (HVector pt in surfacePts)
            {
                distance += (float)Math.Abs(GetValue(pt));
                ++cnt;
            }
            return distance / cnt;
        }

        internal void SetParameters(ICollection<HVector> surfacePts)
        {
            // Only an exactly zero determinant throws; a nearly singular matrix still goes on to
            // the inverse.
            if (co.GetDeterminat() == 0)
                throw new InvalidOperationException("Cannot get approximation");

            Matrix X = co.GetInverse() * this.X;
            // Negating all ten terms leaves the zero set unchanged and makes a + b + c positive.
            bool flipSigns = (X[0, 0] + X[1, 0] + X[2, 0]) <= 0;
            a = flipSigns ? (-X[0, 0]) : (X[0, 0]);
            b = flipSigns ? (-X[1, 0]) : (X[1, 0]);
            c = flipSigns ? (-X[2, 0]) : (X[2, 0]);
            d = flipSigns ? (-X[3, 0]) : (X[3, 0]);
            e = flipSigns ? (-X[4, 0]) : (X[4, 0]);
            f = flipSigns ? (-X[5, 0]) : (X[5, 0]);
            g = flipSigns ? (-X[6, 0]) : (X[6, 0]);
            h = flipSigns ? (-X[7, 0]) : (X[7, 0]);
            i = flipSigns ? (-X[8, 0]) : (X[8, 0]);
            j = flipSigns ? (-1.0) : (1.0);

            Matrix A = new Matrix(3, 3);
            A[0, 0] = a; A[0, 1] = A[1, 0] = d; A[0, 2] = A[2, 0] = f;
            A[1, 1] = b; A[1, 2] = A[2, 1] = e; A[2, 2] = c;
            Eigen eig = new Eigen(A);

            // Of eigenvalues 0 and 2, the one smaller in magnitude relative to eigenvalue 1 gives
            // the axis, since a cylinder's quadratic part vanishes along its axis. For values 4, 1
            // and 0.001, 4 > 0.001, so eigenvector 2 (negated) becomes the axis and ratio =
            // sqrt(1/4) = 0.5.
            if (Math.Abs(eig.EigenValues[0] / eig.EigenValues[1]) > Math.Abs(eig.EigenValues[2] / eig.EigenValues[1]))
            {
                ratio = Math.Sqrt(eig.EigenValues[1] / eig.EigenValues[0]);
                Dir0 = eig.EigenVectors[1];
                Dir1 = eig.EigenVectors[0];
                Axis = -eig.EigenVectors[2];
            }
            else
            {
                ratio = Math.Sqrt(eig.EigenValues[1] / eig.EigenValues[2]);
                Dir0 = eig.EigenVectors[1];
                Dir1 = eig.EigenVectors[2];
                Axis = eig.EigenVectors[0];
            }
            // Eigenvalues of opposite sign make ratio NaN. Incrementing j lets the - 1 in GetValue
            // cancel, so GetValue still returns the fitted quadric.
            if (Double.IsNaN(ratio))
            {
                ++j;
                GoodQuality = false;
                return;
            }

            // p, q and r are the diagonal of Dir0 Dir0 transpose plus Dir1 Dir1 transpose over
            // ratio squared. Dividing them by a, b and c gives three scale estimates, and the
            // closest two are averaged.
            double p = Dir0.X * Dir0.X + Dir1.X * Dir1.X / (ratio * ratio);
            double q = Dir0.Y * Dir0.Y + Dir1.Y * Dir1.Y / (ratio * ratio);
            double r = Dir0.Z * Dir0.Z + Dir1.Z * Dir1.Z / (ratio * ratio);
            double[] coefs = { p / a, q / b, r / c };
            Array.Sort(coefs);
            double coef = Math.Abs(coefs[1] - coefs[0]) < Math.Abs(coefs[1] - coefs[2]) ? (coefs[1] + coefs[0]) / 2.0 : (coefs[1] + coefs[2]) / 2.0;
            a *= coef;
            b *= coef;
            c *= coef;
            d *= coef;
            e *= coef;
            f *= coef;
            g *= coef;
            h *= coef;
            i *= coef;
            j *= coef;

            {
                Matrix AA = new Matrix(2, 2);
                AA[0, 0] = Dir0.X; AA[0, 1] = Dir1.X / (ratio * ratio);
                AA[1, 0] = Dir0.Y; AA[1, 1] = Dir1.Y / (ratio * ratio);
                // The XY, YZ and ZX coordinate pairs each give a 2x2 system for the offset in Dir0
                // and Dir1 terms. The system with the largest absolute determinant is solved,
                // which avoids a near-singular pair when the axis lies close to a coordinate axis.
                double det_A = Math.Abs(AA.GetDeterminat());

                Matrix AA1 = new Matrix(2, 2);
                AA1[0, 0] = Dir0.Y; AA1[0, 1] = Dir1.Y / (ratio * ratio);
                AA1[1, 0] = Dir0.Z; AA1[1, 1] = Dir1.Z / (ratio * ratio);
                double det_A1 = Math.Abs(AA1.GetDeterminat());

                Matrix AA2 = new Matrix(2, 2);
                AA2[0, 0] = Dir0.Z; AA2[0, 1] = Dir1.Z / (ratio * ratio);
                AA2[1, 0] = Dir0.X; AA2[1, 1] = Dir1.X / (ratio * ratio);
                double det_A2 = Math.Abs(AA2.GetDeterminat());

                var max = Enumerable.Max(new[] { det_A, det_A1, det_A2 });
                Matrix B = new Matrix(2, 1);
                if (det_A == max)
                {
                    B[0, 0] = g;
                    B[1, 0] = h;
                    B = AA.GetInverse() * B;
                }
                else if (det_A1 == max)
                {
                    B[0, 0] = h;
                    B[1, 0] = i;
                    B = AA1.GetInverse() * B;
                }
                else
                {
                    B[0, 0] = i;
                    B[1, 0] = g;
                    B = AA2.GetInverse() * B;
                }


                // Negative values are clamped to 0 before the square root, so NaN comes only from
                // NaN inputs.
                double r0 = Math.Sqrt(Math.Max(0.0, B[0, 0] * B[0, 0] + B[1, 0] * B[1, 0] / (ratio * ratio) - j));
                if (Double.IsNaN(r0))
                {
                    GoodQuality = false;

                    ++j;
                    return;
                }
                R0 = r0;

                R1 = R0 * ratio;

                // After everything is divided by R0 squared, j is incremented to offset the - 1 in
                // GetValue.
                a /= R0 * R0;
                b /= R0 * R0;
                c /= R0 * R0;
                d /= R0 * R0;
                e /= R0 * R0;
                f /= R0 * R0;
                g /= R0 * R0;
                h /= R0 * R0;
                i /= R0 * R0;
                j /= R0 * R0;
                j++;

                R = new XForm();
                // The rows of R are Dir0, Dir1 and Axis, and B supplies the first two translation
                // entries.
                R[0, 0] = Dir0.X; R[0, 1] = Dir0.Y; R[0, 2] = Dir0.Z;
                R[1, 0] = Dir1.X; R[1, 1] = Dir1.Y; R[1, 2] = Dir1.Z;
                R[2, 0] = Axis.X; R[2, 1] = Axis.Y; R[2, 2] = Axis.Z;
                R[0, 3] = B[0, 0];
                R[1, 3] = B[1, 0];
                // The third translation component is chosen so the offset is perpendicular to the
                // axis. It divides by Axis.Z. For an axis in the XY plane any value gives the same
                // axis line, so 0 is used.
                R[2, 3] = Axis.Z != 0 ? -(Axis.X * B[0, 0] + Axis.Y * B[1, 0]) / Axis.Z : 0.0;

                // After inversion, the translation is replaced by PointOnLine2 of the line through
                // it along Axis, and aPt keeps that same point.
                R = R.GetInverse();
                aPt = new Line(R.Translation, Axis).PointOnLine2;
                R.Translation = (HVector)aPt;
            }
        }

        /// <summary>
        /// Adds one point to the least-squares system AA·x = -1: co gains AA times AA transpose and
        /// X loses AA.
        /// </summary>
        internal void AccumulateData(HVector pt)
        {
            double[] AA = new double[9];
            AA[0] = pt.X * pt.X;
            AA[1] = pt.Y * pt.Y;
            AA[2] = pt.Z * pt.Z;
            AA[3] = 2 * pt.X * pt.Y;
            AA[4] = 2 * pt.Y * pt.Z;
            AA[5] = 2 * pt.Z * pt.X;
            AA[6] = 2 * pt.X;
            AA[7] = 2 * pt.Y;
            AA[8] = 2 * pt.Z;
            for (uint i = 0; i < 9; i++)
            {
                for (uint j = 0; j < 9; j++)
                    co[i, j] += AA[j] * AA[i];
                X[i, 0] -= AA[i];
            }
        }
        /// <summary>
        /// Subtracts exactly what AccumulateData adds for the same point, so adding and then
        /// detaching a point restores co and X up to rounding.
        /// </summary>
        internal void DetachData(HVector surfacePt)
        {
            double[] AA = new double[9];
            AA[0] = surfacePt.X * surfacePt.X;
            AA[1] = surfacePt.Y * surfacePt.Y;
            AA[2] = surfacePt.Z * surfacePt.Z;
            AA[3] = 2 * surfacePt.X * surfacePt.Y;
            AA[4] = 2 * surfacePt.Y * surfacePt.Z;
            AA[5] = 2 * surfacePt.Z * surfacePt.X;
            AA[6] = 2 * surfacePt.X;
            AA[7] = 2 * surfacePt.Y;
            AA[8] = 2 * surfacePt.Z;
            for (uint i = 0; i < 9; i++)
            {
                for (uint j = 0; j < 9; j++)
                    co[i, j] -= AA[j] * AA[i];
                X[i, 0] += AA[i];
            }
        }

        public override double GetValue(Point3D pos)
        {
            // The cross and linear terms carry the same factor 2 used in AccumulateData.
            return a * pos.X * pos.X + b * pos.Y * pos.Y + c * pos.Z * pos.Z +
                   2 * d * pos.X * pos.Y + 2 * e * pos.Y * pos.Z + 2 * f * pos.Z * pos.X +
                   2 * g * pos.X + 2 * h * pos.Y + 2 * i * pos.Z + j - 1;
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        public override bool GoodQuality { get { return goodQuality; } protected set { goodQuality = value; } }
    }
}
