/*
 * Declares position contracts that expose one location as both an HVector and a Point3D,
 * optionally named and change-notifying. Also supplies a comparer that orders HVectors by their W
 * component.
 */
namespace BrileDor.MathLib
{
    public interface INamedPosition : IPositionValue
    {
        string Name { get; set; }
    }

    public interface IPositionValue
    {
        HVector Pos { get; set; }
        Point3D Point { get; set; }
    } 

    public interface INotifyPosValue : IPositionValue, System.ComponentModel.INotifyPropertyChanged
    {
    }

    public interface INotifyNamedPosValue : INotifyPosValue, INamedPosition
    {
    }

    /// <summary>
    /// Orders vectors by W, smallest first.
    /// </summary>
    public class SortVectorAscendingHelper : System.Collections.Generic.IComparer<HVector>
    {
        /// <summary>
        /// Vectors with equal W compare as 0, and List.Sort and Array.Sort are unstable, so their
        /// relative order after sorting is not fixed.
        /// </summary>
        public int Compare(HVector a, HVector b)
        {
            return a.W.CompareTo(b.W);
        }
    }
}
