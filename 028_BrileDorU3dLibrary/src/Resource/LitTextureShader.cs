/*
 * Models a lit texture shader block with blending and alpha test settings, a material referenced
 * by name, and a list of texture entries. Read fills the scalar fields, then reads one TextureInfo
 * for each count in ShaderChannels. WriteContent writes them back in the same order, so
 * ShaderChannels is both a stored value and the number of entries that follow. Each TextureInfo
 * carries its own name, blend settings, mode, repeat byte and two 4x4 transforms.
 */
using System;
using System.Collections.Generic;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.Resource
{
    public class LitTextureShader : U3dBlock
    {
        public LitTextureShader(IBitStreamRead reader, System.Text.Encoding encoding) : base(Constants.LitTextureShader)
        {
            Read(reader, encoding);
        }

        /// <summary>
        /// The shader's Name is the caller's name with a prefix, and it refers to the material only
        /// through material.Name. It starts with no texture channels, so ShaderChannels stays 0 and
        /// WriteContent emits no TextureInfo entries.
        /// </summary>
        public LitTextureShader(string name, MaterialResource material) : base(Constants.LitTextureShader)
        {
            Name = $"Shader for {name}";
            MaterialName = material.Name;
            Attributes = 0x0001;
            AlphaTestTestFunction = 1559;
            ColorBlendFunction = 1542;
            RenderPassEnabledFlags = 1;
        }

        public IList<TextureInfo> TextureInfoList { get; } = new List<TextureInfo>();

        public override UInt32 Attributes
        {
            get => base.Attributes;
            set => base.Attributes = value;
        }

        public float AlphaTestReference { get; set; }

        public UInt32 AlphaTestTestFunction { get; set; }

        public UInt32 ColorBlendFunction { get; set; }

        public UInt32 RenderPassEnabledFlags { get; set; }

        public UInt32 ShaderChannels { get; set; }

        public UInt32 AlphaTextureChannels { get; set; }

        public string MaterialName { get; set; }

        public override void Read(IBitStreamRead reader, System.Text.Encoding encoding)
        {
            Name = reader.GetText(encoding);
            Attributes = reader.ReadU32();
            AlphaTestReference = reader.ReadF32();
            AlphaTestTestFunction = reader.ReadU32();
            ColorBlendFunction = reader.ReadU32();
            RenderPassEnabledFlags = reader.ReadU32();
            ShaderChannels = reader.ReadU32();
            AlphaTextureChannels = reader.ReadU32();
            MaterialName = reader.GetText(encoding);
            // ShaderChannels comes from the stream and sets how many entries are read. Entries are
            // appended, so calling Read twice on one object leaves the first call's entries in the
            // list.
            for (var i = 0; i < ShaderChannels; i++)
                TextureInfoList.Add(new TextureInfo(reader, encoding));
        }

        public override void WriteContent(IBitStreamWrite bitWriter, System.Text.Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteF32(AlphaTestReference);
            bitWriter.WriteU32(AlphaTestTestFunction);
            bitWriter.WriteU32(ColorBlendFunction);
            bitWriter.WriteU32(RenderPassEnabledFlags);
            bitWriter.WriteU32(ShaderChannels);
            bitWriter.WriteU32(AlphaTextureChannels);
            bitWriter.WriteText(MaterialName, encoding);
            // The loop runs to ShaderChannels rather than the list's Count. The list must hold at
            // least that many entries or the indexer throws ArgumentOutOfRangeException, and any
            // entries beyond it are not written.
            for (var i = 0; i < ShaderChannels; i++)
                TextureInfoList[i].Write(bitWriter, encoding);
        }

        #region other class

        public class TextureInfo
        {
            /// <summary>
            /// Both transforms start as fresh XForm objects so that Read can assign their elements
            /// one by one.
            /// </summary>
            public TextureInfo()
            {
                Transform = new XForm();
                WrapTransform = new XForm();
            }

            public TextureInfo(IBitStreamRead reader, System.Text.Encoding encoding) : this()
            {
                Read(reader, encoding);
            }

            public string Name { get; set; } = string.Empty;

            public float Intensity { get; set; }

            public byte BlendFunction { get; set; }

            public byte BlendSource { get; set; }

            public float BlendConstant { get; set; }

            public byte TextureMode { get; set; }

            public XForm Transform { get; set; }

            public XForm WrapTransform { get; set; }

            public byte Repeat { get; set; }

            public void Read(IBitStreamRead reader, System.Text.Encoding encoding)
            {
                Name = reader.GetText(encoding);
                Intensity = reader.ReadF32();
                BlendFunction = reader.ReadU8();
                BlendSource = reader.ReadU8();
                BlendConstant = reader.ReadF32();
                TextureMode = reader.ReadU8();
                // Sixteen floats fill the matrix with the first index varying fastest: i = 0..3
                // set [0,0]..[3,0], i = 4 sets [0,1], and so on up to [3,3].
                for (uint i = 0; i < 16; i++)
                    Transform[i % 4, i / 4] = reader.ReadF32();
                for (uint i = 0; i < 16; i++)
                    WrapTransform[i % 4, i / 4] = reader.ReadF32();
                Repeat = reader.ReadU8();
            }

            public void Write(IBitStreamWrite bitwriter, System.Text.Encoding encoding)
            {
                bitwriter.WriteText(Name, encoding);
                bitwriter.WriteF32(Intensity);
                bitwriter.WriteU8(BlendFunction);
                bitwriter.WriteU8(BlendSource);
                bitwriter.WriteF32(BlendConstant);
                bitwriter.WriteU8(TextureMode);
                // This uses the same index walk as Read, so a round trip keeps each element in
                // place. Each element is cast to float, so any wider precision held in the
                // transform is dropped on write.
                for (uint i = 0; i < 16; i++)
                    bitwriter.WriteF32((float)Transform[i % 4, i / 4]);
                for (uint i = 0; i < 16; i++)
                    bitwriter.WriteF32((float)WrapTransform[i % 4, i / 4]);
                bitwriter.WriteU8(Repeat);
            }
        }

        #endregion
    }
}
