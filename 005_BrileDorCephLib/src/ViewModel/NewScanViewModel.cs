/*
 * Backs the new-scan dialog. FileName, ScanDate and ClinicId are edited directly on the wrapped
 * CephData, and the cephalogram bitmap is loaded through a file dialog. PhysicalWidth and
 * PixelSpacing are kept in step, so that PhysicalWidth equals PixelSpacing times the image width
 * in pixels times Magnification.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using BrileDor.CephLib.Model;
using BrileDor.Tools;
using BrileDor.Tools.Commands;
using BrileDor.Tools.ViewModel;

namespace BrileDor.CephLib.ViewModel
{
	public class NewScanViewModel : CommonBase
	{
		private CephData data;

		public string FileName
		{
			get => data.FileName;
			set
			{
				data.FileName = value;
				NotifyPropertyChanged("FileName");
			}
		}
		public DateTime ScanDate
		{
			get => data.ScanDate;
			set
			{
				data.ScanDate = value;
				NotifyPropertyChanged("ScanDate");
			}
		}
		public ICollection<string> ClinicList { get; }
		private double slideWidth = 150;
		public double PhysicalWidth
		{
			get => slideWidth;
			set
			{
				// The equality guard ends the round trip: this setter sets PixelSpacing, whose
				// setter sets PhysicalWidth back again. Example: width 150, Magnification 1 and a
				// 3000-pixel image give spacing 0.05, and 0.05 × 3000 × 1 returns 150, which stops
				// the loop.
				if (slideWidth != value)
				{
					slideWidth = value;
					if(CephImage != null)
					{
						var width = slideWidth / this.Magnification;
						PixelSpacing = width / CephImage.Width;
					}
					NotifyPropertyChanged("PhysicalWidth");
				}
			}
		}
		public string SelectedClinic
		{
			get => data.ClinicId;
			set
			{
				if (data.ClinicId != value)
				{
					data.ClinicId = value;
				}
			}
		}
		public double PixelSpacing
		{
			get => data.PixelSpacing;
			set
			{
				if (data.PixelSpacing != value)
				{
					data.PixelSpacing = value;
					NotifyPropertyChanged("PixelSpacing");
					// update width
					if (CephImage != null)
					{
						var width = PixelSpacing * CephImage.Width;
						PhysicalWidth = width * Magnification;
					}
				}
			}
		}
		public Bitmap CephImage { get; private set; }
		public ICommand LoadCephImageCommand { get; }
		public double Magnification { get; private set; } = 1;

		public NewScanViewModel(CephData data, ICollection<string> clinics)
		{
			this.data = data;
			// Without a clinic list the dialog offers a single placeholder entry, and a scan with
			// an empty ClinicId defaults to the first clinic.
			this.ClinicList = clinics ?? new[] { "No name" };
			LoadCephImageCommand = new RelayCommand(LoadCephImageCommandExecute);
			if (data.ClinicId == string.Empty && ClinicList.Count > 0)
			{
				data.ClinicId = ClinicList.First();
			}
		}

		private void LoadCephImageCommandExecute(object obj)
		{
			OpenFileDialog openDialog = new OpenFileDialog();
			openDialog.Filter = "Jpeg Files (.Jpg)|*.Jpg|Bitmap Files (.bmp)|*.bmp|Tiff Files (.Tif)|*.Tif|All Files (*.*)|*.*";
			openDialog.FilterIndex = 1;
			if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && openDialog.CheckFileExists)
			{
				// Setting FileName also writes the chosen path into the wrapped CephData.
				CephImage = new Bitmap(openDialog.FileName);
				FileName = openDialog.FileName;
			}
		}
	}
}
