using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    /// <summary>
    /// Implicit Function representing a circle.
    /// Given a set of 2D points, it can reconstruct a circle that resembles these points
    /// </summary>
    public class CircleFunc : AbstractScalarField
    {
        /// <summary>
        /// The circle is (x-a)² + (y-b)² = r²; float.MaxValue as the radius marks a circle that is
        /// not yet fitted.
        /// </summary>
        double a, b, radius;
        private readonly float avgError;

        private bool goodQuality = true;
        
        internal Matrix co;
        internal Matrix X;
        
        internal CircleFunc(double a, double b, double r, BoundingBox domain) : base(domain)
        {
            this.a = a;
            this.b = b;
            this.radius = r;
            this.avgError = 0;
            co = new Matrix(3, 3);
            X = new Matrix(3, 1);
        }
        public CircleFunc() : this(0, 0, float.MaxValue, new BoundingBox()) { }
        /// <summary>
        /// Create an ImplicitFunction that represents a circle, given a set of initial 2D points
        /// </summary>
        /// <param name="surfacePts"></param>
        public CircleFunc(IEnumerable<HVector> surfacePts) : this(0, 0, float.MaxValue, new BoundingBox())
        {
            foreach (var pt in surfacePts)
            {
                AccumulateData(pt);
            }

            SetParameters();
            avgError = GetAvgError(surfacePts);
            // Quality is good when the mean absolute algebraic residual is below a tenth of the
            // radius.
            GoodQuality = AvgError < Radius * 0.1; 
        }
        /// <summary>
        /// returns the Average Error for circle fit
        /// This is only valid after a construction call of this type, where we call SetParameters(surfacePts)
        /// </summary>
        public double AvgError => avgError;

        private float GetAvgError(IEnumerable<HVector> surfacePts)
	    {
            // NaN comes from SetParameters when the fit gave a negative r².
            if (double.IsNaN(radius)) return float.MaxValue;
            int count = 0;
            float total = 0;
            foreach (var pt in surfacePts)
            {
                total += (float)Math.Abs(GetValue(pt));
                count++;
            }
            // With no points, count is 0 and float division gives NaN.
            return total/count;
	    }
        /// <summary>
        /// Set the A, B and Radius of this circle.
        /// This function is called in the process of consutrcting a circle using the original point-cloud
        /// This function should be called after accumulated all datapoints for constructing a circle. i.e. after the
        /// least-square calculations.
        /// </summary>
        public void SetParameters()
        {
            // co[2,2] is the point count, so at least 4 points are required.
            if (co[2, 2] < 4)
                throw new ArithmeticException();

            Matrix invCo = co.GetInverse();
            Matrix abr = invCo*X;

            this.a = abr[0, 0];
            this.b = abr[1, 0];
            // The solved third unknown is c = a² + b² - r², so r² = a² + b² - c.
            var rSqr = abr[0, 0]*abr[0, 0] + abr[1, 0]*abr[1, 0] - abr[2, 0];
            if (rSqr >= 0)
            {
                this.radius = Math.Sqrt(rSqr);
            }
            else
            {
                this.radius = float.NaN;
                GoodQuality = false;
            }
        }
        /// <summary>
        /// Add a data point into the calculation of the circle fitting
        /// </summary>
        /// <param name="surfacePt"></param>
        public void AccumulateData(HVector surfacePt)
        {
            // Domain returns a clone, so this AddPoint never grows the stored domain.
            this.Domain.AddPoint(surfacePt);
            // Linearized form: -2ax - 2by + c = -(x² + y²), summed into normal equations co * [a b
            // c] = X.
            var Z = surfacePt.X * surfacePt.X + surfacePt.Y * surfacePt.Y;
            double[] A = { -2 * surfacePt.X, -2 * surfacePt.Y, 1 };
            co[0, 0] += A[0] * A[0];
            co[0, 1] += A[0] * A[1];
            co[0, 2] += A[2] * A[0];
            X[0, 0] += -A[0] * Z;
            co[1, 0] += A[1] * A[0];
            co[1, 1] += A[1] * A[1];
            co[1, 2] += A[2] * A[1];
            X[1, 0] += -A[1] * Z;
            co[2, 0] += A[2] * A[0];
            co[2, 1] += A[2] * A[1];
            co[2, 2] += 1;
            X[2, 0] += -Z;
        }
        /// <summary>
        /// Remove a data from the summation. It is used in the situaion where we need to remove outliers
        /// </summary>
        /// <param name="surface"></param>
        public void DetachData(HVector surfacePt)
        {
            // Exact reverse of AccumulateData; it is only correct for a point that was added
            // before.
            double Z = surfacePt.X * surfacePt.X + surfacePt.Y * surfacePt.Y;
            double[] A = { -2 * surfacePt.X, -2 * surfacePt.Y, 1 };
            co[0, 0] -= A[0] * A[0];
            co[0, 1] -= A[0] * A[1];
            co[0, 2] -= A[2] * A[0];
            X[0, 0] -= -A[0] * Z;
            co[1, 0] -= A[1] * A[0];
            co[1, 1] -= A[1] * A[1];
            co[1, 2] -= A[2] * A[1];
            X[1, 0] -= -A[1] * Z;
            co[2, 0] -= A[2] * A[0];
            co[2, 1] -= A[2] * A[1];
            co[2, 2] -= 1;
            X[2, 0] -= -Z;
        }
        /// <summary>
        /// Get the x-Coordinate of the center of the circle
        /// </summary>
        public double A => a;
        ///<summary>
        /// Get the y-Coordinate of the center of the circle
        ///</summary>
        public double B => b;
        ///<summary>
        /// Get the radius of the circle
        ///</summary>
        public double Radius => radius;

        public override double GetValue(Point3D pos)
	    {
	        return (pos.X - a)*(pos.X - a) + (pos.Y - b)*(pos.Y - b) - Radius*Radius;
	    }
        public override double GetValue(HVector pos)
        {
            return GetValue((Point3D)pos);
        }
        public override bool GoodQuality
        {
            get => goodQuality;
            protected set => goodQuality = value;
        }
    }
}
