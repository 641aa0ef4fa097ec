/*
 * Drives the patient-info dialog. Most properties read and write the Selected PatientEntry, so
 * Selected must be set before they are read. Patients are looked up by a partial ID through the
 * database connection. The object's own PropertyChanged handler chains updates: a new
 * ThumbnailPath loads the bitmap, and a new Thumbnail or CellSize recomputes ZoomFactor. The
 * IdCard setter derives a default PatientId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using BrileDor.CephLib.DataAccess;
using BrileDor.CephLib.Model;
using BrileDor.Tools.Commands;
using BrileDor.Tools.ViewModel;

namespace BrileDor.CephLib.ViewModel
{
	public class PatientInfoViewModel : ViewModelBase
	{
		private IConnectToDB connection;
		private string partialID;
		private string selectedId;
		private PatientEntry selectedPatient;
		public ObservableCollection<string> FilteredList { get; } = new ObservableCollection<string>();
		private System.Windows.Size cellSize;
		private double zoomFactor;

		public PatientInfoViewModel(IConnectToDB connection)
		{
			this.connection = connection;
			SexEnum = new List<string>();
			SexEnum.Add("Male");
			SexEnum.Add("Female");
			SexEnum.Add("Other");
			LoadThumbnailCommand = new RelayCommand(LoadThumbnailCmdExecute);
			PropertyChanged += OnSelfChanged;
		}

		/// <summary>
		/// Reacts to this object's own notifications. Selected raises ThumbnailPath and Thumbnail,
		/// so choosing a patient reloads the thumbnail from its path when that file exists, then
		/// refits it.
		/// </summary>
		private void OnSelfChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
			case "ThumbnailPath":
				if (!File.Exists(ThumbnailPath))
					break;
				Thumbnail = new Bitmap(ThumbnailPath);
				break;
			case "CellSize":
			case "Thumbnail":
				if (Thumbnail != null)
				{
					// Fits the whole image inside the cell. Example: a 200 × 100 cell and a 400 ×
					// 100 thumbnail give min(0.5, 1) = 0.5.
					ZoomFactor = Math.Min(CellSize.Width / Thumbnail.Width, CellSize.Height / Thumbnail.Height);
				}
				break;
			}
		}

		public ICommand LoadThumbnailCommand { get; }

		private void LoadThumbnailCmdExecute(object obj)
		{
			OpenFileDialog openDialog = new OpenFileDialog();
			openDialog.Filter = "Jpeg Files (.Jpg)|*.Jpg|Bitmap Files (.bmp)|*.bmp|Tiff Files (.Tif)|*.Tif|All Files (*.*)|*.*";
			openDialog.FilterIndex = 1;
			if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && openDialog.CheckFileExists)
			{
				ThumbnailPath = openDialog.FileName;
			}
		}

		public PatientEntry Selected
		{
			get => selectedPatient;
			set
			{
				selectedPatient = value;
				NotifyPropertyChanged("Selected");
				if (selectedPatient != null)
				{
					NotifyPropertyChanged("IdCard");
					NotifyPropertyChanged("PatientId");
					NotifyPropertyChanged("ThumbnailPath");
					NotifyPropertyChanged("Thumbnail");
				}
			}
		}

		public ICollection<string> SexEnum { get; private set; }

		public string IdCard
		{
			get => Selected.IdCard;
			set
			{
				Selected.IdCard = value;
				NotifyPropertyChanged("IdCard");

				// Keeps PatientId set to the last four IdCard characters plus "01" unless it was
				// edited by hand. The four characters before the last one are what the previous
				// keystroke produced. Example: typing "A123456789" after "A12345678" finds "5678"
				// at the start of "567801" and replaces it with "678901". A PatientId not starting
				// with those characters is kept.
				if (value.Length >= 5)
				{
					var substr = value.Substring(value.Length - 5, 4);
					if (string.IsNullOrEmpty(PatientId) || PatientId.StartsWith(substr))
					{
						substr = value.Substring(value.Length - 4, 4);
						PatientId = substr + "01";
					}
				}
			}
		}

		public string PatientId
		{
			get => Selected.PatientId;
			set
			{
				Selected.PatientId = value;
				NotifyPropertyChanged("PatientId");
			}
		}

		public string PartialId
		{
			get => partialID;
			set
			{
				if (partialID != value)
				{
					partialID = value;
					// The query uses only the first four characters. Results keyed by ID are shown
					// as "key - value", and a single match is selected at once, which loads that
					// patient.
					if (partialID.Length >= 4)
					{
						FilteredList.Clear();
						var list = connection.GetPatientListFromMainDb(partialID.Substring(0, 4));
						foreach (var p in list.Keys)
						{
							FilteredList.Add(p + " - " + list[p]);
						}

						NotifyPropertyChanged("FilteredList");

						if (list.Count == 1)
						{
							SelectedId = list.Keys.First() + " - " + list.Values.First();
						}
					}
					NotifyPropertyChanged("PartialId");
				}
			}
		}

		public string ThumbnailPath
		{
			get => Selected.ThumbnailPath;
			set
			{
				if (Selected.ThumbnailPath != value)
				{
					Selected.ThumbnailPath = value;
					NotifyPropertyChanged("ThumbnailPath");
				}
			}
		}

		public Bitmap Thumbnail
		{
			get => Selected.Thumbnail;
			set
			{
				if (Selected.Thumbnail != value)
				{
					Selected.Thumbnail = value;
					NotifyPropertyChanged("Thumbnail");
				}
			}
		}

		public System.Windows.Size CellSize
		{
			get => cellSize;
			set
			{
				if (cellSize != value)
				{
					cellSize = value;
					NotifyPropertyChanged("CellSize");
				}
			}
		}

		public string SelectedId
		{
			get => selectedId;
			set
			{
				if (selectedId != value)
				{
					selectedId = value;
					// The key is the text before the first dash or space, which matches the "key -
					// value" format built in PartialId.
					var info = selectedId.Split(new char[] { '-', ' ' });
					Selected = connection.LoadEntryFromPatientDb(info.First());
				}
			}
		}

		public double ZoomFactor
		{
			get => zoomFactor;
			private set
			{
				if (zoomFactor != value)
				{
					zoomFactor = value;
					NotifyPropertyChanged("ZoomFactor");
				}
			}
		}
	}
}
