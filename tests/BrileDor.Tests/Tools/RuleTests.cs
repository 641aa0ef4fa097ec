/*
 * Checks the element layer's failure paths and a less common format. An unknown VR, a numeric
 * getter on a string element and a truncated stream must all throw. A big-endian file must
 * round-trip numbers and a sequence. An ObservableDictionary's Values view must report a change
 * inside a stored item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using BrileDor.Tools;
using BrileDor.Tools.Collections;
using BrileDor.Tools.Elements;
using BrileDor.Tools.IO;
using Xunit;

namespace BrileDor.Tests.Tools
{
    public class RuleTests
    {
        [Fact]
        public void UnknownValueRepresentationAndShortFileAreRejected()
        {
            // "ZZ" is not a VR the factory knows.
            Assert.Throws<NotSupportedException>(() => Element.ElementFactory(0x0010, 0x0010, "ZZ", 2, new byte[2], Endian.Little, Encoding.ASCII));
            // Reading a string element as doubles throws instead of parsing the text.
            Assert.Throws<NotSupportedException>(() => new StringElement(0x0010, 0x0010, StringElement.ViableVR.LO, "x").DoubleVal);

            var stream = new MemoryStream();
            new LittleEndianExplicitWriter(new BinaryWriter(stream), Encoding.ASCII).WriteElement(new StringElement(0x0010, 0x0010, StringElement.ViableVR.LO, "truncated"));
            // Cutting three bytes off leaves the declared value length longer than the data left
            // in the stream.
            stream.SetLength(stream.Length - 3);
            stream.Position = 0;
            Assert.Throws<EndOfStreamException>(() => new LittleEndianExplicitReader(new BinaryReader(stream)).ReadElement());
        }

        [Fact]
        public void BigEndianFileRoundTripsNumbersAndSequences()
        {
            var stream = new MemoryStream();
            var w = new BigEndianExplicitWriter(new BinaryWriter(stream), Encoding.ASCII);
            w.WriteElement(new UInt32Element(0x0028, 0x0010, new uint[] { 0x01020304, 5 }));
            var seq = new SeqElement(0x0040, 0x0100);
            seq.AddItem(new List<Element> { new DoubleElement(0x0040, 0x0101, DoubleElement.ViableVR.FD, 2.5), new Int16Element(0x0040, 0x0102, (short)-3) });
            w.WriteElement(seq);
            stream.Position = 0;
            var r = new BigEndianExplicitReader(new BinaryReader(stream));
            Assert.Equal(new uint[] { 0x01020304, 5 }, r.ReadElement().UInt32Val);
            // The sequence holds one item, and ToList gives its elements in written order.
            var item = r.ReadElement().Single().ToList();
            Assert.Equal(2.5, item[0].DoubleVal[0]);
            Assert.Equal(-3, item[1].Int16Val[0]);
            // The reader ends exactly at the end of the stream, so the sequence's lengths match
            // what was written.
            Assert.Equal(stream.Length, stream.Position);
        }

        /// <summary>
        /// A minimal CommonBase subclass whose V setter raises a property change.
        /// </summary>
        class Box : CommonBase
        {
            private int v;
            public int V { get => v; set { v = value; NotifyPropertyChanged(nameof(V)); } }
        }

        [Fact]
        public void DictionaryValuesRaiseWhenAnItemChanges()
        {
            var dict = new ObservableDictionary<string, Box> { { "a", new Box() } };
            var raised = new List<NotifyCollectionChangedAction>();
            ((INotifyCollectionChanged)dict.Values).CollectionChanged += (s, e) => raised.Add(e.Action);
            dict["a"].V = 4;
            // A property change inside a stored value raises exactly one Reset on Values.
            Assert.Equal(NotifyCollectionChangedAction.Reset, Assert.Single(raised));
        }
    }
}
