using System;
namespace BrileDor.MathLib
{
	/// <summary>
	/// Defines the quadratic error metric used in mesh simplification schemes. (QEF)
	/// </summary>
	public class QuadricMetric
	{
		// usually a symmetrical matrix has only 6 entries:
		// [a00 a01 a02]
		// [a10 a11 a12]
		// [a20 a21 a22]
		// But what's stored should look more like this:
		// [p0 p3 p5 | p6]
		// [p3 p1 p4 | p7]
		// [p5 p4 p2 | p8]
		// [------------ ]
		// [p6 p7 p8 | p9]
		int components;
		/// <summary>
		/// Ten entries: six for the symmetric 3x3 block, three for the linear column and one
		/// constant, laid out as in the diagram above.
		/// </summary>
		private double[] param = new double[10];

		public QuadricMetric()
		{}

		public QuadricMetric(Plane p)
            : this()
		{
			param[0] = p.A*p.A;
			param[1] = p.B*p.B;
			param[2] = p.C*p.C;
			param[3] = p.A*p.B;
			param[4] = p.B*p.C;
			param[5] = p.C*p.A;
			// Linear terms store -D times each normal component, so GetError expands to
			// (Ax+By+Cz-D)^2 for one plane.
			param[6] = (-p.D)*p.A;
			param[7] = (-p.D)*p.B;
			param[8] = (-p.D)*p.C;
			param[9] = p.D*p.D;
			// Counts contributing planes so GetAvgRtError can average; a default-constructed
			// metric has zero and dividing by it is undefined.
			components = 1;
		}

		public QuadricMetric(QuadricMetric q1, QuadricMetric q2)
            : this()
		{
			for (int i=0; i<10; i++)
				this.param[i] = q1.param[i] + q2.param[i];
			this.components = q1.components + q2.components;
		}

		public double GetError(HVector pos)
		{
			// Cross and linear terms are doubled because each off-diagonal entry appears twice in
			// the full symmetric product.
			return pos.X * pos.X * this.param[0]
				+ pos.Y * pos.Y * this.param[1]
			        + pos.Z * pos.Z * this.param[2]
				+ 2.0 * ( pos.X * pos.Y * this.param[3]
					 + pos.Y * pos.Z * this.param[4]
					 + pos.Z * pos.X * this.param[5]
					 + ( pos.X * this.param[6]
					         + pos.Y * this.param[7]
					         + pos.Z * this.param[8] ) )
			        + this.param[9];
		}

		public double GetAvgRtError(HVector pos)
		{
			return System.Math.Sqrt(this.GetError(pos)/this.components);
		}

		public void Absorb(QuadricMetric q2)
		{
			for (int i=0;i<10;i++)
				this.param[i] += q2.param[i];
			this.components += q2.components;
		}

		public HVector GetOptimalPos()
		{
			Matrix m = new Matrix(3, 3);
			Matrix n = new Matrix(3, 1);

			m[0,0] = this.param[0];
			m[0,1] = this.param[3];
			m[0,2] = this.param[5];
			// Minimising the quadratic gives M x = -b, hence the negated linear terms.
			n[0,0] = -this.param[6];

			m[1,0] = this.param[3];
			m[1,1] = this.param[1];
			m[1,2] = this.param[4];
			n[1,0] = -this.param[7];

			m[2,0] = this.param[5];
			m[2,1] = this.param[4];
			m[2,2] = this.param[2];
			n[2,0] = -this.param[8];

			// A near-singular block (planes not fixing a unique point, such as all parallel)
			// returns float.MaxValue with W = 0 as a marker.
			if ( System.Math.Abs(m.GetDeterminat()) > Constants.SingleEpsilon )
			{
				n = m.GetInverse()*n;
				return new HVector(n[0,0], n[1,0], n[2,0], 1.0);
			}
			else
				return new HVector(float.MaxValue,float.MaxValue,float.MaxValue, 0.0);
		}

		public HVector[] PrinicpleCurvatureDirection()
		{
			Matrix m = new Matrix(3, 3);

			m[0,0] = this.param[0];
			m[0,1] = this.param[3];
			m[0,2] = this.param[5];

			m[1,0] = this.param[3];
			m[1,1] = this.param[1];
			m[1,2] = this.param[4];

			m[2,0] = this.param[5];
			m[2,1] = this.param[4];
			m[2,2] = this.param[2];

			Eigen ed = new Eigen(m);
			return ed.EigenVectors;
		}
	}
}
