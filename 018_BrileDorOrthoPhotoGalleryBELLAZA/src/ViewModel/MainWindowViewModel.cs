/*
 * Backs the main window: it keeps the case base directory in the application settings and opens
 * the create and search dialogs modally. Both dialogs close themselves through their view models'
 * OnRequestCloseEvent. Once the search dialog returns, and only if the user chose a case there
 * with the CreatePlaniMax action, it stores that case's folder in CaseFolder and raises its own
 * OnRequestCloseEvent so the caller can read the folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using BrileDor.OrthoPhotoGalleryBELLAZA.Properties;
using BrileDor.OrthoPhotoGalleryBELLAZA.DataAccess;
using BrileDor.Ceph.ViewModel;
using BrileDor.Tools;
using BrileDor.Tools.Commands;
using System.Windows.Forms;
using System.Reflection;
using BrileDor.OrthoPhotoGalleryBELLAZA.View;
using OrthodonticPhotoGallery;
using MessageBox = System.Windows.MessageBox;

namespace BrileDor.OrthoPhotoGalleryBELLAZA.ViewModel
{
	public class MainWindowViewModel : Tools.ViewModel.ViewModelBase
	{
		public MainWindowViewModel()
		{
			CreateCaseCommand = new RelayCommand(onCreateCaseCommandExecute);
			ViewCaseCommand = new RelayCommand(onViewCaseCommandExecute);
			SetBaseDirectoryCommand = new RelayCommand(onSetBaseDirectoryCommandExecute);
			// Mirrors the stored setting at startup; SetBaseDirectoryCommand keeps the property
			// and the setting in step.
			BaseDirectory = Settings.Default.BaseDirectory;
			CaseFolder = string.Empty;
		}

		#region Properties
		public string BaseDirectory { get; set; }
		public string CaseFolder { get; private set; }
		#endregion

		#region Commands
		#region CreateCaseCommand
		public ICommand CreateCaseCommand { get; private set; }
		public void onCreateCaseCommandExecute(object obj)
		{
			if (!checkBaseDirectory())
			{
				return;
			}
			// The view is constructed before its view model so that it is already in
			// Application.Current.Windows when CreateViewModel's constructor searches for its
			// owner window.
			CreateView cv = new CreateView();
			CreateViewModel cvm = new CreateViewModel();
			cv.DataContext = cvm;
			cvm.OnRequestCloseEvent += (s, e) =>
			{
				cv.Close();
			};
			cv.ShowDialog();
		}
		#endregion

		#region ViewCaseCommand
		public ICommand ViewCaseCommand { get; private set; }
		public void onViewCaseCommandExecute(object obj)
		{
			if (!checkBaseDirectory())
			{
				return;
			}
			SearchView sv = new SearchView();
			SearchViewModel svm = new SearchViewModel();
			sv.DataContext = svm;
			svm.OnRequestCloseEvent += (s, e) =>
			{
				sv.Close();
			};
			sv.ShowDialog();
			// The flag is set only by the search view's CreatePlaniMax command; closing the search
			// view any other way leaves CaseFolder unchanged.
			if (svm.IsCreatePlaniMax)
			{
				// SelectedCase holds a folder name, so this rebuilds the full case path under the
				// base directory.
				CaseFolder = Path.Combine(Settings.Default.BaseDirectory, svm.SelectedCase.ToString());
				if (OnRequestCloseEvent != null)
				{
					OnRequestCloseEvent(this, new EventArgs());
				}
			}
		}
		#endregion

		#region SetBaseDirectory
		public ICommand SetBaseDirectoryCommand { get; private set; }
		public void onSetBaseDirectoryCommandExecute(object e)
		{
			FolderBrowserDialog open_dir_dlg = new FolderBrowserDialog();
			open_dir_dlg.ShowNewFolderButton = false;
			open_dir_dlg.SelectedPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			DialogResult result = open_dir_dlg.ShowDialog();
			if (DialogResult.OK == result)
			{
				BaseDirectory = open_dir_dlg.SelectedPath;
				NotifyPropertyChanged("BaseDirectory");
				Settings.Default.BaseDirectory = BaseDirectory;
				// Persists the choice so the next start and the other view models, which read
				// Settings directly, use the new folder.
				Settings.Default.Save();
			}
		}
		#endregion
		#endregion

		#region logic
		/// <summary>
		/// Reads the saved setting rather than the BaseDirectory property; both guards show a
		/// message and return false before any dialog is opened.
		/// </summary>
		private bool checkBaseDirectory()
		{
			if (Settings.Default.BaseDirectory.Length == 0)
			{
				MessageBox.Show("Plz set base directory first!!!!");
				return false;
			}
			if (!Directory.Exists(Settings.Default.BaseDirectory))
			{
				MessageBox.Show("The base directory does not exist!!!");
				return false;
			}
			return true;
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
