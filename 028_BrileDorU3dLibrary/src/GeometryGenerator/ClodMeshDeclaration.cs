/*
 * Reads and writes a CLOD mesh declaration in a bit stream, in a fixed order: name, chain index,
 * maximum mesh description, resolution range, resource description and skeleton description. Read
 * and WriteContent follow the same field sequence, so any change to one must be mirrored in the
 * other. A declaration can also be built from a base-mesh continuation by copying that
 * continuation's base counts.
 */
using System.Text;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.GeometryGenerator
{
	public class ClodMeshDeclaration : GeometryDeclatation
	{
		public ClodMeshDeclaration() : base(Constants.ClodMeshDeclaration)
		{

		}
		public ClodMeshDeclaration(IBitStreamRead reader, Encoding encoding) : this()
		{
			Read(reader, encoding);
		}

		/// <summary>
		/// Builds a declaration from the base mesh with Attributes 0 and a single shading
		/// description whose fields are all zero. Both resolutions equal the base position count,
		/// so a base with 8 positions gives MinResolution 8 and FinalMaxResolution 8.
		/// </summary>
		public ClodMeshDeclaration(ClodBaseMeshContinuation baseMesh) : this()
		{
			this.Name = baseMesh.Name;
			this.Attributes = 0;
			this.FaceCount = baseMesh.BaseFaceCount;
			this.PositionCount = baseMesh.BasePosCount;
			this.NormalCount = baseMesh.BaseNorCount;
			this.DiffuseColorCount = baseMesh.BaseDiffColorCount;
			this.SpecularColorCount = baseMesh.BaseSpecColorCount;
			this.TextureCoordCount = baseMesh.BaseTexCoordCount;
			ShadingDescriptions.Add(new ShadingDescription()
			{
				ShadingAttributes = 0,
				OriginalShadingId = 0u
			});
			MinResolution = baseMesh.BasePosCount;
			FinalMaxResolution = baseMesh.BasePosCount;
			// Fixed normal parameter defaults, since the base mesh carries no values for them.
			NorCreaseParameter = 0.9f;
			NorUpdateParameter = 0.5f;
			NorToleranceParameter = 0.985f;

		}

		public override uint Attributes
		{
			get; set;
		}
		public uint FaceCount
		{
			get; set;
		}
		public uint MinResolution
		{
			get; set;
		}
		public uint FinalMaxResolution
		{
			get; set;
		}
		public float NorCreaseParameter
		{
			get; set;
		}
		public float NorUpdateParameter
		{
			get; set;
		}
		public float NorToleranceParameter
		{
			get; set;
		}

		public override void Read(IBitStreamRead reader, Encoding encoding)
		{
			Name = reader.GetText(encoding);
			ChainIndex = reader.ReadU32();
			ReadMaxMeshDescription(reader);
			ReadClodDescription(reader);
			ReadResourceDescription(reader);
			ReadSkeletonDescription(reader, encoding);
		}
		void ReadMaxMeshDescription(IBitStreamRead reader)
		{
			Attributes = reader.ReadU32();
			FaceCount = reader.ReadU32();
			PositionCount = reader.ReadU32();
			NormalCount = reader.ReadU32();
			DiffuseColorCount = reader.ReadU32();
			SpecularColorCount = reader.ReadU32();
			TextureCoordCount = reader.ReadU32();
			// The shading count is read first, and that many descriptions are appended to
			// ShadingDescriptions.
			var shadingCount = reader.ReadU32();
			for (int i = 0; i < shadingCount; i++)
			{
				var desc = new ShadingDescription();
				desc.Read(reader);
				ShadingDescriptions.Add(desc);
			}
		}
		void ReadClodDescription(IBitStreamRead reader)
		{
			MinResolution = reader.ReadU32();
			FinalMaxResolution = reader.ReadU32();
		}
		/// <summary>
		/// Reads the three normal parameters in the same order that WriteResourceParameters writes
		/// them.
		/// </summary>
		protected override void ReadResourceParameters(IBitStreamRead reader)
		{
			NorCreaseParameter = reader.ReadF32();
			NorUpdateParameter = reader.ReadF32();
			NorToleranceParameter = reader.ReadF32();
		}

		public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
		{
			// Must mirror Read field for field, or a written block cannot be read back.
			bitWriter.WriteText(Name, encoding);
			bitWriter.WriteU32(ChainIndex);
			WriteMaxMeshDescription(bitWriter);
			WriteClodDescription(bitWriter);
			WriteResourceDescription(bitWriter);
			WriteSkeletonDescription(bitWriter, encoding);

		}
		void WriteMaxMeshDescription(IBitStreamWrite bitwriter)
		{
			bitwriter.WriteU32(Attributes);
			bitwriter.WriteU32(FaceCount);
			bitwriter.WriteU32(this.PositionCount);
			bitwriter.WriteU32(this.NormalCount);
			bitwriter.WriteU32(this.DiffuseColorCount);
			bitwriter.WriteU32(this.SpecularColorCount);
			bitwriter.WriteU32(this.TextureCoordCount);
			// The loop indexes ShadingDescriptions up to ShadingCount, so the list must hold at
			// least that many entries.
			bitwriter.WriteU32(this.ShadingCount);
			for (int i = 0; i < this.ShadingCount; i++)
			{
				this.ShadingDescriptions[i].Write(bitwriter);
			}
		}
		void WriteClodDescription(IBitStreamWrite bitwriter)
		{
			bitwriter.WriteU32(MinResolution);
			bitwriter.WriteU32(FinalMaxResolution);
		}
		protected override void WriteResourceParameters(IBitStreamWrite bitWriter)
		{
			bitWriter.WriteF32(NorCreaseParameter);
			bitWriter.WriteF32(NorUpdateParameter);
			bitWriter.WriteF32(NorToleranceParameter);
		}
	}
}
