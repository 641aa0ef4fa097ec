/*
 * Labels mesh vertices by breadth-first spreading from seeds across shared triangles. Category
 * holds one label per point, with -1 meaning unlabelled, and a vertex is labelled when it is first
 * enqueued and never relabelled. The queue is shared, so AddSeed must be called before CountDown
 * or MeshPropagate, and whichever of those runs first drains the queue for the other.
 */
using BrileDor.Geometry.MeshLib;
using System.Collections.Generic;

namespace BrileDor.Geometry.Utilities
{
    public class VertexPropagator : IMeshPropagator
    {
        private Queue<uint> candidateQueue = new Queue<uint>();

        public VertexPropagator(IMesh model)
        {
            MeshModel = model;
            Category = new sbyte[MeshModel.NumOfPoints];
            for (int i = 0; i < Category.Length; i++)
                Category[i] = -1;
        }

        public sbyte[] Category { get; } 

        public PropagateCutoff CutOff { get; set; }

        public IMesh MeshModel { get; }

        /// <summary>
        /// Ignores vertices that already carry a label, so the first seed given for a vertex wins.
        /// </summary>
        public void AddSeed(uint seed, sbyte category)
        {
            if (Category[(int)seed] == -1)
            {
                candidateQueue.Enqueue(seed);
                Category[(int)seed] = category;
            }
        }

        /// <summary>
        /// Spreads decreasing labels: a vertex with label n &gt; 0 gives n - 1 to unlabelled
        /// neighbours, and labels of 0 or below do not spread. Example: a seed of 3 labels its
        /// one-ring 2, the next ring 1 and the ring after that 0, where spreading stops.
        /// </summary>
        public void CountDown(MarchingOrder _delegate)
        {
            while (candidateQueue.Count > 0)
            {
                var next = candidateQueue.Dequeue();

                if (Category[(int)next] > 0)
                {
                    foreach (var triIndex in MeshModel.IndexLookup.ReverseLookup[(int)next])
                    {
                        for (byte i = 0; i < 3; i++)
                        {
                            if (Category[MeshModel.IndexArray[(int)triIndex * 3 + i]] == -1)
                            {
                                candidateQueue.Enqueue((uint)MeshModel.IndexArray[(int)triIndex * 3 + i]);
                                Category[MeshModel.IndexArray[(int)triIndex * 3 + i]] = (sbyte)(Category[(int)next] - 1);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each vertex's label unchanged to every unlabelled neighbour until the queue is
        /// empty. Each reachable region therefore takes the label of whichever seed's front arrives
        /// first in queue order.
        /// </summary>
        public void MeshPropagate(MarchingOrder operation)
        {
            while (candidateQueue.Count > 0)
            {
                var next = candidateQueue.Dequeue();
                foreach (var triIndex in MeshModel.IndexLookup.ReverseLookup[(int)next])
                {
                    for (byte i = 0; i < 3; i++)
                    {
                        if (Category[MeshModel.IndexArray[(int)triIndex * 3 + i]] == -1)
                        {
                            candidateQueue.Enqueue((uint)MeshModel.IndexArray[(int)triIndex * 3 + i]);
                            Category[MeshModel.IndexArray[(int)triIndex * 3 + i]] = Category[(int)next];
                        }
                    }
                }
            }
        }
    }
}
