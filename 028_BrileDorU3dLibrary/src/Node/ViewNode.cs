using System;
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.MathLib;

namespace BrileDor.U3dLibrary.Node
{
    /// <summary>
    /// U3dBlock for view node
    /// </summary>
    public class ViewNode : GroupNode // The view node contains properties describing the rendering location with its target, and the camera's attributes such as orthogonal or perspective and view plane
    {
        #region layer class
        public class Layer
        {
            public Layer() { }

            /// <summary>
            /// Gets or sets the name of the texture.
            /// </summary>
            /// <value>
            /// The name of the texture.
            /// </value>
            public string TextureName { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the texture blend.
            /// </summary>
            /// <value>
            /// The texture blend.
            /// </value>
            public float TextureBlend { get; set; }

            /// <summary>
            /// Gets or sets the rotation.
            /// </summary>
            /// <value>
            /// The rotation.
            /// </value>
            public float Rotation { get; set; }

            /// <summary>
            /// Gets or sets the loc x.
            /// </summary>
            /// <value>
            /// The loc x.
            /// </value>
            public float LocX { get; set; }

            /// <summary>
            /// Gets or sets the loc y.
            /// </summary>
            /// <value>
            /// The loc y.
            /// </value>
            public float LocY { get; set; }

            /// <summary>
            /// Gets or sets the reg pt x.
            /// </summary>
            /// <value>
            /// The reg pt x.
            /// </value>
            public int RegPtX { get; set; }

            /// <summary>
            /// Gets or sets the reg pt y.
            /// </summary>
            /// <value>
            /// The reg pt y.
            /// </value>
            public int RegPtY { get; set; }

            /// <summary>
            /// Gets or sets the scale x.
            /// </summary>
            /// <value>
            /// The scale x.
            /// </value>
            public float ScaleX { get; set; }

            /// <summary>
            /// Gets or sets the scale y.
            /// </summary>
            /// <value>
            /// The scale y.
            /// </value>
            public float ScaleY { get; set; }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewNode"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public ViewNode(IBitStreamRead reader, Encoding encoding) : base(Constants.ViewNode)
        {
            // The constructor that takes a tag only sets Name to empty, and Read then fills it.
            Read(reader, encoding);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewNode"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public ViewNode(string name) : base(Constants.ViewNode)
        {
            Name = name;
            // One default parent is added so the node has a parent when written.
            this.Parents.Add(new ParentNode(string.Empty, new XForm()));
            
            // The resource name starts equal to the node name.
            this.ResourceName = name;
        }

        #region Public properties

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        /// <value>
        /// The name of the resource.
        /// </value>
        public override string ResourceName { get; set; }

        /// <summary>
        /// Gets or sets the attributes.
        /// </summary>
        /// <value>
        /// The attributes.
        /// </value>
        public override uint Attributes { get => base.Attributes; set => base.Attributes = value; }

        /// <summary>
        /// Gets or sets the near plane.
        /// </summary>
        /// <value>
        /// The near plane.
        /// </value>
        public float NearPlane { get; set; }

        /// <summary>
        /// Gets or sets the far plane.
        /// </summary>
        /// <value>
        /// The far plane.
        /// </value>
        public float FarPlane { get; set; }

        /// <summary>
        /// Gets or sets the view projection.
        /// </summary>
        /// <value>
        /// The view projection.
        /// </value>
        public float ViewProjection { get; set; }

        /// <summary>
        /// Gets or sets the height of the ortho.
        /// </summary>
        /// <value>
        /// The height of the ortho.
        /// </value>
        public float OrthoHeight { get; set; }

        /// <summary>
        /// Gets or sets the view projection vector.
        /// </summary>
        /// <value>
        /// The view projection vector.
        /// </value>
        public HVector ViewProjectionVector { get; set; }

        /// <summary>
        /// Gets or sets the width of the view port.
        /// </summary>
        /// <value>
        /// The width of the view port.
        /// </value>
        public float ViewPortWidth { get; set; }

        /// <summary>
        /// Gets or sets the height of the view port.
        /// </summary>
        /// <value>
        /// The height of the view port.
        /// </value>
        public float ViewPortHeight { get; set; }

        /// <summary>
        /// Gets or sets the view port horizontal position.
        /// </summary>
        /// <value>
        /// The view port horizontal position.
        /// </value>
        public float ViewPortHorizontalPos { get; set; }

        /// <summary>
        /// Gets or sets the view port vertical position.
        /// </summary>
        /// <value>
        /// The view port vertical position.
        /// </value>
        public float ViewPortVerticalPos { get; set; }

        /// <summary>
        /// Gets the backdrops.
        /// </summary>
        /// <value>
        /// The backdrops.
        /// </value>
        public IList<Layer> Backdrops { get; } = new List<Layer>();

        /// <summary> 
        /// Gets the overlays. 
        /// </summary>
        /// <value>
        /// The overlays.
        /// </value>
        public IList<Layer> Overlays { get; } = new List<Layer>();
        #endregion

        /// <summary>
        /// Read View Node class
        /// </summary>
        /// <param name="read">The read.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead read, Encoding encoding)
        {
            base.Read(read, encoding);
            ResourceName = read.GetText(encoding);
            Attributes = read.ReadU32();
            NearPlane = read.ReadF32();
            FarPlane = read.ReadF32();

            // The projection mode bits (0x6) select which projection field is read; the screen
            // position units bit is ignored here, and WriteContent must follow the same rule.
            switch (Attributes & 0x6)
            {
                case 0:
                    // Value 0 reads one float, which is stored in ViewProjection.
                    ViewProjection = read.ReadF32();
                    break;
                    
                case 2:
                    OrthoHeight = read.ReadF32();
                    break;
                    
                case 4:
                    // Values 4 and 6 both read a vector into the same property.
                    this.ViewProjectionVector = read.ReadVector();
                    break;
                    
                case 6:
                    this.ViewProjectionVector = read.ReadVector();
                    break;
            }

            // The viewport fields follow the projection data whatever its size, so they depend on
            // the switch above.
            ViewPortWidth = read.ReadF32();
            ViewPortHeight = read.ReadF32();
            ViewPortHorizontalPos = read.ReadF32();
            ViewPortVerticalPos = read.ReadF32();

            // Backdrops come before overlays, and each list has its own count.
            uint backdropCount = read.ReadU32();
            for (int i = 0; i < backdropCount; i++)
            {
                Backdrops.Add(ReadLayer(read, encoding));
            }

            uint overlayCount = read.ReadU32();
            for (int i = 0; i < overlayCount; i++)
            {
                Overlays.Add(ReadLayer(read, encoding));
            }
        }

        /// <summary>
        /// Read Layer
        /// </summary>
        /// <param name="read">The read.</param>
        /// <param name="encoding">The encoding.</param>
        /// <returns></returns>
        private Layer ReadLayer(IBitStreamRead read, Encoding encoding)
        {
            // Object initializer values run in the order written, so this list sets the order in
            // which the fields are read.
            return new Layer()
            {
                TextureName = read.GetText(encoding),
                TextureBlend = read.ReadF32(),
                Rotation = read.ReadF32(),
                LocX = read.ReadF32(),
                LocY = read.ReadF32(),
                RegPtX = read.ReadI32(),
                RegPtY = read.ReadI32(),
                ScaleX = read.ReadF32(),
                ScaleY = read.ReadF32()
            };
        }

        /// <summary>
        /// Write the View Node
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            base.WriteContent(bitWriter, encoding);

            bitWriter.WriteText(ResourceName, encoding);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteF32(NearPlane);
            bitWriter.WriteF32(FarPlane);

            // This must match the switch in Read exactly; a value missing from one switch would
            // break round trips.
            switch (Attributes & 0x6)
            {
                case 0:
                    bitWriter.WriteF32(ViewProjection);
                    break;

                case 2:
                    bitWriter.WriteF32(OrthoHeight);
                    break;

                case 4:
                    bitWriter.WriteVector(this.ViewProjectionVector);
                    break;

                case 6:
                    bitWriter.WriteVector(this.ViewProjectionVector);
                    break;
            }

            bitWriter.WriteF32(ViewPortWidth);
            bitWriter.WriteF32(ViewPortHeight);
            bitWriter.WriteF32(ViewPortHorizontalPos);
            bitWriter.WriteF32(ViewPortVerticalPos);

            bitWriter.WriteU32((uint)Backdrops.Count);
            for (int i = 0; i < Backdrops.Count; i++)
            {
                WriteLayer(bitWriter, encoding, Backdrops[i]);
            }

            bitWriter.WriteU32((uint)Overlays.Count);
            for (int i = 0; i < Overlays.Count; i++)
            {
                WriteLayer(bitWriter, encoding, Overlays[i]);
            }
        }

        private void WriteLayer(IBitStreamWrite bitwriter, Encoding encoding, Layer layer)
        {
            bitwriter.WriteText(layer.TextureName, encoding);
            bitwriter.WriteF32(layer.TextureBlend);
            bitwriter.WriteF32(layer.Rotation);
            bitwriter.WriteF32(layer.LocX);
            bitwriter.WriteF32(layer.LocY);
            // The registration point is written as signed 32-bit, unlike the floats around it.
            bitwriter.WriteI32(layer.RegPtX);
            bitwriter.WriteI32(layer.RegPtY);
            bitwriter.WriteF32(layer.ScaleX);
            bitwriter.WriteF32(layer.ScaleY);
       }
    }
}
