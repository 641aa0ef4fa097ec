/*
 * Abstract base for every tagged data element: a group number, an element number and a
 * two-character VR. Each subclass fills in abstract members for its value, its .NET type, writing
 * and clearing. Typed accessors such as Int32Val throw NotSupportedException here and are
 * overridden only by classes whose storage matches. ElementFactory turns a VR string and raw value
 * bytes, plus byte order and text encoding, into the matching subclass. RegisterEncoding maps a
 * character-set name to an Encoding of the kind the factory takes. The static helpers pack and
 * unpack the two 16-bit numbers as one 32-bit key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    public abstract class Element : IEnumerable<Element>
    {

		#region Protected methods

		/// <summary>
		/// Each subclass writes only its value through the writer. The implementations here return
		/// true, except the item type, which returns its DefiniteLength.
		/// </summary>
		public abstract bool WriteValue( IElementWriter writer );
		public abstract object Value { get; }
		public abstract Type Type { get; }
		/// <summary>
		/// Most implementations reset the value to a single zeroed entry; the date and item types
		/// leave their content as it is.
		/// </summary>
		public abstract void ClearContent( );
		#endregion Protected methods

		#region Public Statics

		/// <summary>
		/// Combines a Data Element's key values (Group ID and Element ID)
		/// </summary>
		public static UInt32 GetGnEn( UInt16 gn, UInt16 en )
        {
            // The group fills the upper 16 bits and the element the lower ones, so group 0x0010
            // and element 0x0020 give 0x00100020. Casting to UInt32 before the shift keeps the
            // arithmetic unsigned.
            return ( ( UInt32 )gn << 16 ) + en;
        }

        /// <summary>
        /// Returns the Group ID of a Combined key
        /// </summary>
        public static UInt16 GetGn( UInt32 gnen )
        {
            // For 0x00100020 this returns 0x0010.
            return ( UInt16 )( gnen >> 16 );
        }

        /// <summary>
        /// Returns the Element ID of a Combined key
        /// </summary>
        public static UInt16 GetEn( UInt32 gnen )
        {
            // Masks off the upper half, so 0x00100020 gives 0x0020.
            return ( UInt16 )( gnen & 0xffff );
        }

        #endregion Public Statics

        #region Protected Constructors

        /// <summary>
        /// Stores the three parts of the element's identity. All are read-only afterwards, so an
        /// element's tag and VR cannot change.
        /// </summary>
        protected Element( UInt16 gn, UInt16 en, Char[] vr )
        {
            GN = gn;
            EN = en;
            VR = new string( vr );
            // Every VR must be exactly two characters, as each subclass passes an enum name or
            // literal of that length; anything else throws ArgumentException.
            if( VR.Length != 2 )
            {
                throw new ArgumentException( "Element vr length is not 2" );
            }
        }

        /// <summary>
        /// Creates a new element using a combined key
        /// </summary>
        protected Element( UInt32 gnen, Char[] vr )
        {
            // Same rule as the other constructor, with the key split by GetGn and GetEn.
            GN = GetGn( gnen );
            EN = GetEn( gnen );
            VR = new string( vr );
            if( VR.Length != 2 )
            {
                throw new ArgumentException( "Element vr length is not 2" );
            }
        }

        #endregion Protected Constructors

        #region Properties

        public UInt16 GN { get; }

        public UInt16 EN { get; }

        public string VR { get; }

        /// <summary>
        /// Gets the group and element id of a Data element as a combined key of
        /// type UInt32. The Group ID is shifted to the most significant two bytes
        /// and then the Element ID is added to the least significant two bytes.
        /// </summary>
        public UInt32 GnEn
        {
            get
            {
                // Computed on each read from GN and EN, so it always matches them.
                return GetGnEn( GN, EN );
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Lists the VRs treated as unlimited length. The comparison is exact and case-sensitive,
        /// so "ob" returns false.
        /// </summary>
        public static bool IsUnlimitedLenVR( string vr )
        {
            switch( vr )
            {
                case "OB":
                case "OD":
                case "OF":
                case "OW":
                case "SQ":
                case "UN":
                case "UT":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The typed accessors below share one rule: the base throws NotSupportedException, and
        /// only subclasses whose storage matches override them. A caller must therefore know the
        /// element's kind, for example from Type, before calling one.
        /// </summary>
        public virtual DateTime DateTimeVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve DateTime" );
            }
            set
            {
                throw new NotSupportedException( "Unable to set DateTime" );
            }
        }

        /// <summary>
        /// TimeSpanVal, like DateTimeVal and StringVal, has a setter; the array accessors below are
        /// read-only.
        /// </summary>
        public virtual TimeSpan TimeSpanVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve TimeSpan" );
            }
            set
            {
                throw new NotSupportedException( "Unable to set TimeSpan" );
            }
        }

        /// <summary>
        /// The integer types override the signed and unsigned array accessors in pairs,
        /// reinterpreting their own array rather than converting it.
        /// </summary>
        public virtual sbyte[] SByteVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve SByte[]" );
            }
        }

        public virtual byte[] ByteVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve Byte[]" );
            }
        }

        public virtual Int16[] Int16Val
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve Int16[]" );
            }
        }

        public virtual UInt16[] UInt16Val
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve UInt16[]" );
            }
        }

        public virtual Int32[] Int32Val
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve Int32[]" );
            }
        }

        public virtual UInt32[] UInt32Val
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve UInt32[]" );
            }
        }

        public virtual float[] SingleVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve Single[]" );
            }
        }

        public virtual Double[] DoubleVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve Double[]" );
            }
        }

        public virtual string StringVal
        {
            get
            {
                throw new NotSupportedException( "Unable to retrieve string" );
            }
            set
            {
                throw new NotSupportedException( "Unable to set string" );
            }
        }

        public virtual IEnumerator<Element> GetEnumerator( )
        {
            // Returns a fresh empty list, so enumerating an ordinary element yields nothing; the
            // item type overrides this to yield its children.
            return new List<Element>( ).GetEnumerator( );
        }

        IEnumerator IEnumerable.GetEnumerator( )
        {
            return new List<Element>( ).GetEnumerator( );
        }

        /// <summary>
        /// Returns a new element for the given VR. Text VRs get the encoding and binary ones the
        /// byte order, while the date, time, byte and signed-byte types need neither. Unknown VRs
        /// throw NotSupportedException with the VR in the message.
        /// </summary>
        public static Element ElementFactory( UInt16 gn, UInt16 en, string vr, Int32 elementLen, byte[] buffer, Endian endian, Encoding encoding )
        {
            switch( vr )
            {
                case "AE":
                    return new StringElement( gn, en, StringElement.ViableVR.AE, buffer, encoding );

                case "AS":
                    return new StringElement( gn, en, StringElement.ViableVR.AS, buffer, encoding );

                case "AT":
                    return new UInt16Element( gn, en, UInt16Element.ViableVR.AT, buffer, endian );

                case "CS":
                    return new StringElement( gn, en, StringElement.ViableVR.CS, buffer, encoding );

                case "DA":
                    return new DateElement( gn, en, buffer );

                case "DS":
                    return new DoubleElement( gn, en, DoubleElement.ViableVR.DS, buffer, endian );

                case "DT":
                    return new DateTimeElement( gn, en, buffer, DateTimeElement.ViableVR.DT );

                case "FD":
                    return new DoubleElement( gn, en, DoubleElement.ViableVR.FD, buffer, endian );

                case "FL":
                    return new SingleElement( gn, en, SingleElement.ViableVR.FL, buffer, endian );

                case "IS":
                    // IS is decimal text and SL is binary, but both come back as Int32Element; the
                    // enum tells its constructor which way to parse.
                    return new Int32Element( gn, en, Int32Element.ViableVR.IS, buffer, endian );

                case "LO":
                    return new StringElement( gn, en, StringElement.ViableVR.LO, buffer, encoding );

                case "LT":
                    return new StringElement( gn, en, StringElement.ViableVR.LT, buffer, encoding );

                case "OB":
                    return new ByteElement( gn, en, ByteElement.ViableVR.OB, buffer );

                case "OD":
                    return new DoubleElement( gn, en, DoubleElement.ViableVR.OD, buffer, endian );

                case "OF":
                    return new SingleElement( gn, en, SingleElement.ViableVR.OF, buffer, endian );

                case "OW":
                    return new UInt16Element( gn, en, UInt16Element.ViableVR.OW, buffer, endian );

                case "PN":
                    // PN goes to NameElement, which also parses the caret-separated name parts.
                    return new NameElement( gn, en, buffer, encoding );

				case "SB":
					return new SByteElement( gn, en, buffer );

                case "SH":
                    return new StringElement( gn, en, StringElement.ViableVR.SH, buffer, encoding );

                case "SL":
                    return new Int32Element( gn, en, Int32Element.ViableVR.SL, buffer, endian );

                case "SS":
                    return new Int16Element( gn, en, buffer, endian );

                case "ST":
                    return new StringElement( gn, en, StringElement.ViableVR.ST, buffer, encoding );

                case "TM":
                    return new TimeSpanElement( gn, en, buffer );

                case "UB":
                    // UB is stored with the OB enum value, so the resulting element reports VR
                    // "OB".
                    return new ByteElement( gn, en, ByteElement.ViableVR.OB, buffer );

                case "UI":
                    return new StringElement( gn, en, StringElement.ViableVR.UI, buffer, encoding );

                case "UL":
                    return new UInt32Element( gn, en, buffer, endian );

                case "UN":
                    // UN content is kept as raw bytes.
                    return new ByteElement( gn, en, ByteElement.ViableVR.UN, buffer );

                case "US":
                    return new UInt16Element( gn, en, UInt16Element.ViableVR.US, buffer, endian );

                case "UT":
                    return new StringElement( gn, en, StringElement.ViableVR.UT, buffer, encoding );

                default:
                    // The message uses the fixed en-US culture, so it reads the same on every
                    // machine.
                    throw new NotSupportedException( String.Format( usENCulture, "ElementFactory Unknown vr: {0}", vr ) );
            }
        }

        public static Encoding RegisterEncoding( string value )
        {
            Encoding encoding = Encoding.ASCII;
            // Only exact matches are mapped; any other value, including null or a padded string,
            // leaves the ASCII default.
            if( value == "ISO_IR 100" )
            {
                // GetEncoding throws if the platform does not provide the named encoding.
                encoding = Encoding.GetEncoding( "iso-ir-100" );
            }
            else if( value == "ISO_IR 126" )
            {
                encoding = Encoding.GetEncoding( "iso-ir-126" );
            }
            else if( value == "ISO_IR 127" )
            {
                encoding = Encoding.GetEncoding( "iso-ir-127" );
            }
            else if( value == "ISO_IR 138" )
            {
                encoding = Encoding.GetEncoding( "iso-ir-138" );
            }
            else if( value == "ISO_IR 144" )
            {
                encoding = Encoding.GetEncoding( "iso-ir-144" );
            }
            else if( value == "ISO_IR 192" )
            {
                encoding = Encoding.UTF8;
            }
            else if( value == @"\ISO 2022 IR 58" )
            {
                encoding = Encoding.GetEncoding( "iso-ir-58" );
            }
            else if( value == @"\ISO 2022 IR 87" )
            {
                // The same code page serves this value and the two-part value below.
                encoding = Encoding.GetEncoding( 50222 );
            }
            else if( value == "ISO 2022 IR 13\\ISO 2022 IR 87" )
            {
                encoding = Encoding.GetEncoding( 50222 );
            }
            else if( value == "\\ISO 2022 IR 149" )
            {
                encoding = Encoding.GetEncoding( "iso-ir-149" );
            }
            else if( value == "GB18030" )
            {
                encoding = Encoding.GetEncoding( "GB18030" );
            }

            return encoding;
        }

        /// <summary>
        /// Shared culture for the factory's error message and for parsing in subclasses such as
        /// Int32Element.
        /// </summary>
        protected static CultureInfo usENCulture = new CultureInfo( "en-US" );

        #endregion Methods
    }
}
