/*
 * Turns an IMesh into a vertex-buffer layout in which each mesh point is copied once per group of
 * neighbouring triangle normals. Corners across a sharp crease thus get separate normals, while
 * smooth areas share one. The constructor runs SetPatch, which groups normals through AreSamePatch
 * and the recursive angular split in InnerSplit, and then builds the vertex-to-triangle lookup
 * over the split vertices. Save and Load write and read the result as a tagged chunk stream. A
 * loaded instance has no source model, so TriNormal falls back to the corner positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Geometry.Utilities
{
    public class VboHelper : IMeshLite
    {
        /// <summary>
        /// Chunk tags; each chunk in the stream is an Int32 tag, an Int32 payload size in bytes,
        /// and the payload.
        /// </summary>
        public const int TagNumOfTriangle = 65537;
        public const int TagNumberOfPoint = 65538;
        public const int TagSmoothThreshold = 65541;
        public const int TagIndex = 65793;
        public const int TagPosition = 65794;
        public const int TagNormal = 65795;
        public const int TagEndOfStream = 131071;

        private readonly IMesh model;
        /// <summary>
        /// Holds the cosine of the crease angle rather than the angle itself. A normal belongs with
        /// a group normal when their dot product is at least this value.
        /// </summary>
        private double smoothThreshold;

        public IList<HVector> VertexArray { get; } = new List<HVector>();

        public IList<HVector> NormalArray { get; } = new List<HVector>();

        public VboHelper(IMesh model, double smoothThreshold)
        {
            this.model = model;
            // Example: an angle of π/6 (30°) stores about 0.866.
            this.smoothThreshold = Math.Cos(smoothThreshold);
            // int.MaxValue marks corners that are not yet assigned; SetPatch then sets each corner
            // it reaches through the model's reverse lookup.
            IndexArray = new int[model.NumOfTriangles * 3];
            for (int i = 0; i < IndexArray.Count; i++)
                IndexArray[i] = int.MaxValue;
            SetPatch();
            IndexLookup = new IndexLookup(model.NumOfTriangles);
            for (int i = 0; i < model.NumOfTriangles; i++)
            {
                // The lookup is built from split vertex indices, so its vertex-to-triangle map is
                // keyed by vertex copies rather than by original points.
                IndexLookup.AddTriIndex(i, IndexArray[i * 3], IndexArray[i * 3 + 1], IndexArray[i * 3 + 2]);
            }
            IndexLookup.BuildVertexTriMap((uint)IndexArray.Count / 3, (uint)VertexArray.Count);
            ExtendBox = (BoundingBox)model.ExtendBox.Clone();
        }

        /// <summary>
        /// Empty instance for Load: index slots are sized for the declared triangle count, and
        /// vertex data and the lookup are filled in afterwards.
        /// </summary>
        private VboHelper(int numOfTriangles)
        {
            IndexArray = new int[3 * numOfTriangles];
            ExtendBox = new BoundingBox();
        }

        public int NumOfPoints => VertexArray.Count;

        public int NumOfTriangles => IndexArray.Count / 3;

        public IList<int> IndexArray { get; }

        /// <summary>
        /// Corners resolve through IndexArray. Setting one corner moves the shared vertex copy,
        /// which changes every corner that points at it.
        /// </summary>
        public HVector this[uint tri, byte index]
        {
            get => VertexArray[IndexArray[(int)tri * 3 + index]];
            set => VertexArray[IndexArray[(int)tri * 3 + index]] = value;
        }

        public HVector this[uint vertexIndex] => VertexArray[(int)vertexIndex];

        public IndexLookup IndexLookup { get; private set; }
        public BoundingBox ExtendBox { get; private set; }

        /// <summary>
        /// Judge if a set of vertex normals are in one direction.
        /// </summary>
        /// <param name="normals"></param>
        /// <param name="avgNor"></param>
        /// <returns></returns>
        public bool AreSamePatch(ICollection<HVector> normals, out HVector avgNor)
        {
            // The average is computed once; a single normal further than the crease angle from it
            // makes the whole set fail.
            avgNor = GetAvgNormal(normals);
            foreach (HVector normal in normals)
                if (avgNor.Dot(normal) < smoothThreshold)
                    return false;
            return true;
        }

        /// <summary>
        /// Calculate a average normal vector for normals.
        /// </summary>
        /// <param name="normals"></param>
        /// <returns></returns>
        public HVector GetAvgNormal(ICollection<HVector> normals)
        {
            HVector result = new HVector(0, 0, 0, 1);
            foreach (HVector normal in normals)
            {
                result += normal;
            }
            return result.Normal;
        }

        /// <summary>
        /// Divided normals into several classes, along one normal line.
        /// </summary>
        /// <param name="normals"></param>
        /// <returns></returns>
        public ICollection<HVector> Grouping(ICollection<HVector> normals)
        {
            // An empty set throws. The result holds one averaged normal per group, in the order
            // InnerSplit produces them.
            ICollection<HVector> result = new List<HVector>();
            if (normals.Count < 1)
                throw new Exception("normals.Count < 1");
            InnerSplit(normals, result);
            return result;
        }

        /// <summary>
        ///     Through a recursive divide to create groups of vertex normals.
        /// </summary>
        /// <param name="normals"></param>
        /// <param name="result"></param>
        /// <returns>false if some group could not be split further</returns>
        public bool InnerSplit(ICollection<HVector> normals, ICollection<HVector> result)
        {
            if (normals.Count < 1)
                throw new Exception("normals.Count < 1");
            HVector avgNormal;
            // If all normals fit one group, their average is that group. Otherwise the set is cut
            // in two across its two widest angular gaps around the average, and each half is
            // processed recursively.
            if (AreSamePatch(normals, out avgNormal))
            {
                result.Add(avgNormal);
                return true;
            }
            var enumerator = normals.GetEnumerator();
            enumerator.MoveNext();
            HVector first = enumerator.Current;

            // s and b are perpendicular to the average normal and give each normal an azimuth
            // around it through Atan2. b follows the first normal's tangential part, so the first
            // normal lies at azimuth 0.
            HVector s = avgNormal.Cross(first).Normal;
            HVector b = s.Cross(avgNormal).Normal;
            // Equal azimuths collapse into one entry in the sorted set, which leaves the gaps
            // unchanged.
            SortedSet<double> angles = new SortedSet<double>();
            foreach (HVector normal in normals)
            {
                angles.Add(Math.Atan2(s.Dot(normal), b.Dot(normal)));
            }
            // Appending the smallest angle plus 2π closes the circle, so the gap that wraps past
            // ±π is measured too. Example: azimuths -3.0 and 2.9 give a wrap entry of about 3.28
            // and a wrap gap of about 0.38.
            angles.Add(angles.Min + 2 * Math.PI);
            float widestGapMid = FindLargestGap(angles);
            // Removes the wrap entry so that each azimuth appears only once.
            angles.Remove(angles.Max);
            SortedSet<double> angDisPos = new SortedSet<double>();
            foreach (var item in angles)
            {
                // Shifting by π + widestGapMid and wrapping into [-π, π] places the widest gap at
                // ±π. The remaining azimuths are then contiguous, so the next FindLargestGap,
                // which does not wrap, finds the second-widest gap.
                double newAngle = item - (Math.PI + widestGapMid);
                newAngle = NormalizeAngle(newAngle);
                angDisPos.Add(newAngle);
            }
            double secondGapMid = FindLargestGap(angDisPos);
            var splitA = new List<HVector>();
            var splitB = new List<HVector>();
            foreach (HVector normal in normals)
            {
                // Recomputes the same shifted azimuth. Normals at or below the second gap's
                // midpoint go to A and the rest go to B, so the circle is cut at both gaps.
                if (NormalizeAngle(Math.Atan2(s.Dot(normal), b.Dot(normal)) - (Math.PI + widestGapMid)) <= secondGapMid)
                    splitA.Add(normal);
                else splitB.Add(normal);
            }
            // A side can be empty when the shifted azimuths have no gap between them, for example
            // when all normals share one azimuth. In that case the unsplit average is kept and
            // false is returned.
            if (splitA.Count == 0)
            {
                result.Add(avgNormal);
                return false;
            }
            if (splitB.Count == 0)
            {
                result.Add(avgNormal);
                return false;
            }
            var success = InnerSplit(splitA, result);
            // &= does not short-circuit, so B is still split and added even when A failed.
            success &= InnerSplit(splitB, result);
            return success;
        }

        /// <summary>
        /// Reset angle to [-PI,PI]
        /// </summary>
        /// <param name="ang"></param>
        /// <returns></returns>
        private static double NormalizeAngle(double ang)
        {
            // Values exactly at ±π stay unchanged, so both ends of the range can occur.
            while (ang > Math.PI)
                ang -= 2 * Math.PI;
            while (ang < -Math.PI)
                ang += 2 * Math.PI;
            return ang;
        }

        private void SetPatch()
        {
            for (uint i = 0; i < model.NumOfPoints; i++)
            {
                // For each original point, the normals of its triangles are grouped, one vertex
                // copy with the group normal is added per group, and each triangle corner is
                // pointed at a copy whose normal it fits.
                List<HVector> normals = new List<HVector>();
                foreach (uint item in model.ReverseLookup[(int)i])
                {
                    HVector orgNor = model.TriNormal(item);
                    orgNor.W = item;
                    normals.Add(orgNor);
                }
                try
                {
                    var groupResult = Grouping(normals);

                    // Every corner first points at the first copy about to be added, so a corner
                    // that fits no group still gets a valid vertex.
                    foreach (uint item in model.ReverseLookup[(int)i])
                    {
                        byte index = model.GetOrderInTriangle(i, item);
                        IndexArray[(int)item * 3 + index] = VertexArray.Count;
                    }
                    foreach (HVector nor in groupResult)
                    {
                        VertexArray.Add(model[i]);
                        NormalArray.Add(nor);
                        foreach (uint item in model.ReverseLookup[(int)i])
                        {
                            byte index = model.GetOrderInTriangle(i, item);
                            // Corners are reassigned group by group, so a triangle whose normal
                            // fits several groups ends up on the last one.
                            if (model.TriNormal(item).Dot(nor) >= smoothThreshold)
                                IndexArray[(int)item * 3 + index] = VertexArray.Count - 1;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure, including a point with no triangles (an empty normal set), is
                    // rethrown as a plain Exception that names the point index, without the
                    // original exception attached.
                    throw new Exception($"Normal grouping fail for #{i}");
                }
            }
        }

        public HVector VertexNormal(uint i)
        {
            return NormalArray[(int)i];
        }

        /// <summary>
        /// Walks the values in iteration order and returns, in float precision, the midpoint of the
        /// largest positive step between neighbours. Example: {0, 1, 4} has steps 1 and 3 and
        /// returns 2.5. With a single value, or no positive step, it returns the first value.
        /// </summary>
        public static float FindLargestGap(ICollection<double> series)
        {
            float maxInterval = 0;
            var it = series.GetEnumerator();
            it.MoveNext();
            float prev = (float)it.Current;
            float gapMid = prev;
            while (it.MoveNext())
            {
                float curr = (float)it.Current;
                if (maxInterval < curr - prev)
                {
                    maxInterval = curr - prev;
                    gapMid = 0.5F * (curr + prev);
                }
                prev = curr;
            }
            return gapMid;
        }

        /// <summary>
        /// Returns the normal of the vertex copy the corner points to, which is its group normal
        /// rather than the triangle's own normal.
        /// </summary>
        public HVector VertexNormal(uint triIndex, byte index) => NormalArray[IndexArray[(int)triIndex * 3 + index]];

        /// <summary>
        /// Without a source model, as after Load, the normal is rebuilt from positions. p0×p1 +
        /// p1×p2 + p2×p0 equals (p1-p0)×(p2-p0), so the normal follows the corner winding.
        /// </summary>
        public HVector TriNormal(uint triIndex) => model != null ? model.TriNormal(triIndex)
            : (this[triIndex, 0].Cross(this[triIndex, 1]) + this[triIndex, 1].Cross(this[triIndex, 2]) + this[triIndex, 2].Cross(this[triIndex, 0])).Normal;

        /// <summary>
        /// Writes a four-character marker, then chunks in a fixed order: triangle count, vertex
        /// count, threshold, indices, positions, normals and an end marker. Each position and
        /// normal is written as the first 12 bytes of its float array, which is three floats, so
        /// double precision is not kept.
        /// </summary>
        public void Save(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            // The first 128 bytes are skipped rather than written; Load skips the same amount
            // before reading the marker.
            stream.Position += 128;
            writer.Write("VBO ".ToCharArray());

            writer.Write(TagNumOfTriangle);
            writer.Write(4);
            writer.Write(NumOfTriangles);

            writer.Write(TagNumberOfPoint);
            writer.Write(4);
            writer.Write(VertexArray.Count);

            writer.Write(TagSmoothThreshold);
            writer.Write(8);
            // The stored cosine is written as it is, and Load puts it straight back into
            // smoothThreshold.
            writer.Write(smoothThreshold);

            writer.Write(TagIndex);
            // Payload sizes are in bytes: 4 per index, and 12 per position or normal.
            writer.Write(4 * IndexArray.Count);
            for (int i = 0; i < IndexArray.Count; i++)
                writer.Write((uint)IndexArray[i]);

            writer.Write(TagPosition);
            writer.Write(12 * VertexArray.Count);
            for (int i = 0; i < VertexArray.Count; i++)
            {
                Point3D pt = (Point3D)VertexArray[i];
                byte[] buf = new byte[12];
                Buffer.BlockCopy((float[])pt, 0, buf, 0, buf.Length);
                writer.Write(buf);
            }

            writer.Write(TagNormal);
            writer.Write(12 * NormalArray.Count);
            for (int i = 0; i < NormalArray.Count; i++)
            {
                Point3D pt = (Point3D)NormalArray[i];
                byte[] buf = new byte[12];
                Buffer.BlockCopy((float[])pt, 0, buf, 0, buf.Length);
                writer.Write(buf);
            }
            // End marker with a payload size of 0; Load stops reading at this tag.
            writer.Write(TagEndOfStream);
            writer.Write(0);
        }

        /// <summary>
        /// Reads the format that Save writes. The triangle-count chunk creates the instance, so any
        /// earlier chunk that needs the instance throws. Positions and normals are read using the
        /// vertex count seen so far, so the vertex-count chunk must come before them. Known chunks
        /// are read by their fixed layout without using their size field, while unknown chunks are
        /// skipped by size.
        /// </summary>
        public static VboHelper Load(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            VboHelper model = null;
            stream.Position += 128;
            string tag = new string(reader.ReadChars(4));
            if (tag != "VBO ")
                throw new InvalidDataException("stream not a vbo helper object");
            int numOfTriangle = 0;
            int numOfVertices = 0;
            while (stream.Position < stream.Length)
            {
                // chunk tags
                var chunkTag = reader.ReadInt32();
                var chunkSize = reader.ReadInt32();
                if (chunkTag == TagEndOfStream)
                    break;
                switch (chunkTag)
                {
                    case TagNumOfTriangle:
                        numOfTriangle = reader.ReadInt32();
                        // Each triangle needs 12 bytes of indices, so a count needing more than
                        // the bytes left is rejected. The product is computed in long so that
                        // large counts cannot overflow. Example: 1,000 triangles need at least
                        // 12,000 remaining bytes.
                        if (numOfTriangle < 0 || 12L * numOfTriangle > stream.Length - stream.Position)
                            throw new InvalidDataException("invalid number of triangles in vbo stream");
                        model = new VboHelper(numOfTriangle);
                        break;
                    case TagNumberOfPoint:
                        numOfVertices = reader.ReadInt32();
                        // Applies the same bound as for triangles, at 12 bytes of position per
                        // vertex.
                        if (numOfVertices < 0 || 12L * numOfVertices > stream.Length - stream.Position)
                            throw new InvalidDataException("invalid number of vertices in vbo stream");
                        break;
                    case TagSmoothThreshold:
                        RequireModel(model);
                        model.smoothThreshold = reader.ReadDouble();
                        break;
                    case TagIndex:
                        RequireModel(model);
                        // Reads exactly three indices per declared triangle. Save writes them as
                        // uint and they are read back as Int32, which gives the same value for
                        // non-negative indices.
                        for (int i = 0; i < model.IndexArray.Count; i++)
                        {
                            model.IndexArray[i] = reader.ReadInt32();
                        }
                        break;
                    case TagPosition:
                        RequireModel(model);
                        for (int i = 0; i < numOfVertices; i++)
                        {
                            HVector v = new HVector(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 1);
                            model.VertexArray.Add(v);
                            // The bounding box is rebuilt from the loaded positions rather than
                            // stored in the stream.
                            model.ExtendBox.AddPoint(v);
                        }
                        break;
                    case TagNormal:
                        RequireModel(model);
                        for (int i = 0; i < numOfVertices; i++)
                        {
                            model.NormalArray.Add(new HVector(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), 0));
                        }
                        break;
                    default:
                        if (chunkSize < 0)
                            throw new InvalidDataException("invalid chunk size in vbo stream");
                        stream.Position += chunkSize;
                        break;
                }
            }
            RequireModel(model);
            // Every index must name a vertex that was both declared and actually read, so the
            // corner indexer stays within VertexArray.
            for (int i = 0; i < model.IndexArray.Count; i++)
            {
                int idx = model.IndexArray[i];
                if (idx < 0 || idx >= numOfVertices || idx >= model.VertexArray.Count)
                    throw new InvalidDataException("vertex index out of range in vbo stream");
            }
            // Builds the lookup the same way as the constructor, sized by the declared counts.
            model.IndexLookup = new IndexLookup(numOfTriangle);
            for (int i = 0; i < numOfTriangle; i++)
            {
                model.IndexLookup.AddTriIndex(i, model.IndexArray[i * 3 + 0], model.IndexArray[i * 3 + 1], model.IndexArray[i * 3 + 2]);
            }
            model.IndexLookup.BuildVertexTriMap((uint)numOfTriangle, (uint)numOfVertices);
            return model;
        }

        private static void RequireModel(VboHelper model)
        {
            if (model == null)
                throw new InvalidDataException("vbo stream has no triangle count");
        }
    }
}
