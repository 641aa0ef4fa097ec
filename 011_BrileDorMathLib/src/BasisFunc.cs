namespace BrileDor.MathLib
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds a knot vector of length Order + NumberOfCtrlPoint and evaluates basis functions and
    /// their derivatives over it.
    /// </summary>
    public class BasisFunc
    {
        #region Fields
        private uint ctrlPtCount;
        private Double[] knotVector;
        #endregion

        public BasisFunc(byte order, uint numberOfCtrlPoint)
        {
            // first some validation
            if (order < 1)
            {
                throw new ArgumentException("BasisFunc: invalid parameter");
            }

            this.Order = order;
            this.ctrlPtCount = numberOfCtrlPoint;
            // Knot count is order plus control points, e.g. order 3 with 5 points gives 8 knots.
            this.knotVector = new double[order + this.ctrlPtCount];

            // see Eqs. A2.1 and A2.2 on p. 454
            // these create a clamped, uniform blending functions...

            // first fill out (order) number of points at front and back
            for (byte i = 0; i < order; ++i)
            {
                this.knotVector[i] = 0.0;
                // Mirrors the front fill so the last order entries are 1, clamping both ends.
                this.knotVector[order + this.ctrlPtCount - 1 - i] = 1.0;
            }

            // now create the parameter values for the uniform distibution
            // between 0 and 1 for the rest
            for (uint i = order; i < this.ctrlPtCount; ++i)
            {
                // Interior knots are evenly spaced; order 3 with 5 points gives 1/3 and 2/3 at
                // indices 3 and 4.
                this.knotVector[i] = (double) (i + 1U - order) / (this.ctrlPtCount - order + 1U);
            }
        }

        public void InitaliseNonUniform()
        {
            for (int i = 0; i < this.NumberOfCtrlPoint + this.Order; i++)
            {
                if (i < this.Order)
                {
                    knotVector[i] = 0;
                }
                else if (i >= this.NumberOfCtrlPoint)
                {
                    knotVector[i] = 1;
                }
                else
                {
                    // Interior ramp starts at index order-1, so order 3 with 5 points gives 0,
                    // 1/3, 2/3 at indices 2 to 4.
                    knotVector[i] = (double)(i - (this.Order - 1)) / (this.NumberOfCtrlPoint - (this.Order - 1));
                }
            }
        }

        public void InitializeUniform()
        {
            // Spacing between knots; order 3 with 5 points gives 1/3.
            double constV = 1.0 / (NumberOfCtrlPoint - (Order - 1.0));

            for (int i = this.Order - 1; i <= this.NumberOfCtrlPoint; i++)
            {
                // Indices order-1 through NumberOfCtrlPoint run from 0 to 1 in steps of constV.
                Knots[i] = (i - (this.Order - 1)) * constV;
            }

            for (int i = 1; i < this.Order; i++)
            {
                // Front knots continue below zero instead of repeating, so this vector is not
                // clamped.
                Knots[this.Order - 1 - i] = -i * constV;
                Knots[(int)this.NumberOfCtrlPoint + i] = this.Knots[(int)this.NumberOfCtrlPoint] + i * constV;
            }
        }
        /// <summary>
        /// Gets the order of the basis function.
        /// </summary>
        public byte Order { get; }

        // the only safe thing is if we can set the whole knot vector,
        // but at least we can allow to adjust the number of CPs
        /// <summary>
        /// set or get the number of control points for the basis.
        /// </summary>
        public uint NumberOfCtrlPoint
        {
            get
            {
                return this.ctrlPtCount;
            }
            set
            {
                this.ctrlPtCount = value;
                // Resizing keeps existing knots and zero-fills new slots, so callers must rewrite
                // the vector after growing it.
                Array.Resize(ref this.knotVector, this.Order + (int)this.ctrlPtCount);
            }
        }
        /// <summary>
        /// Gets knot vector.
        /// </summary>
        public IList<double> Knots
        {
            get { return this.knotVector; }
        }

        /// <summary>
        /// Implementation of "A2.5 A Slimmer Version" (The NURBS Book, Second edition, p. 606)
        /// </summary>
        /// <param name="u"></param>
        /// <returns></returns>
        public double AdjustParameter(double u)
        {
            // Values below the first usable knot are clamped up to it.
            if (u < this.knotVector[this.Order - 1])
            {
                u = this.knotVector[this.Order - 1];
            }
            else if (u >= this.knotVector[this.ctrlPtCount])
            {
                // Both branches give the same result: a value just below the end knot, so the
                // search never lands on an empty final span.
                if (this.knotVector[this.ctrlPtCount + this.Order - 1] == this.knotVector[this.ctrlPtCount])
                { 
                    // This eventuality is not mentioned by Piegl and Tiller, but it's clear to me that it should be handled.                
                    // the option is to give something really close to the end of the range... very near u=1.
                    u = this.knotVector[this.ctrlPtCount] - Constants.DoubleEpsilon;
                }
                else
                {
                    u = this.knotVector[this.ctrlPtCount] - Constants.DoubleEpsilon;
                }
            }
            return u;
        }

        // corrected n to n+1 in the search bound due to array index error;
        // the end check uses n, the end knot of the domain
        internal uint FindSpan(double u)
        {
            // first try easier cases
            if (this.ctrlPtCount == 1U)
            {
                // With a single control point there is only one span to return.
                return 0U;
            }

            // if at periphery, return edge value
            if (u == this.knotVector[this.ctrlPtCount])
            {
                // A parameter equal to the end knot maps straight to the last span instead of
                // entering the bisection.
                return this.ctrlPtCount - 1U;
            }

            // not there - do a bisecting search to find the correct span
            uint low = this.Order - 1U;
            uint high = this.ctrlPtCount + 1U;
            uint mid = (low + high) / 2U;
            // Loop ends when knot[mid] <= u < knot[mid+1]; u outside the searched range would not
            // satisfy this, so callers clamp first.
            while (this.knotVector[mid] > u || u >= this.knotVector[mid + 1])
            {
                if (this.knotVector[mid] > u)
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }

                mid = (low + high) / 2U;
            }

            return mid;
        }

        // much of this can be optimised for the case we're always
        // calling the function for the same value of u
        // e.g. for drawing, which uses the same value for
        // dimensions 1,2(,3 and 4 in RationalNonUniform version)
        // particularly the first for loop
        // although also the triangle array calculation
        // the last inner for loop can also be optimised
        // ie break it out separately as follows
        // 1. calculate basis value at n=0
        // 2. assigns 1st n-1 columns of matrix
        // 3. calculates the nth column of matrix 
        // NB need to hold a temporary matrix (n-1)x(n-1) 
        // corrected n to n+1 due to array index error
        // always used 'n+1' instead
        // also basis array assumed to be n+1 points
        internal uint dBlendSlim(double u, uint n, ref double[,] basis)
        {
            // first adjust the passed-in value of u for buggy inputs, as per p.606
            u = this.AdjustParameter(u);

            // now map it onto he correct point in the knot vector, 'u'.
            // A9.6 The NURBS Book, 2nd ed, p. 606
            double u1 = (u * (this.knotVector[this.ctrlPtCount] - this.knotVector[this.Order - 1])) + this.knotVector[this.Order - 1];

            // precalculate values
            int p = this.Order - 1;

            // check the size...
            if (basis.GetLength(0) < n + 1U || basis.GetLength(1) < this.Order)
            {
                basis = new double[n + 1, this.Order];
            }

            // first, clean the array...
            for (uint i = 0U; i < this.Order; i++)
            {
                for (uint j = 0U; j <= n; j++)
                {
                    basis[j, i] = 0;
                }
            }

            // first step is to produce temp array N, of the 0th order 1-dim functions, which equal 1
            // where that span occurs and 0 everywhere else. (see Eq 2.5 , p.50 in NURBS Book(2nd ed))
            // basically what this does is to lighten the memory loads during calculating basis functions
            // - good example of benefits of understanding the math...
            uint span = this.FindSpan(u1);

            // triangle array        
            double[,] triangleArray = new double[this.Order, this.Order];

            // left and right arrays in one segment to maximise cache hits
            double[] left = new double[this.Order];
            double[] right = new double[this.Order];

            // corresponds lines 11 - 18 on P.70
            triangleArray[0, 0] = 1;
            left[0] = right[0] = 1;

            for (int j = 1; j <= p; j++)
            {
                // left[j] and right[j] are distances from u1 to knots behind and ahead of the
                // span, as in the triangular recurrence.
                left[j] = u1 - this.knotVector[span + 1U - j];
                right[j] = this.knotVector[span + j] - u1;
                double saved = 0;

                for (int r = 0; r < j; r++)
                {
                    // Lower triangle holds knot differences; the upper triangle holds the basis
                    // values of rising degree.
                    triangleArray[j, r] = right[r + 1] + left[j - r];
                    double temp = triangleArray[r, j - 1] / triangleArray[j, r];
                    triangleArray[r, j] = saved + (right[r + 1] * temp);
                    saved = left[j - r] * temp;
                }

                // Final entry of each row closes the recurrence so values in a row sum to one.
                triangleArray[j, j] = saved;
            }

            // load the bottom row values as basis = row 0
            for (int j = 0; j <= p; j++)
            {
                basis[0, j] = triangleArray[j, p];
            }

            // now we need to calculate all the subsequent orders. Orders 2 to n.
            // this calculates (n+1) x (n+1) array use array 'a' to store recent results
            double[,] temp2 = new double[this.Order, this.Order];

            // p1 and p2 alternate between two rows of temp2, so only two rows of coefficients are
            // kept at once.
            int p1 = 0;
            int p2 = 1;

            // store the 0th element of the array and set 'temp'

            for (int i = 0; i <= p; i++)
            {
                p1 = 0;
                p2 = 1;
                temp2[0, 0] = 1;

                for (int k = 1; k <= n; k++)
                {
                    double taken = 0;
                    int k2 = i - k;
                    int j2 = p - k;

                    // here is where we do the calculation according to Eq. A2.3 in NURBS book.
                    if (i >= k)
                    {
                        // condition : j >= rs - n => fixed here
                        temp2[p2, 0] = temp2[p1, 0] / triangleArray[j2 + 1, k2];
                        taken = temp2[p2, 0] * triangleArray[k2, j2];
                    }

                    // Limits j so the triangle indices k2 + j and j2 + 1 stay within 0 to p.
                    int j1 = k2 >= -1 ? 1 : -k2;
                    int j22 = i - 1 <= j2 ? k - 1 : p - i;
                    for (int j = j1; j <= j22; j++)
                    {
                        // conditions : j@ >= -n : fixed here
                        temp2[p2, j] = (temp2[p1, j] - temp2[p1, j - 1]) / triangleArray[j2 + 1, k2 + j];
                        taken += temp2[p2, j] * triangleArray[k2 + j, j2];
                    }

                    if (i <= j2)
                    {
                        temp2[p2, k] = -temp2[p1, k - 1] / triangleArray[j2 + 1, i];
                        taken += temp2[p2, k] * triangleArray[i, j2];
                    }

                    // save the result...
                    basis[k, i] = taken;

                    // swap 'a' and 'temp'
                    int temp = p1;
                    p1 = p2;
                    p2 = temp;
                }
            }

            // multiple through by correct factors (Eq A2.3, p. 70)
            int t = p;
            for (int k = 1; k <= n; k++)
            {
                for (int j = 0; j <= p; j++)
                {
                    basis[k, j] *= t;
                }

                t *= p - k;
            }

            // Returns the index of the first control point that the nonzero basis values apply to.
            return span - (this.Order - 1U);
        }
        #region Paste

        public void InsertKnot(double k1, ushort repeat)
        {
            // A repeat of zero leaves the knot vector untouched.
            if (repeat < 1){
             return;
            }

            this.NumberOfCtrlPoint = this.NumberOfCtrlPoint + repeat;

            for (uint i = 0; i < repeat; i++){
                // New slots opened by the resize are filled with the knot, then sorting moves it
                // into place, giving it multiplicity repeat.
                this.knotVector[this.knotVector.Length - repeat + i] = k1;
            }

            Array.Sort(this.knotVector);
        }

        #endregion
    }
}
