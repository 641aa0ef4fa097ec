/*
 * Declares the data-access operations the library uses: listing clinics and their scan device
 * settings, finding and editing patients by ID, and listing, loading and saving scan records per
 * patient. Patients can be looked up in two places, the patient list and the main database.
 */
using System;
using System.Collections.Generic;
using BrileDor.CephLib.Model;

namespace BrileDor.CephLib.DataAccess
{
    public interface IConnectToDB
    {
        ICollection<string> GetClinicList();

        ScanDeviceParameters GetClinicData(string clinicId);

        IDictionary<string, string> GetPatientList(string partialID);

        PatientEntry GetPatientEntry(string patientID);

        ICollection<DateTime> GetCephList(string patientID);

        /// <summary>
        /// GetCephList returns dates for a patient, and a record is fetched by that patient ID
        /// together with one of those dates.
        /// </summary>
        CephData GetCephData(string patientID, DateTime date);

        bool AddPatient(PatientEntry entry);

        bool UpdatePatient(PatientEntry entry);

        bool SaveCephData(CephData data);

        PatientEntry LoadEntryFromPatientDb(string patientID);

        IDictionary<string, string> GetPatientListFromMainDb(string partialID);

        void ReloadDB();
    }
}
