/*
 * Creates a new patient case: the constructor proposes the next free case ID by scanning the base
 * directory, and the commands fill in the dates and the raw data source folder. The create command
 * checks the fields, makes the case folder, writes the case description and copies the raw data
 * into it. It then opens the photo gallery for the new case and finally raises OnRequestCloseEvent
 * so the hosting window can close. The owner window for the date and gallery dialogs is found
 * once, in the constructor, so the create window must already exist when this view model is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BrileDor.OrthoPhotoGalleryBELLAZA.Dialog;
using BrileDor.OrthoPhotoGalleryBELLAZA.Properties;
using BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess;
using BrileDor.Ceph.ViewModel;
using BrileDor.Tools;
using BrileDor.Tools.Commands;
using System.Windows.Forms;
using System.Reflection;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.ViewModel
{
	public class CreateViewModel : Tools.ViewModel.ViewModelBase
	{
		private Window theWindow;
		public CreateViewModel()
		{
			SetFirstVisitCommand = new RelayCommand(e => onSetFirstVisitCommandExecute((MouseButtonEventArgs)e));
			SetBirthdayDateCommand = new RelayCommand(e => onSetBirthdayDateCommandExecute((MouseButtonEventArgs)e));
			CreateCaseCommand = new RelayCommand(onCreateCaseCommandExecute);
			BackupRAWDataCommand = new RelayCommand(onBackupRAWDataCommandExecute);
			// Picks the open window whose title contains "CreateView", and the last match wins; if
			// none matches, theWindow stays null and the dialogs open without an owner.
			foreach (Window win in Application.Current.Windows) { if (win.Title.Contains("CreateView")) { theWindow = win; } }
			string year = DateTime.Today.ToString("yyyy");
			// Subtracts 1911 from the current year, so 2024 gives "113"; only folders starting
			// with this prefix count toward the numbering.
			year = (Convert.ToInt32(year) - 1911).ToString();
			int i = 0;
			DirectoryInfo d = new DirectoryInfo(Settings.Default.BaseDirectory);
			foreach (DirectoryInfo folder in d.GetDirectories())
			{
				if (folder.Name.StartsWith(year))
				{
					try
					{
						// Reads the three characters after the year and its separator, so
						// "113-007..." gives 7; folder names too short or not numeric there throw
						// and are skipped.
						int num = Convert.ToInt32(folder.Name.Substring(4, 3));
						if (num > i)
						{
							i = num;
						}
					}
					catch (Exception) { }
				}
			}
			i += 1;
			// With a highest number of 7 this gives "113-008"; with no matching folders i stays 0
			// and the ID is "113-001".
			ID = year + "-" + i.ToString("D3");
			LastName = string.Empty;
			FirstName = string.Empty;
			FirstVisitDate = string.Empty;
			BirthdayDate = string.Empty;
			Indication = string.Empty;
			IsCreate = false;
			SourceRAWDataFolder = string.Empty;
		}

		#region Properties
		public string ID { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public bool IsMale { get; set; }
		public bool IsFemale { get; set; }
		public string FirstVisitDate { get; set; }
		public string BirthdayDate { get; set; }
		public string Indication { get; set; }
		public bool IsCreate { get; private set; }
		public string SourceRAWDataFolder { get; set; }
		#endregion

		#region SetFirstVisitCommand
		public ICommand SetFirstVisitCommand { get; private set; }
		public void onSetFirstVisitCommandExecute(MouseButtonEventArgs e)
		{
			DateSelectDialog dsd = new DateSelectDialog();
			dsd.Owner = theWindow;
			dsd.ShowDialog();
			FirstVisitDate = dsd.SelectedDate.ToString("yyyy-MM-dd");
			NotifyPropertyChanged("FirstVisitDate");
		}
		#endregion

		#region SetBirthdayDateCommand
		public ICommand SetBirthdayDateCommand { get; private set; }
		public void onSetBirthdayDateCommandExecute(MouseButtonEventArgs e)
		{
			DateSelectDialog dsd = new DateSelectDialog();
			dsd.Owner = theWindow;
			dsd.ShowDialog();
			BirthdayDate = dsd.SelectedDate.ToString("yyyy-MM-dd");
			NotifyPropertyChanged("BirthdayDate");
		}
		#endregion

		#region BackupRAWDataCommand
		public ICommand BackupRAWDataCommand { get; private set; }
		public void onBackupRAWDataCommandExecute(object e)
		{
			FolderBrowserDialog open_dir_dlg = new FolderBrowserDialog();
			open_dir_dlg.ShowNewFolderButton = false;
			// The browser opens in the folder that holds the running executable.
			open_dir_dlg.SelectedPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			DialogResult result = open_dir_dlg.ShowDialog();
			if (DialogResult.OK == result)
			{
				SourceRAWDataFolder = open_dir_dlg.SelectedPath;
				NotifyPropertyChanged("SourceRAWDataFolder");
			}
		}
		#endregion

		#region CreateCase
		public ICommand CreateCaseCommand { get; private set; }
		public void onCreateCaseCommandExecute(object e)
		{
			if (ID.Length == 0)
			{
				MessageBox.Show("ID field is nessary");
				return;
			}
			if (FirstName.Length == 0)
			{
				MessageBox.Show("First Name field is nessary");
				return;
			}
			if (LastName.Length == 0)
			{
				MessageBox.Show("Last Name field is nessary");
				return;
			}
			// Answering OK aborts creation so the user can pick a source folder first; Cancel goes
			// on without copying any raw data.
			if (SourceRAWDataFolder == string.Empty)
			{
				if (MessageBox.Show("No source folder is set, set source raw data folder?", "akert", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					return;
				}
			}
			// The folder name joins ID, last name and first name with no separator, e.g. "113-008"
			// + "Doe" + "Jane" gives "113-008DoeJane"; SearchViewModel relies on this layout.
			string caseFolder = Path.Combine(Settings.Default.BaseDirectory, ID + LastName + FirstName);
			if (Directory.Exists(caseFolder))
			{
				MessageBox.Show("Directory has been existed, plz check!");
				return;
			}
			try
			{
				// Only IOException is caught here; other exceptions from CreateDirectory leave
				// this method.
				Directory.CreateDirectory(caseFolder);
			}
			catch (IOException)
			{
				MessageBox.Show("Can not create directory for the case, plz check");
				return;
			}
			// Runs only after the case folder exists, and it receives the whole view model as its
			// input.
			CaseXML.createXML(this);
			if (SourceRAWDataFolder != string.Empty)
			{
				try
				{
					string dest = Path.Combine(caseFolder, "RAW Data");
					Directory.CreateDirectory(dest);
					// A copy failure is reported but does not stop the case from being opened, so
					// the "RAW Data" folder may hold only part of the source.
					copyFilesRecursively(new DirectoryInfo(SourceRAWDataFolder), new DirectoryInfo(dest));
				}
				catch (Exception ex)
				{
					MessageBox.Show("Can not copy raw data to the case folder, plz check: " + ex.Message);
				}
			}
			// If both flags are set, Male wins; if neither is set, the gallery receives "Not Set".
			string sex = "Not Set";
			if (IsMale)
			{
				sex = "Male";
			}
			else if (IsFemale)
			{
				sex = "Female";
			}
			OrthodonticPhotoGallery.PhotoGalleryDialog pgd = new OrthodonticPhotoGallery.PhotoGalleryDialog("BELLAZA", "DR", LastName + FirstName, caseFolder,
				sex, BirthdayDate, Indication, ID);
			pgd.Owner = theWindow;
			pgd.SetLanguage(new System.Globalization.CultureInfo("zh-TW"));
			pgd.ShowDialog();
			// The handler that MainWindowViewModel attaches closes the create window once the
			// gallery dialog has returned.
			OnRequestCloseEvent(this, new EventArgs());
		}

		/// <summary>
		/// Depth first: each subfolder is created under the target and filled before the files at
		/// this level are copied. CopyTo is called without overwrite, so it throws if the target
		/// already holds a file with the same name; here the target is freshly created.
		/// </summary>
		public void copyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
		{
			//copy sub directories
			foreach (DirectoryInfo dir in source.GetDirectories())
				copyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));

			// copy files
			foreach (FileInfo file in source.GetFiles())
				file.CopyTo(Path.Combine(target.FullName, file.Name));
		}
		#endregion

		#region Override methods
		/// <summary>
		/// Returns the shared no-op command; this view model exposes no scriptable commands.
		/// </summary>
		public override Tools.Commands.IMetaCommand2 GetCommand(params object[] parameter)
		{
			return Tools.Commands.NullCommand.Default;
		}

		public override void RunScript(string logEntry)
		{
		}
		#endregion

		#region Events
		/// <summary>
		/// Raised after a case has been created and its gallery closed; the host subscribes to
		/// close the window.
		/// </summary>
		public event EventHandler OnRequestCloseEvent;
		#endregion
	}
}
