/*
 * Lets the user browse, filter and act on existing cases, each of which is a subfolder of the base
 * directory listed by its folder name. Selecting a case reads that folder's description.xml into
 * the CaseInfo text. The commands edit that XML and rename the folder, open the photo gallery or
 * the Ceph window, delete the folder, or flag the case for the caller. The full case list is built
 * only in the constructor, so the edit and delete commands ask the host to close this view after
 * they change folders. Every command works on the selectedItem field, which the SelectedCase
 * setter keeps current.
 */
using OrthodonticPhotoGallery;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using BrileDor.Ceph;
using BrileDor.Ceph.ViewModel;
using BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess;
using BrileDor.OrthoPhotoGalleryBELLAZA.Dialog;
using BrileDor.OrthoPhotoGalleryBELLAZA.Properties;
using BrileDor.Tools;
using BrileDor.Tools.Commands;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.ViewModel
{
    class SearchViewModel : Tools.ViewModel.ViewModelBase
    {
        #region Members
        /// <summary>
        /// The unfiltered list of folder names, loaded once in the constructor; searches filter
        /// from it.
        /// </summary>
        ObservableCollection<object> allCases;
		/// <summary>
		/// Backing field for SelectedCase, which the commands also read directly; it holds a folder
		/// name string.
		/// </summary>
		public object selectedItem;
		#endregion
		public SearchViewModel()
		{
			FittedCases = new ObservableCollection<object>();
			allCases = new ObservableCollection<object>();
			DirectoryInfo d = new DirectoryInfo(Settings.Default.BaseDirectory);
			foreach (DirectoryInfo o in d.GetDirectories())
			{
				// Both lists start with every subfolder name, so the view first shows all cases.
				allCases.Add(o.Name);
				FittedCases.Add(o.Name);
			}
			SearchCaseCommand = new RelayCommand(onSearchCaseCommandExecute);
			ResetSearchCommand = new RelayCommand(onResetSearchCommandExecute);
			EditCaseCommand = new RelayCommand(onEditCaseCommandExecute);
			OpenCasePhotoCommand = new RelayCommand(onOpenCasePhotoCommandExecute);
			OpenCaseCephCommand = new RelayCommand(onOpenCaseCephCommandExecute);
			DeleteCaseCommand = new RelayCommand(onDeleteCaseCommandExecute);
			CreatePlaniMaxCommand = new RelayCommand(onCreatePlaniMaxCommandExecute);
			SearchID = string.Empty;
			SearchFirstName = string.Empty;
			SearchLastName = string.Empty;
			IsCreatePlaniMax = false;
		}

        #region Properties
        public ObservableCollection<object> FittedCases { get; private set; }
		public string SearchID { get; set; }
		public string SearchFirstName { get; set; }
		public string SearchLastName { get; set; }
		public string CaseInfo { get; set; }
		public object SelectedCase
		{
			get
			{
				return selectedItem;
			}
			set
			{
				selectedItem = value;
				if (selectedItem == null)
				{
					CaseInfo = string.Empty;
					return;
				}
				// The description is expected at <base>\<case folder>\description.xml; a missing
				// file just clears the info text.
				string xmlpath = Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString(), "description.xml");
				if (File.Exists(xmlpath))
				{
					fillCaseInfo(new CaseXML(xmlpath));
				}
				else
				{
					CaseInfo = string.Empty;
					NotifyPropertyChanged("CaseInfo");
				}
			}
		}
		public bool IsCreatePlaniMax { get; private set; }
		#endregion

        #region Commands
		#region ResetSearch
		public ICommand ResetSearchCommand { get; private set; }
		private void onResetSearchCommandExecute(object arg)
		{
			SearchID = string.Empty;
			SearchFirstName = string.Empty;
			SearchLastName = string.Empty;
			// Points FittedCases at the very same collection as allCases rather than at a copy.
			FittedCases = allCases;
			SelectedCase = null;
			// An empty property name is the INotifyPropertyChanged convention for "all properties
			// changed", which refreshes the cleared search fields and the list at once.
			NotifyPropertyChanged("");
		}
		#endregion

		#region EditCase
		public ICommand EditCaseCommand { get; private set; }
		private void onEditCaseCommandExecute(object arg)
		{
			// Requires a selection and an existing description.xml; without the file it returns
			// silently.
			if (selectedItem == null)
			{
				MessageBox.Show("No case is selected!");
				return;
			}
			string xmlpath = Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString(), "description.xml");
			CaseXML cxml = null;
			if (File.Exists(xmlpath))
			{
				cxml = new CaseXML(xmlpath);
			}
			else
			{
				return;
			}
			EditCaseInfoDialog ecid = new EditCaseInfoDialog(cxml);
			ecid.ShowDialog();
			// Nothing is written unless the dialog reports that the case should be renewed.
			if (!ecid.IsRenewCase)
			{
				return;
			}
			// Writes UTF-8 with tab indentation and puts each attribute on its own line.
			XmlWriterSettings x_settings = new XmlWriterSettings
			{
				Encoding = Encoding.UTF8,
				Indent = true,
				IndentChars = "\t",
				NewLineOnAttributes = true
			};
			// Rewrites description.xml entirely from the dialog fields; FirstVisit and Indication
			// are left out when empty, and Gender is left out when neither box is checked.
			using (XmlWriter writer = XmlWriter.Create(xmlpath, x_settings))
			{
				try
				{
					writer.WriteStartDocument();
					writer.WriteStartElement("Case");
					writer.WriteAttributeString("ID", ecid.idTB.Text);
					if (ecid.fvTB.Text.Length > 0)
					{
						writer.WriteAttributeString("FirstVisit", ecid.fvTB.Text);
					}
					writer.WriteStartElement("Patient");
					writer.WriteAttributeString("FirstName", ecid.fnTB.Text);
					writer.WriteAttributeString("LastName", ecid.lnTB.Text);
					if (ecid.mCB.IsChecked == true)
					{
						writer.WriteAttributeString("Gender", "Male");
					}
					else if (ecid.fCB.IsChecked == true)
					{
						writer.WriteAttributeString("Gender", "Female");
					}
					writer.WriteAttributeString("Birthday", ecid.bTB.Text);
					writer.WriteEndElement();
					if (ecid.descTB.Text.Length > 0)
					{
						writer.WriteElementString("Indication", ecid.descTB.Text);
					}
					writer.WriteEndDocument();
					writer.Close();
				}
				catch (Exception) { }
			}
			// Builds the new folder name with the same ID + last name + first name layout that
			// CreateViewModel uses.
			string newName = ecid.idTB.Text + ecid.lnTB.Text + ecid.fnTB.Text;
			string oldFolder = Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString());
			string newFolder = Path.Combine(Settings.Default.BaseDirectory, newName);
			try
			{
				// Errors are swallowed; when the three fields are unchanged, the source and
				// destination are the same path and the move throws and is ignored.
				Directory.Move(oldFolder, newFolder);
			}
			catch (Exception) { }
			MessageBox.Show("Plz Re-open this view");
			// The list still holds the old folder name, so the host closes the view and it must be
			// reopened to reload.
			OnRequestCloseEvent(this, new EventArgs());
		}
		#endregion

		#region SearchCase
		public ICommand SearchCaseCommand { get; private set; }
		/// <summary>
		/// A case matches only if all three terms are substrings of its folder name; an empty term
		/// matches everything, and the comparison is case sensitive. For example, "113-0" with
		/// "Doe" matches "113-008DoeJane".
		/// </summary>
		private void onSearchCaseCommandExecute(object arg)
		{
			ObservableCollection<object> fittedCases = new ObservableCollection<object>();
			foreach (object ca in allCases)
			{
				string caStr = ca.ToString();
				if (caStr.Contains(SearchID) && caStr.Contains(SearchFirstName) && caStr.Contains(SearchLastName))
				{
					fittedCases.Add(ca);
				}
			}
			// A new collection is assigned, so the change must be announced for the list binding
			// to pick it up.
			FittedCases = fittedCases;
			NotifyPropertyChanged("FittedCases");
		}
		#endregion

        #region OpenCasePhoto
		public ICommand OpenCasePhotoCommand { get; private set; }
		private void onOpenCasePhotoCommandExecute(object arg)
		{
			if (selectedItem == null)
			{
				MessageBox.Show("No case is selected!");
				return;
			}
			string xmlpath = Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString(), "description.xml");
			// Without description.xml the gallery is not opened and no message is shown.
			if (File.Exists(xmlpath))
			{
				CaseXML cxml = new CaseXML(xmlpath);
				string[] caseParts = selectedItem.ToString().Split('-');
				// "113-008DoeJane" splits into "113" and "008DoeJane", and skipping three
				// characters gives "DoeJane"; with no '-' or a second part shorter than three
				// characters, the whole folder name is used.
				string patientName = caseParts.Length > 1 && caseParts[1].Length >= 3 ? caseParts[1].Substring(3) : selectedItem.ToString();
				// Gender, birthday, indication and ID come from the XML rather than from the
				// folder name.
				OrthodonticPhotoGallery.PhotoGalleryDialog pgd = new OrthodonticPhotoGallery.PhotoGalleryDialog("BELLAZA", "DR", patientName,
					Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString()), cxml.Patient.Gender,
					cxml.Patient.Birthday, cxml.Description, cxml.ID);
				pgd.SetLanguage(new System.Globalization.CultureInfo("zh-TW"));
				pgd.ShowDialog();
			}
		}
		#endregion

		#region OpenCaseCeph
		public ICommand OpenCaseCephCommand { get; private set; }
		private void onOpenCaseCephCommandExecute(object arg)
		{
			if (selectedItem == null)
			{
				MessageBox.Show("No case is selected!");
				return;
			}
			// The Ceph data lives in a fixed subpath of the case folder and is created on first
			// use.
			string path2Open = Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString(), "Ceph", "PatientData", "00001");
			if (!Directory.Exists(path2Open))
			{
				try
				{
					Directory.CreateDirectory(path2Open);
				}
				catch (Exception)
				{
					MessageBox.Show("Can not create the Ceph folder");
					return;
				}
			}
			// For "113-007ChenAmy" this gives "ChenAmy". Names shorter than seven characters
			// are used whole.
			string caseName = selectedItem.ToString();
			string ceph_id = caseName.Length >= 7 ? caseName.Substring(7) : caseName;
			MainWindowVM vm = new MainWindowVM(path2Open, new DependencyFactory(), ceph_id, System.Globalization.CultureInfo.CurrentCulture);
			BrileDor.Ceph.MainWindow cw = new BrileDor.Ceph.MainWindow();
			cw.DataContext = vm;
			// The view model's string and style dictionaries are merged into the application
			// resources before the window is shown, so the Ceph window can resolve them.
			Application.Current.Resources.MergedDictionaries.Add(vm.StringResources);
			Application.Current.Resources.MergedDictionaries.Add(vm.StyleResources);
			cw.ShowDialog();
		}
		#endregion

		#region DeleteCase
		public ICommand DeleteCaseCommand { get; private set; }
		private void onDeleteCaseCommandExecute(object arg)
		{
			if (selectedItem == null)
			{
				MessageBox.Show("No case is selected!");
				return;
			}
			string path2Delete = Path.Combine(Settings.Default.BaseDirectory, selectedItem.ToString());
			if (!Directory.Exists(path2Delete))
			{
				MessageBox.Show("Can not find this case directory");
				return;
			}
			// Only an explicit No cancels; the deletion is recursive and removes the whole case
			// folder.
			if (MessageBox.Show("Remove this case directory", "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
			{
				return;
			}
			try
			{
				Directory.Delete(path2Delete, true);
			}
			catch (Exception)
			{
				MessageBox.Show("remove directory failed!");
				return;
			}
			MessageBox.Show("Plz Re-open this view");
			// As after editing, the cached list is stale, so the host is asked to close the view.
			OnRequestCloseEvent(this, new EventArgs());
		}
		#endregion

		#region CreatePlaniMax
		public ICommand CreatePlaniMaxCommand { get; private set; }
		private void onCreatePlaniMaxCommandExecute(object arg)
		{
			if (selectedItem == null)
			{
				MessageBox.Show("No case is selected!");
				return;
			}
			// Sets the flag that MainWindowViewModel reads after ShowDialog returns to build
			// CaseFolder from SelectedCase.
			IsCreatePlaniMax = true;
			OnRequestCloseEvent(this, new EventArgs());
		}
		#endregion
        #endregion

        #region Logic
		/// <summary>
		/// Rebuilds the summary text from scratch and then sends a single change notification for
		/// it.
		/// </summary>
		private void fillCaseInfo(CaseXML xml)
		{
			CaseInfo = string.Empty;
			CaseInfo += "ID: " + xml.ID + "\n";
			CaseInfo += "First Visit: " + xml.FirstVisitDate + "\n";
			CaseInfo += "Idnication: " + xml.Description + "\n\n";
			CaseInfo += "Patient Info: \n";
			CaseInfo += xml.Patient.ToString();
			NotifyPropertyChanged("CaseInfo");
		}
		#endregion

		#region Override methods
		public override Tools.Commands.IMetaCommand2 GetCommand(params object[] parameter)
		{
			return Tools.Commands.NullCommand.Default;
		}

		public override void RunScript(string logEntry)
		{
		}
		#endregion

		#region Events
		public event EventHandler OnRequestCloseEvent;
		#endregion
	}
}
