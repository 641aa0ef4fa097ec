/*
 * Holds a light resource block: name, attribute bits, a one-byte light type, colour, three
 * attenuation factors, spot angle and intensity. It is either parsed from a bit stream or filled
 * with defaults for a named light. Read and WriteContent walk the same field order, so they must
 * change together for files to round-trip. GetModifierChain pairs the resource with a light node
 * of the same name so it can be placed in the scene.
 */
using System;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Node;

namespace BrileDor.U3dLibrary.Resource
{
    public class LightResource : U3dBlock
    {
        /// <summary>
        /// Parses at once, so the reader must already sit at the start of this block's content,
        /// where the name string comes first.
        /// </summary>
        public LightResource(IBitStreamRead reader, System.Text.Encoding encoding) : base(Constants.LightResource)
        {
            Read(reader, encoding);
        }

        /// <summary>
        /// The defaults give a white light with constant attenuation 1 and zero linear and
        /// quadratic factors, a 180 degree spot angle and unit intensity.
        /// </summary>
        public LightResource(string name) : base(Constants.LightResource)
        {
            Name = name;
            Attributes = 0x7;
            LightType = 0; // ambient
            LightColor = new FColor(1.0F, 1.0F, 1.0F);
            ReservedParameter = 1.0F;
            AttenuationConstantFactor = 1.0F;
            AttenuationLinearFactor = 0.0F;
            AttenuationQuadraticFactor = 0.0F;
            SpotAngle = 180.0F;
            Intensity = 1.0F;
        }

        public override UInt32 Attributes
        {
            get => base.Attributes;
            set => base.Attributes = value;
        }

        public Byte LightType { get; set; }

        public FColor LightColor { get; set; }

        public float ReservedParameter { get; set; }

        public float AttenuationConstantFactor { get; set; }

        public float AttenuationLinearFactor { get; set; }

        public float AttenuationQuadraticFactor { get; set; }

        public float SpotAngle { get; set; }

        public float Intensity { get; set; }

        /// <summary>
        /// This is the stored order: name, attributes, type byte, colour plus the reserved float,
        /// three attenuation floats, spot angle, intensity. A field read out of place shifts every
        /// later value.
        /// </summary>
        public override void Read(IBitStreamRead reader, System.Text.Encoding encoding)
        {
            Name = reader.GetText(encoding);
            Attributes = reader.ReadU32();
            LightType = reader.ReadU8();
            ReadLightColor(reader);
            ReadLightAttenuation(reader);
            SpotAngle = reader.ReadF32();
            Intensity = reader.ReadF32();
        }

        /// <summary>
        /// The reserved float sits straight after the colour and is kept so that WriteContent can
        /// emit it back unchanged.
        /// </summary>
        private void ReadLightColor(IBitStreamRead reader)
        {
            LightColor = reader.ReadFColor();
            ReservedParameter = reader.ReadF32();
        }

        private void ReadLightAttenuation(IBitStreamRead reader)
        {
            AttenuationConstantFactor = reader.ReadF32();
            AttenuationLinearFactor = reader.ReadF32();
            AttenuationQuadraticFactor = reader.ReadF32();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, System.Text.Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteU8(LightType);
            WriteLightColor(bitWriter);
            WriteLightAttenuation(bitWriter);
            bitWriter.WriteF32(SpotAngle);
            bitWriter.WriteF32(Intensity);
        }

        /// <summary>
        /// The node gets the current Name string, so renaming the resource after this call leaves
        /// the chain with the old name.
        /// </summary>
        public ModifierChain GetModifierChain()
        {
            return ModifierChain.GenChain(Name, new LightNode(Name));
        }

        private void WriteLightColor(IBitStreamWrite writer)
        {
            writer.WriteFColor(LightColor);
            writer.WriteF32(ReservedParameter);
        }

        private void WriteLightAttenuation(IBitStreamWrite writer)
        {
            writer.WriteF32(AttenuationConstantFactor);
            writer.WriteF32(AttenuationLinearFactor);
            writer.WriteF32(AttenuationQuadraticFactor);
        }
    }
}
