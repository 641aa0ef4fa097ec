using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.MathLib;

namespace BrileDor.U3dLibrary.Node
{
    /// <summary> U3dBlock for model node </summary>
    public class ModelNode : GroupNode //model node 
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ModelNode"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public ModelNode(IBitStreamRead reader, Encoding encoding) : base(Constants.ModelNode)
        {
            Read(reader, encoding);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelNode"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parentGroup">The parent group.</param>
        /// <param name="resourceName">Name of the resource.</param>
        public ModelNode(string name, string parentGroup, string resourceName) : base(Constants.ModelNode)
        {
            Name = name;
            // The parent is named by parentGroup and given a default transform.
            this.Parents.Add(new ParentNode(parentGroup, new XForm()));
            
            ResourceName = resourceName;
            // Both bits are set, so the value is 3.
            ModelVisibility = 1u + 2u; // 1 = Front Visible, 2 = Back visiable 
        }

        #region public properties
        
        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        /// <value>
        /// The name of the resource.
        /// </value>
        public override string ResourceName { get; set; }

        /// <summary>
        /// Gets or sets the model visibility.
        /// </summary>
        /// <value>
        /// The model visibility.
        /// </value>

        public uint ModelVisibility { get; set; }
        #endregion

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            base.Read(reader, encoding);

            ResourceName = reader.GetText(encoding);
            // Visibility comes after the resource name and must stay in that order in
            // WriteContent.
            ModelVisibility = reader.ReadU32();
        }

        /// <summary>
        /// Writes the content of a u3d Model Node Block.
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            base.WriteContent(bitWriter, encoding);

            bitWriter.WriteText(ResourceName, encoding);
            bitWriter.WriteU32(ModelVisibility);
        }
    }
}
