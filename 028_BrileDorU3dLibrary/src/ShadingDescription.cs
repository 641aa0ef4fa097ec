namespace BrileDor.U3dLibrary
{
    using System.Collections.Generic;
    using IO;
    
    public class ShadingDescription
    {
        ///<summary>
        /// Specifies the shading attributes.
        ///</summary>
        public uint ShadingAttributes { get; set; }

        ///<summary>
        /// Specifies the texture coordinate dimensions of each texture layer.
        ///</summary>
        public IList<uint> TextureCoordDimensions { get; } = new List<uint>();

        ///<summary>
        /// Specifies the original shading identifier.
        ///</summary>
        public uint OriginalShadingId { get; set; }
        /// <summary>
        /// Derived from the list, so the layer count written always matches the dimensions written.
        /// </summary>
        public uint TexLayerCount { get { return (uint)this.TextureCoordDimensions.Count; } }

        /// <summary>
        /// Adds to the existing list without clearing it, so reading twice into one object appends
        /// a second set of layers.
        /// </summary>
        public void Read(IBitStreamRead reader)
        {
            this.ShadingAttributes = reader.ReadU32();
            var tCount = reader.ReadU32();
            // The layer count comes from the stream and is trusted, so a corrupt count drives the
            // loop until the reader fails.
            for (var i = 0; i < tCount; i++)
            {
                this.TextureCoordDimensions.Add(reader.ReadU32());
            }
            this.OriginalShadingId = reader.ReadU32();
        }

        public void Write(IBitStreamWrite bitwriter)
        {
            bitwriter.WriteU32(this.ShadingAttributes);
            bitwriter.WriteU32(this.TexLayerCount);
            for (var i = 0; i < this.TexLayerCount; i++)
            {
                bitwriter.WriteU32(TextureCoordDimensions[i]);
            }
            bitwriter.WriteU32(this.OriginalShadingId);
        }
    }

    /// <summary>
    /// Bits of ShadingAttributes that add per-vertex diffuse or specular colours.
    /// </summary>
    public enum LightingEquationType : uint
    {
        DIFFUSE = 1,
        SPECULAR = 2
    }
}
