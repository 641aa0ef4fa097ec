/*
 * Runs the lightweight main window. It loads a language-specific string dictionary, then walks the
 * user from creating a patient, through registering a scan and assigning landmarks, to opening the
 * analysis view. Patient is the shared state: the scan command needs it, and loading also needs
 * its SelectedData. Images and thumbnails are copied into folders relative to the working
 * directory, and scan data goes to an XML file beside the image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using BrileDor.CephLib.Model;
using BrileDor.CephLib.View;
using BrileDor.Tools.Commands;
using BrileDor.Tools.ViewModel;
using Point = System.Windows.Point;

namespace BrileDor.CephLib.ViewModel
{
	public class ThinMainWindowVM : MainVmBase, IMainCephVM
	{
		public ResourceDictionary StringResources { get; } = new ResourceDictionary();
		private TemplateLoader templateLoader = new TemplateLoader();
		private static log4net.ILog Logger { get; } = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public ThinMainWindowVM(string language)
		{
			NewPatientCommand = new RelayCommand(NewPatientCmdExecute);
			NewScanCommand = new RelayCommand(NewCephCmdExecute, NewCephCmdCanExecute);
			LoadCephCommand = new RelayCommand(LoadCephCmdExecute, LoadCephCmdCanExecute);
			try
			{
				// Traditional and simplified Chinese codes share the ZH dictionary, and any other
				// value uses the default one. The match ignores case.
				switch (language.ToLower())
				{
					case "zh-mo":
					case "zh-hk":
					case "zh-tw":
					case "zh-hant":
					case "zh-cn":
					case "zh-hans":
						StringResources.Source = new Uri("/CephLib;component/Resources/StringResources.ZH.xaml", UriKind.Relative);
						break;
					default:
						StringResources.Source = new Uri("/CephLib;component/Resources/StringResources.xaml", UriKind.Relative);
						break;
				}
			}
			catch (NotSupportedException)
			{
				throw;
			}
		}

		public override BrileDor.Tools.Commands.IMetaCommand2 GetCommand(params object[] parameter)
		{
			return NullCommand.Default;
		}

		public override void RunScript(string logEntries)
		{
		}

		public PatientEntry Patient { get; set; }

		public PatientEntry SelectedPatient => Patient;

		public IBasicCephProject CephProject { get; set; }

		private string fileName;

		public string FileName
		{
			get => fileName;
			set
			{
				fileName = value;

				// Looks for an XML file with the image's base name, e.g. C:\scans\p1.jpg gives
				// C:\scans\p1.xml. A scan is attached only when both files exist, and Patient must
				// already be set.
				var fInfo = new FileInfo(value);
				var strFXmlPath = fInfo.FullName.Substring(0, fInfo.FullName.Length - fInfo.Extension.Length) + ".xml";

				if (File.Exists(strFXmlPath) && File.Exists(fileName))
				{
					var data = new CephData(Patient)
					{
						ScanDate = System.DateTime.Today,
						FileName = fileName
					};
					Patient.SelectedData = data;
					NotifyPropertyChanged("SelectedPatient");
					data.Load(strFXmlPath);
				}
			}
		}

		public ICommand NewPatientCommand { get; private set; }

		private void NewPatientCmdExecute(object obj)
		{
			// A blank PatientEntry is selected first, because the dialog's properties read and
			// write through Selected.
			var viewModel = new PatientInfoViewModel(null) { Selected = new PatientEntry() };
			var dialog = new ThinPatientInfoDialog { DataContext = viewModel };
			var dialogResult = dialog.ShowDialog();
			if (dialogResult == true)
			{
				Logger.Info($"New Patient {viewModel.Selected.Name}");
				Patient = viewModel.Selected;
				NotifyPropertyChanged("SelectedPatient");
				// The thumbnail is copied to Thumbnails\{PatientId}{extension}, e.g.
				// Thumbnails\678901.jpg. An earlier copy is deleted first because File.Copy
				// without overwrite throws when the target exists. The patient then points at the
				// copy.
				if (File.Exists(Patient.ThumbnailPath))
				{
					if (!Directory.Exists("Thumbnails"))
					{
						Directory.CreateDirectory("Thumbnails");
					}

					FileInfo DBfile = new System.IO.FileInfo(Patient.ThumbnailPath);

					string DBImagePath = $"{Patient.PatientId}{DBfile.Extension}";

					if (File.Exists($@"Thumbnails\{DBImagePath}"))
					{
						File.Delete($@"Thumbnails\{DBImagePath}");
					}

					File.Copy(Patient.ThumbnailPath, $@"Thumbnails\{DBImagePath}");

					DBfile = new System.IO.FileInfo($@"Thumbnails\{DBImagePath}");

					Patient.ThumbnailPath = $@"Thumbnails\{DBImagePath}";
				}
			}
		}

		public ICommand NewScanCommand { get; private set; }

		private bool NewCephCmdCanExecute(object obj)
		{
			return Patient != null;
		}

		private void NewCephCmdExecute(object obj)
		{
			var cephData = new CephData(Patient)
			{
				ScanDate = System.DateTime.Today
			};
			// With no clinic list the dialog shows its placeholder clinic. FileName pre-fills the
			// image path last set here.
			var viewModel = new NewScanViewModel(cephData, null) { FileName = FileName };
			var dialog = new NewScanDialog { DataContext = viewModel };
			var dialogResult = dialog.ShowDialog();
			if (dialogResult == true)
			{
				var file = new FileInfo(viewModel.FileName);
				var imageDate = cephData.ScanDate;

				if (!Directory.Exists("Images"))
				{
					Directory.CreateDirectory("Images");
				}

				// The copy is named PatientId, an underscore, the scan date as a four-digit year
				// with two-digit month and day, then the extension. A second scan of the same
				// patient on the same day therefore replaces the first.
				var DBImagePath = cephData.Patient.PatientId + "_" + string.Format("{0}{1:00}{2:00}", imageDate.Year, imageDate.Month, imageDate.Day) + file.Extension;

				if (File.Exists($@"Images\{DBImagePath}"))
				{
					File.Delete($@"Images\{DBImagePath}");
				}

				File.Copy(viewModel.FileName, $@"Images\{DBImagePath}");

				cephData.FileName = $@"Images\{DBImagePath}";

				Patient.SelectedData = cephData;

				if (viewModel.PhysicalWidth <= 0 || viewModel.PixelSpacing <= 0)
				{
					System.Windows.Forms.MessageBox.Show("未設定測顱片寬度");
				}

				#region landmark assignment
				var landmarkCollectionViewModel = new AssignmentViewModel(cephData);

				var dialog2 = new LandmarkAssignmentView { DataContext = landmarkCollectionViewModel };

				var dialogResult2 = dialog2.ShowDialog();

				if (dialogResult2 == true)
				{
					Patient.SelectedData.LandmarkInitialized = true;
					Patient.CephScanDates = new DateTime[] { cephData.ScanDate };

					Boolean bOutOfRange = false;
					foreach (Landmark2D mrk in Patient.SelectedData.Landmarks.Values)
					{
						// Landmark positions are in physical units, so dividing by PixelSpacing
						// gives pixels. Example: spacing 0.1 and position (250, 80) give (2500,
						// 800), which is out of range on a 2000-pixel-wide image.
						var dPoint = new Point(mrk.Pos.X / Patient.SelectedData.PixelSpacing, mrk.Pos.Y / Patient.SelectedData.PixelSpacing);

						if (dPoint.X > Patient.SelectedData.CephImage.Width || dPoint.Y > Patient.SelectedData.CephImage.Height)
						{
							bOutOfRange = true;
						}

						if (dPoint.X < 0 || dPoint.Y < 0)
						{
							bOutOfRange = true;
						}
					}

					if (bOutOfRange)
					{
						System.Windows.Forms.MessageBox.Show("有部分特徵點位置點選在測顱片範圍外");
					}

					Patient.SelectedDate = Patient.SelectedData.ScanDate;
					NotifyPropertyChanged("SelectedPatient");
				}
				#endregion

				// Runs whether or not landmark assignment was confirmed. The XML goes beside the
				// image picked in the dialog rather than beside the Images copy, which is the file
				// the FileName setter looks for.
				cephData.Save(file.DirectoryName + "\\" + file.Name.Substring(0, file.Name.Length - file.Extension.Length) + ".xml", file.FullName);
				Logger.Info($"New Scan: {Patient.PatientId} {Patient.SelectedDate.ToShortDateString()}");
			}
		}

		public ICommand LoadCephCommand { get; private set; }

		private bool LoadCephCmdCanExecute(object obj)
		{
			return Patient != null && Patient.SelectedData != null;
		}

		private void LoadCephCmdExecute(object obj)
		{
			// Rechecked because Execute can be called without the CanExecute gate, and the project
			// built below dereferences Patient.SelectedData.
			if (!LoadCephCommand.CanExecute(obj))
				return;

			ViewModelBase viewModel = null;
			// "full" opens a CephProject and anything else a BasicCephProject. Both use the
			// standard template for the scan's age and the patient's sex.
			if (obj as string == "full")
				viewModel = new CephViewModel(new CephProject(Patient, templateLoader.GetStandard(Patient.SelectedData.Age, Patient.Sex)));
			else
				viewModel = new CephViewModel(new BasicCephProject(Patient, templateLoader.GetStandard(Patient.SelectedData.Age, Patient.Sex)));

			var view = new CephView() { DataContext = viewModel };
			var window = new Window { Content = view };
			window.ShowDialog();
		}
	}
}
