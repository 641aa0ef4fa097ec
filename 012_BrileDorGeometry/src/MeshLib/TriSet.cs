/*
 * Builds and queries a triangle mesh. AddTriangle hands the three corners to a PointSetF, which
 * returns vertex indices, and SetTriangle stores that triple in an IndexLookup and links the
 * triangle to each of its vertices. Topology queries such as neighbours, fans and connected parts
 * walk the lookup's index list and its vertex-to-triangle sets. Measures and the savers read
 * positions back through the indexers. A triangle's number is its position in the index list, so a
 * new triangle gets the current triangle count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    /// The triangle mesh: vertices welded within the tolerance in a PointSetF, triangles as index
    /// triples in an IndexLookup that also maps each vertex to its triangles.
    /// </summary>
    public class TriSet : IMesh
    {
        private readonly PointSetF points;
        private readonly IndexLookup lookup;

        public TriSet(long triCount, BoundingBox box, float tolerance)
        {
            points = new PointSetF(tolerance, box);
            // The cap keeps 3 × count, the capacity IndexLookup asks for, within int: int.MaxValue
            // / 3 = 715827882, and 3 × 715827882 = 2147483646.
            lookup = new IndexLookup((int)Math.Min(triCount, int.MaxValue / 3));
        }

        /// <summary>
        /// When false, triangles flatter than the float precision of the mesh are not added.
        /// </summary>
        public bool AcceptFlatTriangle { get; set; }

        #region building
        public int AddTriangle(HVector v0, HVector v1, HVector v2)
        {
            // The flat test runs before any corner reaches the point set, so a rejected flat
            // triangle adds no points.
            if (!AcceptFlatTriangle && IsFlat(v0, v1, v2))
                return -1;
            int a = points.Add(v0), b = points.Add(v1), c = points.Add(v2);
            // When the point set returns one index for two corners, the triangle has no area; it
            // is refused with -1 and the lookup is left untouched.
            if (a == b || b == c || c == a)
                return -1;
            int tri = NumOfTriangles;
            SetTriangle(tri, a, b, c);
            return tri;
        }

        public int AddTriangle(Point3D v0, Point3D v1, Point3D v2)
        {
            return AddTriangle((HVector)v0, (HVector)v1, (HVector)v2);
        }

        public void AddTriangle(int triIndex, HVector v0, HVector v1, HVector v2)
        {
            AddTriangle(v0, v1, v2);
        }

        /// <summary>
        /// Stores the triple, then adds the triangle to each corner's set in the reverse map; Link
        /// grows that map when a vertex appears for the first time.
        /// </summary>
        private void SetTriangle(int tri, int a, int b, int c)
        {
            lookup.AddTriIndex(tri, a, b, c);
            lookup.Link((uint)tri, a);
            lookup.Link((uint)tri, b);
            lookup.Link((uint)tri, c);
        }

        private bool IsFlat(HVector v0, HVector v1, HVector v2)
        {
            // The cross product's length is twice the area, so dividing it by the longest edge
            // gives the height over that edge. For corners (0,0,0), (2,0,0) and (1,0.001,0) this
            // is 0.002 / 2 = 0.001, so the triangle is flat when eps is at least that.
            double longest = Math.Max((v1 - v0).Length, Math.Max((v2 - v1).Length, (v0 - v2).Length));
            // The limit is the larger of two values: the point set's epsilon, used only once the
            // set holds points, and single precision scaled by the largest corner length. A mesh
            // far from the origin therefore gets a coarser limit.
            double eps = Math.Max(points.Count > 0 ? points.Epsilon : 0, Constants.SingleEpsilon * Math.Max(v0.Length, Math.Max(v1.Length, v2.Length)));
            return longest == 0 || (v1 - v0).Cross(v2 - v0).Length / longest <= eps;
        }

        public void Close()
        {
            if (points.Count > 0)
                points.Close();
        }

        /// <summary>
        /// Close only trims the buffers, so a closed mesh already takes new triangles.
        /// </summary>
        public void EnterEditMode()
        {
        }

        /// <summary>
        /// Swapping slots 1 and 2 reverses the winding, so TriNormal and the saved STL normal flip.
        /// The vertex set stays the same, so the reverse map needs no update.
        /// </summary>
        public void ReverseIndexOrder(int triIndex)
        {
            var idx = lookup.Indices;
            int tmp = idx[triIndex * 3 + 1];
            idx[triIndex * 3 + 1] = idx[triIndex * 3 + 2];
            idx[triIndex * 3 + 2] = tmp;
        }

        public object Clone()
        {
            // Flat triangles are accepted while copying, so the flat test drops none, and the
            // source's flag is restored afterwards. Only vertices that some triangle uses reach
            // the copy.
            var copy = new TriSet(NumOfTriangles, ExtendBox, Tolerance) { AcceptFlatTriangle = true };
            for (uint t = 0; t < NumOfTriangles; t++)
                copy.AddTriangle(this[t, 0], this[t, 1], this[t, 2]);
            copy.AcceptFlatTriangle = AcceptFlatTriangle;
            copy.Close();
            return copy;
        }
        #endregion

        #region topology
        /// <summary>
        /// The lookup returns the shared triangles in ascending order, so GetCommonEdge yields the
        /// lowest-numbered other triangle on the edge.
        /// </summary>
        public ICollection<uint> GetCommonTriangles(uint v1, uint v2) => lookup.GetCommonTriangles(v1, v2);

        public int GetCommonEdge(uint v1, uint v2, int target) => lookup.GetCommonEdge(v1, v2, target);

        public void GetVertexIndex(uint triIndex, uint vertex0, out uint vertex1, out uint vertex2)
        {
            lookup.GetVertexIndex(triIndex, vertex0, out vertex1, out vertex2);
        }

        public int GetVertexIndex(uint triIndex, uint vertex0, uint vertex1) => lookup.GetVertexIndex(triIndex, vertex0, vertex1);

        public byte GetOrderInTriangle(uint vertexIndex, uint tri) => lookup.GetInterialIndex((int)tri, vertexIndex);

        /// <summary>
        /// The neighbour across the edge from the vertex to the next one: clockwise around it.
        /// </summary>
        public int GetCwNeighbour(int triIndex, byte index)
        {
            // The edge runs from slot index to the next slot, with Vertex wrapping the slot: index
            // 2 uses slots 2 and 0.
            return GetCommonEdge(Vertex(triIndex, index), Vertex(triIndex, index + 1), triIndex);
        }

        /// <summary>
        /// The neighbour across the edge from the previous vertex to this one: counter-clockwise.
        /// </summary>
        public int GetCcwNeighbour(int triIndex, byte index)
        {
            // Slot index + 2 is the previous slot modulo 3, so index 0 uses the edge from slot 2
            // to slot 0.
            return GetCommonEdge(Vertex(triIndex, index + 2), Vertex(triIndex, index), triIndex);
        }

        public int GetLeftNeighbour(int triIndex, byte index) => GetCwNeighbour(triIndex, index);

        public int GetRightNeighbour(int triIndex, byte index) => GetCcwNeighbour(triIndex, index);

        private uint Vertex(int tri, int slot) => (uint)lookup.Indices[tri * 3 + slot % 3];

        /// <summary>
        /// Two shared vertices mean a shared edge. One shared vertex, as IsTwoNeighbour tests,
        /// means the triangles touch only at a corner.
        /// </summary>
        public bool IsOneNeighbour(int tri1, int tri2) => tri1 != tri2 && lookup.GetSharedVertices(tri1, tri2).Count == 2;

        public bool IsTwoNeighbour(int tri1, int tri2) => tri1 != tri2 && lookup.GetSharedVertices(tri1, tri2).Count == 1;

        /// <summary>
        /// The part of the mesh reached from the seed triangle through shared vertices.
        /// </summary>
        public IMesh GetHust(uint triSeed)
        {
            // The result keeps the default AcceptFlatTriangle of false, so flat triangles of the
            // part are not copied.
            var result = new TriSet(NumOfTriangles, ExtendBox, Tolerance);
            // A triangle is marked when it is queued, so it enters the queue once. Any triangle
            // sharing a vertex with one already reached, even just a corner, is reached too.
            var seen = new HashSet<uint> { triSeed };
            var queue = new Queue<uint>(seen);
            while (queue.Count > 0)
            {
                uint t = queue.Dequeue();
                result.AddTriangle(this[t, 0], this[t, 1], this[t, 2]);
                for (int k = 0; k < 3; k++)
                    foreach (var n in ReverseLookup[Vertex((int)t, k)])
                        if (seen.Add(n))
                            queue.Enqueue(n);
            }
            result.Close();
            return result;
        }

        /// <summary>
        /// Fans of triangles around the vertex, each walked clockwise, the first from triIndex.
        /// </summary>
        public ICollection<LinkedList<uint>> GetTriChain(uint triIndex, uint vertexIndex)
        {
            var result = new List<LinkedList<uint>>();
            // triIndex goes first so the first fan is the one holding it; the vertex's other
            // triangles follow as further starts.
            var left = new List<uint> { triIndex };
            left.AddRange(ReverseLookup[vertexIndex].Where(t => t != triIndex));
            var done = new HashSet<uint>();
            foreach (var start in left)
            {
                // A start already swept into an earlier fan is skipped, so a vertex whose
                // triangles form separate fans yields one chain per fan.
                if (!done.Add(start))
                    continue;
                var chain = new LinkedList<uint>();
                chain.AddFirst(start);
                // The clockwise edge runs from the vertex to its next slot, so it still holds the
                // vertex and the walk stays around it. The walk stops at a border (-1) or at a
                // triangle already taken, which closes the loop around an inner vertex.
                for (int t = GetCwNeighbour((int)start, GetOrderInTriangle(vertexIndex, start)); t >= 0 && done.Add((uint)t);
                    t = GetCwNeighbour(t, GetOrderInTriangle(vertexIndex, (uint)t)))
                    chain.AddLast((uint)t);
                // The counter-clockwise walk prepends, so the chain stays in clockwise order.
                // Around an inner vertex with six consistently wound triangles, the clockwise walk
                // already takes all six and this loop stops at once.
                for (int t = GetCcwNeighbour((int)start, GetOrderInTriangle(vertexIndex, start)); t >= 0 && done.Add((uint)t);
                    t = GetCcwNeighbour(t, GetOrderInTriangle(vertexIndex, (uint)t)))
                    chain.AddFirst((uint)t);
                result.Add(chain);
            }
            return result;
        }

        /// <summary>
        /// An inner vertex whose angles add up to more than a full turn.
        /// </summary>
        public bool IsSaddlePoint(uint vertexIndex)
        {
            double sum = 0;
            // Sums the corner angles at the vertex. Six equilateral triangles give exactly 2π,
            // which is not more than a full turn, so they are not a saddle.
            foreach (var t in ReverseLookup[vertexIndex])
            {
                GetVertexIndex(t, vertexIndex, out uint v1, out uint v2);
                sum += (this[v1] - this[vertexIndex]).IncludedAngle(this[v2] - this[vertexIndex]);
                // An edge from the vertex to v1 with no second triangle marks a border vertex,
                // which never counts as a saddle.
                if (GetCommonEdge(vertexIndex, v1, (int)t) == -1)
                    return false;
            }
            return sum > 2 * Math.PI;
        }
        #endregion

        #region measures
        public double EdgeLength(uint v0, uint v1) => (this[v0] - this[v1]).Length;

        public HVector GetTriCenter(uint triIndex) => (this[triIndex, 0] + this[triIndex, 1] + this[triIndex, 2]) / 3;

        /// <summary>
        /// Angle between the triangle and its neighbour across the edge from vertex index, 0 on a
        /// border.
        /// </summary>
        public double GetSimplifyCurvature(uint triIndex, byte index)
        {
            // Uses the clockwise neighbour; coplanar neighbours give 0.
            int n = GetCwNeighbour((int)triIndex, index);
            return n < 0 ? 0 : TriNormal(triIndex).IncludedAngle(TriNormal((uint)n));
        }

        public HVector TriNormal(uint triIndex)
        {
            return (this[triIndex, 1] - this[triIndex, 0]).Cross(this[triIndex, 2] - this[triIndex, 0]).Normal;
        }

        /// <summary>
        /// Area weighted mean of the normals of the triangles around the vertex.
        /// </summary>
        public HVector VertexNormal(uint i)
        {
            var sum = new HVector(0, 0, 0, 0);
            foreach (var t in ReverseLookup[i])
                sum += (this[t, 1] - this[t, 0]).Cross(this[t, 2] - this[t, 0]);
            return sum.Normal;
        }

        public HVector VertexNormal(uint triIndex, byte index) => VertexNormal(Vertex((int)triIndex, index));
        #endregion

        #region saving
        public bool Save(string fileName, string message, XForm t = null)
        {
            // Array.Resize cuts the message to 80 bytes or pads it with zeros, and a null message
            // gives 80 zero bytes.
            var header = Encoding.ASCII.GetBytes(message ?? string.Empty);
            Array.Resize(ref header, 80);
            return Save(fileName, header, t);
        }

        /// <summary>
        /// Binary STL, each vertex moved by t when it is given.
        /// </summary>
        public bool Save(string fileName, byte[] header, XForm t)
        {
            try
            {
                using (var writer = new BinaryWriter(File.Create(fileName)))
                {
                    var head = new byte[80];
                    // A shorter header is padded with head's zeros, a longer one is cut at 80
                    // bytes, and a null header writes 80 zero bytes.
                    Array.Copy(header ?? head, head, Math.Min(80, (header ?? head).Length));
                    writer.Write(head);
                    // Binary STL layout: an 80-byte header, a 32-bit count, then 50 bytes per
                    // triangle, so two triangles make 84 + 100 = 184 bytes.
                    writer.Write((uint)NumOfTriangles);
                    for (uint i = 0; i < NumOfTriangles; i++)
                    {
                        var p = new HVector[3];
                        for (byte k = 0; k < 3; k++)
                            p[k] = t == null ? this[i, k] : t * this[i, k];
                        // The normal is taken from the transformed corners, so it matches the
                        // moved triangle.
                        WriteFloats(writer, (p[1] - p[0]).Cross(p[2] - p[0]).Normal);
                        for (int k = 0; k < 3; k++)
                            WriteFloats(writer, p[k]);
                        writer.Write((ushort)0);
                    }
                }
                return true;
            }
            catch (IOException)
            {
                // Only I/O and access failures become false; other exceptions reach the caller.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void WriteFloats(BinaryWriter writer, HVector v)
        {
            writer.Write((float)v.X);
            writer.Write((float)v.Y);
            writer.Write((float)v.Z);
        }

        /// <summary>
        /// Vertex count (negative when mode is not positive: no normals follow), triangle count,
        /// positions, vertex normals, then the index triples.
        /// </summary>
        public void SaveVrt(Stream stream, sbyte mode = 1, XForm t = null)
        {
            // The writer is flushed but not disposed, so the caller's stream stays open.
            var writer = new BinaryWriter(stream);
            // The count is written as an int, and its sign tells a reader whether normals follow.
            writer.Write(mode > 0 ? NumOfPoints : -NumOfPoints);
            writer.Write((uint)NumOfTriangles);
            for (uint i = 0; i < NumOfPoints; i++)
                WriteFloats(writer, t == null ? this[i] : t * this[i]);
            if (mode > 0)
                for (uint i = 0; i < NumOfPoints; i++)
                    WriteFloats(writer, t == null ? VertexNormal(i) : t * VertexNormal(i));
            foreach (var idx in IndexArray)
                writer.Write(idx);
            writer.Flush();
        }
        #endregion

        #region properties
        public HVector this[uint tri, byte index]
        {
            get { return points[Vertex((int)tri, index)]; }
            // Setting moves the shared point, so every triangle using that vertex moves with it.
            set { points[Vertex((int)tri, index)] = value; }
        }

        public HVector this[uint vertexIndex]
        {
            get { return points[vertexIndex]; }
            set { points[vertexIndex] = value; }
        }

        public ICollection<uint>[] ReverseLookup => lookup.ReverseLookup;
        public float[] VertexBuffer => points.VertexBuffer;
        public float Epsilon => points.Epsilon;
        public float Tolerance
        {
            get { return points.Tolerance; }
            set { points.Tolerance = value; }
        }
        public PointSetF PointSet => points;
        public BoundingBox ExtendBox => points.ExtendBox;
        public IList<int> IndexArray => lookup.Indices;
        public int NumOfPoints => points.Count;
        public int NumOfTriangles => lookup.Indices.Count / 3;
        public IndexLookup IndexLookup => lookup;
        #endregion
    }
}
