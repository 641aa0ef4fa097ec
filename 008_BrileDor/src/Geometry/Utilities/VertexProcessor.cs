/*
 * Edits mesh vertex positions on a private copy and then rebuilds a mesh from them. The
 * constructor copies every vertex into an array. ApplyFunctionOnVertex blends a vertex with a
 * value from a callback, by default the mean of the neighbourhood found by
 * PropagateVerticesOfInterest. BuildMeshFromProcessedVertices replays the original triangle
 * indices over the edited positions. Edits land in the array at once, so later calls see earlier
 * results and the processing order changes the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Utilities
{
    public class VertexProcessor
    {
        /// <summary>
        /// Ring depth used by the default neighbour average. It is static, so changing it affects
        /// every instance.
        /// </summary>
        internal static int DepthOfNeighbor = 1;
        public delegate HVector VertexProcessingFunc(uint indTarget);
        private readonly IMesh meshToProcess;
        private  HVector[] mapOfVertices;
        public HVector this[uint ind]
        {
            get { return mapOfVertices[ind]; }
            set { this.mapOfVertices[ind] = value; }
        }
        public VertexProcessor(IMesh meshGiven)
        {
            meshToProcess = meshGiven;
            mapOfVertices = new HVector[meshGiven.NumOfPoints];
            for (uint i = 0; i < meshGiven.NumOfPoints; i++)
            {
                mapOfVertices[i] = meshGiven[i];
            }
        }

        public void ApplyFunctionOnVertex(uint indTarget, VertexProcessingFunc funcTarget=null, double weightOnValFromFunc=1.0)
        {
            if (funcTarget == null)
            {
                funcTarget = new VertexProcessingFunc(GetNeighborAverage);
            }
            var before = this[indTarget];
            var after = funcTarget(indTarget);
            // Linear blend in which weight 1 replaces the vertex and 0 keeps it. Example: before
            // (0,0,0), after (2,0,0) and weight 0.25 give (0.5,0,0).
            this[indTarget] = (1.0 - weightOnValFromFunc)*before + weightOnValFromFunc * after;
        }

        private HVector GetNeighborAverage(uint indVertTarget)
        {
            // The seed vertex sits in the map at depth 0, so the average includes the vertex
            // itself.
            var Dct_NearVert = PropagateVerticesOfInterest(meshToProcess, indVertTarget, depth: DepthOfNeighbor);
            HVector newCoord = new HVector();
            foreach (var key in Dct_NearVert.Keys)
            {
                newCoord += this[key];
            }
            newCoord /= Dct_NearVert.Count;
            return newCoord;
        }
        public IMesh BuildMeshFromProcessedVertices(float tolerance=0)
        {
            // IndexArray holds three vertex indices per triangle, so triangle i reads entries 3i
            // to 3i+2.
            var arrIndices = meshToProcess.IndexArray.Select(ind => (uint)ind).ToArray();
            IMesh meshResult = MeshFactory.MakeMesh(meshToProcess.ExtendBox, tolerance);
            for (int i=0 ; i < meshToProcess.NumOfTriangles; i++)
            {
                meshResult.AddTriangle(this[arrIndices[3 * i]], this[arrIndices[3 * i+1]], this[arrIndices[3 * i+2]]);
            }
            meshResult.Close();
            return meshResult;

        }

        /// <summary>
        /// Grows breadth-first over shared triangles and returns each reached vertex with the ring
        /// at which it was first reached, the seed being ring 0. A negative depth falls back to 3,
        /// and depth 0 returns only the seed.
        /// </summary>
        public static IDictionary<UInt32, int> PropagateVerticesOfInterest(IMesh meshTarget, uint indSeed, int depth = 3)
        {
            if (depth < 0)
                depth = 3;
            Dictionary<uint, int> mapIndVertAndDepth = new Dictionary<uint, int>();

            int depthCurr = 0;
            mapIndVertAndDepth.Add(indSeed, depthCurr);

            while (++depthCurr <= depth)
            {
                // The previous ring's keys are copied into a list first, because adding to the
                // dictionary while enumerating it would throw.
                foreach (var indVert in new List<uint>(mapIndVertAndDepth.Where(kvp => kvp.Value == depthCurr - 1).Select(kvp => kvp.Key)))
                {
                    // ReverseLookup lists the triangles that use a vertex. All three corners of
                    // each triangle join the next ring unless already reached.
                    foreach (var indTri in meshTarget.ReverseLookup[(int)indVert])
                    {
                        int indTriInt = (int)indTri;

                        for (int i = 0; i < 3; i++)
                        {
                            uint indNew = (uint)meshTarget.IndexArray[3 * indTriInt + i];
                            if (!mapIndVertAndDepth.ContainsKey(indNew))
                            {
                                mapIndVertAndDepth.Add(indNew, depthCurr);
                            }
                        }
                    }
                }
            }
            return mapIndVertAndDepth;
        }

    }
}
