using System.Collections.Generic;
using System.Linq;

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    /// Triangle to vertex index list (three entries a triangle, -1 for a removed slot) and the
    /// reverse vertex to triangles map.
    /// </summary>
    public class IndexLookup
    {
        private readonly List<ICollection<uint>> map = new List<ICollection<uint>>();
        private ICollection<uint>[] reverse = new ICollection<uint>[0];

        public IndexLookup(int numTris)
        {
            Indices = new List<int>(3 * numTris);
        }

        public IList<int> Indices { get; }

        /// <summary>
        /// Triangles of each vertex; the sets are live, edits through them change the map.
        /// </summary>
        public ICollection<uint>[] ReverseLookup
        {
            get
            {
                if (reverse.Length != map.Count)
                    reverse = map.ToArray();
                return reverse;
            }
        }

        public void AddTriIndex(int tri, int a, int b, int c)
        {
            if (tri * 3 >= Indices.Count)
            {
                Indices.Add(a); Indices.Add(b); Indices.Add(c);
            }
            else
            {
                Indices[tri * 3] = a; Indices[tri * 3 + 1] = b; Indices[tri * 3 + 2] = c;
            }
        }

        /// <summary>
        /// Records that the triangle uses the vertex, growing the map when the vertex is new.
        /// </summary>
        internal void Link(uint tri, int vertex)
        {
            while (map.Count <= vertex)
                map.Add(new HashSet<uint>());
            map[vertex].Add(tri);
        }

        public void BuildVertexTriMap(uint nTris, uint nVerts)
        {
            map.Clear();
            reverse = new ICollection<uint>[0];
            for (int i = 0; i < nVerts; i++)
                map.Add(new HashSet<uint>());
            for (uint t = 0; t < nTris; t++)
                for (int k = 0; k < 3; k++)
                {
                    int v = Indices[(int)t * 3 + k];
                    if (v >= 0 && v < nVerts)
                        map[v].Add(t);
                }
        }

        public ICollection<uint> GetCommonTriangles(uint v0, uint v1)
        {
            if (v0 >= map.Count || v1 >= map.Count)
                return new List<uint>();
            return map[(int)v0].Where(map[(int)v1].Contains).OrderBy(t => t).ToList();
        }

        /// <summary>
        /// Another triangle than tri that holds the edge v0-v1, -1 when there is none.
        /// </summary>
        public int GetCommonEdge(uint v0, uint v1, int tri)
        {
            foreach (var t in GetCommonTriangles(v0, v1))
                if (t != tri)
                    return (int)t;
            return -1;
        }

        /// <summary>
        /// The two other vertices of the triangle, in its winding order after vertex0.
        /// </summary>
        public void GetVertexIndex(uint tri, uint vertex0, out uint vertex1, out uint vertex2)
        {
            int k = GetInterialIndex((int)tri, vertex0) % 3;
            vertex1 = (uint)Indices[(int)tri * 3 + (k + 1) % 3];
            vertex2 = (uint)Indices[(int)tri * 3 + (k + 2) % 3];
        }

        /// <summary>
        /// The third vertex of the triangle, -1 when the two given are not both in it.
        /// </summary>
        public int GetVertexIndex(uint tri, uint vertex0, uint vertex1)
        {
            int result = -1, found = 0;
            for (int k = 0; k < 3; k++)
            {
                int v = Indices[(int)tri * 3 + k];
                if (v == vertex0 || v == vertex1) found++;
                else result = v;
            }
            return found == 2 ? result : -1;
        }

        public ISet<int> GetSharedVertices(int tri0, int tri1)
        {
            var set = new SortedSet<int>();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Indices[tri0 * 3 + i] == Indices[tri1 * 3 + j])
                        set.Add(Indices[tri0 * 3 + i]);
            return set;
        }

        /// <summary>
        /// Slot 0-2 of the vertex in the triangle, 3 when it is not there.
        /// </summary>
        public byte GetInterialIndex(int tri, uint vertex)
        {
            for (byte k = 0; k < 3; k++)
                if (Indices[tri * 3 + k] == vertex)
                    return k;
            return 3;
        }
    }
}
