using System;
using System.Collections.Generic;
using System.Xml;
using BrileDor.MathLib.ImplicitFunc;

namespace BrileDor.MathLib
{
    /// <summary>
    /// The range of double is 4.9e-324 .. 1.7e+308
    /// </summary>
    public class XForm : IComparable, ICloneable
    {
        /// <summary>
        /// Column 0 of the matrix is the X axis; the W component comes from row 3, which is 0 for
        /// any affine transform.
        /// </summary>
        public HVector X
        {
            get => new HVector(matrix[0, 0], matrix[1, 0], matrix[2, 0], matrix[3, 0]);
            // Only rows 0..2 are written, so row 3 keeps its value and W from the argument is
            // ignored.
            private set
            {
                matrix[0, 0] = value.X;
                matrix[1, 0] = value.Y;
                matrix[2, 0] = value.Z;
            }
        }
        
        public HVector Y
        {
            get => new HVector(matrix[0, 1], matrix[1, 1], matrix[2, 1], matrix[3, 1]);
            private set
            {
                matrix[0, 1] = value.X;
                matrix[1, 1] = value.Y;
                matrix[2, 1] = value.Z;
            }
        }
        
        public HVector Z
        {
            get => new HVector(matrix[0, 2], matrix[1, 2], matrix[2, 2], matrix[3, 2]);
            private set
            {
                matrix[0, 2] = value.X;
                matrix[1, 2] = value.Y;
                matrix[2, 2] = value.Z;
            }
        }
        
        /// <summary>
        /// Column 3 holds the origin; its W is read from matrix[3,3], normally 1.
        /// </summary>
        public HVector Translation
        {
            get => new HVector(matrix[0, 3], matrix[1, 3], matrix[2, 3], matrix[3, 3]);
            // The setter writes X, Y and Z only, leaving the bottom row unchanged.
            set
            {
                matrix[0, 3] = value.X;
                matrix[1, 3] = value.Y;
                matrix[2, 3] = value.Z;
            }
        }

        public double this[uint r, uint c]
        {
            get => matrix[r, c];
            set => matrix[r, c] = value;
        }

        /// <summary>
        /// Each instance starts as the identity, so any entry a constructor skips keeps its
        /// identity value.
        /// </summary>
        Matrix matrix = Matrix.IdentityMatrix(4);

        public XForm() { }
        /// <summary>
        /// Builds R = Rz * Ry * Rx from the angles in radians, with X read as the rotation about x
        /// and Z as the rotation about z. Translation and the bottom row stay at identity.
        /// </summary>
        public XForm(HVector eulerRzRyRx)
        {
	        double cRx = Math.Cos(eulerRzRyRx.X);
	        double sRx = Math.Sin(eulerRzRyRx.X);
	        double cRy = Math.Cos(eulerRzRyRx.Y);
	        double sRy = Math.Sin(eulerRzRyRx.Y);
	        double cRz = Math.Cos(eulerRzRyRx.Z);
	        double sRz = Math.Sin(eulerRzRyRx.Z);

	        // Worked example: with all three angles 0 every cosine is 1 and every sine is 0, so
	        // the 3x3 block is the identity.
	        this[0, 0] = cRz * cRy; 
	        this[0, 1] = -sRz * cRx + cRz * sRy * sRx;
            this[0, 2] = sRz * sRx + cRz * sRy * cRx;
	        this[1, 0] = sRz * cRy;
	        this[1, 1] = cRz * cRx + sRz * sRy * sRx;
            this[1, 2] = -cRz * sRx + sRz * sRy * cRx;
	        this[2, 0] = -sRy;
	        this[2, 1] = cRy * sRx;
            this[2, 2] = cRy * cRx;
        }
        /// <summary>
        /// scalex * cosz * cosy    -sinz * cosx + cosz * siny * sinx  sinz * sinx + cosz * siny * cosx  tx
        /// sinz * cosy    cosz * cosx + sinz * siny * sinx  -cosz * sinx + sinz * siny * cosx     ty
        /// -siny          cosy * sinx         cosy * cosx          tz
        ///            0                  0                   0  1
        /// </summary>
        /// <param name="eulerRzRyRx"></param>
        /// <param name="Translation"></param>
        public XForm(HVector eulerRzRyRx, HVector translation) : this(eulerRzRyRx)
        {
            this[0, 3] = translation.X;
            this[1, 3] = translation.Y;
            this[2, 3] = translation.Z;
        }
        /// <summary>
        /// Values are read row by row, four per row. With 12 to 15 values only the top three rows
        /// are filled and row 3 stays 0 0 0 1; values past the sixteenth are ignored.
        /// </summary>
        public XForm(IList<double> data)
        {
            // Fewer than 12 values cannot fill the three affine rows.
            if (data.Count < 12)
                throw new ArgumentException("data.Length is less than 12");

            int count = data.Count >= 16 ? 16 : 12;
            for (int i = 0; i < count; i++)
            {
                // Worked example: i = 6 gives row 1, column 2.
                matrix[(byte)(i / 4), (byte)(i % 4)] = data[i];
            }
        }
        [Obsolete("Call Clone()")]
        public XForm(XForm rhs)
        {
            for (byte row = 0; row < 4; row++)
            {
                for (byte col = 0; col < 4; col++)
                {
                    this.matrix[row, col] = rhs.matrix[row, col];
                }
            }
        }

        #region IComparable Members

        /// <summary>
        /// Ordering and equality come from Matrix.CompareTo. Anything that is not an XForm, null
        /// included, compares as greater, so Equals returns false for it.
        /// </summary>
        public int CompareTo(object obj)
        {
            XForm xfrm = obj as XForm;
            if (xfrm != null)
            {
                return matrix.CompareTo(xfrm.matrix);
            }
            return 1;
        }

        #endregion

        #region Object Members

        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        /// <summary>
        /// Hashes through the matrix, so it stays paired with Equals only as long as Matrix keeps
        /// its own hash and comparison consistent.
        /// </summary>
        public override int GetHashCode()
        {
            return matrix.GetHashCode();
        }

        #endregion

        #region for ICloneable
        public object Clone()
        {
            XForm ret = new XForm();
            for (byte row = 0; row < 4; row++)
            {
                for (byte col = 0; col < 4; col++)
                {
                    ret.matrix[row, col] = matrix[row, col];
                }
            }
            return ret;
        }
        #endregion

        
        /*
         * For computer graphics we usually find the matrix transposed 
         * from the one ordinarily seen in mathematics texts.

	    NOTE: This matrix class is row-major, not column-major like most OpenGL functions.
         * That means for the matrix product VxA (i.e., transforming the row vector v by matrix A), 
        * v is a row-vector, and is premultiplied by the matrix.  
        * If you instead interpret a vector as a column vector multiplying the matrix on the right, 
        * the result is the transpose of the above.

	     [Xx Xy Xz Xw]   [ x ]
         [Yx Yy Yz Yw] x [ y ]
         [Zx Zy Zz Zw]   [ z ]
         [Tx Ty Tz Tw]   [ 1 ]
         */

        /// <summary>
        /// the left operand will transform the right operand to be in the same coordinate system as the left operand.
        /// </summary>
        public static XForm operator *(XForm leftOperand, XForm rightOperand)
        {
            // Composes by plain matrix product: applying the result to a point applies
            // rightOperand first and leftOperand second.
            return new XForm(){ matrix = leftOperand.matrix * rightOperand.matrix };
        }

        /// <summary>
        /// the left operand will transform the right operand to be in the same coordinate system as the left operand.
        /// </summary>
        public static HVector operator *(XForm leftOperand, HVector rightOperand)
        {
            // Uses the vector's W, so W = 0 moves a direction by rotation and scale only, and W =
            // 1 also adds the translation.
            return new HVector(
                leftOperand[0, 0] * rightOperand.X +
                leftOperand[0, 1] * rightOperand.Y +
                leftOperand[0, 2] * rightOperand.Z +
                leftOperand[0, 3] * rightOperand.W,

                leftOperand[1, 0] * rightOperand.X +
                leftOperand[1, 1] * rightOperand.Y +
                leftOperand[1, 2] * rightOperand.Z +
                leftOperand[1, 3] * rightOperand.W,

                leftOperand[2, 0] * rightOperand.X +
                leftOperand[2, 1] * rightOperand.Y +
                leftOperand[2, 2] * rightOperand.Z +
                leftOperand[2, 3] * rightOperand.W,

                leftOperand[3, 0] * rightOperand.X +
                leftOperand[3, 1] * rightOperand.Y +
                leftOperand[3, 2] * rightOperand.Z +
                leftOperand[3, 3] * rightOperand.W);
        }

        /// <summary>
        /// the left operand will transform the right operand to be in the same coordinate system as the left operand.
        /// </summary>
        public static Point3D operator *(XForm leftOperand, Point3D rightOperand)
        {
            // A Point3D is taken with an implied W of 1, so translation is always added, and the
            // bottom row is never used.
            return new Point3D(
                leftOperand[0, 0] * rightOperand.X +
                leftOperand[0, 1] * rightOperand.Y +
                leftOperand[0, 2] * rightOperand.Z +
                leftOperand[0, 3],

                leftOperand[1, 0] * rightOperand.X +
                leftOperand[1, 1] * rightOperand.Y +
                leftOperand[1, 2] * rightOperand.Z +
                leftOperand[1, 3],

                leftOperand[2, 0] * rightOperand.X +
                leftOperand[2, 1] * rightOperand.Y +
                leftOperand[2, 2] * rightOperand.Z +
                leftOperand[2, 3]);
        }
        /// <summary>
        /// Gets a tranoformation that transforms an affine transformation to its non-translating inverse formthat performs in a orthogonal transformation in euclidean space without a scaling
        /// Can be used to convert world coordinate into view coordinate. 
        /// In other word. Converts from this coordinate system to the coordinate system this xform is in. Inverses are useful for back-correcting coordinates
        /// </summary>
        /// <returns></returns>
        public XForm GetInverse()
        {
            // This shortcut assumes the 3x3 block is orthonormal, so its transpose is its inverse.
            // Scaled or sheared matrices need GetNonOrthonormalInverse instead.
            XForm xfRet = new XForm();
            //Rot
            for (byte row = 0; row < 3; row++)
            {
                for (byte col = 0; col < 3; col++)
                {
                    xfRet[row, col] = this.matrix[col, row];
                }
            }

            //Trans
            xfRet[0, 3] = -matrix[0, 0] * matrix[0, 3] - matrix[1, 0] * matrix[1, 3] - matrix[2, 0] * matrix[2, 3];
            // The new translation is -R^T * t. Worked example: identity rotation with t = (1,2,3)
            // gives (-1,-2,-3).
            xfRet[1, 3] = -matrix[0, 1] * matrix[0, 3] - matrix[1, 1] * matrix[1, 3] - matrix[2, 1] * matrix[2, 3];
            xfRet[2, 3] = -matrix[0, 2] * matrix[0, 3] - matrix[1, 2] * matrix[1, 3] - matrix[2, 2] * matrix[2, 3];

            xfRet[3, 0] = 0.0;
            xfRet[3, 1] = 0.0;
            xfRet[3, 2] = 0.0;
            xfRet[3, 3] = 1.0;
            return xfRet;
        }
        /// <summary>
        /// Gets a tranoformation that transforms an affine transformation to its inverse that performs in a orthogonal transformation in euclidean space without a scaling
        /// Can be used to convert world coordinate into view coordinate. 
        /// In other word. Converts from this coordinate system to the coordinate system this xform is in. Inverses are useful for back-correcting coordinates
        /// </summary>
        /// <returns></returns>
        public XForm GetNonOrthonormalInverse()
        {
            // Full general inverse, for transforms that include scale or shear.
            return new XForm() { matrix = matrix.GetInverse() };

        }

        /// <summary>
        /// Gets a tranoformation that transforms a affine transformation to its inverse that performs in a orthogonal transformation in euclidean space without a scaling
        /// Can be used to convert world coordinate into view coordinate. 
        /// In other word. Converts from this coordinate system to the coordinate system this xform is in. Inverses are useful for back-correcting coordinates
        /// </summary>
        /// <returns></returns>
        public XForm GetTranspose()
        {
            return new XForm() { matrix = matrix.GetTranspose() };
        }


        /// <summary>
        /// The plane passes through the origin of the transform and is spanned by the two axes
        /// other than the given one. Worked example: axis 2 uses columns 0 and 1.
        /// </summary>
        public Plane GetPlane(AxisDir axis)
        {
            byte a = (byte)axis;
            HVector OrgPt = this.Translation;
            return new Plane(OrgPt,
                OrgPt + new HVector(this.matrix[0, (byte)((a + 1) % 3)], this.matrix[1, (byte)((a + 1) % 3)], this.matrix[2, (byte)((a + 1) % 3)], 1.0),
                OrgPt + new HVector(this.matrix[0, (byte)((a + 2) % 3)], this.matrix[1, (byte)((a + 2) % 3)], this.matrix[2, (byte)((a + 2) % 3)], 1.0));
        }

        public XForm GetOrthonormal()
        {
            // Gram-Schmidt: keep the direction of X, build Z from X x Y, then rebuild Y as Z x X
            // so the three form a right-handed orthonormal set. If X is parallel to Y, the Z axis
            // cannot be formed.
            HVector x = X.Normal;
            HVector y = Y;
            HVector z = x.Cross(y).Normal;
            y = z.Cross(x);
            
            XForm xform = new XForm();
            xform.SetDir(x, y, z);
            // Only the 3x3 block is made orthonormal; translation is copied unchanged.
            xform.Translation = Translation;
            return xform;
        }

        /// <summary>
        /// Replaces only the top three rows of columns 0 to 2 and leaves translation untouched.
        /// </summary>
        public void SetDir(HVector xDir, HVector yDir, HVector zDir)
        {
            X = xDir;
            Y = yDir;
            Z = zDir;
        }

        public HVector GetDir(AxisDir axis)
        {
            byte t = (byte)axis;
            // W is always set to 1 here, whatever matrix[3,t] holds.
            return new HVector(matrix[0, t], matrix[1, t], matrix[2, t], 1.0);
        }

        /// <summary>
        /// Decompose Rotation Matrix to euler angles x, y, z
        /// </summary>
        /// <param name="rot"></param>
        /// <param name="angles"></param>
        /// <returns>Note: no guarantee for accuracy of the returned angles</returns>
        public HVector GetEulerAngles()
        {
            // This inverts the constructor's Rz*Ry*Rx layout. Near ry = ±90°, the entries [2,1]
            // and [2,2] go to 0, so rx and rz become unreliable.
            double rx = Math.Atan2(this[2, 1], this[2, 2]);
            double ry = Math.Atan2(-this[2, 0], Math.Sqrt(this[2, 1] * this[2, 1] + this[2, 2] * this[2, 2]));
            double rz = Math.Atan2(this[1, 0], this[0, 0]);
            return new HVector(rx, ry, rz, 0);          
        }

        /// <summary>
        /// Determine if the XForm objects are loosely equal
        /// </summary>
        /// <param name="rhs"></param>
        /// <param name="tolerance"> in degrees, it will be converted into Radian automatically</param>
        /// <returns></returns>
        public bool LooselyEquals(XForm rhs, double tolerance)
        {
            // Translation is compared with the raw tolerance, while the angles use the same number
            // converted from degrees to radians.
            if (rhs.Translation.LooselyEquals(this.Translation, tolerance))
            {
                return this.GetEulerAngles().LooselyEquals(rhs.GetEulerAngles(), Utilities.Deg2Rad(tolerance));
            }
            return false;
        }
        /// <summary>
        /// Determine if the XForm objects are loosely equal
        /// </summary>
        /// <param name="rhs"></param>
        /// <param name="tolerance"> in degrees, it will be converted into radian automatically</param>
        /// <returns></returns>
        public bool LooselyUnequals(XForm rhs, double tolerance)
        {
            if (rhs.Translation.LooselyUnequals(this.Translation, tolerance))
                return true;
            
            return this.GetEulerAngles().LooselyUnequals(rhs.GetEulerAngles(), Utilities.Deg2Rad(tolerance));
            
        }
        /**********************************************************************
        Formulae for rotation:
        A(Theta) = Tr'(-Phi) X Rx(Theta) X Tr(-Phi)
        Aij(Theta) = sxsj(1-c) + (2j-3i)sks(1-3i)s  + ci
        Where (Sx, Sy, Sz) is the unit vector and 
        c = Cos(Theta)
        s = Sin(Theta)
        i = 0, 1 & 2
        j = (i + 1) % 3
        k = (j + 1) % 3 
        ***************************************************************************/
        /// <summary>
        /// Generate Rotation matrix based on an unit vector and a rotation angle Theta (counterclockwise radian)
        /// </summary>
        /// <param name="u"></param>
        /// <param name="theta">Theta in radian</param>
        /// <returns></returns>
        public static XForm Rotate(double sx, double sy, double sz, double theta)
        {
            // If the axis has zero length, the identity is returned.
            XForm ret = new XForm();
            double M = Math.Sqrt(sx * sx + sy * sy + sz * sz);
            if (M > 0)
            {
                M = 1.0 / M;
                sx *= M;
                sy *= M;
                sz *= M;

                double c = Math.Cos(theta);
                double s = Math.Sin(theta);

                // Rodrigues' formula with the axis normalized. (sx²-1)(1-c)+1 equals sx² +
                // (1-sx²)c.
                ret[0, 0] = (sx * sx - 1) * (1 - c) + 1;
                ret[0, 1] = sx * sy * (1 - c) - sz * s;
                ret[0, 2] = sx * sz * (1 - c) + sy * s;
                ret[1, 0] = sy * sx * (1 - c) + sz * s;
                ret[1, 1] = (sy * sy - 1) * (1 - c) + 1;
                ret[1, 2] = sy * sz * (1 - c) - sx * s;
                ret[2, 0] = sz * sx * (1 - c) - sy * s;
                ret[2, 1] = sz * sy * (1 - c) + sx * s;
                ret[2, 2] = (sz * sz - 1) * (1 - c) + 1;
                
            }
            return ret;
        }
        /// <summary>
        /// Generate Rotation matrix based on an unit vector and a rotation angle Theta (counterclockwise radian)
        /// </summary>
        /// <param name="u"></param>
        /// <param name="theta">Theta in radian</param>
        /// <returns></returns>
        public static XForm Rotate(HVector u, double theta)
        {
            return Rotate(u.X, u.Y, u.Z, theta);
        }

        /// <summary>
        /// Generate a translation matrix
        /// </summary> 
        /// <param name="u"></param>
        /// <returns></returns>
        public static XForm Translate(HVector u)
        {
            return Translate(u.X, u.Y, u.Z);
        }

        /// <summary>
        /// Generate a translation matrix
        /// </summary>
        /// <param name="tx"></param>
        /// <param name="ty"></param>
        /// <param name="tz"></param>
        /// <returns></returns>
        public static XForm Translate(double tx, double ty, double tz)
        {
            // The object initializer sets entries on the identity matrix, so only the translation
            // column changes.
            return new XForm()
            {
                matrix =
                {
                    [0, 3] = tx,
                    [1, 3] = ty,
                    [2, 3] = tz
                }
            };
        }

        /// <summary>
        /// Generate a Scale matrix
        /// </summary>    
        /// <returns></returns>
        public static XForm Scale(HVector s)
        {
            return Scale(s.X, s.Y, s.Z);
        }
        /// <summary>
        /// Generate a Scale matrix
        /// </summary>    
        /// <returns></returns>
        public static XForm Scale(double sx, double sy, double sz)
        {
            // Only the diagonal changes from identity, so the transform has no translation.
            return new XForm()
            {
                matrix =
                {
                    [0, 0] = sx,
                    [1, 1] = sy,
                    [2, 2] = sz
                }
            };
        }

        /// <summary>
        /// Retuen an orthogonal XForm with its z-axis coincide with the given direction
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static XForm GetOrthoXForm(HVector nor)
        {
            (HVector u, HVector v) = HVector.GetOrthoDirs(nor);
            // The given direction becomes Z unchanged, so it should already have unit length for
            // the result to stay orthonormal.
            XForm ret = new XForm();
            ret.SetDir(u, v, nor);
            return ret;           
        }

        #region serialization support

        /// <summary>
        /// Exports current XForm to XML element
        /// </summary>        
        /// <param name="mode">ASCII or base64</param>
        public void ExportXmlElement(XmlWriter writer, string elementName, string mode = "ASCII")
        {
            writer.WriteStartElement("XForm");
            if (!string.IsNullOrEmpty(elementName))
            {
                writer.WriteAttributeString("Name", elementName);
            }
            writer.WriteAttributeString("Mode", mode);
            // The mode string is matched without regard to case; any value other than base64 is
            // written as text.
            if (mode.ToLower() == "base64")
            {
                writer.WriteStartElement("X-COM");
                // Each axis is written as 32 bytes, that is four doubles including W.
                writer.WriteBase64((byte[])X, 0, 32);
                writer.WriteEndElement();
                writer.WriteStartElement("Y-COM");
                writer.WriteBase64((byte[])Y, 0, 32);
                writer.WriteEndElement();
                writer.WriteStartElement("Z-COM");
                writer.WriteBase64((byte[])Z, 0, 32);
                writer.WriteEndElement();
                writer.WriteStartElement("T-COM");
                writer.WriteBase64((byte[])Translation, 0, 32);
                writer.WriteEndElement();
            }
            else
            {
                writer.WriteStartElement("X-COM");
                // Text output keeps 14 digits, so loading it back may not give the exact same
                // bits.
                writer.WriteValue(X.ToString(14));
                writer.WriteEndElement();
                writer.WriteStartElement("Y-COM");
                writer.WriteValue(Y.ToString(14));
                writer.WriteEndElement();
                writer.WriteStartElement("Z-COM");
                writer.WriteValue(Z.ToString(14));
                writer.WriteEndElement();
                writer.WriteStartElement("T-COM");
                writer.WriteValue(Translation.ToString(14));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Exports current XForm to XML element
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mode">ASCII or base64</param>
        /// <returns></returns>
        public XmlElement GenerateXmlElement(XmlDocument doc, string elementName, string mode = "ASCII")
        {
            XmlElement elem = doc.CreateElement("XForm");
            if (!string.IsNullOrEmpty(elementName))
            {
                elem.SetAttribute("Name", elementName);
            }
            elem.SetAttribute("Mode", mode);
            if (mode.ToLower() == "base64")
            {
                XmlElement n = doc.CreateElement("X-COM");
                n.InnerText = Convert.ToBase64String(Utilities.GetBytes((double[])X));
                elem.AppendChild(n);
                n = doc.CreateElement("Y-COM");
                n.InnerText = Convert.ToBase64String(Utilities.GetBytes((double[])Y));
                elem.AppendChild(n);
                n = doc.CreateElement("Z-COM");
                n.InnerText = Convert.ToBase64String(Utilities.GetBytes((double[])Z));
                elem.AppendChild(n);
                n = doc.CreateElement("T-COM");
                n.InnerText = Convert.ToBase64String(Utilities.GetBytes((double[])Translation));
                elem.AppendChild(n);
            }
            else
            {
                XmlElement n = doc.CreateElement("X-COM");
                n.InnerText = X.ToString(14);
                elem.AppendChild(n);
                n = doc.CreateElement("Y-COM");
                n.InnerText = Y.ToString(14);
                elem.AppendChild(n);
                n = doc.CreateElement("Z-COM");
                n.InnerText = Z.ToString(14);
                elem.AppendChild(n);
                n = doc.CreateElement("T-COM");
                n.InnerText = Translation.ToString(14);
                elem.AppendChild(n);
            }
            return elem;
        }
        /// <summary>
        /// Construct an XForm from the data stored in the XmlReader
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static XForm LoadXmlElement(XmlReader reader)
        {
            XForm ret = new XForm();
            // The Mode attribute must be present on the current element; a missing one gives null
            // and ToLower throws.
            if (reader.GetAttribute("Mode").ToLower() == "base64")
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case "X-COM":
                                    reader.Read();
                                    ret.X = new HVector(Utilities.GetDoubles(Convert.FromBase64String(reader.Value)));
                                    break;
                                case "Y-COM":
                                    reader.Read();
                                    ret.Y = new HVector(Utilities.GetDoubles(Convert.FromBase64String(reader.Value)));
                                    break;
                                case "Z-COM":
                                    reader.Read();
                                    ret.Z = new HVector(Utilities.GetDoubles(Convert.FromBase64String(reader.Value)));
                                    break;
                                case "T-COM":
                                    reader.Read();
                                    ret.Translation = new HVector(Utilities.GetDoubles(Convert.FromBase64String(reader.Value)));
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // Stops at the closing XForm tag so the reader is left right after
                            // this element. Components that are absent keep their identity values.
                            if (reader.Name == "XForm") return ret;
                            break;
                    }
                }
            }
            else
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case "X-COM":
                                    // Moves from the element start to its text node before reading
                                    // the value.
                                    reader.Read();
                                    ret.X = HVector.Parse(reader.Value.Trim());
                                    break;
                                case "Y-COM":
                                    reader.Read();
                                    ret.Y = HVector.Parse(reader.Value.Trim());
                                    break;
                                case "Z-COM":
                                    reader.Read();
                                    ret.Z = HVector.Parse(reader.Value.Trim());
                                    break;
                                case "T-COM":
                                    reader.Read();
                                    ret.Translation = HVector.Parse(reader.Value.Trim());
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == "XForm") return ret;
                            break;
                    }
                }
            }
            
            return ret;
        }
        /// <summary>
        /// Construct an XForm from the information stored in the given XML element
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        static public XForm LoadXmlElement(XmlElement node)
        {
            XForm ret = new XForm();            
            // Every child element must exist: a missing one yields null from the cast and then
            // throws.
            if (node.GetAttribute("Mode").ToLower() == "base64")
            {
                ret.X = new HVector(Utilities.GetDoubles(Convert.FromBase64String((node.SelectSingleNode("X-COM") as XmlElement).InnerText)));
                ret.Y = new HVector(Utilities.GetDoubles(Convert.FromBase64String((node.SelectSingleNode("Y-COM") as XmlElement).InnerText)));
                ret.Z = new HVector(Utilities.GetDoubles(Convert.FromBase64String((node.SelectSingleNode("Z-COM") as XmlElement).InnerText)));
                ret.Translation = new HVector(Utilities.GetDoubles(Convert.FromBase64String((node.SelectSingleNode("T-COM") as XmlElement).InnerText)));
            }
            else
            {
                ret.X = HVector.Parse((node.SelectSingleNode("X-COM") as XmlElement).InnerText);
                ret.Y = HVector.Parse((node.SelectSingleNode("Y-COM") as XmlElement).InnerText);
                ret.Z = HVector.Parse((node.SelectSingleNode("Z-COM") as XmlElement).InnerText);
                ret.Translation = HVector.Parse((node.SelectSingleNode("T-COM") as XmlElement).InnerText);
            }
            return ret;
        }
        #endregion


        #region cast operators

        public static explicit operator double[] (XForm xform)
        {
            double[] ret = new double[16];
            for (int i = 0; i < 16; i++)
            {
                // Row-major, the same layout the IList constructor reads.
                ret[i] = xform.matrix[(byte)(i / 4), (byte)(i % 4)];
            }
            return ret;
        }

        public static explicit operator float[] (XForm xform)
        {
            float[] ret = new float[16];
            for (int i = 0; i < 16; i++)
            {
                ret[i] = (float)xform.matrix[(byte)(i / 4), (byte)(i % 4)];
            }
            return ret;
        }

        #endregion
    }
}
