using System;
using System.Collections.Generic;

namespace BrileDor.MathLib.ImplicitFunc
{
    /// <summary>
    /// A cubic height field is a scalar field, whose iso-surface is a height field.
    /// That is, for every pair of coordinates x and y, the field contains a single local min/max in the z direction.
    /// </summary>
    public class CubicHeightFunc : AbstractScalarField, IHeightFunction
    {
	    protected IList<double> coefficients;

        public CubicHeightFunc(IList<HVector> constraints, BoundingBox domain)
            : base(domain)
        {
            GoodQuality = true;
            //Solve for the linear-least-square problem
            Matrix mat = new Matrix(10, 10);
            Matrix vec = new Matrix(10, 1);
		    // The array is scratch space for each row's monomials until the solve overwrites it
		    // with the fitted coefficients.
		    coefficients = new double[10];

            foreach (var pt in constraints)
            {
			    coefficients[0] = pt.X * pt.X * pt.X;
                coefficients[1] = pt.X * pt.X * pt.Y;
                coefficients[2] = pt.X * pt.Y * pt.Y;
                coefficients[3] = pt.Y * pt.Y * pt.Y;
                coefficients[4] = pt.X * pt.X;
                coefficients[5] = pt.X * pt.Y;
                coefficients[6] = pt.Y * pt.Y;
                coefficients[7] = pt.X;
                coefficients[8] = pt.Y;
			    coefficients[9] = 1;
			
			    for (ushort i = 0; i < mat.Row; i++)
			    {
				    for (ushort j = 0; j < mat.Col; j++)
				    {
					    mat[i, j] += coefficients[i] * coefficients[j];
				    }
				    vec[i, 0] += coefficients[i] * pt.Z;
			    }
            }
            // If the inverse throws, the exception is swallowed, coefficients keep the last
            // point's monomials, and GoodQuality is set to false.
            try 
            { 
                vec = mat.GetInverse() * vec;
                for (ushort i = 0; i < vec.Row; i++)
				{
					if (Double.IsNaN(vec[i, 0]) || Double.IsInfinity(vec[i, 0]))
					{
						GoodQuality = false;
					}
					coefficients[i] = vec[i, 0];
				}
		    }
            catch (Exception ) { GoodQuality = false; }
            AvgError = 0;
            foreach (var pt in constraints)
            {
                AvgError += Math.Abs(GetValue(pt.X, pt.Y) - pt.Z);
            }
		    // An empty constraint list gives 0/0, which is NaN.
		    AvgError /= constraints.Count;
        }

        public double AvgError { get; private set; }
        public override bool GoodQuality { get; protected set; }
        public override double GetValue(HVector pos)
        {
            return GetValue(pos.X, pos.Y);
        }
        public override double GetValue(Point3D pos)
        {
            return GetValue(pos.X, pos.Y);
        }
        public double GetValue(double u, double v)
        {
            // The coefficient order must match the monomial order used in the constructor.
            return coefficients[0] * u * u * u + coefficients[1] * u * u * v +
                   coefficients[2] * u * v * v + coefficients[3] * v * v * v +
                   coefficients[4] * u * u + coefficients[5] * u * v + coefficients[6] * v * v +
                   coefficients[7] * u + coefficients[8] * v + coefficients[9];
        }
    }
}
