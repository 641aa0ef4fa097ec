/*
 * Holds the state of one loaded image: file name, phase, scan date, calibration points, pixel
 * spacing, registration transform, landmarks, structure lines and per-tooth transformations.
 * AddImageBool is kept in step by both the Filename and ImagePhase setters. Pixel spacing is
 * recomputed from the two calibration landmarks whenever CalibrationParameter changes or a
 * calibration landmark raises "Pos". LoadDatas must run after ScanAge and PatientGender are set,
 * because it passes them to the Record it builds, then seeds calibration points and registers the
 * selected structures. A small header type and a resource string lookup helper sit alongside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrileDor.Ceph.Model;
using BrileDor.Ceph.ViewModel;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Tools;
using BrileDor.Tools.Collections;
using System.Windows.Controls;


namespace BrileDor.Ceph.Model.Model
{
    /// <summary>
    /// Lightweight header for an image; Title reads through ImagePhase, which starts as a new Phase
    /// rather than null.
    /// </summary>
    public class CephHeader
    {
        
        private string path;
        public string Path 
        { 
          get => path;  
          set => path = value; 
        }
        public DateTime ScanDate { get; set; }
        public Phase ImagePhase { get; set; } = new ();
        public string? Analysis { get; set; }

        public string Title => ImagePhase.Title;

      
    }

public class CephImage : CommonBase
{
    
        #region Properties
   
        /// <summary>
        /// True only when Filename is non-empty and ImagePhase has been assigned at least once;
        /// both setters recompute it, and its setter notifies even when the value does not change.
        /// </summary>
        private bool addImageBool = false;
    public bool AddImageBool { get => addImageBool;
      set
      {
        addImageBool = value;
        NotifyPropertyChanged("AddImageBool");
      }
    }

    private string filename = string.Empty;
        public string Filename { get => filename; 
        set 
            {
                filename = value; 
                // Example: setting Filename to "a.png" before any ImagePhase assignment gives
                // false; a later ImagePhase assignment then flips it to true.
                if( (filename.Length != 0) && phaseset) 
                {
                    AddImageBool = true;
                }
                else
                {
                    AddImageBool = false;
                }
 
                NotifyPropertyChanged("Filename"); 
            }
        }

        /// <summary>
        /// Becomes true on the first ImagePhase assignment and is never reset; the Phase created by
        /// the field initializer does not count.
        /// </summary>
        private bool phaseset = false;
        private Phase imagePhase = new Phase();

        public Phase ImagePhase 
        {
            get => imagePhase;
            set
            {
                imagePhase = value;
                phaseset = true;
                // This setter raises no notification for ImagePhase or Title, only for
                // AddImageBool through its setter.
                AddImageBool = (filename.Length != 0) && phaseset;
            }
        }

    public string Clinic { get; set; } = string.Empty;

    public string Title => ImagePhase.Title;


    private DateTime scanDate = DateTime.Today;

        public DateTime ScanDate { get => scanDate; 
            set 
            { 
                scanDate = value; 
                NotifyPropertyChanged("ScanDate");
            }
        }
        public Bitmap? BitmapImage { get; set; } = null;
        public double ScanAge { get; set; }
        public PatientInfo.GenderType PatientGender { get; set; }
    

    public IDictionary<string, Landmark> LandmarkPosition { get; } = new ObservableDictionary<string, Landmark>();
    /// <summary>
    /// Fill this through CalibrationPositionAdd so each landmark's PropertyChanged handler is
    /// attached; SetMMperPixel reads only the first and last values enumerated.
    /// </summary>
    public IDictionary<string, Landmark> CalibrationPosition { get; } = new ObservableDictionary<string, Landmark>();
    /// <summary>
    /// Known length between the calibration points; a change raises a notification, which
    /// OnSelfChanged turns into a PixelSpacing recomputation.
    /// </summary>
    public double CalibrationParameter { 
            get => caliParam;
            set
            {
                
                if (caliParam != value)
                {
                    caliParam = value;
                   NotifyPropertyChanged("CalibrationParameter");

                }
            }
        } 
    public double PixelSpacing { 
            get => pixelSpacing; 
            set
            {
                if (pixelSpacing != value)
                {
                    pixelSpacing = value;   
                    NotifyPropertyChanged("PixelSpacing");
                }
            } 
        }
    /// <summary>
    /// Reciprocal of PixelSpacing, e.g. spacing 0.1 gives 10; a spacing of 0 gives positive
    /// infinity.
    /// </summary>
    public double DpMM => 1.0 / PixelSpacing;


    /// <summary>
    /// Takes rows 0 and 1 of column 3 of Register; it has no backing field, so the Register setter
    /// raises "Offset" explicitly.
    /// </summary>
    public Vector Offset => new Vector(Register[0, 3], Register[1, 3]);

    private double rotAngle = 0.0;
    public double RotAngle { 
            get => rotAngle; 
            // Only the Register setter changes this, converting the Z Euler angle from radians to
            // degrees, e.g. pi/2 becomes 90.
            private set 
                {
                    if(rotAngle != value)
                    {
                        rotAngle = value; 
                        NotifyPropertyChanged("RotAngle");
                    }
                }
        }

    /// <summary>
    /// 1.0 is the default and LoadDatas treats it as "not yet calibrated", so an explicit value of
    /// exactly 1.0 is overwritten on load.
    /// </summary>
    private double caliParam = 1.0;
    private double pixelSpacing = 1.0;
    private XForm register = new();

        public XForm Register 
        {
            get => register;
            set
            {
                    register = value;
                    RotAngle = Utilities.Rad2Deg(register.GetEulerAngles().Z);
                    NotifyPropertyChanged("Register");
                    NotifyPropertyChanged("Offset");
                
            }

        }


    /// <summary>
    /// Starts as a Record built from an empty name; LoadDatas replaces it.
    /// </summary>
    public Record Analysis { get; set; } = new Record("");

    /// <summary>
    /// LoadDatas appends to this list without clearing it, so each call adds the current
    /// Analysis.Structures again.
    /// </summary>
    public List<string> StructureNames { get; } = new List<string>();
    public IDictionary<string, StructureLine> StructureLineDic { get; } = new Dictionary<string, StructureLine>();
    public IDictionary<string, Transformation> ToothXFormList { get; } = new Dictionary<string, Transformation>();

#region XForm ToothXForms
    /// <summary>
    /// These indexers rely on the keys the constructor inserts; a missing key throws
    /// KeyNotFoundException.
    /// </summary>
    public Transformation ToothXFormL1 => ToothXFormList["L1"];

    public Transformation ToothXFormU1 => ToothXFormList["U1"];

    public Transformation ToothXFormL6 => ToothXFormList["L6"];

    public Transformation ToothXFormU6 => ToothXFormList["U6"];
    #endregion

    #region MeasurementLines
    public ObservableCollection<PointCollection> MeasurementLines { get; } = new ObservableCollection<PointCollection>();
    #endregion
    #endregion
    /// <summary>
    /// Subscribes to its own PropertyChanged first so later calibration changes recompute spacing,
    /// then creates twelve tooth transformations. The PA U1 and PA L1 entries carry the fixed names
    /// "PA U1" and "PA L1", while the PA U6 and PA L6 entries receive their key as Name, which
    /// their UpdateXForm uses to pick the rotation branch.
    /// </summary>
    public CephImage()
        {
          PropertyChanged += OnSelfChanged;
          ToothXFormList["L1"] = new L1XForm();
          ToothXFormList["U1"] = new U1XForm();
          ToothXFormList["L6"] = new L6XForm();
          ToothXFormList["U6"] = new U6XForm();
          ToothXFormList["PA U1R"] = new PAU1XForm();
          ToothXFormList["PA U1L"] = new PAU1XForm();
          ToothXFormList["PA L1R"] = new PAL1XForm();
          ToothXFormList["PA L1L"] = new PAL1XForm();
          ToothXFormList["PA U6R"] = new PAU6XForm("PA U6R");
          ToothXFormList["PA U6L"] = new PAU6XForm("PA U6L");
          ToothXFormList["PA L6R"] = new PAL6XForm("PA L6R");
          ToothXFormList["PA L6L"] = new PAL6XForm("PA L6L");
        }

    private void OnSelfChanged(object? sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case "CalibrationParameter":
          // Update the Pixel Spacing
          SetMMperPixel();
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Only a "Pos" change on a calibration landmark triggers recomputation; other property changes
    /// are ignored.
    /// </summary>
    private void OnCalibrationPtChanged(object? sender, PropertyChangedEventArgs e)
    {
      switch(e.PropertyName)
      {
        case "Pos":
          // Update the Pixel Spacing
          SetMMperPixel();
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// pt must be non-null. When replacing, the old landmark's handler is detached so it no longer
    /// drives spacing. Passing the same instance twice leaves a single subscription because -= runs
    /// before +=.
    /// </summary>
    public void CalibrationPositionAdd(Landmark pt)
    {
      if (!CalibrationPosition.ContainsKey(pt.Name))
      {
        CalibrationPosition.Add(pt.Name, pt);
      }
      else
      {
        CalibrationPosition[pt.Name].PropertyChanged -= OnCalibrationPtChanged;

        CalibrationPosition[pt.Name] = pt;
      }
      pt.PropertyChanged += OnCalibrationPtChanged;
    }

    /// <summary>
    /// Example: CalibrationParameter 10 with a PixelDistance of 100 between the first and last
    /// calibration landmarks gives PixelSpacing 0.1. A zero distance yields infinity, or NaN when
    /// the parameter is also 0.
    /// </summary>
    public double SetMMperPixel()
    {
      if (CalibrationPosition.Count >= 2)
      {
        PixelSpacing = CalibrationParameter / MathFunctions.PixelDistance(CalibrationPosition.Values.First(), CalibrationPosition.Values.Last());
        return PixelSpacing;
      }
      else
      {
        // With fewer than two points, PixelSpacing is left unchanged and 1.0 is only the return
        // value.
        return 1.0;
      }
    }

    /// <summary>
    /// The analysis definition is read from "Analysis/&lt;MethodName&gt;.xml". Calibration is set
    /// up before structures, and the Record is rebuilt on every call.
    /// </summary>
    public void LoadDatas(string MethodName, ICollection<DigitizeSetUpVM.StructureSeletedItem> StructureListBox, IDictionary<string, StructureCurveTemplate> curveTemplate)
    {
    
      string filename = "Analysis/"+MethodName+".xml";

      // When loading every image, reload the structures defined on the Analysis tabs
      Analysis = new Record(MethodName, filename, ScanAge, PatientGender);
      if (CalibrationParameter == 1.0)
      {
        // This assignment already triggers SetMMperPixel through OnSelfChanged, but the
        // calibration points may not exist yet, which is why spacing is recomputed explicitly
        // after both points are ensured.
        CalibrationParameter = Analysis.CalibrationDist;
      }

      // Make sure the first two points used for image calibration exist.
      if (!CalibrationPosition.ContainsKey("Point 1"))
      {
        // Default calibration points lie 10 units apart along Y and are used when the record's
        // Resource has no entry for them.
        Landmark pt1 = new("Point 1") {  X = 0.0, Y = 0.0 };
        if (Analysis.Resource.ContainsKey("Point 1"))
        {
          pt1 = Analysis.Resource["Point 1"] as Landmark;
        }
        CalibrationPositionAdd(pt1);
      }

      if (!CalibrationPosition.ContainsKey("Point 2"))
      {
        Landmark pt2 = new("Point 2") { X = 0.0, Y = 10.0 };
        if (Analysis.Resource.ContainsKey("Point 2"))
        {
          pt2 = Analysis.Resource["Point 2"] as Landmark;
        }
        CalibrationPositionAdd(pt2);
      }
     
      // Update the Pixelspacing 
      SetMMperPixel();
    // Handle the Base On Structures 
     foreach (DigitizeSetUpVM.StructureSeletedItem item in StructureListBox)
      {
        // Unselected items are skipped; a selected item without a template is still added to
        // Analysis.Structures but gets no StructureLine or essentials.
        if (item.IsSelected)
        {
          // If it is a structure is the data base .. .it should have a template associated with it curveTemplate[item.Item].
          if (curveTemplate.ContainsKey(item.Item))
          {
            // An existing StructureLine is kept, so its data points survive a reload.
            if(!StructureLineDic.ContainsKey(item.Item))
              StructureLineDic.Add(item.Item, new StructureLine(item.Item, curveTemplate[item.Item].IsLoop, curveTemplate[item.Item].IsForceRenew));
            // For each of the Essential points associated with this structure, 
            // make sure it appears in the landmarks to click on displayed in the Digitized Points List Box

            foreach (string lp in curveTemplate[item.Item].Essentials)
            {
             // Ensure each of the essential points for thisd structures have been added to the main list.
              if (!Analysis.ClickLandmark.Any(o => o.Name == lp))
              {
                // Added only when no ClickLandmark already has that name, so essentials shared by
                // several structures appear once.
                Analysis.ClickLandmark.Add(new Landmark(lp));
              }
            }
          }
          Analysis.Structures.Add(item.Item); // Add this structure to the active list of structures 
        }
      }

      foreach (string structure in Analysis.Structures)
      {
        StructureNames.Add(structure);
      }
    }


    /// <summary>
    /// Clears data points of every structure line; LandmarkPosition and CalibrationPosition stay as
    /// they are.
    /// </summary>
    public void clearLandmark()
    {
      foreach (StructureLine structure in StructureLineDic.Values)
      {
        structure.ClearDataPts();
      }
    }
  }
}

namespace BrileDor.Ceph.Helper
{
  public static class StringHelper
  {
    /// <summary>
    /// FindResource throws when the key is not found; a resource that is not a string yields null.
    /// </summary>
    public static string? ResouceString(string key)
    {
      return System.Windows.Application.Current.FindResource(key) as string;
    }
  }
}
