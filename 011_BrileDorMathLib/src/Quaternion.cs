using System;
using System.Collections.Generic;

namespace BrileDor.MathLib
{
    /// <summary>
    /// Quaternion is a 4D homogenous vector, consisted of one W-axis and X, Y, Z axis.
    /// W axis is the real part of the Quaternion, X, Y and Z axis are imaginary parts.
    /// i^2 = j^2 = k^2 = ijk = -1,
    /// ij = k, jk = i, ki = j, ji = -k, kj = -i, ik = -j,
    /// </summary>
    public struct Quaternion : IComparable
    {
        private HVector _v;

        /// <summary>
        /// Construct by W-axis and X-axis, Y-axis, Z-axis
        /// </summary>
        /// <param name="w"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public Quaternion(double w, double x, double y, double z)
        {
            _v = new HVector (x, y, z, 1);

            W = w;
        }

        /// <summary>
        /// Constructor by a rotation.
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="dir"></param>
        public Quaternion(double angle, HVector dir)
        {
            // The angle is in radians. This builds (cos(a/2), sin(a/2)·axis): a quarter turn about
            // X gives W = X ≈ 0.7071. The axis is normalized first, so its length does not matter.
            W = Math.Cos(0.5 * angle);

            double s = Math.Sin(0.5 * angle);
            dir = dir.Normal;

            _v = new HVector(dir.X*s, dir.Y*s, dir.Z*s, 1);
        }

        public Quaternion(XForm m)
        {
            // Every field must be assigned before the W property setter can be called inside a
            // struct constructor.
            this = default(Quaternion);
            // For a rotation matrix, 1 + trace = 4W². The clamp keeps a slightly negative rounding
            // result from turning Sqrt into NaN. The identity gives tr = 4 and W = 1.
            double tr = 1 + m[0, 0] + m[1, 1] + m[2, 2];
            tr = Utilities.Clamp(tr, 0, double.MaxValue);
           W = 0.5 * Math.Sqrt(tr);
            // These antisymmetric differences equal 4W times X, Y and Z, which is why each is
            // divided by 4W below.
            double di = m[2, 1] - m[1, 2];
            double dj = m[0, 2] - m[2, 0];
            double dk = m[1, 0] - m[0, 1];
            
            // At or near W == 0 (a half turn, where the trace is -1) the differences are zero or
            // rounding noise and carry no axis. The angle and axis then come from ScrewMotion instead.
            if (W > Constants.SingleEpsilon)
            {
                _v = new HVector(0.25 * di / W, 0.25 * dj / W, 0.25 * dk / W, 1);
            }
            else
            {              
                //It is transformation of screw motion
                ScrewMotion screw = new ScrewMotion(m);
                W = Math.Cos(0.5 * screw.Angle);

                double s = Math.Sin(0.5 * screw.Angle);
                var dir = screw.AxialLine.Direction;
                _v = new HVector(dir.X * s, dir.Y * s, dir.Z * s, 1);
            }
       }

        #region Override methods
        /// <summary>
        /// Compare the difference between two Quaternions.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(Object obj)
        {
            // Two quaternions are equal when every component differs by less than
            // Constants.SingleEpsilon. Otherwise W decides the order, then X, Y and Z. q and -q
            // give the same rotation but compare unequal.
            var opr = (Quaternion)obj;

            double dif = 0.0;

            if (dif < Math.Abs(W - opr.W))
                dif = Math.Abs(W - opr.W);

            if (dif < Math.Abs(X - opr.X))
                dif = Math.Abs(X - opr.X);

            if (dif < Math.Abs(Y - opr.Y))
                dif = Math.Abs(Y - opr.Y);

            if (dif < Math.Abs(Z - opr.Z))
                dif = Math.Abs(Z - opr.Z);

            if (dif < Constants.SingleEpsilon)
                return 0;

            if (this.W != opr.W)
                return (this.W < opr.W) ? -1 : 1;
            if (this.X != opr.X)
                return (this.X < opr.X) ? -1 : 1;
            if (this.Y != opr.Y)
                return (this.Y < opr.Y) ? -1 : 1;
            return (this.Z < opr.Z) ? -1 : 1;
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Hash codes are compared first. Equals is true only when the hashes match exactly and
            // CompareTo also finds every component within tolerance. A null obj gives false.
            if (this.GetHashCode() != obj?.GetHashCode())
                return false;

            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// Hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return _v.GetHashCode() + 23*W.GetHashCode();
        }

        #endregion

        #region Operators
        /// <summary>
        /// Quaternion equals
        /// </summary>
        /// <param name="leftOperand"></param>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public static bool operator ==(Quaternion leftOperand, Quaternion rightOperand)
        {
            if (Object.ReferenceEquals(leftOperand, null))
                return Object.ReferenceEquals(rightOperand, null);
            return leftOperand.Equals(rightOperand);
        }
        /// <summary>
        /// Quaternion not equals
        /// </summary>
        /// <param name="leftOperand"></param>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public static bool operator !=(Quaternion leftOperand, Quaternion rightOperand)
        {
            return !(leftOperand == rightOperand);
        }

        /// <summary>
        /// Format output
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("{0:g4}, {1:g4}i, {2:g4}j, {3:g4}k", this.W,this.X,this.Y,this.Z);
        }
        #endregion
        #region Converters
        /// <summary>
        /// Convert to XForm.
        /// </summary>
        /// <param name="q"></param>
        /// <returns></returns>
        public static explicit operator XForm(Quaternion q)
        {          
            // Dividing by the squared length lets a non-unit quaternion still give a rotation. For
            // (0,0,0,2) the factor is 1/4, giving [0,0] = [1,1] = -1 and [2,2] = 1. A zero
            // quaternion gives infinite or NaN entries.
            var len = q.Length;
            len = 1 / (len * len);
            return new XForm
            {
                [0,0] = 1-2*len*(q.Y*q.Y+q.Z*q.Z),
                [0,1] = 2*len*(q.X*q.Y-q.Z*q.W),
                [0,2] = 2*len*(q.X*q.Z +q.Y*q.W),
                [1,0] = 2*len*(q.X*q.Y + q.Z*q.W),
                [1,1] = 1-2*len*(q.X*q.X+q.Z*q.Z),
                [1,2] = 2*len*(q.Y*q.Z - q.X*q.W),
                [2,0] = 2*len*(q.X*q.Z-q.Y*q.W),
                [2,1] = 2*len*(q.Y*q.Z+q.X*q.W),
                [2,2] = 1-2*len*(q.X*q.X + q.Y*q.Y)
            };
        }
        #endregion

        #region Unary operators
        public static Quaternion operator - (Quaternion opn)
        {
            return new Quaternion(-opn.W, -opn.X, -opn.Y, -opn.Z);
        }
        /// <summary>
        /// Conjugate.
        /// </summary>
        /// <param name="opn"></param>
        /// <returns></returns>
        public static Quaternion operator ~(Quaternion opn)
        {
            // For a unit quaternion the conjugate is the inverse, so it reverses the rotation.
            return new Quaternion(opn.W, -opn.X, -opn.Y, -opn.Z);
        }
        #endregion

        #region Binary operators
        public static Quaternion operator +(Quaternion leftOperand, Quaternion rightOperand)
        {
            return new Quaternion(leftOperand.W + rightOperand.W, leftOperand.X + rightOperand.X, leftOperand.Y + rightOperand.Y, leftOperand.Z + rightOperand.Z);
        }

        public static Quaternion operator -(Quaternion leftOperand, Quaternion rightOperand)
        {
            return new Quaternion(leftOperand.W - rightOperand.W, leftOperand.X - rightOperand.X, leftOperand.Y - rightOperand.Y, leftOperand.Z - rightOperand.Z);
        }
        /// <summary>
        /// (a+bi+cj+dk)(e+fi+gj+hk)=(ae−bf−cg−dh) + (af+be+ch−dg)i + (ag−bh+ce+df)j + (ah+bg−cf+de)k
        /// </summary>
        /// <param name="leftOperand"></param>
        /// <param name="rightOperand"></param>
        /// <returns></returns>
        public static Quaternion operator *(Quaternion leftOperand, Quaternion rightOperand)
        {
            // The product is not commutative, so q1*q2 applies q2's rotation first and differs
            // from q2*q1.
            return new Quaternion(
                leftOperand.W * rightOperand.W - leftOperand._v.Dot(rightOperand._v),
                leftOperand.Y * rightOperand.Z - leftOperand.Z * rightOperand.Y + leftOperand.W * rightOperand.X + leftOperand.X * rightOperand.W,
                leftOperand.Z * rightOperand.X - leftOperand.X * rightOperand.Z + leftOperand.W * rightOperand.Y + leftOperand.Y *rightOperand.W,
                leftOperand.X * rightOperand.Y - leftOperand.Y * rightOperand.X + leftOperand.W * rightOperand.Z + leftOperand.Z * rightOperand.W
                );
        }

        public static Quaternion operator *(Quaternion leftOperand, double rightOperand)
        {
            return new Quaternion(leftOperand.W*rightOperand,leftOperand.X*rightOperand, leftOperand.Y*rightOperand, leftOperand.Z*rightOperand);
        }

        public static Quaternion operator *(double leftOperand, Quaternion rightOperand)
        {
            return new Quaternion(leftOperand*rightOperand.W, leftOperand*rightOperand.X, leftOperand*rightOperand.Y, leftOperand*rightOperand.Z);
        }

        public static Quaternion operator /(Quaternion leftOperand, double rightOperand)
        {
            // Only an exact zero is rejected. The reciprocal is computed once and then multiplied
            // in.
            if (rightOperand == 0)
                throw new DivideByZeroException("rightOperand");

            rightOperand = 1 / rightOperand;
            return new Quaternion(leftOperand.W * rightOperand, leftOperand.X * rightOperand, leftOperand.Y * rightOperand, leftOperand.Z * rightOperand);
        }
        #endregion

        public double Dot(Quaternion rightOperand)
        {
            return _v.Dot(rightOperand._v) + W * rightOperand.W;
        }
        /// <summary>
        /// ~q / (Abs(q)^2)
        /// </summary>
        /// <returns></returns>        
        public Quaternion GetInverse()
        {
            // Inverse = conjugate over the squared length, so (0,1,0,0) inverts to (0,-1,0,0). A
            // zero quaternion throws DivideByZeroException through operator /, and so does Normal.
            return ~this / (Length * Length); 
        }

        /// <summary>
        /// Real part W.
        /// </summary>
        public double W { get; private set; }
        /// <summary>
        /// X-axis can be treated as imaginary part.
        /// </summary>
        public double X { get { return _v.X; } }
        /// <summary>
        /// Y-axis can be treated as imaginary part.
        /// </summary>
        public double Y { get { return _v.Y; } }
        /// <summary>
        /// Z-axis can be treated as imaginary part.
        /// </summary>
        public double Z { get { return _v.Z; } }

        /// <summary>
        /// Length.
        /// </summary>
        public double Length
        {
            get
            {
                return Math.Sqrt(W * W + _v.Dot(_v));
            }
        }
        /// <summary>
        /// Normalize.
        /// </summary>
        public Quaternion Normal { get { return this / Length; } }

        
        /// <summary>
        /// Find transform from quaternion
        /// </summary>
        /// <param name="origs"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        [System.Obsolete("Use Utilities.PointRegister", false)]
        public XForm PointRegister(IList<HVector> origs, IList<HVector> dest)
        {
            return Utilities.PointRegister(origs, dest);
        }
        /// <summary>
        /// A classic approach in point rigister.Adaopt from three axes coordinates.
        /// </summary>
        /// <param name="origs"></param>
        /// <param name="dest"></param>
        /// <returns></returns>
        [System.Obsolete("Use Utilities.RegisterBySpringMassesSystem", false)]
        public static XForm RegisterBySpringMassesSystem(IList<HVector> origs, IList<HVector> dest)
        {
            return Utilities.RegisterBySpringMassesSystem(origs, dest);
        }
    }
}
