/*
 * Holds one BrackerElement, built from the given parameters or, when none are passed, from
 * defaults of coordinate F123 and position LU, and returns that element's mesh on request.
 */
using BrileDor.Geometry.MeshLib;
namespace BrileDor.Geometry.BracketDeformer
{
    public class BracketDeformer
    {
        public BracketDeformer(BracketParameter para = null)
        {
            if( para != null) { 
            BaseBracket = new BrackerElement(para);}
            else { 
                BracketParameter bkp = new BracketParameter();
                bkp.Coord =  BrackerElement.Coordinate.F123;
                bkp.Pos= BrackerElement.Position.LU;
                BaseBracket = new BrackerElement(bkp);
            }
        }
        public BrackerElement BaseBracket { get; private set; }
        /// <summary>
        /// Delegates entirely to BaseBracket.createBracket each call; this class caches no result.
        /// </summary>
        public IMesh deform2Tooth()
        {
            return BaseBracket.createBracket();
        }
    }
}
