/*
 * Stores a dense matrix of doubles in a row-major 2D array and provides arithmetic, comparison,
 * elimination-based linear algebra and XML round-tripping. Operators and the derived-matrix
 * methods return new instances, while RowSwitch and the indexer setter change the matrix in place.
 * GetInverse, GetDeterminat and Rank run Gaussian elimination on a clone through the private
 * FindPivot, RowSwitch, ScaleRow and EliminateRow helpers. Products and inverses of matrices with
 * at least 50 rows split row work across four BackgroundWorker tasks, which pull row indices from
 * a shared ConcurrentQueue and signal an AutoResetEvent once the queue is drained; the caller
 * blocks until all four have signalled.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Equality is value-based to six decimal places through CompareTo, which both == and Equals
    /// use; CompareTo only reports equal (0) or not equal (1), never an ordering.
    /// </summary>
    public class Matrix : IComparable, ICloneable
    {
        /// <summary>
        /// Sized [Row, Col] at construction; the shape never changes afterwards because Row and Col
        /// are get-only.
        /// </summary>
        private double[,] data;
        /// <summary>
        /// col defaults to 1, so new Matrix(n) makes an n×1 column vector, as GetEigenVector relies
        /// on. Because the parameters are unsigned, the check can only reject zero.
        /// </summary>
        public Matrix(uint row, uint col = 1U)
        {
            if (row <= 0 || col <= 0)
            {
                throw new ArgumentException("Matrix: Invalid dimension");
            }
            this.Row = row;
            this.Col = col;
            data = new double[Row, Col];
            for (int i = 0; i < Row; i++)
            {
                for (int j = 0; j < Col; j++)
                {
                    data[i, j] = 0.0;
                }
            }
        }
        /// <summary>
        /// Copies every element value into a fresh array of the same shape, exactly as Clone does.
        /// </summary>
        [Obsolete("Call Clone()")]
        public Matrix(Matrix src) : this(src.Row, src.Col)
        {
            for (int i = 0; i < Row; i++)
            {
                for (int j = 0; j < Col; j++)
                {
                    data[i, j] = src.data[i, j];
                }
            }
        }
        /// <summary>
        /// Returns 0 only when obj is a Matrix of the same shape and every pair of entries agrees
        /// after rounding to six decimals. For example, 1.0000004 and 1.0000001 both round to 1.0
        /// and count as equal. Any other input, including null or a non-Matrix, yields 1.
        /// </summary>
        public int CompareTo(object obj)
        {
            Matrix mat = obj as Matrix;
            if (mat == null)
            {
                return 1;
            }
            if (Col != mat.Col || Row != mat.Row)
            {
                return 1;
            }
            for (int i = 0; i < Row; i++)
            {
                for (int j = 0; j < Col; j++)
                {
                    if (Math.Round(data[i, j], 6) != Math.Round(mat.data[i, j], 6))
                    {
                        return 1;
                    }
                }
            }
            return 0;
        }
        public override bool Equals(Object obj)
        {
            return CompareTo(obj) == 0;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Element-wise sum; both operands must have identical Row and Col, otherwise
        /// InvalidOperationException is thrown.
        /// </summary>
        public static Matrix operator +(Matrix leftOperand, Matrix rightOperand)
        {
            if (leftOperand.Col == rightOperand.Col && leftOperand.Row == rightOperand.Row)
            {
                var result = new Matrix(leftOperand.Row, leftOperand.Col);
                for (uint i = 0; i < leftOperand.Row; i++)
                {
                    for (uint j = 0; j < leftOperand.Col; j++)
                    {
                        result.data[i, j] = leftOperand.data[i, j] + rightOperand.data[i, j];
                    }
                }
                return result;
            }
            throw new InvalidOperationException("Incompatible dimension");
        }
        /// <summary>
        /// Element-wise difference, with the same shape requirement as addition.
        /// </summary>
        public static Matrix operator -(Matrix leftOperand, Matrix rightOperand)
        {
            if (leftOperand.Col == rightOperand.Col && leftOperand.Row == rightOperand.Row)
            {
                var result = new Matrix(leftOperand.Row, leftOperand.Col);
                for (uint i = 0; i < leftOperand.Row; i++)
                {
                    for (uint j = 0; j < leftOperand.Col; j++)
                    {
                        result.data[i, j] = leftOperand.data[i, j] - rightOperand.data[i, j];
                    }
                }
                return result;
            }
            throw new InvalidOperationException("Incompatible dimension");
        }
        /// <summary>
        /// Negates every entry into a new matrix of the same shape.
        /// </summary>
        public static Matrix operator -(Matrix rightOperand)
        {
            var result = new Matrix(rightOperand.Row, rightOperand.Col);
            for (uint i = 0; i < rightOperand.Row; i++)
            {
                for (uint j = 0; j < rightOperand.Col; j++)
                {
                    result.data[i, j] = -rightOperand.data[i, j];
                }
            }
            return result;
        }
        /// <summary>
        /// Requires left.Col == right.Row and yields a left.Row × right.Col matrix; for example,
        /// 3×2 times 2×4 gives 3×4. Below 50 left rows a plain triple loop accumulates into the
        /// zero-initialised result.
        /// </summary>
        public static Matrix operator *(Matrix leftOperand, Matrix rightOperand)
        {
            if (leftOperand.Col == rightOperand.Row)
            {
                var result = new Matrix(leftOperand.Row, rightOperand.Col);
                if (leftOperand.Row < 50U)
                {
                    for (uint i = 0; i < leftOperand.Row; i++)
                    {
                        for (uint j = 0; j < rightOperand.Col; j++)
                        {

                            for (uint k = 0; k < leftOperand.Col; k++)
                            {
                                result.data[i, j] += leftOperand.data[i, k] * rightOperand.data[k, j];
                            }
                        }
                    }
                }
                else
                {
                    // Each result row index is queued once, and ConcurrentQueue hands each index
                    // to exactly one worker, so rows are split among the workers without locking.
                    ConcurrentQueue<uint> queue = new ConcurrentQueue<uint>();
                    for (uint i = 0; i < leftOperand.Row; i++)
                    {
                        queue.Enqueue(i);
                    }
                    // One event per worker; the caller waits on all four below so that result is
                    // complete before it is returned.
                    var resetEvent = new AutoResetEvent[4];
                    for (int i = 0; i < resetEvent.Length; i++)
                    {
                        resetEvent[i] = new AutoResetEvent(false);
                        BackgroundWorker bg = new BackgroundWorker()
                        {
                            WorkerReportsProgress = false,
                            WorkerSupportsCancellation = false
                        };
                        bg.DoWork += Multiply_DoWork;
                        // Arguments are passed positionally; Multiply_DoWork reads them back by
                        // the same indexes and takes its event from the last slot.
                        bg.RunWorkerAsync(new object[] { queue, leftOperand, rightOperand, result, resetEvent[i] });
                    }
                    for (int i = 0; i < resetEvent.Length; i++)
                    {
                        resetEvent[i].WaitOne();
                    }
                }
                return result;
            }
            throw new InvalidOperationException("Incompatible dimension");
        }
        /// <summary>
        /// Each worker writes only the result rows it dequeued and only reads left and right. After
        /// the queue runs empty it sets the AutoResetEvent in the last argument slot; without that,
        /// the caller's WaitOne would never return.
        /// </summary>
        private static void Multiply_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = e.Argument as object[];
            ConcurrentQueue<uint> queue = args[0] as ConcurrentQueue<uint>;
            Matrix left = args[1] as Matrix;
            Matrix right = args[2] as Matrix;
            Matrix result = args[3] as Matrix;
            while (queue.Count > 0)
            {
                uint i;
                // A failed TryDequeue means another worker took the last item first; the loop
                // simply re-checks Count and ends.
                if (queue.TryDequeue(out i))
                {
                    for (uint j = 0; j < right.Col; j++)
                    {
                        for (uint k = 0; k < left.Col; k++)
                        {
                            // We don't need AutoResetEvent here since this part is divided into separate Row thread.
                            result.data[i, j] += left.data[i, k] * right.data[k, j];
                        }
                    }
                }
            }
            (args.Last() as AutoResetEvent).Set();
        }
        // Scalar Multiplication
        public static Matrix operator *(Matrix leftOperand, double rightOperand)
        {
            // Scales every entry by rightOperand into a new matrix; the double * Matrix overload
            // below forwards here.
            var result = new Matrix(leftOperand.Row, leftOperand.Col);
            for (uint i = 0; i < leftOperand.Row; i++)
            {
                for (uint j = 0; j < leftOperand.Col; j++)
                {
                    result.data[i, j] = leftOperand.data[i, j] * rightOperand;
                }
            }
            return result;
        }
        // Commutative property
        public static Matrix operator *(double leftOperand, Matrix rightOperand)
        {
            return rightOperand * leftOperand;
        }
        // Scalar divide
        public static Matrix operator /(Matrix leftOperand, double rightOperand)
        {
            // Division is done as multiplication by the reciprocal, so dividing by 4 multiplies
            // every entry by 0.25. An exact zero divisor throws instead of producing infinities.
            if (rightOperand != 0)
            {
                return leftOperand * (1.0 / rightOperand);
            }
            throw new DivideByZeroException("Exception: division by zero");
        }
        public static bool operator ==(Matrix lhs, Matrix rhs)
        {
            // A null left operand is handled here because calling Equals on it would throw. Two
            // nulls compare equal, and a null right operand reaches CompareTo, which reports
            // unequal.
            if (ReferenceEquals(lhs, null))
            {
                return ReferenceEquals(rhs, null);
            }
            return lhs.Equals(rhs);
        }
        public static bool operator !=(Matrix lhs, Matrix rhs)
        {
            return !(lhs == rhs);
        }
        public Matrix GetMinor(uint I, uint J)
        {
            if (Row <= I || Col <= J)
            {
                throw new ArgumentException("Index out of range");
            }
            if (Row <= 1 || Col <= 1)
            {
                throw new InvalidOperationException("Matrix cannot be reduced");
            }
            var retval = new Matrix(Row - 1, Col - 1);
            for (int i = 0; i < Row - 1; i++)
            {
                for (int j = 0; j < Col - 1; j++)
                {
                    retval.data[i, j] = data[i < I ? i : i + 1, j < J ? j : j + 1];
                }
            }
            return retval;
        }
        public static Matrix IdentityMatrix(uint n)
        {
            // The result is n×n with ones on the diagonal; every other entry stays zero from the
            // constructor.
            var I = new Matrix(n, n);
            for (int i = 0; i < n; i++)
            {
                I.data[i, i] = 1.0;
            }
            return I;
        }
        /// <summary>
        /// Swaps the dimensions, so a 2×3 matrix yields a 3×2 one, with T[i,j] taken from [j,i].
        /// </summary>
        public Matrix GetTranspose()
        {
            var T = new Matrix(this.Col, this.Row);
            for (uint i = 0; i < T.Row; i++)
            {
                for (uint j = 0; j < T.Col; j++)
                {
                    T.data[i, j] = this.data[j, i];
                }
            }
            return T;
        }
        /// <summary>
        /// Partial pivoting: scans column r in rows r..Row-1 and returns the row with the largest
        /// magnitude. Ties keep the earlier row, so r is returned when no later row beats it.
        /// </summary>
        private uint FindPivot(uint r)
        {
            var retval = r;
            for (uint i = r + 1; i < this.Row; i++)
            {
                if (Math.Abs(this.data[retval, r]) < Math.Abs(this.data[i, r]))
                {
                    retval = i;
                }
            }
            return retval;
        }
        /// <summary>
        /// Same search as above, but also returns the signed pivot entry, which GetInverse uses to
        /// scale the pivot row to 1.
        /// </summary>
        private uint FindPivot(uint r, out double pivotVal)
        {
            var pivotRow = r;
            pivotVal = this.data[r, r];
            for (uint i = r + 1; i < this.Row; i++)
            {
                if (Math.Abs(this.data[pivotRow, r]) < Math.Abs(this.data[i, r]))
                {
                    pivotRow = i;
                    pivotVal = this.data[pivotRow, r];
                }
            }
            return pivotRow;
        }
        /// <summary>
        /// Multiplies every entry of row r in place.
        /// </summary>
        private void ScaleRow(uint r, double scale)
        {
            for (uint i = 0; i < Col; i++)
            {
                this.data[r, i] *= scale;
            }
        }
        /// <summary>
        /// Gauss–Jordan inversion: a clone m and an identity result receive the same row swaps,
        /// scalings and eliminations, so once m becomes the identity, result holds the inverse. For
        /// each column i, the largest-magnitude pivot is moved to row i and that row is scaled so
        /// the pivot becomes 1. Column i is then cleared from every other row. Only squareness is
        /// checked before the work starts.
        /// </summary>
        public Matrix GetInverse()
        {
            if (this.Row != this.Col)
            {
                throw new InvalidOperationException("Incompatible dimension");
            }
            // Working on a clone leaves this matrix unchanged.
            var m = (Matrix)this.Clone();
            double eps = Constants.DoubleEpsilon;
            ConcurrentQueue<uint> queue = new ConcurrentQueue<uint>();
            // Created once and reused for every column step: each Set is consumed by its matching
            // WaitOne, which resets the event for the next step.
            var resetEvent = new AutoResetEvent[4];
            for (int i = 0; i < resetEvent.Length; i++)
            {
                resetEvent[i] = new AutoResetEvent(false);
            }
            var result = Matrix.IdentityMatrix(m.Row);
            for (uint i = 0; i < m.Row; i++)
            {
                // pivotVal is read before the swap, so after RowSwitch it is the value now sitting
                // at [i,i].
                uint pivotRow = m.FindPivot(i, out double pivotVal);
                double scale = 1.0 / pivotVal;
                if (pivotRow != i)
                {
                    m.RowSwitch(i, pivotRow);
                }
                m.ScaleRow(i, scale);
                if (pivotRow != i)
                {
                    result.RowSwitch(i, pivotRow);
                }
                result.ScaleRow(i, scale);
                // The threshold tests this.Row, so one path is used for the whole inversion.
                if (this.Row >= 50U)
                {
                    // The previous step's workers have drained the queue, so all row indices are
                    // queued again for each column.
                    for (uint j = 0; j < Row; j++)
                    {
                        queue.Enqueue(j);
                    }
                    for (int j = 0; j < resetEvent.Length; j++)
                    {
                        BackgroundWorker bg = new BackgroundWorker()
                        {
                            WorkerReportsProgress = false,
                            WorkerSupportsCancellation = false
                        };
                        bg.DoWork += this.EliminateRow_DoWork;
                        bg.RunWorkerAsync(new object[] { queue, m, result, i, eps, resetEvent[j] });
                    }
                    // Column i+1 may only start after every row has been cleared for column i,
                    // hence the wait on every event.
                    for (int j = 0; j < resetEvent.Length; j++)
                    {
                        resetEvent[j].WaitOne();
                    }
                }
                else
                {
                    for (uint j = 0; j < this.Row; j++)
                    {
                        // The ratio is read before elimination changes row j, and the same ratio
                        // is applied to result, so both matrices receive identical row operations.
                        // Row i itself is skipped inside EliminateRow.
                        double ratio = m.data[j, i];
                        m.EliminateRow(ratio, eps, i, j);
                        result.EliminateRow(ratio, eps, i, j);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Worker for the parallel elimination step: for each dequeued row j, pivot row i is
        /// subtracted from it in both m and I. Distinct workers touch distinct rows, and all of
        /// them only read row i.
        /// </summary>
        private void EliminateRow_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = e.Argument as object[];
            ConcurrentQueue<uint> queue = args[0] as ConcurrentQueue<uint>;
            Matrix m = args[1] as Matrix;
            Matrix I = args[2] as Matrix;
            uint i = (uint)args[3];
            double eps = (double)args[4];
            while (queue.Count > 0)
            {
                uint j;
                if (queue.TryDequeue(out j))
                {
                    double ratio = m.data[j, i];
                    m.EliminateRow(ratio, eps, i, j);
                    I.EliminateRow(ratio, eps, i, j);
                }
            }
            (args.Last() as AutoResetEvent).Set();
        }
        /// <summary>
        /// Subtracts ratio times row r from targetRow across all columns; row r is left untouched,
        /// and the call returns immediately when the two rows are the same. An entry whose new
        /// magnitude falls below eps times its value before subtraction is set to exactly 0.0, so
        /// cancellation residue does not linger as a tiny nonzero.
        /// </summary>
        private void EliminateRow(double ratio, double eps, uint r, uint targetRow)
        {
            if (r == targetRow)
            {
                return;
            }
            for (int i = 0; i < Col; i++)
            {
                double origin = this.data[targetRow, i];
                this.data[targetRow, i] -= ratio * this.data[r, i];
                if (Math.Abs(this.data[targetRow, i]) < eps * origin)
                {
                    this.data[targetRow, i] = 0.0;
                }
            }
        }
        /// <summary>
        /// Exchanges two rows entry by entry in place; swapping a row with itself does nothing.
        /// </summary>
        public void RowSwitch(uint row1, uint row2)
        {
            if (row1 == row2)
            {
                return;
            }
            for (uint i = 0; i < Col; i++)
            {
                Utilities.Swap(ref data[row1, i], ref data[row2, i]);
            }
        }
        /// <summary>
        /// Counts the independent rows left after forward elimination. The working copy always has
        /// Row &lt;= Col: a wide matrix is cloned, and a square or tall one is transposed, which
        /// keeps the rank. For example, [[1,2],[2,4]] transposes to itself, and the swap makes
        /// (2,4) the pivot row. Ratio 0.5 then reduces the other row to (0,0), so the result is 1.
        /// </summary>
        public uint Rank()
        {
            var temp = this.Row < this.Col ? (Matrix)this.Clone() : this.GetTranspose();
            uint rank = 0;
            uint pivotRow;
            double eps = Constants.DoubleEpsilon;
            int pivotCol = -1;
            for (uint i = 0; i < temp.Row; i++)
            {
                pivotRow = i;
                double maxVal = 0;
                // Advances pivotCol until a column has an entry of magnitude at least eps in rows
                // i and below. pivotCol carries over between rows, so pivots only move right.
                // Running out of columns leaves maxVal below eps, which ends elimination.
                do
                {
                    if (pivotCol + 1 >= temp.Col)
                    {
                        break;
                    }
                    pivotCol++;
                    int j = (int)i;
                    for (; j < temp.Row; j++)
                    {
                        if (Math.Abs(temp.data[j, pivotCol]) > maxVal)
                        {
                            maxVal = Math.Abs(temp.data[j, pivotCol]);
                            pivotRow = (uint)j;
                        }
                    }
                } while (maxVal < eps);
                if (maxVal < eps)
                {
                    break;
                }
                // The best row becomes row i. Each lower row with a nonzero entry in pivotCol then
                // has that entry set to exactly zero, and its later entries are reduced using the
                // same residue rule as EliminateRow.
                temp.RowSwitch(i, pivotRow);
                for (uint j = i + 1; j < temp.Row; j++)
                {
                    if (temp.data[j, pivotCol] != 0)
                    {
                        double ratio = temp.data[j, pivotCol] / temp.data[i, pivotCol];
                        temp.data[j, pivotCol] = 0.0;
                        for (var k = pivotCol + 1; k < temp.Col; k++)
                        {
                            double origin = temp.data[j, k];
                            temp.data[j, k] -= ratio * temp.data[i, k];
                            if (Math.Abs(temp.data[j, k]) < eps * origin)
                            {
                                temp.data[j, k] = 0;
                            }
                        }

                    }
                }
            }
            // A row counts toward the rank if any of its entries reaches eps in magnitude, so
            // all-zero rows left by elimination are not counted.
            for (uint i = 0; i < temp.Row; i++)
            {
                for (uint j = 0; j < temp.Col; j++)
                {
                    if (Math.Abs(temp.data[i, j]) >= eps)
                    {
                        rank++;
                        break;
                    }
                }
            }
            return rank;
        }
        [Obsolete("use Tuple<double,Matrix> GetSymmPrimaryEigenVector()", true)]
        public void GetSymmPrimaryEigenVector(out double eigenVal)
        {
            throw new NotImplementedException("Matrix.GetSymmPrimaryEigenVector()");
        }

        /// <summary>
        /// Power iteration for the dominant eigenpair of a symmetric matrix, starting from the
        /// vector whose components are all 1/sqrt(Row). Each loop normalises A·x, multiplies it by
        /// A again, and estimates the eigenvalue as the ratio of the two vectors at their
        /// largest-magnitude component, which keeps the divisor away from zero. It stops when
        /// successive estimates differ by less than Constants.DoubleEpsilon, or after 1500 loops.
        /// </summary>
        public (double eigenVal, Matrix eigenVector) GetSymmPrimaryEigenVector()
        {
            if (!IsSymmetric())
            {
                throw new InvalidOperationException("GetSymmPrimaryEigenVector: Not symmetrical");
            }
            var initial = new Matrix(Row, 1);
            var dilution = 1 / Math.Sqrt(Row);
            for (uint i = 0; i < Row; i++)
            {
                initial[i, 0] = dilution;
            }
            var currentVal = 0.0;
            for (uint loop = 0; loop < 1500; loop++)
            {
                var iteration = this * initial;
                var ratio = (initial.GetTranspose() * iteration)[0, 0];
                dilution = 0;
                for (uint i = 0; i < iteration.Row; i++)
                {
                    dilution += iteration[i, 0] * iteration[i, 0];
                }
                for (uint i = 0; i < iteration.Row; i++)
                {
                    iteration[i, 0] /= Math.Sqrt(dilution);
                }
                initial = this * iteration;
                double max = 0;
                uint maxIndex = 0;
                for (uint i = 0; i < iteration.Row; i++)
                {
                    double temp = iteration[i, 0] * iteration[i, 0];
                    if (max < temp)
                    {
                        max = temp;
                        maxIndex = i;
                    }
                }
                var prevVal = currentVal;
                currentVal = initial[maxIndex, 0] / iteration[maxIndex, 0];
                if (Math.Abs(currentVal - prevVal) < Constants.DoubleEpsilon) // Converged
                {
                    dilution = 0.0;
                    for (uint i = 0; i < initial.Row; i++)
                    {
                        dilution += initial[i, 0] * initial[i, 0];
                    }
                    dilution = Math.Sqrt(dilution);
                    for (uint i = 0; i < initial.Row; i++)
                    {
                        initial[i, 0] /= dilution;
                    }
                    return (currentVal, initial);
                }
                // A NaN or infinite estimate, such as when the iterate collapses to zero, ends the
                // search and returns that value with the first unit basis vector.
                if (double.IsNaN(currentVal) || double.IsInfinity(currentVal))
                {
                    initial[0, 0] = 1;
                    for (uint i = 1; i < initial.Row; i++)
                    {
                        initial[i, 0] = 0;
                    }
                    return (currentVal, initial);
                }
            }
            // Reached only when 1500 loops pass without convergence; the last product is still
            // normalised to unit length before returning.
            dilution = 0.0;
            for (uint i = 0; i < initial.Row; i++)
            {
                dilution += initial[i, 0] * initial[i, 0];
            }
            dilution = Math.Sqrt(dilution);
            for (uint i = 0; i < initial.Row; i++)
            {
                initial[i, 0] /= dilution;
            }
            return (currentVal, initial);
        }

        /// <summary>
        /// Square matrices only. Each off-diagonal pair is compared relative to the largest
        /// magnitude in the strict upper triangle and may differ by at most 1e-6 of it. For
        /// example, with a largest entry of 4, entries 2.000001 and 2.000002 differ by 2.5e-7 of 4
        /// and pass.
        /// </summary>
        public bool IsSymmetric()
        {
            if (this.Row != this.Col)
            {
                return false;
            }
            double max = 0;
            for (int i = 0; i < Row; i++)
            {
                for (int j = i + 1; j < this.Col; j++)
                {
                    if (max < Math.Abs(data[i, j]))
                    {
                        max = Math.Abs(data[i, j]);
                    }
                }
            }
            for (int i = 0; i < this.Row; i++)
            {
                for (int j = i + 1; j < this.Col; j++)
                {
                    if (Math.Abs((data[i, j] - data[j, i]) / max) > 0.000001)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sum of the diagonal entries, defined for square matrices only.
        /// </summary>
        public double GetTrace()
        {
            if (this.Col != this.Row)
            {
                throw new InvalidOperationException("BrileDor.MathLib.Matrix.Trace.get: Invalid dimension");
            }
            double result = 0;
            for (int i = 0; i < this.Col; i++)
            {
                result += data[i, i];
            }
            return result;
        }

        public uint Row { get; }
        public uint Col { get; }
        /// <summary>
        /// c defaults to 0, so column vectors can be read as v[i]. The setter checks bounds and
        /// names the offending index in its message; the getter relies on the array's own bounds
        /// check, which also throws IndexOutOfRangeException.
        /// </summary>
        public double this[uint r, uint c = 0]
        {
            get { return data[r, c]; }
            set
            {
                if (r >= Row)
                {
                    throw new IndexOutOfRangeException($"Matrix index [r:{r} >= Row:{Row}]");
                }
                if (c >= Col)
                {
                    throw new IndexOutOfRangeException($"Matrix index [c:{c} >= Col:{Col}]");
                }
                data[r, c] = value;
            }
        }
        /// <summary>
        /// Determinant by Gaussian elimination with partial pivoting on a clone: each row swap
        /// flips the sign, and the diagonal product is multiplied in at the end. For example,
        /// [[0,2],[3,4]] swaps rows (sign -1) to [[3,4],[0,2]], giving -1·3·2 = -6.
        /// </summary>
        public double GetDeterminat()
        {
            if (this.Row != this.Col)
            {
                throw new InvalidOperationException("Incompatible dimension");
            }
            var m = (Matrix)this.Clone();
            double eps = Constants.DoubleEpsilon;
            double scale = 1.0;
            for (uint i = 0; i < m.Row; i++)
            {
                uint pivotRow = m.FindPivot(i);
                if (i != pivotRow)
                {
                    m.RowSwitch(i, pivotRow);
                    scale = -scale;
                }
                for (uint j = i + 1; j < m.Row; j++)
                {
                    // Rows already zero in the pivot column need no elimination.
                    if (m.data[j, i] != 0.0)
                    {
                        double ratio = m.data[j, i] / m.data[i, i];
                        m.EliminateRow(ratio, eps, i, j);
                    }
                }
            }
            for (int i = 0; i < m.Col; i++)
            {
                scale *= m.data[i, i];
            }
            return scale;
        }
        /// <summary>
        /// Returns a new Matrix of the same shape holding copies of every entry, so the result
        /// shares no storage with this one.
        /// </summary>
        public object Clone()
        {
            var retval = new Matrix(Row, Col);
            for (int i = 0; i < Row; i++)
            {
                for (int j = 0; j < Col; j++)
                {
                    retval.data[i, j] = data[i, j];
                }
            }
            return retval;
        }
        /// <summary>
        /// Solves (A - eigenValue*I)v = 0 through the minor with the largest absolute determinant,
        /// sets component c to 1, and normalises the result to unit length.
        /// </summary>
        public Matrix GetEigenVector(double eigenValue)
        {
            // Both dimensions must be at least 2, because GetMinor rejects smaller matrices. The
            // loops form A − λI, then compute every minor's determinant to find the largest in
            // magnitude. That minor's row r is the equation dropped from the system, and its
            // column c is the component held fixed.
            var eigenVector = new Matrix(this.Row);
            var matrix = new Matrix(this.Row, this.Col);
            for (uint i = 0; i < Row; i++)
            {
                for (uint j = 0; j < this.Col; j++)
                {
                    matrix[i, j] = this[i, j];
                }
                matrix[i, i] -= eigenValue;
            }
            double value = 0.0;
            int r = -1, c = -1;
            for (uint i = 0; i < Row; i++)
            {
                for (uint j = 0; j < this.Col; j++)
                {
                    double temp = matrix.GetMinor(i, j).GetDeterminat();
                    if (value < Math.Abs(temp))
                    {
                        value = Math.Abs(temp);
                        r = (int)i;
                        c = (int)j;
                    }
                }
            }
            var reduced = matrix.GetMinor((uint)r, (uint)c);
            var b = new Matrix(this.Row - 1, 1);
            for (uint i = 0; i < this.Row - 1; i++)
            {
                // The right-hand side is minus column c with row r removed, which moves the fixed
                // component's contribution across the equals sign.
                b[i, 0] = -matrix[i < r ? i : i + 1, (uint)c];
            }
            b = reduced.GetInverse() * b;
            for (uint i = 0; i < this.Row; i++)
            {
                // The solved values fill every position except c, which gets the fixed 1;
                // positions after c read from b one index lower.
                eigenVector[i, 0] = i < c ? b[i, 0] : i == c ? 1.0 : b[i - 1, 0];
            }
            double sum = 0;
            for (uint i = 0; i < this.Row; i++)
            {
                sum += eigenVector[i] * eigenVector[i];
            }
            // Scales the vector to unit length; for example, (1,1) becomes about (0.7071,0.7071).
            eigenVector /= Math.Sqrt(sum);
            return eigenVector;
        }
        /// <summary>
        /// Writes a Matrix element with Name (when given), Mode, Row and Col attributes, plus one
        /// Row child per matrix row. The mode test ignores case. Base64 mode stores each row as the
        /// Base64 text of Utilities.GetBytes over its doubles. Any other mode writes
        /// invariant-culture values, each followed by a comma; for example, row [1.5, 2] becomes
        /// "1.5,2,".
        /// </summary>
        public XmlElement GenerateXmlElement(XmlDocument doc, string elementName, string mode = "Base64")
        {
            var node = doc.CreateElement("Matrix");
            if (!string.IsNullOrEmpty(elementName))
            {
                node.SetAttribute("Name", elementName);
            }
            node.SetAttribute("Mode", mode);
            node.SetAttribute("Row", $"{Row}");
            node.SetAttribute("Col", $"{Col}");
            for (uint r = 0; r < Row; r++)
            {
                var child = doc.CreateElement("Row");
                if (mode.ToLower() == "base64")
                {
                    double[] temp = new double[Col];
                    for (ushort c = 0; c < Col; c++)
                    {
                        temp[c] = this[r, c];
                    }
                    child.InnerText = Convert.ToBase64String(Utilities.GetBytes(temp));
                }
                else
                {
                    for (ushort c = 0; c < Col; c++)
                    {
                        child.InnerText += $"{this[r, c].ToString(CultureInfo.InvariantCulture.NumberFormat)},";
                    }
                }
                node.AppendChild(child);
            }
            return node;
        }
        /// <summary>
        /// Reads what GenerateXmlElement writes: the dimensions come from the attributes, and each
        /// Row child fills the next row in document order. Text rows may be separated by commas,
        /// semicolons or backslashes, and empty pieces, such as the one after a trailing comma, are
        /// dropped. Only the first Col values of each row are used.
        /// </summary>
        public static Matrix LoadXmlElement(XmlElement node)
        {
            if (node.Name != "Matrix")
            {
                throw new InvalidOperationException();
            }
            var retval = new Matrix(uint.Parse(node.GetAttribute("Row")), uint.Parse(node.GetAttribute("Col")));
            var collection = node.SelectNodes("Row");
            uint idx = 0;
            foreach (XmlElement child in collection)
            {
                // The mode comes from the parent element rather than the row and is compared
                // without regard to case.
                if (node.GetAttribute("Mode").ToLower() == "base64")
                {
                    var rows = Utilities.GetDoubles(Convert.FromBase64String(child.InnerText));
                    for (ushort c = 0; c < retval.Col; c++)
                    {
                        retval[idx, c] = rows[c];
                    }
                }
                else
                {
                    var temp = child.InnerText.Split(new char[] { ',', ';', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    for (ushort c = 0; c < retval.Col; c++)
                    {
                        retval[idx, c] = double.Parse(temp[c], CultureInfo.InvariantCulture.NumberFormat);
                    }
                }
                idx++;
            }
            return retval;
        }
    }
}
