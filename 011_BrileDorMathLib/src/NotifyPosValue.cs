/*
 * Wraps a homogeneous position, with w set to 1 when built from a Point3D. PropertyChanged is
 * raised only when an assigned value differs from the stored one under HVector's != comparison.
 */
using System.Runtime.CompilerServices;

namespace BrileDor.MathLib
{
    // NotifyPosValue is used for position value database since we think it will being changed rather than replaced.

    public class NotifyPosValue : INotifyPosValue
    {
        /// <summary>
        /// Starts at the origin with w of 1; both constructors replace it.
        /// </summary>
        private HVector pos = new HVector(0, 0, 0, 1);
        public NotifyPosValue(HVector pos)
        {
            this.pos = pos;
        }
        public NotifyPosValue(Point3D point)
        {
            this.pos = new HVector(point.X, point.Y, point.Z, 1);
        }
        /// <summary>
        /// Point and Pos are two views of the same stored HVector, and both raise the notification
        /// name "Value" rather than their own property names.
        /// </summary>
        public Point3D Point
        {
            get { return (Point3D)this.pos; }
            set
            {
                if (this.pos != (HVector)value)
                {
                    this.pos = (HVector)value;
                    NotifyPropertyChanged("Value");
                }
            }
        }
        public HVector Pos
        {
            get { return pos; }
            set
            {
                if (pos != value)
                {
                    pos = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Adds a Name that raises PropertyChanged under "Name" when it changes. Assigning it inside
    /// the constructors notifies nobody, because no handler can be attached yet.
    /// </summary>
    public class NotifyNamedPosValue : NotifyPosValue, INotifyNamedPosValue
    {
        private string name = string.Empty;
        public NotifyNamedPosValue(string name, HVector pos) : base(pos)
        {
            this.Name = name;
        }
        public NotifyNamedPosValue(string name, Point3D point) : base(point)
        {
            this.Name = name;
        }
        public string Name
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    NotifyPropertyChanged(nameof(Name));
                }
            }
        }
    }
}
