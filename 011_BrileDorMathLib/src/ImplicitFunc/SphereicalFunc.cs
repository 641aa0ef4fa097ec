/*
 * Models a sphere as the implicit function "squared distance from the centre minus radius
 * squared", which is negative inside, zero on the surface and positive outside. Points are fitted
 * by linear least squares. AccumulateData adds each point's contribution to the 4x4 normal matrix
 * co and the right-hand side X, and DetachData subtracts it exactly. SetParameters then solves for
 * the centre and radius. The enumerable constructor runs all three steps and grades the fit, while
 * FunctionFactory drives them incrementally.
 */
using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    public class SphereicalFunc : AbstractScalarField
    {
        #region Private Fields
        private double a;
        private double b;
        private double c;
        private double radius;
        /// <summary>
        /// Only the enumerable constructor sets this; the parameterless path leaves it 0.
        /// </summary>
        private readonly float avgError;
        /// <summary>
        /// Holds the normal-equation sums. co[3,3] grows by one per point and doubles as the point
        /// count.
        /// </summary>
        internal Matrix co;
        internal Matrix X;
        #endregion

        private bool goodQuality = true;

        #region Constructors
        internal SphereicalFunc(double a, double b, double c, double r,
                 BoundingBox domain) : base(domain)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.radius = r;
            avgError = 0;
        }

        /// <summary>
        /// The centre and radius hold float.MaxValue until SetParameters runs.
        /// </summary>
        public SphereicalFunc() : this(float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue, new BoundingBox())
        {
            co = new Matrix(4, 4);
            X = new Matrix(4, 1);
        }

        public SphereicalFunc(IEnumerable<HVector> surfacePts) : this(float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue, new BoundingBox())
        {
            co = new Matrix(4, 4);
            X = new Matrix(4, 1);
            foreach (HVector e in surfacePts)
            {
                AccumulateData(e);
                Domain.AddPoint(e);
            }
            SetParameters();
            avgError = GetAvgError(surfacePts);
            // The mean absolute residual, in squared-distance units, must stay under a tenth of
            // the radius; radius 10 needs AvgError below 1. A NaN radius fails, because any
            // comparison with NaN is false.
            GoodQuality = AvgError < Radius * .1;
        }
        #endregion
        public double AvgError { get { return avgError; } }

        private float GetAvgError(IEnumerable<HVector> surfacePts)
        {
            // A NaN radius means no real sphere was found, so the error is reported as the largest
            // float.
            if (double.IsNaN(radius)) return float.MaxValue;
            int i = 0;
            float result = 0;
            foreach(HVector hVector in surfacePts)
            {
                result += (float)Math.Abs(GetValue(hVector));
                i++;
            }
            return result / i;
        }

        #region Methods for manipulation of function
        internal void SetParameters()
        {
            // Four unknowns need at least four points.
            if (co[3, 3] < 4)
            {
                throw new ArithmeticException();
            }
            // Solves for a, b, c and d = a^2+b^2+c^2-r^2, from rewriting the sphere as x^2+y^2+z^2
            // = 2ax+2by+2cz-d, which is linear in those unknowns.
            Matrix A = co.GetInverse() * X;
            a = A[0, 0];
            b = A[1, 0];
            c = A[2, 0];
            // Recovers r^2 = a^2+b^2+c^2-d. A negative value means no real sphere, so the radius
            // becomes NaN and the fit is marked poor; SetParameters never sets it back to good.
            double sqRad = A[0, 0] * A[0, 0] + A[1, 0] * A[1, 0] + A[2, 0] * A[2, 0] - A[3, 0];
            if (sqRad >= 0)
            {
                radius = Math.Sqrt(sqRad);
            }
            else
            {
                radius = double.NaN;
                GoodQuality = false;
            }
        }

        /// <summary>
        /// Each point contributes the row (2x, 2y, 2z, -1) against the target x^2+y^2+z^2. co gains
        /// row-transposed times row, and X gains row-transposed times the target.
        /// </summary>
        internal void AccumulateData(HVector surfacePt)
        {
            double x2y2z2 = surfacePt.X * surfacePt.X + surfacePt.Y * surfacePt.Y + surfacePt.Z * surfacePt.Z;
            co[0, 0] += 4 * surfacePt.X * surfacePt.X;
            co[0, 1] += 4 * surfacePt.Y * surfacePt.X;
            co[0, 2] += 4 * surfacePt.Z * surfacePt.X;
            co[0, 3] += -2 * surfacePt.X;
            X[0, 0] += 2 * surfacePt.X * x2y2z2;

            co[1, 0] += 4 * surfacePt.X * surfacePt.Y;
            co[1, 1] += 4 * surfacePt.Y * surfacePt.Y;
            co[1, 2] += 4 * surfacePt.Z * surfacePt.Y;
            co[1, 3] += -2 * surfacePt.Y;
            X[1, 0] += 2 * surfacePt.Y * x2y2z2;

            co[2, 0] += 4 * surfacePt.X * surfacePt.Z;
            co[2, 1] += 4 * surfacePt.Y * surfacePt.Z;
            co[2, 2] += 4 * surfacePt.Z * surfacePt.Z;
            co[2, 3] += -2 * surfacePt.Z;
            X[2, 0] += 2 * surfacePt.Z * x2y2z2;

            co[3, 0] += -2 * surfacePt.X;
            co[3, 1] += -2 * surfacePt.Y;
            co[3, 2] += -2 * surfacePt.Z;
            co[3, 3] += 1;
            X[3, 0] += -1 * x2y2z2;
        }

        /// <summary>
        /// Subtracts exactly what AccumulateData added for the same point, so accumulating and then
        /// detaching restores the sums. Call SetParameters afterwards to refresh the fit.
        /// </summary>
        internal void DetachData(HVector surfacePt)
        {
            double x2y2z2 = surfacePt.X * surfacePt.X + surfacePt.Y * surfacePt.Y + surfacePt.Z * surfacePt.Z;
            co[0, 0] -= 4 * surfacePt.X * surfacePt.X;
            co[0, 1] -= 4 * surfacePt.Y * surfacePt.X;
            co[0, 2] -= 4 * surfacePt.Z * surfacePt.X;
            co[0, 3] -= -2 * surfacePt.X;
            X[0, 0] -= 2 * surfacePt.X * x2y2z2;

            co[1, 0] -= 4 * surfacePt.X * surfacePt.Y;
            co[1, 1] -= 4 * surfacePt.Y * surfacePt.Y;
            co[1, 2] -= 4 * surfacePt.Z * surfacePt.Y;
            co[1, 3] -= -2 * surfacePt.Y;
            X[1, 0] -= 2 * surfacePt.Y * x2y2z2;

            co[2, 0] -= 4 * surfacePt.X * surfacePt.Z;
            co[2, 1] -= 4 * surfacePt.Y * surfacePt.Z;
            co[2, 2] -= 4 * surfacePt.Z * surfacePt.Z;
            co[2, 3] -= -2 * surfacePt.Z;
            X[2, 0] -= 2 * surfacePt.Z * x2y2z2;

            co[3, 0] -= -2 * surfacePt.X;
            co[3, 1] -= -2 * surfacePt.Y;
            co[3, 2] -= -2 * surfacePt.Z;
            co[3, 3] -= 1;
            X[3, 0] -= -1 * x2y2z2;
        }

        #endregion

        #region Methods for implicit function manipulation
        public double A
        {
            get
            {
                return a;
            }
        }
        public double B
        {
            get
            {
                return b;
            }
        }
        public double C
        {
            get
            {
                return c;
            }
        }
        public double Radius
        {
            get
            {
                return radius;
            }
        }
        public HVector Centre
        {
            get
            {
                return new HVector(a, b, c, 1);
            }
        }

        /// <summary>
        /// For example, centre (0,0,0), radius 2 and point (3,0,0) give 9 - 4 = 5, while a point on
        /// the sphere gives 0.
        /// </summary>
        public override double GetValue(Point3D pos)
        {
            return (pos.X - a) * (pos.X - a) +
                    (pos.Y - b) * (pos.Y - b) +
                    (pos.Z - c) * (pos.Z - c) -
                    Radius * Radius;
        }

        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }

        /// <summary>
        /// Stays true on the parameterless path unless SetParameters meets a negative r^2; the
        /// enumerable constructor assigns it from the error test.
        /// </summary>
        public override bool GoodQuality
        {
            get
            {
                return goodQuality;
            }
            protected set
            {
                goodQuality = value;
            }
        }
        #endregion
    }
}
