/*
 * Parses a U3D stream into a flat list of typed blocks and supplies the inverse of the writer's
 * quantization. Load checks a four-byte signature, then builds DataBlocks one after another and
 * turns each into a typed block through the factory. A file structure block switches the encoding
 * and end limit for the rest of the loop, and modifier chains are collected into a list the
 * factory also receives. The static helpers rebuild each value as a prediction plus or minus a
 * step count times an inverse quantization factor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.Resource;
using BrileDor.U3dLibrary.Node;

namespace BrileDor.U3dLibrary
{
    public class U3dReader
    {
        private ulong _fileSize;

        public U3dReader(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("U3dReader: stream is null");
            if (!stream.CanRead)
                throw new ArgumentException("U3dReader: stream cannot be read");

            Stream = stream;
            InitPos = stream.Position;
            _fileSize = (ulong)stream.Length;
        }

        private Stream Stream { get; }

        public long InitPos { get; }

        public Encoding Encoding { get; set; } = Encoding.UTF8;

        public IList<U3dBlock> BlockList { get; } = new List<U3dBlock>();

        public IList<ModifierChain> ModifierChains { get; } = new List<ModifierChain>();

        /// <summary>
        /// 读取并解析U3D文件，并将其做成若干Block
        /// </summary>
        public void Load()
        {
            // Rewinding lets Load run again on the same stream, but blocks and chains from an
            // earlier run stay in the lists.
            Stream.Position = InitPos;

            var reader = new BinaryReader(Stream);
            var hd = new string(reader.ReadChars(4));
            if (hd != "U3D\0")
                throw new FileLoadException("U3dReader: file is not u3d");

            var breader = new BinaryReader(Stream);
            // Stepping back four bytes assumes each signature character took one byte in the
            // reader's default UTF-8 decoding. This lets DataBlock read its header from the first
            // byte of the file.
            Stream.Position = Stream.Position - 4; // move back 4 to read data block
            var factory = new U3dFactory();

            // Until the file structure block is read, the limit is the whole stream length. After
            // it, the size stored in that block decides where reading stops.
            while (Stream.Position < InitPos + (long)_fileSize)
            {
                var dataBlock = new DataBlock(breader);
                var block = factory.CreateBlock(dataBlock, Encoding, ModifierChains);
                BlockList.Add(block);
                switch (dataBlock.BlockType)
                {
                    case Constants.FileStructureBlock:
                        {
                            var fileBlock = block as FileStructureBlock;
                            // Every block after this one is decoded with the file's declared
                            // encoding, because the switch happens before the next factory call.
                            Encoding = fileBlock.Encoding;
                            _fileSize = fileBlock.FileSize;
                            break;
                        }
                    case Constants.ModifierChain:
                        {
                            var chain = block as ModifierChain;
                            ModifierChains.Add(chain);
                            break;
                        }
                }
            }
        }

        // Quantization and Inverse Quantization

        public static float InverseQuant(float p, byte s, uint qpd, float iqf)
            => p + (1 - 2 * s) * qpd * iqf;

        /// <summary>
        /// Each component goes through InverseQuant, which computes p + (1 - 2s) * qpd * iqf. For
        /// example, p = 0.5, s = 0, qpd = 2 and iqf = 0.25 give 1.0, while s = 1 gives 0.0. Sign
        /// bits 0, 1 and 2 belong to X, Y and Z, and W is fixed at 1.
        /// </summary>
        public static HVector InvQuantizeHVector(QuantizedVal3 q3, HVector predicted, float invQuant)
            => new HVector(InverseQuant((float)predicted.X, (byte)(q3.Signs & 0x01), q3.DiffVal1, invQuant),
                InverseQuant((float)predicted.Y, (byte)((q3.Signs & 0x02) >> 1), q3.DiffVal2, invQuant),
                InverseQuant((float)predicted.Z, (byte)((q3.Signs & 0x04) >> 2), q3.DiffVal3, invQuant),
                1.0D);

        /// <summary>
        /// Bit 0 holds W's sign, so X, Y and Z take bits 1 to 3 and are rebuilt around zero. W's
        /// size is the square root of one minus the squared length of X, Y and Z, which assumes a
        /// unit quaternion. The result carries no prediction term.
        /// </summary>
        public static Quaternion InvQuantizeQuaternion(QuantizedVal3 q3, float invQuant)
        {
            var iqX = InverseQuant(0.0F, (byte)((q3.Signs & 0x02) >> 1), q3.DiffVal1, invQuant);
            var iqY = InverseQuant(0.0F, (byte)((q3.Signs & 0x04) >> 2), q3.DiffVal2, invQuant);
            var iqZ = InverseQuant(0.0F, (byte)((q3.Signs & 0x08) >> 3), q3.DiffVal3, invQuant);

            return new Quaternion((1.0 - 2 * (q3.Signs & 0x01)) * Math.Sqrt(1 - (iqX * iqX + iqY * iqY + iqZ * iqZ)),
                iqX, iqY, iqZ);
        }

        /// <summary>
        /// Sign bits 0 to 3 map to U, V, S and T, matching the layout of QuantizeTexCoord in the
        /// writer.
        /// </summary>
        public static TexCoord InvQuantizeTexCoord(QuantizedVal4 q4, TexCoord lastTexCoord, float invQuant)
            => new TexCoord(InverseQuant(lastTexCoord.U, (byte)(q4.Signs & 0x01), q4.DiffVal1, invQuant),
                InverseQuant(lastTexCoord.V, (byte)((q4.Signs & 0x02) >> 1), q4.DiffVal2, invQuant),
                InverseQuant(lastTexCoord.S, (byte)((q4.Signs & 0x04) >> 2), q4.DiffVal3, invQuant),
                InverseQuant(lastTexCoord.T, (byte)((q4.Signs & 0x08) >> 3), q4.DiffVal4, invQuant));

        public static FColor InvQuantizeFColor(QuantizedVal3 q3, FColor lastColor, float invQuant)
            => new FColor(InverseQuant(lastColor.R, (byte)(q3.Signs & 0x01), q3.DiffVal1, invQuant),
                InverseQuant(lastColor.G, (byte)((q3.Signs & 0x02) >> 1), q3.DiffVal2, invQuant),
                InverseQuant(lastColor.B, (byte)((q3.Signs & 0x04) >> 2), q3.DiffVal3, invQuant));

        public static FColorA InvQuantizeFColorA(QuantizedVal4 q4, FColorA lastColor, float invQuant)
            => new FColorA(InverseQuant(lastColor.R, (byte)(q4.Signs & 0x01), q4.DiffVal1, invQuant),
                InverseQuant(lastColor.G, (byte)((q4.Signs & 0x02) >> 1), q4.DiffVal2, invQuant),
                InverseQuant(lastColor.B, (byte)((q4.Signs & 0x04) >> 2), q4.DiffVal3, invQuant),
                InverseQuant(lastColor.A, (byte)((q4.Signs & 0x08) >> 3), q4.DiffVal4, invQuant));
    }
}
