using System.Runtime.InteropServices;
namespace Microsoft.Office.Core
{
    /// <summary>
    /// Local copy of the Office enum matched to the interop type by identifier; the values must
    /// stay as they are.
    /// </summary>
    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        /// <summary>  
        /// 未能确定。  
        /// </summary>  
        msoTriStateMixed = -2,

        /// <summary>  
        /// 翻转当前状态。  
        /// </summary>  
        msoTriStateToggle = -3,

        /// <summary>  
        /// 真。  
        /// </summary>  
        msoTrue = -1,

        /// <summary>  
        /// 假。  
        /// </summary>  
        msoFalse = 0,
        /// <summary>
        /// The interop calls here compare against msoTrue, never this value.
        /// </summary>
        msoCTrue = 1
    }
}
