/*
 * Manages a segmentation project built from a plaster mesh, upper and lower gum seeds that each
 * own a row of tooth seeds, and the boundary curves between segmented regions. Property changes on
 * any seed reach OnSeedChanged, which refits an arch curve and occlusal plane once more than five
 * tooth seeds are valid. AutoSegment propagates a curvature-based segmentation from the valid
 * seeds, turns its boundary edges into smoothed NURBS curves kept in Boundaries, and gives each
 * seed its mesh. Later steps reuse those boundaries and seeds to clip, restore roots, shred the
 * gum, seal it into ExportModel and morph that model. Save and Load persist the plaster file name,
 * one side's seeds and all boundaries in a tagged little-endian binary format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using BrileDor.Graphics.Model;
using BrileDor.Geometry;
using BrileDor.Geometry.Segment;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.Tessellation;
using BrileDor.MathLib;
using BrileDor.Tools;
using BrileDor.Tools.Elements;
using BrileDor.Tools.IO;
using BrileDor.MathLib.Collection;
using BrileDor.Geometry.MeshOps;
using BrileDor.Geometry.SurfaceCurve;
using BrileDor.Segmentation.Properties;
using BrileDor.Geometry.DataAccess;

namespace BrileDor.Segmentation.Model
{
  /// <summary>
  /// Seed codes are single bytes. The high nibble 0x10 or 0x20 places a code on the maxilla side
  /// and 0x30 or 0x40 on the mandible side, while 0x10 and 0x30 themselves name the two gum seeds.
  /// </summary>
  public class SegmentProj : CommonBase, ISegmentProj
  {
    #region Constructor

    /// <summary>
    /// Tooth seeds are added before the handlers are attached, so the loops subscribe every child.
    /// Seeds gets the maxilla gum first and the mandible gum second, and later loops follow that
    /// order.
    /// </summary>
    public SegmentProj()
    {
       AddMaxillaSeeds();
       Seeds.Add(MaxillaSeeds);
       AddMandibleSeeds();
       Seeds.Add(MandibleSeeds);

       MaxillaSeeds.PropertyChanged += OnSeedChanged;
       foreach (ToothSeed tooth in MaxillaSeeds.Children)
          tooth.PropertyChanged += OnSeedChanged;

       MandibleSeeds.PropertyChanged += OnSeedChanged;
       foreach (ToothSeed tooth in MandibleSeeds.Children)
          tooth.PropertyChanged += OnSeedChanged;
    }
    #endregion

    #region Public properties
    /// <summary>
    /// Each smoothed boundary curve adds its data points here; the group is given a junction
    /// threshold of 1e-2.
    /// </summary>
    public VectorCollectionGroup Group { get; } = new VectorCollectionGroup() { JunctionThreshold = 1e-2 };
    public string PlasterPath { get; set; } = string.Empty;
    /// <summary>
    /// Setting the plaster also recomputes AvgEdgeLength and rebuilds PlasterTree. Every later
    /// distance query and clip depends on these two values, so they must be refreshed whenever the
    /// mesh is replaced.
    /// </summary>
    public IMesh Plaster    {
      get => plaster;
      set
      {
        plaster = value;
        AvgEdgeLength = new TriSetQuery(plaster).GetAvgEdgeLength();
        PlasterTree = new ObbTree(value, 0);
        NotifyPropertyChanged(nameof(Plaster));
      }
    }
    public IMesh MaxillaPlaster { get; set; }
    public IMesh MandiblePlaster { get; set; }
    public GumSeed MaxillaSeeds { get; } = new GumSeed(0x10, "Maxilla Gum");
    public GumSeed MandibleSeeds { get; } = new GumSeed(0x30, "Mandible Gum");
    /// <summary>
    /// Unlike FindSeed, tooth lookup is delegated to GumSeed.FindTooth. For example, 0x23 has high
    /// nibble 0x20, so the search runs on the maxilla; 0x50 matches no side and returns null.
    /// </summary>
    public Seed GetSeed(byte name)
    {
      int par = name & 0xf0;
      if (name == 0x10) 
        return MaxillaSeeds;
      else if (name == 0x30) 
        return MandibleSeeds;
      else if (par == 0x10 || par == 0x20)
        return MaxillaSeeds.FindTooth(name);
      else if (par == 0x30 || par == 0x40)
        return MandibleSeeds.FindTooth(name);
      else
        return null;
    }
    public Dictionary<int, List<NurbsCurve>> Boundaries { get; } = new Dictionary<int, List<NurbsCurve>>();
    public ObbTree PlasterTree { get; private set; }
    public ICollection<GumSeed> Seeds { get; } = new List<GumSeed>();
    /// <summary>
    /// The path is kept in a plain backing field and raises no change notification.
    /// </summary>
    public string FileName
    {
      get => projectPath;
      set => projectPath = value;
    }
    public double AvgEdgeLength { get; private set; }
    public NurbsCurve Arch { get; private set; }
    public Plane OcclusalPlane { get; private set; }
    public IMesh Teeth { get; set; }
    /// <summary>
    /// Positions of the placed seeds, gums first; raised when a seed moves.
    /// </summary>
    public IList<HVector> SeedPos => Seeds.SelectMany(g => g.Children.Cast<Seed>().Prepend(g)).Where(s => s.Valid).Select(s => s.Pos).ToList();
    public IMesh ExportModel { get; set; }
    /// <summary>
    /// The notification fires only when a different instance is assigned.
    /// </summary>
    public IMesh MorphedGum
    {
      get => morphedGum;
      set
      {
        if (morphedGum != value)
        {
          morphedGum = value;
          NotifyPropertyChanged(nameof(MorphedGum));
        }
      }
    }
    #endregion

    #region Public member functions
    /// <summary>
    /// Picks the bad contour of the plaster with the most points and adds each of its points as a
    /// Landmark to the working side's AuxPosition. The comparison is strict, so the first contour
    /// wins a tie, and nothing is added when no contour has points.
    /// </summary>
    public void AddSupplementaryGumSeed()
    {
       IList<IPolyline2> badContours = new MeshDiagnosis(Plaster).GetBadContour();
       int maxV = 0;
       IPolyline2 chosen = null;
       foreach (IPolyline2 lines in badContours)
       {
          if (maxV < lines.Count)
          {
             maxV = lines.Count;
             chosen = lines;
          }
       }

       if (chosen != null)
       {
          GumSeed side = FindWorkingSide();
          foreach (HVector v in chosen)
             side.AuxPosition.Add(new Landmark(v));
       }
    }
    /// <summary>
    /// Only codes that FindSeed resolves are handled. The mesh is always assigned, but a position
    /// is derived from it only while the seed is not yet valid.
    /// </summary>
    public void ReverseFindSeed(byte code, IMesh mesh)
    {
       Seed seed = FindSeed(code);
       if (seed == null)
          return;

       seed.Model = mesh;
       if (!seed.Valid)
       {
          // The summed triangle normals, normalized, give the mesh's overall facing; the
          // accumulator starts as a point (W = 1), as in SealModel.
          HVector normal = new HVector(0, 0, 0, 1);
          for (uint i = 0; i < mesh.NumOfTriangles; i++)
             normal += mesh.TriNormal(i);
          normal = normal.Normal;

          ObbTree tree = new ObbTree(mesh, 0);
          // A line is cast from the bounding-box centre along that normal. When the returned W is
          // -1 the code falls back to the surface point closest to the centre shifted one unit
          // along the normal.
          HVector v = new LineDetector(tree).FindProjection(mesh.ExtendBox.Center, normal, new XForm());
          if (v.W == -1)
             v = new Mesh2PointDistance(tree).GetClosestSurfacePt(mesh.ExtendBox.Center + normal, null);
          seed.RegisterSeed(v);
       }
    }
    /// <summary>
    /// Searches the gum and its tooth children directly by comparing Name, and returns null for
    /// codes outside both sides or for unknown tooth codes.
    /// </summary>
    public Seed FindSeed(byte code)
    {
       Seed retSeed = null;
       if ((code & 0xf0) == 0x10 || (code & 0xf0) == 0x20)
       {
          if (code == MaxillaSeeds.Name) retSeed = MaxillaSeeds;
          if (retSeed == null)
             foreach (ToothSeed tooth in MaxillaSeeds.Children)
                if (tooth.Name == code)
                {
                   retSeed = tooth;
                   break;
                }
       }
       else if ((code & 0xf0) == 0x30 || (code & 0xf0) == 0x40)
       {
          if (code == MandibleSeeds.Name) retSeed = MandibleSeeds;
          if (retSeed == null)
             foreach (ToothSeed tooth in MandibleSeeds.Children)
                if (tooth.Name == code)
                {
                   retSeed = tooth;
                   break;
                }
       }
       return retSeed;
    }
    /// <summary>
    /// Copies ExportModel into a new mesh, so SealModel or another setter must have filled
    /// ExportModel first. The new mesh is sized to the working side's model box, or to
    /// ExportModel's own box when no side has a valid tooth, and in that case the copy is returned
    /// unmorphed.
    /// </summary>
    public IMesh MorphGum()
    {
       GumSeed side = FindWorkingSide();
       IMesh morphModel = MeshFactory.MakeMesh((side != null ? side.Model : ExportModel).ExtendBox, 0);
       for (uint i = 0; i < ExportModel.NumOfTriangles; i++)
          morphModel.AddTriangle(ExportModel[i, 0], ExportModel[i, 1], ExportModel[i, 2]);
       
       if (side == null)
       {
          morphModel.Close();
          return morphModel;
       }

       double C1, C2;
       C1 = 10;
       C2 = 40;
       for (uint i = 0; i < morphModel.NumOfPoints; i++)
       {
          HVector p = morphModel[i];
          IList<HVector> weightSets = new List<HVector>();
          // For every valid tooth, records the displacement that the tooth's XForm gives to the
          // vertex's closest point on that tooth, with the distance to that point stored in W.
          foreach (ToothSeed seed in side.Children)
          {
             if (seed.Valid)
             {
                HVector proj = new Mesh2PointDistance(seed.ObbTree).GetClosestSurfacePt(p, null);
                proj.W = 1;
                double dist = (proj - p).Length;
                HVector weightSet = seed.XForm * proj - proj;
                weightSet.W = dist;
                weightSets.Add(weightSet);
             }
          }

          HVector sum = new HVector(0, 0, 0, 0);
          foreach (HVector weight in weightSets)
          {
             double C1dOverW1;
             C1dOverW1 = (weight.W - C1 > 0 ? (weight.W - C1) : 0);
             C1dOverW1 = Math.Exp(-C1dOverW1 / C2);
                          
             // Inverse-distance weight, clamped to 1/SingleEpsilon for near-zero distances. For
             // example, teeth at distances 2 and 4 with moves (1,0,0) and (0,1,0) give weights 0.5
             // and 0.25.
             C1dOverW1 = weight.W < Constants.SingleEpsilon ? 1 / Constants.SingleEpsilon : 1 / weight.W;
             sum.X += weight.X * C1dOverW1;
             sum.Y += weight.Y * C1dOverW1;
             sum.Z += weight.Z * C1dOverW1;
             sum.W += C1dOverW1; 
             // A vertex lying on a tooth drops all accumulated contributions and takes exactly
             // that tooth's displacement, with W set to 1.
             if (Math.Abs(weight.W) <= Constants.SingleEpsilon)
             {
                sum = new HVector(weight.X, weight.Y, weight.Z, 1);
                break;
             }
          }
          // Normalization happens only when the total weight exceeds 1. The example above sums to
          // W = 0.75, so the vertex moves by (0.5,0.25,0), a damped shift. Distances 0.5 and 1
          // give weights 2 and 1 (W = 3), and the move becomes the weighted mean (2/3,1/3,0).
          if (sum.W > 1)
             sum /= sum.W;

          morphModel[i] = p + sum;
       }
       
       morphModel.Close();
       return morphModel;
    }
    /// <summary>
    /// The maxilla wins whenever any of its teeth is valid; the mandible is returned only when no
    /// maxilla tooth is valid, and null when neither side has one.
    /// </summary>
    GumSeed FindWorkingSide()
    {
       GumSeed side = null;
       foreach (ToothSeed seed in MaxillaSeeds.Children)
       {
          if (seed.Valid)
          {
             return MaxillaSeeds;
          }
       }
       foreach (ToothSeed seed in MandibleSeeds.Children)
       {
          if (seed.Valid)
          {
             return MandibleSeeds;
          }
       }
       return side;
    }
    /// <summary>
    /// The gum seed is registered at the mesh's first vertex, so the mesh needs at least one point.
    /// </summary>
    public void ReverseSetGum(IMesh mesh)
    {
       Seed seed = FindWorkingSide();
       if (seed == null)
          return;
       
       seed.Model = mesh;
       seed.RegisterSeed(mesh[0]);
    }
    #endregion

    #region Auto Segmentation
    /// <summary>
    /// Only a "Pos" change re-raises SeedPos, but the arch is refitted on every property change of
    /// a gum or tooth.
    /// </summary>
    void OnSeedChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "Pos")
        NotifyPropertyChanged(nameof(SeedPos));

      int count = 0;
      List<HVector> points = new List<HVector>();
      // Only tooth positions count, and only under a valid gum; the gum positions themselves are
      // not used for the arch.
      foreach (GumSeed gum in Seeds)
      {
        if (!gum.Valid)
          continue;

        foreach (var point in gum.Children)
        {
          if (!point.Valid)
            continue;
          count++;
          points.Add(point.Pos);
        }
      }

      // At least six points are needed before fitting. The plane normal is the cross product of
      // the chords from the arch start to its midpoint and to its end, and the plane passes
      // through the midpoint. Arch and OcclusalPlane stay null until this first succeeds, and
      // RestoreRoot needs both.
      if (points.Count > 5)
      {
        Arch = NurbsCurve.ApproximateCurve(4, points, 5.0e-1);
        HVector normal = (Arch.Position(0.5) - Arch.Position(0)).Cross(Arch.Position(1) - Arch.Position(0));
        OcclusalPlane = new Plane(normal, Arch.Position(.5));
      }
    }
    /// <summary>
    /// The segmentation starts after the supplementary gum landmarks are added, so those landmarks
    /// take part in the propagation.
    /// </summary>
    public void AutoSegment()
    {

      // add supplementary gum seed
      AddSupplementaryGumSeed();

      // Dictionary.Add throws on a repeated name. The codes are distinct as built by
      // AddMaxillaSeeds and AddMandibleSeeds, and children of an invalid gum are skipped entirely.
      Dictionary<byte, Seed> seeds = new Dictionary<byte, Seed>();
      foreach (var gum in Seeds)
      {
        if (!gum.Valid)
          continue;
        seeds.Add(gum.Name, gum);
        foreach (var child in gum.Children)
        {
          if (!child.Valid)
            continue;
          seeds.Add(child.Name, child);
        }
      }

      CurvatureBasedSegmentation segmeAlog = new CurvatureBasedSegmentation(PlasterTree) { Seeds = seeds };
      segmeAlog.Propagate();

      Mesh2PointDistance distMea = new Mesh2PointDistance(PlasterTree);
      // Each boundary key must not already be in Boundaries, since Dictionary.Add throws on a
      // duplicate key. Every curve's data points are also registered with Group, and DataPtsMinGap
      // is set to 0 after the curve is stored.
      foreach (int key in segmeAlog.Boundaries.Keys)
      {
        IList<IPolyline2> boundsLine = GetBoundaryLine(segmeAlog.Boundaries[key]);
        List<NurbsCurve> nurbsBounds = new List<NurbsCurve>();
        for (int i = 0; i < boundsLine.Count; i++)
        {
          NurbsCurve nurbs = GetSmoothBoundary(distMea, boundsLine[i]);
          nurbsBounds.Add(nurbs);
          nurbs.DataPtsMinGap = 0;
          Group.AddCollection(nurbs.DataPts);
        }
        Boundaries.Add(key, nurbsBounds);
      }
      
      GetInitialSegmentationMesh(segmeAlog);
    }
    /// <summary>
    /// Asks the segmentation for the mesh of each valid gum and each valid tooth under it, by seed
    /// name.
    /// </summary>
    void GetInitialSegmentationMesh(CurvatureBasedSegmentation seg)
    {
       foreach (GumSeed gum in Seeds)
       {
          if (!gum.Valid)
             continue;

          gum.Model = seg.ExportSegmentation(gum.Name);
          foreach (ToothSeed child in gum.Children)
          {
             if (!child.Valid)
                continue;

             child.Model = seg.ExportSegmentation(child.Name);
          }
       }
    }
    /// <summary>
    /// Fits a curve to the polyline with AvgEdgeLength as tolerance, then pins the curve's position
    /// values to the original end points and snaps interior data points onto the plaster surface.
    /// </summary>
    NurbsCurve GetSmoothBoundary(Mesh2PointDistance distMea, IPolyline2 poly)
    {
      HVector[] points = new HVector[poly.Count];
      for (int i = 0; i < poly.Count; i++ )
      {
        points[i] = poly[i];
      }
      // Short polylines are replaced by four points: the two ends plus two points at about one
      // third and two thirds along the straight chord. For ends (0,0,0) and (3,0,0) the interior
      // points come out near (1,0,0) and (2,0,0).
      if (poly.Count < 4)
      {
        points = new HVector[4];
        points[0] = poly[0];
        points[1] = 0.667 * poly.First() + 0.333 * poly.Last();
        points[2] = 0.333 * poly.First() + 0.667 * poly.Last();
        points[3] = poly.Last();
      }
      NurbsCurve nurbs = NurbsCurve.ApproximateCurve(4, points, AvgEdgeLength);
      VectorList pvs = nurbs.PosValues;
      for (int i = 0; i < pvs.Count; i++)
      {
        if (i == 0)
        {
          pvs.setPosVal(i, new NotifyLandmark(poly.First()));
        }
        else if (i == nurbs.DataPts.Count - 1)
        {
          pvs.setPosVal(i, new NotifyLandmark(poly.Last()));
        }
        else
        {
          pvs.setPosVal(i, new NotifyLandmark(distMea.GetClosestSurfacePt(nurbs.DataPts[i], null)));
        }
      }
      return nurbs;
    }
    /// <summary>
    /// Each BoundaryCode names a plaster edge by its two vertex indices; the factory, built with
    /// the plaster box and epsilon, returns the polylines made from those segments when it is
    /// closed.
    /// </summary>
    IList<IPolyline2> GetBoundaryLine(IList<BoundaryCode> list)
    {
      PolylineFactory pf = new PolylineFactory(Plaster.ExtendBox, Plaster.Epsilon);
      foreach (BoundaryCode bc in list)
      {
        pf.Add(new LineSeg(Plaster[bc.V0], Plaster[bc.V1]));
      }
      return pf.Close();
    }
    #endregion
    #region Segmentation by boundaries
    /// <summary>
    /// Clips the plaster with every boundary related to the seed and keeps the clipper's Outside
    /// part as the seed's model, so Boundaries must already be filled.
    /// </summary>
    public void BoundaryBasedSegment(Seed seed)
    {
      MeshClipper clipper = new MeshClipper(PlasterTree, typeof(IterativeGeodesicFactory));
      ICollection<IPolyline2> bounds = GetBoundaries(seed);
      clipper.SetClippingPolygon(bounds);
      seed.Model = clipper.Outside;
    }
    ICollection<IPolyline2> GetBoundaries(Seed seed)
    {
      PolylineFactory pf = new PolylineFactory(Plaster.ExtendBox, Plaster.Epsilon);
      foreach (int key in Boundaries.Keys)
      {
        if (!IsKeyRelated(seed.Name, key)) continue;
        foreach (NurbsCurve cur in Boundaries[key])
        {
          for (short i = 1; i < cur.DataPts.Count; i++)
          {
            HVector p0 = cur.DataPts[i - 1];
            HVector p1 = cur.DataPts[i];

            // A curve is added reversed when the seed's code is in the key's low byte and forward
            // when it is in the high part, so the two neighbours sharing a boundary see it in
            // opposite directions.
            if ((key & 0xff) == seed.Name)
            {
              pf.Add(new LineSeg(p1, p0));
            }
            else
            {
              pf.Add(new LineSeg(p0, p1));
            }
          }
        }
      }
      return pf.Close();
    }

    #endregion
    #region File operation
    /// <summary>
    /// A boundary key carries one seed code above bit 16 and another in its low byte. Key 0x100011
    /// is related to both 0x10 and 0x11.
    /// </summary>
    public bool IsKeyRelated(byte part, int id)
    {
      return ((id >> 16) == part || (id & 0xff) == part);
    }
    /// <summary>
    /// Disposing the BinaryWriter also closes the stream it wraps. The plaster step reads the
    /// stream's file name, so this path expects a FileStream.
    /// </summary>
    public void Save(Stream stream)
    {
      using (BinaryWriter bw = new BinaryWriter(stream))
      {
        IElementWriter writer = new LittleEndianExplicitWriter(bw, Encoding.UTF8);
        string sSignature = "SEGT"; byte[] sVersion = { 0, 1 };
        string sMediaSOPClassUID = Resources.MediaStorageSOPClassUID;
        string sMediaSOPInstanceUID = Resources.MediaStorageSOPInstanceUID;
        string sTransferSyntaxUID = Resources.TransferSyntaxUID;
        string sImplentationUID = Resources.ImplementationClassUID;
        string sImplentationName = Resources.ImplementationVersionName;
        string sPrepVersionName = "DA01";

        writer.WriteFileMetaInformation(sSignature, sVersion, sMediaSOPClassUID, sMediaSOPInstanceUID, sTransferSyntaxUID, sImplentationUID, sImplentationName, sPrepVersionName, null, null);
        // The specific character set is written as ISO_IR 192, the DICOM term for UTF-8, which
        // matches the writer's encoding.
        writer.WriteElement(new StringElement(Settings.Default.TagSpecificCharSet, StringElement.ViableVR.CS, "ISO_IR 192"));
        // The plaster file is copied beside the project file and only its file name is stored.
        // Load resolves that name relative to the current directory, the project's folder on Open.
        if (File.Exists(PlasterPath))
        {
          FileInfo file = new FileInfo(PlasterPath);
          string expPath = Path.Combine(Path.GetDirectoryName((stream as FileStream).Name), file.Name);
          if (!File.Exists(expPath))
          {
            File.Copy(PlasterPath, expPath);
          }
          writer.WriteElement(new StringElement(TagPlasterPath, StringElement.ViableVR.SH, file.Name));
        }

        // Seeds of only one side are written: the mandible when its gum seed is valid, otherwise
        // the maxilla. RegisterNamedSeeds relies on the gum seed being the first item in the
        // sequence.
        SeqElement elSeeds = new SeqElement(TagSeedElement);
        if (MandibleSeeds.Valid)
        {
          ExportSeeds(elSeeds, MandibleSeeds);
        }
        else if (MaxillaSeeds.Valid)
        {
          ExportSeeds(elSeeds, MaxillaSeeds);
        }
        writer.WriteElement(elSeeds);

        SeqElement elBoundary = GenerateBoundaryElement();
        writer.WriteElement(elBoundary);
      }
    }
    /// <summary>
    /// Writes one sequence item per curve, holding the key first and then each data point as a
    /// float-64 vector. RegisterBoundaries expects the key to come before the points.
    /// </summary>
    SeqElement GenerateBoundaryElement()
    {
      SeqElement boundaryElement = new SeqElement(TagBoundaryElement);
      foreach (int key in Boundaries.Keys)
      {
        List<NurbsCurve> nurbsLines = Boundaries[key];
        foreach (NurbsCurve nurbs in nurbsLines)
        {
          List<Element> boundaryItem = new List<Element>();
          boundaryItem.Add(new Int32Element(TagBoundaryCode, Int32Element.ViableVR.IS, key));
          foreach (HVector pt in nurbs.DataPts)
          {
            boundaryItem.Add(new DoubleElement(TagVectorValue, DoubleElement.ViableVR.FD, (double[])pt));
          }
          boundaryElement.AddItem(boundaryItem);
        }
      }
      return boundaryElement;
    }
    /// <summary>
    /// The gum seed is written first and is followed only by its valid tooth seeds.
    /// </summary>
    void ExportSeeds(SeqElement seeds, GumSeed sideSeed)
    {
      seeds.AddItem(GenerateSeedItem(sideSeed));
      foreach (ToothSeed seed in sideSeed.Children)
      {
        if (seed.Valid)
        {
          seeds.AddItem(GenerateSeedItem(seed));
        }
      }
    }
    static List<Element> GenerateSeedItem(Seed seed)
    {
      return new List<Element>()
      {
        new ByteElement(TagSeedName, ByteElement.ViableVR.OB, seed.Name),
        new DoubleElement(TagVectorValue, DoubleElement.ViableVR.FD, (double[])seed.Pos)
      };
    }
    /// <summary>
    /// The reader is placed after the 128-byte preamble and must then find the SEGT signature.
    /// Elements are then read until the stream ends, and tags not listed below are ignored.
    /// </summary>
    public void Load(Stream stream)
    {
      IElementReader reader = new LittleEndianExplicitReader(new BinaryReader(stream));
      stream.Position = 128; // skip the dicom prefix
      if (new string(reader.ReadTag(4)) != "SEGT") throw new NotSupportedException("Not supported file");
      do
      {
        Element el = reader.ReadElement(Encoding.UTF8);
        switch (el.GnEn)
        {
          case TagPlasterPath:
            // Assigning Plaster here also rebuilds PlasterTree and AvgEdgeLength. A missing file
            // leaves both PlasterPath and Plaster unchanged.
            if (new FileInfo(el.StringVal).Exists)
            {
              PlasterPath = el.StringVal;
              Plaster = MeshFactory.MakeMesh(PlasterPath, 0);
            }
            break;
          case TagSeedElement:
            RegisterNamedSeeds(el);
            break;
          case TagBoundaryElement:
            RegisterBoundaries(el);
            break;
        }
      } while (stream.Position < stream.Length);
    }
    /// <summary>
    /// The first item is taken as the gum seed. Its code picks the side: the mandible when it
    /// equals the mandible gum's name, otherwise the maxilla. A field that is absent leaves code 0
    /// and a zero vector with W = 0.
    /// </summary>
    void RegisterNamedSeeds(Element element)
    {
      Element headSeed = null;
      GumSeed side = MandibleSeeds;
      foreach (Element sub in element)
      {
        byte type = 0;
        HVector p = new HVector(0, 0, 0, 0);
        if (headSeed == null)
        {
          headSeed = sub;

          // register the head seed
          foreach (Element el in sub)
          {
            switch (el.GnEn)
            {
              case TagVectorValue:
                p = new HVector(el.DoubleVal);
                break;
              case TagSeedName:
                type = el.ByteVal[0];
                break;
            }
          }
          if (type == MandibleSeeds.Name)
          {
            side = MandibleSeeds;
          }
          else
          {
            side = MaxillaSeeds;
          }
          side.RegisterSeed(p);
        }
        else
        {
          foreach (Element el in sub)
          {
            switch (el.GnEn)
            {
              case TagVectorValue:
                p = new HVector(el.DoubleVal);
                break;
              case TagSeedName:
                type = el.ByteVal[0];
                break;
            }
          }
          // A later item is registered on the tooth of the chosen side with the same code; an item
          // whose code matches no tooth is dropped.
          foreach (ToothSeed seed in side.Children)
          {
            if (seed.Name == type)
            {
              seed.RegisterSeed(p);
              break;
            }
          }
        }
      }
    }
    /// <summary>
    /// Rebuilds each curve directly from its stored data points without refitting, pins the
    /// position values to those points as NotifyLandmarks, and registers them with Group the way
    /// AutoSegment does.
    /// </summary>
    void RegisterBoundaries(Element element)
    {
      foreach (Element item in element)
      {
        int key = 0;
        IList<HVector> typicalValues = new List<HVector>();
        foreach (Element el in item)
        {
          switch (el.GnEn)
          {
            case TagBoundaryCode:
              key = el.Int32Val[0];
              if (!Boundaries.ContainsKey(key))
                Boundaries.Add(key, new List<NurbsCurve>());
              break;
            case TagVectorValue:
              typicalValues.Add(new HVector(el.DoubleVal));
              break;
          }
        }
        NurbsCurve nurbs = new NurbsCurve(4, typicalValues);
        Boundaries[key].Add(nurbs);
        VectorList pvs = nurbs.PosValues;
        for (int i = 0; i < pvs.Count; i++)
        {
          pvs.setPosVal(i, new NotifyLandmark(nurbs.DataPts[i]));
        }
        Group.AddCollection(nurbs.DataPts);
        nurbs.DataPtsMinGap = 0;
      }
    }
    #endregion

    #region Restoration
    /// <summary>
    /// Needs Arch and OcclusalPlane, so more than five tooth seeds must be valid, and the seed
    /// needs a model. The local x axis is the arch tangent at the seed's closest arch parameter
    /// crossed with the occlusal normal, which makes it lie in the occlusal plane.
    /// </summary>
    public void RestoreRoot(ToothSeed seed)
    {
      double dist;
      Arch.DistanceTo(seed.Pos, out dist);
      HVector x, dx;
      Arch.d1Position(dist, out x, out dx);
      HVector xAxis = dx.Cross(OcclusalPlane.Normal).Normal;

      Restoration restore = new Restoration(seed, seed.Model, xAxis);
      seed.Root = restore.GenerateRoot(ExtractGumBoundary(seed));
      seed.Merged = restore.Merged;
    }

    /// <summary>
    /// Unlike GetBoundaries, this keeps only curves whose key also involves a gum code (16 or 48),
    /// and it uses the same orientation rule.
    /// </summary>
    IList<IPolyline2> ExtractGumBoundary(Seed seed)
    {
      PolylineFactory pf = new PolylineFactory(Plaster.ExtendBox, Plaster.Epsilon);
      foreach (int key in Boundaries.Keys)
      {
        if (!IsKeyRelated(seed.Name, key)) continue;

        bool bRestoration = IsKeyRelated(16, key) || IsKeyRelated(48, key); // boundary shared with the upper or lower gum
        foreach (NurbsCurve cur in Boundaries[key])
        {
          for (short i = 1; i < cur.DataPts.Count; i++)
          {
            HVector p0 = cur.DataPts[i - 1];
            HVector p1 = cur.DataPts[i];

            if (bRestoration)
            {
              if ((key & 0xff) == seed.Name)
              {
                pf.Add(new LineSeg(p1, p0));
              }
              else
              {
                pf.Add(new LineSeg(p0, p1));
              }
            }
          }
        }
      }
      return pf.Close();
    }
    
    #endregion

    #region Post modification of segmentation

    /// <summary>
    /// Rebuilds the working-side gum as every plaster triangle that has at least one vertex farther
    /// than 0.75 times the average edge length from the combined valid tooth models. With an
    /// average edge of 0.4 that threshold is 0.3. Nothing happens when no side has a valid tooth.
    /// </summary>
    public void GetGumThroughShred()
    {
       IMesh shreded = MeshFactory.MakeMesh(Plaster.ExtendBox, 0);
       GumSeed gum = FindWorkingSide();

       if (gum == null)
          return;

       bool[] flags = new bool[Plaster.NumOfPoints];
       for (int i = 0; i < Plaster.NumOfPoints; ++i)
          flags[i] = true;

       TriSetQuery query = new TriSetQuery(Plaster);
       double threshold = 0.75 * query.GetAvgEdgeLength();
       IMesh ins = MeshFactory.MakeMesh(Plaster.ExtendBox, 0);
       foreach (ToothSeed child in gum.Children)
       {
          if (child.Valid && child.Model != null)
             for (uint i = 0; i < child.Model.NumOfTriangles; i++)
                ins.AddTriangle(child.Model[i, 0], child.Model[i, 1], child.Model[i, 2]);
       }
       ins.Close();

       ObbTree insTree = new ObbTree(ins, 0);
       Mesh2PointDistance dist = new Mesh2PointDistance(insTree);

       for (uint i = 0; i < Plaster.NumOfPoints; i++)
       {
          HVector p = Plaster[i];
          double min = 3.40282347E38;
          // The distance to the tree's root box is checked first, so vertices that are clearly far
          // are kept without an exact closest-point query.
          double rapid = insTree.Root.Dist(p);
          if (rapid > threshold) continue;
          rapid = (dist.GetClosestSurfacePt(p, null) - p).Length;
          if (min > rapid)
             min = rapid;

          if (min < threshold)
             flags[i] = false;
       }

       for (uint i = 0; i < Plaster.NumOfTriangles; i++)
       {
          int idx0 = Plaster.IndexArray[(int)i * 3];
          int idx1 = Plaster.IndexArray[(int)i * 3 + 1];
          int idx2 = Plaster.IndexArray[(int)i * 3 + 2];
          if (flags[idx0] || flags[idx1] || flags[idx2])
             shreded.AddTriangle(Plaster[i, 0], Plaster[i, 1], Plaster[i, 2]);
       }
       shreded.Close();

       // The shredded mesh then goes through one Etch step and one Regain step before it becomes
       // the gum model.
       MeshEtcher etcher = new MeshEtcher(shreded);
       etcher.Etch(1);
       etcher.Regain(1);
       shreded = etcher.Result;

       gum.Model = shreded;
    }
    
    #region Seal model

    /// <summary>
    /// Needs the side's model and Boundaries. The result lands in ExportModel, which MorphGum reads
    /// afterwards.
    /// </summary>
    public void SealModel(GumSeed side)
    {
      HVector N = new HVector(0, 0, 0, 1);
      for (uint i = 0; i < Plaster.NumOfTriangles; i++)
        N += Plaster.TriNormal(i);
      N = (N).Normal;

      ICollection<IPolyline2> bounds = GetBoundaries(side);
      MeshEtcher etcher = new MeshEtcher(side.Model);
      // Among the bad contours of the etched-away region, the contour whose points lie farthest
      // from the boundaries on average is chosen as the opening to seal.
      etcher.Etch(5, bounds);
      IList<IPolyline2> lines = new MeshDiagnosis(etcher.Excluded).GetBadContour();

      IPolyline2 most = null;
      double max = 0;
      foreach (IPolyline2 line in lines)
      {
        double meanDist = 0;
        foreach (HVector pt in line)
        {
          double min = float.MaxValue;
          foreach (IPolyline2 bound in bounds)
          {
            double dist = Math.Abs(bound.CheckDistance(pt));
            if (min > dist)
              min = dist;
          }
          meanDist += min;
        }
        meanDist /= line.Count;

        if (max < meanDist)
        {
          max = meanDist;
          most = line;
        }
      }

      NurbsCurve nurbs = NurbsCurve.ApproximateLoop(4, most, 1);

      MeshClipper clipper = new MeshClipper(PlasterTree, typeof(ProjectedCurveFactory));
      IList<IPolyline2> clipped = new List<IPolyline2>();

      List<HVector> straight = new List<HVector>();
      Mesh2PointDistance projer = new Mesh2PointDistance(PlasterTree);
      // Samples the fitted loop at 501 parameters from 0 to 1 and projects each sample onto the
      // plaster, so the clipping polygon lies on the surface.
      for (int i = 0; i <= 500; ++i)
      {
        straight.Add(projer.GetClosestSurfacePt(nurbs.Position(i / 500.0), null));
      }
      most = new Polyline(straight, Constants.SingleEpsilon);
      clipped.Add(most);
      try
      {
        clipper.SetClippingPolygon(clipped);
      }
      catch (Exception)
      {
        // The slowest clipping, used as a fallback
        clipper = new MeshClipper(PlasterTree, typeof(DijkstraCurveFactory));
        clipper.SetClippingPolygon(clipped);
      }
     
      // The outside part's contour with the most points becomes the rim to be closed.
      IList<IPolyline2> all = new MeshDiagnosis(clipper.Outside).GetBadContour();
      int valences = 0;
      IPolyline2 rightMost = null;
      foreach (IPolyline2 line in all)
      {
        if (valences < line.Count)
        {
          valences = line.Count;
          rightMost = line;
        }
      }
      
      // The seat point is the rim point lowest along the averaged plaster normal N. It is moved
      // 2.5 units further against N, and the rim is projected onto the plane through that point
      // perpendicular to N.
      double deepestProj = double.MaxValue;
      HVector seatPt = new HVector(0, 0, 0, 1);
      foreach (HVector p in rightMost)
      {
        if (N.Dot(p) < deepestProj)
        {
          deepestProj = N.Dot(p);
          seatPt = p;
        }
      }

      seatPt -= 2.5 * N;
      var seatDir = HVector.GetOrthoDirs(N);
      Plane seatPlane = new Plane(seatPt, seatPt + seatDir.Item1, seatPt + seatDir.Item2);
      List<HVector> profile = new List<HVector>();
      for (int i = 1; i < rightMost.Count; i++)
      {
        var p0 = seatPlane.Project(rightMost[i - 1]);
        var p1 = seatPlane.Project(rightMost[i]);
        if (i == 0) profile.Add(p0);
        profile.Add(p1);
      }
      // The projected profile is refitted as a loop and resampled at 251 points. It is then offset
      // by -1 and by +1, taking the first result each time, before it is filled.
      NurbsCurve proNurbs = NurbsCurve.ApproximateLoop(4, profile, 0.1);
      profile.Clear();
      for (int i = 0; i <= 250; ++i)
        profile.Add(proNurbs.Position(i / 250.0));

      IPolyline2 well = new Polyline(new Polyline(profile, Constants.SingleEpsilon).Offset(-1).First(), Constants.SingleEpsilon).Offset(1).First();
      PolynomialFiller filler = new PolynomialFiller(20, Plaster.ExtendBox);
      IMesh filledModel = filler.FillHole(well);
      filledModel.EnterEditMode();
      // A tube joins the filled profile to the rim, and the merged result closes the clipped
      // plaster into ExportModel.
      MeshFactory.AddTube(filledModel, well, rightMost);
      filledModel.Close();
      ExportModel = MeshFactory.Merge(clipper.Outside, filledModel, 0);

      // The profile and rim points are written to loops.bin in the current directory, each list as
      // its count followed by X, Y and Z values.
      using (BinaryWriter bw = new BinaryWriter(new FileStream("loops.bin", FileMode.Create, FileAccess.Write, FileShare.None)))
      {
        bw.Write(well.Count);
        foreach (HVector p in well)
        {
          bw.Write(p.X);
          bw.Write(p.Y);
          bw.Write(p.Z);
        }
        bw.Write(rightMost.Count);
        foreach (HVector p in rightMost)
        {
          bw.Write(p.X);
          bw.Write(p.Y);
          bw.Write(p.Z);
        }
      }
    }
    #endregion

    #endregion
    #region Seed list operation
    /// <summary>
    /// Adds children from 0x48 down to 0x41, then from 0x31 up to 0x38, so each side holds 16
    /// teeth. Each name is the code's two hex digits, so 0x48 is named "48".
    /// </summary>
    public void AddMandibleSeeds()
    {
      for (byte ptr = 0x48; ptr > 0x40; ptr--)
      {
        string pName = string.Format("{0:x2}", ptr);
        MandibleSeeds.AddChild(new ToothSeed(ptr, pName));
      }
      for (byte ptr = 0x31; ptr < 0x39; ptr++)
      {
        string pName = string.Format("{0:x2}", ptr);
        MandibleSeeds.AddChild(new ToothSeed(ptr, pName));
      }
    }

    /// <summary>
    /// Uses the same pattern as the mandible, with 0x18 down to 0x11 and then 0x21 up to 0x28.
    /// </summary>
    public void AddMaxillaSeeds()
    {
      for (byte ptr = 0x18; ptr > 0x10; ptr--)
      {
        string pName = string.Format("{0:x2}", ptr);
        MaxillaSeeds.AddChild(new ToothSeed(ptr, pName));
      }
      for (byte ptr = 0x21; ptr < 0x29; ptr++)
      {
        string pName = string.Format("{0:x2}", ptr);
        MaxillaSeeds.AddChild(new ToothSeed(ptr, pName));
      }
    }
    #endregion
    #region private member variables
    private IMesh plaster;
    private string projectPath = string.Empty;
    private IMesh morphedGum = null;
    const uint TagVectorValue = 0x00030006; // (0003, 0006) Float 64
    /// <summary>
    /// Tags written by Save and matched by Load. The seed and boundary elements share the 0x0009
    /// group, and the plaster file name sits in group 0x0007.
    /// </summary>
    const uint TagPlasterPath = 0x00070001;
    const uint TagSeedName = 0x00090001;
    const uint TagSeedElement = 0x00090002;
    const uint TagBoundaryElement = 0x00090003;
    const uint TagBoundaryCode = 0x00090004;
    #endregion
  }
}
