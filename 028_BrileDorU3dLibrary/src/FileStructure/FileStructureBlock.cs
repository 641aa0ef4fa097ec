/*
 * Holds a file's header block: version, profile flags, declaration size, file size, character
 * encoding and an optional unit scaling factor. Read and WriteContent handle these fields in the
 * same order. Bit 0x8 of the profile identifier controls two things together. The setter adds 8 to
 * DeclarationSize, and both Read and WriteContent include the 8-byte UnitScalingFactor only when
 * that bit is set.
 */
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.FileStructure
{
    public class FileStructureBlock : U3dBlock
    {
        private uint profileId;

        /// <summary>
        /// Defaults to major version 256, minor version 0 and profile 0, so DeclarationSize starts
        /// at 36.
        /// </summary>
        public FileStructureBlock() : base(Constants.FileStructureBlock) 
        {
            ProfileIdentifier = 0;
            MajVer = (short)256;
            MinVer = (short)0;
            ProfileIdentifier = 0;
        }

        public FileStructureBlock(IBitStreamRead read, Encoding encoding)
            : this()
        {
            Read(read, encoding);
        }

        public Encoding Encoding { get; set; } = Encoding.UTF8;
        
        public short MajVer { get; set; }
        
        public short MinVer { get; set; }

        public uint ProfileIdentifier
        {
            
            get
            {
                return profileId;
            }
            // Setting the profile recomputes DeclarationSize: profile 0x8 gives 36 + 8 = 44, and
            // profile 0 gives 36.
            set
            {
                profileId = value;
                DeclarationSize = 36;
                if ((profileId & 0x00000008) != 0)
                    DeclarationSize += 8;
            }
        }

        public uint DeclarationSize { get; set; }
        
        public ulong FileSize { get; set; }
        
        public double UnitScalingFactor { get; set; }

        public override void Read(IBitStreamRead read, Encoding encoding)
        {

            MajVer = read.ReadI16(); //always of length 2 bytes
            MinVer = read.ReadI16(); // always of length 2 bytes
            // Order matters here: assigning ProfileIdentifier recomputes DeclarationSize, and the
            // next line then replaces that value with the stored one.
            ProfileIdentifier = read.ReadU32();
            DeclarationSize = read.ReadU32();
            FileSize = read.ReadU64();

            Encoding = Encoding.UTF8;
            // The stored code 0x6A maps to UTF-8 and 3 maps to ASCII; any other code falls back to
            // ASCII.
            uint charEncoding = read.ReadU32();

            switch (charEncoding)
            {
                case 0x00000003:
                    Encoding = Encoding.ASCII;
                    break;
                case 0x0000006A:
                    Encoding = Encoding.UTF8;
                    break;
                default:
                    // unsupported encoding
                    Encoding = Encoding.ASCII;
                    break;
            }

            if ((ProfileIdentifier & 0x00000008) != 0)
                UnitScalingFactor = read.ReadF64();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteI16(MajVer);
            bitWriter.WriteI16(MinVer);
            bitWriter.WriteU32(ProfileIdentifier);
            bitWriter.WriteU32(DeclarationSize);
            bitWriter.WriteU64(FileSize);
            // Any encoding other than UTF-8, including ASCII, is written as code 3.
            if (Encoding == Encoding.UTF8)
            {
                bitWriter.WriteU32(0x0000006A);
            } else
            {
                bitWriter.WriteU32(0x00000003);
            }
            if ((ProfileIdentifier & 0x00000008) != 0)
                bitWriter.WriteF64(UnitScalingFactor);
        }
    }
}
