/*
 * Declares a segmentation over a mesh: byte-keyed seeds are set, Propagate runs, and
 * ExportSegmentation returns one part's mesh by short id.
 */
using System.Collections.Generic;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Geometry.Segment
{
    public interface IMeshSegmentation
    {
        Dictionary<int, List<BoundaryCode>> Boundaries { get; }
        short NumberOfParts { get; }
        IDictionary<byte, Seed> Seeds { get; set; }

        void Propagate();
        IMesh ExportSegmentation(short partId);
    }
}
