/*
 * Holds the library's shared numeric constants: the tags that U3dFactory.CreateBlock switches on
 * to pick a block class, the quantization scales whose reciprocals set InverseQuantization's
 * defaults, and 16-bit masks. All are compile-time values, so callers read them without an
 * instance.
 */
namespace BrileDor.U3dLibrary
{
    /// <summary>
    /// From the spec
    /// block types--tag constant
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// size of buffer used to instantiate classes
        /// </summary>
        public const uint SizeBuff = 1024;

        /// <summary>
        /// size of block prior to data
        /// </summary>
        public const uint DataSizeInitial = 16;


        /// <summary>
        /// Each mask and its Not partner cover adjoining bits with no overlap: 0x8000 | 0x7fff is
        /// 0xffff, and 0x4000 | 0x3fff is 0x7fff.
        /// </summary>
        public const uint HalfMask = 0x8000;
        public const uint NotHalfMask = 0x7fff;

        public const uint QuarterMask = 0x4000;
        public const uint NotThreeQuarterMask = 0x3fff;
    
        /// <summary>
        /// These tags are case labels in U3dFactory.CreateBlock, so every value used there must
        /// stay distinct or that switch will not compile.
        /// </summary>
        public const uint FileStructureBlock = 0x00443355;
        public const uint FileReference = 0xffffff12;
        public const uint ModifierChain = 0xffffff14;
        public const uint PriorityUpdate = 0xffffff15;

        public const uint GroupNode = 0xffffff21;
        public const uint ModelNode = 0xffffff22;
        public const uint LightNode = 0xffffff23;
        public const uint ViewNode = 0xffffff24;

        public const uint ClodMeshDeclaration = 0xffffff31;
        public const uint PointSetDeclaration = 0xffffff36;
        public const uint LineSetDeclaration = 0xffffff37;

        public const uint ClodBaseMeshContinuation = 0xffffff3b;
        public const uint ClodProgressiveMeshContinuation = 0xffffff3c;
        public const uint PointSetContinuation = 0xffffff3e;
        public const uint LineSetContinuation = 0xffffff3f;

        /// <summary>
        /// The leading underscore is needed because a C# identifier cannot start with a digit.
        /// </summary>
        public const uint _2DGlyphModifier = 0xffffff41;
        public const uint SubdivisionModifier = 0xffffff42;
        public const uint AnimationModifier = 0xffffff43;
        public const uint BoneWeightModifier = 0xffffff44;
        public const uint ShadingModifier = 0xffffff45;
        public const uint ClodModifier = 0xffffff46;
        
        //resource tag
        public const uint LightResource = 0xffffff51;
        public const uint ViewResource = 0xffffff52;
        public const uint LitTextureShader = 0xffffff53;
        public const uint MaterialResource = 0xffffff54;
        public const uint TextureDeclaration = 0xffffff55;
        public const uint TextureContinuation = 0xffffff5c;
        public const uint MotionResource = 0xffffff56;


        public const uint U3D_ReservedZero = 0;
    
        /// <summary>
        /// InverseQuantization starts its fields at one over these values, e.g. 1 / 262144 ≈
        /// 3.81e-6 for positions and 1 / 16384 ≈ 6.10e-5 for the others.
        /// </summary>
        public const float U3DQuant_Position = 262144.0f;
        public const float U3DQuant_Normal = 16384.0f;
        public const float U3DQuant_TextureCoord = 16384.0f;
        public const float U3DQuant_DiffuseColor = 16384.0f;
        public const float U3DQuant_SpecularColor = 16384.0f;

        /// <summary>
        /// helpers for bitstream
        /// </summary>
        public const uint U3D_HalfMask = 0x8000;
        /// <summary>
        /// These repeat the values of HalfMask through NotThreeQuarterMask above, so code using
        /// either set sees the same bits.
        /// </summary>
        public const uint U3D_NotHalfMask = 0x7fff;

        public const uint U3D_QuarterMask = 0x4000;
        public const uint U3D_NotThreeQuarterMask = 0x3fff;




        public static readonly uint[] Swap8 =
        {   0, 8, 4, 12, 2, 10, 6, 14, 
            1, 9, 5, 13, 3, 11, 7, 15
        };
    }
}
