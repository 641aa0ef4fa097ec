/*
 * Pairs one double value, DValue, with an integer index, Ndx.
 */
namespace FormDll
{
    public class DistanceValueIndex
    {
        public double DValue;
        public int Ndx;
    }
    
}
