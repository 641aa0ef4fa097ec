/*
 * A named, coloured point whose Point view converts to and from the HVector stored in Pos.
 * ToString gives the name, so displays show the landmark by it. NotifyLandmark overrides Pos to
 * raise PropertyChanged for "Pos" when the landmark moves.
 */
using System.ComponentModel;
using System.Windows.Media;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
    /// <summary>
    /// A named, coloured 3D point; markers show it by its name.
    /// </summary>
    public class Landmark : INamedPosition, IColorPosValue
    {
        public Landmark(HVector pos)
        {
            this.pos = pos;
        }

        protected HVector pos;

        public virtual HVector Pos { get => pos; set => pos = value; }

        /// <summary>
        /// Goes through the virtual Pos, so setting Point on a NotifyLandmark also raises the
        /// event.
        /// </summary>
        public Point3D Point { get => (Point3D)Pos; set => Pos = (HVector)value; }

        public string Name { get; set; } = string.Empty;

        public Color Color { get; set; } = Color.FromArgb(0xFF, 0xFF, 0x60, 0x60);

        public override string ToString() => Name;
    }

    /// <summary>
    /// A landmark that raises "Pos" when it moves.
    /// </summary>
    public class NotifyLandmark : Landmark, INotifyNamedPosValue
    {
        public NotifyLandmark(HVector pos) : base(pos) { }

        public event PropertyChangedEventHandler PropertyChanged;

        public override HVector Pos
        {
            get => pos;
            set
            {
                // Assigning a value that compares equal raises nothing, so repeated updates do not
                // wake listeners.
                if (pos != value)
                {
                    pos = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Pos)));
                }
            }
        }
    }
}
