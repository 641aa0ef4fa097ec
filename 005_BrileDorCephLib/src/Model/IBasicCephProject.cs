/*
 * Read-only view of a single scan project. It exposes the patient details, the image, landmarks
 * keyed by LandmarkName plus extra landmarks keyed by string, and several named groups of
 * measurements.
 */
using System.Windows;
using System.Collections.Generic;
using System.Drawing;
using BrileDor.Tools;

namespace BrileDor.CephLib.Model
{
    public interface IBasicCephProject
    {
        float Age { get; }
        Image CephImage { get; }
        Dictionary<string, IMeasurement> Dentition_AP { get; }
        Dictionary<string, IMeasurement> Dentition_Vert { get; }
        Line fhLine { get; }
        Dictionary<string, IMeasurement> Growth_VERTICAL { get; }
        IDictionary<LandmarkName, Landmark2D> Landmarks { get; }
        Dictionary<string, IMeasurement> MAX_MAND { get; }
        PatientEntry Patient { get; }
        string PatientID { get; }
        string PatientName { get; }
        Dictionary<string, IMeasurement> Reference { get; }
        /// <summary>
        /// Scale is the only member that can be set through this interface.
        /// </summary>
        double Scale { get; set; }
        string Sex { get; }
        Dictionary<string, IMeasurement> SoftTissueProfile { get; }
        IDictionary<string, Landmark2D> SupplementLandmarks { get; }

        System.Windows.Point GetFhExt();
    }
}
