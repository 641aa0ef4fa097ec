/*
 * Holds one patient's details and the headers of their head X-rays; Name, BirthDate and Gender
 * raise change notifications for binding, while MedicalNO and HeadShotFileName do not.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BrileDor.Ceph.Model.Model;
using BrileDor.Tools;

namespace BrileDor.Ceph.Model
{
    /// <summary>
    /// The patient of one folder (Patient.xml) and the headers of its head X-rays.
    /// </summary>
    public class PatientInfo : CommonBase
    {
        public enum GenderType { Male, Female }

        private string name = string.Empty;
        /// <summary>
        /// A new patient starts with today's date and Female until these are set.
        /// </summary>
        private DateTime birthDate = DateTime.Today;
        private GenderType gender = GenderType.Female;

        public string Name
        {
            get => name;
            set { name = value; NotifyPropertyChanged("Name"); }
        }

        public DateTime BirthDate
        {
            get => birthDate;
            set { birthDate = value; NotifyPropertyChanged("BirthDate"); }
        }

        public GenderType Gender
        {
            get => gender;
            set { gender = value; NotifyPropertyChanged("Gender"); }
        }

        /// <summary>
        /// Adding or removing headers raises collection notifications because the list is an
        /// ObservableCollection; the reference itself never changes.
        /// </summary>
        public IList<CephHeader> ImageHeaders { get; } = new ObservableCollection<CephHeader>();

        public string MedicalNO { get; set; }

        public string HeadShotFileName { get; set; }
    }
}
