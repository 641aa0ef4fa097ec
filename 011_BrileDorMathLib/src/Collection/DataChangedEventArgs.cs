/*
 * Extends PropertyChangedEventArgs with an integer index, so change listeners receive a property
 * name together with the index passed at construction.
 */
using System.ComponentModel;

namespace BrileDor.MathLib.Collection
{
    public class DataChangedEventArgs : PropertyChangedEventArgs
    {
        public int Index { get; }

        public DataChangedEventArgs(string propertyName, int index) : base(propertyName)
        {
            this.Index = index;
        }
    }
}
