using System.Text;


namespace BrileDor.U3dLibrary
{
    using IO;
    using MathLib;

    ///<summary>
    ///from the Specifications
    ///Name        specifies the bone's unique name. 
    ///ParentName  specifies the bone's parent name. If the parent name is an empty 
    ///            string(a null character followed by padding), then the bone is a 
    ///            root bone with no parent.
    ///Attributes  specifies the bone's attributes:
    ///                e_terminal is set if the bone is a terminal bone.
    ///                e_constraint is set if a rotation constraint exists for the 
    ///                bone. The constraint volume is a box aligned with the edges of 
    ///                the bone coordinate system.
    /// BoneLength  specifies the length of the bone used for display purposes. 
    ///            The bone length has no effect on deformation or animation.
    /// Displacement 
    ///            specifies the displacement that moves the center of the bone's coordinate system from the end of its parent to the start of the bone.
    /// Orientation specifies the orientation change that rotates the current coordinate system to the bone's coordinate system at rest.
    ///BoneLinkCount
    ///            specifies the number of links attached to this bone
    /// BoneLinkLength
    ///            specifies the length of each link. The link length has no effect on 
    ///            deformation or animation.
    /// 
    ///Start joint center Specifies the X and Y coordinates of the start 
    ///                    joint in texture space.
    ///Start joint scale specifies the X and Y scale used for scaling
    ///                    the U and V axes of the start joint in
    ///                    texture space.
    ///End joint center   specifies the X and Y coordinates of the end
    ///                    joint in texture space.
    ///End joint scale    Specifies the X and Y scale used for scaling the
    ///                    U and V axes of the end joint in texture space.
    ///RotationConstraintX Max
    ///                    specifies the maximum X-axis angular movement 
    ///                    of the bone relative to the reference bone.
    ///RotationConstraintX Min
    ///                    specifies the minimum X-axis angular movement
    ///                    of the bone relative to the reference bone
    ///RotationConstraintY Max
    ///                    specifies the maximum Y-axis angular movement
    ///                    of the bone relative to the reference bone
    ///RotationConstraintY Min
    ///                    specifies the minimum Yaxis angular movement
    ///                    of the bone relative to the reference bone
    ///RotationConstraintZ Max
    ///                    specifies the maximum Z-axis angular movement
    ///                    of the bone relative to the reference bone;
    ///RotationConstraintZ Min
    ///                    specifies the minimum Z-axis angular movement
    ///                    of the bone relative to the reference bone
    ///
    /// </summary>
    public class Bone
    {
        /// <summary>
        /// Starts as the zero vector with w of 1 so a bone built in code and never read still
        /// writes a usable displacement.
        /// </summary>
        public HVector Displacement { get; set; } = new HVector(0.0, 0.0, 0.0, 1.0);

        public Bone()
        { }

        public string Name { get; set; }
        public string ParentName { get; set; }
        public uint BoneAttributes { get; set; }
        public float BoneLength { get; set; }
        /// <summary>
        /// Orientation has no default, so Write depends on whatever WriteQuaternion does with an
        /// unset value when the bone was built in code.
        /// </summary>
        public Quaternion Orientation { get; set; }
        public uint BoneLinkCount { get; set; }
        public float BoneLinkLength { get; set; }
        public float StartJointCenterU { get; set; }
        public float StartJointCenterV { get; set; }
        public float StartJointScaleU { get; set; }
        public float StartJointScaleV { get; set; }
        public float EndJointCenterU { get; set; }
        public float EndJointCenterV { get; set; }
        public float EndJointScaleU { get; set; }
        public float EndJointScaleV { get; set; }
        public float RotationConstraintXMax { get; set; }
        public float RotationConstraintXMin { get; set; }
        public float RotationConstraintYMax { get; set; }
        public float RotationConstraintYMin { get; set; }
        public float RotationConstraintZMax { get; set; }
        public float RotationConstraintZMin { get; set; }


        /// <summary>
        /// Reads the fields in the fixed order of the bone record: name, parent name, attributes,
        /// length, displacement, orientation, link count and link length, then start joint, end
        /// joint and rotation constraints; Write must emit the same order or a round trip shifts
        /// every later field.
        /// </summary>
        public void Read(IBitStreamRead reader, Encoding encoding)
        {
            // An empty parent name marks a root bone, so ParentName can be empty after reading and
            // that is not an error.
            Name = reader.GetText(encoding);
            ParentName = reader.GetText(encoding);
            BoneAttributes = reader.ReadU32();
            BoneLength = reader.ReadF32();
            Displacement = reader.ReadVector();
            Orientation = reader.ReadQuaternion();
            BoneLinkCount = reader.ReadU32();
            BoneLinkLength = reader.ReadF32();

            // These three helpers are public, but each reads only its own part of the record and
            // consumes the stream, so they belong after the link length and in this order.
            ReadBoneStartJoint(reader);
            ReadBoneEndJoint(reader);
            ReadBoneRotationConstraints(reader);
        }

        /// <summary>
        /// Reads four floats: the centre U and V, then the scale U and V of the start joint in
        /// texture space.
        /// </summary>
        public void ReadBoneStartJoint(IBitStreamRead reader)
        {
            StartJointCenterU = reader.ReadF32();
            StartJointCenterV = reader.ReadF32();
            StartJointScaleU = reader.ReadF32();
            StartJointScaleV = reader.ReadF32();
        }

        public void ReadBoneEndJoint(IBitStreamRead reader)
        {
            EndJointCenterU = reader.ReadF32();
            EndJointCenterV = reader.ReadF32();
            EndJointScaleU = reader.ReadF32();
            EndJointScaleV = reader.ReadF32();
        }
        /// <summary>
        /// Reads the pairs as max then min for X, Y and Z; swapping the order inside a pair would
        /// flip a constraint box without any error.
        /// </summary>
        public void ReadBoneRotationConstraints(IBitStreamRead reader)
        {
            RotationConstraintXMax = reader.ReadF32();
            RotationConstraintXMin = reader.ReadF32();
            RotationConstraintYMax = reader.ReadF32();
            RotationConstraintYMin = reader.ReadF32();
            RotationConstraintZMax = reader.ReadF32();
            RotationConstraintZMin = reader.ReadF32();
        }


        /// <summary>
        /// Mirrors Read field for field; the text fields use the same encoding the reader must be
        /// given, or names will not round trip.
        /// </summary>
        public void Write(IBitStreamWrite bitwriter, Encoding encoding)
        {
            bitwriter.WriteText(Name, encoding);
            bitwriter.WriteText(ParentName, encoding);
            bitwriter.WriteU32(BoneAttributes);
            bitwriter.WriteF32(BoneLength);
            bitwriter.WriteVector(Displacement);
            bitwriter.WriteQuaternion(Orientation);
            bitwriter.WriteU32(BoneLinkCount);
            bitwriter.WriteF32(BoneLinkLength);

            WriteBoneStartJoint(bitwriter);
            WriteBoneEndJoint(bitwriter);
            WriteBoneRotationConstraints(bitwriter);
        }

        public void WriteBoneStartJoint(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteF32(StartJointCenterU);
            bitWriter.WriteF32(StartJointCenterV);
            bitWriter.WriteF32(StartJointScaleU);
            bitWriter.WriteF32(StartJointScaleV);
        }

        public void WriteBoneEndJoint(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteF32(EndJointCenterU);
            bitWriter.WriteF32(EndJointCenterV);
            bitWriter.WriteF32(EndJointScaleU);
            bitWriter.WriteF32(EndJointScaleV);
        }

        /// <summary>
        /// Writes max before min for each axis, matching ReadBoneRotationConstraints.
        /// </summary>
        public void WriteBoneRotationConstraints(IBitStreamWrite bitWriter)
        {
            bitWriter.WriteF32(RotationConstraintXMax);
            bitWriter.WriteF32(RotationConstraintXMin);
            bitWriter.WriteF32(RotationConstraintYMax);
            bitWriter.WriteF32(RotationConstraintYMin);
            bitWriter.WriteF32(RotationConstraintZMax);
            bitWriter.WriteF32(RotationConstraintZMin);
        }    }
}
