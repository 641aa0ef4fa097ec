/*
 * Builds a new analysis method from an existing one. The constructor loads the starting method's
 * XML and lists each measurement not already hidden as a ticked item. Saving works on a clone of
 * that document: it renames the clone, hides the unticked measurements, writes it under the new
 * name and adds a Method entry to the criteria file.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml;
using BrileDor.Tools;
using BrileDor.Tools.Commands;

namespace BrileDor.Ceph.ViewModel
{
    /// <summary>
    /// Second step of adding an analysis method: the measurements of the starting method, ticked
    /// to show. Save writes Analysis/&lt;new name&gt;.xml, unticked ones hidden (other measurements may
    /// still use them), and lists the method in the criteria file.
    /// </summary>
    public class CustomAnalysisVM : CommonBase
    {
        private readonly XmlDocument source = new XmlDocument();

        public CustomAnalysisVM(string loadMethod, string newMethod)
        {
            NewMethodName = newMethod;
            // The path is relative, so it resolves against the process's current directory.
            source.Load("Analysis/" + loadMethod + ".xml");
            // Measurements already hidden in the starting method get no item, and their copies
            // stay hidden because they are cloned with the attribute.
            foreach (XmlElement m in source.SelectNodes("Analysis/Measurement"))
                if (m.GetAttribute("Hidden") != "true")
                    Measurements.Add(new DigitizeSetUpVM.StructureSeletedItem(m.GetAttribute("Name"), true));
            // Save is enabled only while the name has non-whitespace text. NewMethodName raises no
            // change notification, so the button state is rechecked only when WPF requeries
            // commands.
            SaveCmd = new RelayCommand(SaveExecute, o => !string.IsNullOrWhiteSpace(NewMethodName));
        }

        public string NewMethodName { get; set; }

        public ObservableCollection<DigitizeSetUpVM.StructureSeletedItem> Measurements { get; } = new ObservableCollection<DigitizeSetUpVM.StructureSeletedItem>();

        public ICommand SaveCmd { get; }

        private void SaveExecute(object obj)
        {
            // Cloning leaves source untouched, so a measurement ticked back on before a later save
            // is not still hidden from an earlier one.
            var doc = (XmlDocument)source.Clone();
            doc.DocumentElement.SetAttribute("Name", NewMethodName);
            // A measurement hidden in the source has no list item, so Any finds no match and its
            // Hidden attribute stays as loaded.
            foreach (XmlElement m in doc.SelectNodes("Analysis/Measurement"))
                if (Measurements.Any(o => o.Item == m.GetAttribute("Name") && !o.IsSelected))
                    m.SetAttribute("Hidden", "true");
            // An existing file with the same name is overwritten.
            doc.Save(Path.Combine("Analysis", NewMethodName + ".xml"));

            var criteria = new XmlDocument();
            criteria.Load(Properties.Settings.Default.CriteriaPath);
            // A new Method element is appended on every save, so saving the same name twice lists
            // it twice.
            var method = criteria.CreateElement("Method");
            method.SetAttribute("Name", NewMethodName);
            criteria.DocumentElement.AppendChild(method);
            criteria.Save(Properties.Settings.Default.CriteriaPath);
            (obj as System.Windows.Window)?.Close();
        }
    }
}
