/*
 * Holds three unsigned quality factors, for positions, normals and texture coordinates, each
 * defaulting to 1000 until Read replaces it.
 */
namespace BrileDor.U3dLibrary
{
    using IO;
    /// <summary>
    /// Used in clod_base_mesh_continuation
    /// </summary>
    public class QualityFactors
    {
        public uint PosQualityFactor { get; set; } = 1000;
        public uint NorQualityFactor { get; set; } = 1000;
        public uint TexCoordQualityFactor { get; set; } = 1000;

        /// <summary>
        /// Read and Write move the three values as 32-bit unsigned integers in the same order,
        /// position first; the two orders must match for a round trip.
        /// </summary>
        public void Read(IBitStreamRead reader)
        {
            this.PosQualityFactor = reader.ReadU32();
            this.NorQualityFactor = reader.ReadU32();
            this.TexCoordQualityFactor = reader.ReadU32();
        }

        public void Write(IBitStreamWrite bitwriter)
        {
            bitwriter.WriteU32(this.PosQualityFactor);
            bitwriter.WriteU32(this.NorQualityFactor);
            bitwriter.WriteU32(this.TexCoordQualityFactor);
        }
    }
}
