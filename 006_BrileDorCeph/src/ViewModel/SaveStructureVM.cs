/*
 * Supplies the measurement window's overlay. It keeps one tick box per structure line and rebuilds
 * Curves from the ticked lines whenever an item changes. It decides which of the four teeth are
 * shown, and it exports a rendered panel to an A4 PDF headed by the patient's details. The lines,
 * tooth transforms and indicator lines are the caller's objects, held by reference.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrileDor.Ceph.Helper;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.Model.Model;
using BrileDor.Tools.Commands;
using BrileDor.Tools.ViewModel;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace BrileDor.Ceph.ViewModel
{
    /// <summary>
    /// What the measurement window draws over the X-ray: the ticked structure curves, the
    /// indicator lines and the traced teeth; ExportCmd writes the shown panel with the patient's
    /// name to a PDF.
    /// </summary>
    public class SaveStructureVM : ViewModelBase
    {
        /// <summary>Structure groups offered as radio buttons: cranium, maxilla, mandible.</summary>
        public enum RB { CranionRB, MaxillaRB, MandiRB }

        /// <summary>
        /// Keyed by structure name; the same names label the items in Structures, and UpdateCurves
        /// uses them to look the lines up.
        /// </summary>
        private readonly IDictionary<string, StructureLine> lines;
        private bool showImage = true;

        /// <summary>
        /// toothXForms must contain U1, L1, U6 and L6, or the tooth loop throws
        /// KeyNotFoundException.
        /// </summary>
        public SaveStructureVM(IDictionary<string, StructureLine> lines, CephImage ceph, System.Drawing.Bitmap image, IDictionary<string, Transformation> toothXForms, ObservableCollection<PointCollection> indicatorLines, PatientInfo patient)
        {
            this.lines = lines;
            Image = image;
            ToothXForms = toothXForms;
            IndicatorLines = indicatorLines;
            Patient = patient;
            foreach (var name in lines.Keys)
            {
                var item = new DigitizeSetUpVM.StructureSeletedItem(name, true);
                // Any property change of an item, not only IsSelected, rebuilds every curve.
                item.PropertyChanged += (s, e) => UpdateCurves();
                Structures.Add(item);
            }
            // A tooth shows when it was traced: its transform has been fitted.
            foreach (var tooth in new[] { "U1", "L1", "U6", "L6" })
                ToothVisibility[tooth] = toothXForms[tooth].xForm.Children.Count > 0 && (ceph.StructureNames.Contains(tooth) || ceph.StructureNames.Contains("Tooth " + tooth)) ? Visibility.Visible : Visibility.Hidden;
            ExportCmd = new RelayCommand(ExportExecute);
            // Builds the first set of curves, since no item has changed yet and every item starts
            // ticked.
            UpdateCurves();
        }

        public System.Drawing.Bitmap Image { get; }
        public PatientInfo Patient { get; }
        public IDictionary<string, Transformation> ToothXForms { get; }
        /// <summary>
        /// Hidden rather than Collapsed keeps the layout space of untraced teeth.
        /// </summary>
        public IDictionary<string, Visibility> ToothVisibility { get; } = new Dictionary<string, Visibility>();
        public ObservableCollection<PointCollection> IndicatorLines { get; }
        public ObservableCollection<DigitizeSetUpVM.StructureSeletedItem> Structures { get; } = new ObservableCollection<DigitizeSetUpVM.StructureSeletedItem>();
        /// <summary>
        /// Holds the lines' own SamplePts collections, not copies.
        /// </summary>
        public ObservableCollection<PointCollection> Curves { get; } = new ObservableCollection<PointCollection>();

        public bool ShowImage
        {
            get => showImage;
            set { showImage = value; NotifyPropertyChanged("ShowImage"); }
        }

        /// <summary>
        /// Clearing and refilling keeps Curves in the order of Structures. Each rebuild raises one
        /// Reset followed by one Add per shown curve.
        /// </summary>
        private void UpdateCurves()
        {
            Curves.Clear();
            // Ticked lines whose SamplePts is null have nothing to draw and are skipped.
            foreach (var item in Structures.Where(o => o.IsSelected && lines[o.Item].SamplePts != null))
                Curves.Add(lines[item.Item].SamplePts);
        }

        public ICommand ExportCmd { get; }

        /// <summary>The parameter is the panel to export; a cancelled dialog writes nothing.</summary>
        private void ExportExecute(object obj)
        {
            // A null parameter, or one that is not a WPF element, makes the command do nothing.
            if (!(obj is FrameworkElement element)) return;
            var filename = MainWindowVM.DlgService.SaveFileDialog("PDF files (*.pdf)|*.pdf");
            if (string.IsNullOrEmpty(filename)) return;
            // The panel is captured at its current on-screen size before the file is created.
            var shot = GrabScreen(element);
            // FileMode.Create truncates any existing file with that name.
            using (var stream = new FileStream(filename, FileMode.Create))
            {
                var pdfDoc = new Document(PageSize.A4);
                PdfWriter.GetInstance(pdfDoc, stream);
                pdfDoc.Open();
                // The slashes in the date format are the current culture's date separator, so they
                // may print as another character.
                pdfDoc.Add(new Paragraph(string.Format("{0}  {1:yyyy/MM/dd}  {2}", Patient.Name, Patient.BirthDate, Patient.Gender)));
                var img = iTextSharp.text.Image.GetInstance(shot.ToBytes(ImageFormat.Png));
                // Fits the image inside the printable area less 30 points left for the header,
                // keeping its aspect ratio. On A4 with iTextSharp's default 36-point margins, that
                // box is 523 by 740 points.
                img.ScaleToFit(pdfDoc.PageSize.Width - pdfDoc.LeftMargin - pdfDoc.RightMargin, pdfDoc.PageSize.Height - pdfDoc.TopMargin - pdfDoc.BottomMargin - 30);
                pdfDoc.Add(img);
                // Closing the document writes out the PDF; the using block then releases the file
                // stream.
                pdfDoc.Close();
            }
        }
    }
}
