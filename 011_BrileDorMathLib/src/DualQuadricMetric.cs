/*
 * Sums, over a set of points, the ten products x², y², z², xy, yz, zx, x, y, z and 1, so that the
 * fit of a plane to all the points can be scored and a fitting plane derived. Points enter through
 * the position constructors and are merged by the pair constructor or Absorb, while GetError,
 * Orientation and ApproximatePlane read the sums.
 */
namespace BrileDor.MathLib
{
	/// <summary>
	/// DualQuadricMetric --- created for verification of planar hull merge for use
	/// in determining planeside incidences.
	/// </summary>
	public class DualQuadricMetric
	{
		/// <summary>
		/// Slot 9 counts the points, since each point adds 1 there.
		/// </summary>
		private double[] param = new double[10];

		// create null
		public DualQuadricMetric()
		{
		}

		public DualQuadricMetric(HVector pos)
		{
			param[0] = pos.X * pos.X;
			param[1] = pos.Y * pos.Y;
			param[2] = pos.Z * pos.Z;
			param[3] = pos.X * pos.Y;
			param[4] = pos.Y * pos.Z;
			param[5] = pos.Z * pos.X;
			param[6] = pos.X;
			param[7] = pos.Y;
			param[8] = pos.Z;
			param[9] = 1;
		}

		public DualQuadricMetric(Point3D pos)
		{
			param[0] = pos.X * pos.X;
			param[1] = pos.Y * pos.Y;
			param[2] = pos.Z * pos.Z;
			param[3] = pos.X * pos.Y;
			param[4] = pos.Y * pos.Z;
			param[5] = pos.Z * pos.X;
			param[6] = pos.X;
			param[7] = pos.Y;
			param[8] = pos.Z;
			param[9] = 1;
		}

		public DualQuadricMetric(DualQuadricMetric q1, DualQuadricMetric q2)
		{
			for (int iter = 0; iter < 10; iter++)
				param[iter] = q1.param[iter] + q2.param[iter];
		}

		public void Absorb(DualQuadricMetric q2)
		{
			for (int iter = 0; iter < 10; iter++)
				param[iter] += q2.param[iter];
		}

		/// <summary>
		/// Expands the sum over points of (A·x + B·y + C·z − D)²; for the single point (1,0,0) and
		/// the plane A=1, D=1 it gives 1 − 2 + 1 = 0.
		/// </summary>
		public double GetError(Plane plane)
		{
			return	plane.A * plane.A * param[0] +
							plane.B * plane.B * param[1] +
							plane.C * plane.C * param[2] +
							2 * (
										plane.A * plane.B * param[3] +
										plane.B * plane.C * param[4] +
										plane.C * plane.A * param[5] -
										plane.D * (
																plane.A * param[6] +
																plane.B * param[7] +
																plane.C * param[8])) +
							param[9] * plane.D * plane.D;
		}

		public HVector[] Orientation()
		{
			Matrix A = new Matrix(3,3);
			// Each entry is a sum of products minus the product of sums over the count, which
			// gives the scatter of the points about their centroid.
			A[0, 0] = param[0] - param[6] * param[6] / param[9];
			A[0, 1] = param[3] - param[6] * param[7] / param[9];
			A[0, 2] = param[5] - param[8] * param[6] / param[9];
			A[1, 0] = A[0, 1];
			A[1, 1] = param[1] - param[7] * param[7] / param[9];
			A[1, 2] = param[4] - param[7] * param[8] / param[9];
			A[2, 0] = A[0, 2];
			A[2, 1] = A[1, 2];
			A[2, 2] = param[2] - param[8] * param[8] / param[9];

			Eigen eig = new Eigen(A);
			return eig.EigenVectors;
		}

		public Plane ApproximatePlane()
		{
			// Uses the eigenvector at index 2 as the plane's normal and the centroid, which is the
			// sums of x, y and z divided by the count, as its point.
			return new Plane( Orientation()[2],
												new HVector(param[6] / param[9], param[7] / param[9], param[8] / param[9], 1));
		}

	};

}
