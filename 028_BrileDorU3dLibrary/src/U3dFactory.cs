/*
 * Turns raw data blocks into typed U3D blocks and assembles a model's modifier chain. CreateBlock
 * loads the block into a bit reader and lets its tag pick the class whose constructor parses the
 * content; the continuation blocks also receive the caller's modifier chains. CreateModelChain
 * goes the other way, building a model node and a shading modifier from names and a shader, then
 * joining them with ModifierChain.GenChain.
 */
namespace BrileDor.U3dLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using FileStructure;
    using GeometryGenerator;
    using IO;
    using Modifier;
    using Node;
    using Resource;

    /// <summary>
    /// produces a u3dblock from datablock
    /// </summary>
    public class U3dFactory
    {
        public U3dBlock CreateBlock(DataBlock block, Encoding encoding, IList<ModifierChain> modifierChains)
        {
            // The reader is loaded with the block before the switch, so whichever constructor is
            // chosen parses from it.
            var bitReader = new BitStreamRead();
            bitReader.SetDataBlock(block);

            // Tags are compared with the Constants values; for example, a BlockType of 0xffffff22
            // yields a ModelNode.
            switch (block.BlockType)
            {
                case Constants.FileStructureBlock:
                    return new FileStructureBlock(bitReader, encoding);
                case Constants.ModifierChain:
                    return new ModifierChain(bitReader, encoding);
                case Constants.PriorityUpdate:
                    return new PriorityUpdate(bitReader, encoding);

                //Nodes
                case Constants.GroupNode:
                    return new GroupNode(bitReader, encoding);
                case Constants.ModelNode:
                    return new ModelNode(bitReader, encoding);
                case Constants.LightNode:
                    return new LightNode(bitReader, encoding);
                case Constants.ViewNode:
                    return new ViewNode(bitReader, encoding);

                    //Geometries
                case Constants.ClodMeshDeclaration:
                    return new ClodMeshDeclaration(bitReader, encoding);
                case Constants.PointSetDeclaration:
                    return new PointSetDeclaration(bitReader, encoding);
                case Constants.LineSetDeclaration:
                    return new LineSetDeclaration(bitReader, encoding);
                // These four cases are the only ones handed modifierChains; the other constructors
                // get just the reader and the encoding.
                case Constants.ClodBaseMeshContinuation:
                    return new ClodBaseMeshContinuation(bitReader, encoding, modifierChains);
                case Constants.ClodProgressiveMeshContinuation:
                    return new ClodProgressiveMeshContinuation(bitReader, encoding, modifierChains);
                case Constants.PointSetContinuation:
                    return new PointSetContinuation(bitReader, encoding, modifierChains);
                case Constants.LineSetContinuation:
                    return new LineSetContinuation(bitReader, encoding, modifierChains);

                //modifier 105 - 110; modifier tag
                case Constants._2DGlyphModifier:
                    return new _2DGlyphModifier(bitReader, encoding);
                case Constants.SubdivisionModifier:
                    return new SubdivisionModifier(bitReader, encoding);
                case Constants.AnimationModifier:
                    return new AnimationModifier(bitReader, encoding);
                case Constants.BoneWeightModifier:
                    return new BoneWeightModifier(bitReader, encoding);
                case Constants.ShadingModifier:
                    return new ShadingModifier(bitReader, encoding);
                case Constants.ClodModifier:
                    return new ClodModifier(bitReader, encoding);

                //Resource
                case Constants.LightResource:
                    return new LightResource(bitReader, encoding);
                case Constants.ViewResource:
                    return new ViewResource(bitReader, encoding);
                case Constants.LitTextureShader:
                    return new LitTextureShader(bitReader, encoding);
                case Constants.MaterialResource:
                    return new MaterialResource(bitReader, encoding);
                case Constants.TextureDeclaration:
                    return new TextureDeclaration(bitReader, encoding);
                case Constants.MotionResource:
                    return new MotionResource(bitReader, encoding);
                case Constants.TextureContinuation:
                    return new TextureContinuation(bitReader, encoding);
                // Any other tag throws, with the tag printed as eight hex digits; tags defined in
                // Constants that have no case here, such as FileReference, also end up here.
                default:
                    throw new InvalidOperationException(string.Format("***unprocessed modifier block {0:X8}", block.BlockType));
            }
        }

        /// <summary>
        /// geometryResource must be non-null because its Name is read; shader may be any block or
        /// null.
        /// </summary>
        public ModifierChain CreateModelChain(string name, string groupName, U3dBlock geometryResource, U3dBlock shader)
        {
            var modelNode = new ModelNode(name, groupName, geometryResource.Name);

            // The shading modifier takes index 1 in the chain and Attributes 0b01111, which is 15,
            // with the four low bits set.
            var shaderModifier = new ShadingModifier(name);
            shaderModifier.ChainIndex = 1;
            shaderModifier.Attributes = 0b01111;
            // Only a LitTextureShader is added; for any other block, or for null, the modifier is
            // chained with no shader.
            if (shader is LitTextureShader lts)
            {
                shaderModifier.AddShader(lts);
            }

            // The array order places the model node ahead of the shading modifier in the chain
            // passed to GenChain.
            return ModifierChain.GenChain(name, new U3dBlock[] {  modelNode, shaderModifier });
        }

    }
}
