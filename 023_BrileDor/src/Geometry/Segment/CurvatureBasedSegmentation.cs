using System;
using System.Collections.Generic;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Segment
{
	public class CurvatureBasedSegmentation : IMeshSegmentation
	{
		//it is a mask
		private readonly short[] triBucket;

		private IDictionary<byte, Seed> originalSeeds;

		//this dictionary would be used to keep track of the boundary of the results
		public Dictionary<int, List<BoundaryCode>> Boundaries { get; } = new Dictionary<int, List<BoundaryCode>>();

		/// <summary>
		/// Constructor for curvature segmentation
		/// </summary>
		/// <param name="modelTree"></param>
		public CurvatureBasedSegmentation(ObbTree modelTree)
		{
			ModelTree = modelTree ?? throw new ArgumentNullException("modelTree is null");
			Model = ModelTree.MeshModel;

			triBucket = new short[Model.NumOfTriangles];
			for (var i = 0; i < Model.NumOfTriangles; ++i)
				triBucket[i] = -1;
		}

		/// <summary>
		/// Original user seeds which are used for automatical based segmentation.
		/// </summary>
		public IDictionary<byte, Seed> Seeds
		{
			get => originalSeeds;
			set
			{
				originalSeeds = value;
				// Assigning seeds runs the whole setup at once: projection, initial regions and
				// the first queue fill. Propagate must be called afterwards to grow the regions.
				SetSeeds();
			}
		}

		/// <summary>
		/// returns the number of parts which is equal with the number of seeds
		/// </summary>
		public short NumberOfParts => (short)Seeds.Count;


		/// <summary>
		/// initialize values of seeds.
		/// assign all triangles of the mesh to their proper seeds
		/// </summary>
		private void SetSeeds()
		{
			//project seed to mesh and assign that to seed container (triangle Mask)
			ProjectSeed();
			//Set Initial Segmentation Region Region 
			SetInitialSegmentRegion();
			//add its neighbors to priority queue based on their weights
			for (uint i = 0; i < Model.NumOfTriangles; i++)
			{
				if (triBucket[i] != -1)
					AddNeighbourToSeed(i);
			}
		}

		/// <summary>
		/// Set Initial Segmentation Region
		/// </summary>
		private void SetInitialSegmentRegion()
		{
			//compute the minimum distance between two seeds
			minDists=new Dictionary<byte, double>();
			foreach (var seedName in Seeds.Keys)
			{
				minDists.Add(seedName, float.MaxValue);
				foreach (var neighboorSeedName in Seeds.Keys)
				{
					if (!seedName.Equals(neighboorSeedName))
					{
						if ((Seeds[neighboorSeedName].Pos - Seeds[seedName].Pos).Length < minDists[seedName])
							minDists[seedName] = (Seeds[neighboorSeedName].Pos - Seeds[seedName].Pos).Length;
					}
				}
			}

			//initialize seed spatial limitation 
			foreach (var item in Seeds.Keys)
				minDists[item] *= 0.3;

			//initialize each triangle to its nearest seed
			for (uint i = 0; i < Model.NumOfTriangles; i++)
			{
				var currentTriCenter = Model.GetTriCenter(i);
				foreach (var seedName in Seeds.Keys)
				{
					if ((currentTriCenter - Seeds[seedName].Pos).Length < minDists[seedName])
						triBucket[i] = seedName;
				}
			}

			//restore seed spatial limitation
			foreach (var item in Seeds.Keys)
				minDists[item] /= 0.3;
		}

		private void AddNewBoundary(uint v0, uint v1, uint triIndex, int neighbour)
		{
			// The key puts the smaller group id in the high 16 bits, so both orders of a pair
			// share one list, e.g. groups 0x11 and 0x21 give 0x00110021.
			var min = (ushort)Math.Min(triBucket[triIndex], triBucket[neighbour]);
			var max = (ushort)Math.Max(triBucket[triIndex], triBucket[neighbour]);
			int key = (min << 16) | max;

			if (!Boundaries.ContainsKey(key))
				Boundaries.Add(key, new List<BoundaryCode>());

			var alreadyStored = false;
			// Edges are stored oriented from the lower group id to the higher one, so the same
			// shared edge seen from either side is found and not added twice.
			foreach (var code in Boundaries[key])
			{
				if (triBucket[triIndex] < triBucket[neighbour])
				{
					if (v0 == code.V0 && v1 == code.V1)
					{
						alreadyStored = true;
					}
				}
				else
				{
					if (v1 == code.V0 && v0 == code.V1)
					{
						alreadyStored = true;
					}
				}
			}

			if (!alreadyStored)
			{
				if (triBucket[triIndex] < triBucket[neighbour])
					Boundaries[key].Add(new BoundaryCode(v0, v1, triBucket[triIndex], triBucket[neighbour]));
				else
					Boundaries[key].Add(new BoundaryCode(v1, v0, triBucket[triIndex], triBucket[neighbour]));
			}
		}

		/// <summary>
		/// project seed to mesh and assign that to seed container (triangle Mask)
		/// </summary>
		public void ProjectSeed()
		{
			var distance = new Mesh2PointDistance(ModelTree);
			foreach (var seedName in Seeds.Keys)
			{
				HVector closestPt = distance.GetClosestSurfacePt(Seeds[seedName].Pos);
				// W of the closest point carries the triangle index it lies on.
				int tidx = (int)closestPt.W;
				triBucket[tidx] = seedName;
				closestPt.W = 1;

				foreach (var auxPos in Seeds[seedName].AuxPosition)
				{
					closestPt = distance.GetClosestSurfacePt(auxPos.Pos);
					tidx = (int)closestPt.W;
					// Extra points mark their triangles with the owning seed's name, so one region
					// can start from several places.
					triBucket[tidx] = seedName;
				}
			}
		}

		/// <summary>
		/// Export the result of the segmentation based on its id
		/// </summary>
		/// <param name="partId"></param>
		/// <returns></returns>
		public IMesh ExportSegmentation(short partId)
		{
			var selectedData = MeshFactory.MakeMesh(Model.ExtendBox, 0);
			for (uint i = 0; i < Model.NumOfTriangles; ++i)
			{
				if (triBucket[i] != -1)
				{
					// A partId of -1 exports every assigned triangle whose group has a nonzero low
					// nibble, which excludes gum regions whose names end in 0.
					if ((partId == -1 && ((triBucket[i] & 15) != 0)) || (triBucket[i] == partId))
						selectedData.AddTriangle(Model[i, 0], Model[i, 1], Model[i, 2]);
				}
			}
			selectedData.Close();

			return selectedData;
		}

		/// <summary>
		/// Propagate Neightbours
		/// </summary>
		public void Propagate()
		{
			// The queue pops edges by curvature weight, so regions grow along low-curvature paths
			// first. An edge whose target was claimed earlier is dropped.
			while (seedQueue.Count > 0)
			{
				var edge = seedQueue.PopHead();
				if (triBucket[edge.Neightbour] == -1)
				{
					triBucket[edge.Neightbour] = edge.GroupId;
					AddNeighbourToSeed((uint)edge.Neightbour);
				}
			}
		}

		/// <summary>
		/// this will add the neighbours of tiangle to queue and 
		/// builds the boundaries between adjacent seeds when they reach on different
		/// </summary>
		/// <param name="triIndex"></param>
		private void AddNeighbourToSeed(uint triIndex)
		{
			bool AreSameGroup(uint triIdx, int neighbourTri) { return triBucket[triIdx] == triBucket[neighbourTri]; }

			for (byte i = 0; i < 3; ++i)
			{
				var v0 = (uint)Model.IndexArray[(int)triIndex * 3 + i];
				var v1 = (uint)Model.IndexArray[(int)triIndex * 3 + (i + 1) % 3];
				// int need : to denote if there isn't any neightbour
				int neighbour = Model.GetCommonEdge(v0, v1, (int)triIndex);

				if (neighbour != -1)
				{
					// two neighbouring triangles can't be in the same part and be unvisited
					if (triBucket[neighbour] != -1)
					{
						if (!AreSameGroup(triIndex, neighbour))
						{
							//if there are 2 neighbours with different weight add it to boundary holder
							AddNewBoundary(v0, v1, triIndex, neighbour);
						}
					}
					else
					{
						//compute weight
						var weight = Model.GetSimplifyCurvature(triIndex, i);
						var startGroup = triBucket[triIndex];
						// Only groups with a nonzero low nibble are cut off at SoftLimit, measured
						// from the seed's main position to the triangle being grown from.
						if ((startGroup & 0xf) != 0)
							if ((Model.GetTriCenter(triIndex) - Seeds[(byte)startGroup].Pos).Length >
								Seeds[(byte)startGroup].SoftLimit)
								continue;

						InsertNode(new CurvatureWeightedEdge(weight, neighbour, triBucket[triIndex]));
					}
				}
			}
		}

		protected void InsertNode(CurvatureWeightedEdge edge)
		{
			seedQueue.Add(edge);
		}

		private IMesh Model { get; }

		private ObbTree ModelTree { get; }

		protected IPriorityQueue<CurvatureWeightedEdge> seedQueue =
			new PriorityQueue<CurvatureWeightedEdge>();

		private IDictionary<byte, double> minDists = new Dictionary<byte, double>();

	}
}
