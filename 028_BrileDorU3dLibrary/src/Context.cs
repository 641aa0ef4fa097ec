/*
 * Numbers the contexts used by the 8-bit context model, grouped by what they code: colours,
 * texture coordinates, face and position data, normals, bone weights and animation keys. Every
 * member is a const uint read without an instance, and it is the values, not the names, that a
 * reader and a writer must agree on.
 */
namespace BrileDor.U3dLibrary
{
    /// <summary>
    /// from section 15.13.4 The 8-bit Context Model
    /// </summary>
    public class Context
    {
        /// <summary>
        /// Context8, StaticFull, MaxRange and cZero stand apart from the numbered groups below;
        /// cZero is one less than StaticFull, 1023 against 1024.
        /// </summary>
        public const uint Context8 = 0;
        public const uint StaticFull = 1024;
        public const uint MaxRange = 17407;
        public const uint cZero = 1023;
        public const uint cDiffuseCount = 1;
        public const uint cDiffuseColorSign = 2;
        public const uint cColorDiffR = 3;
        public const uint cColorDiffG = 4;
        public const uint cColorDiffB = 5;
        public const uint cColorDiffA = 6;
        // follow independent  group
        public const uint cSpecularCount = 8;
        public const uint cSpecularColorSign = 9;
        //follow independent group
        public const uint cTexCoordCount = 16;
        public const uint cTexCoordSign = 17;
        public const uint cTexCDiffU = 18;
        public const uint cTexCDiffV = 19;
        public const uint cTexCDiffS = 20;
        public const uint cTexCDiffT = 21;
        // independent group
        //Declar
        public const uint cFaceCnt = 1;
        public const uint cShading = 1;
        public const uint cFaceOrnt = 24;
        public const uint cThirdPosType = 25;
        public const uint cLocal3rdPos = 26;
        public const uint cStayMove = 27;
        public const uint cDiffuseKeepChange = 32;
        public const uint cDiffuseChangeType = 33;
        public const uint cDiffuseChangeIndexNew = 34;
        public const uint cDiffuseChangeLocal = 35;
        public const uint cDiffuseChangeIndexGlobal = 36;
        public const uint cSpecularKeepChange = 37;
        public const uint cSpecularChangeType = 38;
        public const uint cSpecularChangeIndexNew = 39;
        public const uint cSpecularChangeIndexLocal = 40;
        public const uint cSpecularChangeIndexGlobal = 41;
        public const uint cTCKeepChange = 42;
        public const uint cTCChangeType = 43;
        public const uint cTCChangeIndexNew = 44;
        public const uint cTCChangeIndexLocal = 45;
        public const uint cTCChangeIndexGlobal = 46;
        public const uint cColorDup = 48;
        public const uint cColorIndexType = 49;
        public const uint cColorIndexLocal = 50;
        public const uint cColorIndexGlobal = 51;
        public const uint cTexCDup = 52;
        public const uint cTexCIndexType = 53;
        public const uint cTextureIndexLocal = 54;
        public const uint cTextureIndexGlobal = 55;

        public const uint cPosDiffSign = 56;
        public const uint cPosDiffX = 57;
        public const uint cPosDiffY = 58;
        public const uint cPosDiffZ = 59;
        public const uint cNormlCnt = 64;
        public const uint cDiffNormalSign = 65;
        public const uint cDiffNormalX = 66;
        public const uint cDiffNormalY = 67;
        public const uint cDiffNormalZ = 68;
        public const uint cNormlIdx = 69;
        public const uint cPointCnt = 1;
        public const uint cDiffDup = 72;
        public const uint cSpecDup = 73;
        public const uint cLineCnt = 1;

        //animation
        //limit of bone index is 32, but 256 is a round number
        public const uint cBoneWeightCnt = 256;
        /// <summary>
        /// The bone contexts run on from cBoneWeightCnt's 256 to 258, and the animation group
        /// starts at 272, leaving 259–271 unnamed.
        /// </summary>
        public const uint cBoneIdx = 257;
        public const uint cQntBoneWeight = 258;
        //indendent
        public const uint cTimeSign = 272;
        public const uint cTimeDiff = 273;
        public const uint cDispSign = 274;
        public const uint cDispDiff = 275;
        public const uint cRotSign = 276;
        public const uint cRotDiff = 277;
        public const uint cScalSign = 278;
        public const uint cScalDiff = 279;
    }
}
