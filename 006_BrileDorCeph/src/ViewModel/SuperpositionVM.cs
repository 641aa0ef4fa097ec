/*
 * Overlays the traced structure curves of several cephalometric images so that the later images
 * can be aligned to the first one, and exports the overlay to PDF. The constructor wraps each
 * image in a coloured, selected CephItem and builds the structure checklists from the first
 * image's curves. Property-change handlers rebuild the visible Curves whenever the structure
 * category, a structure checkbox or an image's selection changes. Rotate, translate, register,
 * reset and mouse drags each change the selected image's Register transform and then call
 * UpdateCurves. The first image is the fixed reference, so motion is disabled while it is
 * selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing.Imaging;
using System.Drawing;
using System.ComponentModel;

using BrileDor.Tools.Commands;
using BrileDor.Tools.ViewModel;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Ceph.ViewModel;
using BrileDor.Ceph.Helper;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.Model.Model;
using BrileDor.Ceph.Properties;

using Path = System.Drawing.Drawing2D.GraphicsPath;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Color = System.Drawing.Color;
using Image = iTextSharp.text.Image;
using Utilities = BrileDor.MathLib.Utilities;

using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Drawing.Drawing2D;

namespace BrileDor.Ceph.ViewModel
{
	public class SuperpositionVM:ViewModelBase
	{
        /// <summary>
        /// Multiplier for the rotate and translate buttons. With the default 1, a button argument
        /// of "2" turns 2 degrees or moves 2 units.
        /// </summary>
        double stepSize = 1d;
        Size cellSize;
        double zoomFactor;

        double spotDiameter;
        double spotOffset;
        double lineThickness;

        /// <summary>
        /// Backing field for RbMode. The constructor's RbMode notification fills Structures from
        /// this field's default enum value.
        /// </summary>
        SaveStructureVM.RB rb;
        CephItem selCephItem;

        /// <summary>
        /// Pivot for button and drag rotations, in the coordinates that mouse events report on the
        /// canvas. It is set with Ctrl+right-click.
        /// </summary>
        Point rotCenter;
        /// <summary>
        /// Previous mouse position. Each mouse move is turned into an incremental angle or offset
        /// measured from it.
        /// </summary>
        Point lastPos;

        public IList<CephItem> CephImages { get; }= new ObservableCollection<CephItem>();
        public Bitmap Incisor { get; }= Resources.incisor;

        /// <summary>
        /// Per-category structure checklists, built once from the reference image. Structures holds
        /// the category that RbMode selects and shares the same item instances.
        /// </summary>
        public ObservableCollection<DigitizeSetUpVM.StructureSeletedItem> Craniofacial { get; }= new ObservableCollection<DigitizeSetUpVM.StructureSeletedItem>();
        public ObservableCollection<DigitizeSetUpVM.StructureSeletedItem> Maxillary { get; }= new ObservableCollection<DigitizeSetUpVM.StructureSeletedItem>();
        public ObservableCollection<DigitizeSetUpVM.StructureSeletedItem> Mandibular { get; }= new ObservableCollection<DigitizeSetUpVM.StructureSeletedItem>();
        public ObservableCollection<DigitizeSetUpVM.StructureSeletedItem> Structures { get; }= new ObservableCollection<DigitizeSetUpVM.StructureSeletedItem>();

        public ObservableCollection<CurveData> Curves { get; }= new ObservableCollection<CurveData>();

        public SuperpositionVM(MainWindowVM parent,IList<CephImage> images)
        {
            this.PropertyChanged += OnSelfChanged;

            RotateCmd = new RelayCommand(RotateCmdExecute, MotionCmdCanExecute);
            TranslateCmd = new RelayCommand(TranslateCmdexecute, MotionCmdCanExecute);
            RegisterCmd = new RelayCommand(RegisterCmdExecute, MotionCmdCanExecute);
            ResetCmd = new RelayCommand(ResetCmdExecute, MotionCmdCanExecute);
            SavePdfCmd = new RelayCommand(SavePdfCmdExecute);
            MouseLDownCmd = new RelayCommand(param => MouseDownCmdExecute((MouseButtonEventArgs)param));
            MouseRDownCmd = new RelayCommand(param => MouseDownCmdExecute((MouseButtonEventArgs)param));
            MouseUpCommand = new RelayCommand(param => MouseUpCmdExecute((MouseButtonEventArgs)param));
            MouseMoveCommand = new RelayCommand(param => MouseMoveCmdExecute((MouseEventArgs)param),MotionCmdCanExecute);

            Parent =  parent;
            // Extent of the reference image in physical units (pixel size times pixel spacing),
            // used to fit the view into CellSize. Example: 2000x2500 pixels at 0.1 spacing gives
            // 200x250.
            PhysicalSize = new Size(images.First().BitmapImage.Width * images.First().PixelSpacing,
                                        images.First().BitmapImage.Height * images.First().PixelSpacing);

            foreach(CephImage each in images){

                // Every image starts selected, so all tracings are drawn at once.
                CephItem item= new CephItem(each){IsSelected =true};

                // Colour is chosen from the phase string; a phase not listed here keeps CephItem's
                // default colour.
                switch(each.ImagePhase.phase){
                    case "Initial":
                        item.Color = Colors.Black;
                        break;
                    case "Under-Processing":
                        item.Color = Colors.Red;
                        break;
                    case "Before-OP":
                        item.Color = Colors.Green;
                        break;
                    case "After-OP":
                        item.Color = Colors.Blue;
                        break;
                }

                CephImages.Add(item);
                item.PropertyChanged += OnCephItemChanged;
            }

            // Only structures traced on the first image become selectable.
            SetStructurecatagory(CephImages.First().Ceph.StructureLineDic);
            // Raising the notification directly runs the RbMode branch of OnSelfChanged, which
            // fills Structures and draws the first curves even though rb was never assigned.
            NotifyPropertyChanged("RbMode");
        }

        public MainWindowVM Parent { get; }
        public Size PhysicalSize { get; }
        public Size CellSize
        {
            get{return cellSize;}
            set{
                if(cellSize!=value){
                    cellSize = value;
                    NotifyPropertyChanged("CellSize");
                }
            }

        }
        public double ZoomFactor
        {
            get { return zoomFactor; }
            // A value below MinZoom is raised to MinZoom. The equality test uses the requested
            // value, so such a request still notifies.
            set { if (zoomFactor != value) { zoomFactor = Math.Max(value,MinZoom); NotifyPropertyChanged("ZoomFactor"); } }
        }
        public double MinZoom{get;set;}
        public double SpotDiameter
        {
            get { return spotDiameter; }
            set { if (spotDiameter != value) { spotDiameter = value; NotifyPropertyChanged("SpotDiameter"); } }
        }
        public double SpotOffset
        {
            get { return spotOffset; }
            set { if (spotOffset != value) { spotOffset = value; NotifyPropertyChanged("SpotOffset"); } }
        }
        public double LineThickness
        {
            get { return lineThickness; }
            set { if (lineThickness != value) { lineThickness = value; NotifyPropertyChanged("LineThickness"); } }
        }
        public CephItem SelectedCeph
        {
            get { return selCephItem; }
            set { if (selCephItem != value) { selCephItem = value; NotifyPropertyChanged("SelectedCeph"); } }
        }
        public double StepSize
        {
            get { return stepSize; }
            set { if (stepSize != value) { stepSize = value; NotifyPropertyChanged("StepSize"); } }
        }
        public SaveStructureVM.RB RbMode
        {
            get { return rb; }
            set { if (rb != value) { rb = value; NotifyPropertyChanged("RbMode"); } }
        }
        public Point RotCenter
        {
            get { return rotCenter; }
            set { if (rotCenter != value) { rotCenter = value; NotifyPropertyChanged("RotCenter"); } }
        }
        public Bitmap ContentImg { get; set; }

		public ICommand RotateCmd { get; }
        /// <summary>
        /// Blocks motion when nothing is selected and when the first image is selected, because
        /// that image is the reference the others are aligned to.
        /// </summary>
        bool MotionCmdCanExecute(object obj) {
            return SelectedCeph != null && SelectedCeph != CephImages[0];
        }
        void RotateCmdExecute(object obj)
        {
            // The parameter is a signed step count, converted to radians. Example: StepSize 0.5
            // with "-2" gives -1 degree.
            double angle =  Utilities.Deg2Rad(StepSize*double.Parse(obj as string));
            // Builds a rotation about RotCenter: move the pivot to the origin, rotate about z,
            // then move back. It is multiplied on the left, so it applies after the image's
            // existing registration.
            SelectedCeph.Ceph.Register=
                XForm.Translate(RotCenter.X,RotCenter.Y,0)*
                    XForm.Rotate(0,0,1,angle)*
                    XForm.Translate(-RotCenter.X,-RotCenter.Y,0)*
                    SelectedCeph.Ceph.Register;

            UpdateCurves();
        }
        public RelayCommand TranslateCmd { get; }
        void TranslateCmdexecute(object obj)
        {
            // The parameter is "dx,dy" in step units. With StepSize 2, "0,-1" moves by (0,-2).
            String[] tmp=(obj as string).Split(',');
            Vector translate=new Vector(double.Parse(tmp[0])*StepSize,double.Parse(tmp[1])*StepSize);

            SelectedCeph.Ceph.Register =
                XForm.Translate(translate.X,translate.Y,0)*
                SelectedCeph.Ceph.Register;

            UpdateCurves();
        }
		public ICommand RegisterCmd { get; }
        void RegisterCmdExecute(object obj)
        {
            List<HVector> ptStack=new List<HVector>();
            List<HVector> ptHeap=new List<HVector>();

            // For each structure traced on both images and checked in the current list, collects
            // the sample points of the reference and of the selected image. Each set is scaled by
            // its own image's pixel spacing, so images of different resolution are compared in the
            // same physical units.
            foreach (KeyValuePair<String, StructureLine> each in CephImages.First().Ceph.StructureLineDic)
                if(Structures.Any(o=>o.Item==each.Key)&&Structures.First(o=>o.Item==each.Key).IsSelected&&SelectedCeph.Ceph.StructureLineDic.ContainsKey(each.Key))
                {
                    foreach (Point eachP in each.Value.SamplePts)
                        ptHeap.Add(new HVector(eachP.X*CephImages.First().Ceph.PixelSpacing,eachP.Y*CephImages.First().Ceph.PixelSpacing,0,1));
                    foreach (Point eachP in SelectedCeph.Ceph.StructureLineDic[each.Key].SamplePts)
                        ptStack.Add(new HVector(eachP.X*SelectedCeph.Ceph.PixelSpacing,eachP.Y*SelectedCeph.Ceph.PixelSpacing,0,1));
                }
            // With no matching points, the registration is left untouched.
            if(ptStack.Count==0)
                return;

            Quaternion q=default(Quaternion);
            // The result replaces Register outright, so earlier manual rotations and translations
            // are discarded.
            XForm trans=q.PointRegister(ptStack,ptHeap);
            SelectedCeph.Ceph.Register=trans;

            UpdateCurves();
        }
        public ICommand ResetCmd { get; }
        void ResetCmdExecute(object obj)
        {
            // Replaces the registration with a freshly constructed XForm, dropping every rotation,
            // translation and registration result.
            SelectedCeph.Ceph.Register=new XForm();
            UpdateCurves();
        }
        public ICommand SavePdfCmd { get; }
        void SavePdfCmdExecute(object obj)
        {
            // The export starts only for a FrameworkElement argument. The element is first
            // captured to canvas.jpg in the working directory.
            if (obj is FrameworkElement)
            {
                GrabScreen(obj as FrameworkElement).Save("canvas.jpg");
                
                String filename = obj as String;

                if (String.IsNullOrEmpty(filename))
                    filename=MainWindowVM.DlgService.SaveFileDialog("PDF files (*.pdf)|*.pdf|Others (*.*)|*.*");

                // If no file name is obtained, the export ends without creating a file.
                if (!String.IsNullOrEmpty(filename))
                {
                    FileStream doc;

                    try
                    {
                        // FileMode.Create overwrites an existing file. If the file can't be
                        // opened, a warning is shown and the export aborts.
                        doc = new FileStream(filename, FileMode.Create);
                    }
                    catch
                    {
                        MainWindowVM.DlgService.ShowMessageBox(StringHelper.ResouceString("fileUsed"), "Warning", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }

                    Document pdfDoc=new Document(PageSize.A4);
                    PdfWriter writer = PdfWriter.GetInstance(pdfDoc, doc);
                    pdfDoc.Open();
                    PdfTemplate cephtemplate = writer.DirectContent.CreateTemplate(pdfDoc.PageSize.Width, pdfDoc.PageSize.Height);

                    // The first pass only measures. Each sample point is converted from pixels to
                    // physical units, rotated about the origin by the curve's angle, then shifted
                    // by its offset, and the bounding box grows to contain it.
                    var BBox = new BoundingBox();
                    foreach (CurveData each in Curves)
                    {
                        cephtemplate.SetRgbColorStroke(each.Color.R, each.Color.G, each.Color.B);
                        for (int i = 0; i < each.DataPt.Count; i++)
                        {
                            Point pt = each.DataPt[i];
                            pt = new Point(each.PixelSpacing * pt.X, each.PixelSpacing * pt.Y);
                            HVector Tpt = XForm.Translate(each.Offset.X, each.Offset.Y, 0) *
                                          XForm.Rotate(0, 0, 1, Utilities.Deg2Rad(each.Angle)) *
                                          new HVector(pt.X, pt.Y, 0, 1);
                            BBox.AddPoint(Tpt);
                        }
                    }

                    float width = pdfDoc.PageSize.Width - pdfDoc.LeftMargin - pdfDoc.RightMargin;
                    float height = pdfDoc.PageSize.Height - pdfDoc.TopMargin - pdfDoc.BottomMargin;
                    // A uniform scale that fits the whole box into the printable area. On A4
                    // (595x842 points) with iTextSharp's default 36-point margins, the area is
                    // 523x770; a 200x150 box gives min(2.615, 5.13) = 2.615 points per unit.
                    double scale = Math.Min(width / BBox.Dimension.X, height / BBox.Dimension.Y);
                    foreach (CurveData each in Curves)
                    {
                        cephtemplate.SetRgbColorStroke(each.Color.R, each.Color.G, each.Color.B);
                        for (int i = 0; i < each.DataPt.Count; i++)
                        {
                            Point pt = each.DataPt[i];
                            pt = new Point(each.PixelSpacing * pt.X, each.PixelSpacing * pt.Y);
                            HVector Tpt = XForm.Translate(each.Offset.X, each.Offset.Y, 0) *
                                          XForm.Rotate(0, 0, 1, Utilities.Deg2Rad(each.Angle)) *
                                          new HVector(pt.X, pt.Y, 0, 1);
                            // The second pass repeats the same transform, then places each point
                            // relative to the box corner and applies the scale.
                            pt = new Point(scale * (Tpt.X- BBox.GetCorner(0).X), scale * (Tpt.Y- BBox.GetCorner(0).Y));
                            // PDF y grows upward, so y is measured down from the top margin. The
                            // first point of a curve starts a new subpath and the rest extend it;
                            // each curve is stroked once.
                            if (i == 0)
                                cephtemplate.MoveTo(pdfDoc.LeftMargin + pt.X, height + pdfDoc.TopMargin - pt.Y);
                            else
                                cephtemplate.LineTo(pdfDoc.LeftMargin + pt.X, height + pdfDoc.TopMargin - pt.Y);
                        }
                        cephtemplate.Stroke();
                    }

                    foreach (CephItem each in CephImages) {
                        if (each.IsSelected) {
                            SwapColour(Resources.incisor, each.Color);
                            SwapColour(Resources.incisorU1, each.Color);
                            SwapColour(Resources.Molar_tooth, each.Color);
                            SwapColour(Resources.U6, each.Color);
                        }
                    }

                    // The template is wrapped as an image placed at the page origin; its
                    // coordinates already include the margins.
                    Image img = Image.GetInstance(cephtemplate);
                    img.SetAbsolutePosition(0, 0);

                    pdfDoc.Add(img);
                    pdfDoc.NewPage();

                    {
                        // The second page holds ContentImg, encoded as PNG and shrunk to fit the
                        // page minus the left and top margins.
                        Image myimg = Image.GetInstance(ContentImg.ToBytes(ImageFormat.Png));
                        myimg.ScaleToFit(pdfDoc.PageSize.Width -pdfDoc.LeftMargin,
                                         pdfDoc.PageSize.Height-pdfDoc.TopMargin);
                        pdfDoc.Add(myimg);

                        // Closing the document writes it to the file before the file is opened
                        // with its default application. A failure to launch is ignored.
                        pdfDoc.Close();

                        try{
                            System.Diagnostics.Process.Start(filename);
                        }
                        catch{
                        };
                    }
                }
            }
        }

        public ICommand MouseLDownCmd { get; }
        public ICommand MouseRDownCmd { get; }
        void MouseDownCmdExecute(MouseButtonEventArgs e)
        {
            // The position is relative to the element that raised the event, which is the same
            // space RotCenter and the drag offsets use.
            Point position = e.GetPosition(e.Source as IInputElement);

            (e.Source as UIElement)?.CaptureMouse();
            (e.Source as UIElement).Focus();
            if (e.LeftButton == MouseButtonState.Pressed) {
            } else if (e.RightButton == MouseButtonState.Pressed) { 
                // With Ctrl, a right click only moves the rotation pivot. Without Ctrl, a
                // right-button drag translates in MouseMoveCmdExecute.
                if(Keyboard.IsKeyDown(Key.LeftCtrl)||Keyboard.IsKeyDown(Key.RightCtrl)){
                    RotCenter=position;
                }
            }

            // Stored for both buttons, so the first move measures from the press point.
            lastPos=position;
        }

        public ICommand MouseUpCommand { get; }
        void MouseUpCmdExecute(MouseButtonEventArgs e)
        {
            (e.Source as UIElement)?.ReleaseMouseCapture();
            // Reset to (0,0) once the button is released.
            lastPos=new Point();
        }

        public ICommand MouseMoveCommand { get; }
        void MouseMoveCmdExecute(MouseEventArgs e)
        {
            // CanExecute is checked here as well, so a drag never moves the reference image and
            // never acts with nothing selected.
            if (!MouseMoveCommand.CanExecute(e))
                return;

            Point position = e.GetPosition(e.Source as IInputElement);

            if (e.LeftButton == MouseButtonState.Pressed) {
                // The angle swept around the pivot since the last move. Example: pivot (0,0), last
                // (10,0), now (0,10) gives π/2 - 0 = π/2.
                double angle =  Math.Atan2(position.Y-RotCenter.Y, position.X-RotCenter.X)
                             -  Math.Atan2(lastPos.Y-RotCenter.Y, lastPos.X-RotCenter.X);
                SelectedCeph.Ceph.Register=
                    XForm.Translate(RotCenter.X,RotCenter.Y,0)*
                        XForm.Rotate(0, 0, 1, angle)*
                        XForm.Translate(-RotCenter.X,-RotCenter.Y,0)*
                        SelectedCeph.Ceph.Register;
                UpdateCurves();
			}
			else if (e.RightButton == MouseButtonState.Pressed) {
                // A right drag moves the image by the mouse offset, in canvas units.
                Vector translate=position-lastPos;
                SelectedCeph.Ceph.Register=
                    XForm.Translate(translate.X,translate.Y,0)*
                    SelectedCeph.Ceph.Register;
                UpdateCurves();
			}

            // Updated after every move, so each move applies only its own increment.
            lastPos=position;
        }

        private void OnSelfChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CellSize":
                    {
                        double factor = 0.95;
                        // Fits the physical extent into the cell and leaves a 5% margin. Example:
                        // a cell of 800x600 with an extent of 200x250 gives min(4, 2.4) * 0.95 =
                        // 2.28.
                        MinZoom = factor * Math.Min(CellSize.Width / PhysicalSize.Width,
                                                    CellSize.Height / PhysicalSize.Height);
                        // MinZoom is set first, so the clamp in the ZoomFactor setter accepts this
                        // value. The resulting ZoomFactor change then updates LineThickness.
                        ZoomFactor = MinZoom;
                        break;
                    }
                case "ZoomFactor":
                    {
                        // Using the inverse of the zoom keeps the stroke width constant on screen;
                        // at zoom 2.28 it is about 0.439.
                        LineThickness = 1.0 / ZoomFactor;
                        break;
                    }
                case "RbMode":
                    {
                        // Structures receives the very items from the category list, so checkbox
                        // states persist when switching categories. An unlisted mode leaves the
                        // list empty and nothing is drawn.
                        Structures.Clear();

                        switch (RbMode)
                        {
                            case SaveStructureVM.RB.CranionRB:
                                foreach (DigitizeSetUpVM.StructureSeletedItem each in Craniofacial)
                                    Structures.Add(each);
                                break;
                            case SaveStructureVM.RB.MaxillaRB:
                                foreach (DigitizeSetUpVM.StructureSeletedItem each in Maxillary)
                                    Structures.Add(each);
                                break;
                            case SaveStructureVM.RB.MandiRB:
                                foreach (DigitizeSetUpVM.StructureSeletedItem each in Mandibular)
                                    Structures.Add(each);
                                break;
                            default:
                                break;
                        }

                        UpdateCurves();
                        break;
                    }
            }
        }
        void OnCephItemChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A colour change doesn't rebuild the curves; existing CurveData keeps its old
                // colour until the next rebuild.
                case "Color":
                    break;
                case "IsSelected":
                    {
                        UpdateCurves();
                        break;
                    }
            }
        }
       
        /// <summary>
        /// Places a tooth image on the template with one affine matrix, built from the
        /// transformation's scale, rotation and translation.
        /// </summary>
        void PDFTooth(ref PdfTemplate cephtemplate,Transformation data,Image img,double xshift,double yshift,double height,double pixelpermm)
        {
            img.ScaleToFit(100f, 100f);
            var imagetrans = new System.Drawing.Drawing2D.Matrix();
            imagetrans.Translate(-0.5f, -0.5f);
            // Converts pixels to PDF points: pixelpermm*10*2.54 is pixels per inch, and a point is
            // 1/72 inch. Example: 10 pixels per mm gives 254 pixels per inch, so each pixel is
            // 72/254 ≈ 0.283 points.
            double scalex=img.ScaledWidth*data.Scale.X*72 /(pixelpermm*10*2.54);
            double scaley=img.ScaledHeight*data.Scale.Y*72 /(pixelpermm*10*2.54);
            double transx=data.Translation.X * 72 /(pixelpermm*10*2.54)+xshift;
            double transy=data.Translation.Y * 72 /(pixelpermm*10*2.54);
            // Flips y onto PDF's upward axis before the caller's shift is added.
            transy=height-transy;
            transy+=yshift;

            // Each appended step applies after the previous one, giving the order centre,
            // scale, rotate, then place.
            imagetrans.Scale((float)scalex, (float)scaley, MatrixOrder.Append);
            // The angle is negated to match the flipped y axis.
            imagetrans.Rotate((float)-data.RotateAngle, MatrixOrder.Append);
            imagetrans.Translate((float)transx, (float)transy, MatrixOrder.Append);
            var m = imagetrans.Elements;
           
            // The six matrix elements are passed as a, b, c, d, e, f of the PDF image matrix.
            cephtemplate.AddImage(img, m[0], m[1], m[2], m[3], m[4], m[5]);
        }

        private void UpdateCurves()
        {
            // Curves are rebuilt from scratch on every change.
            Curves.Clear();
            // A structure is drawn only for selected images, and only if its name is checked in
            // Structures, using the first list entry with that name. Stroke width is divided by
            // pixel spacing so that curves in pixel units show at LineThickness once scaled to
            // physical units.
            foreach(CephItem each in CephImages)
                if(each.IsSelected)
                    foreach (KeyValuePair<String, StructureLine> str in each.Ceph.StructureLineDic)
                        if (Structures.Any(o => o.Item == str.Key) && Structures.First(o => o.Item == str.Key).IsSelected)
                            Curves.Add(new CurveData()
                            {
                                DataPt = str.Value.SamplePts,
                                Color = each.Color,
                                Offset = each.Ceph.Offset,
                                Angle = each.Ceph.RotAngle,
                                PixelSpacing = each.Ceph.PixelSpacing,
                                LineThickness = LineThickness / each.Ceph.PixelSpacing
                            });
                    
        }

		public override IMetaCommand2 GetCommand(params object[] parameter)
		{
            return NullCommand.Default;
		}

		public override void RunScript(string logEntry)
		{
        }

        void SetStructurecatagory(IDictionary<string, StructureLine> CurveGroup)
        {
            // Fixed structure names for each category. The maxillary and mandibular names also
            // appear in the craniofacial list, but each list gets its own item instances, so
            // checking a structure in one category leaves the others unchanged.
            String[] craniofacial=new String[]{"Sella","Basion","Roof of Orbit","Orbit" ,"Zygometic Ridge","Maxilla",
                                "Symphysis" ,"Mandible" ,"Internal Symphysis","Inferior Alveolar CanalS","Inferior Alveolar CanalI","Porion" ,"Pterygomaxillary",
                                "Nasion" ,"Profile Upper" ,"Profile Lower" ,"U1" ,"U6" ,"L1" ,"L6"};
            String[] maxillary=new String[]{"Orbit","Zygometic Ridge","Maxilla","U1","U6"};
            String[] mandibular=new String[]{"Symphysis" ,"Mandible" ,"Internal Symphysis","Inferior Alveolar CanalS","Inferior Alveolar CanalI","L1" ,"L6"};

            // Names not traced on the reference image are skipped. Each item starts checked, and
            // any toggle rebuilds the curves.
            foreach (String key in craniofacial)
                if (CurveGroup.ContainsKey(key))
                {
                    DigitizeSetUpVM.StructureSeletedItem item=new DigitizeSetUpVM.StructureSeletedItem(key, true);
                    item.PropertyChanged += OnSelItemChanged;
                    Craniofacial.Add(item);
                }
            foreach (String key in maxillary)
                if (CurveGroup.ContainsKey(key))
                {
                    DigitizeSetUpVM.StructureSeletedItem item=new DigitizeSetUpVM.StructureSeletedItem(key, true);
                    item.PropertyChanged += OnSelItemChanged;
                    Maxillary.Add(item);
                }
            foreach (String key in mandibular)
                if (CurveGroup.ContainsKey(key))
                {
                    DigitizeSetUpVM.StructureSeletedItem item=new DigitizeSetUpVM.StructureSeletedItem(key, true);
                    item.PropertyChanged += OnSelItemChanged;
                    Mandibular.Add(item);
                }
        }

        void OnSelItemChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateCurves();
        }

        iTextSharp.text.Image SwapColour(Bitmap bitmap,System.Windows.Media.Color newColor)
        {
            // The alpha of the requested colour is dropped, so every pixel that isn't fully
            // transparent becomes that colour, fully opaque.
            Color to=Color.FromArgb(newColor.R, newColor.G, newColor.B);
            // A new Bitmap starts fully transparent, so the source's transparent pixels stay
            // transparent.
            Bitmap cphbitmap=new Bitmap(bitmap.Width,bitmap.Height);
            for (int i = 0; i < bitmap.Width; i++)
                for (int j = 0; j < bitmap.Height; j++) {
                    if (bitmap.GetPixel(i, j).A > 0) {
                        cphbitmap.SetPixel(i, j, to);
                    }
                }
            // Returned as a PNG-encoded iTextSharp image.
            return Image.GetInstance(cphbitmap.ToBytes(ImageFormat.Png));
        }
    }
}
