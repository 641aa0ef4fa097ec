using System.Collections.Generic;
using BrileDor.Tools.IO;

namespace BrileDor.Tools.Elements
{
	/// <summary>
	///		DICOM Element.
	///		Sequence element holds a list of items and is of SQ (Sequence of Items) VR type.
	///		The length of this element type is variable.
	/// </summary>

	public class SeqElement : Element
	{
		private bool			definiteLength;
		private readonly List<DcmItem>	items = new List<DcmItem>();
	
		/// <summary>
		/// Sequences start as definite length, so WriteValue adds no delimiter unless this flag is
		/// cleared.
		/// </summary>
		public SeqElement(ushort gn, ushort en) : base(gn, en, "SQ".ToCharArray()) { definiteLength = true; }

		public SeqElement(uint gnen) : this(GetGn(gnen), GetEn(gnen)) { }

		public override object Value { get { return items; } }

		public override IEnumerator<Element> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		/// <summary>
		/// Writes each item through the writer, then a sequence delimitation tag (FFFE,E0DD) with
		/// zero length if the length is undefined. Returns whether the length is definite.
		/// </summary>
		public override bool WriteValue(IElementWriter writer)
		{
			foreach (DcmItem dcmItem in items)
				writer.WriteItem(dcmItem);

			if (!this.definiteLength)
			{
				writer.Write((ushort)0xFFFE);
				writer.Write((ushort)0xE0DD);
				writer.Write((uint)0);
			}
			
			return this.definiteLength;
		}

		public void AddItem(IEnumerable<Element> elements)
		{
			// Each added item is undefined length, so the writer is expected to close it with its
			// own delimiter.
			DcmItem dcmItem = new DcmItem() {DefiniteLength = false};

			foreach (Element element in elements)
			{
				dcmItem.Add(element);
			}

			this.items.Add(dcmItem);
		}

        ///<summary>
        ///		Clear value of content
        ///</summary>
        public override void ClearContent() { this.items.Clear(); }

        public override System.Type Type { get { return typeof(List<DcmItem>); } }
    }
}
