/*
 * Defines small colour and texture-coordinate value classes and the material resource block.
 * MaterialResource reads and writes its name, attributes, four RGB colours, reflectivity and
 * opacity in one fixed order. Its colours start black until they are set or read.
 */
using System;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Resource
{
    public class FColor
    {
        public FColor(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public float R { get; set; }

        public float G { get; set; }

        public float B { get; set; }
    }

    /// <summary>
    /// Adds alpha as a fourth channel and inherits R, G and B, so an FColorA can be passed wherever
    /// an FColor is expected.
    /// </summary>
    public class FColorA : FColor
    {
        public FColorA(float r, float g, float b, float a) : base(r, g, b)
        {
            A = a;
        }

        public float A { get; set; }
    }

    public class TexCoord
    {
        /// <summary>
        /// Arguments come in u, v, s, t order, which is also the order the quantizers give sign
        /// bits 0 to 3. The setters are private, so values cannot change after construction and
        /// quantization always builds new instances.
        /// </summary>
        public TexCoord(float u, float v, float s, float t)
        {
            U = u;
            V = v;
            S = s;
            T = t;
        }

        public float S { get; private set; }

        public float T { get; private set; }

        public float U { get; private set; }

        public float V { get; private set; }
    }

    public class MaterialResource : U3dBlock
    {
        public MaterialResource(IBitStreamRead reader, System.Text.Encoding encoding) : base(Constants.MaterialResource)
        {
            Read(reader, encoding);
        }

        /// <summary>
        /// Name gets a prefix on the given string, so it never equals the caller's name itself; the
        /// writer keys its dictionaries by the caller's name for that reason.
        /// </summary>
        public MaterialResource(string name) : base(Constants.MaterialResource)
        {
            Name = $"Material for {name}";
            Attributes = 0x3F;
            Reflectivity = 0.5f;
            Opacity = 1.0F;
        }

        public FColor AmbientColor { get; set; } = new FColor(0, 0, 0);

        public FColor DiffuseColor { get; set; } = new FColor(0, 0, 0);

        public FColor SpecularColor { get; set; } = new FColor(0, 0, 0);

        public FColor EmissiveColor { get; set; } = new FColor(0, 0, 0);

        public override UInt32 Attributes
        {
            get => base.Attributes;
            set => base.Attributes = value;
        }

        public float Reflectivity { get; set; }

        public float Opacity { get; set; }

        /// <summary>
        /// Each colour is read as three floats via ReadFColor, and the order must mirror
        /// WriteContent exactly.
        /// </summary>
        public override void Read(IBitStreamRead reader, System.Text.Encoding encoding)
        {
            Name = reader.GetText(encoding);
            Attributes = reader.ReadU32();
            AmbientColor = reader.ReadFColor();
            DiffuseColor = reader.ReadFColor();
            SpecularColor = reader.ReadFColor();
            EmissiveColor = reader.ReadFColor();
            Reflectivity = reader.ReadF32();
            Opacity = reader.ReadF32();
        }

        public override void WriteContent(IBitStreamWrite bitWriter, System.Text.Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteFColor(AmbientColor);
            bitWriter.WriteFColor(DiffuseColor);
            bitWriter.WriteFColor(SpecularColor);
            bitWriter.WriteFColor(EmissiveColor);
            bitWriter.WriteF32(Reflectivity);
            bitWriter.WriteF32(Opacity);
        }
    }
}
