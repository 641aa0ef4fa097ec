/*
 * Pairs a name with an XForm; the constructor sets both, and both stay writable afterwards.
 */
namespace BrileDor.U3dLibrary
{
    using MathLib;
    
    public class ParentNode
    {
        public ParentNode(string name, XForm xform)
        { Name = name; XForm = xform; }

        public string Name { get; set; }
        public XForm XForm { get; set; }
    }

   
}
