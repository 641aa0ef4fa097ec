using System;
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.MathLib;

namespace BrileDor.U3dLibrary.Node
{
    /// <summary> U3dBlock for group node </summary>
    public class GroupNode : U3dBlock 
    {
        /// <summary>
        /// Parents is exposed only through the getter, so callers change this list in place.
        /// </summary>
        private IList<ParentNode> parents = new List<ParentNode>();
       
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupNode"/> class.
        /// </summary>
        public GroupNode(IBitStreamRead reader, Encoding encoding)
            : base(Constants.GroupNode)
        {
            // Name is set before Read, so it is empty rather than null if Read fails before it
            // assigns the name.
            Name = string.Empty;
            Read(reader, encoding);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupNode"/> class.
        /// </summary>
        /// <param name="tag">The tag.</param>
        public GroupNode(UInt32 tag)
            : base(tag)
        {
            Name = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GroupNode"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public GroupNode(string name)
            : base(Constants.GroupNode)
        {
            Name = name;
        }

        #region public properties
        /// <summary>
        /// Gets the parents.
        /// </summary>
        public IList<ParentNode> Parents
        {
            get
            {
                return parents;
            }
        }

        public virtual string ResourceName { get; set; }
        #endregion

        /// <summary>
        /// Reads the content of the u3d block.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            uint parentCount = reader.ReadU32();

            for (int i = 0; i < parentCount; i++)
            {
                // A parent count of zero leaves the list empty; AddAtLeastOneParent fills it later
                // when the block is written.
                Parents.Add(ReadParentNodeData(reader, encoding));
            }
        }

        /// <summary>
        /// Reads the parent node data.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        /// <returns>A parent node.</returns>
        protected static ParentNode ReadParentNodeData(IBitStreamRead reader, Encoding encoding)
        {
            string parentName = reader.GetText(encoding);
            XForm parentXForm = new XForm(); 
            for (byte index = 0; index < 16; index++) // 16: XForm width of f32
            {
                // Values fill the matrix column by column: index 5 gives [1, 1], and index 4 gives
                // [0, 1].
                parentXForm[(index % 4u), index / 4u] = (double)reader.ReadF32();
            }

            return new ParentNode(parentName, parentXForm);
        }

        /// <summary>
        /// If the node has no parent, this method creates one
        /// </summary>
        protected void AddAtLeastOneParent()
        {
            if (Parents.Count == 0)
            {
                // The placeholder has an empty name and a default XForm.
                Parents.Add(new ParentNode(string.Empty, new XForm()));
            }
        }

        /// <summary>
        /// Writes the content of the U3d group node Block.
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            // Writing always stores at least one parent, so a node read with none comes back with
            // one default parent.
            AddAtLeastOneParent();

            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32((uint)Parents.Count);

            foreach (var parent in Parents)
            {
                bitWriter.WriteText(parent.Name, encoding);

                for (byte index = 0; index < 16; index++) // 16: XForm width of f32
                {
                    // Each matrix value is narrowed from double to float, so precision beyond
                    // float is lost when written.
                    bitWriter.WriteF32((float)parent.XForm[(index % 4u), index / 4u]);
                }
            }
        }
    }
}
