/*
 * Holds a named text label at a position and notifies listeners whenever that position is
 * assigned.
 */
using System.Windows;
using BrileDor.Tools;

namespace BrileDor.Ceph.Model
{
    public class TextMark : CommonBase
    {
        private Point pos;

        public TextMark(string name, Point point)
        {
            this.MarkName = name;
            this.Pos = point;
        }

        public Point Pos 
        { 
            get => this.pos;
            // Notifies on every assignment, including the one in the constructor and ones that
            // leave the value unchanged.
            set 
            { 
                this.pos = value;
                this.NotifyPropertyChanged("Pos");
            } 
        }

        public string MarkName { get; }
    }
}
