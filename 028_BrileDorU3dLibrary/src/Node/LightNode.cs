using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.MathLib;

namespace BrileDor.U3dLibrary.Node
{
    /// <summary> 
    /// U3dBlock for Light Node
    /// </summary>
    public class LightNode : GroupNode 
    {
        /// <summary>
        /// LightNode
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public LightNode(IBitStreamRead reader, Encoding encoding) : base(Constants.LightNode)
        {
            // The GroupNode constructor used does not set Name; Read fills it from the stream.
            Read(reader, encoding);
        }

        /// <summary>
        /// LightNode
        /// </summary>
        /// <param name="name">The name.</param>
        public LightNode(string name) : base(Constants.LightNode)
        {
            Name = name;
            // One default parent with an empty name is added here, so AddAtLeastOneParent adds no
            // second one.
            this.Parents.Add(new ParentNode(string.Empty, new XForm()));
            this.ResourceName = name;
        }

        #region public properties

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        /// <value>
        /// The name of the resource.
        /// </value>
        public override string ResourceName { get; set; }

        #endregion

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            // The group fields come first, then the resource name, matching the order in
            // WriteContent.
            base.Read(reader, encoding);
            ResourceName = reader.GetText(encoding);
        }

        /// <summary>
        /// Writes the content of light node group Block.
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            base.WriteContent(bitWriter, encoding);
            // ResourceName follows the group data, including any parent added during writing.
            bitWriter.WriteText(ResourceName, encoding);
        }
    }
}
