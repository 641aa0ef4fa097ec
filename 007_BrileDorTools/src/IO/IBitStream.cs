namespace BrileDor.Tools.IO {
    public interface IBitStream {
        /// <summary>
        /// Skips the remaining bits of the current byte so the next bit access starts on a byte
        /// boundary.
        /// </summary>
        void AlignToNextByte();
        byte ReadBit();
        void WriteBit(byte value);
        byte[] GetBuffer();
        /// <summary>
        /// Takes an int value and a byte count len; which bits of val are written depends on the
        /// implementation.
        /// </summary>
        void WriteBits(int val, byte len);
        int Length { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
    }
}
