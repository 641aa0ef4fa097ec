using System.Collections.Generic;
using System.Text;
using BrileDor.U3dLibrary.IO;
using BrileDor.MathLib;

namespace BrileDor.U3dLibrary.Resource
{
    /// <summary> 
    /// U3dBlock for motion resource
    /// </summary>
    public class MotionResource : U3dBlock
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MotionResource"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public MotionResource(IBitStreamRead reader, Encoding encoding)
            : base(Constants.MotionResource)
        {
            // Fields are read straight from the stream in the order the block stores them, so the
            // reader must be at the start of this block's content.
            Read(reader, encoding);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MotionResource"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public MotionResource(string name)
            : base(Constants.MotionResource)
        {
            Name = name;
        }

        #region public properties

        /// <summary>
        /// Gets the number of tracks.
        /// </summary>
        /// <value>
        /// The number of tracks.
        /// </value>
        public uint TrackCount
        {
            get
            {
                // The count is taken from the list, so a track added or removed changes what is
                // written without a separate field to keep in step.
                return (uint)MotionTrackList.Count;
            }
        }

        /// <summary>
        /// Gets or sets the time inverse quant.
        /// </summary>
        /// <value>
        /// The time inverse quant.
        /// </value>
        public float TimeInverseQuant { get; set; }

        /// <summary>
        /// Gets or sets the rotation inverse quant.
        /// </summary>
        /// <value>
        /// The rotation inverse quant.
        /// </value>
        public float RotationInverseQuant { get; set; }

        /// <summary>
        /// Gets the motion track list.
        /// </summary>
        /// <value>
        /// The motion track list.
        /// </value>
        public IList<MotionTrack> MotionTrackList { get; } = new List<MotionTrack>();

        #endregion

        #region public methods

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="encoding">The encoding.</param>
        public override void Read(IBitStreamRead reader, Encoding encoding)
        {
            // The stored track count is only used to drive the loop; afterwards TrackCount comes
            // from the list that was filled.
            Name = reader.GetText(encoding);
            uint trackCount = reader.ReadU32();
            TimeInverseQuant = reader.ReadF32();
            RotationInverseQuant = reader.ReadF32();

            for (int i = 0; i < trackCount; i++)
            {
                MotionTrack track = new MotionTrack(reader, encoding, this);
                MotionTrackList.Add(track);
            }
        }

        #endregion

        #region Write methods

        /// <summary>
        /// Writes the content of the u3d block.
        /// </summary>
        /// <param name="bitWriter">The bit writer.</param>
        /// <param name="encoding">The encoding.</param>
        public override void WriteContent(IBitStreamWrite bitWriter, Encoding encoding)
        {
            // The write order must match Read exactly: name, track count, time quant, rotation
            // quant, then each track.
            bitWriter.WriteText(Name, encoding);
            bitWriter.WriteU32(TrackCount);
            bitWriter.WriteF32(TimeInverseQuant);
            bitWriter.WriteF32(RotationInverseQuant);

            // Each track gets this resource so its middle key frames can use the shared time and
            // rotation inverse quants.
            for (int i = 0; i < TrackCount; i++)
            {
                MotionTrackList[i].Write(bitWriter, encoding, this);
            }

        }
        #endregion

        #region MotionTrack class
        /// <summary> calss for motion track </summary>
        public class MotionTrack
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="MotionTrack"/> class.
            /// </summary>
            /// <param name="name">The name.</param>
            public MotionTrack(string name)
            {
                Name = name;
                // Default displacement step: 100 / 3276800 = 1 / 32768, about 0.0000305 per
                // quantized unit, the same step as the scale default below.
                this.DisplacementInverseQuant = (float)(100.0 / 3276800.0);
                // A scale change of 0.5 between two key frames is stored as 0.5 * 32768 = 16384
                // units.
                this.ScaleInverseQuant = (float)(1.0 / 32768);
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="MotionTrack"/> class.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="encoding">The encoding.</param>
            /// <param name="motionResource">The motion resource.</param>
            public MotionTrack(IBitStreamRead reader, Encoding encoding, MotionResource motionResource)
            {
                Read(reader, encoding, motionResource);
            }

            #region public properties

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            /// <value>
            /// The name.
            /// </value>
            public string Name { get; set; }

            /// <summary>
            /// Gets the time count.
            /// </summary>
            /// <value>
            /// The time count.
            /// </value>
            public uint TimeCount
            {
                get
                {
                    return (uint)KeyFrames.Count;
                }
            }

            /// <summary>
            /// Gets or sets the displacement inverse quant.
            /// </summary>
            /// <value>
            /// The displacement inverse quant.
            /// </value>
            public float DisplacementInverseQuant { get; set; }

            /// <summary>
            /// Gets or sets the scale inverse quant.
            /// </summary>
            /// <value>
            /// The scale inverse quant.
            /// </value>

            public float ScaleInverseQuant { get; set; }

            /// <summary>
            /// Gets the key frames.
            /// </summary>
            /// <value>
            /// The key frames.
            /// </value>
            public IList<KeyFrame> KeyFrames { get; } = new List<KeyFrame>();

            /// <summary>
            /// Reads the specified reader.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="encoding">The encoding.</param>
            /// <param name="motion">The motion.</param>
            public void Read(IBitStreamRead reader, Encoding encoding, MotionResource motion)
            {
                // Displacement and scale quants belong to each track, while time and rotation
                // quants are shared by the whole resource.
                Name = reader.GetText(encoding);
                uint timeCount = reader.ReadU32();
                DisplacementInverseQuant = reader.ReadF32();
                ScaleInverseQuant = reader.ReadF32();

                // The first frame is stored in full and every later frame is relative to the one
                // before it, so frames must be read in order and added before the next one is
                // read.
                for (int i = 0; i < timeCount; i++)
                {
                    KeyFrame frame = new KeyFrame();

                    // With exactly one frame only the first branch runs; with two the second frame
                    // takes the last-frame branch, so the quantized path needs three or more.
                    if (i == 0)
                    {
                        frame.ReadUnquantized(reader);
                    }
                    else if (i == (timeCount - 1))
                    {
                        // KeyFrames[i - 1] is already in the list because each frame is added at
                        // the end of the loop body.
                        frame.ReadUnquantizedLast(reader, KeyFrames[i - 1]);
                    }
                    else
                    {
                        frame.ReadQuantized(reader, KeyFrames[i - 1], motion, this);
                    }

                    KeyFrames.Add(frame);
                }
            }

            /// <summary>
            /// Writes the specified writer.
            /// </summary>
            /// <param name="writer">The writer.</param>
            /// <param name="encoding">The encoding.</param>
            /// <param name="motion">The motion.</param>
            public void Write(IBitStreamWrite writer, Encoding encoding, MotionResource motion)
            {
                writer.WriteText(Name, encoding);
                writer.WriteU32(TimeCount);
                writer.WriteF32(DisplacementInverseQuant);
                writer.WriteF32(ScaleInverseQuant);

                // The branch choice must mirror Read for the same frame count, or the reader would
                // decode the stream with the wrong layout.
                for (int i = 0; i < TimeCount; i++)
                {
                    if (i == 0)
                    {
                        KeyFrames[i].WriteUnquantized(writer);
                    }
                    else if (i == (TimeCount - 1))
                    {
                        KeyFrames[i].WriteUnquantizedLast(writer, KeyFrames[i - 1]);
                    }
                    else
                    {
                        KeyFrames[i].WriteQuantized(writer, KeyFrames[i - 1], motion, this);
                    }
                }
            }
            #endregion
        }
        #endregion
        
        #region KeyFrame class
        /// <summary> A key frame class </summary>
        public class KeyFrame
        {
            #region Public property

            /// <summary>
            /// Gets or sets the time.
            /// </summary>
            /// <value>
            /// The time.
            /// </value>
            public float Time { get; set; }

            /// <summary>
            /// Gets or sets the displacement.
            /// </summary>
            /// <value>
            /// The displacement.
            /// </value>
            public HVector Displacement { get; set; }

            /// <summary>
            /// Gets or sets the rotation.
            /// </summary>
            /// <value>
            /// The rotation.
            /// </value>
            public Quaternion Rotation { get; set; }

            /// <summary>
            /// Gets or sets the scale.
            /// </summary>
            /// <value>
            /// The scale.
            /// </value>
            public HVector Scale { get; set; } = new HVector(0.0, 0.0, 0.0, 1.0);
            #endregion

            /// <summary>
            /// Reads the unquantized.
            /// </summary>
            /// <param name="reader">The reader.</param>
            public void ReadUnquantized(IBitStreamRead reader)
            {
                Time = reader.ReadF32();
                Displacement = reader.ReadVector();
                Rotation = reader.ReadQuaternion();
                Scale = reader.ReadVector();
            }

            /// <summary>
            /// Reads the unquantized last.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="previous">The previous.</param>
            public void ReadUnquantizedLast(IBitStreamRead reader, KeyFrame previous)
            {
                // The last frame stores plain float differences from the previous frame, not
                // quantized values, so it carries no rounding error.
                Time = previous.Time + reader.ReadF32();
                Displacement = previous.Displacement + reader.ReadVector();
                // Rotation in the last frame is absolute, unlike the other fields, which are
                // stored as differences.
                Rotation = reader.ReadQuaternion();
                Scale = previous.Scale + reader.ReadVector();
            }

            /// <summary>
            /// Reads the quantized.
            /// </summary>
            /// <param name="reader">The reader.</param>
            /// <param name="previous">The previous.</param>
            /// <param name="motion">The motion.</param>
            /// <param name="track">The track.</param>
            public void ReadQuantized(IBitStreamRead reader, KeyFrame previous, MotionResource motion, MotionTrack track)
            {
                // Each Context argument picks the compression context for that field; the writer
                // must pass the same context for the same field in the same order.
                byte timeDiffSign = reader.ReadCompressedU8(Context.cTimeSign);
                uint timeval = reader.ReadCompressedU32(Context.cTimeDiff);
                Time = U3dReader.InverseQuant(previous.Time, timeDiffSign, timeval, motion.TimeInverseQuant);

                // One sign byte is followed by three magnitudes that share one context.
                QuantizedVal3 displacements = new QuantizedVal3(reader.ReadCompressedU8(Context.cDispSign), reader.ReadCompressedU32(Context.cDispDiff), reader.ReadCompressedU32(Context.cDispDiff), reader.ReadCompressedU32(Context.cDispDiff));
                Displacement = U3dReader.InvQuantizeHVector(displacements, previous.Displacement, track.DisplacementInverseQuant);

                QuantizedVal3 rotations = new QuantizedVal3(reader.ReadCompressedU8(Context.cRotSign), reader.ReadCompressedU32(Context.cRotDiff), reader.ReadCompressedU32(Context.cRotDiff), reader.ReadCompressedU32(Context.cRotDiff));
                // The decoded rotation is a change that is multiplied onto the previous rotation,
                // not added to it.
                Rotation = previous.Rotation * U3dReader.InvQuantizeQuaternion(rotations, motion.RotationInverseQuant);

                QuantizedVal3 scales = new QuantizedVal3(reader.ReadCompressedU8(Context.cScalSign), reader.ReadCompressedU32(Context.cScalDiff), reader.ReadCompressedU32(Context.cScalDiff), reader.ReadCompressedU32(Context.cScalDiff));
                Scale = U3dReader.InvQuantizeHVector(scales, previous.Scale, track.ScaleInverseQuant);
            }

            /// <summary>
            /// Writes the unquantized.
            /// </summary>
            /// <param name="writer">The writer.</param>
            public void WriteUnquantized(IBitStreamWrite writer)
            {
                writer.WriteF32(Time);
                writer.WriteVector(Displacement);
                writer.WriteQuaternion(Rotation);
                writer.WriteVector(Scale);
            }

            /// <summary>
            /// Writes the unquantized last.
            /// </summary>
            /// <param name="writer">The writer.</param>
            /// <param name="previous">The previous.</param>
            public void WriteUnquantizedLast(IBitStreamWrite writer, KeyFrame previous)
            {
                // Only time, displacement and scale are stored as differences here; rotation is
                // written in full, matching ReadUnquantizedLast.
                writer.WriteF32(Time - previous.Time);
                writer.WriteVector(Displacement - previous.Displacement);
                writer.WriteQuaternion(Rotation);
                writer.WriteVector(Scale - previous.Scale);
            }

            /// <summary>
            /// Writes the quantized.
            /// </summary>
            /// <param name="writer">The writer.</param>
            /// <param name="previous">The previous.</param>
            /// <param name="motion">The motion.</param>
            /// <param name="track">The track.</param>
            public void WriteQuantized(IBitStreamWrite writer, KeyFrame previous, MotionResource motion, MotionTrack track)
            {
                byte timeSign;
                // Quantizing rounds the difference to a multiple of TimeInverseQuant, so a
                // rewritten file can differ slightly from the values held in memory.
                uint quantizedTime = U3dWriter.Quantization(Time, previous.Time, motion.TimeInverseQuant, out timeSign);
                writer.WriteCompressedU8(Context.cTimeSign, timeSign);
                writer.WriteCompressedU32(Context.cTimeDiff, quantizedTime);

                // The contexts and field order here must match ReadQuantized, or every later value
                // in the block is decoded wrongly.
                QuantizedVal3 displacements = U3dWriter.QuantizeVector(Displacement - previous.Displacement, track.DisplacementInverseQuant);
                writer.WriteCompressedU8(Context.cDispSign, displacements.Signs);
                writer.WriteCompressedU32(Context.cDispDiff, displacements.DiffVal1);
                writer.WriteCompressedU32(Context.cDispDiff, displacements.DiffVal2);
                writer.WriteCompressedU32(Context.cDispDiff, displacements.DiffVal3);

                // Rotation is quantized from the relation between the current and previous
                // rotation, which ReadQuantized undoes by multiplying onto the previous one.
                QuantizedVal3 rotations = U3dWriter.QuantizeQuaternion(Rotation, previous.Rotation, motion.RotationInverseQuant);
                writer.WriteCompressedU8(Context.cRotSign, rotations.Signs);
                writer.WriteCompressedU32(Context.cRotDiff, rotations.DiffVal1);
                writer.WriteCompressedU32(Context.cRotDiff, rotations.DiffVal2);
                writer.WriteCompressedU32(Context.cRotDiff, rotations.DiffVal3);

                QuantizedVal3 scales = U3dWriter.QuantizeVector(Scale - previous.Scale, track.ScaleInverseQuant);
                writer.WriteCompressedU8(Context.cScalSign, scales.Signs);
                writer.WriteCompressedU32(Context.cScalDiff, scales.DiffVal1);
                writer.WriteCompressedU32(Context.cScalDiff, scales.DiffVal2);
                writer.WriteCompressedU32(Context.cScalDiff, scales.DiffVal3);
            }
        }
        #endregion
    }
}
