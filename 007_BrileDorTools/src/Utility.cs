/*
 * Debug-only trace helpers and an in-place insert into a stream.
 */
using System.Diagnostics;
using System.IO;

namespace BrileDor.Tools
{
    public static class Utility
    {
        /// <summary>
        /// The compiler drops calls to this method unless DEBUG is defined where it is called.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugWriteLine(string message)
        {
            Debug.WriteLine(message);
        }

        [Conditional("DEBUG")]
        public static void DebugWrite(string message)
        {
            Debug.Write(message);
        }

        /// <summary>
        /// Inserts the bytes at pos, moving the tail of the stream up by their length.
        /// </summary>
        public static void Insert(Stream stream, byte[] bytes, long pos, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            long end = stream.Length;
            // The stream must be able to seek, read, write and change its length; growing it first
            // leaves room to shift the tail.
            stream.SetLength(end + bytes.Length);
            while (end > pos)
            {
                // The tail is copied backwards in chunks, last chunk first, so no byte is
                // overwritten before it has moved. For example, take a 10-byte stream with pos 4,
                // 3 new bytes and bufferSize 4. Bytes 6 to 9 move to 9 to 12, then bytes 4 to 5
                // move to 7 to 8, and the new bytes fill 4 to 6.
                int count = (int)System.Math.Min(bufferSize, end - pos);
                end -= count;
                stream.Position = end;
                int read = 0;
                while (read < count) read += stream.Read(buffer, read, count - read);
                stream.Position = end + bytes.Length;
                stream.Write(buffer, 0, count);
            }
            stream.Position = pos;
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
