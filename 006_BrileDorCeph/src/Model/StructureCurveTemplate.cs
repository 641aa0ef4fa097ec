using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// A structure of the structures file: the landmarks it needs before it can be drawn
    /// (Essentials) and its template points.
    /// </summary>
    public class StructureCurveTemplate
    {
        public StructureCurveTemplate(string name, bool isLoop, bool isForceRenew)
        {
            Name = name;
            IsLoop = isLoop;
            IsForceRenew = isForceRenew;
        }

        public string Name { get; }
        public bool IsLoop { get; }
        public bool IsForceRenew { get; }
        public List<string> Essentials { get; } = new List<string>();
        public IDictionary<string, Point> Templates { get; } = new Dictionary<string, Point>();

        public void AddEssential(string name) => Essentials.Add(name);

        public void AddTemplate(string name, Point pos) => Templates[name] = pos;

        /// <summary>True when every essential landmark exists and is placed (not at zero).</summary>
        public bool IsAllEssentialSet(IDictionary<string, Landmark> landmarks, Point zero)
            => Essentials.All(o => landmarks.ContainsKey(o) && landmarks[o].Pos != zero);
    }
}
