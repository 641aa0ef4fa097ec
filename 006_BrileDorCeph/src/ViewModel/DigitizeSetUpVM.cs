/*
 * Backs a digitizing setup screen. On construction it loads analysis method names from a criteria
 * XML file and structure names from a structures XML file, using the PA settings paths when the
 * type is "PA". The method names feed a shown list that is rebuilt whenever the full list or the
 * filter text changes. Structure entries start unselected and are then marked selected when their
 * name is in the initial name list. Commands let the user create a new method through two dialogs,
 * or delete the selected method from the criteria file, its analysis file and the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using BrileDor.Tools.Commands;
using BrileDor.Tools;
using BrileDor.Ceph.View;

namespace BrileDor.Ceph.ViewModel
{
    public class DigitizeSetUpVM : CommonBase
    {
        private string _SelectedMethod = null;
        private string _Type = null;

        public string SelectedMethod
        {
            get { return _SelectedMethod; }
            set
            {
                    _SelectedMethod = value;
                  
            }
        }
        public string Gender { get; set; }  //for Gender

        public class StructureSeletedItem : CommonBase
        {
            bool isSelected = false;
            public StructureSeletedItem(String item, bool _isselected = false)
            {
                Item = item;
                IsSelected = _isselected;
            }

            public String Item { get; }
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public IList<String> MethodsForList { get; } = new ObservableCollection<String>();

        public IList<String> AnalysisMethods { get; } = new ObservableCollection<String>();

        public ObservableCollection<StructureSeletedItem> StructureSelected { get; } = new ObservableCollection<StructureSeletedItem>();

        public DigitizeSetUpVM(string previousAnalysis, IList<String> StrInitial, string type = null)
        {
            ((ObservableCollection<String>)AnalysisMethods).CollectionChanged += OnAnalysisChanged;

            if (type == "PA")
                GetMethodListFromXML(Properties.Settings.Default.CriteriaPathPA);
                else
                GetMethodListFromXML(Properties.Settings.Default.CriteriaPath);

            // The value is not checked against the loaded method names.
            if (previousAnalysis != string.Empty)
            {
                SelectedMethod = previousAnalysis;
            }

            // OnSelfChanged reacts to "FilterText" notifications, so the shown list is refiltered
            // whenever the filter is edited.
            this.PropertyChanged += OnSelfChanged;
           
            AddNewMethod = new RelayCommand(AddNewMethodExecute);
            DeleteMethod = new RelayCommand(DeleteMethodExecute);


            // The type is kept so that DeleteMethod edits the same criteria file the list was
            // loaded from.
            _Type = type;
            AddStructureNames(type);

            // Must run after AddStructureNames, because it only marks entries already in
            // StructureSelected; unknown names are ignored.
            SetSelectedItem(StrInitial);

        }

        private void OnAnalysisChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateForShowList();
        }

        private void OnSelfChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "FilterText":
                    UpdateForShowList();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the shown list from scratch with a case-sensitive substring match. For example,
        /// with methods "Steiner" and "Ricketts" and filter "Ste", only "Steiner" is kept; a null
        /// or empty filter shows every method.
        /// </summary>
        private void UpdateForShowList()
        {
            MethodsForList.Clear();
            if (String.IsNullOrEmpty(FilterText))
                foreach (var each in AnalysisMethods)
                    MethodsForList.Add(each);
            else
                foreach (var each in AnalysisMethods)
                    if (each.Contains(FilterText))
                        MethodsForList.Add(each);
        }

        private string _FilterText = null;
        public string FilterText
        {
            get { return _FilterText; }
            set
            {
                // Skipping equal values avoids a redundant notification and a list rebuild.
                if (_FilterText != value)
                {
                    _FilterText = value;
                    NotifyPropertyChanged("FilterText");
                }
            }
        }

        private void GetMethodListFromXML(string methodPath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(methodPath);
            // Each MethodList/Method element adds its Name attribute, in file order.
            XmlNodeList nodeList = xmlDoc.SelectNodes("MethodList/Method");
            foreach (XmlElement node in nodeList)
                AnalysisMethods.Add(node.GetAttribute("Name"));
        }

        void SetSelectedItem(IList<String> namelist)
        {
            foreach (var each in namelist)
            {
                // Only the first entry with a matching name is marked.
                var item = StructureSelected.FirstOrDefault(o=>o.Item==each);
                if (item != null)
                    item.IsSelected = true;
            }
        }

        void AddStructureNames(string type)
        {
            XmlDocument xmlDoc = new XmlDocument();
            if (type == "PA")
                xmlDoc.Load(Properties.Settings.Default.StructuresPathPA);
            else
                xmlDoc.Load(Properties.Settings.Default.StructuresPath);

            // Curves are added before transforms, so the list holds curves and then transforms,
            // each group in file order.
            XmlNodeList nodeList = xmlDoc.SelectNodes("Structures/Curves/Curve");
            foreach (XmlElement node in nodeList)
                StructureSelected.Add(new StructureSeletedItem(node.GetAttribute("Name")));

            nodeList = xmlDoc.SelectNodes("Structures/Transforms/Transform");
            foreach (XmlElement node in nodeList)
                StructureSelected.Add(new StructureSeletedItem(node.GetAttribute("Name")));
        }

        public System.Windows.Input.ICommand AddNewMethod { get; }

        private void AddNewMethodExecute(object obj)
        {
            CustomAnalysisPreVM preVM = new CustomAnalysisPreVM(AnalysisMethods);
            bool? result = new CostomAnalysisPre() { DataContext = preVM }.ShowDialog();
            // The second dialog opens only when the first one returns true. It uses the load
            // method and new file name chosen in the first dialog.
            if (result == true)
            {
                CustomAnalysisVM m_vm = new CustomAnalysisVM(preVM.SelectedLoadMethod, preVM.NewMethodFileName);
                new CostomAnalysis() { DataContext = m_vm }.ShowDialog();
            }
        }

        public System.Windows.Input.ICommand DeleteMethod { get; }

        private void DeleteMethodExecute(object obj)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // This reads and saves the criteria file that matches the type the screen was
            // opened with.
            string criteriaPath = _Type == "PA" ? Properties.Settings.Default.CriteriaPathPA : Properties.Settings.Default.CriteriaPath;
            xmlDoc.Load(criteriaPath);
            XmlNodeList nodeList = xmlDoc.SelectNodes("MethodList/Method");
            // Every Method element whose Name equals the selected method is removed before the
            // file is saved back.
            foreach (XmlElement node in nodeList)
            {
                if (node.GetAttribute("Name") == SelectedMethod)
                    node.ParentNode.RemoveChild(node);
            }
            xmlDoc.Save(criteriaPath);

            // The path is relative, so it resolves against the current working directory.
            File.Delete(@"Analysis/" + SelectedMethod + ".xml");
            AnalysisMethods.Remove(SelectedMethod);
            
            // The deleted method no longer exists, so the selection is reset to an empty string.
            SelectedMethod = String.Empty;

        }
    }


}
