/*
 * Declares the segmentation project that the commands and view models share. It holds the plaster
 * meshes, the gum seeds of each jaw, boundary curves and landmark groups. It also offers the
 * operations that segment, seal, morph the gum and save or load the project through streams, and
 * it reports changes through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Segment;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;

namespace BrileDor.Segmentation.Model
{
    public interface ISegmentProj : INotifyPropertyChanged
    {
        IMesh Plaster { get; set; }
        IMesh MaxillaPlaster { get; set; }
        IMesh MandiblePlaster { get; set; }
        GumSeed MaxillaSeeds { get; }
        GumSeed MandibleSeeds { get; }
        IMesh MorphedGum { get; set; }
        IMesh ExportModel { get; set; }
        double AvgEdgeLength { get; }
        Dictionary<int, List<NurbsCurve>> Boundaries { get; }
        ICollection<GumSeed> Seeds { get; }
        /// <summary>
        /// SealModelCmd passes either MaxillaSeeds or MandibleSeeds here.
        /// </summary>
        void SealModel(GumSeed side);
        string FileName { get; set; }
        bool IsKeyRelated(byte part, int id);
        IMesh Teeth { get; }
        VectorCollectionGroup Group { get; }
        ObbTree PlasterTree { get; }
        string PlasterPath { get; set; }

        void AutoSegment();
        /// <summary>
        /// LoadToothCmd passes a code from CodeToLabel.ConvertBack and the mesh read from the tooth
        /// file.
        /// </summary>
        void ReverseFindSeed(byte code, IMesh mesh);
        Seed FindSeed(byte code);
        void BoundaryBasedSegment(Seed seed);
        void RestoreRoot(ToothSeed seed);
        void Save(System.IO.Stream stream);
        void Load(System.IO.Stream stream);
        
        Seed GetSeed(byte v);
        IMesh MorphGum();
        void AddSupplementaryGumSeed();
        void AddMandibleSeeds();
        void AddMaxillaSeeds();
    }
}
