/*
 * At construction it streams an embedded XML resource into named templates, each holding groups of
 * Standard entries. GetStandard picks a template by a name built from an age band and the first
 * letter of the sex. LoadTemplate sets fixed default landmark positions on a CephData, and each of
 * those assignments triggers the lines, derived points and measurements that subscribe to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using BrileDor.CephLib.Properties;

namespace BrileDor.CephLib.Model
{
    public class TemplateLoader
    {
        public Dictionary<string, StandardMeasurements> StandardTemplates { get; private set; }

        public TemplateLoader()
        {
            var stream = new MemoryStream(Resources.CephTemplate);
            var tempName = string.Empty;
            var groupName = string.Empty;

            StandardTemplates = new Dictionary<string, StandardMeasurements>();
            using(var reader = new XmlTextReader(stream))
            {
                // Elements are handled in document order, with the current template and group
                // names carried between iterations. A Group therefore belongs to the last Template
                // read, and a Standard to the last Group.
                while(reader.Read())
                {
                    if(reader.IsStartElement())
                    {
                        if(reader.Name == "Template")
                        {
                            tempName = reader.GetAttribute("Name");
                            // A duplicate or missing template Name throws from Add, and since
                            // nothing catches it here the constructor fails.
                            StandardTemplates.Add(tempName, new StandardMeasurements(tempName));
                        }
                        if(reader.Name == "Group")
                        {
                            groupName = reader.GetAttribute("Name");
                            // A Group that appears before any Template looks up the empty name,
                            // which throws unless such a template exists.
                            StandardTemplates[tempName].AddGroup(groupName);
                        }
                        if(reader.Name == "Standard")
                        {
                            try
                            {
                                // Values are parsed with the invariant culture, independent
                                // of the current culture's decimal separator.
                                var mean = float.Parse(reader.GetAttribute("Mean"), CultureInfo.InvariantCulture);
                                var sd = float.Parse(reader.GetAttribute("SD"), CultureInfo.InvariantCulture);
                                // The Name attribute serves as both the dictionary key and the
                                // Standard's name. A missing or unparsable Mean or SD, or a
                                // duplicate name, is swallowed and that entry is skipped.
                                StandardTemplates[tempName].Groups[groupName].Add(reader.GetAttribute("Name"),
                                    new Standard(reader.GetAttribute("Name"), mean, sd));
                            }
                            catch(Exception)
                            {
                            }
                        }
                    }
                }
            }
        }

        public StandardMeasurements GetStandard(float age, string sex)
        {
            var tempName = StandardNameConvertion(age, sex);
            // Throws KeyNotFoundException when no template has the built name.
            return StandardTemplates[tempName];
        }

        public static string StandardNameConvertion(float age, string sex)
        {
            // Ages below 10 map to 10 and ages above 15 map to 15; others are truncated, so 12.7
            // becomes 12.
            var ageIndex = 0;
            if(age < 10)
                ageIndex = 10;
            else if(age > 15)
                ageIndex = 15;
            else
                ageIndex = (int) age;

            // Example: age 12.7 and sex "f" give "12F"; age 9 and "Male" give "10M". An empty sex
            // string throws IndexOutOfRangeException.
            return $"{ageIndex}{sex.ToUpper()[0]}";
        }

        #region LoadStandardTemplate

        public void LoadTemplate(CephData data)
        {
            // Fixed default coordinates. Each assignment raises that landmark's notification, so
            // its dependents recompute right away.
            data.Landmarks[LandmarkName.N].Pos = new Point(98, 79.8);
            data.Landmarks[LandmarkName.S].Pos = new Point(35.279999999999994, 89.03999999999999);
            data.Landmarks[LandmarkName.Po].Pos = new Point(17.08, 105);
            data.Landmarks[LandmarkName.Ba].Pos = new Point(9.52, 132.44);
            data.Landmarks[LandmarkName.Go].Pos = new Point(40.32, 169.39999999999998);
            data.Landmarks[LandmarkName.Me].Pos = new Point(91, 190.96);
            data.Landmarks[LandmarkName.Gn].Pos = new Point(97.71999999999998, 190.39999999999998);
            data.Landmarks[LandmarkName.Pog].Pos = new Point(101.36, 183.67999999999998);
            data.Landmarks[LandmarkName.B].Pos = new Point(99.96000000000001, 169.68);
            data.Landmarks[LandmarkName.L1].Pos = new Point(102.48, 151.2);
            data.Landmarks[LandmarkName.U1].Pos = new Point(111.16, 153.43999999999997);
            data.Landmarks[LandmarkName.A].Pos = new Point(104.16, 126.83999999999999);
            data.Landmarks[LandmarkName.Or].Pos = new Point(86.8, 103.03999999999999);
            data.Landmarks[LandmarkName.ANS].Pos = new Point(104.43999999999998, 122.63999999999999);
            data.Landmarks[LandmarkName.PNS].Pos = new Point(59.35999999999999, 127.96);
            data.Landmarks[LandmarkName.U6].Pos = new Point(82.88, 148.96);
            data.Landmarks[LandmarkName.L6].Pos = new Point(85.39999999999999, 153.16);
            data.Landmarks[LandmarkName.Ar].Pos = new Point(24.919999999999998, 120.11999999999999);
            data.Landmarks[LandmarkName.L1r].Pos = new Point(93.52, 173.04);
            data.Landmarks[LandmarkName.U1r].Pos = new Point(101.63999999999999, 130.76);
            data.Landmarks[LandmarkName.L6r].Pos = new Point(78.5, 173.2);
            data.Landmarks[LandmarkName.U6r].Pos = new Point(84.6, 132.3);

            // The second block covers the remaining names. n_, n1, b_ and gn_ are not set and keep
            // their current positions.
            data.Landmarks[LandmarkName.Prn].Pos = new Point(132, 112.5);
            data.Landmarks[LandmarkName.pog_].Pos = new Point(112, 185.55);
            data.Landmarks[LandmarkName.Col].Pos = new Point(125, 120.0);
            data.Landmarks[LandmarkName.sn].Pos = new Point(119, 122.0);
            data.Landmarks[LandmarkName.ss].Pos = new Point(115.0, 147.0);
            data.Landmarks[LandmarkName.me_].Pos = new Point(91.0, 200.0);
            data.Landmarks[LandmarkName.ls].Pos = new Point(114.0, 149.0);
            data.Landmarks[LandmarkName.ul].Pos = new Point(118.0, 142.0);
            data.Landmarks[LandmarkName.ll].Pos = new Point(116, 155);
            data.Landmarks[LandmarkName.sls].Pos = new Point(115.0, 128.0);
            data.Landmarks[LandmarkName.ils].Pos = new Point(110.0, 169.0);

            // Set last, after all positions have been assigned.
            data.LandmarkInitialized = true;
        }

        #endregion LoadStandardTemplate
    }
}
