using System;
using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.U3dLibrary.Resource;

namespace BrileDor.U3dLibrary.Modifier
{
    /// <summary>
    /// U3dBlock for animation modifier
    /// </summary>
    public class AnimationModifier : U3dBlock //The Animation Modifier chaining Type provides the means to reference motion resources and apply animation to our models
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnimationModifier"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public AnimationModifier(IBitStreamRead reader, Encoding encoding) : base(Constants.AnimationModifier)
        {
            // The block content is read in the constructor, so the reader must be at the start of
            // this block's content.
            Read(reader, encoding);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnimationModifier"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public AnimationModifier(string name) : base(Constants.AnimationModifier)
        {
            Name = name;
        }

        #region public properties

        /// <summary>
        /// Gets or sets the attributes.
        /// </summary>
        /// <value>
        /// The attributes.
        /// </value>
        public override uint Attributes { get => base.Attributes; set => base.Attributes = value; }

        /// <summary>
        /// Gets or sets the time scale.
        /// </summary>
        /// <value>
        /// The time scale.
        /// </value>
        public float TimeScale { get; set; }

        /// <summary>
        /// Gets the motion information list.
        /// </summary>
        /// <value>
        /// The motion information list.
        /// </value>
        public IList<MotionInformation> MotionInfoList { get; } = new List<MotionInformation>();

        /// <summary>
        /// Gets the motion count.
        /// </summary>
        /// <value>
        /// The motion count.
        /// </value>
        public uint MotionCount
        {
            get
            {
                return (uint)MotionInfoList.Count;
            }
        }

        /// <summary>
        /// Gets or sets the blend time.
        /// </summary>
        /// <value>
        /// The blend time.
        /// </value>
        public float BlendTime { get; set; }

        #endregion

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            Name = reader.GetText(encoding);
            // The chain index comes before the attributes, and WriteContent keeps the same order.
            ChainIndex = reader.ReadU32();
            Attributes = reader.ReadU32();
            TimeScale = reader.ReadF32();
            // The stored count only controls the loop; MotionCount is later taken from the list.
            uint motionCount = reader.ReadU32();

            for (int i = 0; i < motionCount; i++)
            {
                MotionInfoList.Add(new MotionInformation(reader, encoding));
            }

            // Blend time comes after all motion entries, so it can only be read once every entry
            // has been read.
            BlendTime = reader.ReadF32();
        }

        /// <summary>
        /// Writes the content of a u3d animation modifier block.
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(ChainIndex);
            bitWriter.WriteU32(Attributes);
            bitWriter.WriteF32(TimeScale);
            // Because the count comes from the list, it always matches the number of entries
            // written.
            bitWriter.WriteU32(MotionCount);

            for (int i = 0; i < MotionCount; i++)
            {
                MotionInfoList[i].Write(bitWriter, encoding);
            }

            bitWriter.WriteF32(BlendTime);
        }

        /// <summary> class for motion information </summary>
        public class MotionInformation
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MotionInformation"/> class.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="encoding">The encoding.</param>
            public MotionInformation(IBitStreamRead reader, Encoding encoding)
            {
                Read(reader, encoding);
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="MotionInformation"/> class.
            /// </summary>
            /// <param name="name">The name.</param>
            public MotionInformation(string name)
            {
                // Entries built with this constructor keep zero attributes, time offset and time
                // scale until they are set.
                Name = name;
            }

            #region public properties

            /// <summary>
            /// Gets or sets the motion attributes.
            /// </summary>
            /// <value>
            /// The motion attributes.
            /// </value>
            public uint MotionAttributes { get; set; }

            /// <summary> Gets or sets the name. </summary>
            /// <value> The name. </value>
            public string Name { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets the time offset.
            /// </summary>
            /// <value>
            /// The time offset.
            /// </value>
            public float TimeOffset { get; set; }

            /// <summary>
            /// Gets or sets the time scale.
            /// </summary>
            /// <value>
            /// The time scale.
            /// </value>
            public float TimeScale { get; set; }
            #endregion

            /// <summary>
            /// Reads the specified reader.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="encoding">The encoding.</param>
            public void Read(IBitStreamRead reader, Encoding encoding)
            {
                // Each entry is read as name, attributes, time offset, then time scale, and Write
                // must keep the same order.
                Name = reader.GetText(encoding);
                MotionAttributes = reader.ReadU32();
                TimeOffset = reader.ReadF32();
                TimeScale = reader.ReadF32();
            }

            /// <summary>
            /// Writes the specified bitwriter.
            /// </summary>
            /// <param name="bitwriter">The bitwriter.</param>
            /// <param name="encoding">The encoding.</param>
            public void Write(IBitStreamWrite bitwriter, Encoding encoding)
            {
                bitwriter.WriteText(Name, encoding);
                bitwriter.WriteU32(MotionAttributes);
                bitwriter.WriteF32(TimeOffset);
                bitwriter.WriteF32(TimeScale);
            }
        }
    }
}
