/*
 * Represents a named chain of modifier declarations with a chain type, an optional bounding box
 * and a list of nested blocks. Read and WriteContent share one layout: name, type, attributes, box
 * fields chosen by the attribute value, padding to a 4-byte boundary, a declaration count, then
 * each declaration as a raw data block. GenChain builds a chain from existing declarations.
 */
using System.Collections.Generic;
using System.Text;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.IO;

namespace BrileDor.U3dLibrary.FileStructure
{
	public class ModifierChain : U3dBlock 
	{
		public ModifierChain(string name) : base(Constants.ModifierChain)
		{
			Name = name;
		}

		/// <summary>
		/// Reads the whole chain at construction, and Name comes from the stream rather than from a
		/// parameter.
		/// </summary>
		public ModifierChain(IBitStreamRead reader, Encoding encoding) : base(Constants.ModifierChain)
		{
			Read(reader, encoding);
		}

		public uint ChainType
		{ get; private set; }
		
		public BoundingBox box { get; } = new BoundingBox();

		public override uint Attributes
		{
			get => base.Attributes;
			set
			{
				base.Attributes = value;
			}
		}
		
		public IList<U3dBlock> ModifierDeclarationList { get; } = new List<U3dBlock>();

		public override void Read(IBitStreamRead reader, Encoding encoding)
		{
			Name = reader.GetText(encoding);
			ChainType = reader.ReadU32();

			switch (ChainType)
            {
				case 0:
					break;
				case 1:
					break;
				case 2:
					break;
            }

			Attributes = reader.ReadU32();

			// Only the exact values 1 and 2 read box data; any other value, such as 3, leaves the
			// box empty.
			switch (Attributes)
			{
				case 0b01:
					// 01 -> center and dimension are set
					box.Center = reader.ReadVector();
					// One float serves as all three dimension components, so 1.5 becomes (1.5,
					// 1.5, 1.5).
					var dim = reader.ReadF32();
					box.Dimension = new HVector(dim, dim, dim, 1.0);
					break;
				case 0b10:
					// 10 -> AABB is set
					box.AddPoint(reader.ReadVector());
					box.AddPoint(reader.ReadVector());
					break;
			}

			reader.AlignTo4Byte();

			uint declarationSize = reader.ReadU32();
			var factory = new U3dFactory();
			// Each nested block is read as a DataBlock and turned into a typed block by the
			// factory, which receives this chain as context.
			for (int i = 0; i < declarationSize; i++)
			{
				var dataBlock = new DataBlock(reader);
				ModifierDeclarationList.Add(factory.CreateBlock(dataBlock, encoding, new ModifierChain[] { this }));
			}
		}

		public override void WriteContent(IBitStreamWrite bitwriter, Encoding encoding)
		{
			bitwriter.WriteText(Name, encoding);
			bitwriter.WriteU32(ChainType);
			bitwriter.WriteU32(Attributes);
			switch (Attributes)
			{
				case 0b01:
					// Chain has set bounding box with center and dimension
					bitwriter.WriteVector(box.Center);
					// Writes the length of the dimension vector divided by sqrt(3), for example a
					// dimension of (2,2,2) gives 2.
					bitwriter.WriteF32((float)(box.Dimension.Length / System.Math.Sqrt(3.0)));
					break;
				case 0b10:
					// Chain has set bounding box (AABB). Values of X, Y, Z min and max.
					bitwriter.WriteVector(box[0]);
					bitwriter.WriteVector(box[7]);
					break;
			}

			bitwriter.AlignTo4Byte();

			bitwriter.WriteU32((uint)ModifierDeclarationList.Count);
			var factory = new U3dFactory();
			for (int i = 0; i < ModifierDeclarationList.Count; i++)
			{
				// Each declaration serializes itself to a data block, which is then written as
				// type, data size, metadata size, data words and metadata words.
				var dataBlock = ModifierDeclarationList[i].Write(encoding);
				bitwriter.WriteU32(dataBlock.BlockType);
				bitwriter.WriteU32(dataBlock.DataSize);
				bitwriter.WriteU32(dataBlock.MetaDataSize);
				for (int j = 0; j < dataBlock.Data.Length; j++)
					bitwriter.WriteU32(dataBlock.Data[j]);
				for (int j = 0; j < dataBlock.MetaData.Length; j++)
					bitwriter.WriteU32(dataBlock.MetaData[j]);
			}
		}

		public static ModifierChain GenChain(string name, IList<U3dBlock> declarationList)
		{
			var chain = new ModifierChain(name);

            // Chain type becomes 1 when the first declaration is a CLOD mesh, line set or point
            // set declaration, and otherwise keeps its default of 0. The list needs at least one
            // entry, because its first element is inspected.
            if (declarationList[0] is GeometryGenerator.ClodMeshDeclaration ||
                declarationList[0] is GeometryGenerator.LineSetDeclaration ||
                declarationList[0] is GeometryGenerator.PointSetDeclaration)
            {
                chain.ChainType = 1;
            }

            foreach (var dl in declarationList)
            {
				chain.ModifierDeclarationList.Add(dl);
			}

			return chain;
		}

		public static ModifierChain GenChain(string name, params U3dBlock[] declarations)
			=> GenChain(name, (IList<U3dBlock>)declarations);

	}
}
