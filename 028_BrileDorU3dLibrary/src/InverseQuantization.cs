/*
 * Holds five inverse-quantization scales, for position, normal, texture coordinate, diffuse and
 * specular colour, and moves them to and from a bit stream as 32-bit floats.
 */
namespace BrileDor.U3dLibrary
{
    using IO;
    /// <summary>
    /// Used in clod_base_mesh_continuation
    /// </summary>
    public class InverseQuantization
    {
        /// <summary>
        /// Defaults are one over the matching quantization constants: 1 / 262144 for positions and
        /// 1 / 16384 for the other four.
        /// </summary>
        public float PosInverseQuant { get; set; } = 1.0f / Constants.U3DQuant_Position;
        public float NorInverseQuant { get; set; } = 1.0f / Constants.U3DQuant_Normal;
        public float TexCoordInverseQuant { get; set; } = 1.0f / Constants.U3DQuant_TextureCoord;
        public float DiffuseColorInverseQuant { get; set; } = 1.0f / Constants.U3DQuant_DiffuseColor;
        public float SpecularColorInverseQuant { get; set; } = 1.0f / Constants.U3DQuant_SpecularColor;

        /// <summary>
        /// Read overwrites every default in the same order that Write emits, so reordering either
        /// one breaks round trips.
        /// </summary>
        public void Read(IBitStreamRead reader)
        {
            this.PosInverseQuant = reader.ReadF32();
            this.NorInverseQuant = reader.ReadF32();
            this.TexCoordInverseQuant = reader.ReadF32();
            this.DiffuseColorInverseQuant = reader.ReadF32();
            this.SpecularColorInverseQuant = reader.ReadF32();
        }

        public void Write(IBitStreamWrite bitwriter)
        {
            bitwriter.WriteF32(this.PosInverseQuant);
            bitwriter.WriteF32(this.NorInverseQuant);
            bitwriter.WriteF32(this.TexCoordInverseQuant);
            bitwriter.WriteF32(this.DiffuseColorInverseQuant);
            bitwriter.WriteF32(this.SpecularColorInverseQuant);
        }
    }
}
