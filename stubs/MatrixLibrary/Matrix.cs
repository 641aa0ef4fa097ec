// Stand-in for the outside MatrixLibrary (not served): the members MyGeometry's Plane calls, computing for real.
using System;

namespace MatrixLibrary
{
    public class Matrix
    {
        private readonly double[,] values;

        public Matrix(int rows, int columns)
        {
            values = new double[rows, columns];
        }

        public double this[int row, int column]
        {
            get { return values[row, column]; }
            set { values[row, column] = value; }
        }

        /// <summary>
        /// Determinant by Gaussian elimination with partial pivoting.
        /// </summary>
        public static double Det(Matrix matrix)
        {
            int n = matrix.values.GetLength(0);
            if (n != matrix.values.GetLength(1)) throw new ArgumentException("Matrix is not square.");
            var a = (double[,])matrix.values.Clone();
            double det = 1;
            for (int c = 0; c < n; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < n; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                if (a[pivot, c] == 0) return 0;
                if (pivot != c)
                {
                    for (int k = 0; k < n; k++) { var t = a[c, k]; a[c, k] = a[pivot, k]; a[pivot, k] = t; }
                    det = -det;
                }
                det *= a[c, c];
                for (int r = c + 1; r < n; r++)
                {
                    double f = a[r, c] / a[c, c];
                    for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                }
            }
            return det;
        }
    }
}
