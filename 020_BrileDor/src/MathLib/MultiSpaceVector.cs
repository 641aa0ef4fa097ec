/*
 * Turns an HVector, Quaternion or XForm into a flat list of doubles, so that differences, lengths
 * and angles work the same way for all three. Conversion by exact runtime type gives 3 components
 * (X, Y, Z), 4 components (W, X, Y, Z) or 7 components (quaternion followed by translation).
 * ConvertFromVecToObj maps back by component count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Viable also for 4-space
    /// </summary>
    class MultiSpaceVector
    {
        List<double> comps;
        public IEnumerable<double> Components
        {
            get
            {
                return this.comps;
            }
        }
        /// <summary>
        /// Length to be used between two of the viable types, rather than computing 4-space length
        /// </summary>
        public double Length
        {
            get
            {
                double dbl = 0;
                // Euclidean length over however many components the vector holds.
                foreach (double cmp in this.Components)
                {
                    dbl += cmp * cmp;
                }
                return Math.Sqrt(dbl);
            }
        }
        public int Order
        {
            get
            {
                return this.comps.Count;
            }
        }
        internal MultiSpaceVector(IEnumerable<double> compsGiven)
        {
            this.comps = new List<double>(compsGiven);
        }
        public MultiSpaceVector(Object objGiven)
        {
            this.comps = new List<double>();
            // Matches the exact runtime type only. A subtype or any other type gives a vector with
            // no components, of Order 0. The HVector W is dropped.
            if (objGiven.GetType() == typeof(HVector))
            {
                HVector given = (HVector)objGiven;
                comps.Add(given.X);
                comps.Add(given.Y);
                comps.Add(given.Z);
            }
            else if (objGiven.GetType() == typeof(Quaternion))
            {
                Quaternion qtnGiven = (Quaternion)objGiven;
                comps.Add(qtnGiven.W);
                comps.Add(qtnGiven.X);
                comps.Add(qtnGiven.Y);
                comps.Add(qtnGiven.Z);
            }
            else if (objGiven.GetType() == typeof(XForm))
            {
                Quaternion qtn;
                HVector vecMove;
                // Splits the transform into its rotation quaternion and translation before
                // flattening them.
                MatrixProcessor.GetIndependentRotationTranslation((XForm)objGiven, out qtn, out vecMove);
                comps.Add(qtn.W);
                comps.Add(qtn.X);
                comps.Add(qtn.Y);
                comps.Add(qtn.Z);
                comps.Add(vecMove.X);
                comps.Add(vecMove.Y);
                comps.Add(vecMove.Z);
            }
        }
        public double DotProduct(MultiSpaceVector vecInput)
        {
            // Vectors of different orders give NaN instead of throwing.
            if (this.comps.Count != vecInput.comps.Count)
                return double.NaN;
            double dim = 0;
            for (int k = 0; k < this.comps.Count; k++)
            {
                dim += this.comps[k] * vecInput.comps[k];
            }
            return dim;
        }
        public static MultiSpaceVector operator -(MultiSpaceVector obj0, MultiSpaceVector obj1)
        {
            List<double> dims = new List<double>();
            // Mismatched orders return an empty vector, not an exception.
            if (obj0.Order == obj1.Order)
            {
                for (int k = 0; k < obj0.comps.Count; k++)
                {
                    dims.Add(obj0.comps[k] - obj1.comps[k]);
                }
            }
            return new MultiSpaceVector((IEnumerable<double>)dims);
        }
        public static MultiSpaceVector operator +(MultiSpaceVector obj0, MultiSpaceVector obj1)
        {
            List<double> dims = new List<double>();
            if (obj0.Order == obj1.Order)
            {
                for (int k = 0; k < obj0.comps.Count; k++)
                {
                    dims.Add(obj0.comps[k] + obj1.comps[k]);
                }
            }
            return new MultiSpaceVector((IEnumerable<double>)dims);
        }
        public double GetDihedralAngle(MultiSpaceVector objGiven)
        {
            // The result lies in [0, π] radians. It is NaN when either length is zero or when the
            // orders differ.
            return Math.Acos(DotProduct(objGiven) / Length / objGiven.Length);
        }
        public override string ToString()
        {
            string str = "";
            for (int k = 0; k < this.Order; k++)
            {
                // Each component gets a 10-character field with five decimals, so 1.5 becomes "
                // 1.50000".
                str += string.Format("{0,10:0.00000}", comps[k]);
            }
            return str;
        }

        public static Object ConvertFromVecToObj(MultiSpaceVector vecGiven)
        {
            if (vecGiven.comps.Count == 3)
                return new HVector(vecGiven.comps[0], vecGiven.comps[1],vecGiven.comps[2], 1);
            if (vecGiven.comps.Count == 4)
                return new Quaternion(vecGiven.comps[0], vecGiven.comps[1], vecGiven.comps[2], vecGiven.comps[3]);
            if (vecGiven.comps.Count == 7)
            {
                Quaternion qtn = new Quaternion(vecGiven.comps[0], vecGiven.comps[1], vecGiven.comps[2], vecGiven.comps[3]);
                // The quaternion is normalized before the cast to XForm, and the translation is
                // then applied on the left.
                return XForm.Translate(vecGiven.comps[4], vecGiven.comps[5], vecGiven.comps[6]) * (XForm)(qtn / qtn.Length);
            }
            // Any other component count returns the MultiSpaceVector itself.
            return vecGiven;
        }
    }
}
