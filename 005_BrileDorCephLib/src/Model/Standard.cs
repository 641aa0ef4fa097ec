/*
 * Standard is an immutable name, mean and SD. StandardMeasurements groups standards by group name
 * and then by standard name, and TemplateLoader fills these groups from its XML.
 */
using System.Collections.Generic;

namespace BrileDor.CephLib.Model
{
    public struct Standard
    {
        public Standard(string name, float mean, float sd)
        {
            Name = name;
            Mean = mean;
            SD = sd;
        }

        public string Name { get; }
        public float Mean { get; }
        public float SD { get; }
    }

    public class StandardMeasurements
    {
        public StandardMeasurements(string name)
        {
            Name = name;
            Groups = new Dictionary<string, IDictionary<string, Standard>>();
        }

        public string Name { get; }
        public IDictionary<string, IDictionary<string, Standard>> Groups { get; }

        public void AddGroup(string newGroup)
        {
            // A duplicate group name is ignored, and the existing group keeps its entries.
            if(!Groups.ContainsKey(newGroup))
                Groups.Add(newGroup, new Dictionary<string, Standard>());
        }
    }
}
