/*
 * Drives an interactive WPF view for placing points on one image. It loads the image from the file
 * named by a CephImage record and keeps an original and an inverted base copy for brightness,
 * contrast and inversion, and the mouse commands place either landmarks or two calibration points.
 * Each picked landmark exists once in LandmarksDic and is shared by reference with the ordered
 * Landmarks pick list and with the StructureLine objects, so moving it moves every line drawn
 * through it. After each placement DrawStructures builds any uninitialized structure curve whose
 * inputs are set, scaled by calibration pixels per physical unit, and refreshes the tooth overlay
 * transforms. The class listens to its own PropertyChanged to derive the zoom limit, marker sizes
 * and the adjusted image, and a position of exactly (0,0) means a point not yet placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AForge.Imaging.Filters;
using System.Drawing;
using System.Windows.Input;
using BrileDor.Tools;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.Helper;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections;
using BrileDor.Tools.Collections;
using BrileDor.Ceph.Model.Model;
using BrileDor.Tools.Commands;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using System.ComponentModel;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rectangle = System.Drawing.Rectangle;

namespace BrileDor.Ceph.ViewModel
{
    public class PickupLandMarkVM : CommonBase
    {

        /// <summary>
        /// (0,0) serves as the "not placed" marker throughout: new and cleared landmarks and
        /// calibration points are set to it, and DrawStructures skips any curve or tooth whose
        /// inputs still equal it. A point placed exactly at the image origin therefore counts as
        /// unset.
        /// </summary>
        private readonly Point ZeroPoint = new Point(0, 0);
        /// <summary>
        /// Structure lines keyed by structure name. DrawStructures reads StructureDic[name] for
        /// every name in the analysis's structure list before its switch, tooth names included, so
        /// each of those names needs an entry here.
        /// </summary>
        public IDictionary<string, StructureLine> StructureDic { get; } = new ObservableDictionary<string, StructureLine>();
        /// <summary>
        /// Every landmark known for the image, keyed by name. pointInsert fills it with newly built
        /// Landmark objects, and those same objects are the ones held in Landmarks and attached to
        /// structure lines, so a position written through any of them is seen by all.
        /// </summary>
        public IDictionary<string, Landmark> LandmarksDic { get; } = new ObservableDictionary<string, Landmark>();
        /// <summary>
        /// Ordered pick list built from the analysis's click list. SelectedLMIndex indexes into it,
        /// and the mouse handlers move Landmarks[SelectedLMIndex] and step forward one entry per
        /// left-button release.
        /// </summary>
        public IList<Landmark> Landmarks { get; } = new ObservableCollection<Landmark>();
        /// <summary>
        /// Curve control points whose names are not picked landmarks, keyed by name.
        /// AddLandmarkToLine reuses an existing entry of the same name, so lines that share a
        /// control-point name share one object. ClearLandmarksExecute empties it.
        /// </summary>
        public IDictionary<string, Landmark> AdditionalCtrPointforDraw { get; } = new ObservableDictionary<string, Landmark>();
        /// <summary>
        /// After the constructor runs it holds the two entries "Point 1" and "Point 2".
        /// DrawStructures measures the pixel distance between its first and last entries to get the
        /// drawing scale.
        /// </summary>
        public IDictionary<string, Landmark> CalibrationDic { get; } = new ObservableDictionary<string, Landmark>();
        /// <summary>
        /// Per-structure templates supplied by the caller. For most curves DrawStructures asks the
        /// template whether all of its essential landmarks are away from ZeroPoint before building
        /// the line.
        /// </summary>
        public IDictionary<string, StructureCurveTemplate> StructureCurveTemplate { get; }
        /// <summary>
        /// Hides structure lines by zeroing LineThickness rather than through a separate flag.
        /// Turning it off stores the current thickness in tempThickness and sets 0. Turning it on
        /// restores whatever the last off step stored. ZoomFactor changes also write LineThickness
        /// through OnSelfChanged, so whichever of the two writes last decides the value.
        /// </summary>
        public bool IsStructureLine
        {
            get { return isStructureLine; }
            set
            {
                if (isStructureLine != value)
                {
                    isStructureLine = value;
                    if (isStructureLine)
                    {
                        LineThickness = tempThickness;
                    }
                    else
                    {
                        tempThickness = lineThickness;
                        LineThickness = 0;
                    }
                    NotifyPropertyChanged("IsStructureLine");
                    NotifyPropertyChanged("LineThickness");
                }
            }
        }

        private bool manigfierEnable;
        public bool MagnifierEnable
        {
            get { return manigfierEnable; }
            set
            {
                if (manigfierEnable != value)
                {
                    manigfierEnable = value;
                    NotifyPropertyChanged("MagnifierEnable");
                }
            }
        }

        /// <summary>
        /// Starts at 0.25 and is changed only by the mouse-wheel command, in steps of 0.05, with no
        /// lower or upper bound applied in this class.
        /// </summary>
        private double magnifcationfactor = 0.25;
        public double MagnifcationFactor
        {
            get
            {
                return magnifcationfactor;
            }
            set
            {
                if (magnifcationfactor != value)
                {
                    magnifcationfactor = value;
                    NotifyPropertyChanged("MagnifcationFactor");
                }
            }
        }
        private double manigfierRadius = 100;
        public double ManigfierRadius
        {
            get { return manigfierRadius; }
            set
            {
                if (manigfierRadius != value)
                {
                    manigfierRadius = value;
                    NotifyPropertyChanged("ManigfierRadius");
                }
            }
        }

        /// <summary>
        /// Each tooth overlay pairs a TransformGroup with a Visibility. The overlay shows when the
        /// group's combined matrix is anything but identity and is hidden when it is identity.
        /// InitialXForm seeds each group with a zero ScaleTransform, whose matrix is not identity,
        /// so it sets Hidden directly instead of relying on this rule.
        /// </summary>
        private System.Windows.Media.TransformGroup u6xform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform U6XForm
        {
            get { return u6xform; }
            set
            {
                // Change is judged by reference, so assigning the same group object again raises
                // no notification even if its children have changed.
                if (u6xform != value)
                {
                    // The value must be a TransformGroup: the as-cast leaves the field null for
                    // any other Transform type, and reading Value on the next line then throws
                    // NullReferenceException.
                    u6xform = (value as TransformGroup);
                    if (u6xform.Value.IsIdentity == false)
                    {
                        U6Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        U6Visibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("U6Visibility");
                    NotifyPropertyChanged("U6XForm");
                }
            }
        }

        /// <summary>
        /// Written with its change notification by U6XForm's setter; InitialXForm and the U6 case
        /// in DrawStructures also assign it directly.
        /// </summary>
        public System.Windows.Visibility U6Visibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from the positions of landmarks U1 and U1r through the "U1" entry
        /// of the tooth transform list, with the same show/hide rule as U6XForm.
        /// </summary>
        private System.Windows.Media.TransformGroup u1xform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform U1XForm
        {
            get { return u1xform; }
            set
            {
                if (u1xform != value)
                {
                    u1xform = (value as TransformGroup);
                    if (u1xform.Value.IsIdentity == false)
                    {
                        U1Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        U1Visibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("U1Visibility");
                    NotifyPropertyChanged("U1XForm");
                }
            }
        }
        public System.Windows.Visibility U1Visibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks L6 and L6r through the "L6" tooth entry, with the
        /// same show/hide rule as U6XForm.
        /// </summary>
        private System.Windows.Media.TransformGroup l6xform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform L6XForm
        {
            get { return l6xform; }
            set
            {
                if (l6xform != value)
                {
                    l6xform = (value as TransformGroup);
                    if (l6xform.Value.IsIdentity == false)
                    {
                        L6Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        L6Visibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("L6Visibility");
                    NotifyPropertyChanged("L6XForm");
                }
            }
        }
        public System.Windows.Visibility L6Visibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks L1 and L1r through the "L1" tooth entry, with the
        /// same show/hide rule as U6XForm.
        /// </summary>
        private System.Windows.Media.TransformGroup l1xform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform L1XForm
        {
            get { return l1xform; }
            set
            {
                if (l1xform != value)
                {
                    l1xform = (value as TransformGroup);
                    if (l1xform.Value.IsIdentity == false)
                    {
                        L1Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        L1Visibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("L1Visibility");
                    NotifyPropertyChanged("L1XForm");
                }
            }
        }
        public System.Windows.Visibility L1Visibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks U1R and U1R_root through the "PA U1R" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pau1rxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAU1RXForm
        {
            get { return pau1rxform; }
            set
            {
                if (pau1rxform != value)
                {
                    pau1rxform = (value as TransformGroup);
                    if (pau1rxform.Value.IsIdentity == false)
                    {
                        PAU1RVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAU1RVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAU1RVisibility");
                    NotifyPropertyChanged("PAU1RXForm");
                }
            }
        }
        public System.Windows.Visibility PAU1RVisibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks U1L and U1L_root through the "PA U1L" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pau1lxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAU1LXForm
        {
            get { return pau1lxform; }
            set
            {
                if (pau1lxform != value)
                {
                    pau1lxform = (value as TransformGroup);
                    if (pau1lxform.Value.IsIdentity == false)
                    {
                        PAU1LVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAU1LVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAU1LVisibility");
                    NotifyPropertyChanged("PAU1LXForm");
                }
            }
        }
        public System.Windows.Visibility PAU1LVisibility { get; private set; }



        /// <summary>
        /// Set by DrawStructures from landmarks L1R and L1R_root through the "PA L1R" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pal1rxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAL1RXForm
        {
            get { return pal1rxform; }
            set
            {
                if (pal1rxform != value)
                {
                    pal1rxform = (value as TransformGroup);
                    if (pal1rxform.Value.IsIdentity == false)
                    {
                        PAL1RVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAL1RVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAL1RVisibility");
                    NotifyPropertyChanged("PAL1RXForm");
                }
            }
        }
        public System.Windows.Visibility PAL1RVisibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks L1L and L1L_root through the "PA L1L" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pal1lxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAL1LXForm
        {
            get { return pal1lxform; }
            set
            {
                if (pal1lxform != value)
                {
                    pal1lxform = (value as TransformGroup);
                    if (pal1lxform.Value.IsIdentity == false)
                    {
                        PAL1LVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAL1LVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAL1LVisibility");
                    NotifyPropertyChanged("PAL1LXForm");
                }
            }
        }
        public System.Windows.Visibility PAL1LVisibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks MP_U6R and MB_U6R through the "PA U6R" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pau6rxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAU6RXForm
        {
            get { return pau6rxform; }
            set
            {
                if (pau6rxform != value)
                {
                    pau6rxform = (value as TransformGroup);
                    if (pau6rxform.Value.IsIdentity == false)
                    {
                        PAU6RVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAU6RVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAU6RVisibility");
                    NotifyPropertyChanged("PAU6RXForm");
                }
            }
        }
        public System.Windows.Visibility PAU6RVisibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks MP_U6L and MB_U6L through the "PA U6L" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pau6lxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAU6LXForm
        {
            get { return pau6lxform; }
            set
            {
                if (pau6lxform != value)
                {
                    pau6lxform = (value as TransformGroup);
                    if (pau6lxform.Value.IsIdentity == false)
                    {
                        PAU6LVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAU6LVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAU6LVisibility");
                    NotifyPropertyChanged("PAU6LXForm");
                }
            }
        }
        public System.Windows.Visibility PAU6LVisibility { get; private set; }
        /// <summary>
        /// Set by DrawStructures from landmarks ML_L6R and MB_L6R through the "PA L6R" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pal6rxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAL6RXForm
        {
            get { return pal6rxform; }
            set
            {
                if (pal6rxform != value)
                {
                    pal6rxform = (value as TransformGroup);
                    if (pal6rxform.Value.IsIdentity == false)
                    {
                        PAL6RVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAL6RVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAL6RVisibility");
                    NotifyPropertyChanged("PAL6RXForm");
                }
            }
        }
        public System.Windows.Visibility PAL6RVisibility { get; private set; }

        /// <summary>
        /// Set by DrawStructures from landmarks ML_L6L and MB_L6L through the "PA L6L" tooth entry.
        /// </summary>
        private System.Windows.Media.TransformGroup pal6lxform = new System.Windows.Media.TransformGroup();
        public System.Windows.Media.Transform PAL6LXForm
        {
            get { return pal6lxform; }
            set
            {
                if (pal6lxform != value)
                {
                    pal6lxform = (value as TransformGroup);
                    if (pal6lxform.Value.IsIdentity == false)
                    {
                        PAL6LVisibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        PAL6LVisibility = System.Windows.Visibility.Hidden;
                    }
                    NotifyPropertyChanged("PAL6LVisibility");
                    NotifyPropertyChanged("PAL6LXForm");
                }
            }
        }
        public System.Windows.Visibility PAL6LVisibility { get; private set; }

        /// <summary>
        /// Landmark-placing mode. While it is set, mouse down, move and up all write the selected
        /// landmark. Mouse down checks it before CBChecked, so with both set a click places a
        /// landmark, not a calibration point.
        /// </summary>
        private bool _LMChecked;
        public bool LMChecked
        {
            get
            {
                return _LMChecked;
            }
            set
            {
                // No equality guard here, so every assignment raises a notification, even when the
                // value is unchanged.
                _LMChecked = value;
                NotifyPropertyChanged("LMChecked");
            }
        }

        /// <summary>
        /// Real-world length between the two calibration points. DrawStructures divides their pixel
        /// distance by it, so a value of 0 gives an infinite or NaN scale and stops all drawing.
        /// </summary>
        private double caliDistance;
        public double PhysicalDistance
        {
            get
            {
                return caliDistance;
            }
            set
            {
                if (caliDistance != value)
                {
                    caliDistance = value;
                    NotifyPropertyChanged("PhysicalDistance");
                }
            }
        }
        /// <summary>
        /// The calibration point that the next click in calibration mode moves. The SelectedCBIndex
        /// setter keeps it matched to that index.
        /// </summary>
        private Landmark selectedCBpoint;
        public Landmark SelectedCBpoint
        {
            get { return selectedCBpoint; }
            set
            {
                if (selectedCBpoint != value)
                {
                    selectedCBpoint = value;
                    NotifyPropertyChanged("SelectedCBpoint");
                }
            }
        }

        /// <summary>
        /// Calibration-placing mode. Only mouse down reacts to it, and only when LMChecked is
        /// false, so calibration points are placed by single clicks and never dragged.
        /// </summary>
        private bool _CBChecked;
        public bool CBChecked
        {
            get
            {
                return _CBChecked;
            }
            set
            {
                _CBChecked = value;
                NotifyPropertyChanged("CBChecked");
            }
        }
        /// <summary>
        /// Chooses which stored base image, original or inverted, the brightness and contrast
        /// rebuild starts from. The rebuild itself runs in OnSelfChanged when this notification
        /// fires.
        /// </summary>
        private bool invert;
        public bool Invert
        {
            get
            {
                return invert;
            }
            set
            {
                if (invert != value)
                {
                    invert = value;
                    NotifyPropertyChanged("Invert");
                }
            }
        }

        private Landmark _SelectedLMpoint;

        /// <summary>
        /// No range check in the setter. The mouse handlers increment it only while it is below the
        /// last index of Landmarks, and ClearLandmarksExecute resets it to 0.
        /// </summary>
        private int selLmIndex;
        public int SelectedLMIndex
        {
            get { return selLmIndex; }
            set
            {
                selLmIndex = value;
                NotifyPropertyChanged("SelectedLMIndex");
            }
        }

        /// <summary>
        /// Starts at -1 so that the constructor's assignment of 0 differs from the stored value,
        /// runs the setter and selects the first calibration point.
        /// </summary>
        private int selCbIndex = -1;
        public int SelectedCBIndex
        {
            get { return selCbIndex; }
            set
            {
                if (selCbIndex != value)
                {
                    // The guard above compares the raw value, so an out-of-range value still
                    // reaches this line. It is passed to Utilities.Clamp with bounds 0 and
                    // Count-1, and the result picks a key through ElementAt in the order that
                    // CalibrationDic.Keys yields.
                    value = (int)Utilities.Clamp(value, 0, CalibrationDic.Keys.Count - 1);
                    SelectedCBpoint = CalibrationDic[CalibrationDic.Keys.ElementAt(value)];
                    selCbIndex = value;
                    NotifyPropertyChanged("SelectedCBIndex");
                }
            }
        }

        /// <summary>
        /// Starts at 1 until the first CellSize change resets it.
        /// </summary>
        private double zoomFactor = 1;
        public double ZoomFactor
        {
            get { return zoomFactor; }
            set
            {
                if (zoomFactor != value)
                {
                    // The guard compares the requested value, but the stored value is raised to at
                    // least MinZoom: asking for 0.1 with MinZoom 0.45 stores 0.45. MinZoom is 0
                    // until CellSize is set, so before that only negative values are raised.
                    zoomFactor = Math.Max(value, MinZoom);
                    NotifyPropertyChanged("ZoomFactor");
                }
            }
        }
        /// <summary>
        /// Starts true, so the first IsStructureLine change is a switch-off that saves the current
        /// thickness.
        /// </summary>
        private bool isStructureLine = true;
        private System.Drawing.Bitmap _Image;
        private System.Drawing.Bitmap _CephImage;
        /// <summary>
        /// Base copies in 24-bit RGB, made once on the first CephImage assignment. Every
        /// brightness, contrast or invert rebuild clones one of them, so adjustments replace each
        /// other instead of stacking.
        /// </summary>
        private System.Drawing.Bitmap OriginalImage;
        private System.Drawing.Bitmap InvertedImage;
        private int brightnessValue;
        private int contrast;
        private Size cellSize;
        private double spotDiameter;
        private double lineThickness;
        /// <summary>
        /// Holds the thickness saved while IsStructureLine is off, and is restored when it is
        /// switched back on.
        /// </summary>
        private double tempThickness;
        /// <summary>
        /// False until CephImage has been assigned once. After that, CephImage assignments store
        /// the bitmap exactly as given, without resizing or rebuilding the base copies.
        /// </summary>
        private bool firsttime;
        /// <summary>
        /// Full bounds of the first image. Every later Clone call in this class uses it, so images
        /// cloned later must cover at least this area.
        /// </summary>
        private Rectangle rect;

        /// <summary>
        /// Size of the view area. Each change makes OnSelfChanged recompute MinZoom and reset
        /// ZoomFactor to it.
        /// </summary>
        public Size CellSize
        {
            get { return cellSize; }
            set
            {
                if (cellSize != value)
                {
                    cellSize = value;
                    NotifyPropertyChanged("CellSize");
                }
            }
        }
        /// <summary>
        /// Written by OnSelfChanged from CellSize and the image size. ZoomFactor never drops below
        /// it.
        /// </summary>
        public double MinZoom { get; set; }

        /// <summary>
        /// The first assignment passes the image through ResizeMyImage at factor 1, which keeps its
        /// dimensions but returns a new bitmap, then records its bounds and builds the original and
        /// inverted base copies. The constructor makes that first assignment before it subscribes
        /// OnSelfChanged. Later assignments come from the adjustment rebuild and InvertImageExecute
        /// and only replace the displayed bitmap.
        /// </summary>
        public Bitmap CephImage
        {
            get { return _CephImage; }
            set
            {
                _CephImage = value;
                if (firsttime == false)
                {
                    _CephImage = ResizeMyImage(_CephImage, 1);
                    rect = new Rectangle(0, 0, _CephImage.Width, _CephImage.Height);
                    OriginalImage = _CephImage.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    InvertedImage = _CephImage.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    // AForge's Invert turns each channel value into 255 minus that value. Applying
                    // it in place to the second clone gives the starting image for Invert mode.
                    Invert filter = new Invert();
                    filter.ApplyInPlace(InvertedImage);
                    firsttime = true;
                }
                NotifyPropertyChanged("CephImage");
            }
        }
        /// <summary>
        /// Passed straight to AForge's BrightnessCorrection during the rebuild in OnSelfChanged.
        /// The guard means the rebuild runs only when the value actually changes.
        /// </summary>
        public int BrightnessValue
        {
            get { return brightnessValue; }
            set
            {
                if (brightnessValue != value)
                {
                    brightnessValue = value;
                    NotifyPropertyChanged("BrightnessValue");
                }
            }
        }
        /// <summary>
        /// Passed to AForge's ContrastCorrection during the rebuild in OnSelfChanged. It is applied
        /// before brightness on the same clone.
        /// </summary>
        public int Contrast
        {
            get { return contrast; }
            set
            {
                if (contrast != value)
                {
                    contrast = value;
                    NotifyPropertyChanged("Contrast");
                }
            }
        }
        /// <summary>
        /// Derived in OnSelfChanged as ThumbDiameter divided by ZoomFactor; no code in this class
        /// sets it any other way.
        /// </summary>
        public double SpotDiameter
        {
            get { return spotDiameter; }
            set
            {
                if (spotDiameter != value)
                {
                    spotDiameter = value;
                    NotifyPropertyChanged("SpotDiameter");
                }
            }
        }
        /// <summary>
        /// Backed by the application settings and saved on every change, so the value carries over
        /// to later runs. The mouse handlers subtract half of it from the cursor position, and
        /// OnSelfChanged derives SpotDiameter from it.
        /// </summary>
        public float ThumbDiameter
        {
            get { return Properties.Settings.Default.ThumbDiameter; }
            set
            {
                if (Properties.Settings.Default.ThumbDiameter != value)
                {
                    Properties.Settings.Default.ThumbDiameter = value;
                    Properties.Settings.Default.Save();
                    NotifyPropertyChanged("ThumbDiameter");
                }
            }
        }
        /// <summary>
        /// Written by OnSelfChanged as the saved line-thickness setting divided by ZoomFactor, and
        /// by IsStructureLine as 0 or the saved value.
        /// </summary>
        public double LineThickness
        {
            get { return lineThickness; }
            set
            {
                if (lineThickness != value)
                {
                    lineThickness = value;
                    NotifyPropertyChanged("LineThickness");
                }
            }
        }

        /// <summary>
        /// The source record. It supplies the image file name, saved landmarks, calibration,
        /// structure lines, tooth transforms and analysis, and ClearLandmarksExecute calls back
        /// into it.
        /// </summary>
        public CephImage CephImageData { get; set; }

        /// <summary>
        /// The order of steps matters here. The commands come first. The image is set next, before
        /// OnSelfChanged is hooked, so its first assignment only builds the base copies. Then come
        /// landmarks, calibration, the selection of the first calibration point, the tooth
        /// transforms and the saved structure lines. A final DrawStructures pass builds whatever
        /// curves the saved positions already allow.
        /// </summary>
        public PickupLandMarkVM(CephImage cephImageInput, IDictionary<string, StructureCurveTemplate> template)
        {

            InvertImage = new RelayCommand(InvertImageExecute);
            // Each RelayCommand casts its parameter to the event-args type the view passes for
            // that gesture; a parameter of another type makes the cast throw InvalidCastException.
            MouseLeftDown = new RelayCommand(param => MouseLeftDownExecute((MouseButtonEventArgs)param));
            MouseLeftUpCmd = new RelayCommand(param => MouseLeftUpCmdExecute((MouseButtonEventArgs)param));
            MouseMoveCmd = new RelayCommand(e => MouseMoveCmdExecute((MouseEventArgs)e));
            ManigFierZoomCmd = new RelayCommand(param => ManigFierZoomExecute((MouseWheelEventArgs)param));
            ClearLandmarksCmd = new RelayCommand(ClearLandmarksExecute);

            // The bitmap read from the file is copied into a new Bitmap and the file-backed one is
            // disposed, so GDI+ does not keep the image file locked while this object is alive.
            using (var bitmap = new Bitmap(cephImageInput.Filename))
            {
                CephImage = new Bitmap(bitmap);
                bitmap.Dispose();
            }
            StructureCurveTemplate = template;
            PropertyChanged += OnSelfChanged;

            CephImageData = cephImageInput;
            // Saved landmarks are cloned here, and pointInsert then builds new Landmark objects
            // from those clones. Positions edited here therefore live in separate objects from
            // those in CephImageData.LandmarkPosition.
            var d = CephImageData.LandmarkPosition.ToDictionary(
                o => o.Key,
                o => o.Value.Clone() as Landmark);

            pointInsert(CephImageData.Analysis.ClickLandmark, d);
            // Goes through the guarded setter; a saved value of 0 leaves the scale unusable until
            // it is changed.
            PhysicalDistance = CephImageData.CalibrationParameter;

            // A calibration point missing from the saved data starts at ZeroPoint, so
            // CalibrationDic always ends up with both keys. The drawing scale stays unusable until
            // both points are placed apart.
            if (CephImageData.CalibrationPosition.ContainsKey("Point 1"))
            {
                CalibrationDic.Add("Point 1", new Landmark("Point 1", CephImageData.CalibrationPosition["Point 1"].Pos));
            }
            else
            {
                CalibrationDic.Add("Point 1", new Landmark("Point 1", ZeroPoint));
            }
            if (CephImageData.CalibrationPosition.ContainsKey("Point 2"))
            {
                CalibrationDic.Add("Point 2", new Landmark("Point 2", CephImageData.CalibrationPosition["Point 2"].Pos));
            }
            else
            {
                CalibrationDic.Add("Point 2", new Landmark("Point 2", ZeroPoint));
            }

            SelectedCBIndex = 0;
            // Must run before the first DrawStructures so that each tooth group has its hidden
            // starting state before any transform is computed.
            InitialXForm();
            // Rebuilds each saved structure line with its loop and force-renew flags. A line that
            // comes back with points is marked Initialized, so DrawStructures leaves it alone. A
            // line with no points stays uninitialized and its key is written to the console;
            // DrawStructures may generate it once its inputs are set.
            foreach (var pair in CephImageData.StructureLineDic)
            {

                StructureLine line = new StructureLine(pair.Key, pair.Value.IsLoop, pair.Value.IsForceRenew);
                StructureDic.Add(pair.Key, line);
                foreach (var pt in pair.Value.DataPts)
                {
                    // A saved point whose name matches a picked landmark is attached as that
                    // landmark object, and the saved point's own position is not used. Any other
                    // point becomes a shared extra control point with the saved position and
                    // visibility.
                    AddLandmarkToLine(line, pt, pt.Visible);
                }
                if ((pair.Value.DataPts as ICollection<Landmark>).Count > 0)
                {
                    line.Initialized = true;
                }
                else
                {
                    System.Console.WriteLine(pair.Key);
                }
            }

            // Uses the analysis's structure list, so only the curves and teeth that analysis names
            // are built or updated.
            DrawStructures(CephImageData.Analysis.Structures);
        }
        /// <summary>
        /// Attaches points by shared reference, not by copy. If a factory control point is named
        /// like a picked landmark, say "Me", the line receives LandmarksDic["Me"] itself and
        /// follows later drags of Me. A name outside LandmarksDic gets one extra control point per
        /// name: created with v the first time, and afterwards moved to pt.Pos while keeping its
        /// earlier visibility.
        /// </summary>
        private void AddLandmarkToLine(StructureLine line, Landmark pt, Visibility v = Visibility.Visible)
        {
            if (LandmarksDic.ContainsKey(pt.Name))
            {
                line.AddDataPt(LandmarksDic[pt.Name]);
            }
            else
            {
                if (!AdditionalCtrPointforDraw.ContainsKey(pt.Name))
                    AdditionalCtrPointforDraw[pt.Name] = new Landmark(pt.Name, pt.Pos, v);
                else
                    AdditionalCtrPointforDraw[pt.Name].Pos = pt.Pos;

                line.AddDataPt(AdditionalCtrPointforDraw[pt.Name]);
            }
        }
        /// <summary>
        /// Derives state from this object's own property changes. Because setters raise
        /// PropertyChanged, one change can cascade: CellSize sets ZoomFactor, whose own
        /// notification then resets SpotDiameter and LineThickness through the next case.
        /// </summary>
        private void OnSelfChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CellSize":
                    // Fits the image to 95% of the cell along its tighter side. Example: a 950x700
                    // cell and a 2000x1400 image give ratios 0.475 and 0.5, so MinZoom = 0.95 x
                    // 0.475 = 0.45125, and ZoomFactor is reset to exactly that value.
                    double _zoom = 0.95;
                    var s = CellSize.Width / CephImage.Width;
                    MinZoom = _zoom * Math.Min(s, CellSize.Height / CephImage.Height);
                    ZoomFactor = MinZoom;
                    break;

                case "ZoomFactor":
                    // Dividing by the zoom keeps the scaled size constant: ThumbDiameter 10 at
                    // zoom 0.5 gives SpotDiameter 20, and 20 x 0.5 is 10 again. LineThickness is
                    // derived from the saved setting in the same way, replacing any value that
                    // IsStructureLine set.
                    SpotDiameter = ThumbDiameter / ZoomFactor;
                    LineThickness = BrileDor.Ceph.Properties.Settings.Default.LineThickness / ZoomFactor;
                    break;

                case "ThumbDiameter":
                    // A thumb size change alone rescales the spot, using the current zoom.
                    SpotDiameter = ThumbDiameter / ZoomFactor;
                    break;
                case "Invert":
                case "BrightnessValue":
                case "Contrast":
                    // Each rebuild starts from a fresh clone of the inverted or original base,
                    // never from the current CephImage. Brightness and contrast therefore replace
                    // earlier values instead of adding to them, and an inversion made through the
                    // InvertImage command is dropped by the rebuild.
                    ContrastCorrection _contrast = new ContrastCorrection(Contrast);
                    BrightnessCorrection _bright = new BrightnessCorrection(BrightnessValue);
                    if (Invert == true)
                    {
                        _Image = InvertedImage.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    }
                    else
                    {
                        _Image = OriginalImage.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    }
                    _contrast.ApplyInPlace(_Image);
                    _bright.ApplyInPlace(_Image);
                    // firsttime is already true by now, so this assignment only swaps the
                    // displayed bitmap and raises its notification.
                    CephImage = _Image;
                    break;
            }
        }


        public ICommand ManigFierZoomCmd { get; }
        /// <summary>
        /// Each wheel event moves the factor by 0.05 in the wheel's direction: 0.25 becomes 0.30
        /// for a positive delta and 0.20 for a negative one. A zero delta changes nothing, and the
        /// size of the delta does not matter.
        /// </summary>
        private void ManigFierZoomExecute(MouseWheelEventArgs e)
        {
            if (e.Delta > 0) this.MagnifcationFactor += 0.05;
            if (e.Delta < 0) this.MagnifcationFactor -= 0.05;
        }
        public ICommand ClearLandmarksCmd { get; }
        /// <summary>
        /// Returns picking to its starting state. Positions go back to ZeroPoint rather than being
        /// removed, so LandmarksDic, Landmarks and their shared references stay intact. Lines lose
        /// their points and their Initialized flag, so DrawStructures will generate them again.
        /// Because the calibration points are reset as well, DrawStructures does nothing until both
        /// are placed again.
        /// </summary>
        private void ClearLandmarksExecute(object obj)
        {
            foreach (var point in LandmarksDic)
            {
                point.Value.Pos = ZeroPoint;
            }
            AdditionalCtrPointforDraw.Clear();
            foreach (var line in StructureDic.Values)
            {
                line.ClearDataPts();
                line.Initialized = false;
            }
            // Adds another zero ScaleTransform to each existing tooth group and marks each overlay
            // hidden.
            InitialXForm();
            CalibrationDic["Point 1"].Pos = ZeroPoint;
            CalibrationDic["Point 2"].Pos = ZeroPoint;
            // SelectedCBIndex reselects Point 1 only if it was not already 0. SelectedLMIndex
            // always notifies, so the view returns to the first landmark.
            SelectedCBIndex = 0;
            SelectedLMIndex = 0;
            // Clears the landmarks in the source record too, so the reset is not limited to this
            // object's copies.
            CephImageData.clearLandmark();
        }

        public ICommand InvertImage { get; }
        /// <summary>
        /// Inverts whatever is displayed now, in a new clone, and shows it. The Invert flag and the
        /// base images are left unchanged, so the next Invert, BrightnessValue or Contrast change
        /// rebuilds from the bases and this inversion is lost.
        /// </summary>
        private void InvertImageExecute(object obj)
        {
            Invert filter = new Invert();
            _Image = CephImage.Clone(rect, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            filter.ApplyInPlace(_Image);
            CephImage = _Image;
            // Raises a notification named after the method; no property of this class has that
            // name, and OnSelfChanged has no case for it.
            NotifyPropertyChanged("InvertImageExecute");
        }

        public ICommand MouseMoveCmd { get; }
        /// <summary>
        /// Drags the selected landmark while the left button is held in landmark mode. It redraws
        /// after each move, so tooth overlays follow the drag and still-uninitialized curves can
        /// appear during it. Calibration points are never dragged.
        /// </summary>
        private void MouseMoveCmdExecute(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (LMChecked == true)
                {
                    Point mousePos = e.GetPosition(e.Source as IInputElement);

                    // The stored position sits half a thumb diameter up and left of the cursor:
                    // with ThumbDiameter 10, a cursor at (200,150) stores (195,145). All three
                    // mouse handlers apply the same shift.
                    mousePos.X = mousePos.X - ThumbDiameter / 2;
                    mousePos.Y = mousePos.Y - ThumbDiameter / 2;
                    // SelectedLMIndex must lie inside Landmarks; with an empty pick list this
                    // indexer throws ArgumentOutOfRangeException.
                    Landmarks[SelectedLMIndex].Pos = mousePos;
                    DrawStructures(CephImageData.Analysis.Structures);
                }
            }
        }

        public ICommand MouseLeftDown { get; }
        /// <summary>
        /// Captures the mouse so that move and up events keep reaching this element during a drag
        /// even outside its bounds, and gives it keyboard focus.
        /// </summary>
        private void MouseLeftDownExecute(MouseButtonEventArgs e)
        {
            (e.Source as UIElement).CaptureMouse();
            (e.Source as UIElement).Focus();

            // Stays at (0,0) if neither mode is on, and then nothing is placed.
            Point mouseDownPos = new Point(0, 0);
            // Landmark mode takes priority and returns early. Calibration is considered only when
            // landmark mode is off.
            if (LMChecked == true)
            {
                mouseDownPos = e.GetPosition(e.Source as IInputElement);

                mouseDownPos.X = mouseDownPos.X - ThumbDiameter / 2;
                mouseDownPos.Y = mouseDownPos.Y - ThumbDiameter / 2;
                Landmarks[SelectedLMIndex].Pos = mouseDownPos;
                DrawStructures(CephImageData.Analysis.Structures);
                return;
            }
            // Moves the selected calibration point and then steps to the next one, so two clicks
            // place Point 1 and then Point 2. A further click moves Point 2 again, because the
            // index stays on the last entry.
            if (CBChecked == true)
            {
                mouseDownPos = e.GetPosition(e.Source as IInputElement);

                mouseDownPos.X = mouseDownPos.X - ThumbDiameter / 2;
                mouseDownPos.Y = mouseDownPos.Y - ThumbDiameter / 2;
                var name = SelectedCBpoint.Name;
                CalibrationDic[name].Pos = mouseDownPos;
                // SelectedCBpoint already refers to this object, so the setter sees the same
                // reference and raises nothing.
                SelectedCBpoint = CalibrationDic[name];
                // Redrawing here lets curves that were waiting for a usable scale build as soon as
                // the second point makes it non-zero. Curves that are already initialized keep the
                // scale they were built with.
                DrawStructures(CephImageData.Analysis.Structures);
                if (SelectedCBIndex < (CalibrationDic.Count - 1))
                {
                    SelectedCBIndex++;
                }
            }
        }

        public ICommand MouseLeftUpCmd { get; }
        /// <summary>
        /// Ends a click or drag by releasing capture, writing the final position, redrawing and
        /// moving the selection on. Because down, move and up all write the same landmark, one
        /// click places it at the release point and the next click works on the following landmark.
        /// </summary>
        private void MouseLeftUpCmdExecute(MouseButtonEventArgs e)
        {
            (e.Source as UIElement).ReleaseMouseCapture();

            if (LMChecked == true)
            {
                Point mouseUpPos = e.GetPosition(e.Source as IInputElement);

                mouseUpPos.X = mouseUpPos.X - ThumbDiameter / 2;
                mouseUpPos.Y = mouseUpPos.Y - ThumbDiameter / 2;
                Landmarks[SelectedLMIndex].Pos = mouseUpPos;
                // For the BELLAZA analysis, tooth points are stored under two names. Placing either
                // name moves its partner as well, so both spellings stay at the same position.
                if (CephImageData.Analysis.Name == "BELLAZA")
                {
                    aliasLandmark(Landmarks[SelectedLMIndex].Name, mouseUpPos);
                }
                DrawStructures(CephImageData.Analysis.Structures);

                // Checked before the increment. With 20 landmarks, releasing at index 19 shows the
                // message and leaves the index at 19, so later clicks keep moving the last
                // landmark. Releasing at index 18 just moves the index to 19.
                if (SelectedLMIndex == (Landmarks.Count - 1))
                {
                    MainWindowVM.DlgService.ShowMessageBox(StringHelper.ResouceString("landmarkSet"));
                }
                if (SelectedLMIndex < (Landmarks.Count - 1))
                {
                    SelectedLMIndex++;
                }
            }
        }
        /// <summary>
        /// Maps each of eight name pairs in both directions and writes the position to every
        /// Landmarks entry that has the partner name. A name with no partner leaves om empty and
        /// nothing moves. A partner that exists in LandmarksDic but is not in the pick list is not
        /// moved.
        /// </summary>
        private void aliasLandmark(string n, Point point)
        {

            string om = string.Empty;
            switch (n)
            {
                case "U1E":
                    om = "U1";
                    break;
                case "U1A":
                    om = "U1r";
                    break;
                case "L1E":
                    om = "L1";
                    break;
                case "L1A":
                    om = "L1r";
                    break;
                case "U6E":
                    om = "U6";
                    break;
                case "U6A":
                    om = "U6r";
                    break;
                case "L6E":
                    om = "L6";
                    break;
                case "L6A":
                    om = "L6r";
                    break;
                case "U1":
                    om = "U1E";
                    break;
                case "U1r":
                    om = "U1A";
                    break;
                case "L1":
                    om = "L1E";
                    break;
                case "L1r":
                    om = "L1A";
                    break;
                case "U6":
                    om = "U6E";
                    break;
                case "U6r":
                    om = "U6A";
                    break;
                case "L6":
                    om = "L6E";
                    break;
                case "L6r":
                    om = "L6A";
                    break;
            }
            if (om != string.Empty)
            {
                foreach (var p in Landmarks)
                {
                    if (p.Name == om)
                    {
                        p.Pos = point;
                    }
                }
            }

        }
        /// <summary>
        /// Puts every tooth overlay into its hidden starting state. Each group gets a
        /// ScaleTransform of (0,0), which collapses anything it draws to a single point, and its
        /// Visibility is set to Hidden directly instead of through the XForm setter.
        /// </summary>
        private void InitialXForm()
        {
            l1xform.Children.Add(new ScaleTransform(0, 0));
            L1Visibility = System.Windows.Visibility.Hidden;

            l6xform.Children.Add(new ScaleTransform(0, 0));
            L6Visibility = System.Windows.Visibility.Hidden;

            u1xform.Children.Add(new ScaleTransform(0, 0));
            U1Visibility = System.Windows.Visibility.Hidden;

            u6xform.Children.Add(new ScaleTransform(0, 0));
            U6Visibility = System.Windows.Visibility.Hidden;

            pau1rxform.Children.Add(new ScaleTransform(0, 0));
            PAU1RVisibility = System.Windows.Visibility.Hidden;


            pau1lxform.Children.Add(new ScaleTransform(0, 0));
            PAU1LVisibility = System.Windows.Visibility.Hidden;


            pal1rxform.Children.Add(new ScaleTransform(0, 0));
            PAL1RVisibility = System.Windows.Visibility.Hidden;


            pal1lxform.Children.Add(new ScaleTransform(0, 0));
            PAL1LVisibility = System.Windows.Visibility.Hidden;


            pau6rxform.Children.Add(new ScaleTransform(0, 0));
            PAU6RVisibility = System.Windows.Visibility.Hidden;


            pau6lxform.Children.Add(new ScaleTransform(0, 0));
            PAU6LVisibility = System.Windows.Visibility.Hidden;


            pal6rxform.Children.Add(new ScaleTransform(0, 0));
            PAL6RVisibility = System.Windows.Visibility.Hidden;


            pal6lxform.Children.Add(new ScaleTransform(0, 0));
            PAL6LVisibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Builds structure curves once and refreshes tooth overlays. An already initialized line
        /// is skipped, so a curve is generated from the positions at that moment and afterwards
        /// follows only the landmarks it shares by reference. A curve whose inputs are not set
        /// continues to the next name and is tried again on the next call. Tooth cases never set
        /// Initialized, so they run on every call, including every drag step.
        /// </summary>
        void DrawStructures(List<string> strNames)
        {

            // Gives pixels per physical unit: Point 1 at (100,100) and Point 2 at (100,300) are
            // 200 pixels apart, and with PhysicalDistance 10 the scalar is 20. Coincident points
            // give 0, and a PhysicalDistance of 0 gives infinity or NaN. Any of these ends the
            // call before the tooth overlays are updated as well.
            double scalar = (CalibrationDic.First().Value.Pos - CalibrationDic.Last().Value.Pos).Length / PhysicalDistance;
            if (double.IsNaN(scalar) || scalar == 0 || double.IsInfinity(scalar)) return;

            foreach (var name in strNames)
            {
                // Runs for tooth names as well as curves, so a tooth name whose entry is already
                // Initialized is skipped like a finished curve.
                if (StructureDic[name].Initialized == true) continue;
                switch (name)
                {
                    case "Sella":
                        {
                            // Sella is built from S, N and the scale. Its control points include
                            // S0B0, S8B8 and S6R0, which the Basion and Roof of Orbit cases read
                            // back.
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.SellaStructure(LandmarksDic["S"], LandmarksDic["N"], scalar).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Basion":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;

                            Point basionP1;
                            Point basionP2;

                            // When a Sella line exists, its stored S0B0 and S8B8 are used, so that
                            // line must already hold them; otherwise First throws
                            // InvalidOperationException. Without a Sella line, a temporary Sella
                            // curve is computed just for these two points and then discarded.
                            if (StructureDic.ContainsKey("Sella"))
                            {
                                basionP1 = StructureDic["Sella"].DataPts.First(o => o.Name == "S0B0").Pos;
                                basionP2 = StructureDic["Sella"].DataPts.First(o => o.Name == "S8B8").Pos;
                            }
                            else
                            {
                                var Sella = StructureCurveFactory.SellaStructure(LandmarksDic["S"], LandmarksDic["N"], scalar);
                                basionP1 = Sella.ControlPoints.First(o => o.Name == "S0B0").Pos;
                                basionP2 = Sella.ControlPoints.First(o => o.Name == "S8B8").Pos;
                            }

                            // Basion combines Ba with the two Sella points and the scale, and its
                            // control points include B9R4, which Roof of Orbit reads.
                            var data = StructureCurveFactory.BasionStructure(LandmarksDic["Ba"], basionP1, basionP2, scalar).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Roof of Orbit":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;

                            Point roofOrbitalP;
                            if (StructureDic.ContainsKey("Sella"))
                            {
                                // The S6R0 point comes from the stored Sella line when one exists,
                                // or else from a freshly computed Sella curve.
                                roofOrbitalP = StructureDic["Sella"].DataPts.First(o => o.Name == "S6R0").Pos;
                            }
                            else
                            {
                                roofOrbitalP = StructureCurveFactory.SellaStructure(LandmarksDic["S"], LandmarksDic["N"], scalar).ControlPoints.First(o => o.Name == "S6R0").Pos;
                            }

                            Point basionP3;
                            if (StructureDic.ContainsKey("Basion"))
                            {
                                basionP3 = StructureDic["Basion"].DataPts.First(o => o.Name == "B9R4").Pos;
                            }
                            else
                            {
                                // Without a Basion line, B9R4 is recomputed from a Basion curve,
                                // which in turn needs S0B0 and S8B8 from the stored Sella line or
                                // from a temporary Sella curve.
                                Point s0b0, s8b8;
                                if (StructureDic.ContainsKey("Sella"))
                                {
                                    s0b0 = StructureDic["Sella"].DataPts.First(o => o.Name == "S0B0").Pos;
                                    s8b8 = StructureDic["Sella"].DataPts.First(o => o.Name == "S8B8").Pos;
                                }
                                else
                                {
                                    var sella = StructureCurveFactory.SellaStructure(LandmarksDic["S"], LandmarksDic["N"], scalar);
                                    s0b0 = sella.ControlPoints.First(o => o.Name == "S0B0").Pos;
                                    s8b8 = sella.ControlPoints.First(o => o.Name == "S8B8").Pos;
                                }

                                basionP3 = StructureCurveFactory.BasionStructure(LandmarksDic["Ba"], s0b0, s8b8, scalar).ControlPoints.First(o => o.Name == "B9R4").Pos;
                            }

                            // The offset from Basion's B9R4 to Sella's S6R0 goes to the Roof of
                            // Orbit factory together with the Clinoidale, Roof of Orbit and
                            // Supraorbital landmarks and the scale.
                            Vector translateVector = roofOrbitalP - basionP3;

                            var data = StructureCurveFactory.RoofofOrbitStructure(LandmarksDic["Clinoidale"], LandmarksDic["Roof of Orbit"], LandmarksDic["Supraorbital"], translateVector, scalar).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Maxilla":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            // Maxilla, Orbit and Zygometic Ridge, like Sella and Basion, also
                            // receive the calibration scale along with their landmarks.
                            var data = StructureCurveFactory.MaxillaStructure(LandmarksDic["A"], LandmarksDic["ANS"], LandmarksDic["PNS"], LandmarksDic["U1 Labial"], LandmarksDic["U1 Lingual"], scalar).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Orbit":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.OrbitStructure(LandmarksDic["Or"], LandmarksDic["Po"], scalar).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Zygometic Ridge":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.ZygometicRidgeStructure(LandmarksDic["Or"], LandmarksDic["KR"], LandmarksDic["Temporale"], LandmarksDic["Po"], scalar).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Mandible":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            // From Mandible down to Profile Upper, the factories receive landmarks
                            // only and no calibration scale.
                            var data = StructureCurveFactory.MandibleStructure(LandmarksDic["Me"], LandmarksDic["Go"], LandmarksDic["Ramus"], LandmarksDic["Mid Ramus"], LandmarksDic["Sigmoid"], LandmarksDic["Ar"], LandmarksDic["Condylion"]).ControlPoints;
                            foreach (var pt in data)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Symphysis":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            // Symphysis uses eight landmarks, including both L1 tooth points L1
                            // and L1r that the L1 overlay also uses.
                            var data = StructureCurveFactory.SymphysisStructure(LandmarksDic["B"], LandmarksDic["Pog"], LandmarksDic["Gn"], LandmarksDic["Me"], LandmarksDic["L1 Labial"], LandmarksDic["L1 Lingual"], LandmarksDic["L1"], LandmarksDic["L1r"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Internal Symphysis":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.InternalSymphysisStructure(LandmarksDic["Internal Symphysis Superior"], LandmarksDic["Internal Symphysis Inferior"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Inferior Alveolar CanalS":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.InferiorAlveolarCanalSStructure(LandmarksDic["IA, Superior Posterior"], LandmarksDic["IA, Superior Anterior"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Inferior Alveolar CanalI":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.InferiorAlveolarCanalIStructure(LandmarksDic["IA, Inferior Posterior"], LandmarksDic["IA, Inferior Anterior"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Porion":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.PorionStructure(LandmarksDic["Po"], LandmarksDic["Or"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Pterygomaxillary":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.PterygomaxillaryStructure(LandmarksDic["PT Point"], LandmarksDic["PNS"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Nasion":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            var data = StructureCurveFactory.NasionStructure(LandmarksDic["N"], LandmarksDic["n1"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Profile Upper":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            // The only factory that receives the displayed bitmap. It gets
                            // CephImage as it is at this moment, with any brightness, contrast or
                            // inversion already applied.
                            var data = StructureCurveFactory.ProfileUpperStructure(LandmarksDic["gla"], LandmarksDic["n_"],
                                LandmarksDic["n1"], LandmarksDic["Prn"], LandmarksDic["sn"],
                                LandmarksDic["a_"], LandmarksDic["ul"], LandmarksDic["ss"], this.CephImage);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Profile Lower":
                        {
                            if (!StructureCurveTemplate[name].IsAllEssentialSet(LandmarksDic, ZeroPoint)) continue;
                            // Profile Lower goes back to using the calibration scale, together
                            // with seven soft-profile landmarks.
                            var data = StructureCurveFactory.ProfileLowerStructure(LandmarksDic["ls"], LandmarksDic["ll"], LandmarksDic["b_"],
                                 LandmarksDic["pog_"], LandmarksDic["gn_"], LandmarksDic["me_"], LandmarksDic["Throat Point"], scalar);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Z Plane":
                        {
                            // The plane and curve cases from here on check their landmarks against
                            // ZeroPoint directly instead of asking a template, so they need no
                            // StructureCurveTemplate entry. Plane points are attached with Hidden,
                            // which applies when they become new extra control points.
                            if (LandmarksDic["ZL"].Pos == ZeroPoint || LandmarksDic["ZR"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAPlaneStructure(LandmarksDic["ZL"], LandmarksDic["ZR"], "ZPlane");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt, Visibility.Hidden);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "J Plane":
                        {
                            if (LandmarksDic["JL"].Pos == ZeroPoint || LandmarksDic["JR"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAPlaneStructure(LandmarksDic["JL"], LandmarksDic["JR"], "JPlane");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt, Visibility.Hidden);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "JCurve R1":
                        {
                            // The J and Z curves each hang off a single side landmark. R1/L1 and
                            // R2/L2 use two different factory curves for the same JR or JL point.
                            if (LandmarksDic["JR"].Pos == ZeroPoint)
                                continue;
                            var data = StructureCurveFactory.PAJCurve1Structure(LandmarksDic["JR"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "JCurve L1":
                        {
                            if (LandmarksDic["JL"].Pos == ZeroPoint)
                                continue;
                            var data = StructureCurveFactory.PAJCurve1Structure(LandmarksDic["JL"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "JCurve R2":
                        {
                            if (LandmarksDic["JR"].Pos == ZeroPoint)
                                continue;
                            var data = StructureCurveFactory.PAJCurve2Structure(LandmarksDic["JR"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "JCurve L2":
                        {
                            if (LandmarksDic["JL"].Pos == ZeroPoint)
                                continue;
                            var data = StructureCurveFactory.PAJCurve2Structure(LandmarksDic["JL"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "ZCurve R":
                        {
                            if (LandmarksDic["ZR"].Pos == ZeroPoint)
                                continue;
                            var data = StructureCurveFactory.PAZCurveStructure(LandmarksDic["ZR"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "ZCurve L":
                        {
                            if (LandmarksDic["ZL"].Pos == ZeroPoint)
                                continue;
                            var data = StructureCurveFactory.PAZCurveStructure(LandmarksDic["ZL"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "O Plane":
                        {
                            if (LandmarksDic["U6R"].Pos == ZeroPoint || LandmarksDic["U6L"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAPlaneStructure(LandmarksDic["U6R"], LandmarksDic["U6L"], "OPlane");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt, Visibility.Hidden);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Ag Plane":
                        {
                            if (LandmarksDic["AGR"].Pos == ZeroPoint || LandmarksDic["AGL"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAPlaneStructure(LandmarksDic["AGR"], LandmarksDic["AGL"], "AgPlane");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt, Visibility.Hidden);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Mid Plane":
                        {
                            // The mid plane needs Cg, ANS and Me, and its points are attached
                            // hidden like those of the other planes.
                            if (LandmarksDic["Cg"].Pos == ZeroPoint || LandmarksDic["ANS"].Pos == ZeroPoint || LandmarksDic["Me"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAMidPlaneStructure(LandmarksDic["Cg"], LandmarksDic["ANS"], LandmarksDic["Me"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt, Visibility.Hidden);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Jaw Contour":
                        {
                            // The jaw contour runs through five landmarks, JR, AGR, Me, AGL and
                            // JL, and is drawn only when all five are placed.
                            if (LandmarksDic["AGR"].Pos == ZeroPoint || LandmarksDic["Me"].Pos == ZeroPoint || LandmarksDic["AGL"].Pos == ZeroPoint || LandmarksDic["JR"].Pos == ZeroPoint || LandmarksDic["JL"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAJawContourStructure(LandmarksDic["JR"], LandmarksDic["AGR"], LandmarksDic["Me"], LandmarksDic["AGL"], LandmarksDic["JL"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Face Contour R":
                        {
                            // Me must also be placed before this contour is built, although only
                            // JR, AGR and ZR are passed to the factory; the left side below
                            // follows the same rule.
                            if (LandmarksDic["AGR"].Pos == ZeroPoint || LandmarksDic["JR"].Pos == ZeroPoint || LandmarksDic["ZR"].Pos == ZeroPoint || LandmarksDic["Me"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAFaceContourStructure(LandmarksDic["JR"], LandmarksDic["AGR"], LandmarksDic["ZR"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Face Contour L":
                        {
                            if (LandmarksDic["AGL"].Pos == ZeroPoint || LandmarksDic["JL"].Pos == ZeroPoint || LandmarksDic["ZL"].Pos == ZeroPoint || LandmarksDic["Me"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAFaceContourStructure(LandmarksDic["JL"], LandmarksDic["AGL"], LandmarksDic["ZL"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Periorbital R":
                        {
                            if (LandmarksDic["ZR"].Pos == ZeroPoint || LandmarksDic["OrR"].Pos == ZeroPoint) continue;
                            // Each periorbital curve pairs the side's Z landmark with that side's
                            // Or landmark.
                            var data = StructureCurveFactory.PAPeriorbitalStructure(LandmarksDic["ZR"], LandmarksDic["OrR"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Periorbital L":
                        {
                            if (LandmarksDic["ZL"].Pos == ZeroPoint || LandmarksDic["OrL"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAPeriorbitalStructure(LandmarksDic["ZL"], LandmarksDic["OrL"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "CgDiamond":
                        {
                            if (LandmarksDic["Cg"].Pos == ZeroPoint || LandmarksDic["ANS"].Pos == ZeroPoint) continue;
                            // The Cg diamond and both nose contours are built from the same two
                            // landmarks, Cg and ANS.
                            var data = StructureCurveFactory.PACgDiamondStructure(LandmarksDic["Cg"], LandmarksDic["ANS"]);
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Chin Midpoint1":
                        {
                            if (LandmarksDic["Chin midpoint"].Pos == ZeroPoint) continue;
                            // Both chin cases use the same landmark and differ only in the variant
                            // string passed to the factory.
                            var data = StructureCurveFactory.PAMidChinStructure(LandmarksDic["Chin midpoint"], "1");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Chin Midpoint2":
                        {
                            if (LandmarksDic["Chin midpoint"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PAMidChinStructure(LandmarksDic["Chin midpoint"], "2");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Nose Contour R":
                        {
                            if (LandmarksDic["Cg"].Pos == ZeroPoint || LandmarksDic["ANS"].Pos == ZeroPoint) continue;
                            // The two nose contours differ only in the side string, "R" or "L",
                            // passed to the factory.
                            var data = StructureCurveFactory.PANoseContourStructure(LandmarksDic["Cg"], LandmarksDic["ANS"], "R");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;
                    case "Nose Contour L":
                        {
                            if (LandmarksDic["Cg"].Pos == ZeroPoint || LandmarksDic["ANS"].Pos == ZeroPoint) continue;
                            var data = StructureCurveFactory.PANoseContourStructure(LandmarksDic["Cg"], LandmarksDic["ANS"], "L");
                            foreach (var pt in data.ControlPoints)
                            {
                                AddLandmarkToLine(StructureDic[name], pt);
                            }
                            StructureDic[name].Initialized = true;
                        }
                        break;

                    // Two structure names drive each of the four tooth overlays. The transform
                    // comes from the tooth entry's UpdateXForm given the two landmark positions,
                    // and it is assigned through the XForm setter, which shows or hides the
                    // overlay from its matrix.
                    case "U1":
                    case "Tooth U1":
                        if (LandmarksDic["U1"].Pos != ZeroPoint && LandmarksDic["U1r"].Pos != ZeroPoint)
                        {
                            U1XForm = CephImageData.ToothXFormList["U1"].UpdateXForm(LandmarksDic["U1"].Pos, LandmarksDic["U1r"].Pos);
                        }
                        break;
                    case "L1":
                    case "Tooth L1":
                        if (LandmarksDic["L1"].Pos != ZeroPoint && LandmarksDic["L1r"].Pos != ZeroPoint)
                        {
                            L1XForm = CephImageData.ToothXFormList["L1"].UpdateXForm(LandmarksDic["L1"].Pos, LandmarksDic["L1r"].Pos);
                        }
                        break;
                    case "L6":
                    case "Tooth L6":
                        if (LandmarksDic["L6"].Pos != ZeroPoint && LandmarksDic["L6r"].Pos != ZeroPoint)
                        {
                            L6XForm = CephImageData.ToothXFormList["L6"].UpdateXForm(LandmarksDic["L6"].Pos, LandmarksDic["L6r"].Pos);
                        }
                        break;
                    case "U6":
                    case "Tooth U6":
                        if (LandmarksDic["U6"].Pos != ZeroPoint && LandmarksDic["U6r"].Pos != ZeroPoint)
                        {
                            U6XForm = CephImageData.ToothXFormList["U6"].UpdateXForm(LandmarksDic["U6"].Pos, LandmarksDic["U6r"].Pos);
                            // U6 alone forces Visible after the setter, whatever the setter chose
                            // from the transform's matrix.
                            U6Visibility = Visibility.Visible;
                        }
                        break;
                    // The PA tooth cases each answer to a single name and take their landmark
                    // pairs from names ending in _root, or from the MP, ML and MB names for the
                    // molars.
                    case "PA U1R":
                        if (LandmarksDic["U1R"].Pos != ZeroPoint && LandmarksDic["U1R_root"].Pos != ZeroPoint)
                        {
                            PAU1RXForm = CephImageData.ToothXFormList["PA U1R"].UpdateXForm(LandmarksDic["U1R"].Pos, LandmarksDic["U1R_root"].Pos);
                        }
                        break;
                    case "PA U1L":
                        if (LandmarksDic["U1L"].Pos != ZeroPoint && LandmarksDic["U1L_root"].Pos != ZeroPoint)
                        {
                            PAU1LXForm = CephImageData.ToothXFormList["PA U1L"].UpdateXForm(LandmarksDic["U1L"].Pos, LandmarksDic["U1L_root"].Pos);
                        }
                        break;
                    case "PA L1R":
                        if (LandmarksDic["L1R"].Pos != ZeroPoint && LandmarksDic["L1R_root"].Pos != ZeroPoint)
                        {
                            PAL1RXForm = CephImageData.ToothXFormList["PA L1R"].UpdateXForm(LandmarksDic["L1R"].Pos, LandmarksDic["L1R_root"].Pos);
                        }
                        break;
                    case "PA L1L":
                        if (LandmarksDic["L1L"].Pos != ZeroPoint && LandmarksDic["L1L_root"].Pos != ZeroPoint)
                        {
                            PAL1LXForm = CephImageData.ToothXFormList["PA L1L"].UpdateXForm(LandmarksDic["L1L"].Pos, LandmarksDic["L1L_root"].Pos);
                        }
                        break;
                    case "PA U6R":
                        if (LandmarksDic["MP_U6R"].Pos != ZeroPoint && LandmarksDic["MB_U6R"].Pos != ZeroPoint)
                        {
                            PAU6RXForm = CephImageData.ToothXFormList["PA U6R"].UpdateXForm(LandmarksDic["MP_U6R"].Pos, LandmarksDic["MB_U6R"].Pos);
                        }
                        break;
                    case "PA U6L":
                        if (LandmarksDic["MP_U6L"].Pos != ZeroPoint && LandmarksDic["MB_U6L"].Pos != ZeroPoint)
                        {
                            PAU6LXForm = CephImageData.ToothXFormList["PA U6L"].UpdateXForm(LandmarksDic["MP_U6L"].Pos, LandmarksDic["MB_U6L"].Pos);
                        }
                        break;
                    case "PA L6R":
                        if (LandmarksDic["ML_L6R"].Pos != ZeroPoint && LandmarksDic["MB_L6R"].Pos != ZeroPoint)
                        {
                            PAL6RXForm = CephImageData.ToothXFormList["PA L6R"].UpdateXForm(LandmarksDic["ML_L6R"].Pos, LandmarksDic["MB_L6R"].Pos);
                        }
                        break;
                    case "PA L6L":
                        if (LandmarksDic["ML_L6L"].Pos != ZeroPoint && LandmarksDic["MB_L6L"].Pos != ZeroPoint)
                        {
                            PAL6LXForm = CephImageData.ToothXFormList["PA L6L"].UpdateXForm(LandmarksDic["ML_L6L"].Pos, LandmarksDic["MB_L6L"].Pos);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// First copies every source landmark into LandmarksDic as a new Landmark with the same
        /// name, type and position, keyed like the source. Then it builds the pick list in the
        /// order of required. A name already present is added as that same object. A missing name
        /// is created at ZeroPoint and added to both collections. A name repeated in required
        /// appears twice in Landmarks as one shared object.
        /// </summary>
        private void pointInsert(List<Landmark> required, Dictionary<string, Landmark> lmsource)
        {

            foreach (var pair in lmsource)
            {
                var pt = new Landmark(pair.Value.Name, pair.Value.Type) { Pos = pair.Value.Pos };
                LandmarksDic.Add(pair.Key, pt);
            }

            foreach (var pt in required)
            {
                if (LandmarksDic.ContainsKey(pt.Name)) Landmarks.Add(LandmarksDic[pt.Name]);
                else
                {
                    LandmarksDic[pt.Name] = new Landmark(pt.Name, ZeroPoint);
                    Landmarks.Add(LandmarksDic[pt.Name]);
                }
            }
        }

        /// <summary>
        /// Scales by an integer divisor while keeping the aspect ratio. Example: 2000x1500 with
        /// scalefactor 2 gives height 750, ratio 0.5 and width 1000. With 1, as CephImage uses it,
        /// the size is unchanged but AForge returns a new bitmap. Integer division rounds the
        /// height down, and a scalefactor of 0 throws DivideByZeroException.
        /// </summary>
        Bitmap ResizeMyImage(Bitmap Source, int scalefactor)
        {

            int height = Source.Height / scalefactor;
            float v = (float)height / Source.Height;
            int width = (int)(Source.Width * v);


            AForge.Imaging.Filters.ResizeBilinear filter = new AForge.Imaging.Filters.ResizeBilinear(width, height);
            return filter.Apply(Source);

        }
    }
}
