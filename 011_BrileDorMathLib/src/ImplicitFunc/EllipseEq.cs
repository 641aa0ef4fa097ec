/*
 * Fits a general quadric, with its constant term fixed at 1, to surface samples by least squares,
 * then recasts it as an ellipsoid given by a transform R and three radii. The constructor feeds
 * each sample through AddData into the normal equations co and XX. It then calls SetParameters to
 * solve and rescale, and finally takes the mean absolute field value over the same samples. When
 * the fitted shape has no real form of this kind, SetParameters clears GoodQuality and returns
 * early. GetAvgError then returns the float maximum, so the final quality test also fails.
 */
using System;
using System.Collections.Generic;


namespace BrileDor.MathLib.ImplicitFunc
{
    public class EllipseEq : AbstractScalarField
    {
        /// <summary>
        /// Normal-equation matrix and right-hand side for the nine unknowns a to i. They accumulate
        /// across AddData calls and are read only by SetParameters.
        /// </summary>
        private readonly Matrix co = new Matrix(9, 9);
        private readonly Matrix XX = new Matrix(9, 1);

        private double a, b, c, d, e, f, g, h, i, j;
        private readonly float avgError;
        private bool goodQuality = true;

        /// <param name="samples">points on surface</param>
        public EllipseEq(ICollection<HVector> samples)
            : base(new BoundingBox())
        {
            foreach (HVector t in samples)
            {
                AddData(t);
                Domain.AddPoint(t);
            }

            SetParameters();

            avgError = GetAvgError(samples);
            // The fit is accepted when the mean residual is below one thousandth of the radius
            // sum; radii 10, 5 and 5 give a threshold of 0.02. After an early return in
            // SetParameters the radii stay 0, so the threshold is 0 and the test fails.
            this.GoodQuality = avgError < 0.001 * (R0 + R1 + R2);
        }

        private void SetParameters()
        {
            Matrix X = co.GetInverse() * XX;
            // Negating all ten terms, including the fixed constant j, leaves the zero set
            // unchanged. Doing so when a + b + c is not positive makes that sum positive.
            bool flipSigns = (X[0, 0] + X[1, 0] + X[2, 0]) <= 0;
            a = flipSigns ? (-X[0, 0]) : X[0, 0];
            b = flipSigns ? (-X[1, 0]) : X[1, 0];
            c = flipSigns ? (-X[2, 0]) : X[2, 0];
            d = flipSigns ? (-X[3, 0]) : X[3, 0];
            e = flipSigns ? (-X[4, 0]) : X[4, 0];
            f = flipSigns ? (-X[5, 0]) : X[5, 0];
            g = flipSigns ? (-X[6, 0]) : X[6, 0];
            h = flipSigns ? (-X[7, 0]) : X[7, 0];
            i = flipSigns ? (-X[8, 0]) : X[8, 0];
            j = flipSigns ? (-1.0) : 1.0;

            Matrix A = new Matrix(3, 3);
            A[0, 0] = a; 
            A[0, 1] = A[1, 0] = d; 
            A[0, 2] = A[2, 0] = f;
            A[1, 1] = b; 
            A[1, 2] = A[2, 1] = e; 
            A[2, 2] = c;
            Eigen eig = new Eigen(A);

            // A ratio becomes NaN when the two eigenvalues differ in sign or when it is 0/0.
            double ratio_1 = Math.Sqrt(eig.EigenValues[2] / eig.EigenValues[1]);
            double ratio_2 = Math.Sqrt(eig.EigenValues[2] / eig.EigenValues[0]);

            if (Double.IsNaN(ratio_1) || Double.IsNaN(ratio_2))
            {
                GoodQuality = false;
                return;
            }
            
            R = new XForm();
            R.SetDir(eig.EigenVectors[2], eig.EigenVectors[1], eig.EigenVectors[0]);

            // Each coef_k is a diagonal entry of R times diag(1, 1/ratio_1 squared, 1/ratio_2
            // squared) times R transpose. Dividing these by the fitted a, b and c gives three
            // scale estimates.
            double coef_0 = R[0, 0] * R[0, 0] + R[0, 1] * R[0, 1] / (ratio_1 * ratio_1) + R[0, 2] * R[0, 2] / (ratio_2 * ratio_2);
            double coef_1 = R[1, 0] * R[1, 0] + R[1, 1] * R[1, 1] / (ratio_1 * ratio_1) + R[1, 2] * R[1, 2] / (ratio_2 * ratio_2);
            double coef_2 = R[2, 0] * R[2, 0] + R[2, 1] * R[2, 1] / (ratio_1 * ratio_1) + R[2, 2] * R[2, 2] / (ratio_2 * ratio_2);
            double[] coefs = {coef_0 / a, coef_1 / b, coef_2 / c} ;
            Array.Sort(coefs);
            // The two closest of the sorted estimates are averaged: 0.9, 1.0 and 1.3 give gaps of
            // 0.1 and 0.3, so coef = 0.95. Scaling all ten terms alike keeps the zero set.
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

            // Solves the weighted R entries against the linear terms g, h and i for an offset t.
            // That offset becomes the translation of R's inverse before R is rebuilt from it.
            HVector t = new HVector();
            {
                Matrix A11 = new Matrix(3, 3);
                    A11[0, 0] = R[0, 0];
                    A11[0, 1] = R[0, 1] / (ratio_1 * ratio_1);
                    A11[0, 2] = R[0, 2] / (ratio_2 * ratio_2);

                Matrix b11 = new Matrix(3, 1);
                    b11[0, 0] = g;
                    A11[1, 0] = R[1, 0];
                    A11[1, 1] = R[1, 1] / (ratio_1 * ratio_1);
                    A11[1, 2] = R[1, 2] / (ratio_2 * ratio_2);
                    b11[1, 0] = h;
                    A11[2, 0] = R[2, 0];
                    A11[2, 1] = R[2, 1] / (ratio_1 * ratio_1);
                    A11[2, 2] = R[2, 2] / (ratio_2 * ratio_2);
                    b11[2, 0] = i;

                b11 = A11.GetInverse() * b11;
                t = new HVector(b11[0, 0], b11[1, 0], b11[2, 0], 1);
            }

            XForm inverse = R.GetInverse();
            inverse.Translation = t;
            R = inverse.GetInverse();
            
            // A negative value here makes the root NaN, and the fit is rejected.
            double r = t.X * t.X + t.Y * t.Y / (ratio_1 * ratio_1) + t.Z * t.Z / (ratio_2 * ratio_2) - j;
            r = Math.Sqrt(r);
            if (Double.IsNaN(r))
            {
                GoodQuality = false;
                return;
            }
            R0 = r;
            R1 = R0 * ratio_1;
            R2 = R0 * ratio_2;

            // After everything is divided by R0 squared, the increment of j is cancelled by the -
            // 1 in GetValue. GetValue therefore returns the scaled quadric divided by R0 squared.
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
        }

        public override double GetValue(HVector Pt)
        {
            // The doubled cross and linear terms match the factors of 2 used in AddData.
            return a * Pt.X * Pt.X + b * Pt.Y * Pt.Y + c * Pt.Z * Pt.Z +
                   2 * d * Pt.X * Pt.Y + 2 * e * Pt.Y * Pt.Z + 2 * f * Pt.Z * Pt.X +
                   2 * g * Pt.X + 2 * h * Pt.Y + 2 * i * Pt.Z + j - 1;
        }

        public override bool GoodQuality { get { return goodQuality; } protected set { goodQuality = value; } }

        public override double GetValue(Point3D pos)
        {
            return GetValue((HVector)pos);
        }

        public XForm R { get; private set; } = new XForm();

        public double R0 { get; private set; }
        public double R1 { get; private set; }
        public double R2 { get; private set; }
        public double AvgError { get { return avgError; } }

        /// <summary>
        /// Adds one sample to the least-squares system AA·x = -1: co gains AA times AA transpose
        /// and XX loses AA.
        /// </summary>
        private void AddData(HVector pt)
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
                XX[i, 0] -= AA[i];
            }
        }

        /// <summary>
        /// Returns the float maximum if quality is already false; otherwise returns the mean
        /// absolute field value over the samples.
        /// </summary>
        private float GetAvgError(IEnumerable<HVector> surfacePts)
        {
            if (!GoodQuality)
                return Single.MaxValue;
            int cnt = 0;
            float distance = 0.0f;
            foreach(HVector pt in surfacePts)
            {
                distance += (float)Math.Abs(GetValue(pt));
                ++cnt;
            }
            return distance / cnt;
        }
    }
}
