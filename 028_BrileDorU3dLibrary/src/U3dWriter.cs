/*
 * Collects the blocks of a U3D file in memory and writes them out in one pass. The constructor
 * seeds the list with a file structure block and a priority update. The Add methods append
 * resources, shaders and modifier chains, and name-keyed dictionaries block duplicates and let
 * model nodes find their mesh and shader. Flush sorts the list, writes every block with the file
 * structure block's encoding, then patches the size into the header. The static Quantize methods
 * turn values into sign bits and step counts relative to a prediction, the inverse of U3dReader's
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.U3dLibrary.FileStructure;
using BrileDor.U3dLibrary.GeometryGenerator;
using BrileDor.U3dLibrary.Modifier;
using BrileDor.U3dLibrary.Node;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary
{
    public class U3dWriter
    {
        private readonly BinaryWriter _binWriter;
        private readonly FileStructureBlock _fileStructureBlock;
        private readonly long _initPos;
        private readonly U3dFactory _factory = new U3dFactory();
        /// <summary>
        /// This list is public, so callers can add blocks directly. Flush writes every entry, in
        /// sorted order rather than the order added.
        /// </summary>
        public List<U3dBlock> list = new List<U3dBlock>();
        /// <summary>
        /// Point sets, line sets and mesh continuations share this map, so a name used by one kind
        /// cannot be reused by another. AddModelNode looks meshes up here.
        /// </summary>
        private readonly IDictionary<string, U3dBlock> _meshList = new Dictionary<string, U3dBlock>();
        private readonly IDictionary<string, MaterialResource> _materialList = new Dictionary<string, MaterialResource>();
        private readonly IDictionary<string, LitTextureShader> _shaderList = new Dictionary<string, LitTextureShader>();

        public U3dWriter(BinaryWriter binWriter)
        {
            _binWriter = binWriter;
            // The start position anchors the size patch in RewriteFileSize, so writing may begin
            // partway into a stream.
            _initPos = binWriter.BaseStream.Position;
            _fileStructureBlock = new FileStructureBlock();
            list.Add(_fileStructureBlock);
            var priorityUpdate = new PriorityUpdate {NewPriority = 0};
            list.Add(priorityUpdate);
        }

        public int BlockCount => list.Count;

        #region Quantize Value

        /// <summary>
        /// The sign is 1 when the value lies below the prediction. The size is rounded to the
        /// nearest step by adding 0.5 before truncating. Example: ov = 0.875, p = 0.5 and iqf =
        /// 0.25 give s = 0 and 0.375 / 0.25 + 0.5 = 2, which InverseQuant turns back into 1.0.
        /// </summary>
        public static uint Quantization(float ov, float p, float iqf, out byte s)
        {
            s = p > ov ? (byte)0x01 : (byte)0x00;
            return (uint)(Math.Abs(ov - p) / iqf + 0.5);
        }

        /// <summary>
        /// The vector is quantized against zero, so the counts encode its own components.
        /// </summary>
        public static QuantizedVal3 QuantizeVector(HVector diff, float invQuant)
        {
            byte signX, signY, signZ;

            var diffValX = Quantization((float)diff.X, 0.0F, invQuant, out signX);
            var diffValY = Quantization((float)diff.Y, 0.0F, invQuant, out signY);
            var diffValZ = Quantization((float)diff.Z, 0.0F, invQuant, out signZ);

            return new QuantizedVal3((byte)((signZ << 2) | (signY << 1) | signX), diffValX, diffValY, diffValZ);
        }

        /// <summary>
        /// Quantize a Quaternion in a low precision space relative to previous Quaternion
        /// </summary>
        public static QuantizedVal3 QuantizeQuaternion(Quaternion q, Quaternion predicted, float invQuant)
        {
            // The rotation is coded relative to the prediction as the inverse of predicted times
            // q, and only X, Y and Z are quantized. W keeps just its sign, in bit 0, because the
            // reader derives W's size from unit length.
            var diff = predicted.GetInverse() * q;

            byte signW, signX, signY, signZ;
            signW = 0.0D > diff.W ? (byte)0x01 : (byte)0x00;

            var diffValX = Quantization((float)diff.X, 0.0F, invQuant, out signX);
            var diffValY = Quantization((float)diff.Y, 0.0F, invQuant, out signY);
            var diffValZ = Quantization((float)diff.Z, 0.0F, invQuant, out signZ);

            return new QuantizedVal3((byte)((signZ << 3) | (signY << 2) | (signX << 1) | signW), diffValX, diffValY,
                diffValZ);
        }

        public static QuantizedVal3 QuantizeFColor(FColor color, FColor predicted, float invQuant)
        {
            byte signR, signG, signB;

            var diffValR = Quantization(color.R, predicted.R, invQuant, out signR);
            var diffValG = Quantization(color.G, predicted.G, invQuant, out signG);
            var diffValB = Quantization(color.B, predicted.B, invQuant, out signB);

            return new QuantizedVal3((byte)((signB << 2) | (signG << 1) | signR), diffValR, diffValG, diffValB);
        }

        public static QuantizedVal4 QuantizeFColorA(FColorA color, FColorA predicted, float invQuant)
        {
            byte signR, signG, signB, signA;

            var diffValR = Quantization(color.R, predicted.R, invQuant, out signR);
            var diffValG = Quantization(color.G, predicted.G, invQuant, out signG);
            var diffValB = Quantization(color.B, predicted.B, invQuant, out signB);
            var diffValA = Quantization(color.A, predicted.A, invQuant, out signA);

            return new QuantizedVal4((byte)((signA << 3) | (signB << 2) | (signG << 1) | signR), diffValR, diffValG,
                diffValB, diffValA);
        }

        public static QuantizedVal4 QuantizeTexCoord(TexCoord tex, TexCoord predicted, float invQuant)
        {
            byte signU, signV, signS, signT;

            var diffValU = Quantization(tex.U, predicted.U, invQuant, out signU);
            var diffValV = Quantization(tex.V, predicted.V, invQuant, out signV);
            var diffValS = Quantization(tex.S, predicted.S, invQuant, out signS);
            var diffValT = Quantization(tex.T, predicted.T, invQuant, out signT);

            return new QuantizedVal4((byte)((signT << 3) | (signS << 2) | (signV << 1) | signU), diffValU, diffValV,
                diffValS, diffValT);
        }

        #endregion

        /// <summary>
        /// Writes the byte count from the writer's start to the stream's end as an eight-byte long
        /// at offset 24 from the start. It must run after every block is saved, and it leaves the
        /// stream just past that field rather than at the end.
        /// </summary>
        public void RewriteFileSize()
        {
            _binWriter.BaseStream.Position = _initPos + 24;
            _binWriter.Write(_binWriter.BaseStream.Length - _initPos);
        }

        public void Flush()
        {
            // Sort uses U3dBlock's default comparison, so that comparison decides the output
            // order, not the order blocks were added.
            list.Sort();
            foreach (var info in list)
                info.Write(_fileStructureBlock.Encoding).Save(_binWriter);
            RewriteFileSize();
        }

        #region For managed code

        /// <summary>
        /// Creates a material and a matching shader under the same key and appends both to the
        /// list. A repeated name returns null and adds nothing. The caller's colour becomes the
        /// diffuse colour, and the specular colour is set to a fixed value.
        /// </summary>
        public MaterialResource AddMaterial(string name, FColor fColor)
        {
            if (!_materialList.ContainsKey(name))
            {
                var m = new MaterialResource(name);
                m.DiffuseColor = fColor;
                m.SpecularColor = new FColor(0.8627451F, 0.8627451F, 0.8627451F);

                _materialList.Add(name, m);
                list.Add(m);

                var s = new LitTextureShader(name, m);
                _shaderList.Add(name, s);
                list.Add(s);

                return m;
            }
            else
                return null;
        }

        public void AddDefaultView()
        {
            var v = new ViewResource("DefaultView");
            list.Add(v);
            list.Add(v.GetModifierChain());
        }

        /// <summary>
        /// The light keeps the constructor's type and other defaults; only its colour is replaced
        /// before the light and its chain are appended.
        /// </summary>
        public void AddDefaultLight(FColor fColor)
        {
            var l = new LightResource("DefaultAmbientLight");
            l.LightColor = fColor;
            list.Add(l);
            list.Add(l.GetModifierChain());
        }

        public ModelNode AddModelNode(string name, string groupName, string shaderName)
        {
            return AddModelNode(name, groupName, shaderName, new XForm());
        }

        /// <summary>
        /// Returns null when no mesh is registered under name. If the mesh exists but shaderName is
        /// unknown, the dictionary indexer throws KeyNotFoundException. The transform goes to the
        /// first parent of the chain's first declaration, the model node.
        /// </summary>
        public ModelNode AddModelNode(string name, string groupName, string shaderName, XForm t)
        {
            if (_meshList.ContainsKey(name))
            {
                var m = _factory.CreateModelChain(name, groupName, _meshList[name], _shaderList[shaderName]);
                (m.ModifierDeclarationList[0] as ModelNode).Parents[0].XForm = t;
                list.Add(m);
                return m.ModifierDeclarationList[0] as ModelNode;
            }
            return null;
        }

        /// <summary>
        /// Registers the chain as a mesh so that AddModelNode can attach it; a duplicate name is
        /// ignored without error.
        /// </summary>
        public void AddPointSet(string name, ModifierChain pointSetChain)
        {
            if (!_meshList.ContainsKey(name))
            {
                _meshList.Add(name, pointSetChain);
                list.Add(pointSetChain);
            }
        }

        public void AddLineSet(string name, ModifierChain lineSetChain)
        {
            if (!_meshList.ContainsKey(name))
            {
                _meshList.Add(name, lineSetChain);
                list.Add(lineSetChain);
            }
        }

        /// <summary>
        /// Appends a motion resource and a chain that holds a group node followed by an animation
        /// modifier playing that motion. The resource is returned so the caller can set more of its
        /// contents before Flush.
        /// </summary>
        public MotionResource AddAnimateGroup(string groupName, string motionName)
        {
            var motionResource = new MotionResource(motionName);
            motionResource.TimeInverseQuant = 0.0030003001F;
            motionResource.RotationInverseQuant = 0.0000152587890625F;
            list.Add(motionResource);

            var group = new GroupNode(groupName);
            var animationModifier = new AnimationModifier(groupName);
            animationModifier.Attributes = 0xF;
            animationModifier.ChainIndex = 1;
            animationModifier.TimeScale = 1.0F;
            animationModifier.MotionInfoList.Add(new AnimationModifier.MotionInformation(motionName)
            {
                MotionAttributes = 1,
                TimeOffset = 0.0F,
                TimeScale = 1.0F
            });
            animationModifier.BlendTime = 0.5f;
            var chain = ModifierChain.GenChain(groupName, group, animationModifier);
            list.Add(chain);

            return motionResource;
        }

        public void AddGroup(string groupName)
        {
            var group = new GroupNode(groupName);
            var chain = ModifierChain.GenChain(groupName, group);
            list.Add(chain);
        }

        /// <summary>
        /// Adds one parent entry, each with a new XForm, for every block already in the list whose
        /// Name equals parentGroup. With no match the group gets no parent from this call.
        /// </summary>
        public void AddGroup(string groupName, string parentGroup)
        {
            var group = new GroupNode(groupName);
            foreach (var block in list)
                if (block.Name == parentGroup)
                    group.Parents.Add(new ParentNode(block.Name, new XForm()));
            var chain = ModifierChain.GenChain(groupName, group);
            list.Add(chain);
        }

        #endregion

        /// <summary>
        /// Builds a base mesh continuation block from the mesh, then appends the block and its
        /// modifier chain. A name already in use is ignored without error.
        /// </summary>
        public void AddGeometryNode(string name, IMesh mesh)
        {
            if (!_meshList.ContainsKey(name))
            {
                var contBlock = new ClodBaseMeshContinuation(name, mesh);
                _meshList.Add(name, contBlock);
                list.Add(contBlock);

                var chain = contBlock.GetModifierChain();
                list.Add(chain);
            }
        }
    }
}
