using System;
using System.Text;

using BrileDor.Tools.Elements;

namespace BrileDor.Tools.IO
{
    /// <summary>
    /// Writes elements to a stream; disposing the writer releases that stream.
    /// </summary>
    public interface IElementWriter : IDisposable
    {
        /// <summary>
        /// Writes the bytes block to the stream.
        /// </summary>
        /// <param name="buffer">Bytes block.</param>
        void WriteBytes(byte[] buffer);

        /// <summary>
        /// Writes the tag.
        /// </summary>
        /// <param name="tag">Tag's text.</param>
        void WriteTag(string tag);

        /// <summary>
        /// Gets or sets the encoding.
        /// </summary>
        Encoding Encoding { get; set; }

        /// <summary>
        /// Only the last three parameters are optional and default to null; the fixed ones come
        /// first in the order the parameters are declared.
        /// </summary>
        void WriteFileMetaInformation(
            string fileType,
            byte[] fileMetaInfoVersion,
            string mediaStorageSOPClassUID,
            string mediaStorageSOPInstanceUID,
            string transferSyntaxUID,
            string implementationClassUID,
            string implementationVersionName,
            string sourceApplicationEntityTitle = null,
            string privateInformationCreatorUID = null,
            byte[] privateInformation = null);

        void WriteElement(Element element);


        /// <summary>
        /// Kept separate from WriteElement so an element can be written as an item rather than as a
        /// plain element.
        /// </summary>
        void WriteItem(Element element);
        /// <summary>
        /// Each Write overload writes one value of that exact type; the chosen overload sets how
        /// many bytes go out, so a cast at the call site changes the output.
        /// </summary>
        void Write(Char[] val);
        void Write(float val);
        void Write(double val);
        void Write(UInt32 val);
        void Write(Int32 val);
        void Write(UInt16 val);
        void Write(Int16 val);
        void Write(SByte val);
        void Write(Byte val);
    }

    /// <summary>
    /// Older reader contract working with named tagged blocks; each Read*Block call takes the tag
    /// it expects to find next.
    /// </summary>
    public interface IOldElementReader : IDisposable
    {
        /// <summary>
        /// Reads bytes block from the stream.
        /// </summary>
        /// <returns>New byte-array.</returns>
        byte[] ReadBytes(int length);

        /// <summary>
        /// Reads the tag.
        /// </summary>
        /// <param name="count">Count of lettres.</param>
        char[] ReadTag(int count);

        /// <summary>
        /// Reads the CString-format element.
        /// </summary>
        /// <returns>String.</returns>
        string ReadCString();

        /// <summary>
        /// Reads the text block.
        /// </summary>
        /// <param name="expectedTag">Expected tag.</param>
        /// <returns>String.</returns>
        string ReadTextBlock(string expectedTag, Encoding encoding);

        /// <summary>
        /// Reads the (X,Y,Z) element.
        /// </summary>
        /// <param name="expectedTag">Expected tag.</param>
        /// <returns>Vector of 3.</returns>
        System.Collections.Generic.IList<double> ReadVectorBlock(string expectedTag);

        /// <summary>
        /// Reads the x-form.
        /// </summary>
        /// <param name="expectedTag">Expected tag.</param>
        /// <returns>x-form vector.</returns>
        System.Collections.Generic.IList<double> ReadXFormBlock(string expectedTag);
    }

    /// <summary>
    /// Counterpart of IOldElementReader; blocks written here are meant to be read back with the
    /// matching Read* calls in the same order.
    /// </summary>
    public interface IOldElementWriter : IDisposable
    {
        /// <summary>
        /// Writes the bytes block to the stream.
        /// </summary>
        /// <param name="buffer">Bytes block.</param>
        void WriteBytes(byte[] buffer);

        /// <summary>
        /// Writes the tag.
        /// </summary>
        /// <param name="tag">Tag's text.</param>
        void WriteTag(string tag);

        /// <summary>
        /// Writes the CString-format element.
        /// </summary>
        /// <param name="text">Text string.</param>
        void WriteCString(string text);

        /// <summary>
        /// Writes the text block.
        /// </summary>
        /// <param name="tag">Tag.</param>
        /// <param name="text">Text string.</param>
        void WriteTextBlock(string tag, string text, Encoding encoding);

        /// <summary>
        /// Writes the (X,Y,Z) element.
        /// </summary>
        /// <param name="tag">Tag.</param>
        /// <param name="pos">Vector of 3.</param>
        void WriteVectorBlock(string tag, System.Collections.Generic.IList<double> pos);

        /// <summary>
        /// Writes the x-form.
        /// </summary>
        /// <param name="tag">Tag.</param>
        /// <param name="t">Vector of 12.</param>
        void WriteXFormBlock(string tag, System.Collections.Generic.IList<double> t);
    }
}
