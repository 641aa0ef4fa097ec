/*
 * Models a nested item as an element with the fixed tag (FFFE,E000) and VR "UN" that also acts as
 * a list of child elements. Children are added and removed through the ICollection members and
 * enumerated through the overridden GetEnumerator. WriteValue writes them in insertion order.
 * DefiniteLength, true by default, decides whether a delimiter is written after them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
    internal class DcmItem : Element, ICollection<Element>, IEnumerable<Element>, IEnumerable
    {
        #region Private fields

        private ICollection<Element> elements;

        #endregion Private fields

        #region Public Constructors

        public DcmItem( )
            : base( 0xfffe, 0xe000, "UN".ToCharArray( ) )
        {
            elements = new List<Element>( );
            // Defaults to definite length, so no delimiter is written unless a caller sets this to
            // false.
            DefiniteLength = true;
        }

        #endregion Public Constructors

        #region Public Properties

        public bool DefiniteLength { get; set; }

        public override Type Type
        {
            get
            {
                return typeof( ICollection<Element> );
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override bool WriteValue( IElementWriter writer )
        {
            foreach( Element element in elements )
            {
                writer.WriteElement( element );
            }
            // In the undefined-length form the children are followed by the item delimiter tag
            // (FFFE,E00D) with a 32-bit length of zero.
            if( !DefiniteLength )
            {
                writer.Write( ( UInt16 )0xfffe );
                writer.Write( ( UInt16 )0xe00d );
                writer.Write( ( UInt32 )0 );
            }
            // Returns DefiniteLength rather than true, unlike every other element type in this
            // set.
            return DefiniteLength;
        }

        public void Add( Element item )
        {
            elements.Add( item );
        }

        public void Clear( )
        {
            elements.Clear( );
        }

        public bool Contains( Element item )
        {
            return elements.Contains( item );
        }

        public void CopyTo( Element[] array, int arrayIndex )
        {
            elements.CopyTo( array, arrayIndex );
        }

        public int Count
        {
            get
            {
                return elements.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public override object Value
        {
            get
            {
                // An item has no single value; its content is reached by enumerating it.
                return null;
            }
        }

        public bool Remove( Element item )
        {
            return elements.Remove( item );
        }

        public override IEnumerator<Element> GetEnumerator( )
        {
            return elements.GetEnumerator( );
        }

        IEnumerator IEnumerable.GetEnumerator( )
        {
            return elements.GetEnumerator( );
        }

		/// <summary>
		/// Does nothing, so the children remain; Clear is the member that removes them.
		/// </summary>
		public override void ClearContent( )
		{
		}
        #endregion Public Methods
    }
}
