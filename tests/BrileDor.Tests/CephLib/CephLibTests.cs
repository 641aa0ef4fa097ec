/*
 * Tests the CephLib projects, scan data and view model. Each test builds a fresh patient through
 * Patient(), which holds one scan traced with the template, and gives it the standard that the
 * shared Loader picks by age and sex. Basic and full projects read landmarks from the scan's data,
 * so measurements follow moved landmarks. Other tests check that CephData survives an XML save and
 * load, also under a comma-decimal culture, and that calibration clicks set the pixel spacing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using BrileDor.CephLib.Model;
using BrileDor.CephLib.ViewModel;
using Xunit;

namespace BrileDor.Tests.CephLib
{
    public class CephLibTests
    {
        /// <summary>
        /// Shared by every test in the class; the culture test builds its own loader after
        /// switching culture.
        /// </summary>
        private static readonly TemplateLoader Loader = new TemplateLoader();

        // A 12-year-old boy's scan with the template tracing.
        private static PatientEntry Patient()
        {
            var patient = new PatientEntry { DateOfBirth = new DateTime(2000, 1, 1) };
            var data = new CephData(patient) { ScanDate = new DateTime(2012, 6, 1) };
            // Loading the template gives the data an entry for each landmark that the tests index,
            // before the data is attached to the patient.
            Loader.LoadTemplate(data);
            patient.SelectedData = data;
            return patient;
        }

        [Fact]
        public void BasicProjectMeasuresAnglesAndFollowsLandmarks()
        {
            var patient = Patient();
            var project = new BasicCephProject(patient, Loader.GetStandard(patient.SelectedData.Age, patient.Sex));
            var lm = project.Landmarks;
            lm[LandmarkName.S].Pos = new Point(0, 0);
            lm[LandmarkName.N].Pos = new Point(70, 0);
            lm[LandmarkName.A].Pos = new Point(70, 50);
            lm[LandmarkName.B].Pos = new Point(20, 50);
            // NS points along -x, NA (0,50) gives 90 degrees, and NB (-50,50) gives 45 degrees.
            Assert.Equal(90, project.MAX_MAND["SNA"].Value, 6);
            Assert.Equal(45, project.MAX_MAND["SNB"].Value, 6);
            Assert.Equal(82f, project.MAX_MAND["SNA"].Mean);

            var raised = new List<string>();
            project.MAX_MAND["ANB"].PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // NA becomes (50,50), so SNA is 135 and ANB is 135 - 45 = 90; ANB recomputes and
            // raises Value without any explicit refresh.
            lm[LandmarkName.A].Pos = new Point(120, 50);
            Assert.Equal(135, project.MAX_MAND["SNA"].Value, 6);
            Assert.Equal(90, project.MAX_MAND["ANB"].Value, 6);
            Assert.Contains("Value", raised);
        }

        [Fact]
        public void FullProjectMeasuresLengthsAndRatios()
        {
            var patient = Patient();
            var project = new CephProject(patient, Loader.GetStandard(patient.SelectedData.Age, patient.Sex));
            var lm = project.Landmarks;
            lm[LandmarkName.Ar].Pos = new Point(0, 0);
            lm[LandmarkName.A].Pos = new Point(80, 0);
            lm[LandmarkName.B].Pos = new Point(0, 90);
            // Ar-A is 80 long and Ar-B is 90 long, so the mandibular minus maxillary difference
            // reads 10.
            Assert.Equal(10, project.MAX_MAND["Md-Mx. Diff.(mm)"].Value, 6);

            lm[LandmarkName.N].Pos = new Point(100, 0);
            lm[LandmarkName.ANS].Pos = new Point(100, 50);
            lm[LandmarkName.Me].Pos = new Point(100, 110);
            // N-ANS is 50 and ANS-Me is 60, so LAFH is 60 and the upper-to-lower ratio is 100 * 50
            // / 60, about 83.3.
            Assert.Equal(60, project.Growth_VERTICAL["LAFH"].Value, 6);
            Assert.Equal(100.0 * 50 / 60, project.Growth_VERTICAL["UAFH/LAFH ratio"].Value, 6);

            // The face looks from Po to Or; a chin 7 mm behind N-perp reads on its norm's side.
            lm[LandmarkName.Po].Pos = new Point(0, 20);
            lm[LandmarkName.Or].Pos = new Point(80, 20);
            lm[LandmarkName.Pog].Pos = new Point(93, 150);
            var pog = project.MAX_MAND["Pog-NVert.(mm)"];
            // Only the band Mean ± SD is checked, so this fixes which side of N-perp is read as
            // negative rather than an exact value.
            Assert.InRange(pog.Value, pog.Mean - pog.SD, pog.Mean + pog.SD);
        }

        [Fact]
        public void CephDataSaveAndLoadRoundTrip()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var img = Path.Combine(dir, "scan.png");
            // A real 40 by 30 image, so Load can read it back and report its width.
            using (var bmp = new System.Drawing.Bitmap(40, 30))
                bmp.Save(img);
            var patient = Patient();
            var data = patient.SelectedData;
            data.PixelSpacing = 0.125;
            // A fractional position shows that fractions survive the XML round trip.
            data.Landmarks[LandmarkName.sn].Pos = new Point(119.5, 122.25);
            data.Save(Path.Combine(dir, "scan.xml"), img);

            var loaded = new CephData(patient);
            loaded.Load(Path.Combine(dir, "scan.xml"));
            Assert.Equal(data.ScanDate, loaded.ScanDate);
            Assert.Equal(0.125, loaded.PixelSpacing);
            Assert.Equal(img, loaded.FileName);
            Assert.Equal(40, loaded.CephImage.Width);
            foreach (var pair in data.Landmarks)
                Assert.True((pair.Value.Pos - loaded.Landmarks[pair.Key].Pos).Length < 1e-9, pair.Key.ToString());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void BsProjectionsFollowMovedPalatalAndMandibularPlanes()
        {
            var patient = Patient();
            var projects = new IBasicCephProject[] { new BasicCephProject(patient, Loader.GetStandard(12, "M")), new CephProject(patient, Loader.GetStandard(12, "M")) };
            var lm = patient.SelectedData.Landmarks;
            lm[LandmarkName.Gn].Pos += new Vector(-20, 35);
            // These moves go through the scan's shared landmark dictionary, after the first
            // projects were built.
            lm[LandmarkName.ANS].Pos += new Vector(10, -15);
            // A project built now projects A and B onto the bisector of the moved planes.
            var fresh = new IBasicCephProject[] { new BasicCephProject(patient, Loader.GetStandard(12, "M")), new CephProject(patient, Loader.GetStandard(12, "M")) };
            for (int i = 0; i < projects.Length; i++)
                foreach (var key in new[] { "ProjectedAOnBisect", "ProjectedBOnBisect" })
                    Assert.True((projects[i].SupplementLandmarks[key].Pos - fresh[i].SupplementLandmarks[key].Pos).Length < 1e-9, projects[i].GetType().Name + " " + key);
        }

        [Fact]
        public void SavedLandmarksAndTemplateNormsReadBackUnderACommaCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma; the template norm of -1.5 and the saved
            // coordinates must still read back exactly.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var loader = new TemplateLoader();
                Assert.Equal(-1.5f, loader.GetStandard(10, "M").Groups["SoftTissueProfile"]["Lower lip -Eline(mm)"].Mean);

                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
                var patient = Patient();
                patient.SelectedData.Landmarks[LandmarkName.sn].Pos = new Point(119.5, 122.25);
                // No image is written to scan.png here; only the landmark coordinates are checked
                // after reloading.
                patient.SelectedData.Save(Path.Combine(dir, "scan.xml"), Path.Combine(dir, "scan.png"));
                var loaded = new CephData(patient);
                loaded.Load(Path.Combine(dir, "scan.xml"));
                Assert.Equal(new Point(119.5, 122.25), loaded.Landmarks[LandmarkName.sn].Pos);
                Directory.Delete(dir, true);
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave the German culture on
                // this thread for later tests.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TemplateLoaderPicksStandardByAgeAndSex()
        {
            Assert.Equal("12F", Loader.GetStandard(12.7f, "f").Name);
            Assert.Equal("10M", Loader.GetStandard(8f, "Male").Name);
            // Age 8 picks 10M and age 30 picks 15M, so ages outside the templates' span take the
            // nearest end; "f" and "Male" are both accepted as sex.
            Assert.Equal("15M", Loader.GetStandard(30f, "M").Name);
            Assert.True(Loader.GetStandard(15f, "M").Groups["MAX_MAND"]["Md. Length(Ar-B)(mm)"].Mean >
                        Loader.GetStandard(10f, "M").Groups["MAX_MAND"]["Md. Length(Ar-B)(mm)"].Mean);
            Assert.Equal("12O", Loader.GetStandard(12f, "Other").Name);
        }

        [Fact]
        public void CalibrationClicksSetPixelSpacing()
        {
            var data = new CephData(new PatientEntry()) { CephImage = new System.Drawing.Bitmap(400, 300) };
            var vm = new AssignmentViewModel(data) { Marker1 = new Point(10, 10), Marker2 = new Point(10, 210) };
            // The markers are 200 px apart, and the 0.05 spacing implies a starting scale of 10;
            // setting 20 gives 20 / 200 = 0.1.
            Assert.Equal(0.05, data.PixelSpacing, 9);
            vm.DistanceScale = 20;
            Assert.Equal(0.1, data.PixelSpacing, 9);
            // The 400 by 300 px image at 0.1 per pixel spans 40 by 30.
            Assert.Equal(new Size(40, 30), vm.PhysicalSpace);
        }
    }
}
