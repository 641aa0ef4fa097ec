/*
 * Computes eigenvalues and unit eigenvectors of a symmetric 3×3 matrix, fits and evaluates a
 * trigonometric series over equally spaced samples, and answers intersection, containment and
 * closest-point questions for 2D and 3D line segments. The Eigen constructor first scales the
 * matrix so its largest absolute entry is 1. It then solves the characteristic cubic, sorts the
 * roots in descending order and derives eigenvectors from 2×2 minors of the shifted matrix. Only
 * after that does it multiply the eigenvalues back by the scale. Eigenvalues must exist before
 * eigenvectors, because the vector step reads them and the solver tolerance. LineSeg keeps a
 * cached length and unit direction that every endpoint setter recomputes from both endpoints.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrileDor.MathLib
{
    /// <summary>
    /// This class will represent the eigen decomposition of a symmetric matrix,
    /// including the corresponding eigenvalues and eigenvectors.
    /// </summary>
    public class Eigen
    {
        /// <summary>
        /// Eigen Class Constructor
        /// </summary>
        /// <param name="coVar">Covariance matrix</param>
        public Eigen(Matrix coVar)
        {
            if (coVar is null)
            {
                throw new ArgumentNullException("coVar is null");
            }

            if (coVar.Col != 3 || coVar.Row != 3)
            {
                throw new ArgumentException("Unable to process matrix other 3*3");
            }


            // scale ends as the largest absolute entry. If the entries reach 200, every scaled
            // entry lands in [-1, 1], which keeps the cubic's coefficients (products of up to
            // three entries) near unit size.
            scale = Math.Abs(coVar[0, 0]);
            for (byte i = 0; i < 3; i++)
            {
                for (byte j = 0; j < 3; j++)
                {
                    if (scale < Math.Abs(coVar[i, j])) { scale = Math.Abs(coVar[i, j]); }
                }
            }

            covariance = new Matrix(3, 3);
            // An all-zero input leaves scale at 0, so the division is skipped rather than dividing
            // by zero, and covariance keeps what the fresh Matrix holds.
            if (scale is not 0)
            {
                for (byte i = 0; i < 3; i++)
                {
                    for (byte j = 0; j < 3; j++)
                    {
                        covariance[i, j] = coVar[i, j] / scale;
                    }
                }
            }
            eigenValues = new double[3];
            eigenVectors = new HVector[3];
            // The order matters: GetEigenVectors reads the sorted eigenvalues and GetEigenVector
            // reads tolerance, both set by GetEigenValues.
            GetEigenValues();
            GetEigenVectors();

            // Eigenvalues of covariance are those of coVar divided by scale, so multiplying
            // restores them: a scaled eigenvalue of 0.5 with scale 200 becomes 100. Eigenvectors
            // don't change under scaling and are left as they are.
            for (int i = 0; i < 3; i++)
            {
                eigenValues[i] *= scale;
            }
        }

        /// <summary>
        /// Culculates Eigenvalues of eigen
        /// </summary>
        private void GetEigenValues()
        {
            // Builds the characteristic polynomial λ³ + aλ² + bλ + c of covariance: a is minus the
            // trace, b the sum of the three principal 2×2 minors, c minus the determinant. Only
            // the [0,1], [1,2] and [2,0] off-diagonal entries are read, so the result relies on
            // the matrix being symmetric.
            double a = -(covariance[0, 0] + covariance[1, 1] + covariance[2, 2]);
            double b = covariance[0, 0] * covariance[1, 1] +
                       covariance[1, 1] * covariance[2, 2] +
                       covariance[2, 2] * covariance[0, 0] -
                       covariance[0, 1] * covariance[0, 1] -
                       covariance[1, 2] * covariance[1, 2] -
                       covariance[2, 0] * covariance[2, 0];

            double c = -(covariance[0, 0] * covariance[1, 1] * covariance[2, 2] +
                         2 * covariance[0, 1] * covariance[1, 2] * covariance[2, 0] -
                         covariance[0, 0] * covariance[1, 2] * covariance[1, 2] -
                         covariance[1, 1] * covariance[2, 0] * covariance[2, 0] -
                         covariance[2, 2] * covariance[0, 1] * covariance[0, 1]);

            // The roots are read as real numbers: Root0 directly and the real parts of Root1 and
            // Root2, matching the real eigenvalues of a symmetric matrix. tolerance keeps the
            // solver's Epsilon for GetEigenVector.
            CubicSolver solver = new CubicSolver(1, a, b, c);

            eigenValues[0] = solver.Root0;
            eigenValues[1] = solver.Root1.Real;
            eigenValues[2] = solver.Root2.Real;
            tolerance = solver.Epsilon;

            // Sorts into descending order by pairwise swaps: {1, 3, 2} becomes {3, 1, 2} and then
            // {3, 2, 1}, so index 0 holds the largest value and index 2 the smallest.
            for (int i = 0; i < 3; i++)
            {
                for (int j = i + 1; j < 3; j++)
                {
                    if (eigenValues[i] < eigenValues[j])
                    {
                        double temp = eigenValues[i];
                        eigenValues[i] = eigenValues[j];
                        eigenValues[j] = temp;
                    }
                }
            }
        }
        /// <summary>
        /// Calculates Eigenvectors of Eigen
        /// </summary>
        /// <param name="eigenValue">Eigenvalue</param>
        /// <returns>Eigenvector</returns>
        private HVector GetEigenVector(double eigenValue)
        {

            // At an eigenvalue, m = covariance − λI is singular, so two independent rows of m are
            // both perpendicular to the eigenvector. The method finds the largest 2×2 minor of m
            // and keeps the two rows it uses. It then fixes the matching component to 1 and solves
            // the other two by Cramer's rule.
            HVector vect = new HVector(0, 0, 0, 1);
            Matrix m = new Matrix(3, 3);

            // Get the algebraic cofactors of m - \lambda I, which is either a row or a column!
            for (uint i = 0; i < 3; i++)
            {
                for (uint j = 0; j < 3; j++)
                {
                    m[i, j] = covariance[i, j];
                }
                m[i, i] -= eigenValue;
            }

            // cofactor[i, j] holds the unsigned minor left after deleting row i and column j of m.
            double[,] cofactor = new double[3, 3];

            cofactor[0, 0] = m[1, 1] * m[2, 2] - m[2, 1] * m[1, 2];
            cofactor[0, 1] = m[1, 0] * m[2, 2] - m[2, 0] * m[1, 2];
            cofactor[0, 2] = m[1, 0] * m[2, 1] - m[2, 0] * m[1, 1];

            cofactor[1, 0] = m[0, 1] * m[2, 2] - m[2, 1] * m[0, 2];
            cofactor[1, 1] = m[0, 0] * m[2, 2] - m[2, 0] * m[0, 2]; ;
            cofactor[1, 2] = m[0, 0] * m[2, 1] - m[2, 0] * m[0, 1];

            cofactor[2, 0] = m[0, 1] * m[1, 2] - m[1, 1] * m[0, 2];
            cofactor[2, 1] = m[0, 0] * m[1, 2] - m[1, 0] * m[0, 2];
            cofactor[2, 2] = m[0, 0] * m[1, 1] - m[1, 0] * m[0, 1];


            // Find the maximum cofactor

            double max = 0;
            int I = -1, J = -1;

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (max < Math.Abs(cofactor[i, j]))
                    {
                        max = Math.Abs(cofactor[i, j]);
                        I = i;
                        J = j;
                    }
                }
            }

            // Turning max into the signed reciprocal of the chosen minor divides each Cramer
            // numerator by the determinant of the remaining 2×2 system. When the largest minor
            // does not exceed tolerance, max keeps its absolute value.
            if (max > tolerance) { max = 1 / cofactor[I, J]; }// normalize cofactor


            // Get the associated eigenvector

            double[,] vectors = new double[2, 3];
            if (I == 0)
            {

                vectors[0, 0] = m[1, 0];
                vectors[0, 1] = m[1, 1];
                vectors[0, 2] = m[1, 2];
                vectors[1, 0] = m[2, 0];
                vectors[1, 1] = m[2, 1];
                vectors[1, 2] = m[2, 2];
            }
            else if (I == 1)
            {

                vectors[0, 0] = m[0, 0];
                vectors[0, 1] = m[0, 1];
                vectors[0, 2] = m[0, 2];
                vectors[1, 0] = m[2, 0];
                vectors[1, 1] = m[2, 1];
                vectors[1, 2] = m[2, 2];
            }
            else if (I == 2)
            {

                vectors[0, 0] = m[0, 0];
                vectors[0, 1] = m[0, 1];
                vectors[0, 2] = m[0, 2];
                vectors[1, 0] = m[1, 0];
                vectors[1, 1] = m[1, 1];
                vectors[1, 2] = m[1, 2];
            }


            // Example: covariance diag(3, 2, 1) and λ = 3 give m = diag(0, −1, −2). The only
            // nonzero minor is cofactor[0, 0] = 2, so I = J = 0 and max = 0.5. Rows (0, −1, 0) and
            // (0, 0, −2) then give Y = 0 and Z = 0, and the result is (1, 0, 0).
            if (J == 0)
            {
                vect.X = 1;
                vect.Y = -(vectors[0, 0] * vectors[1, 2] - vectors[1, 0] * vectors[0, 2]) * max;
                vect.Z = -(vectors[0, 1] * vectors[1, 0] - vectors[1, 1] * vectors[0, 0]) * max;

            }
            else if (J == 1)
            {
                vect.X = -(vectors[0, 1] * vectors[1, 2] - vectors[1, 1] * vectors[0, 2]) * max;
                vect.Y = 1;
                vect.Z = -(vectors[0, 0] * vectors[1, 1] - vectors[1, 0] * vectors[0, 1]) * max;
            }
            else if (J == 2)
            {
                vect.X = -(vectors[0, 2] * vectors[1, 1] - vectors[1, 2] * vectors[0, 1]) * max;
                vect.Y = -(vectors[0, 0] * vectors[1, 2] - vectors[1, 0] * vectors[0, 2]) * max;
                vect.Z = 1;
            }


            // Normal rescales to unit length, so the 1 placed in component J generally does not
            // survive in the result.
            return vect.Normal;

        }

        /// <summary>
        /// Eigenvalues
        /// </summary>
        public double[] EigenValues
        {
            // Returns the internal array itself, so a caller writing into it changes this object's
            // eigenvalues.
            get { return this.eigenValues; }
        }

        /// <summary>
        /// Eigenvectors
        /// </summary>
        public HVector[] EigenVectors
        {
            // Returns the internal array itself, so writes by a caller change this object's
            // eigenvectors.
            get { return this.eigenVectors; }
        }

        /// <summary>
        /// Calculates Eigenvectors
        /// </summary>
        public void GetEigenVectors()
        {
            // When the largest and smallest eigenvalues agree within a relative tolerance, all
            // three are equal and every direction is an eigenvector, so the coordinate axes serve
            // as the basis. Inside the constructor this runs while the eigenvalues still belong to
            // the scaled matrix.
            if (Math.Abs(EigenValues[0] - EigenValues[2]) / Math.Abs(EigenValues[0]) <= 2 * EigenValues[0] * Constants.SingleEpsilon)
            {
                EigenVectors[0] = new HVector(1, 0, 0, 1);
                EigenVectors[1] = new HVector(0, 1, 0, 1);
                EigenVectors[2] = new HVector(0, 0, 1, 1);
                return;
            }

            // Only the extreme eigenvalues get their own solve. The middle vector is derived below
            // as a cross product, which keeps the three perpendicular even when the middle
            // eigenvalue is close to one of the others.
            EigenVectors[0] = GetEigenVector(EigenValues[0]);
            EigenVectors[2] = GetEigenVector(EigenValues[2]);
            // If both solves give vectors shorter than Constants.SingleEpsilon, the x and z axes
            // are used so the cross products below have usable inputs.
            if (EigenVectors[0].Length < Constants.SingleEpsilon &&
                EigenVectors[2].Length < Constants.SingleEpsilon)
            {
                EigenVectors[0] = new HVector(1, 0, 0, 1);
                EigenVectors[2] = new HVector(0, 0, 1, 1);
            }

            // A failed vector 0 is built perpendicular to vector 2 by crossing with the axis on
            // which vector 2 has its smallest absolute component, the axis least parallel to it.
            // For example, vector 2 = (0, 0.6, 0.8) picks x and gives (0, −0.8, 0.6).
            if (EigenVectors[0].Length < Constants.SingleEpsilon)
            {
                if (Math.Abs(EigenVectors[2].X) <= Math.Abs(EigenVectors[2].Y) &&
                    Math.Abs(EigenVectors[2].X) <= Math.Abs(EigenVectors[2].Z))
                {
                    EigenVectors[0] = (new HVector(1, 0, 0, 1).Cross(EigenVectors[2])).Normal;
                }
                else if (Math.Abs(EigenVectors[2].Y) <= Math.Abs(EigenVectors[2].Z) &&
                        Math.Abs(EigenVectors[2].Y) <= Math.Abs(EigenVectors[2].X))
                {
                    EigenVectors[0] = (new HVector(0, 1, 0, 1).Cross(EigenVectors[2])).Normal;
                }
                else
                {
                    EigenVectors[0] = (new HVector(0, 0, 1, 1).Cross(EigenVectors[2])).Normal;
                }
            }

            // Same construction for a failed vector 2, built from vector 0 with the cross product
            // taken in the opposite order.
            if (EigenVectors[2].Length < Constants.SingleEpsilon)
            {
                if (Math.Abs(EigenVectors[0].X) <= Math.Abs(EigenVectors[0].Y) &&
                    Math.Abs(EigenVectors[0].X) <= Math.Abs(EigenVectors[0].Z))
                {
                    EigenVectors[2] = (EigenVectors[0].Cross(new HVector(1, 0, 0, 1))).Normal;
                }
                else if (Math.Abs(EigenVectors[0].Y) <= Math.Abs(EigenVectors[0].Z) &&
                         Math.Abs(EigenVectors[0].Y) <= Math.Abs(EigenVectors[0].X))
                {
                    EigenVectors[2] = (EigenVectors[0].Cross(new HVector(0, 1, 0, 1))).Normal;
                }
                else
                {
                    EigenVectors[2] = (EigenVectors[0].Cross(new HVector(0, 0, 1, 1))).Normal;
                }
            }

            // Vector 1 = vector 2 × vector 0, so x and z give y and the three form a right-handed
            // set.
            EigenVectors[1] = (EigenVectors[2].Cross(EigenVectors[0])).Normal;
            // Vectors 0 and 2 were solved separately and may not be perpendicular. When their dot
            // product exceeds 10·Constants.SingleEpsilon, vector 0 is kept and vector 2 is rebuilt
            // from it.
            if (Math.Abs(EigenVectors[0].Dot(EigenVectors[2])) > 10 * Constants.SingleEpsilon)
            {
                // With a usable vector 1, which is perpendicular to vector 0 by construction,
                // vector 2 = vector 0 × vector 1 is perpendicular to both.
                if (EigenVectors[1].Length > 10 * Constants.SingleEpsilon)
                {
                    EigenVectors[2] = (EigenVectors[0].Cross(EigenVectors[1]));
                    EigenVectors[1] = EigenVectors[1].Normal;
                    EigenVectors[2] = EigenVectors[2].Normal;
                    return;
                }

                // Otherwise a helper axis other than the one MaxAxis reports is crossed with
                // vector 0, so the product isn't near zero: y when MaxAxis is X, x in every other
                // case. The last line then sets vector 2 = vector 0 × vector 1 again.
                if (EigenVectors[0].MaxAxis() is AxisDir.X)
                {
                    EigenVectors[2] = (EigenVectors[0].Cross(new HVector(0, 1, 0, 1))).Normal;
                    EigenVectors[1] = (EigenVectors[2].Cross(EigenVectors[0])).Normal;
                }
                else
                {
                    EigenVectors[2] = (new HVector(1, 0, 0, 1).Cross(EigenVectors[0])).Normal;
                    EigenVectors[1] = (EigenVectors[0].Cross(EigenVectors[2])).Normal;
                }

                EigenVectors[2] = (EigenVectors[0].Cross(EigenVectors[1])).Normal;
            }
        }

        /// <summary>
        /// Largest absolute entry of the input matrix; eigenvalues are multiplied by it at the end
        /// of construction.
        /// </summary>
        private double scale;
        /// <summary>
        /// Input divided by scale; the eigenvalue and eigenvector steps read this copy, not the
        /// caller's matrix.
        /// </summary>
        private Matrix covariance;
        private double[] eigenValues;
        private HVector[] eigenVectors;
        /// <summary>
        /// Solver Epsilon, the threshold the largest minor must exceed before it is inverted.
        /// </summary>
        private double tolerance;
    }
    public class NoIntersectionException : ArithmeticException
    {
        public NoIntersectionException(string message)
            : base(message)
        {
        }
    }
    /// <summary>
    /// Fits cosine coefficients A and sine coefficients B to the samples fx, treated as equally
    /// spaced over one period, and Smx evaluates the series truncated at N terms.
    /// </summary>
    public class FFT
    {
        public int N { get; set; }
        public double M { get; }
        public double[] A { get; set; }
        public double[] B { get; set; }
        /// <summary>
        /// Sample j is placed at x = 2π(j/Count − 0.5), so the samples run from −π up to but not
        /// including π. With 4 samples they sit at −π, −π/2, 0 and π/2.
        /// </summary>
        public FFT(int n, IList<double> fx)
        {
            N = n;
            // Integer division happens before the value is stored as double: 7 samples give M = 4,
            // and 8 samples also give 4. A gets M + 1 entries and B gets M, with B[0] left at 0 by
            // the loops.
            M = (fx.Count + 1) / 2;
            A = new double[(int)(M + 1)];
            B = new double[(int)M];

            // Each coefficient is a sum scaled by 1/M; for an even count 2m, M = m, so 1/M equals
            // the usual 2/Count factor.
            for (int k = 0; k <= M; k++)
            {
                A[k] = 0;
                for (int j = 0; j < fx.Count; j++)
                {
                    double x = 2 * Math.PI * ((double)j / fx.Count - 0.5);
                    A[k] += (1.0 / M) * fx[j] * Math.Cos(k * x);
                }
            }
            for (int k = 1; k < M; k++)
            {
                B[k] = 0;
                for (int j = 0; j < fx.Count; j++)
                {
                    double x = 2 * Math.PI * ((double)j / fx.Count - 0.5);
                    B[k] += (1.0 / M) * fx[j] * Math.Sin(k * x);
                }
            }
        }
        public double Smx(double x)
        {
            // x in [0, 1] maps to y in [−π, π], so sample j of the constructor corresponds to x =
            // j/Count.
            double y = 2 * Math.PI * (x - 0.5);
            // A[0] and the last cosine term A[N] enter with half weight, the form used for
            // trigonometric interpolation. N must not exceed M, since A has M + 1 entries, or
            // indexing throws IndexOutOfRangeException. With N = 0 the loop is skipped and the
            // result is A[0].
            double s = 0.5 * (A[0] + A[N] * Math.Cos(N * y));
            for (int k = 1; k < N; k++)
            {
                s += A[k] * Math.Cos(k * y) + B[k] * Math.Sin(k * y);
            }

            return s;
        }

    }

    public class LineSeg2D
    {
        public LineSeg2D(Point2D org, Point2D dest)
        { Org = org; Dest = dest; }
        public Point2D Dest { get; set; }
        public Point2D Org { get; set; }
        public Point2D Mid => new Point2D(0.5 * (Org.X + Dest.X), 0.5 * (Org.Y + Dest.Y));
        /// <summary>
        /// Lifts the 2D difference into an HVector with z = 0 and w = 1, so 3D vector operations
        /// such as IncludedAngle apply.
        /// </summary>
        public HVector Direction => (new HVector(Dest.X - Org.X, Dest.Y - Org.Y, 0, 1)).Normal;

        public bool IsBetween(Point2D pt)
        {
            // Tests only the axis-aligned bounding box, not closeness to the line: for
            // (0,0)–(2,2), the point (2,0) passes. Collided passes the computed intersection,
            // which lies on the line.
            double xmin = Math.Min(Org.X, Dest.X);
            double xmax = Math.Max(Org.X, Dest.X);
            double ymin = Math.Min(Org.Y, Dest.Y);
            double ymax = Math.Max(Org.Y, Dest.Y);

            return ((xmin <= pt.X && pt.X <= xmax) && (ymin <= pt.Y && pt.Y <= ymax));
        }
        public double Angle(LineSeg2D s2)
        {
            return Direction.IncludedAngle(s2.Direction);
        }
        public Point2D GetIntersection(LineSeg2D rhs)
        {
            // denom equals minus the 2D cross product of the two directions, so it is zero exactly
            // when the segments are parallel.
            double denom = (Org.X - Dest.X) * (rhs.Dest.Y - rhs.Org.Y) +
                           (rhs.Dest.X - rhs.Org.X) * (Dest.Y - Org.Y);

            double param;

            if (denom != 0)
            {
                double num = Org.X * (rhs.Dest.Y - rhs.Org.Y) +
                             rhs.Org.X * (Org.Y - rhs.Dest.Y) +
                             rhs.Dest.X * (rhs.Org.Y - Org.Y);
                // param measures along this segment, 0 at Org and 1 at Dest, and is not clamped,
                // so the point may lie outside both segments. Example: (0,0)–(2,0) against
                // (1,−1)–(1,1) gives denom −4, num −2, param 0.5 and the point (1,0).
                param = num / denom;
                return Org + (Dest - Org) * param; // Intersected point
            }

            // Parallel case: dir2 points from this origin to rhs's origin, and a nonzero cross
            // product with dir1 means the lines are distinct.
            HVector dir1 = (Dest - Org).Normal;
            HVector dir2 = (rhs.Org - Org).Normal;
            if (dir1.Cross(dir2).Length > Constants.SingleEpsilon)
            {
                // Distinct parallel lines have no intersection, so the result is one unit behind
                // Org along the segment. That point always falls outside this segment's bounding
                // box, which makes Collided return false.
                return Org - 1.0 * dir1;
            }
            // Collinear case: the four endpoints are projected onto dir1 relative to Org, giving
            // this segment's range [0, length] and rhs's range.
            double
                t0 = 0.0,
                t1 = dir1.Dot((HVector)Dest) - dir1.Dot((HVector)Org),
                t2 = dir1.Dot((HVector)rhs.Org) - dir1.Dot((HVector)Org),
                t3 = dir1.Dot((HVector)rhs.Dest) - dir1.Dot((HVector)Org);
            double
                tt0 = Math.Min(t0, t1),
                tt1 = Math.Max(t0, t1),
                tt2 = Math.Min(t2, t3),
                tt3 = Math.Max(t2, t3);
            // Returns the midpoint of the overlap of the two ranges. For (0,0)–(20,0) and
            // (10,0)–(30,0) the projections are 0, 20, 10 and 30, the overlap is [10, 20] and the
            // point is (15, 0). Without overlap the point lands in the gap between the segments.
            param = 0.5 * (Math.Min(tt1, tt3) + Math.Max(tt0, tt2));
            return Org + param * dir1;
        }
        public bool Collided(LineSeg2D rhs)
        {
            // example: two lines intersect from x = 0 ~ 20 and x = 10 ~ 30
            // then the range of the intersection x is from (bigger minimum:10) ~ (smaller maximum 20)

            double
                xMin = Math.Max(Math.Min(Org.X, Dest.X), Math.Min(rhs.Org.X, rhs.Dest.X)),
                xMax = Math.Min(Math.Max(Org.X, Dest.X), Math.Max(rhs.Org.X, rhs.Dest.X)),
                yMin = Math.Max(Math.Min(Org.Y, Dest.Y), Math.Min(rhs.Org.Y, rhs.Dest.Y)),
                yMax = Math.Min(Math.Max(Org.Y, Dest.Y), Math.Max(rhs.Org.Y, rhs.Dest.Y));

            // (1) test X and Y ranges
            if (xMin > xMax || yMin > yMax)
                return false;

            Point2D pt = GetIntersection(rhs); // nearest pseudo intersecting point (2D)
            // Both boxes must contain the point, which rejects points on the extended lines beyond
            // either segment.
            return IsBetween(pt) && rhs.IsBetween(pt);
        }
    }
    // A line segment is NOT a parametric line; it has an origin and destination,
    // and parametric values range from 0 to 1, with 0 being the origin and
    // 1 being the destination.

    public class LineSeg : IComparable
    {
        /// <summary>
        /// Both constructors set the origin field before the destination property, because that
        /// setter computes the cached length and direction from both endpoints.
        /// </summary>
        public LineSeg(HVector org, HVector dest) { this.org = (Point3D)org; this.Dest = dest; }
        public LineSeg(Point3D org, Point3D dest) { this.org = org; this.DestPt = dest; }
        #region IComparable Members
        /// <summary>
        /// Any object that is not a LineSeg orders below this one. Segments compare equal only when
        /// both endpoints match. Otherwise they order by length, and equal lengths order by origin,
        /// then by destination.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is LineSeg s2)) { return 1; }
            // Equal endpoints are checked first, so identical segments return 0 before any length
            // comparison.
            if (this.Org.CompareTo((object)s2.Org) is 0)
            {
                if (this.Dest.CompareTo((object)s2.Dest) is 0)
                {
                    return 0; // in this case, same
                }
            }

            // Lengths are compared exactly, so a segment of length 3 orders below one of length 5
            // and returns −1. A reversed segment has the same length but a different origin, so it
            // compares unequal.
            if (this.Length != s2.Length) { return this.Length > s2.Length ? 1 : -1; }
            int c = this.Org.CompareTo((object)s2.Org);
            return c is not 0 ? c : this.Dest.CompareTo((object)s2.Dest);
        }

        public override bool Equals(object obj)
        {
            // Equality follows CompareTo, so it requires both endpoints to match in order.
            return CompareTo(obj) is 0;
        }

        public override int GetHashCode()
        {
            // The hash depends on endpoint order, matching Equals, which treats a reversed segment
            // as different. unchecked lets the multiplication wrap on overflow instead of
            // throwing.
            return unchecked(OrgPt.GetHashCode() * 23 + DestPt.GetHashCode());
        }

        #endregion

        #region  IsBetween public methods
        /// <summary>
        /// Returns true if p is between
        /// this's bounds, false otherwise
        /// </summary>
        /// <param name="p">Point to test.</param>
        public bool IsBetween(Point3D p)
        {
            // dir is not normalized; t1 − t0 = |dir|², so t0 ≤ t1, and p passes when its
            // projection falls between the endpoints. Distance from the line isn't checked: for
            // (0,0,0)–(2,0,0), p = (1,5,0) gives t0 = 0, t = 2, t1 = 4 and returns true.
            HVector dir = Dest - Org;
            double
            t0 = Org.Dot(dir),
            t1 = Dest.Dot(dir), t = ((HVector)p).Dot(dir);
            if ((t0 <= t && t <= t1))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Returns true if p is between
        /// this's bounds, false otherwise
        /// </summary>
        /// <param name="p">Point to test.</param>
        public bool IsBetween(HVector p)
        {
            // Same slab test for a point given as HVector, reading the fields directly.
            HVector dir = dest - org;
            double
            t0 = Org.Dot(dir),
            t1 = ((HVector)dest).Dot(dir),
            t = p.Dot(dir);
            if ((t0 <= t && t <= t1))
            {
                return true;
            }

            return false;
        }
        public double Angle(LineSeg s2)
        {
            return Direction.IncludedAngle(s2.Direction);
        }
        /// <summary>
        /// This calculates the closest segment connecting a point to
        /// this (expressed as a directed line segment)
        /// </summary>
        /// <param name="p">Point to connect to this.</param>
        /// <returns>A line segment connecting the closest points on
        /// point p and this (expressed as a directed line segment)
        /// connecting point p to the closest point on this.</returns>
        public LineSeg GetClosestConnection(Point3D p)
        {
            // Distances are measured along the unit direction, so stop is the segment length and
            // pos is how far p's projection lies past Org.
            HVector dir = Direction;
            double
            start = Org.Dot(dir), // parameterize connection distances from origin to destination
            stop = Dest.Dot(dir) - start,
            pos = ((HVector)p).Dot(dir) - start;
            // Segment (0,0,0)–(4,0,0) with p = (6,1,0) gives pos = 6 > 4 and a connection to the
            // destination. Every result starts at p.
            if (pos < 0)
            {
                return new LineSeg(p, org); // closest point is segment origin
            }

            if (pos > stop)
            {
                return new LineSeg(p, dest); // closest point is segment destination
            }

            return new LineSeg(p, org + pos * dir); // closest point is between origin and destination
        }
        /// <summary>
        /// This calculates the closest segment connecting a point to
        /// this (expressed as a directed line segment)
        /// </summary>
        /// <param name="p">Point to connect to this.</param>
        /// <returns>A line segment connecting the closest points on
        /// point p and this (expressed as a directed line segment)
        /// connecting point p to the closest point on this.</returns>
        public LineSeg GetClosestConnection(HVector p)
        { return GetClosestConnection((Point3D)p); }
        /// <summary>
        /// Compute the distance between two line segments
        /// </summary>
        /// <param name="q">Other segment to check.</param>
        /// <returns>Returns the line segment (expressed as
        /// a directed line segment) connecting the close point on
        /// this with the close point on q.
        /// This's origin is the close point on this,
        /// and this's destination is the close point on q.</returns>
        /// <remarks>Distance is final.Length()</remarks>
        public LineSeg GetClosestConnection(LineSeg q)
        {
            HVector u, v;
            Line su, sv;
            Point3D ip1, ip2;
            // u and v are the unit directions used to clamp each closest point onto its own
            // segment.
            u = (this.dest - this.org).Normal;
            v = (q.dest - q.org).Normal;

            // The points where each underlying line meets su become the closest points before any
            // clamping.
            Line s1 = UnderlyingLine, s2 = q.UnderlyingLine;
            su = s1.CommonPerpendicular(s2); // perpendicular line to both lines
                                             // position of the close points on the lines
            ip1 = (Point3D)s1.Intersect(su);
            ip2 = (Point3D)s2.Intersect(su);
            // if segments are not parallel
            if (this.Direction.Cross(q.Direction).Length > 0)
            {
                // Each point is clamped to its own segment independently, by projection onto that
                // segment's direction.
                ClampOntoSegment(u, this, ref ip1);
                ClampOntoSegment(v, q, ref ip2);
            }
            else //if lines are parallel
            {
                // where along the segment  are the nearest points
                double
                    start = this.Direction.Dot(this.Org), // Distances from origin
                    stop = this.Direction.Dot(this.Dest) - start,
                    s1q1 = this.Direction.Dot(q.Org) - start,
                    s1q2 = this.Direction.Dot(q.Dest) - start,
                    low = Math.Max(0, Math.Min(s1q1, s1q2)), high = Math.Min(stop, Math.Max(s1q1, s1q2));
                // Parallel case: low and high bound the part of q's projected range inside [0,
                // stop]. If they overlap, ip1 is the middle of the overlap and ip2 the nearest
                // point on q. For example, this (0,0,0)–(10,0,0) and q (4,1,0)–(14,1,0) give low 4
                // and high 10, so ip1 is (7,0,0) and ip2 is (7,1,0).
                if (high >= low)
                {
                    ip1 = this.OrgPt + (((high + low) * 0.5f) * this.Direction);
                    ip2 = q.GetClosestConnection(ip1).DestPt;
                }
                else
                {
                    // No overlap: low is 0 when q projects before this origin, so ip1 becomes the
                    // origin; otherwise ip2 becomes q's endpoint with the smaller projection. For
                    // q (12,1,0)–(15,1,0), low is 12 and high is 10, so ip2 becomes (12,1,0).
                    if (low is 0)
                    { ip1 = this.OrgPt; }
                    else
                    { ip2 = s1q1 <= s1q2 ? q.OrgPt : q.DestPt; }

                    // high equals stop when q projects past the destination, so ip1 becomes the
                    // destination; otherwise ip2 takes q's endpoint with the larger projection. In
                    // the example above ip1 becomes (10,0,0).
                    if (high == stop) { ip1 = this.DestPt; }
                    else { ip2 = s1q1 <= s1q2 ? q.DestPt : q.OrgPt; }
                }
            }
            // The result runs from the point on this segment to the point on q, and its Length is
            // the distance.
            return new LineSeg(ip1, ip2);

        }

        private void ClampOntoSegment(HVector P1, LineSeg s1, ref Point3D ip1)
        {

            // P1 must point from s1's origin to its destination, so P11 ≤ P12; a point whose
            // projection lies between them is left unchanged.
            double
                                      P11 = s1.Org.Dot(P1),
                                      P12 = s1.Dest.Dot(P1),
                                      P13 = ((HVector)ip1).Dot(P1);
            // then nearest points are on an endpoint
            if (P13 < P11)
            {
                ip1 = s1.OrgPt;
                return;
            }
            if (P12 < P13)
            {
                ip1 = s1.DestPt;
                return;
            }
        }
        /// <summary>
        /// This reverses this with the connected dest.
        /// </summary>
        public void Reverse()
        {
            // Swapping endpoints leaves the cached length valid, and negating dir keeps Direction
            // pointing from the new origin to the new destination without recomputing it.
            Utilities.Swap(ref org, ref dest); dir = -dir;
        }
        #endregion
        // Public properties
        public HVector Org
        {
            get { return (HVector)org; }
            // Every endpoint setter recomputes len and dir from both endpoints, so Length and
            // Direction only read cached values. Code that writes org or dest directly must update
            // those caches itself, as Reverse does.
            set { org = (Point3D)value; len = (org - dest).Length; dir = (dest - org).Normal; }
        }
        public HVector Dest
        {
            get { return (HVector)dest; }
            set { dest = (Point3D)value; len = (org - dest).Length; dir = (dest - org).Normal; }
        }
        public HVector Mid => (HVector)Point3D.GetCenter(new[] { org, dest });
        public Point3D OrgPt { get { return org; } set { org = value; len = (org - dest).Length; dir = (dest - org).Normal; } }
        public Point3D DestPt { get { return dest; } set { dest = value; len = (org - dest).Length; dir = (dest - org).Normal; } }
        public Point3D MidPt => Point3D.GetCenter(new Point3D[] { org, dest });
        public double Length => len;
        public HVector Direction => dir;
        /// <summary>
        /// A new Line is built on each access from Org and the unit Direction.
        /// </summary>
        public Line UnderlyingLine => new Line(Org, Direction);

        /// <summary>
        /// len and dir stay valid only while every change of org or dest goes through a setter or
        /// Reverse.
        /// </summary>
        private Point3D org;
        private Point3D dest;
        private double len;
        private HVector dir;
    }
}
