using System.Collections.Generic;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Geometry.Utilities
{
	/// <summary>
	/// Breadth-first walk over triangles that share an edge. Category holds -1 while a triangle is
	/// unvisited, and otherwise the label of the seed that reached it.
	/// </summary>
	public class MeshPropagator : IMeshPropagator
	{
		/// <summary>
		/// A queue which will be continuously updated with new indexes
		/// until it's emptied, which signifies the end of the propagate process.
		/// </summary>
		internal Queue<uint> candidateQueue;
		private PropagateCutoff cutoff;

		public MeshPropagator(IMesh geometry)
		{
			MeshModel = geometry;
			Category = new sbyte[MeshModel.NumOfTriangles];
			for (int i = 0; i < Category.Length; i++)
			{
				Category[i] = -1;
			}
			candidateQueue = new Queue<uint>();
		}

        public IMesh MeshModel { get; }

        public sbyte[] Category { get; }

        /// <summary>
        /// Adds a seed to the processing queue if the seed is valid i.e. it
        /// has not been processed beforehand.
        /// </summary>
        /// <param name="seed">Triangle ID of the seed</param>
        /// <param name="category">Category ID for the seed</param>
		public void AddSeed(uint seed, sbyte category)
		{
			// A seed that is already labelled is ignored, so seeding inside a piece that has been
			// filled does nothing.
			if (Category[(int)seed] == -1)
			{
				candidateQueue.Enqueue(seed);
				// The label is set as the seed is enqueued, so no later step can queue the same
				// triangle again.
				Category[(int)seed] = category;
			}
		}

		/// <summary>
		/// Propagates the seeds by enqueuing and dequeuing seeds and processing
		/// based off of a custom operation
		/// </summary>
		/// <param name="operation">
		/// A method specifying the shared processing among all the seeds
		/// </param>
		public void MeshPropagate(MarchingOrder operation)
		{
			while (candidateQueue.Count > 0)
			{
				//Accessing a triangle and its vertices
				int dequeuedTri = (int)candidateQueue.Dequeue();
				operation?.Invoke(dequeuedTri, MeshModel[(uint)dequeuedTri, 0], MeshModel[(uint)dequeuedTri, 1], MeshModel[(uint)dequeuedTri, 2]);

				//Processing all triangles adjacent to the current one which have not been processed yet.
				for (byte i = 0; i < 3; i++)
				{
					ICollection<uint> localQueue = MeshModel.GetCommonTriangles(
						(uint)MeshModel.IndexArray[dequeuedTri * 3 + i], (uint)MeshModel.IndexArray[dequeuedTri * 3 + (i + 1) % 3]);
					localQueue.Remove((uint)dequeuedTri);
					foreach (uint constTri in localQueue)
					{
						// With a null CutOff every unvisited neighbour is taken. Otherwise the
						// walk is blocked where CutOff returns true, and those triangles stay at
						// -1 and can be seeded later.
						if (Category[(int)constTri] == -1)
						{
							if (CutOff == null)
							{
								candidateQueue.Enqueue(constTri);
								// Every triangle reached inherits the label of the triangle it was
								// reached from, so a whole piece ends up with its seed's label.
								Category[(int)constTri] = Category[dequeuedTri];
							}
							else if (CutOff.Invoke((int)constTri, MeshModel[constTri, 0], MeshModel[constTri, 1], MeshModel[constTri, 2]) == false)
							{
								candidateQueue.Enqueue(constTri);
								Category[(int)constTri] = Category[dequeuedTri];
							}
						}
					}
				}
			}
		}

		public void MeshPropagate(MarchingOrder postPop, MarchingOrder prePush)
		{
			while (candidateQueue.Count > 0)
			{
				//Accessing a triangle and its vertices
				int dequeuedTri = (int)candidateQueue.Dequeue();
				postPop?.Invoke(dequeuedTri, MeshModel[(uint)dequeuedTri, 0], MeshModel[(uint)dequeuedTri, 1], MeshModel[(uint)dequeuedTri, 2]);

				//Processing all triangles adjacent to the current one which have not been processed yet.
				for (byte i = 0; i < 3; i++)
				{
					ICollection<uint> localQueue = MeshModel.GetCommonTriangles(
						(uint)MeshModel.IndexArray[dequeuedTri * 3 + i], (uint)MeshModel.IndexArray[dequeuedTri * 3 + ((i + 1) % 3)]);
					localQueue.Remove((uint)dequeuedTri);
					foreach (uint constTri in localQueue)
					{
						if (Category[(int)constTri] == -1)
						{
							if (CutOff == null)
							{
								// prePush runs only for triangles that will actually be queued,
								// before they receive a label.
								prePush?.Invoke((int)constTri, MeshModel[constTri, 0], MeshModel[constTri, 1], MeshModel[constTri, 2]);
								candidateQueue.Enqueue(constTri);
								Category[(int)constTri] = Category[dequeuedTri];
							}
							else if (CutOff.Invoke((int)constTri, MeshModel[constTri, 0], MeshModel[constTri, 1], MeshModel[constTri, 2]) == false)
							{
								prePush?.Invoke((int)constTri, MeshModel[constTri, 0], MeshModel[constTri, 1], MeshModel[constTri, 2]);
								candidateQueue.Enqueue(constTri);
								Category[(int)constTri] = Category[dequeuedTri];
							}
						}
					}
				}
			}
		}

        public void CountDown(MarchingOrder operation)
        {
            while (candidateQueue.Count > 0)
            {
                int dequeuedTri = (int)candidateQueue.Dequeue();
                operation?.Invoke(dequeuedTri, MeshModel[(uint)dequeuedTri, 0], MeshModel[(uint)dequeuedTri, 1], MeshModel[(uint)dequeuedTri, 2]);
                // The category is used as a remaining-step budget. A seed given label n reaches
                // triangles up to n edges away, and a label of 0 or less stops the spread.
                if (Category[dequeuedTri] > 0)
                {
                    //Processing all triangles adjacent to the current one which have not been processed yet.
                    for (byte i = 0; i < 3; i++)
                    {
                        ICollection<uint> localQueue = MeshModel.GetCommonTriangles(
                            (uint)MeshModel.IndexArray[dequeuedTri * 3 + i], (uint)MeshModel.IndexArray[dequeuedTri * 3 + (i + 1) % 3]);
                        localQueue.Remove((uint)dequeuedTri);
                        foreach (uint constTri in localQueue)
                        {
                            if (Category[(int)constTri] == -1)
                            {
                                candidateQueue.Enqueue(constTri);
                                // Each ring gets one less than its parent, e.g. seed 2 -> 1 -> 0.
                                Category[(int)constTri] = (sbyte)(Category[dequeuedTri] - 1);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A method to set the cutoff function for the propagate cycle
        /// </summary>
        public PropagateCutoff CutOff 
		{ 
			get
			{
				return cutoff;
			}
			set
			{
                cutoff = value;
			}
		}
	}
}
