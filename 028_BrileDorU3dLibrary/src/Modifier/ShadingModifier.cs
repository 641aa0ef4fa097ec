/*
 * Holds a shading modifier as a list of shader-name lists, each inner list prefixed in the stream
 * by its own length. A block is either parsed from a reader or built empty from a name and filled
 * through AddShader. WriteContent emits the header, the outer count, then each inner count and its
 * names, in Read's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.Modifier
{
    public class ShadingModifier : U3dBlock
    {
        /// <summary>
        /// Builds an empty modifier with Attributes set to 1 and no shader lists, ready to be
        /// filled through AddShader before writing.
        /// </summary>
        public ShadingModifier(string name)
            : base(Constants.ShadingModifier)
        {
            Name = name;
            Attributes = 1;
        }

        public ShadingModifier(IBitStreamRead reader, Encoding encoding)
            : base(Constants.ShadingModifier)
        {
            Read(reader, encoding);
        }

        public override uint Attributes { get => base.Attributes; set => base.Attributes = value; }
        public List<IList<string>> ShaderList { get; } = new List<IList<string>>();

        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            ChainIndex = reader.ReadU32();
            Attributes = reader.ReadU32();

            var shaderCount = reader.ReadU32();

            for (uint i = 0; i < shaderCount; ++i)
            {
                List<string> shader = new List<string>();

                var SubShaderCount = reader.ReadU32();
                for (uint j = 0; j < SubShaderCount; ++j)
                {
                    shader.Add(reader.GetText(encoding));
                }

                ShaderList.Add(shader);
            }
        }

        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(Attributes);

            bitWriter.WriteU32((uint)ShaderList.Count);

            for (int i = 0; i< ShaderList.Count; ++i)
            {
                bitWriter.WriteU32((uint)ShaderList[i].Count);

                for (int j = 0; j < ShaderList[i].Count; ++j)
                {
                    bitWriter.WriteText(ShaderList[i][j], encoding);
                }
            }
        }

        public void AddShader(LitTextureShader shader)
        {
            // The inner list is a one-element array, which is fixed-size, so calling Add or Remove
            // on that IList throws NotSupportedException; only assigning through its indexer
            // works.
            ShaderList.Add(new string[]{ shader.Name });
        }
    }
}
