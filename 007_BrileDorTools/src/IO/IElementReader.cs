using System;
using System.Text;

using BrileDor.Tools.Elements;

namespace BrileDor.Tools.IO
{
    /// <summary>
    /// Reads elements from a stream; disposing the reader releases that stream.
    /// </summary>
    public interface IElementReader : IDisposable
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
        /// Gets the encoding.
        /// </summary>
        Encoding Encoding { get; }




        Element ReadElement();
        /// <summary>
        /// The overload takes an explicit encoding for text values, in place of the Encoding
        /// property.
        /// </summary>
        Element ReadElement(Encoding encoding);

    }
}
