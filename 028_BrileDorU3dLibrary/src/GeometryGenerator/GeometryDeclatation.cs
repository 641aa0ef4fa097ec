/*
 * Base for geometry declaration blocks, holding shading descriptions, quality factors,
 * inverse-quantization factors, bones and per-attribute counts. Subclasses call the protected
 * helpers: the resource description reads or writes quality factors, then inverse quantization,
 * then the subclass's own resource parameters, and the skeleton description is a bone count
 * followed by each bone.
 */
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.GeometryGenerator
{
    public abstract class GeometryDeclatation : U3dBlock
    {
        public IList<ShadingDescription> ShadingDescriptions { get; } = new List<ShadingDescription>();
        public QualityFactors QualityFactors { get; } = new QualityFactors();
        /// <summary>
        /// Continuation blocks read their dequantization factors from here through the matching
        /// declaration.
        /// </summary>
        public InverseQuantization InverseQuantization { get; } = new InverseQuantization();
        public IList<Bone> Bones { get; } = new List<Bone>();

        public GeometryDeclatation(uint tag) : base(tag)
        {
        }

        public uint PositionCount { get; set; }
        public uint NormalCount { get; set; }
        public uint DiffuseColorCount { get; set; }
        public uint SpecularColorCount { get; set; }
        public uint TextureCoordCount { get; set; }

        /// <summary>
        /// The read order must match WriteResourceDescription exactly, because the stream holds no
        /// field markers.
        /// </summary>
        protected void ReadResourceDescription(IBitStreamRead reader)
        {
            QualityFactors.Read(reader);
            InverseQuantization.Read(reader);
            ReadResourceParameters(reader);
        }
        /// <summary>
        /// Appends to Bones without clearing it, so reading twice into the same instance keeps the
        /// earlier bones.
        /// </summary>
        protected void ReadSkeletonDescription(IBitStreamRead reader, Encoding encoding)
        {
            uint count = reader.ReadU32();
            for (uint b = 0; b < count; b++)
            {
                Bone bone = new Bone();
                bone.Read(reader, encoding);
                Bones.Add(bone);
            }
        }
        public uint ShadingCount { get { return (uint)ShadingDescriptions.Count; } }
        public uint BoneCount { get { return (uint)Bones.Count; } }

        protected void WriteResourceDescription(IBitStreamWrite bitWriter)
        {
            QualityFactors.Write(bitWriter);
            InverseQuantization.Write(bitWriter);
            WriteResourceParameters(bitWriter);
        }

        // ReadResourceParameters()
        protected abstract void ReadResourceParameters(IBitStreamRead read);
        /// <summary>
        /// The count is taken from the list itself, so the number written always matches the bones
        /// that follow.
        /// </summary>
        protected void WriteSkeletonDescription(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteU32(BoneCount);
            for (int b = 0; b < BoneCount; b++)
            {
                Bones[b].Write(bitWriter, encoding);
            }
        }
        protected abstract void WriteResourceParameters(IBitStreamWrite bitWriter);
    }
}
