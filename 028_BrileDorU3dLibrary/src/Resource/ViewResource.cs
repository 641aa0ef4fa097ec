using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.Modifier;
using BrileDor.U3dLibrary.Node;
using BrileDor.MathLib;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.FileStructure;

namespace BrileDor.U3dLibrary.Resource
{
    /// <summary> U3dBlock for view resource </summary>
    public class ViewResource : U3dBlock //The view resource contains a root node, the pass count, and additional fog properties about a particular view resource's resulting png image.
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewResource"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public ViewResource(IBitStreamRead reader, Encoding encoding) :  base(Constants.ViewResource)
        {
            // Passes are added to the existing list, so reading twice into one instance would
            // double them.
            Read(reader, encoding);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewResource"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public ViewResource(string name) : base(Constants.ViewResource)
        {
            Name = name;
        }

        #region public properties

        /// <summary>
        /// Gets the pass count.
        /// </summary>
        /// <value>
        /// The pass count.
        /// </value>
        public uint PassCount
        {
            get
            {
                // The count comes from the list, so adding passes updates what WriteContent
                // writes.
                return (uint)Passes.Count;
            }
        }

        /// <summary>
        /// Gets the passes.
        /// </summary>
        /// <value>
        /// The passes.
        /// </value>
        public List<Pass> Passes { get; } = new List<Pass>();

        #endregion

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            uint passCount = reader.ReadU32();

            // The stored pass count only controls the loop; PassCount is later taken from the
            // list.
            for (int i = 0; i < passCount; i++)
            {
                Pass pass = new Pass();
                pass.Read(reader, encoding);
                Passes.Add(pass);
            }
        }

        /// <summary>
        /// Gets the modifier chain.
        /// </summary>
        /// <returns></returns>
        public ModifierChain GetModifierChain()
        {
            // The view node is named after this resource and sets its own resource name to the
            // same value, which links the two.
            ViewNode vnode = new ViewNode(Name);

            // The viewport is 100 by 100 with its position set to 50, 50.
            vnode.ViewPortHeight = 100F;
            vnode.ViewPortWidth = 100F;
            vnode.ViewPortHorizontalPos = 50F;
            vnode.ViewPortVerticalPos = 50F;

            U3dBlock[] modifiers = new U3dBlock[] { vnode };

            // The chain holds a single modifier, the new view node.
            return ModifierChain.GenChain(Name, modifiers);
        }

        /// <summary>
        /// Writes the content of a view resource block.
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(PassCount);

            // Passes are written in list order, each as root node name, render attributes, then
            // fog.
            for (int i = 0; i < PassCount; i++)
            {
                Passes[i].Write(bitWriter, encoding);
            }
        }

        #region Pass class
        /// <summary> calss for a pass </summary>
        public class Pass // A view resource contains a pass for each of multiple image channels
        {
            #region public properties

            /// <summary>
            /// Gets the fog color red.
            /// </summary>
            /// <value>
            /// The fog color red.
            /// </value>
            public float FogColorRed { get; set; }

            /// <summary>
            /// Gets the fog color green.
            /// </summary>
            /// <value>
            /// The fog color green.
            /// </value>
            public float FogColorGreen { get; set; }

            /// <summary>
            /// Gets the fog color blue.
            /// </summary>
            /// <value>
            /// The fog color blue.
            /// </value>
            public float FogColorBlue { get; set; }
            
            /// <summary>
            /// Gets the fog color alpha.
            /// </summary>
            /// <value>
            /// The fog color alpha.
            /// </value>
            public float FogColorAlpha { get; set; }

            /// <summary>
            /// Gets the fog far.
            /// </summary>
            /// <value>
            /// The fog far.
            /// </value>
            public float FogFar { get; set; }

            /// <summary>
            /// Gets the fog mode.
            /// </summary>
            /// <value>
            /// The fog mode.
            /// </value>
            public uint FogMode { get; set; }

            /// <summary>
            /// Gets the fog near.
            /// </summary>
            /// <value>
            /// The fog near.
            /// </value>
            public float FogNear { get; set; }

            /// <summary>
            /// Gets the render attributes.
            /// </summary>
            /// <value>
            /// The render attributes.
            /// </value>
            public uint RenderAttributes { get; set; }

            /// <summary>
            /// Gets name of the root node.
            /// </summary>
            /// <value>
            /// Name of the root node.
            /// </value>
            public string RootNodeName { get; set; }
            #endregion

            /// <summary>
            /// Reads the specified reader.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="encoding">The encoding.</param>
            public void Read(IBitStreamRead reader, Encoding encoding)
            {
                RootNodeName = reader.GetText(encoding);
                RenderAttributes = reader.ReadU32();
                // The fog fields follow the render attributes, so this call has to come last.
                ReadFogProperties(reader);
            }

            private void ReadFogProperties(IBitStreamRead reader)
            {
                // The order is mode, colour red, green, blue and alpha, then near and far;
                // WriteFogProperties must keep the same order.
                FogMode = reader.ReadU32();
                FogColorRed = reader.ReadF32();
                FogColorGreen = reader.ReadF32();
                FogColorBlue = reader.ReadF32();
                FogColorAlpha = reader.ReadF32();
                FogNear = reader.ReadF32();
                FogFar = reader.ReadF32();
            }

            /// <summary>
            /// Writes the specified bitwriter.
            /// </summary>
            /// <param name="bitwriter">The bitwriter.</param>
            /// <param name="encoding">The encoding.</param>
            public void Write(IBitStreamWrite bitwriter, Encoding encoding)
            {
                bitwriter.WriteText(RootNodeName, encoding);
                bitwriter.WriteU32(RenderAttributes);
                WriteFogProperties(bitwriter);
            }

            private void WriteFogProperties(IBitStreamWrite bitwriter)
            {
                bitwriter.WriteU32(FogMode);
                bitwriter.WriteF32(FogColorRed);
                bitwriter.WriteF32(FogColorGreen);
                bitwriter.WriteF32(FogColorBlue);
                bitwriter.WriteF32(FogColorAlpha);
                bitwriter.WriteF32(FogNear);
                bitwriter.WriteF32(FogFar);
            }
        }
        #endregion
    }
}
