/*
 * Builds the measurement display for one CephImage. The constructor copies the image's landmark
 * positions into the analysis record, computes the measurement values, collects the landmarks to
 * draw, lays out a scaled number line with a value marker for each result, and extends the
 * analysis axis lines before passing everything to SaveStructureVM. Afterwards the class listens
 * to its own PropertyChanged: setting CellSize derives MinZoom and ZoomFactor, and a change of
 * ZoomFactor or Thickness recomputes LineThickness as Thickness divided by zoom, so the stroke
 * width shrinks as the zoom grows.
 */
namespace BrileDor.Ceph.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using BrileDor.Ceph.Model;
    using BrileDor.Ceph.Model.Model;
    using BrileDor.Ceph.Properties;
    using BrileDor.Tools;

    public class ShowMeasurementVM : CommonBase
    {
        /// <summary>
        /// Analysis record taken from the image; the constructor updates its Resource and
        /// MeasurementResult dictionaries in place.
        /// </summary>
        public Record MethodObject;
        public double PixelSpacing { get; }
        public ObservableCollection<Measurement2> MeasurementDataForShow { get; set; }
        public System.Drawing.Bitmap CephImageForShow { get; set; }
        public SaveStructureVM Options { get; }

        private Size cellSize;
        public Size CellSize
        {
            get
            {
                return this.cellSize;
            }
            set
            {
                if (this.cellSize != value)
                {
                    this.cellSize = value;
                    NotifyPropertyChanged(nameof(ViewModel.ShowMeasurementVM.CellSize));
                }
            }
        }

        private double zoomFactor;
        /// <summary>
        /// Lower bound for ZoomFactor, which OnSelfChanged sets from CellSize.
        /// </summary>
        public double MinZoom { get; set; }
        public double ZoomFactor
        {
            get
            {
                return this.zoomFactor;
            }
            set
            {
                if (this.zoomFactor != value)
                {
                    // The check above compares the unclamped value, and any value below MinZoom is
                    // raised to MinZoom before it is stored.
                    this.zoomFactor = Math.Max(value, this.MinZoom);
                    NotifyPropertyChanged(nameof(ViewModel.ShowMeasurementVM.ZoomFactor));
                }
            }
        }

        private double thickness;
        public double Thickness
        {
            get
            {
                return thickness;
            }

            set
            {
                if (thickness != value)
                {
                    thickness = value;
                    NotifyPropertyChanged(nameof(ViewModel.ShowMeasurementVM.Thickness));
                }
            }
        }

        private Vector shift = new Vector(2.5, 2.5);
        /// <summary>
        /// Stroke width actually used for drawing; OnSelfChanged keeps it equal to Thickness /
        /// ZoomFactor.
        /// </summary>
        private double lineThickness = 0.05;
        public double LineThickness
        {
            get
            {
                return lineThickness;
            }

            set
            {
                if (lineThickness != value)
                {
                    lineThickness = value;
                    NotifyPropertyChanged(nameof(ViewModel.ShowMeasurementVM.LineThickness));
                }
            }
        }

        private List<List<Point>> LinePointsforPDF { get; set; } = new List<List<Point>>();
        /// <summary>
        /// Per-row drawing data filled by Dic2ObCollection2, one entry per displayed measurement in
        /// row order: tick x positions, tick labels and the x position of the value marker (0 when
        /// no marker is drawn).
        /// </summary>
        private List<List<double>> NumberLine { get; set; } = new List<List<double>>();
        private List<double> ValueLine { get; set; } = new List<double>();
        private List<List<TextMark>> MKList { get; set; } = new List<List<TextMark>>();
        /// <summary>
        /// Drawing copies of the image's landmarks followed by its calibration points, filled by
        /// AddPoints2DrawCollection.
        /// </summary>
        public ObservableCollection<Landmark> LMforDraw { get; set; } = new ObservableCollection<Landmark>();

        public ShowMeasurementVM(CephImage cephImage, PatientInfo pInfo)
        {
            // The handler is attached before any property is set, so the Thickness assignment at
            // the end of the constructor already runs through OnSelfChanged.
            this.PropertyChanged += this.OnSelfChanged;
            this.MethodObject = cephImage.Analysis;

            // The analysis record's landmarks receive the image's positions, matched by name, so
            // the calculations below work on this image. Names the record does not contain are
            // skipped, and a matching entry that is not a Landmark makes the cast throw.
            foreach (var x in cephImage.LandmarkPosition)
            {
                if (this.MethodObject.Resource.ContainsKey(x.Value.Name))
                {
                    ((Landmark)this.MethodObject.Resource[x.Value.Name]).Pos = x.Value.Pos;
                }
            }
            var landmarkPositions = cephImage.LandmarkPosition;
            this.PixelSpacing = cephImage.PixelSpacing;

            // Resource measurements are computed before MeasurementResult, so values that Ratio or
            // Relative entries read from other measurements can already be filled in.
            this.Calculations2();
            this.CalculateResult();

            this.AddPoints2DrawCollection(cephImage.LandmarkPosition, cephImage.CalibrationPosition);

            // Must run after the calculations, because it copies each result's computed Value into
            // the display rows.
            this.Dic2ObCollection2();
            this.CephImageForShow = cephImage.BitmapImage;
            var zeroP = new Point(0, 0);
            var IndicatorLine = new ObservableCollection<PointCollection>();
            // Each axis line with exactly two landmarks and two extension ratios is lengthened
            // past both ends by ratio times its length. Example: p1 (10,0), p2 (20,0), ratios 0.5
            // and 1 give distance 10, unit vector (1,0), and the extended points (5,0) and (30,0).
            // A landmark name missing from the image makes the indexer throw.
            foreach (var axisLine in cephImage.Analysis.MeasurementLines)
            {
                if (axisLine.ExtensionRatio.Count == 2 && axisLine.Landmarks.Count == 2)
                {
                    var p1 = landmarkPositions[axisLine.Landmarks[0].Name].Pos;
                    var p2 = landmarkPositions[axisLine.Landmarks[1].Name].Pos;
                    var v = p2 - p1;
                    var distance = v.Length;
                    v /= distance;
                    p1 -= axisLine.ExtensionRatio[0] * distance * v;
                    p2 += axisLine.ExtensionRatio[1] * distance * v;
                    PointCollection pointCollection = new PointCollection()
                    {
                        p1,p2
                    };
                    // A line is left out when either extended end lands exactly on the origin.
                    if (p1 != zeroP && p2 != zeroP)
                    {
                        IndicatorLine.Add(pointCollection);
                    }

                }
            }
            this.Options = new SaveStructureVM(cephImage.StructureLineDic, cephImage, cephImage.BitmapImage, cephImage.ToothXFormList, IndicatorLine, pInfo);

            // The stored thickness is restored; through OnSelfChanged this also sets LineThickness
            // and writes the value back to the settings.
            this.Thickness = Settings.Default.LineThickness;
        }
        private void CalculateResult()
        {
            // The loop runs over a copy of the keys, so it can write each result back into the
            // dictionary without enumerating that dictionary while it changes. A result that is
            // not a Measurement2 makes the cast throw.
            foreach (var measure in new List<string>(this.MethodObject.MeasurementResult.Keys))
            {
                this.MethodObject.MeasurementResult[measure] = maincalculation2((Measurement2)this.MethodObject.MeasurementResult[measure]);
            }
        }
        private void Calculations2()
        {
            // Only Resource entries that are Measurement2 are recomputed; landmarks, lines and
            // other units are left unchanged.
            foreach (var resource in new List<string>(this.MethodObject.Resource.Keys))
            {
                if (this.MethodObject.Resource[resource] is Measurement2)
                {
                    this.MethodObject.Resource[resource] = maincalculation2((Measurement2)this.MethodObject.Resource[resource]);
                }
            }
        }
        /// <summary>
        /// Computes a measurement's Value from its Dependencies, chosen by the Type string, and
        /// returns measurement with that Value set. For an unknown Type the Value is left as it
        /// was. The order of Dependencies sets the order of the arguments, extra dependencies are
        /// ignored, and too few make the list indexing throw.
        /// </summary>
        private Measurement2 maincalculation2(Measurement2 measurement)
        {
            var measure = measurement;
            var calculation = measurement.Type;
            switch (calculation)
            {
                case "AngleThreePoints":
                    List<Landmark> points = new List<Landmark>();
                    foreach (var x in measurement.Dependencies)
                    {
                        points.Add((Landmark)x);
                    }
                    measure.Value = MathFunctions.AngularMeasurement(points[0], points[1], points[2]);
                    break;
                case "AngleTwoLine":
                    List<Line> lines = new List<Line>();
                    foreach (var x in measurement.Dependencies)
                    {
                        lines.Add((Line)x);
                    }
                    measure.Value = MathFunctions.AngularMeasurement(lines[0], lines[1]);
                    break;
                case "DistanceTwoPoints":
                    List<Landmark> point2s = new List<Landmark>();
                    foreach (var x in measurement.Dependencies)
                    {
                        point2s.Add((Landmark)x);
                    }
                    // Lengths are converted from pixels by PixelSpacing times the record's
                    // OutputScale; with PixelSpacing 0.1 and OutputScale 1, a 50-pixel distance is
                    // passed the factor 0.1.
                    measure.Value = MathFunctions.DistanceMeasurement(point2s[0], point2s[1], this.PixelSpacing * this.MethodObject.OutputScale);
                    break;
                case "DistancePoint2Line":
                    // The landmark and the line are picked by type regardless of order; if one is
                    // missing, a default-constructed object is used in its place.
                    Landmark po = new Landmark();
                    Line li = new Line();
                    foreach (var x in measurement.Dependencies)
                    {
                        if (x is Landmark)
                        {
                            po = (Landmark)x;
                        }
                        else if (x is Line)
                        {
                            li = (Line)x;
                        }
                    }
                    measure.Value = MathFunctions.DistancePoint2Line(li, po, this.PixelSpacing * this.MethodObject.OutputScale);
                    break;
                case "Ratio":
                    // Reads the Value of other measurements, so those must already be computed
                    // when this entry is evaluated.
                    List<double> ratio = new List<double>();
                    foreach (var x in measurement.Dependencies)
                    {
                        ratio.Add(((Measurement2)x).Value);
                    }
                    measure.Value = MathFunctions.RatioDetermine(ratio[0], ratio[1]);
                    break;
                case "Relative":
                    List<double> relative = new List<double>();
                    foreach (var x in measurement.Dependencies)
                    {
                        relative.Add(((Measurement2)x).Value);
                    }
                    measure.Value = MathFunctions.RelativeMeasurement(relative[0], relative[1]);
                    break;
            }
            return measure;
        }

        #region MainMethods
        private void OnSelfChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property changes chain through this handler: CellSize sets ZoomFactor, whose change
            // then recomputes LineThickness.
            switch (e.PropertyName)
            {
                case (nameof(ViewModel.ShowMeasurementVM.CellSize)):
                    {
                        // MinZoom is 95% of the scale at which the image fits the cell. Example: a
                        // cell of 800×600 and an image of 2000×1000 give min(0.4, 0.6) = 0.4, so
                        // MinZoom is 0.38.
                        this.MinZoom = 0.95 * Math.Min(this.CellSize.Width / this.CephImageForShow.Width, this.CellSize.Height / this.CephImageForShow.Height);
                        this.ZoomFactor = this.MinZoom;
                    }
                    break;
                case (nameof(ViewModel.ShowMeasurementVM.ZoomFactor)):
                    {
                        this.LineThickness = this.Thickness / this.ZoomFactor;
                    }
                    break;
                case (nameof(ViewModel.ShowMeasurementVM.Thickness)):
                    {
                        this.LineThickness = this.Thickness / this.ZoomFactor;
                        // Each change of Thickness is saved to the user settings at once, so it
                        // carries over to the next ShowMeasurementVM.
                        Settings.Default.LineThickness = this.Thickness;
                        Settings.Default.Save();
                    }
                    break;
            }
        }
        /// <summary>
        /// Adds a new Landmark built from the name and position of each image landmark, then of
        /// each calibration point, to LMforDraw.
        /// </summary>
        private void AddPoints2DrawCollection(IDictionary<string, Landmark> Pos, IDictionary<string, Landmark> CalibratePoint)
        {
            foreach (var LM in Pos)
            {
                this.LMforDraw.Add(new Landmark(LM.Value.Name, LM.Value.Pos));
            }
            foreach (var LM in CalibratePoint)
            {
                this.LMforDraw.Add(new Landmark(LM.Value.Name, LM.Value.Pos));
            }
        }

        #region Dictionary2ObCollection
        /// <summary>
        /// Turns each result in MeasurementResult, grouped by GroupName, into a display row: a
        /// fresh Measurement2 carrying a number line, tick labels, a group outline and a value
        /// marker. Rows are numbered across all groups, and within a group the marker of each row
        /// is joined to the marker of the row before it.
        /// </summary>
        private void Dic2ObCollection2()
        {
            // Rows follow the group order from the LINQ grouping, and within a group they keep the
            // order of the dictionary's entries.
            IEnumerable<IGrouping<string, KeyValuePair<string, IUnit>>> groupedMeasureMent = from x in this.MethodObject.MeasurementResult
                                                                                             group x by ((Measurement2)x.Value).GroupName;

            this.MeasurementDataForShow = new ObservableCollection<Measurement2>();
            // Marker x offset of the previous row, used as the start of the next row's connecting
            // stroke.
            double measureVectorOffset = 0;
            int rowNum = 0;
            foreach (var group in groupedMeasureMent)
            {
                int total = group.Count();
                int i = 0;
                foreach (var item in group)
                {
                    List<double> pos = new List<double>();
                    List<TextMark> mK = new List<TextMark>();
                    var item1 = (Measurement2)item.Value;
                    Measurement2 nitem = new Measurement2(item1.Name, item1.Mean, item1.SD, item1.GroupName, item1.Value);
                    PathFigure path = new PathFigure();
                    PathFigure sdLine = new PathFigure();
                    
                    // The number line is 250 units wide with the mean at x = 125, and one SD spans
                    // 25 units, so the line covers ±5 SD. Example: SD 5 gives a scale of 5, so
                    // each tick step of 5 value units is 25 units apart.
                    double scale = 25 / item1.SD;
                    // Distance from the mean to the next multiple of 5. C#'s % keeps the sign of
                    // the dividend, so a negative mean gives a negative remainder, which is
                    // handled separately. Example: mean 82 gives remainder 2, so the first right
                    // tick is 3 × 5 = 15 units from the centre (x = 140, value 85).
                    double remainder = item1.Mean % 5;
                    double VarFinalPosition = 0;
                    if (remainder >= 0)
                    {
                        VarFinalPosition = (5 - remainder) * scale;
                    }
                    else if (remainder < 0)
                    {
                        VarFinalPosition = Math.Abs(remainder) * scale;
                    }

                    // Baseline from the left edge to the centre, a taller centre tick up to y = 0,
                    // then an unstroked move back to the baseline.
                    sdLine.StartPoint = new Point(0, 20);
                    sdLine.Segments.Add(new LineSegment(new Point(125, 20), true));
                    sdLine.Segments.Add(new LineSegment(new Point(125, 0), true));
                    sdLine.Segments.Add(new LineSegment(new Point(125, 20), false));

                    int k = 0;
                    bool FlagRight = false;
                    while (VarFinalPosition < 125)
                    {
                        // A tick 5 units or less from the centre is not drawn, so it cannot
                        // overlap the centre tick; FlagRight then forces a label on the next drawn
                        // tick.
                        if (VarFinalPosition > 5)
                        {
                            sdLine.Segments.Add(new LineSegment(new Point(125 + VarFinalPosition, 20), true));
                            sdLine.Segments.Add(new LineSegment(new Point(125 + VarFinalPosition, 15), true));
                            sdLine.Segments.Add(new LineSegment(new Point(125 + VarFinalPosition, 20), false));
                            // Every other tick gets a label, starting with the first, plus the
                            // tick after a skipped one.
                            if (k % 2 == 0 | FlagRight)
                            {
                                var meanValue = item1.Mean;
                                // For a mean that is an exact multiple of 5, the +0.1 makes
                                // Ceiling step to the next multiple, so that label matches its
                                // tick. Example: mean 80 gives ceil(80.1 / 5) = 17, so the label
                                // is 85, drawn 25 units right of the centre.
                                if (meanValue % 5 == 0) meanValue += 0.1;
                                var textValue = 5 * (Math.Ceiling(meanValue / 5) + k);
                                Point textPoint;
                                // Labels with three digits, or negative values of two digits, are
                                // moved further left to make room for the wider text.
                                if (textValue > 99 || textValue < -9)
                                {
                                    textPoint = new Point(125 + VarFinalPosition - 10, 0);
                                }
                                else
                                {
                                    textPoint = new Point(125 + VarFinalPosition - 5, 0);
                                }
                                var MK = new TextMark(textValue.ToString(), textPoint);
                                nitem.MarkList.Add(MK);
                                mK.Add(MK);
                            }
                            FlagRight = false;
                        }
                        else
                        {
                            FlagRight = true;
                        }
                        // Every tick position is recorded, including the skipped ones close to the
                        // centre.
                        pos.Add(125 + VarFinalPosition);
                        k++;
                        VarFinalPosition += 5 * scale;
                    }
                    // The baseline is finished out to the right edge, followed by an unstroked
                    // move back to the centre before the ticks on the left are drawn.
                    sdLine.Segments.Add(new LineSegment(new Point(250, 20), true));
                    sdLine.Segments.Add(new LineSegment(new Point(125, 20), false));

                    // The left side mirrors the right. Example: mean 80 gives remainder 0, so the
                    // first step is at distance 0 and is skipped, and the tick at 25 units is
                    // labelled floor(80.1 / 5) − 1 = 15, times 5, which is 75.
                    if (remainder < 0)
                    {
                        VarFinalPosition = (5 + remainder) * scale;
                    }
                    else if (remainder >= 0)
                    {
                        VarFinalPosition = Math.Abs(remainder) * scale;
                    }
                    k = 0;
                    FlagRight = false;
                    while (VarFinalPosition < 125)
                    {
                        if (VarFinalPosition > 5)
                        {
                            sdLine.Segments.Add(new LineSegment(new Point(125 - VarFinalPosition, 20), true));
                            sdLine.Segments.Add(new LineSegment(new Point(125 - VarFinalPosition, 15), true));
                            sdLine.Segments.Add(new LineSegment(new Point(125 - VarFinalPosition, 20), false));
                            if (k % 2 == 0 | FlagRight)
                            {
                                var meanValue = item1.Mean;
                                if (meanValue % 5 == 0) meanValue += 0.1;
                                var textValue = 5 * (Math.Floor(meanValue / 5) - k);
                                Point textPoint;
                                if (textValue > 99 || textValue < 0)
                                {
                                    textPoint = new Point(125 - VarFinalPosition - 10, 0);
                                }
                                else
                                {
                                    textPoint = new Point(125 - VarFinalPosition - 5, 0);
                                }

                                var MK = new TextMark(textValue.ToString(), textPoint);
                                nitem.MarkList.Add(MK);
                                mK.Add(MK);
                            }
                            FlagRight = false;
                        }
                        else
                        {
                            FlagRight = true;
                        }
                        pos.Add(125 - VarFinalPosition);
                        k++;
                        VarFinalPosition += 5 * scale;
                    }
                    this.NumberLine.Add(pos);
                    this.MKList.Add(mK);
                    // Deviation of the value from the mean in number-line units. Example: value
                    // 87, mean 82 and SD 5 give (87 − 82) × 5 = 25, so the marker sits at x = 150.
                    var valueVectorOffset = (item1.Value - item1.Mean) * scale;
                    // Outline of the row by its place in the group: the first row draws a peak,
                    // the last row closes the shape down to (125, 35), and middle rows draw only
                    // the two side strokes.
                    if(i == 0)
                    {
                        path.StartPoint = new Point(100, 20);
                        path.Segments.Add(new LineSegment(new Point(125, 0), true));
                        path.Segments.Add(new LineSegment(new Point(150, 20), true));
                    }
                    else if (i == total-1)
                    {
                        path.StartPoint = new Point(100, -5);
                        path.Segments.Add(new LineSegment(new Point(100, 20), true));
                        path.Segments.Add(new LineSegment(new Point(125, 35), true));
                        path.Segments.Add(new LineSegment(new Point(125, 35), true));
                        path.Segments.Add(new LineSegment(new Point(150, 20), true));
                        path.Segments.Add(new LineSegment(new Point(150, -5), true));
                    }
                    else
                    {
                        path.StartPoint = new Point(100, -5);
                        path.Segments.Add(new LineSegment(new Point(100, 20), true));
                        path.Segments.Add(new LineSegment(new Point(150, 20), false));
                        path.Segments.Add(new LineSegment(new Point(150, -5), true));
                    }
                    // A marker is drawn only for a nonzero value within ±5 SD; any other value
                    // records 0 and resets the previous offset, so the next row's stroke starts
                    // from the centre.
                    if (item1.Value != 0 && valueVectorOffset >= -125 && valueVectorOffset <= 125)
                    {
                        PathFigure path2 = new PathFigure();
                        if (i == 0)
                        {
                            path2.StartPoint = new Point(125, -5);
                            path2.Segments.Add(new LineSegment(new Point(125, 0), true));
                            path2.Segments.Add(new LineSegment(new Point(125 + valueVectorOffset, 20), true));
                        }
                        else if(i == total-1)
                        {
                            // Starts at the previous row's marker at the top of this row, so the
                            // markers of a group form one connected polyline, which the last row
                            // returns to the centre.
                            path2.StartPoint = new Point(125 + measureVectorOffset, -5);
                            path2.Segments.Add(new LineSegment(new Point(125 + valueVectorOffset, 20), true));
                            path2.Segments.Add(new LineSegment(new Point(125, 35), true));
                            path2.Segments.Add(new LineSegment(new Point(125, 40), true));
                        }
                        else
                        {
                            path2.StartPoint = new Point(125 + measureVectorOffset, -5);
                            path2.Segments.Add(new LineSegment(new Point(125 + valueVectorOffset, 20), true));
                        }
                        // rowNum always equals the current count of ValueLine, so this insert
                        // appends.
                        this.ValueLine.Insert(rowNum, 125 + valueVectorOffset);
                        measureVectorOffset = valueVectorOffset;
                        nitem.ValueLine.Figures.Add(path2);
                    }
                    else
                    {
                        measureVectorOffset = 0;
                        this.ValueLine.Insert(rowNum, 0);
                    }

                    nitem.SDLine.Figures.Add(path);
                    nitem.NumberLine.Figures.Add(sdLine);
                    this.MeasurementDataForShow.Add(nitem);
                    i++;
                    rowNum++;
                }
            }
        }
        #endregion
        #endregion
    }
}
