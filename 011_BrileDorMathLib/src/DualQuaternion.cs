using System;

namespace BrileDor.MathLib
{
	/// <summary>
	/// This class implements dual quaternions.
	/// </summary>
	public class DualQuaternion : System.IComparable
	{
		// Math methods
		#region IComparable Members

		// CompareTo semantics:
		// Less than     returns -1
		// Equal to      returns  0
		// Greater than  returns  1
		/// <summary>
		/// The method compares the current DualQuaternion with the DualQuaternion in the 
		/// arguement and determines the state of the qaternions.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns> 
		/// Less than     returns -1
		/// Equal to      returns  0
		/// Greater than  returns  1
		/// </returns>
		public int CompareTo(Object obj)
		{
			// Any object that is not a DualQuaternion, including null, compares as greater.
			DualQuaternion other = obj as DualQuaternion;
			if (other == null)
				return 1;

			// Ordering looks at the real parts, and at the dual parts when the real parts compare
			// equal.
			if (real.Equals(other.real) && dual.Equals(other.dual))
				return 0; // Equal
			else if (real.CompareTo(other.real) < 0 || (real.CompareTo(other.real) == 0 && dual.CompareTo(other.dual) < 0))
				return -1;
			else
				return 1;
		}

		/// <summary>
		/// The determines if the current object is equal to the paramater passed.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns>true if object is Equal and false otherwise</returns>
		public override bool Equals(object obj)
		{
			return (CompareTo(obj) == 0);
		}

		/// <summary>Returns a hash code for this object; a value
		/// which is useful when storing objects in hashtables.
		/// Must implement IComparable to use this method.
		/// </summary>
		/// <returns>big number</returns>
		public override int GetHashCode()
		{
			// Equals compares by value but the hash is by reference, so two equal instances can
			// hash differently in a hashtable.
			return base.GetHashCode();
		}
		#endregion

	

		#region Constructors
		/// <summary>
		/// Default constructor
		/// </summary>
		public DualQuaternion()
		{
			real = new Quaternion(1, 0, 0, 0);
			dual = new Quaternion(0, 0, 0, 0);
		}

		/// <summary>
		/// Initialized quaternion with the given quaternion values
		/// </summary>
		public DualQuaternion(Quaternion r, Quaternion d)
		{
			real = r;
			dual = d;
		}

		/// <summary>
		/// Initialized quaternion with the given quaternion values
		/// </summary>
		public DualQuaternion(Quaternion r, HVector t)
		{
			// The rotation is normalized first; otherwise the dual part would not encode t
			// exactly. The dual part is t*r/2, which the Translation property inverts as
			// 2*dual*~real.
			real = r.Normal;
			dual = 0.5 * (new Quaternion(0, t.X, t.Y, t.Z) * real);
		}

		#endregion

		#region Member variables
		private Quaternion real;		// rotation
		private Quaternion dual;		// translation
		#endregion

		#region DualQuaternion Members

		/// <summary>
		/// Returns the dot product of the quaternion with the parameter quaternion.
		/// </summary>
		/// <param name="rightOperand">Quaternion multiplier</param>
		public double Dot(DualQuaternion rightOperand)
		{
			// Only the rotation parts take part in this dot product; the dual part is ignored.
			return	this.real.Dot(rightOperand.real);
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Returns a description of the dual quaternion in the format (real) + (dual)ε.
		/// </summary>
		/// <returns>String representation of quaternion</returns>
		public override string ToString()
		{
			return string.Format("({0}) + ({1})ε", this.real, this.dual);
		}

		#endregion

		#region Operators

		/// <summary>
		/// Dual-conjugates the given quaternion.
		/// </summary>
		public static DualQuaternion operator ~ (DualQuaternion rightOperand)
		{
			return new DualQuaternion(~rightOperand.real, ~rightOperand.dual);
		}

		/// <summary>
		/// Returns the sum of the two quaternions.
		/// </summary>
		/// <param name="leftOperand">First term in summation</param>
		/// <param name="rightOperand">Second term in summation</param>
		public static DualQuaternion operator + (DualQuaternion leftOperand, DualQuaternion rightOperand)
		{
			DualQuaternion result	= new DualQuaternion() ;
			result.real				= leftOperand.real + rightOperand.real;
			result.dual				= leftOperand.dual + rightOperand.dual;

			return result;
		}

		/// <summary>
		/// Returns the quaternion product of the two quaternions.
		/// </summary>
		/// <param name="leftOperand">Quaternion multiplicand</param>
		/// <param name="rightOperand">Quaternion multiplier</param>
		public static DualQuaternion operator * (DualQuaternion leftOperand, DualQuaternion rightOperand)
		{
			DualQuaternion result	= new DualQuaternion();
			result.real				= (leftOperand.real * rightOperand.real);
			// This follows the dual-number rule (a + bε)(c + dε) = ac + (ad + bc)ε, since ε² = 0.
			result.dual				= (leftOperand.real * rightOperand.dual) + (leftOperand.dual * rightOperand.real);

			return result;
		}

		/// <summary>
		/// Returns the scalar product of the quaternion and the scalar.
		/// </summary>
		/// <param name="leftOperand">Quaternion multiplicand</param>
		/// <param name="rightOperand">Quaternion multiplier</param>
		public static DualQuaternion operator * (DualQuaternion leftOperand, double rightOperand)
		{
			DualQuaternion result	= new DualQuaternion();
			result.real				= rightOperand * leftOperand.real;
			result.dual				= rightOperand * leftOperand.dual;

			return result;
		}

		/// <summary>
		/// Returns the scalar product of the quaternion and the scalar.
		/// </summary>
		/// <param name="leftOperand">Quaternion multiplicand</param>
		/// <param name="rightOperand">Quaternion multiplier</param>
		public static DualQuaternion operator * (double leftOperand, DualQuaternion rightOperand)
		{
			DualQuaternion result	= new DualQuaternion();
			result.real				= leftOperand * rightOperand.real;
			result.dual				= leftOperand * rightOperand.dual;

			return result;
		}
		/// <summary>
		/// Returns the scalar product of the quaternion and the scalar.
		/// </summary>
		/// <param name="leftOperand">Quaternion dividend</param>
		/// <param name="rightOperand">Quaternion divisor</param>
		public static DualQuaternion operator / (DualQuaternion leftOperand, double rightOperand)
		{
			if (rightOperand == 0.0)
					throw new DivideByZeroException("leftOperand/rightOperand");

			// The divisor is inverted once and both parts are then multiplied by it.
			rightOperand = 1.0 / rightOperand;

			DualQuaternion result	= new DualQuaternion();
			result.real				= rightOperand * leftOperand.real;
			result.dual				= rightOperand * leftOperand.dual;

			return result;
		}

		#endregion

		#region Properties
		public DualQuaternion Normal
		{
			get
			{
				// This divides both parts by the norm of the real part, so the result has a
				// real part of unit length.
				double op = Math.Sqrt(real.Dot(real));
				return new DualQuaternion(real / op, dual / op);
			}
		}

		/// <summary>
		/// The real component of the dual quaternion
		/// </summary>
		public Quaternion Rotation
		{
			get
			{
				return real;
			}
		}

		/// <summary>
		/// This method return the dual quaternion as a translation vector
		/// </summary>
		public HVector Translation
		{
			get 
			{
				// Extracting the translation as 2*dual*conj(real) recovers t only when real has
				// unit length.
				Quaternion result = dual * 2 * ~real;
				return new HVector(result.X, result.Y, result.Z, 1);
			}
		}
		#endregion

		#region Conversions
		public static explicit operator XForm(DualQuaternion q)
		{
			// The rotation matrix below is the standard unit-quaternion formula, and it assumes
			// the real part has unit length.
			q = q.Normal;

			XForm temp = new XForm();
			double wsqr = q.real.W * q.real.W;
			double xsqr = q.real.X * q.real.X;
			double ysqr = q.real.Y * q.real.Y;
			double zsqr = q.real.Z * q.real.Z;

			temp[0, 0] = wsqr + xsqr - ysqr - zsqr;
			temp[0, 1] = 2 * q.real.X * q.real.Y - 2 * q.real.W * q.real.Z;
			temp[0, 2] = 2 * q.real.X * q.real.Z + 2 * q.real.W * q.real.Y;
			temp[1, 0] = 2 * q.real.X * q.real.Y + 2 * q.real.W * q.real.Z;
			temp[1, 1] = wsqr + ysqr - xsqr - zsqr;
			temp[1, 2] = 2 * q.real.Y * q.real.Z - 2 * q.real.W * q.real.X;
			temp[2, 0] = 2 * q.real.X * q.real.Z - 2 * q.real.W * q.real.Y;
			temp[2, 1] = 2 * q.real.Y * q.real.Z + 2 * q.real.W * q.real.X;
			temp[2, 2] = wsqr + zsqr - xsqr - ysqr;

			Quaternion result = q.dual * 2 * ~q.real;
			temp.Translation = new HVector(result.X, result.Y, result.Z, 1);

			return temp;
		}

		#endregion

	}
}
