/*
 * Reads an analysis definition XML into named units. LoadResources walks the root's child elements
 * in document order, so a Line or Measurement can depend only on names defined above it, and a
 * Depend on an unknown name throws KeyNotFoundException. Landmarks go to ClickLandmark in file
 * order, Lines with an Extension attribute also go to MeasurementLines, and Measurements not
 * marked Hidden also go to MeasurementResult. Norm values come from the first fitting Norm child,
 * else from the Measurement element itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// An analysis method read from Analysis/&lt;name&gt;.xml: the landmarks to click in order, the
    /// lines and measurements (Resource, by name), the measurements shown (MeasurementResult) and
    /// the indicator lines. Each measurement's norm is the first Norm that fits the age and gender.
    /// </summary>
    public class Record
    {
        /// <summary>
        /// NaN marks an unknown age; Fits then judges a Norm on gender alone.
        /// </summary>
        private readonly double age = double.NaN;
        /// <summary>
        /// Null when the one-argument constructor is used, so Gender attributes on Norms are then
        /// ignored.
        /// </summary>
        private readonly PatientInfo.GenderType? gender;

        public Record(string name)
        {
            Name = name;
        }

        public Record(string name, string path, double age, PatientInfo.GenderType gender) : this(name)
        {
            this.age = age;
            this.gender = gender;
            LoadResources(path);
        }

        public string Name { get; set; }
        public IDictionary<string, IUnit> Resource { get; } = new Dictionary<string, IUnit>();
        public IDictionary<string, IUnit> MeasurementResult { get; } = new Dictionary<string, IUnit>();
        public List<Landmark> ClickLandmark { get; } = new List<Landmark>();
        public List<string> Structures { get; } = new List<string>();
        public List<Line> MeasurementLines { get; } = new List<Line>();
        /// <summary>
        /// These defaults stay when the root lacks CalibrationDist or OutputScale attributes.
        /// </summary>
        public double CalibrationDist { get; set; } = 10.0;
        public double OutputScale { get; set; } = 1.0;

        /// <summary>A missing file leaves the record empty (no analysis chosen yet).</summary>
        public void LoadResources(string path)
        {
            if (!File.Exists(path)) return;
            var doc = new XmlDocument();
            doc.Load(path);
            var root = doc.DocumentElement;
            CalibrationDist = Number(root, "CalibrationDist", CalibrationDist);
            OutputScale = Number(root, "OutputScale", OutputScale);
            foreach (XmlElement el in root.ChildNodes.OfType<XmlElement>())
            {
                var name = el.GetAttribute("Name");
                // Elements with other names are skipped; a repeated Name overwrites the earlier
                // Resource entry, though ClickLandmark keeps both landmarks.
                switch (el.Name)
                {
                    case "Calibration":
                        // Point.Parse reads Pos as "x,y", so "120,45" gives (120, 45).
                        Resource[name] = new Landmark(name, Point.Parse(el.GetAttribute("Pos")));
                        break;
                    case "Landmark":
                        var lm = new Landmark(name);
                        Resource[name] = lm;
                        ClickLandmark.Add(lm);
                        break;
                    case "Line":
                        var line = new Line { Name = name };
                        AddDependencies(line, el);
                        if (el.HasAttribute("Extension"))
                        {
                            // Extension "0.2,0.3" gives ExtensionRatio [0.2, 0.3]; the values are
                            // added as given, whatever their count.
                            line.ExtensionRatio.AddRange(el.GetAttribute("Extension").Split(',').Select(o => double.Parse(o, CultureInfo.InvariantCulture)));
                            MeasurementLines.Add(line);
                        }
                        Resource[name] = line;
                        break;
                    case "Measurement":
                        // Without a fitting Norm, Mean and SD are read from the Measurement
                        // element, falling back to 0 and 1.
                        var norm = el.SelectNodes("Norm").OfType<XmlElement>().FirstOrDefault(Fits) ?? el;
                        var m = new Measurement2(name, Number(norm, "Mean", 0), Number(norm, "SD", 1), el.GetAttribute("Group"))
                        {
                            Type = el.GetAttribute("Type")
                        };
                        AddDependencies(m, el);
                        Resource[name] = m;
                        if (el.GetAttribute("Hidden") != "true")
                            MeasurementResult[name] = m;
                        break;
                }
            }
        }

        private void AddDependencies(IUnit unit, XmlElement el)
        {
            foreach (XmlElement dep in el.SelectNodes("Depend"))
                unit.AddDependency(Resource[dep.GetAttribute("Name")]);
        }

        private bool Fits(XmlElement norm)
        {
            // A Norm without a Gender attribute fits both genders; the comparison uses the enum
            // name, Male or Female.
            if (gender != null && norm.HasAttribute("Gender") && norm.GetAttribute("Gender") != gender.ToString()) return false;
            if (double.IsNaN(age)) return true;
            // MinAge is inclusive and MaxAge exclusive: with MinAge 12 and MaxAge 18, age 12 fits
            // and 18 does not.
            return age >= Number(norm, "MinAge", 0) && age < Number(norm, "MaxAge", double.MaxValue);
        }

        private static double Number(XmlElement el, string attr, double fallback)
            => el.HasAttribute(attr) ? double.Parse(el.GetAttribute(attr), CultureInfo.InvariantCulture) : fallback;
    }
}
