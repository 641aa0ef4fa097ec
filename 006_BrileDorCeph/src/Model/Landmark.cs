using System;
using System.Collections.Generic;
using System.Windows;
using BrileDor.Tools;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// A named point on the image; (0,0) counts as not placed. Curves share Landmark objects, so
    /// moving one (Pos raises "Pos") moves every curve that holds it.
    /// </summary>
    public class Landmark : CommonBase, IUnit, ICloneable
    {
        private Point pos;
        // Held as a number so the model loads where only WindowsBase is present.
        private int visible;

        public Landmark() : this(string.Empty) { }

        public Landmark(string name) : this(name, new Point(0, 0)) { }

        public Landmark(string name, string type) : this(name) { Type = type; }

        public Landmark(string name, Point pos)
        {
            Name = name;
            this.pos = pos;
        }

        public Landmark(string name, Point pos, Visibility visible) : this(name, pos) { this.visible = (int)visible; }

        public string Name { get; set; }

        public string Type { get; set; } = "Landmark";

        public List<IUnit> Dependencies { get; } = new List<IUnit>();

        public void AddDependency(IUnit unit) => Dependencies.Add(unit);

        public Point Pos
        {
            get => pos;
            set
            {
                pos = value;
                NotifyPropertyChanged("Pos");
            }
        }

        public double X
        {
            get => pos.X;
            set => Pos = new Point(value, pos.Y);
        }

        public double Y
        {
            get => pos.Y;
            set => Pos = new Point(pos.X, value);
        }

        public Visibility Visible
        {
            get => (Visibility)visible;
            set => visible = (int)value;
        }

        public object Clone() => new Landmark(Name, pos) { Type = Type, visible = visible };
    }
}
