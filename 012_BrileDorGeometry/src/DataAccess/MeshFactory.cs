/*
 * Turns model files and streams into IMesh objects and builds meshes procedurally. MakeMesh(path)
 * routes a file by extension to the STL, VRT, PLY or 3DS reader; the STL, VRT and PLY readers
 * collect vertices, add triangles and call Close before returning the mesh. Two binary group
 * layouts share a 128-byte leading block followed by a four-character mark. SaveGroup writes ME01
 * with absolute offsets; AddToKeyedGroup appends CH02 entries keyed by Guid, with offsets counted
 * from an anchor. LoadGroup, the LoadMesh overloads, RetrieveContentTable and ContainsKey read
 * both layouts back. The procedural builders join rings of points with AddTube's arc-length march
 * and close them with AddTop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Globalization;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Tessellation;
using BrileDor.Tools;

namespace BrileDor.Geometry.DataAccess
{
    /// <summary>
    /// convert external 3D model (Stl, vrt, ply, 3ds) to internal mesh object
    /// </summary>
    public static class MeshFactory
    {
        /// <summary>
        /// divide a triangular loop into small triangles, each of its edges smaller than size
        /// </summary>
        /// <param name="src"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static List<HVector> RecursiveDivide(List<HVector> src, float size)
        {
            // Returns a flat vertex list with three entries per output triangle, and reads only
            // src[0], src[1] and src[2]. Each call splits at the midpoints of the edges longer
            // than size and recurses on the pieces. A triangle with no such edge is returned as
            // is. Example: edges 4, 4, 4 with size 3 split once into four triangles with edges 2,
            // giving 12 vertices.
            List<HVector> result = new();
            // lens[k] is the length of the edge from src[k] to src[(k+1)%3]: lens[0] is edge 0-1,
            // lens[1] is edge 1-2 and lens[2] is edge 2-0.
            double[] lens = new double[]
            {
                (src[1]-src[0]).Length,
                (src[2]-src[1]).Length,
                (src[0]-src[2]).Length
            };
            // ctrs[k] is the midpoint of the edge measured by lens[k]; the branches below index
            // both arrays with the same k.
            HVector[] ctrs = new HVector[]
            {
                0.5*(src[0]+src[1]),
                0.5*(src[1]+src[2]),
                0.5*(src[2]+src[0])
            };
            // Four-way split: three corner triangles plus the middle triangle made of the three
            // midpoints, each built from halves of the original edges.
            if (lens[0] > size && lens[1] > size && lens[2] > size)//all edges too long
            {
                result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[0], ctrs[2] }, size));
                result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[1], ctrs[0] }, size));
                result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[2], ctrs[1] }, size));
                result.AddRange(RecursiveDivide(new List<HVector>() { ctrs[0], ctrs[1], ctrs[2] }, size));
            }
            else if (lens[0] > size && lens[1] > size)//two edges too long
            {
                // Edges 0-1 and 1-2 are long. The corner at their shared vertex src[1] is cut off,
                // leaving the quadrilateral src[0], ctrs[0], ctrs[1], src[2].
                result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[1], ctrs[0] }, size));
                // The quadrilateral is split along its shorter diagonal. If src[2]-ctrs[0] is the
                // longer one, the cut runs from src[0] to ctrs[1]; otherwise it runs from src[2]
                // to ctrs[0].
                if ((src[2] - ctrs[0]).Length > (src[0] - ctrs[1]).Length)//edge01 is the longest in new triangles
                {
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[0], ctrs[1] }, size));
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[2], src[0], ctrs[1] }, size));

                }
                else
                {
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[0], src[2] }, size));
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[0], ctrs[1] }, size));
                }
            }
            else if (lens[1] > size && lens[2] > size)
            {
                // Same pattern for edges 1-2 and 2-0. The corner at src[2] is cut off, and the
                // quadrilateral src[0], src[1], ctrs[1], ctrs[2] is split along whichever of
                // src[0]-ctrs[1] and src[1]-ctrs[2] is shorter.
                result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[2], ctrs[1] }, size));
                if ((src[1] - ctrs[2]).Length > (src[0] - ctrs[1]).Length)//edge12 is the longest in new triangles
                {
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[1], ctrs[2] }, size));
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[1], src[0] }, size));

                }
                else
                {
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[0], src[1], ctrs[2] }, size));
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[1], ctrs[2] }, size));
                }
            }
            else if (lens[2] > size && lens[0] > size)
            {
                // Same pattern for edges 2-0 and 0-1. The corner at src[0] is cut off, and the
                // quadrilateral src[1], src[2], ctrs[2], ctrs[0] is split along whichever of
                // src[2]-ctrs[0] and src[1]-ctrs[2] is shorter.
                result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[0], ctrs[2] }, size));
                if ((src[1] - ctrs[2]).Length > (src[2] - ctrs[0]).Length)//edge20 is the longest in new triangles
                {
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[1], src[2], ctrs[0] }, size));
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[2], ctrs[0] }, size));

                }
                else
                {
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[2], ctrs[0] }, size));
                    result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[2], src[1] }, size));
                }
            }
            else if (lens[0] > size)
            {
                // Only edge 0-1 is long: it is bisected and its midpoint is joined to the opposite
                // corner src[2].
                result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[0], src[2] }, size));
                result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[0], src[1] }, size));
            }
            else if (lens[1] > size)
            {
                // Only edge 1-2 is long: its midpoint is joined to the opposite corner src[0].
                result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[1], src[0] }, size));
                result.AddRange(RecursiveDivide(new List<HVector>() { src[0], ctrs[1], src[2] }, size));
            }
            else if (lens[2] > size)
            {
                // Only edge 2-0 is long: its midpoint is joined to the opposite corner src[1].
                result.AddRange(RecursiveDivide(new List<HVector>() { src[2], ctrs[2], src[1] }, size));
                result.AddRange(RecursiveDivide(new List<HVector>() { src[1], ctrs[2], src[0] }, size));
            }
            else
                return src;
            // Reached only after a split; the pieces' vertex lists are concatenated in branch
            // order.
            return result;
        }
        /// <summary>
        /// create an empty mesh
        /// </summary>
        /// <param name="box">bounding box</param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static IMesh MakeMesh(BoundingBox box, float tolerance = 0)
        {
            // The procedural builders and Merge start from this overload; box and tolerance are
            // passed to TriSet unchanged.
            return new TriSet(4, box, tolerance);
        }
        /// <summary>
        /// create a mesh from an external file
        /// </summary>
        /// <param name="path">external file name</param>
        /// <param name="tolerance">unreliable tolerance</param>
        /// <returns></returns>
        public static IMesh MakeMesh(string path, float tolerance = 0)
        {
            // A null or empty path, a missing file and an unrecognized extension all fall through
            // to an empty mesh with a default box and zero tolerance, so callers get no exception
            // for those cases.
            if (!string.IsNullOrEmpty(path))
            {
                FileInfo info = new(path);
                if (info.Exists)
                {
                    // The file is opened read-only with FileShare.Read and disposed when the using
                    // block ends, after the chosen loader has returned.
                    using (FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Matching is on the lowercased extension, so .STL and .stl take the same
                        // branch.
                        switch (info.Extension.ToLower())
                        {
                            case ".stl":
                                return LoadStl(input, tolerance);
                            case ".vrt":
                                return LoadVrt(input, tolerance);
                            case ".ply":
                                return LoadPly(input, tolerance);
                            case ".3ds":
                                // The 3DS branch gets the stream plus a BinaryReader on it and
                                // does not receive tolerance.
                                ThreeDsLoader loader = new(input, new BinaryReader(input));
                                return loader.Load();
                            default:
                                return MakeMesh(new BoundingBox(), 0);
                        }
                    }
                }
            }
            return MakeMesh(new BoundingBox(), 0);
        }
        /// <summary>
        /// create a tube mesh from a polyline
        /// </summary>
        /// <param name="polyline">polyline object</param>
        /// <param name="radius">radius through the vertices, part to tube, part to column</param>
        /// <param name="side">resolution of radius</param>
        /// <returns></returns>
        public static IMesh MakeMesh(IPolyline2 polyline, double radius, int side)
        {
            if (polyline == null)
                throw new ArgumentNullException("MakeMesh polyline is null");
            // A non-positive radius is replaced by 0.5 and fewer than three sides by three, so
            // each ring has at least three points at a nonzero radius.
            if (radius <= 0)
                radius = 0.5;
            if (side < 3)
                side = 3;
            // The box covers every polyline vertex and is widened by radius to leave room for the
            // rings built around those vertices.
            BoundingBox box = new();
            foreach (HVector vect in polyline)
            {
                box.AddPoint(vect);
            }
            box.Expand(radius);
            IMesh result = MakeMesh(box, 0);
            // With fewer than two points no ring is built, and an empty, closed mesh is returned.
            if (polyline.Count >= 2)
            {
                // One ring is built per polyline vertex, and each new ring is joined to the
                // previous one with AddTube, so n points yield n-1 tube sections.
                IList<HVector> prior = GetLoop(polyline, 0, radius, side);
                for (int i = 1; i < polyline.Count; i++)
                {
                    IList<HVector> loop = GetLoop(polyline, i, radius, side);
                    AddTube(result, prior, loop);
                    // The first ring is capped once, in reversed order, so its cap winds opposite
                    // to the last ring's cap. With exactly two points both caps are added in the
                    // same iteration.
                    if (i == 1)
                    {
                        List<HVector> temp = new();
                        for (int j = prior.Count - 1; j >= 0; j--)
                            temp.Add(prior[j]);
                        AddTop(result, temp);
                    }
                    if (i == polyline.Count - 1)
                    {
                        AddTop(result, loop);
                    }
                    prior = loop;
                }
            }
            result.Close();
            return result;
        }

        /// <summary>
        /// Builds the ring of side points around vertex i, in the plane of the two directions
        /// HVector.GetOrthoDirs returns for the local tangent.
        /// </summary>
        private static IList<HVector> GetLoop(IPolyline2 line, int i, double radius, int side)
        {
            (HVector xdir, HVector ydir) dirs;
            // Interior vertices use the central difference line[i+1]-line[i-1], and end vertices
            // use a one-sided difference. When IsLooped, the tangent wraps through index Count-2
            // at the start and index 1 at the end, which matches a loop whose last point repeats
            // its first.
            if (i == 0)
                dirs = line.IsLooped ? HVector.GetOrthoDirs(line[i + 1] - line[line.Count - 2]) : HVector.GetOrthoDirs(line[i + 1] - line[i]);
            else if (i == line.Count - 1)
                dirs = line.IsLooped ? HVector.GetOrthoDirs(line[1] - line[i - 1]) : HVector.GetOrthoDirs(line[i] - line[i - 1]);
            else
                dirs = HVector.GetOrthoDirs(line[i + 1] - line[i - 1]);
            List<HVector> loop = new();
            for (int j = 0; j < side; j++)
            {
                // Angles step by 2π/side from 0; for side 4 the points sit one radius along +xdir,
                // +ydir, -xdir and -ydir. The first point is not repeated at the end; Reposition
                // inside AddTube closes the ring.
                double angle = 2 * j * Math.PI / side;
                loop.Add(line[i] + radius * dirs.xdir * Math.Cos(angle) + radius * dirs.ydir * Math.Sin(angle));
            }
            return loop;
        }

        /// <summary>
        /// load a group of meshes assembled in a file
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static ICollection<IMesh> LoadGroup(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException();
            // Header positions are taken relative to the stream's current position, while the ME01
            // offsets themselves are absolute stream positions.
            long startPos = input.Position;
            // The 128 leading bytes, the 4-character mark and a 4-byte count are the least a group
            // header needs.
            if (input.Length < startPos + 128 + 8)//not enough space to hold an model format
                throw new ArgumentException();
            // The reader is not disposed, so the caller's stream stays open.
            BinaryReader reader = new(input);
            List<IMesh> results = new();
            input.Position = startPos + 128;
            // The mark is read as four characters through BinaryReader's default UTF-8 decoding,
            // which matches the four ASCII characters written by SaveGroup and AddToKeyedGroup.
            string mark = new(reader.ReadChars(4));

            switch (mark)
            {
                // ME01 layout: the count, then count 64-bit offsets, each the absolute stream
                // position of one mesh record.
                case "ME01":
                    int num1 = reader.ReadInt32();
                    List<long> offsets1 = new();
                    for (int i = 0; i < num1; i++)
                        offsets1.Add(reader.ReadInt64());
                    // All offsets are collected before any mesh is read, because LoadMesh moves
                    // the stream position.
                    for (int i = 0; i < num1; i++)
                    {
                        IMesh mesh = LoadMesh(input, 0, offsets1[i]);
                        results.Add(mesh);
                    }
                    break;
                // CH02 layout: the count, a 64-bit anchor, then count entries of a 16-byte Guid
                // and a 64-bit offset that is added to the anchor.
                case "CH02":
                    int num2 = reader.ReadInt32();
                    long anchor = reader.ReadInt64();
                    List<KeyValuePair<Guid, long>> buffer2 = new();
                    for (int i = 0; i < num2; i++)
                    {
                        KeyValuePair<Guid, long> pair = new(new Guid(reader.ReadBytes(16)), reader.ReadInt64());
                        buffer2.Add(pair);
                    }
                    for (int i = 0; i < num2; i++)
                    {
                        IMesh mesh = LoadMesh(input, anchor, buffer2[i].Value);
                        results.Add(mesh);
                    }
                    break;
            }
            // An unrecognized mark yields an empty list rather than an exception, unlike the index
            // and key overloads of LoadMesh.
            return results;
        }
        /// <summary>
        /// load a mesh stored at an offset in a stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="startPos"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static IMesh LoadMesh(Stream stream, long startPos, long offset)
        {
            // Record layout, as written by SaveMesh: int32 vertex count, three floats per vertex,
            // uint32 triangle count, three int32 indices per triangle. Example: 3 vertices and 1
            // triangle take 4+36+4+12 = 56 bytes.
            stream.Position = startPos + offset;
            BinaryReader reader = new(stream);
            int nP = reader.ReadInt32();
            // The sign of the count is ignored. int.MinValue is rejected because Math.Abs
            // overflows on it, and 12 bytes per vertex must fit in the rest of the stream, so a
            // corrupt count fails before the array is allocated.
            if (nP == int.MinValue || 12L * Math.Abs(nP) > stream.Length - stream.Position)
                throw new InvalidDataException("LoadMesh: vertex count exceeds stream");
            HVector[] points = new HVector[Math.Abs(nP)];
            BoundingBox box = new();
            for (int i = 0; i < Math.Abs(nP); i++)
            {
                // Coordinates are widened from float and given w = 1; the box is the exact extent
                // of the vertices, with no padding.
                points[i] = new HVector(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1);
                box.AddPoint(points[i]);
            }
            uint nT = reader.ReadUInt32();
            // Same size guard for triangles, computed in long so a large uint count cannot
            // overflow the product.
            if (12L * nT > stream.Length - stream.Position)
                throw new InvalidDataException("LoadMesh: triangle count exceeds stream");
            TriSet mesh = new(nT, box, 0);
            for (int i = 0; i < nT; i++)
            {
                // VertexAt throws InvalidDataException for any index outside the vertex array.
                mesh.AddTriangle(VertexAt(points, reader.ReadInt32()), VertexAt(points, reader.ReadInt32()), VertexAt(points, reader.ReadInt32()));
            }
            mesh.Close();
            return mesh;
        }
        /// <summary>
        /// load a mesh from a input group file or stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="index">index of mesh</param>
        /// <returns></returns>
        public static IMesh LoadMesh(Stream stream, int index)
        {
            if (stream == null)
                throw new ArgumentNullException("LoadMesh: stream is null");
            // The header is parsed as in LoadGroup, but only the requested record is loaded.
            long startPos = stream.Position;
            if (stream.Length < startPos + 128 + 8)//not enough space to hold an model format
                throw new ArgumentException("LoadMesh: stream is too short");
            BinaryReader reader = new(stream);
            stream.Position = startPos + 128;
            string mark = new(reader.ReadChars(4));
            switch (mark)
            {
                case "ME01":
                    int _num1 = reader.ReadInt32();
                    List<long> _offsets1 = new();
                    // index is checked against the stored count before the offset table is read;
                    // an out-of-range index throws ArgumentException.
                    if (index < 0 || _num1 <= index)
                        throw new ArgumentException("stream contain fewer model");
                    for (int i = 0; i < _num1; i++)
                        _offsets1.Add(reader.ReadInt64());
                    return LoadMesh(stream, 0, _offsets1[index]);
                case "CH02":
                    int _num2 = reader.ReadInt32();
                    if (index < 0 || _num2 <= index)
                        throw new ArgumentException("stream contain fewer model");
                    long _anchor = reader.ReadInt64();
                    List<KeyValuePair<Guid, long>> _buffer2 = new();
                    for (int i = 0; i < _num2; i++)
                    {
                        KeyValuePair<Guid, long> pair = new(new Guid(reader.ReadBytes(16)), reader.ReadInt64());
                        _buffer2.Add(pair);
                    }
                    return LoadMesh(stream, _anchor, _buffer2[index].Value);
                default:
                    // Unlike LoadGroup, an unknown mark is an error here.
                    throw new FormatException("unknown stream format");
            }
        }

        /// <summary>
        /// load a mesh object from a CH02 model group format file, identified by a key (Guid)
        /// </summary>
        /// <param name="stream">file stream</param>
        /// <param name="key">identifier</param>
        /// <returns></returns>
        public static IMesh LoadMesh(Stream stream, Guid key)
        {
            if (stream == null)
                throw new ArgumentNullException("LoadMesh: stream is null");
            long startPos = stream.Position;
            if (stream.Length < startPos + 128 + 8)//not enough space to hold an model format
                throw new ArgumentException("LoadMesh: stream is too short");
            BinaryReader reader = new(stream);
            stream.Position = startPos + 128;
            string mark = new(reader.ReadChars(4));
            // Only CH02 carries keys; any other mark throws FormatException.
            if (mark == "CH02")
            {
                int num = reader.ReadInt32();
                long startOff = reader.ReadInt64();
                // Entries are scanned in table order and the first matching Guid wins.
                // AddToKeyedGroup appends at the end of the table, so with duplicate keys the
                // entry added earliest is returned.
                for (int i = 0; i < num; i++)
                {
                    if (new Guid(reader.ReadBytes(16)) == key)
                    {
                        long offSet = reader.ReadInt64();
                        return LoadMesh(stream, startOff, offSet);
                    }
                    // Skips the 8-byte offset of a non-matching entry to land on the next Guid.
                    stream.Position += 8;
                }
                throw new FormatException("LoadMesh: Key not found");
            }
            throw new FormatException("LoadMesh: unknown stream format");
        }
        /// <summary>
        /// create an new model group file and save the group
        /// </summary>
        /// <param name="output"></param>
        /// <param name="models"></param>
        public static void SaveGroup(Stream output, ICollection<IMesh> models)
        {
            if (output == null)
                throw new ArgumentNullException();
            if (!output.CanWrite)
                throw new ArgumentException();
            // Writes an ME01 group at the current position; the offset table is reserved first and
            // patched as each mesh is written.
            long startPos = output.Position;
            BinaryWriter writer = new(output);
            // The 128 leading bytes are written as zeros.
            writer.Write(new byte[128]);
            writer.Write("ME01".ToCharArray());
            writer.Write(models.Count);
            // Placeholder for count 64-bit offsets, filled in by the loop below.
            writer.Write(new byte[8 * models.Count]);
            int idx = 0;
            foreach (IMesh model in models)
            {
                // startOff is the absolute position where this record begins. The writer seeks to
                // slot idx at startPos+136+8·idx (128 leading bytes, 4-byte mark, 4-byte count),
                // stores startOff and seeks back. Example at position 0 with two meshes: the slots
                // are at 136 and 144, and the first record starts at 152.
                long startOff = output.Position;
                output.Position = startPos + 128 + 8 + 8 * idx;
                writer.Write(startOff);
                output.Position = startOff;
                SaveMesh(writer, model);
                idx++;
            }
            // Flushed but not disposed, leaving the stream open for the caller.
            writer.Flush();
        }
        /// <summary>
        /// Appends one mesh under key to a CH02 group and writes the header first when the stream
        /// is positioned at its end. Duplicate keys are not checked; ContainsKey can test for one
        /// beforehand.
        /// </summary>
        public static void AddToKeyedGroup(Stream stream, Guid key, IMesh model)
        {
            if (stream == null)
                throw new ArgumentNullException("stream is null");
            if (!stream.CanWrite)
                throw new ArgumentException("stream cannot write");
            if (!stream.CanRead)
                throw new ArgumentException("stream cannot read");
            long startpos = stream.Position;
            BinaryWriter wrtr = new(stream);
            BinaryReader rdr = new(stream);
            int number = 0;
            // At the stream end a new header is started: 128 zero bytes and the mark, with count
            // and anchor written below.
            if (startpos == stream.Length)
            {
                wrtr.Write(new byte[128]);
                wrtr.Write("CH02".ToCharArray());
            }
            else
            {
                // Otherwise the existing mark is verified and the count is read. The position then
                // steps back 4 bytes so the incremented count overwrites the old one in place.
                stream.Position += 128;
                if (new string(rdr.ReadChars(4)) != "CH02")
                    throw new ArgumentException("stream is not CH02");
                number = rdr.ReadInt32();
                stream.Position -= 4;
            }
            number++;
            wrtr.Write(number);
            // anchor is where mesh records start: 128 leading bytes, 16 header bytes (mark, count,
            // anchor) and 24 bytes per entry (16-byte Guid plus 8-byte offset). It is counted from
            // position 0, as is the anchor+offset that LoadMesh reads, so the group is expected to
            // begin at the start of the stream.
            long anchor = 128 + 16 + number * 24;
            wrtr.Write(anchor);
            // The record is appended after the 24-byte entry is inserted, so its offset from the
            // new anchor is stream.Length + 24 - anchor. Example for a new stream: length 144
            // after the header, number 1, anchor 168, offset 0. A second mesh after a first record
            // of S bytes gives anchor 192 and offset S. Older offsets stay valid because the
            // anchor and the records both move down by 24 bytes.
            long length = stream.Length + 24 - anchor;
            byte[] bytes = key.ToByteArray();

            // The entry is the 16 Guid bytes followed by the 8 bytes of the offset from
            // BitConverter.
            Array.Resize(ref bytes, 24);
            byte[] lengthBytes = BitConverter.GetBytes(length);
            for (int j = 0; j < lengthBytes.Length; j++)
                bytes[j + 16] = lengthBytes[j];
            // The entry goes right after the existing ones: the position after the anchor is the
            // table start, plus 24 bytes for each of the number-1 earlier entries.
            Utility.Insert(stream, bytes, stream.Position + (number - 1) * 24, 4096);
            // After the insertion, the mesh record is written at the new end of the stream.
            stream.Position = stream.Length;
            SaveMesh(wrtr, model);
            wrtr.Flush();
        }

        /// <summary>
        /// Writes one record in the order LoadMesh reads it back. Coordinates are narrowed to
        /// float, so precision beyond single accuracy is lost. Only X, Y and Z are stored; the
        /// loader sets w back to 1.
        /// </summary>
        static void SaveMesh(BinaryWriter writer, IMesh model)
        {
            writer.Write(model.NumOfPoints);
            for (uint k = 0; k < model.NumOfPoints; k++)
            {
                HVector p = model[k];
                writer.Write((float)p.X);
                writer.Write((float)p.Y);
                writer.Write((float)p.Z);
            }
            writer.Write(model.NumOfTriangles);
            // IndexArray is read three entries per triangle, in triangle order.
            for (int k = 0; k < model.NumOfTriangles; k++)
            {
                writer.Write(model.IndexArray[k * 3]);
                writer.Write(model.IndexArray[k * 3 + 1]);
                writer.Write(model.IndexArray[k * 3 + 2]);
            }
        }
        /// <summary>
        /// method to quickly get an index of models in a file stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="startPos"></param>
        /// <returns>an index structure IList<KeyValuePair<Guid, long>></returns>
        public static IList<KeyValuePair<Guid, long>> RetrieveContentTable(Stream stream, out long startPos)
        {
            if (stream == null)
                throw new ArgumentNullException("RetrieveContentTable: stream is null");
            long orig_startPos = stream.Position;
            // 144 bytes are the 128 leading bytes plus the mark, count and anchor (4+4+8).
            if (stream.Length < orig_startPos + 128 + 16)//not enough space for a CH02 file
                throw new ArgumentException("RetrieveContentTable: stream contains no header");
            stream.Position += 128;
            BinaryReader reader = new(stream);
            string mark = new(reader.ReadChars(4));
            if (mark != "CH02")
                throw new ArgumentException("RetrieveContentTable: stream is not CH02");
            int num = reader.ReadInt32();
            // startPos receives the anchor. Each returned offset must be added to it to get the
            // record's position, as LoadMesh(stream, startPos, offset) does.
            startPos = reader.ReadInt64();
            List<KeyValuePair<Guid, long>> buffer = new();
            for (int i = 0; i < num; i++)
            {
                KeyValuePair<Guid, long> pair = new(new Guid(reader.ReadBytes(16)), reader.ReadInt64());
                buffer.Add(pair);
            }
            // The stream is left just past the table, not restored to where it started.
            return buffer;
        }

        /// <summary>
        /// Walks the CH02 table like RetrieveContentTable, but stops at the first matching Guid and
        /// builds no list; its error messages carry RetrieveContentTable's name.
        /// </summary>
        public static bool ContainsKey(Stream stream, Guid key)
        {
            if (stream == null)
                throw new ArgumentNullException("RetrieveContentTable: stream is null");
            long orig_startPos = stream.Position;
            if (stream.Length < orig_startPos + 128 + 16)//not enough space for a CH02 file
                throw new ArgumentException("RetrieveContentTable: stream contains no header");
            stream.Position += 128;
            BinaryReader reader = new(stream);
            string mark = new(reader.ReadChars(4));
            if (mark != "CH02")
                throw new ArgumentException("RetrieveContentTable: stream is not CH02");
            int num = reader.ReadInt32();
            // The anchor and each offset are read only to step past them.
            reader.ReadInt64();
            for (int i = 0; i < num; i++)
            {
                Guid orig_key = new(reader.ReadBytes(16));
                reader.ReadInt64();
                if (orig_key == key)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// make a box
        /// by calling MakeMesh(BoundingBox, tolerance)
        /// then AddTriangle to make a 3D box
        /// </summary>
        /// <param name="dimension"></param>
        /// <returns></returns>
        public static IMesh MakeBox(HVector dimension)
        {
            // The corners come from BoundingBox.GetCorner. The twelve triangles pair up into six
            // faces over corners {0,1,4,5}, {2,3,6,7}, {1,3,5,7}, {0,2,4,6}, {0,1,2,3} and
            // {4,5,6,7}, the same index pattern as the first branch of MakeBox(IList<HVector>).
            BoundingBox box = new(new Point3D(0, 0, 0))
            {
                Dimension = dimension
            };
            IMesh mesh = MakeMesh(box, 0);
            mesh.AddTriangle(box.GetCorner(0), box.GetCorner(1), box.GetCorner(5));
            mesh.AddTriangle(box.GetCorner(0), box.GetCorner(5), box.GetCorner(4));
            mesh.AddTriangle(box.GetCorner(3), box.GetCorner(2), box.GetCorner(7));
            mesh.AddTriangle(box.GetCorner(7), box.GetCorner(2), box.GetCorner(6));
            mesh.AddTriangle(box.GetCorner(1), box.GetCorner(3), box.GetCorner(7));
            mesh.AddTriangle(box.GetCorner(7), box.GetCorner(5), box.GetCorner(1));
            mesh.AddTriangle(box.GetCorner(0), box.GetCorner(4), box.GetCorner(6));
            mesh.AddTriangle(box.GetCorner(6), box.GetCorner(2), box.GetCorner(0));
            mesh.AddTriangle(box.GetCorner(0), box.GetCorner(2), box.GetCorner(1));
            mesh.AddTriangle(box.GetCorner(1), box.GetCorner(2), box.GetCorner(3));
            mesh.AddTriangle(box.GetCorner(4), box.GetCorner(5), box.GetCorner(6));
            mesh.AddTriangle(box.GetCorner(6), box.GetCorner(5), box.GetCorner(7));
            mesh.Close();
            return mesh;
        }
        /// <summary>
        /// make a new box, by calling MakeMesh(BoundingBox, tolerance)
        /// then AddTriangle to make a 3D box
        /// </summary>
        /// <param name="vertices"></param>
        /// <returns></returns>
        public static IMesh MakeBox(IList<HVector> vertices)
        {
            // Only the first eight vertices are used; fewer than eight throws ArgumentException.
            if (vertices.Count < 8)
                throw new ArgumentException("Factory.MakeBox");
            BoundingBox box = new();
            HVector center = new(0, 0, 0, 1);
            for (int i = 0; i < 8; i++)
            {
                box.AddPoint(vertices[i]);
                center += vertices[i];
            }
            // center is the average of the eight corners and serves as the reference point for the
            // orientation test.
            center /= 8;
            // The first branch is kept when the normal of triangle (0,1,5) points away from the
            // centre. Otherwise every triangle is emitted with its last two corners swapped, which
            // flips the whole box so that this triangle's normal points away from the centre.
            HVector ctr1 = (vertices[0] + vertices[1] + vertices[5]) / 3;
            HVector norm1 = (vertices[1] - vertices[0]).Cross(vertices[5] - vertices[0]);

            IMesh mesh = MakeMesh(box, 0);
            if (norm1.Dot(ctr1 - center) > 0)
            {
                mesh.AddTriangle(vertices[0], vertices[1], vertices[5]);
                mesh.AddTriangle(vertices[0], vertices[5], vertices[4]);
                mesh.AddTriangle(vertices[3], vertices[2], vertices[7]);
                mesh.AddTriangle(vertices[7], vertices[2], vertices[6]);
                mesh.AddTriangle(vertices[1], vertices[3], vertices[7]);
                mesh.AddTriangle(vertices[7], vertices[5], vertices[1]);
                mesh.AddTriangle(vertices[0], vertices[4], vertices[6]);
                mesh.AddTriangle(vertices[6], vertices[2], vertices[0]);
                mesh.AddTriangle(vertices[0], vertices[2], vertices[1]);
                mesh.AddTriangle(vertices[1], vertices[2], vertices[3]);
                mesh.AddTriangle(vertices[4], vertices[5], vertices[6]);
                mesh.AddTriangle(vertices[6], vertices[5], vertices[7]);
            }
            else
            {

                mesh.AddTriangle(vertices[0], vertices[5], vertices[1]);
                mesh.AddTriangle(vertices[0], vertices[4], vertices[5]);
                mesh.AddTriangle(vertices[3], vertices[7], vertices[2]);
                mesh.AddTriangle(vertices[7], vertices[6], vertices[2]);
                mesh.AddTriangle(vertices[1], vertices[7], vertices[3]);
                mesh.AddTriangle(vertices[7], vertices[1], vertices[5]);
                mesh.AddTriangle(vertices[0], vertices[6], vertices[4]);
                mesh.AddTriangle(vertices[6], vertices[0], vertices[2]);
                mesh.AddTriangle(vertices[0], vertices[1], vertices[2]);
                mesh.AddTriangle(vertices[1], vertices[3], vertices[2]);
                mesh.AddTriangle(vertices[4], vertices[6], vertices[5]);
                mesh.AddTriangle(vertices[6], vertices[7], vertices[5]);
            }
            mesh.Close();
            return mesh;
        }

        /// <summary>
        /// Tiles a rectangle in the plane spanned by uDir and vDir with ceil(size.X/gridSize) by
        /// ceil(size.Y/gridSize) cells, two triangles each, starting at centre minus half the size.
        /// Example: size (10,4) and gridSize 3 give 4 × 2 cells and 16 triangles covering 12 × 6,
        /// so the grid overshoots on the +u and +v sides.
        /// </summary>
        public static IMesh GetPlaneMesh(HVector uDir, HVector vDir, HVector centre, HVector size, double gridSize)
        {
            // The box takes points a full size out from centre in each direction, twice the
            // half-extent of the nominal rectangle, and is then widened by 0.5.
            BoundingBox bb = new();
            bb.AddPoint(centre);
            bb.AddPoint(centre + size.X * uDir);
            bb.AddPoint(centre + size.Y * vDir);
            bb.AddPoint(centre + size.X * uDir + size.Y * vDir);
            bb.AddPoint(centre - size.X * uDir);
            bb.AddPoint(centre - size.Y * vDir);
            bb.AddPoint(centre - size.X * uDir - size.Y * vDir);
            bb.Expand(0.5);
            IMesh meshBox = MakeMesh(bb, 0);
            HVector p00 = centre - 0.5 * size.X * uDir - 0.5 * size.Y * vDir;
            for (int i = 0; i < Math.Ceiling(size.X / gridSize); i++)
            {
                for (int j = 0; j < Math.Ceiling(size.Y / gridSize); j++)
                {
                    HVector v00 = p00 + i * gridSize * uDir + j * gridSize * vDir;
                    // Both triangles of a cell run along u before v, so every cell has the same
                    // winding.
                    meshBox.AddTriangle(v00, v00 + gridSize * uDir, v00 + gridSize * uDir + gridSize * vDir);
                    meshBox.AddTriangle(v00, v00 + gridSize * uDir + gridSize * vDir, v00 + gridSize * vDir);
                }
            }
            meshBox.Close();
            return meshBox;
        }

        /// <summary>
        /// generate a planar mesh on cutting plane within box
        /// </summary>
        /// <param name="sectionPlane"></param>
        /// <param name="box"></param>
        /// <param name="gridSize"></param>
        /// <returns></returns>
        public static IMesh GeneratePlaneMesh(Plane sectionPlane, BoundingBox box, double gridSize)
        {
            XForm xform = sectionPlane.GetPrimaryVectors();
            HVector uDir = xform.GetDir(AxisDir.X);
            HVector vDir = xform.GetDir(AxisDir.Y);
            HVector pointMin = new(double.MaxValue, double.MaxValue, 0, 1);
            HVector pointMax = new(-double.MaxValue, -double.MaxValue, 0, 1);
            // Each of the eight box corners is projected onto uDir and vDir; the smallest and
            // largest projections give the box's extent in plane coordinates.
            for (byte j = 0; j < 8; j++)
            {
                double uLen = uDir.Dot(box.get_Corner(j));
                double vLen = vDir.Dot(box.get_Corner(j));
                if (pointMin.X > uLen)
                    pointMin.X = uLen;
                if (pointMax.X < uLen)
                    pointMax.X = uLen;
                if (pointMin.Y > vLen)
                    pointMin.Y = vLen;
                if (pointMax.Y < vLen)
                    pointMax.Y = vLen;
            }
            // The grid is centred on the projection of the box centre and sized 10% beyond the
            // extent; GetPlaneMesh uses only X and Y of the difference. Example: u projections
            // from -2 to 3 give size.X = 5.5.
            return MeshFactory.GetPlaneMesh(uDir, vDir, sectionPlane.Project(box.Center), 1.1 * (pointMax - pointMin), gridSize);
        }

        #region Model factory
        /// <summary>
        /// Parses the three numbers after the first "vertex" in a lowercased, tab-free,
        /// right-trimmed line. x ends at the first space, z starts at the last space and y lies
        /// between; the callers' TrimEnd keeps that last space in front of z. NumberStyles.Float
        /// allows the surrounding whitespace. Example: "vertex 1.5 -2 3e1" gives (1.5, -2, 30). A
        /// field that does not parse is 0, the value TryParse outputs on failure.
        /// </summary>
        static HVector ExtractVector(String text)
        {
            text = text.Substring(text.IndexOf("vertex", 0) + 6);
            text = text.TrimStart();
            int num = text.IndexOf(" ");
            float.TryParse(text.Substring(0, num), NumberStyles.Float, CultureInfo.InvariantCulture, out float x);
            int num2 = text.LastIndexOf(" ");
            float.TryParse(text.Substring(num, num2 - num), NumberStyles.Float, CultureInfo.InvariantCulture, out float y);
            float.TryParse(text.Substring(num2), NumberStyles.Float, CultureInfo.InvariantCulture, out float z);
            return new HVector(x, y, z, 1);
        }

        /// <summary>
        /// Reads one big-endian value: the bytes are reversed before BitConverter, which gives the
        /// right value on a little-endian host. Every type is returned as double, so 64-bit
        /// integers beyond 2^53 lose precision. decimal, which ReadLittleE accepts, and any other
        /// type throw InvalidDataException.
        /// </summary>
        internal static double ReadBigE(BinaryReader reader, Type type)
        {
            if (type == typeof(sbyte))
                return reader.ReadSByte();
            else if (type == typeof(byte))
                return reader.ReadByte();
            else if (type == typeof(short))
            {
                byte[] bytes = reader.ReadBytes(2);
                Array.Reverse(bytes);
                return BitConverter.ToInt16(bytes, 0);
            }
            else if (type == typeof(ushort))
            {
                byte[] bytes = reader.ReadBytes(2);
                Array.Reverse(bytes);
                return BitConverter.ToUInt16(bytes, 0);
            }
            else if (type == typeof(int))
            {
                byte[] bytes = reader.ReadBytes(4);
                Array.Reverse(bytes);
                return BitConverter.ToInt32(bytes, 0);
            }
            else if (type == typeof(uint))
            {
                byte[] bytes = reader.ReadBytes(4);
                Array.Reverse(bytes);
                return BitConverter.ToUInt32(bytes, 0);
            }
            else if (type == typeof(long))
            {
                byte[] bytes = reader.ReadBytes(8);
                Array.Reverse(bytes);
                return BitConverter.ToInt64(bytes, 0);
            }
            else if (type == typeof(ulong))
            {
                byte[] bytes = reader.ReadBytes(8);
                Array.Reverse(bytes);
                return BitConverter.ToUInt64(bytes, 0);
            }
            else if (type == typeof(float))
            {
                byte[] bytes = reader.ReadBytes(4);
                Array.Reverse(bytes);
                return BitConverter.ToSingle(bytes, 0);
            }
            else if (type == typeof(double))
            {
                byte[] bytes = reader.ReadBytes(8);
                Array.Reverse(bytes);
                return BitConverter.ToDouble(bytes, 0);
            }
            else throw new InvalidDataException();
        }

        /// <summary>
        /// BinaryReader reads little-endian on any host, so each type maps straight onto its Read
        /// method.
        /// </summary>
        internal static double ReadLittleE(BinaryReader reader, Type type)
        {
            if (type == typeof(sbyte))
                return reader.ReadSByte();
            else if (type == typeof(byte))
                return reader.ReadByte();
            else if (type == typeof(short))
                return reader.ReadInt16();
            else if (type == typeof(ushort))
                return reader.ReadUInt16();
            else if (type == typeof(int))
                return reader.ReadInt32();
            else if (type == typeof(uint))
                return reader.ReadUInt32();
            else if (type == typeof(long))
                return reader.ReadInt64();
            else if (type == typeof(ulong))
                return reader.ReadUInt64();
            else if (type == typeof(float))
                return reader.ReadSingle();
            else if (type == typeof(double))
                return reader.ReadDouble();
            else if (type == typeof(decimal))
                return (double)reader.ReadDecimal();
            else throw new InvalidDataException();
        }

        /// <summary>
        /// Single-threaded STL reader. The file is binary when its length is exactly 84 + 50 ×
        /// facet count and is parsed as ASCII otherwise. Both paths pass over the data twice: first
        /// to size the box (and, for ASCII, count triangles), then to add the triangles.
        /// </summary>
        public static IMesh LoadStl_old(Stream input, float tolerance)
        {
            using (BinaryReader reader = new(input))
            {
                // Files under 84 bytes cannot hold the 80-byte header and the 32-bit facet count,
                // so they give an empty mesh.
                if (input.Length < 84)
                    return MakeMesh(new BoundingBox(), 0);
                input.Position = 80;
                uint num = reader.ReadUInt32();
                // A binary facet is 50 bytes: a 12-byte normal, three float vertices in 36 bytes
                // and 2 attribute bytes. Example: one facet means exactly 134 bytes.
                if ((num * 50 + 84) == input.Length)
                {
                    BoundingBox box = new();
                    // Stepping back to 82 lets every iteration skip 14 bytes, the previous facet's
                    // 2 attribute bytes plus this facet's 12-byte normal. The first read lands at
                    // 96 and the next at 146.
                    input.Position -= 2;
                    float[] buffer = new float[3];
                    for (int j = 0; j < num; j++)
                    {
                        input.Position += 14;
                        byte[] bytes = reader.ReadBytes(36);
                        Buffer.BlockCopy(bytes, 0, buffer, 0, 12);
                        box.AddPoint(new HVector(buffer));
                        Buffer.BlockCopy(bytes, 12, buffer, 0, 12);
                        box.AddPoint(new HVector(buffer));
                        Buffer.BlockCopy(bytes, 24, buffer, 0, 12);
                        box.AddPoint(new HVector(buffer));
                    }
                    // The box is expanded by a quarter of its diagonal length before the mesh is
                    // created with it.
                    box.Expand(0.25 * box.Dimension.Length);
                    // The second pass restarts at 82 and reads the same 36 bytes per facet, now
                    // keeping all three vertices.
                    input.Position = 82;
                    TriSet mesh_bin = new(num, box, tolerance);
                    for (int j = 0; j < num; j++)
                    {
                        input.Position += 14;
                        byte[] bytes = reader.ReadBytes(36);
                        Buffer.BlockCopy(bytes, 0, buffer, 0, 12);
                        HVector pt0 = new(buffer);
                        Buffer.BlockCopy(bytes, 12, buffer, 0, 12);
                        HVector pt1 = new(buffer);
                        Buffer.BlockCopy(bytes, 24, buffer, 0, 12);
                        HVector pt2 = new(buffer);
                        mesh_bin.AddTriangle(pt0, pt1, pt2);
                    }
                    mesh_bin.Close();
                    return mesh_bin;
                }
                else
                {
                    // ASCII path: the first pass counts "endloop" lines as triangles and feeds
                    // every "vertex" line into the box.
                    num = 0;
                    input.Position = 0;
                    using (StreamReader sr_new = new(input))
                    {
                        string line;
                        BoundingBox box_new = new();
                        while ((line = sr_new.ReadLine()) != null)
                        {
                            line = line.ToLower();
                            line = line.TrimEnd();
                            line = line.Replace("\t", " ");
                            if (line.Contains("vertex"))
                            {
                                box_new.AddPoint(ExtractVector(line));
                            }
                            else if (line.Contains("endloop"))
                                num++;
                        }
                        box_new.Expand(0.25 * box_new.Dimension.Length);
                        // The second pass rewinds the underlying stream and reads it again through
                        // the same StreamReader. Vertices are queued, and each "endloop" emits one
                        // triangle from the three oldest queued vertices.
                        input.Position = 0;
                        TriSet mesh_new = new(num, box_new, tolerance);
                        Queue<HVector> all_vertex = new();
                        while ((line = sr_new.ReadLine()) != null)
                        {
                            line = line.ToLower();
                            line = line.TrimEnd();
                            line = line.Replace("\t", " ");
                            if (line.Contains("vertex"))
                            {
                                all_vertex.Enqueue(ExtractVector(line));
                            }
                            else if (line.Contains("endloop"))
                            {
                                mesh_new.AddTriangle(all_vertex.Dequeue(), all_vertex.Dequeue(), all_vertex.Dequeue());
                            }
                        }
                        mesh_new.Close();
                        return mesh_new;
                    }
                }
            }
        }

        /// <summary>
        /// Same binary test and box padding as LoadStl_old, but the binary path hands facet bytes
        /// to a background worker, which adds the triangles while this thread reads the file.
        /// </summary>
        public static IMesh LoadStl(Stream input, float tolerance)
        {
            using (BinaryReader reader = new(input))
            {
                if (input.Length < 84)
                    return MakeMesh(new BoundingBox(), 0);
                input.Position = 80;
                uint num = reader.ReadUInt32();
                if ((num * 50 + 84) == input.Length)
                {
                    BoundingBox box = new();
                    // The box pass starts at 82 and skips 38 bytes per facet: 2 attribute bytes,
                    // the 12-byte normal and the first two vertices. Only the third vertex of each
                    // facet (the first at offset 120) goes into the box before the
                    // quarter-diagonal padding.
                    input.Position -= 2;
                    float[] buffer = new float[3];
                    for (int j = 0; j < num; j++)
                    {
                        input.Position += 38;
                        Buffer.BlockCopy(reader.ReadBytes(12), 0, buffer, 0, 12);
                        box.AddPoint(new HVector(buffer));

                    }
                    box.Expand(0.25 * box.Dimension.Length);
                    TriSet mesh_bin = new(num, box, tolerance);
                    // Create a thread-safe queue to hold read data
                    ConcurrentQueue<byte[]> concurrentQueue = new(); // The queue to hold blocks of bytes for each triangle

                    // trigger is set after each queued chunk; the worker waits at most 100 ms for
                    // the first signal.
                    AutoResetEvent trigger = new(false);
                    // Create a worker thread to convert the binary data to triangle vertices and add it to the mesh
                    var reportingThreads = new AutoResetEvent[1];
                    for (int i = 0; i < reportingThreads.Length; i++)
                    {
                        reportingThreads[i] = new AutoResetEvent(false);
                        BackgroundWorker worker = new()
                        {
                            WorkerReportsProgress = false,
                            WorkerSupportsCancellation = false
                        };
                        worker.DoWork += ProcessTriangle_DoWork;
                        // The argument order is fixed by ProcessTriangle_DoWork: queue, mesh,
                        // trigger, facet count, and the finished event last.
                        worker.RunWorkerAsync(new object[] { concurrentQueue, mesh_bin, trigger, num, reportingThreads[i] });
                    }
                    // Read all facets from the binary file into the queue
                    input.Position = 84; // beginning of the 50-byte long blocks that contain each facet

                    long posn = input.Position;
                    while (input.Position < (posn + 50 * num))
                    {
                        // Chunks hold at most 10 facets (500 bytes). Example: 23 facets are queued
                        // as chunks of 10, 10 and 3.
                        long blocksLeftToRead = Math.Min((posn + 50 * num - input.Position) / 50, 10);//reading too much data one time is not better
                        concurrentQueue.Enqueue(reader.ReadBytes((int)(blocksLeftToRead * 50)));
                        trigger.Set();
                    }
                    // Close runs only after the worker has set its finished event, so no triangle
                    // is added after Close. If 50 seconds pass without that signal, an exception
                    // is thrown instead.
                    for (int i = 0; i < reportingThreads.Length; i++)
                    {
                        // Wait 50 seconds for thread to be finished before moving on
                        if (!reportingThreads[i].WaitOne(50000))
                            throw new Exception("reader timeout");
                    }
                    mesh_bin.Close();
                    return mesh_bin;
                }
                // The local function runs inside the using block, before the reader and its stream
                // are disposed.
                return LoadAsciiStl(out num);
            }

            // Same two-pass ASCII parse as LoadStl_old, reporting the triangle count through
            // triNumber.
            IMesh LoadAsciiStl(out uint triNumber)
            {
                triNumber = 0;
                input.Position = 0;
                using (StreamReader sr_new = new(input))
                {
                    string line;
                    BoundingBox box_new = new();
                    while ((line = sr_new.ReadLine()) != null)
                    {
                        line = line.ToLower();
                        line = line.TrimEnd();
                        line = line.Replace("\t", " ");
                        if (line.Contains("vertex"))
                        {
                            box_new.AddPoint(ExtractVector(line));
                        }
                        else if (line.Contains("endloop"))
                            triNumber++;
                    }
                    box_new.Expand(0.25 * box_new.Dimension.Length);
                    input.Position = 0;
                    TriSet mesh_new = new(triNumber, box_new, tolerance);
                    Queue<HVector> all_vertex = new();
                    while ((line = sr_new.ReadLine()) != null)
                    {
                        line = line.ToLower();
                        line = line.TrimEnd();
                        line = line.Replace("\t", " ");
                        if (line.Contains("vertex"))
                        {
                            all_vertex.Enqueue(ExtractVector(line));
                        }
                        else if (line.Contains("endloop"))
                        {
                            mesh_new.AddTriangle(all_vertex.Dequeue(), all_vertex.Dequeue(), all_vertex.Dequeue());
                        }
                    }
                    mesh_new.Close();
                    return mesh_new;
                }
            }
        }

        // Work thread to take converted blocks of bytes and add them as triangles to the final model
        private static void ProcessTriangle_DoWork(object sender, DoWorkEventArgs e)
        {
            // Consumer side of LoadStl: takes byte chunks from the queue, turns each 50-byte facet
            // into a triangle, and sets the event in the last argument when done.
            object[] args = (object[])e.Argument;
            // args[0] holds the concurrentQueue of buffers to process
            // args[1] holds the TriSet mesh to add triangles to
            // args[2] holds the trigger event for the work thread
            // args[3] holds the number of triangles that must be converted.
            // args[4...n] holds a "finished" reporting event for each thread (to report that thread has finished)
            ConcurrentQueue<byte[]> buffers = args[0] as ConcurrentQueue<byte[]>;
            IMesh mesh = args[1] as IMesh;
            // Processing starts only after the reader's first signal; if none arrives within 100
            // ms, an exception is raised.
            if (!(args[2] as AutoResetEvent).WaitOne(100))
                throw new Exception("first timer time out");

            uint triangles = (uint)args[3];
            HVector pta;
            HVector ptb;
            HVector ptc;
            float[] vertex = new float[3];
            // The loop ends when the queue is empty and the expected number of triangles has been
            // added. Until then, an empty queue just sleeps 1 ms and retries.
            long triangles_created = 0;
            // Process triangles until the reader has finished and there are no blocks to be processed.
            while (buffers.Count > 0 || triangles_created < triangles)
            {
                // Dequeue the next block from the queue.
                if (!buffers.TryDequeue(out byte[] buffer))
                {
                    Thread.Sleep(1);
                }
                else // Enough buffers were dequeued
                {
                    // Chunks hold whole facets, so the length divides by 50. Within facet i the
                    // three vertices start at i·50 + 12, 24 and 36, which skips the normal; the 2
                    // attribute bytes are ignored.
                    int block_number = buffer.Length / 50;
                    for (int i = 0; i < block_number; i++)
                    {
                        // Copy the binary data from the block buffer into the 3 vertices
                        Buffer.BlockCopy(buffer, (i * 50) + 12, vertex, 0, 12);
                        pta = new HVector(vertex);
                        Buffer.BlockCopy(buffer, (i * 50) + 24, vertex, 0, 12);
                        ptb = new HVector(vertex);
                        Buffer.BlockCopy(buffer, (i * 50) + 36, vertex, 0, 12);
                        ptc = new HVector(vertex);
                        mesh.AddTriangle(pta, ptb, ptc);
                        triangles_created++;
                    }
                }
            }
            (args.Last() as AutoResetEvent).Set();
        }

        /// <summary>
        /// Reads the text header up to end_header, recording the format, each element's count and
        /// its properties in order. The body is then read as ASCII, big-endian or little-endian
        /// binary. Only the vertex and face elements are stored, and faces are fanned into
        /// triangles from their first index.
        /// </summary>
        public static IMesh LoadPly(Stream input, float tolerance)
        {
            string str;
            #region read in line to get basic information of ply file
            string type = string.Empty;
            string element = string.Empty;
            Dictionary<string, int> elementCount = new();//number of each element
            IList<string> elements = new List<string>();
            Dictionary<string, List<PropertyBase>> elementProperties = new();//stocking the properties for each element in list of string[]
            BinaryReader binReader = new(input);
            do
            {
                // -1 makes BinaryReaderReadLine return exactly one line. Trim also drops a
                // trailing carriage return, since lines are split only at '\n'.
                str = BinaryReaderReadLine(binReader, -1);
                str = str.Trim();
                string[] seps = { " ", "\t" };
                string[] entry = str.Split(seps, StringSplitOptions.None);
                // After compaction, entry[0] is the keyword; a blank line gives an empty keyword
                // and falls to default.
                RemoveEmptyString(entry);
                switch (entry[0].ToLower())
                {
                    case "format":
                        type = entry[1];
                        break;
                    // element <name> <count>: later property lines attach to the most recent
                    // element. A repeated element name makes Dictionary.Add throw.
                    case "element":
                        element = entry[1];
                        elements.Add(element);
                        elementCount.Add(element, int.Parse(entry[2]));
                        elementProperties.Add(element, new List<PropertyBase>());
                        break;
                    case "property":
                        // property <type> <name> becomes PropertyBase(name, type); property list
                        // <countType> <itemType> <name> becomes ListProperty(name, countType,
                        // itemType).
                        if (entry[1] != "list")
                        {
                            elementProperties[element].Add(new PropertyBase(entry[2], entry[1]));
                        }
                        else
                        {
                            elementProperties[element].Add(new ListProperty(entry[4], entry[2], entry[3]));
                        }
                        break;
                    case "ply": break;
                    default: break;
                }
            } while (str.ToLower() != "end_header");
            #endregion
            // The mesh starts from an empty bounding box; no vertex pass sizes it.
            IMesh result = MakeMesh(new BoundingBox(), tolerance);
            // A header without a vertex element makes this lookup throw KeyNotFoundException. The
            // count is rejected when it is negative or, for a seekable stream, larger than the
            // bytes left.
            int vertexCount = elementCount["vertex"];
            if (vertexCount < 0 || (input.CanSeek && vertexCount > input.Length - input.Position))
                throw new InvalidDataException("LoadPly: vertex count exceeds stream");
            HVector[] vertexBuffer = new HVector[vertexCount];
            switch (type)
            {
                case "ascii":
                    // Elements are visited in the dictionary's key order, and each is read
                    // completely before the next.
                    foreach (string e in elementCount.Keys)//iter through each element type
                    {
                        for (int i = 0; i < elementCount[e]; i++)//read in for each one of that type
                        {
                            // Non-face lines are read until they hold at least as many tokens as
                            // the element has properties, so a vertex split over several lines is
                            // still read whole. Face lines are read one line at a time.
                            if (e != "face")
                                str = BinaryReaderReadLine(binReader, elementProperties[e].Count);
                            else
                                str = BinaryReaderReadLine(binReader, -1);
                            string[] seps = { " ", "\n" };
                            string[] entry = str.Split(seps, StringSplitOptions.None);
                            RemoveEmptyString(entry);
                            //add to vertexBuffer and 
                            if (e == "face")
                            {
                                // The face's first property must be a list. entry[0] is the list
                                // length, and the following tokens are vertex indices converted
                                // through the list's item type.
                                List<int> point_indices = new();
                                if (elementProperties[e][0] is ListProperty fp)
                                    for (int k = 0; k < fp.Convert(fp.countType, entry[0]); k++)
                                    {
                                        point_indices.Add((int)fp.Convert(fp.DataType, entry[k + 1]));
                                    }
                                if (point_indices.Count < 3)
                                    throw new InvalidDataException("LoadPly: face has fewer than 3 vertices");
                                // Fan triangulation: indices [a,b,c,d] give (a,b,c) and (a,c,d),
                                // so n indices give n-2 triangles.
                                for (int t = 1; t < point_indices.Count - 1; t++)
                                    result.AddTriangle(VertexAt(vertexBuffer, point_indices[0]), VertexAt(vertexBuffer, point_indices[t]), VertexAt(vertexBuffer, point_indices[t + 1]));
                            }
                            else if (e == "vertex")
                            {
                                // Tokens map to properties by position; only properties named x, y
                                // and z are stored, and the other tokens are passed over.
                                vertexBuffer[i] = default;
                                for (int j = 0; j < elementProperties[e].Count; j++)
                                {
                                    switch (elementProperties[e][j].Name)
                                    {
                                        case "x": vertexBuffer[i].X = elementProperties[e][j].Convert(elementProperties[e][j].DataType, entry[j]); break;
                                        case "y": vertexBuffer[i].Y = elementProperties[e][j].Convert(elementProperties[e][j].DataType, entry[j]); break;
                                        case "z": vertexBuffer[i].Z = elementProperties[e][j].Convert(elementProperties[e][j].DataType, entry[j]); break;
                                        default: break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                case "binary_big_endian":
                    ReadBinaryPlyBody(elementCount, elementProperties, binReader, result, vertexBuffer, ReadBigE);
                    break;
                case "binary_little_endian":
                    ReadBinaryPlyBody(elementCount, elementProperties, binReader, result, vertexBuffer, ReadLittleE);
                    break;
                // An unknown format reads no body, leaving an empty mesh.
                default: break;//unknown branch
            }
            result.Close();
            return result;
        }

        /// <summary>
        /// Layout: int32 vertex count, uint32 triangle count, three floats per vertex, a second
        /// 12-byte-per-vertex block when the count is positive, then three int32 indices per
        /// triangle.
        /// </summary>
        public static IMesh LoadVrt(Stream input, float tolerance)
        {
            using (BinaryReader binReader = new(input))
            {
                int num1 = binReader.ReadInt32();
                uint num2 = binReader.ReadUInt32();
                if (num1 == int.MinValue)
                    throw new InvalidDataException("LoadVrt: invalid vertex count");
                // The bytes the counts require, checked before any allocation. Example: vertex
                // count 5 and 2 triangles need 12·5·2 + 12·2 = 144 bytes; a count of -5 needs 60 +
                // 24 = 84.
                long needed = 12L * Math.Abs(num1) * (num1 > 0 ? 2 : 1) + 12L * num2;
                if (needed > input.Length - input.Position)
                    throw new InvalidDataException("LoadVrt: element counts exceed stream");
                HVector[] all_vertex = new HVector[Math.Abs(num1)];
                BoundingBox box = new();
                for (int i = 0; i < Math.Abs(num1); i++)
                {
                    all_vertex[i] = new HVector(binReader.ReadSingle(), binReader.ReadSingle(), binReader.ReadSingle(), 1);
                    box.AddPoint(all_vertex[i]);
                }
                // For a positive count, the second 12-byte-per-vertex block is read and discarded.
                if (num1 > 0)
                    binReader.ReadBytes(12 * Math.Abs(num1));
                // The box is padded by a quarter of its diagonal, as in the STL readers.
                box.Expand(0.25 * box.Dimension.Length);
                TriSet mesh = new(num2, box, tolerance);
                for (int i = 0; i < num2; i++)
                {
                    mesh.AddTriangle(VertexAt(all_vertex, binReader.ReadInt32()), VertexAt(all_vertex, binReader.ReadInt32()), VertexAt(all_vertex, binReader.ReadInt32()));
                }
                mesh.Close();
                return mesh;
            }
        }

        #endregion Model factory
        /// <summary>
        /// Signature shared by ReadBigE and ReadLittleE, which lets ReadBinaryPlyBody read either
        /// byte order.
        /// </summary>
        delegate double ReadDelegate(BinaryReader reader, Type typ);

        /// <summary>
        /// Bounds-checked lookup used wherever indices come from a file, so a bad index raises
        /// InvalidDataException rather than IndexOutOfRangeException.
        /// </summary>
        private static HVector VertexAt(HVector[] vertices, long index)
        {
            if (index < 0 || index >= vertices.Length)
                throw new InvalidDataException("vertex index out of range");
            return vertices[index];
        }

        /// <summary>
        /// helper function to read a ply file, which is written in a text format, hence limited number of bytes can be read of such a counter
        /// </summary>
        /// <param name="binReader"></param>
        /// <param name="numElement">property numbers of this element defined in the file header</param>
        /// <returns></returns>
        private static string BinaryReaderReadLine(BinaryReader binReader, int numElement)
        {
            // Reads chars up to '\n', which is consumed but not returned. A '\r' before it stays
            // in the result, and running off the end raises EndOfStreamException from ReadChar.
            static string ReadLine(BinaryReader binReader)
            {
                string value = string.Empty;
                while (true)
                {
                    char c = binReader.ReadChar();
                    if (c == '\n')
                    {
                        break;
                    }
                    value += c;
                }
                return value;
            }
            // Joins the tokens of successive lines, each followed by a space, until the running
            // token count reaches numElement. Example: with numElement 3, the lines "1 2" and "3"
            // return "1 2 3 "; with -1 exactly one line is read.
            string value = string.Empty;
            int substrNum = 0;
            //in case that of a list of points, the first 3 points are stored in one line in the file
            do
            {
                string[] seps = { " ", "\t" };
                string[] vs = ReadLine(binReader).Split(seps, StringSplitOptions.None);
                substrNum += vs.Length;
                foreach (string v in vs)
                {
                    value += v + " ";
                }
            } while (numElement > substrNum);
            return value;
        }

        /// <summary>
        /// Binary counterpart of the ASCII loop in LoadPly. Each value is read with readValue using
        /// its declared type, so the header must describe the body byte for byte.
        /// </summary>
        private static void ReadBinaryPlyBody(Dictionary<string, int> elementCount, Dictionary<string, List<PropertyBase>> elementProperties,
            BinaryReader binReader, IMesh result, HVector[] vertexBuffer, ReadDelegate readValue)
        {
            // Only face and vertex elements consume bytes here.
            foreach (string e in elementCount.Keys)//iter through each element type in turn, header likely to be (vertex, face)
            {
                for (int i = 0; i < elementCount[e]; i++)//read in each one of that type
                {
                    if (e == "face")
                    {
                        List<int> point_indices = new();
                        if (elementProperties[e][0] is ListProperty fp)
                        {
                            // The list length is read with the list's count type, then that many
                            // indices with its item type.
                            double fpNum = readValue(binReader, fp.countType);
                            for (int k = 0; k < fpNum; k++)
                            {
                                point_indices.Add((int)readValue(binReader, fp.DataType));
                            }
                        }
                        if (point_indices.Count < 3)
                            throw new InvalidDataException("ReadBinaryPlyBody: face has fewer than 3 vertices");
                        for (int t = 1; t < point_indices.Count - 1; t++)
                            result.AddTriangle(VertexAt(vertexBuffer, point_indices[0]), VertexAt(vertexBuffer, point_indices[t]), VertexAt(vertexBuffer, point_indices[t + 1]));
                    }
                    else if (e == "vertex")
                    {
                        vertexBuffer[i] = default;
                        for (int j = 0; j < elementProperties[e].Count; j++)
                        {
                            // Every property is read to advance the reader, even when its name is
                            // not x, y or z.
                            double value = readValue(binReader, elementProperties[e][j].DataType);
                            switch (elementProperties[e][j].Name)
                            {
                                case "x": vertexBuffer[i].X = value; break;
                                case "y": vertexBuffer[i].Y = value; break;
                                case "z": vertexBuffer[i].Z = value; break;
                                default: break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the non-empty strings to the front, in order. The array keeps its length, and
        /// later slots keep their old values. Example: ["", "a", "", "b"] becomes ["a", "b", "",
        /// "b"], so callers read only leading entries.
        /// </summary>
        static void RemoveEmptyString(string[] elements)
        {
            IList<string> l = new List<string>();
            foreach (string s in elements)
            {
                if (s.Length > 0)
                    l.Add(s);
            }
            l.CopyTo(elements, 0);
        }
        /// <summary>
        /// read in polylines from a XML format file
        /// </summary>
        /// <param name="input"></param>
        /// <param name="tolerance"></param>
        /// <returns>a set of polyline</returns>
        public static IList<IPolyline2> LoadPolylines(Stream input, float tolerance)
        {
            //typical format:
            //<Polylines>
            //<Polyline Name="New Polyline">
            //    <Point>7.8537821171164279,-51.817868861068471,-0.23757907011433308,1</Point>
            //    <Point>500,0,0,1</Point>
            //</Polyline>
            //</Polylines>
            IList<IPolyline2> result = null;
            IList<HVector> buffer = new List<HVector>();
            // DTD processing is set to Ignore and no XmlResolver is set, so external entities are
            // not fetched while reading.
            using (XmlTextReader reader = new(input) { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null })
            {
                string name = string.Empty;
                while (reader.Read())
                {
                    // Only start elements drive the state: Polylines creates the result list,
                    // Polyline flushes the points gathered so far, and Point appends one point.
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case "Polylines":
                                result = new List<IPolyline2>();
                                break;
                            // Each Polyline start closes the previous polyline; ones with no
                            // points are dropped.
                            case "Polyline":
                                if (buffer.Count > 0)
                                    result.Add(new Polyline(buffer, tolerance));
                                buffer.Clear();
                                break;
                            case "Point":
                                // Moves to the text node inside Point; its Value is parsed by
                                // HVector.Parse, as in the comma-separated sample above.
                                reader.Read();
                                buffer.Add(HVector.Parse(reader.Value));
                                break;
                            default: break;
                        }
                    }
                    else continue;
                }
            }
            // The last polyline has no following Polyline start, so it is flushed here. Without a
            // Polylines element the method returns null.
            if (buffer.Count > 0 && result != null)
                result.Add(new Polyline(buffer, tolerance));
            return result;
        }
        /// <summary>
        /// merge two mesh
        /// </summary>
        /// <param name="mesh0"></param>
        /// <param name="mesh1"></param>
        /// <param name="tolerance"></param>
        public static IMesh Merge(IMesh mesh0, IMesh mesh1, float tolerance = 0)
        {
            // The result box is the union of both inputs' ExtendBox. Triangles are copied by their
            // corner positions, mesh0's first, then mesh1's.
            IMesh mesh = MeshFactory.MakeMesh(mesh0.ExtendBox.Union(mesh1.ExtendBox), tolerance);
            for (uint i = 0; i < mesh0.NumOfTriangles; i++)
            {
                mesh.AddTriangle(mesh0[i, 0], mesh0[i, 1], mesh0[i, 2]);
            }
            for (uint i = 0; i < mesh1.NumOfTriangles; i++)
            {
                mesh.AddTriangle(mesh1[i, 0], mesh1[i, 1], mesh1[i, 2]);
            }
            mesh.Close();
            return mesh;
        }
        /// <summary>
        /// Join two loops to form a tube
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="loop0"></param>
        /// <param name="loop1"></param>
        public static void AddTube(IMesh mesh, IList<HVector> loop0, IList<HVector> loop1)
        {
            // Picks matching start vertices on the two loops; see FindConnectionPair.
            Tuple<int, int> anchors = FindConnectionPair(loop0, loop1);
            //deduplicate
            IList<HVector> circle0 = Reposition(loop0, anchors.Item1);
            // length0 is the perimeter of the closed ring, since Reposition repeats the start
            // vertex at the end.
            double length0 = 0;
            for (int i = 1; i < circle0.Count; i++)
            {
                length0 += (circle0[i] - circle0[i - 1]).Length;
            }
            IList<HVector> circle1 = Reposition(loop1, anchors.Item2);
            double length1 = 0;
            for (int i = 1; i < circle1.Count; i++)
            {
                length1 += (circle1[i] - circle1[i - 1]).Length;
            }
            // Arc-length march: j and l walk the two rings. At each step, the ring whose next
            // vertex would sit at the smaller fraction of its perimeter advances, emitting a
            // triangle from that edge and the other ring's current vertex; ties advance circle0.
            // Example: two squares (5 entries each) alternate circle0 and circle1 edges, giving 8
            // triangles.
            int j = 0, l = 0;
            double counter0 = 0, counter1 = 0;
            do
            {
                double incr0 = j < circle0.Count - 1 ? (circle0[j + 1] - circle0[j]).Length : 0;
                double incr1 = l < circle1.Count - 1 ? (circle1[l + 1] - circle1[l]).Length : 0;
                // A zero-length ring counts every step as fraction 1.
                double inc00 = length0 != 0.0 ? (counter0 + incr0) / length0 : 1;
                double inc11 = length1 != 0.0 ? (counter1 + incr1) / length1 : 1;
                // Once circle0 is exhausted, only circle1 edges remain to be joined.
                if (inc11 < inc00 || j == circle0.Count - 1)
                {
                    mesh.AddTriangle(circle0[j], circle1[l + 1], circle1[l]);
                    l++;
                    counter1 += incr1;
                }
                else if (j < circle0.Count - 1 && l < circle1.Count)
                {
                    mesh.AddTriangle(circle0[j], circle0[j + 1], circle1[l]);
                    j++;
                    counter0 += incr0;
                }
                else
                    break;
            } while (j < circle0.Count - 1 || l < circle1.Count - 1);
        }
        /// <summary>
        /// add tube and patch number of patches to connect them together
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="loop0"></param>
        /// <param name="loop1"></param>
        /// <param name="fillmesh">patch tube with small columns</param>
        public static void AddTube(IMesh mesh, IList<HVector> loop0, IList<HVector> loop1, bool fillmesh)
        {
            // Without fillmesh this is the plain strip of the overload above.
            if (!fillmesh)
            {
                AddTube(mesh, loop0, loop1);
                return;
            }
            Tuple<int, int> anchors = FindConnectionPair(loop0, loop1);
            //deduplicate
            IList<HVector> circle0 = Reposition(loop0, anchors.Item1);
            double length0 = 0;
            for (int i = 1; i < circle0.Count; i++)
            {
                length0 += (circle0[i] - circle0[i - 1]).Length;
            }
            IList<HVector> circle1 = Reposition(loop1, anchors.Item2);
            double length1 = 0;
            for (int i = 1; i < circle1.Count; i++)
            {
                length1 += (circle1[i] - circle1[i - 1]).Length;
            }

            // ave is the mean edge length over both rings; it sets how many points are inserted
            // along the sides of a patch.
            double ave = (length0 + length1) / (circle0.Count + circle1.Count);
            int j = 0, l = 0, n = 0;
            double counter0 = 0, counter1 = 0;
            // vectors0 and vectors1 gather the vertices swept on each ring since the last patch.
            // The march is the same as in the plain AddTube, but vertices are collected instead of
            // triangles being emitted.
            List<HVector> vectors0 = new() { circle0[j] };
            List<HVector> vectors1 = new() { circle1[l] };
            do
            {

                double incr0 = j < circle0.Count - 1 ? (circle0[j + 1] - circle0[j]).Length : 0;
                double incr1 = l < circle1.Count - 1 ? (circle1[l + 1] - circle1[l]).Length : 0;
                double inc00 = length0 != 0.0 ? (counter0 + incr0) / length0 : 1;
                double inc11 = length1 != 0.0 ? (counter1 + incr1) / length1 : 1;
                if (inc11 < inc00 || j == circle0.Count - 1)
                {
                    l++;
                    counter1 += incr1;
                    vectors1.Add(circle1[l]);
                }
                else if (j < circle0.Count - 1 && l < circle1.Count)
                {
                    j++;
                    counter0 += incr0;
                    vectors0.Add(circle0[j]);
                }
                // included_angle is the turn between the first circle0 edge of the current patch
                // (from index n) and the latest circle0 edge. It stays 0 until circle0 has
                // advanced past n.
                double included_angle = 0;
                if (j > n)
                {
                    included_angle = (circle0[(n + 1) % circle0.Count] - circle0[n]).IncludedAngle(circle0[j] - circle0[(j - 1 + circle0.Count) % circle0.Count]);
                }
                // A patch is closed once circle0 has turned more than π/8 (22.5 degrees) since the
                // patch started, or when both rings are finished.
                if (included_angle > Math.PI * 0.125 || (j == circle0.Count - 1 && l == circle1.Count - 1))
                {
                    //pair of vectors0, vectors1 must be reversed
                    vectors1.Reverse();
                    // The patch outline runs along vectors0, across to the reversed vectors1,
                    // along it, then back across to vectors0's start, forming one closed polygon
                    // that AddTop fills.
                    List<HVector> plane = new();
                    plane.AddRange(vectors0);
                    // Each crossing gets round(gap/ave) segments, which means that count minus one
                    // inserted points. Example: a gap of 3.2 with ave 1 gives 3 segments, with
                    // points at 1/3 and 2/3 of the gap; a gap under half of ave inserts nothing.
                    int patchNum = (int)Math.Round((vectors0.Last() - vectors1.First()).Length / ave, 0);
                    if (patchNum > 0)
                        for (int k = 1; k < patchNum; k++)
                        {
                            plane.Add(vectors0.Last() + (vectors1.First() - vectors0.Last()) * k / patchNum);
                        }
                    plane.AddRange(vectors1);
                    patchNum = (int)Math.Round((vectors1.Last() - vectors0.First()).Length / ave, 0);
                    if (patchNum > 0)
                        for (int k = 1; k < patchNum; k++)
                        {
                            plane.Add(vectors1.Last() + (vectors0.First() - vectors1.Last()) * k / patchNum);
                        }
                    plane.Add(vectors0.First());
                    AddTop(mesh, plane, false);
                    // The next patch starts at the current vertices, sharing them with the patch
                    // just filled; n marks its first circle0 index.
                    vectors0.Clear();
                    vectors0.Add(circle0[j]);
                    vectors1.Clear();
                    vectors1.Add(circle1[l]);
                    n = j;
                }

            } while (j < circle0.Count - 1 || l < circle1.Count - 1);
        }
        /// <summary>
        /// Returns a closed copy of the loop rotated to start at head. A vertex equal to its cyclic
        /// predecessor is dropped, and loop0[head] is appended at the end. Example: [A,B,B,C] with
        /// head 0 gives [A,B,C,A].
        /// </summary>
        static IList<HVector> Reposition(IList<HVector> loop0, int head)
        {
            List<HVector> l = new();
            for (int i = head; i < head + loop0.Count; i++)//shift position to the head
            {
                if (loop0[i % loop0.Count] != loop0[(i - 1 + loop0.Count) % loop0.Count])//being watchful of congregated vertices
                    l.Add(loop0[i % loop0.Count]);
            }
            l.Add(loop0[head]);
            return l;
        }

        /// <summary>
        /// Chooses one start index per loop by the angle around each loop's own centroid, measured
        /// in a common frame built from loop0's normal.
        /// </summary>
        static Tuple<int, int> FindConnectionPair(IList<HVector> loop0, IList<HVector> loop1)
        {
            // Summing the cross products of the fan from loop0[0] gives a vector along loop0's
            // normal.
            HVector dir = new(0, 0, 0, 1);
            for (int i = 1; i < loop0.Count - 1; i++)
                dir += (loop0[i] - loop0[0]).Cross(loop0[i + 1] - loop0[0]);
            dir = dir.Normal;
            // Both loops are transformed with the inverse of the frame GetOrthoXForm builds on
            // that normal, then flattened by dropping z, so their angles are compared in the same
            // plane coordinates.
            XForm xform = XForm.GetOrthoXForm(dir).GetInverse();
            List<HVector> points0 = new();
            for (int i = 0; i < loop0.Count; i++)
            {
                HVector p = xform * loop0[i];
                points0.Add(new HVector(p.X, p.Y, 0, 1));
            }
            List<HVector> points1 = new();
            for (int i = 0; i < loop1.Count; i++)
            {
                HVector p = xform * loop1[i];
                points1.Add(new HVector(p.X, p.Y, 0, 1));
            }
            HVector centre = new();
            for (int i = 0; i < points0.Count; i++)
            {
                centre += points0[i];
            }
            centre /= points0.Count;
            // The chosen vertex has the smallest Math.Atan2 angle about the centroid, the one
            // closest to the -π direction. Example: points (1,0), (0,1), (-1,0), (0,-1) around the
            // origin have angles 0, π/2, π and -π/2, so index 3 is picked.
            int idx0 = 0;
            double minAng = double.MaxValue;
            for (int i = 0; i < points0.Count; i++)
            {
                double angle = Math.Atan2(points0[i].Y - centre.Y, points0[i].X - centre.X);
                if (minAng > angle)
                {
                    minAng = angle;
                    idx0 = i;
                }
            }
            // Same choice for loop1, around loop1's own centroid.
            centre = new();
            for (int i = 0; i < points1.Count; i++)
            {
                centre += points1[i];
            }
            centre /= points1.Count;
            int idx1 = 0;
            minAng = double.MaxValue;
            for (int i = 0; i < points1.Count; i++)
            {
                double angle = Math.Atan2(points1[i].Y - centre.Y, points1[i].X - centre.X);
                if (minAng > angle)
                {
                    minAng = angle;
                    idx1 = i;
                }
            }
            return Tuple.Create(idx0, idx1);
        }
        #region mesh factory
        /// <summary>
        /// Adds to the specified mesh a triangle strip using the specified buffer of vertices.
        /// </summary>
        /// <param name="mesh">The target mesh to add the triangle strip to.</param>
        /// <param name="buffer">The buffer of vertices to use when creating the triangle strip.</param>
        public static void AddTriangleStrip(IMesh mesh, IList<HVector> buffer)
        {
            int len = buffer.Count;
            // Standard strip: every odd triangle swaps its first two vertices so all triangles
            // keep the same winding. Example: a, b, c, d give (a,b,c) and (c,b,d); n vertices give
            // n-2 triangles.
            for (int i = 0; i < buffer.Count - 2; i++)
            {
                if (i % 2 == 0)
                    mesh.AddTriangle(buffer[i], buffer[i + 1], buffer[i + 2]);
                else
                    mesh.AddTriangle(buffer[i + 1], buffer[i], buffer[i + 2]);
            }
        }
        /// <summary>
        /// Adds to the specified mesh a triangle fan using the specified buffer of vertices.
        /// </summary>
        /// <param name="mesh">The target mesh to add the triangle fan to.</param>
        /// <param name="buffer">The buffer of vertices to use when creating the triangle fan.</param>
        public static void AddTriangleFan(IMesh mesh, IList<HVector> buffer)
        {
            // Fan around buffer[0]: n vertices give n-2 triangles, all sharing that vertex.
            for (int i = 1; i < buffer.Count - 1; i++)
            {
                mesh.AddTriangle(buffer[0], buffer[i], buffer[i + 1]);
            }
        }
        /// <summary>
        /// Add a semi-tube, brige together the strips, tips automatically closed
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="strip0"></param>
        /// <param name="strip1"></param>
        public static void AddTriangleStrip(IMesh mesh, IList<HVector> strip0, IList<HVector> strip1)
        {
            if (strip0.Count > 3 && strip1.Count > 3)
            {
                int i = 0, j = 0;
                double min_dist = (strip0[i + 1] - strip1[j]).Length;
                bool unwise = true;
                
                for (j = 1; j < strip1.Count; j++)
                {
                    double dist = double.MaxValue;
                    if (j + 1 < strip1.Count)
                        dist = (strip0[i] - strip1[j + 1]).Length;
                    if (min_dist > dist)
                    {
                        unwise = false;
                        break;
                    }
                }
                
                bool wise = true;
                i = 0; j = 0;
                min_dist = (strip0[i] - strip1[j + 1]).Length;
                for (i = 1; i < strip0.Count; i++)
                {
                    double dist = double.MaxValue;
                    if (i + 1 < strip0.Count)
                        dist = (strip0[i + 1] - strip1[j]).Length;
                    if (min_dist > dist)
                    {
                        wise = false;
                        break;
                    }
                }
            }
            // Starting at index 0 of each strip, with no rotation and no closing vertex, the
            // strips are joined by the same arc-length march as AddTube.
            int idx0 = 0;
            int idx1 = 0;
            double strip0_len = 0d;
            for (int i = 1; i < strip0.Count; i++)
            {
                strip0_len += (strip0[i] - strip0[i - 1]).Length;
            }
            double strip1_len = 0d;
            for (int i = 1; i < strip1.Count; i++)
            {
                strip1_len += (strip1[i] - strip1[i - 1]).Length;
            }
            double counter0 = 0d;
            double counter1 = 0d;
            do
            {
                double incr0 = idx0 < strip0.Count - 1 ? (strip0[idx0 + 1] - strip0[idx0]).Length : 0;
                double incr1 = idx1 < strip1.Count - 1 ? (strip1[idx1 + 1] - strip1[idx1]).Length : 0;
                double inc00 = strip0_len != 0.0 ? (counter0 + incr0) / strip0_len : 1;
                double inc11 = strip1_len != 0.0 ? (counter1 + incr1) / strip1_len : 1;
                // Once strip0 is used up, only strip1 edges remain; a step that can advance
                // neither strip ends the loop.
                if (inc11 < inc00 || idx0 == strip0.Count - 1)
                {
                    mesh.AddTriangle(strip0[idx0], strip1[idx1 + 1], strip1[idx1]);
                    idx1++;
                    counter1 += incr1;
                }
                else if (idx0 < strip0.Count - 1 && idx1 < strip1.Count)
                {
                    mesh.AddTriangle(strip0[idx0], strip0[idx0 + 1], strip1[idx1]);
                    idx0++;
                    counter0 += incr0;
                }
                else
                    break;
            } while (idx0 < strip0.Count - 1 || idx1 < strip1.Count - 1);
        }
        /// <summary>
        /// Add a column given two loops assumed closed
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="loop0"></param>
        /// <param name="loop1"></param>
        public static void AddColumn(IMesh mesh, IList<HVector> loop0, IList<HVector> loop1)
        {
            // tensionRelease is false here, so the cap filler runs with UseSpring off.
            AddColumn(mesh, loop0, loop1, false);
        }
        public static void AddColumn(IMesh mesh, IList<HVector> loop0, IList<HVector> loop1, bool tensionRelease)
        {
            // The tube is joined first. loop0 is then capped in reverse order and loop1 as given,
            // so the two caps wind in opposite directions.
            AddTube(mesh, loop0, loop1);
            List<HVector> list = new();
            for (int i = loop0.Count - 1; i >= 0; i--)
                list.Add(loop0[i]);
            AddTop(mesh, list, tensionRelease);
            AddTop(mesh, loop1, tensionRelease);
        }
        /// <summary>
        /// Add a cap to the generated tube
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="loop1"></param>
        public static void AddTop(IMesh mesh, IList<HVector> loop1)
        {
            AddTop(mesh, loop1, false);
        }
        public static void AddTop(IMesh mesh, IList<HVector> loop1, bool tensionRelease)
        {
            // A null or empty loop throws InvalidOperationException.
            if (loop1 == null || loop1 != null && !loop1.Any())
                throw new InvalidOperationException($"{nameof(loop1)} is null or empty");
            // len is the summed length of the open path loop1[0]..loop1[n-1], divided by the point
            // count; the closing edge is not added. Example: a square of side 2 with 4 points
            // gives 6/4 = 1.5, so the filler gets 2.25. With the first point repeated at the end,
            // it gives 8/5 = 1.6 and 2.4.
            double len = 0;
            BoundingBox box = new(loop1[0]);
            for (int i = 1; i < loop1.Count; i++)
            {
                len += (loop1[i] - loop1[i - 1]).Length;
                box.AddPoint(loop1[i]);
            }
            len /= loop1.Count;
            // A zero average, as when all points coincide, throws.
            if (len == 0.0)
                throw new InvalidOperationException("loop length is zero");
            // tensionRelease sets the filler's UseSpring. The cover mesh is built separately, and
            // its triangles are copied into mesh by position.
            PolynomialFiller fillor = new(1.5 * len, box) { UseSpring = tensionRelease };
            IMesh coverMesh = fillor.FillPolygon(new Polyline(loop1, Constants.SingleEpsilon));
            for (uint i = 0; i < coverMesh.NumOfTriangles; i++)
            {
                mesh.AddTriangle(coverMesh[i, 0], coverMesh[i, 1], coverMesh[i, 2]);
            }
        }
        /// <summary>
        /// Adds to the specified mesh a triangle list using the specified vertex array.
        /// </summary>
        /// <param name="mesh">The target mesh to add the triangle list to.</param>
        /// <param name="vertexArray">The array of vertices to use when creating the triangle list.</param>
        public static void AddTriangleList(IMesh mesh, IList<HVector> vertexArray)
        {
            // Count should be a multiple of three; each consecutive triple becomes one triangle.
            for (int i = 0; i < vertexArray.Count; i += 3)
            {
                mesh.AddTriangle(vertexArray[i], vertexArray[i + 1], vertexArray[i + 2]);
            }
        }
        /// <summary>
        /// Makes a triangulated sphere mesh.
        /// </summary>
        /// <param name="resolution">Number of latitudinal and longitudinal divisions.</param>
        /// <param name="radiusX">x-axis radius of the sphere.</param>
        /// <param name="radiusY">y-axis radius of the sphere.</param>
        /// <param name="radiusZ">z-axis radius of the sphere.</param>
        /// <returns></returns>
        public static IMesh MakeSphere(int resolution, double radiusX, double radiusY, double radiusZ)
        {
            // The box is centred on the origin, with edge lengths twice the radii.
            IMesh mesh = MeshFactory.MakeMesh(new BoundingBox(new HVector(0, 0, 0, 1), new HVector(2 * radiusX, 2 * radiusY, 2 * radiusZ, 1)), 0);
            for (int i = 0; i < resolution; i++)
            {
                for (int j = 0; j < resolution; j++)
                {
                    // theta is longitude over [0, 2π), wrapping to 0 for the last column so the
                    // seam closes. phi is latitude, running from -π/2 at i = 0 to +π/2 at the top.
                    // Example: resolution 4 gives phi bands [-π/2,-π/4], [-π/4,0], [0,π/4] and
                    // [π/4,π/2].
                    double theta0 = j * 2 * Math.PI / resolution;
                    double theta1 = ((j + 1) % resolution) * Math.PI * 2 / resolution;
                    double phi0 = (i - (resolution / 2.0)) * Math.PI / resolution;
                    double phi1 = ((i - (resolution / 2.0)) + 1) * Math.PI / resolution;

                    // pt1 and pt2 lie on latitude phi0, pt3 and pt4 on phi1. Each cell becomes two
                    // triangles, 2·resolution² in all. At the poles cos phi is 0 up to rounding,
                    // so that row's two points nearly coincide.
                    HVector pt1 = new(radiusX * Math.Cos(theta0) * Math.Cos(phi0), radiusY * Math.Sin(theta0) * Math.Cos(phi0), radiusZ * Math.Sin(phi0), 1);
                    HVector pt2 = new(radiusX * Math.Cos(theta1) * Math.Cos(phi0), radiusY * Math.Sin(theta1) * Math.Cos(phi0), radiusZ * Math.Sin(phi0), 1);
                    HVector pt3 = new(radiusX * Math.Cos(theta0) * Math.Cos(phi1), radiusY * Math.Sin(theta0) * Math.Cos(phi1), radiusZ * Math.Sin(phi1), 1);
                    HVector pt4 = new(radiusX * Math.Cos(theta1) * Math.Cos(phi1), radiusY * Math.Sin(theta1) * Math.Cos(phi1), radiusZ * Math.Sin(phi1), 1);

                    mesh.AddTriangle(pt1, pt2, pt4);
                    mesh.AddTriangle(pt1, pt4, pt3);
                }
            }
            mesh.Close();
            return mesh;
        }
        /// <summary>
        /// Makes a triangulated cone mesh.
        /// </summary>
        /// <param name="resolution">Number of radial divisions.</param>
        /// <param name="radiusX">x-axis radius of the base of the cone.</param>
        /// <param name="radiusY">y-axis radius of the base of the cone.</param>
        /// <param name="height">Height of the cone.</param>
        /// <returns></returns>
        public static IMesh MakeCone(int resolution, double radiusX, double radiusY, double height)
        {
            // The box is centred at half the height and spans the base ellipse and the height.
            IMesh mesh = MeshFactory.MakeMesh(new BoundingBox(new HVector(0, 0, 0.5 * height, 1), new HVector(2 * radiusX, 2 * radiusY, height, 1)), 0);
            for (int i = 0; i < resolution; i++)
            {
                double theta0 = i * 2 * Math.PI / resolution;
                // The modulo makes the last segment end exactly at angle 0, closing the ring.
                double theta1 = ((i + 1) % resolution) * 2 * Math.PI / resolution;

                // Each segment adds one side triangle to the apex (0,0,height) and one base
                // triangle to the origin with the edge reversed, so there are 2·resolution
                // triangles in all.
                HVector pt1 = new(radiusX * Math.Cos(theta0), radiusY * Math.Sin(theta0), 0, 1);
                HVector pt2 = new(radiusX * Math.Cos(theta1), radiusY * Math.Sin(theta1), 0, 1);
                mesh.AddTriangle(pt1, pt2, new HVector(0d, 0d, height, 1)); //add side facets to mesh going clockwise
                mesh.AddTriangle(pt2, pt1, new HVector(0d, 0d, 0d, 1)); //add base facets to mesh going anticlockwise

            }
            mesh.Close();
            return mesh;
        }
        /// <summary>
        /// Add a cylinder represented by a polygon and height
        /// </summary>
        /// <param name="resolution"></param>
        /// <param name="radiusX"></param>
        /// <param name="radiusY"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static IMesh MakeCylinder(int resolution, double radiusX, double radiusY, double height)
        {
            IMesh mesh = MakeMesh(new BoundingBox(new HVector(0, 0, 0.5 * height, 1), new HVector(2 * radiusX, 2 * radiusY, height, 1)), 0);
            List<HVector> list0 = new(), list1 = new();
            // Two rings of resolution points at z = 0 and z = height, with no repeated closing
            // point. AddColumn joins them and caps both ends, the bottom cap in reverse order.
            for (int i = 0; i < resolution; i++)
            {
                double angle = i * 2 * Math.PI / resolution;
                list0.Add(new HVector(radiusX * Math.Cos(angle), radiusY * Math.Sin(angle), 0, 1));
                list1.Add(new HVector(radiusX * Math.Cos(angle), radiusY * Math.Sin(angle), height, 1));
            }
            AddColumn(mesh, list0, list1);
            mesh.Close();
            return mesh;
        }
        #endregion

    }
}
