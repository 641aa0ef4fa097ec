/*
 * Bindable patient record for display and selection. Most setters raise PropertyChanged,
 * ThumbnailPath also loads the thumbnail bitmap, and SelectedData controls which scan record has
 * its image loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public class PatientEntry : CommonBase
    {
        public PatientEntry()
        {
        }

        /// <summary>
        /// Defaults: empty name and ID, sex "M", and a fixed birth date, so a new entry never holds
        /// null strings.
        /// </summary>
        private string name = string.Empty;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }

        private string sex = "M";
        public string Sex
        {
            get
            {
                return sex;
            }
            set
            {
                sex = value;
                NotifyPropertyChanged("Sex");
            }
        }

        private string patientId = string.Empty;
        public string PatientId
        {
            get
            {
                return patientId;
            }
            set
            {
                patientId = value;
                NotifyPropertyChanged("PatientId");
            }
        }

        /// <summary>
        /// IdCard and DateOfBirth raise no change notification, so bound views do not refresh when
        /// they are set.
        /// </summary>
        public string IdCard { get; set; }

        private DateTime birthDate = new DateTime(1997, 7, 1);
        public DateTime DateOfBirth
        {
            get
            {
                return birthDate;
            }
            set
            {
                birthDate = value;
            }
        }

        private CephData selectedData;

        private Bitmap thumbnail;
        public Bitmap Thumbnail
        {
            get
            {
                return thumbnail;
            }
            set
            {
                // This is a reference comparison, so assigning the same Bitmap instance again
                // raises nothing.
                if(thumbnail != value)
                {
                    thumbnail = value;
                    NotifyPropertyChanged("Thumbnail");
                }
            }
        }

        public CephData SelectedData
        {
            get
            {
                return selectedData;
            }
            set
            {
                // The previous record's image is cleared before the new record loads its own, so
                // only the selected record keeps its image. Setting the same instance again does
                // nothing, and no notification is raised either way.
                if(selectedData != value)
                {
                    if(selectedData != null)
                        selectedData.CephImage = null;
                    selectedData = value;
                    if(selectedData != null)
                        selectedData.LoadImage();
                }
            }
        }

        private DateTime selectedDate;
        public DateTime SelectedDate
        {
            get
            {
                return selectedDate;
            }
            set
            {
                if(selectedDate != value)
                {
                    selectedDate = value;
                    NotifyPropertyChanged("SelectedDate");
                }
            }
        }

        private string thumbnailPath = string.Empty;
        public string ThumbnailPath
        {
            get
            {
                return thumbnailPath;
            }
            set
            {
                // The notification is raised even when the file does not exist. In that case
                // Thumbnail keeps its previous bitmap.
                thumbnailPath = value;
                NotifyPropertyChanged(nameof(ThumbnailPath));
                if (File.Exists(thumbnailPath))
                {
                    Thumbnail = new Bitmap(thumbnailPath);
                }
            }
        }

        /// <summary>
        /// Starts as an empty list. Replacing the collection raises a notification, but adding to
        /// the list does not.
        /// </summary>
        private ICollection<DateTime> cephScanDates = new List<DateTime>();
        public ICollection<DateTime> CephScanDates
        {
            get { return cephScanDates; }
            set
            {
                cephScanDates = value;
                NotifyPropertyChanged(nameof(CephScanDates));
            }
        }
    }
}
