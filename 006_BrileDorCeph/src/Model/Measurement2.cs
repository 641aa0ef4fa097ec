using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using BrileDor.Tools;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// One measurement of an analysis: its Type names the calculation over Dependencies, Mean and
    /// SD the norm. The three geometries draw its row of the ±SD chart.
    /// </summary>
    public class Measurement2 : CommonBase, IUnit
    {
        private double value;
        // Made on first use, so the model also loads where PresentationCore is absent.
        private object valueLine, sdLine, numberLine;

        public Measurement2(string name, double mean, double sd, string group, double value = 0)
        {
            Name = name;
            Mean = mean;
            SD = sd;
            GroupName = group;
            this.value = value;
        }

        public string Name { get; set; }
        public string Type { get; set; } = string.Empty;
        public List<IUnit> Dependencies { get; } = new List<IUnit>();
        public void AddDependency(IUnit unit) => Dependencies.Add(unit);

        public double Mean { get; }
        public double SD { get; }
        public string GroupName { get; }

        public double Value
        {
            get => value;
            set
            {
                this.value = value;
                NotifyPropertyChanged("Value");
            }
        }

        public ObservableCollection<TextMark> MarkList { get; } = new ObservableCollection<TextMark>();
        public PathGeometry ValueLine => (PathGeometry)(valueLine ??= new PathGeometry());
        public PathGeometry SDLine => (PathGeometry)(sdLine ??= new PathGeometry());
        public PathGeometry NumberLine => (PathGeometry)(numberLine ??= new PathGeometry());
    }
}
