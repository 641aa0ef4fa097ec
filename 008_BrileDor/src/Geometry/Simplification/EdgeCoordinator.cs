using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Simplification.CoEdges;

namespace BrileDor.Geometry.Simplification
{
    /// <summary>
    /// help EdgeContraction access the mesh and edges
    /// uses dedicated clsss for data managing
    /// </summary>
    internal class EdgeCoordinator
    {
        /// <summary>
        /// key of the map: [the bigger index] + multiplierKeyAdjust * [the smaller index]
        /// </summary>
        private double multiplierKeyAdjust;
        internal IndexLookup mapVerTris;
        private Dictionary<double, CoEdge> edges;
        private SortedSet<uint> indTrisValid;
        private HVector[] pts;
        private EdgeContraction contractor;

        public EdgeCoordinator(IMesh meshGiven, EdgeContraction contractorGiven)
        {
            this.contractor = contractorGiven;
            this.InitKeyMultiplier(meshGiven.NumOfPoints);
            this.InitMap(meshGiven);
            this.InitTriIndexSet(meshGiven.NumOfTriangles);
            this.InitEdgeDictionary();
            this.InitPoints(meshGiven);
        }

        private void InitKeyMultiplier(int numPtsGiven)
        {
            multiplierKeyAdjust = 1;
            // Example: 523 points give a multiplier of 0.001, so the edge (12, 7) has the key
            // 12.007.
            while (multiplierKeyAdjust * numPtsGiven >= 1)
            {
                multiplierKeyAdjust /= 10;
            }
        }

        private void InitMap(IMesh meshGiven)
        {
            //create a new instance of the class IndexLookup with the number of triangles of the mesh
            this.mapVerTris = new IndexLookup(meshGiven.NumOfTriangles);
            //create an array of the size of the number of the indexes
            var indexArray = new int[meshGiven.IndexArray.Count];
            //copy all the indexes of the mesh to this array
            meshGiven.IndexArray.CopyTo(indexArray, 0);
            //clear and refill the map using the indexes of the input mesh
            this.mapVerTris.Indices.Clear();
            foreach (var idx in indexArray)
            {
                this.mapVerTris.Indices.Add(idx);
            }
            //build the data of the array
            mapVerTris.BuildVertexTriMap((uint)meshGiven.NumOfTriangles, (uint)meshGiven.NumOfPoints);
        }

        private void InitTriIndexSet(int numTriGiven)
        {
            this.indTrisValid = new SortedSet<uint>();
            for (uint idxTri = 0; idxTri < numTriGiven; idxTri++)
            {
                this.indTrisValid.Add(idxTri);
            }
        }
        private void InitEdgeDictionary()
        {
            //initiate the map that matches coedges with key values
            edges = new Dictionary<double, CoEdge>();
            //for each valid indexes of the triangles array of the map
            foreach (var indTri in this.indTrisValid)
            {
                int idxTri = (int)indTri;
                //for the three vertices of each triangle
                for (int idxVer = 0; idxVer < 3; idxVer++)
                {
                    //create a CoEdge with two vertex index connected to the triangle
                    var tempEdge = new CoEdge(mapVerTris.Indices[3 * idxTri + idxVer], mapVerTris.Indices[3 * idxTri + (idxVer + 1) % 3],contractor);
                    //every coedge has a key value defined by the GetEdgeKey 
                    var key = GetEdgeKey(tempEdge);
                    //if the key is not already added to the map edges
                    if (!edges.ContainsKey(key))
                    {
                        //add the coedge to the map
                        edges.Add(key, tempEdge);
                    }
                }
            }
        }

        private void InitPoints(IMesh meshGiven)
        {
            //get the number of the points of the mesh
            var numPts = meshGiven.NumOfPoints;
            //initialize an array with the number of the points of the input mesh as array size
            pts = new HVector[numPts];
            //for all the points
            for (uint ind = 0; ind < numPts; ind++)
            {
                //add the HVector of the point to the array of HVectors
                pts[ind] = meshGiven[ind];
            }
        }
        internal double GetEdgeKey(CoEdge edgeGiven)
        {
            //get the vertex0 index of the coEdge
            int large = edgeGiven.Vertex0;
            //get the vertex1 index of the coEdge
            int small = edgeGiven.Vertex1;
            //if the vertex0 index is smaller than the second one (Vertex1)
            if (large < small)
            {
                //inverte the vertex indexes
                large = edgeGiven.Vertex1;
                small = edgeGiven.Vertex0;
            }
            //return the first index plus the multiplier of the coEdge adjusted with the second index
            return large + multiplierKeyAdjust * small;
        }

        /// <summary>
        /// Using short edge contraction to replace <c>edgeCurr </c> with one single vertex <c>v_new</c>
        /// </summary>
        /// <returns>
        /// number of triangles removed
        /// edge is illicial for edge contact</returns>
        public int ContractEdge(CoEdge edgeCurr)
        {
            double key = this.GetEdgeKey(edgeCurr);
            //if the key is not in the map of edges or if the edge is locked
            if (!edges.ContainsKey(this.GetEdgeKey(edgeCurr)) || edges[key].IsLocked())
            {
                //return nothing
                return 0;
            }
            edgeCurr = edges[key];
            //get the index of the first vertex of the edge
            int ctrV0 = edgeCurr.Vertex0;
            //get the index of the second vertex of the edge
            int ctrV1 = edgeCurr.Vertex1;
            #region Update mapVerTris
            //get the triangles of the second vertex of the edge
            var trisOfVerInEdge = new SortedSet<uint>(mapVerTris.ReverseLookup[ctrV1]);
            //Get all the triangles common to vertex0 and vertex1 of the edge
            var trisOfCommonVerInEdge = new SortedSet<uint>(mapVerTris.GetCommonTriangles((uint)ctrV0, (uint)ctrV1));
            //Keep the triangle indexes that are in the first set but not in the second
            trisOfVerInEdge.ExceptWith(trisOfCommonVerInEdge);
            #region Remove Triangles shared by the edge
            //for the triangles index that is in the second set
            foreach (var idxTri in trisOfCommonVerInEdge)
            {
                RemoveTriangle(idxTri);
            }
            #endregion
            #region Change vertex for all the triangles that contain the second vertex of the edge
            //for the triangles of the second vertex that are not shared by the edge
            foreach (var idxTri in trisOfVerInEdge)
            {
                //change the vertex
                ExchangeVertexInTriangle(idxTri, edgeCurr);
            }
            #endregion
            //affect the new coordinates of the edge to the index of the first vertex of the edge
            pts[ctrV0] = edgeCurr.CombinedPos;
            //lock the edges in contact with the first vertex of the edge 
            LockEdgesAtVertexIndex(ctrV0);
            #endregion

            return trisOfCommonVerInEdge.Count;
        }

        /// <summary>
        /// Remove a triangle
        /// </summary>
        /// <param name="indTriToRemove"></param>
        /// <returns></returns>
        public bool RemoveTriangle(uint indTriToRemove)
        {
            if (!this.indTrisValid.Contains(indTriToRemove))
            {
                return false;
            }
            var vertices = new List<int>();
            for (int ctr = 0; ctr < 3; ctr++)
            {
                //get all the indexes of the vertices of the triangle
                int indOfVertice = mapVerTris.Indices[3 * (int)indTriToRemove + ctr];
                // A removed slot is set to -1. The index array keeps its size, so the triangle
                // indices of the others stay fixed.
                mapVerTris.Indices[3 * (int)indTriToRemove + ctr] = -1;
                vertices.Add(indOfVertice);
                //update the map by removing the triangle from the list of the connected triangle like insurance
                mapVerTris.ReverseLookup[indOfVertice].Remove(indTriToRemove);
            }
            this.indTrisValid.Remove(indTriToRemove);

            //remove edges
            for (int ctr = 0; ctr < 3; ctr++)
            {
                // Edges are removed after the triangle has left the reverse lookup, so that
                // RemoveEdge sees whether any other triangle still uses each side.
                RemoveEdge(vertices[ctr], vertices[(ctr + 1) % 3]);
            }
            return true;
        }

        /// <summary>
        /// Exchange vertex in a triangle
        /// </summary>
        /// <param name="indTriToModify">the index of the triangle in the reverse lookup</param>
        /// <param name="edgeToUse">the edge to which the vertex must be added</param>
        /// <returns>success or not</returns>
        /// NOTICE: edge whose vertices are both in the triangle is allowed
        ///  
        ///          v2
        ///        /   \
        ///       / new \
        ///      /       \
        ///    ---new_edge---v1
        ///      \       /
        ///       \ old /
        ///        \   /
        ///          v0
        public bool ExchangeVertexInTriangle(uint indTriToModify, CoEdge edgeToUse)       
        {
            int mVer = -1;
            int mVerAdj = -1;
            //if the first vertex of the edge hold by the triangle
            if (mapVerTris.ReverseLookup[edgeToUse.Vertex0].Contains(indTriToModify))
            {
                //set the first vertex of the edge to the peak vertex of this triangle
                mVerAdj = edgeToUse.Vertex0;
                //set the second vertex of the edge to another vertex of this triangle
                mVer = edgeToUse.Vertex1;
            }
            //else if the triangle fit the second vertex of the edge
            else if (mapVerTris.ReverseLookup[edgeToUse.Vertex1].Contains(indTriToModify))
            {
                //set the second vertex of the edge to the peak vertex of this triangle
                mVerAdj = edgeToUse.Vertex1;
                //set the first vertex of the edge to another vertex of this triangle
                mVer = edgeToUse.Vertex0;
            }
            //get the inner index of the held vertex in the triangle
            int intIndVer = mapVerTris.GetInterialIndex((int)indTriToModify, (uint)mVerAdj);
            //update the index array by replacing the held vertex by the other vertex of the edge
            return ChangeIndexArrayAt(3 * (int)indTriToModify + intIndVer, mVer);
        }
        /// <summary>
        /// Changing vertex index on the index array, update the reverseLookup and arrange the edges for the triangle
        /// </summary>
        /// <param name="indInArray"></param>
        /// <param name="indVerToConnect"></param>
        /// <returns></returns>
        internal bool ChangeIndexArrayAt(int indInArray, int indVerToConnect)
        {
            int intIndInTri = indInArray % 3;
            uint idxTriToModify = (uint)((indInArray - intIndInTri) / 3);
            //if one of the points of the triangle already has the vertex index to connect
            for (int ctr = 0; ctr < 3; ctr++)
            {
                // Refuses a change that would repeat a vertex within one triangle.
                if (mapVerTris.Indices[3 * (int)idxTriToModify + ctr] == indVerToConnect)
                {
                    //do not change the index and return an error
                    return false;
                }
            }
            //get the index of the point one of the triangles
            int verIndexOri = mapVerTris.Indices[indInArray];
            //replace the index of the point one of the triangles by the new index for vertices [1]:indVerToConnect
            mapVerTris.Indices[indInArray] = indVerToConnect;
            //update the correspondence between the old point index and the triangle by removing the index of the triangle
            mapVerTris.ReverseLookup[verIndexOri].Remove(idxTriToModify);
            //update the correspondence between the new point index and the triangle by adding the index of the triangle
            mapVerTris.ReverseLookup[indVerToConnect].Add(idxTriToModify);
            //for the index in the triangle of the two other vertices that complete the triangle
            for (int ctr = 1; ctr < 3; ctr++)
            {
                //get the index of the end of the relative edge
                int indVerOther = mapVerTris.Indices[3 * (int)idxTriToModify + (intIndInTri + ctr) % 3];
                //remove the old edge formed by the first index of the triangle and the replaced vertex
                RemoveEdge(indVerOther, verIndexOri);
                //add the new edge formed by the index of the first index of the triangle and the new vertex
                AddEdge(indVerOther, indVerToConnect);
            }
            return true;
        }

        /// <summary>
        /// add an edge to the edge mapping
        /// </summary>
        /// <param name="v0"></param>
        /// <param name="v1"></param>
        private void AddEdge(int v0, int v1)
        {
            //create an edge by defining the new indexes of the vertices to connect to the edge
            var newEdge = new CoEdge(v0, v1, this.contractor);

            //if the key value of the edge doesn't exist in the map of coEdges
            if (!edges.ContainsKey(GetEdgeKey(newEdge)))
            {
                //add the edge to the map by its new key
                edges.Add(GetEdgeKey(newEdge), newEdge);
            }
        }

        /// <summary>
        /// remove an edge from the edge mapping
        /// </summary>
        /// <param name="v0"></param>
        /// <param name="v1"></param>
        private void RemoveEdge(int v0, int v1)
        {
            //if a triangle is still connected to both vertices, keep the edge
            if (mapVerTris.GetCommonTriangles((uint)v0, (uint)v1).Count != 0)
            {
                return;
            }
            //create an edge by defining the old indexes of the vertices to remove from the edge
            var edgeToRemove = new CoEdge(v0, v1, this.contractor);
            //remove the edge from the map of coEdges by its key
            edges.Remove(GetEdgeKey(edgeToRemove));
        }
            /// <summary>
            /// Lock the edge in connection with the changed vertex when iteration is done
            /// </summary>
            /// <param name="indVerToLock">the changed index to lock</param>
            /// <returns></returns>
            internal bool LockEdgesAtVertexIndex(int indVerToLock)
        {
            //if the index of the vertex to lock is negative or greater than the total number of vertices contained in the reverse lookup
            if (indVerToLock < 0 || indVerToLock > mapVerTris.ReverseLookup.Length)
            {
                return false;
            }
            //for all the indexes of the triangle at the vertex to lock
            foreach (var idxTri in mapVerTris.ReverseLookup[indVerToLock])
            {
                //get the inner index in the triangle to look for
                byte idxInterial = mapVerTris.GetInterialIndex((int)idxTri, (uint)indVerToLock);
                
                // The loop takes ctr = 1 and then 2, which are the two corners after idxInterial.
                int ctr=0;
                //for the two other index in the triangle 
                while ((ctr = ctr + 1) < 3)
                {
                    //get all the other vertices indexes
                    var tempEdge = new CoEdge(indVerToLock, mapVerTris.Indices[3 * (int)idxTri + (ctr + idxInterial) % 3],this.contractor);
                    //get the key of the coedge
                    var tempKey = GetEdgeKey(tempEdge);
                    //lock the edge associated to the key
                    edges[tempKey].LockEdge();
                }
            }
            return true;
        }

        internal ICollection<uint>[] ReverseLookup { get { return mapVerTris.ReverseLookup; } }
        /// <summary>
        /// Returns a copy; changes to it are not written back.
        /// </summary>
        internal int[] IndexArray { get { return this.mapVerTris.Indices.ToArray(); } }
        internal Dictionary<double, CoEdge> CoEdgesKeyed { get { return edges; } }
        internal CoEdge[] EdgesOrdered { get { return edges.Where(e => !e.Value.IsDead()).Select(e => e.Value).OrderBy(e => e.CurvatureWeight).ToArray(); } }
        internal SortedSet<uint> IndicesTriangleValid { get { return indTrisValid; } }
        internal HVector[] Points { get { return pts; } }
    }
}
