/*
 * Splits a triangle mesh into a kept part and an etched-away part by spreading a distance value
 * from the mesh's open boundary across neighbouring triangles. Each triangle has a flag in one
 * shared array, where 100 marks a core triangle the etch has not reached. Either Etch overload
 * seeds boundary triangles, spreads distances breadth-first through the shared queue, and then
 * rebuilds Result and Excluded from the flags. Regain starts from the flags an earlier Etch left
 * and grows values back out of the core before rebuilding both meshes with a lowered threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Geometry.DataAccess;
namespace BrileDor.Geometry
{
	public class MeshEtcher
	{
		/// <summary>
		/// Sentinel flag for an unreached triangle; GenerateResultMesh treats any flag below it as
		/// etched.
		/// </summary>
		private static readonly float coreValue = 100f;

		private float[] flags;

		/// <summary>
		/// Holds triangle indices waiting to pass their flag on to neighbours; each public method
		/// drains it before rebuilding, so it starts empty on the next call.
		/// </summary>
		private Queue<uint> queue;

		public IMesh Model { get; }

		public IMesh Result { get; private set; }

		public IMesh Excluded { get; private set; }

		public MeshEtcher(IMesh model)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}

			Model = model;
			flags = new float[Model.NumOfTriangles];
			for (int i = 0; i < Model.NumOfTriangles; i++)
			{
				flags[i] = coreValue;
			}
			queue = new Queue<uint>();
		}

		/// <summary>
		/// Works like Etch(float), except the seed is the smallest distance from the triangle
		/// centre to any polyline, kept only when under 0.5; otherwise the seed becomes 100.
		/// </summary>
		public void Etch(float amount, ICollection<IPolyline2> poly)
		{
			for (int i = 0; i < Model.NumOfTriangles; i++)
			{
				float seedDist = float.MaxValue;
				double outlineDist = float.MaxValue;
				foreach (IPolyline2 item in poly)
				{
					double val = Math.Abs(item.CheckDistance(Model.GetTriCenter((uint)i)));
					outlineDist = Math.Min(outlineDist, val);
				}
				outlineDist = ((outlineDist < 0.5) ? outlineDist : coreValue);
				for (byte b = 0; b < 3; b++)
				{
					// GetCommonEdge returns -1 when no triangle shares edge b, so only triangles
					// on the open border can be seeded.
					if (Model.GetCommonEdge((uint)Model.IndexArray[i * 3 + b], (uint)Model.IndexArray[i * 3 + (b + 1) % 3], i) == -1 && outlineDist < seedDist)
					{
						_ = 0.5 * (Model[(uint)i, b] + Model[(uint)i, (byte)((b + 1) % 3)]);
						seedDist = (float)outlineDist;
					}
				}
				if (seedDist < amount)
				{
					flags[i] = seedDist;
					queue.Enqueue((uint)i);
				}
			}
			while (queue.Count > 0)
			{
				uint current = queue.Dequeue();
				for (byte b2 = 0; b2 < 3; b2++)
				{
					int neighbour = Model.GetCommonEdge((uint)Model.IndexArray[(int)current * 3 + b2], (uint)Model.IndexArray[(int)current * 3 + (b2 + 1) % 3], (int)current);
					if (neighbour != -1)
					{
						// The distance grows by one centre-to-centre step. With amount 1, a seed
						// of 0.3 gives a neighbour 0.5 away the value 0.8, so it is etched; one
						// more 0.5 step gives 1.3, which is not below 1, so that triangle keeps
						// 100.
						float neighbourDist = flags[(int)current] + (float)(Model.GetTriCenter(current) - Model.GetTriCenter((uint)neighbour)).Length;
						if (neighbourDist < amount && flags[neighbour] == coreValue)
						{
							flags[neighbour] = neighbourDist;
							queue.Enqueue((uint)neighbour);
						}
						else if (neighbourDist < amount && flags[neighbour] > neighbourDist)
						{
							// An already reached triangle only takes the shorter distance and is
							// not queued again.
							flags[neighbour] = neighbourDist;
						}
					}
				}
			}
			GenerateResultMesh(coreValue);
		}

		public void Etch(float amount)
		{
			for (int i = 0; i < Model.NumOfTriangles; i++)
			{
				float seedDist = float.MaxValue;
				for (byte b = 0; b < 3; b++)
				{
					int commonEdge = Model.GetCommonEdge((uint)Model.IndexArray[i * 3 + b], (uint)Model.IndexArray[i * 3 + (b + 1) % 3], i);
					// The seed is the length of the shortest connection from the triangle centre
					// to this edge segment.
					double length = new LineSeg(Model[(uint)i, b], Model[(uint)i, (byte)((b + 1) % 3)]).GetClosestConnection(Model.GetTriCenter((uint)i)).Length;
					if (commonEdge == -1 && length < seedDist)
					{
						_ = 0.5 * (Model[(uint)i, b] + Model[(uint)i, (byte)((b + 1) % 3)]);
						seedDist = (float)length;
					}
				}
				if (seedDist < amount)
				{
					flags[i] = seedDist;
					queue.Enqueue((uint)i);
				}
			}
			while (queue.Count > 0)
			{
				uint current = queue.Dequeue();
				for (byte b2 = 0; b2 < 3; b2++)
				{
					int neighbour = Model.GetCommonEdge((uint)Model.IndexArray[(int)current * 3 + b2], (uint)Model.IndexArray[(int)current * 3 + (b2 + 1) % 3], (int)current);
					if (neighbour != -1)
					{
						float neighbourDist = flags[(int)current] + (float)(Model.GetTriCenter(current) - Model.GetTriCenter((uint)neighbour)).Length;
						if (neighbourDist < amount && flags[neighbour] == coreValue)
						{
							flags[neighbour] = neighbourDist;
							queue.Enqueue((uint)neighbour);
						}
						else if (neighbourDist < amount && flags[neighbour] > neighbourDist)
						{
							flags[neighbour] = neighbourDist;
						}
					}
				}
			}
			GenerateResultMesh(coreValue);
		}

		/// <summary>
		/// Builds both meshes afresh over the model's box: flags below val go to Excluded and the
		/// rest go to Result, and both meshes are closed once all triangles are added.
		/// </summary>
		private void GenerateResultMesh(float val)
		{
			Result = MeshFactory.MakeMesh(Model.ExtendBox, 0f);
			Excluded = MeshFactory.MakeMesh(Model.ExtendBox, 0f);
			for (uint tri = 0u; tri < Model.NumOfTriangles; tri++)
			{
				if (flags[tri] < val)
				{
					Excluded.AddTriangle(Model[tri, 0], Model[tri, 1], Model[tri, 2]);
				}
				else
				{
					Result.AddTriangle(Model[tri, 0], Model[tri, 1], Model[tri, 2]);
				}
			}
			Result.Close();
			Excluded.Close();
		}

		/// <summary>
		/// A reached triangle next to a core triangle gets 100 minus the centre distance. Values
		/// then keep dropping by each step while 100 minus the value stays under amount, and only
		/// larger values replace existing ones.
		/// </summary>
		public void Regain(float amount)
		{
			for (int i = 0; i < Model.NumOfTriangles; i++)
			{
				if (flags[i] == coreValue)
				{
					for (byte b = 0; b < 3; b++)
					{
						int commonEdge = Model.GetCommonEdge((uint)Model.IndexArray[i * 3 + b], (uint)Model.IndexArray[i * 3 + (b + 1) % 3], i);
						if (commonEdge != -1 && flags[commonEdge] != coreValue)
						{
							queue.Enqueue((uint)commonEdge);
							flags[commonEdge] = flags[i] - (float)(Model.GetTriCenter((uint)i) - Model.GetTriCenter((uint)commonEdge)).Length;
						}
					}
				}
			}
			while (queue.Count > 0)
			{
				uint current = queue.Dequeue();
				for (byte b2 = 0; b2 < 3; b2++)
				{
					int neighbour = Model.GetCommonEdge((uint)Model.IndexArray[(int)current * 3 + b2], (uint)Model.IndexArray[(int)current * 3 + (b2 + 1) % 3], (int)current);
					if (neighbour != -1 && flags[neighbour] != coreValue)
					{
						float neighbourFlag = flags[(int)current] - (float)(Model.GetTriCenter(current) - Model.GetTriCenter((uint)neighbour)).Length;
						if (coreValue - neighbourFlag < (double)amount && (flags[neighbour] < neighbourFlag))
						{
							flags[neighbour] = neighbourFlag;
							queue.Enqueue((uint)neighbour);
						}
					}
				}
			}
			// With amount 2, a triangle given 99.5 is not below 98 and returns to Result, while
			// one that keeps a small Etch distance stays Excluded.
			GenerateResultMesh(coreValue - amount);
		}
	}
}
