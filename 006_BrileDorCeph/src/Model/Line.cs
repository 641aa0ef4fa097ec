using System.Collections.Generic;
using System.Linq;
using BrileDor.Tools;
using Vector = System.Windows.Vector;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// A line of the analysis through its two landmarks. ExtensionRatio, when it holds two
    /// values, makes it an indicator line drawn past each end by that share of its length.
    /// </summary>
    public class Line : CommonBase, IUnit
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "Line";
        public List<IUnit> Dependencies { get; } = new List<IUnit>();
        public void AddDependency(IUnit unit) => Dependencies.Add(unit);

        public List<Landmark> Landmarks => Dependencies.OfType<Landmark>().ToList();
        public List<double> ExtensionRatio { get; } = new List<double>();

        public Vector Direction
        {
            get
            {
                var l = Landmarks;
                return l[1].Pos - l[0].Pos;
            }
        }
    }
}
