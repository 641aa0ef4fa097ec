using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Geometry.DataAccess;
namespace BrileDor.Geometry
{
	/// <summary>
	/// Splits a triangle surface into a kept part (Result) and a removed margin (Excluded) by
	/// growing per-triangle distances from open edges or 2D outlines across shared edges.
	/// </summary>
	public class MeshEtcher
	{
		private static readonly float coreValue = 100f;

		private float[] flags;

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
				// coreValue marks a triangle as untouched; any flag below it counts as etched, so
				// distances must stay under 100 to be told apart.
				flags[i] = coreValue;
			}
			queue = new Queue<uint>();
		}

		public void Etch(float amount, ICollection<IPolyline2> poly)
		{
			for (int i = 0; i < Model.NumOfTriangles; i++)
			{
				float num = float.MaxValue;
				double num2 = float.MaxValue;
				foreach (IPolyline2 item in poly)
				{
					double val = Math.Abs(item.CheckDistance(Model.GetTriCenter((uint)i)));
					num2 = Math.Min(num2, val);
				}
				// Only triangles whose center lies under 0.5 from an outline keep their distance;
				// the rest get coreValue and cannot seed.
				num2 = ((num2 < 0.5) ? num2 : coreValue);
				for (byte b = 0; b < 3; b++)
				{
					// A seed also needs an open edge (no neighbour across it), so outline distance
					// only counts for border triangles.
					if (Model.GetCommonEdge((uint)Model.IndexArray[i * 3 + b], (uint)Model.IndexArray[i * 3 + (b + 1) % 3], i) == -1 && num2 < num)
					{
						_ = 0.5 * (Model[(uint)i, b] + Model[(uint)i, (byte)((b + 1) % 3)]);
						num = (float)num2;
					}
				}
				if (num < amount)
				{
					flags[i] = num;
					queue.Enqueue((uint)i);
				}
			}
			while (queue.Count > 0)
			{
				uint num3 = queue.Dequeue();
				for (byte b2 = 0; b2 < 3; b2++)
				{
					int num4 = Model.GetCommonEdge((uint)Model.IndexArray[(int)num3 * 3 + b2], (uint)Model.IndexArray[(int)num3 * 3 + (b2 + 1) % 3], (int)num3);
					if (num4 != -1)
					{
						// Distance grows by center-to-center steps; e.g. seed 0.2 plus a 1.5 step
						// gives 1.7, kept only while below amount.
						float num5 = flags[(int)num3] + (float)(Model.GetTriCenter(num3) - Model.GetTriCenter((uint)num4)).Length;
						// Only untouched neighbours are queued; an already-etched one just takes
						// the smaller distance without being re-spread.
						if (num5 < amount && flags[num4] == coreValue)
						{
							flags[num4] = num5;
							queue.Enqueue((uint)num4);
						}
						else if (num5 < amount && flags[num4] > num5)
						{
							flags[num4] = num5;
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
				float num = float.MaxValue;
				for (byte b = 0; b < 3; b++)
				{
					int commonEdge = Model.GetCommonEdge((uint)Model.IndexArray[i * 3 + b], (uint)Model.IndexArray[i * 3 + (b + 1) % 3], i);
					double length = new LineSeg(Model[(uint)i, b], Model[(uint)i, (byte)((b + 1) % 3)]).GetClosestConnection(Model.GetTriCenter((uint)i)).Length;
					if (commonEdge == -1 && length < (double)num)
					{
						_ = 0.5 * (Model[(uint)i, b] + Model[(uint)i, (byte)((b + 1) % 3)]);
						num = (float)length;
					}
				}
				if (num < amount)
				{
					flags[i] = num;
					queue.Enqueue((uint)i);
				}
			}
			while (queue.Count > 0)
			{
				uint num2 = queue.Dequeue();
				for (byte b2 = 0; b2 < 3; b2++)
				{
					int num3 = Model.GetCommonEdge((uint)Model.IndexArray[(int)num2 * 3 + b2], (uint)Model.IndexArray[(int)num2 * 3 + (b2 + 1) % 3], (int)num2);
					if (num3 != -1)
					{
						float num4 = flags[(int)num2] + (float)(Model.GetTriCenter(num2) - Model.GetTriCenter((uint)num3)).Length;
						if (num4 < amount && flags[num3] == coreValue)
						{
							flags[num3] = num4;
							queue.Enqueue((uint)num3);
						}
						else if (num4 < amount && flags[num3] > num4)
						{
							flags[num3] = num4;
						}
					}
				}
			}
			GenerateResultMesh(coreValue);
		}

		private void GenerateResultMesh(float val)
		{
			Result = MeshFactory.MakeMesh(Model.ExtendBox, 0f);
			Excluded = MeshFactory.MakeMesh(Model.ExtendBox, 0f);
			for (uint num = 0u; num < Model.NumOfTriangles; num++)
			{
				if (flags[num] < val)
				{
					Excluded.AddTriangle(Model[num, 0], Model[num, 1], Model[num, 2]);
				}
				else
				{
					Result.AddTriangle(Model[num, 0], Model[num, 1], Model[num, 2]);
				}
			}
			Result.Close();
			Excluded.Close();
		}

		public void Regain(float amount)
		{
			for (int i = 0; i < Model.NumOfTriangles; i++)
			{
				// Kept triangles seed the regain: each etched neighbour gets 100 minus the step
				// length, so values fall with distance from the kept region.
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
				uint num = queue.Dequeue();
				for (byte b2 = 0; b2 < 3; b2++)
				{
					int num2 = Model.GetCommonEdge((uint)Model.IndexArray[(int)num * 3 + b2], (uint)Model.IndexArray[(int)num * 3 + (b2 + 1) % 3], (int)num);
					if (num2 != -1 && flags[num2] != coreValue)
					{
						float num3 = flags[(int)num] - (float)(Model.GetTriCenter(num) - Model.GetTriCenter((uint)num2)).Length;
						// A triangle is given back while it lies within amount of the kept region,
						// e.g. 100 - 98.8 = 1.2 < 2.
						if (coreValue - num3 < (double)amount && (flags[num2] < num3))
						{
							flags[num2] = num3;
							queue.Enqueue((uint)num2);
						}
					}
				}
			}
			// Lowering the cutoff by amount returns regained triangles (flag >= 100 - amount) to
			// Result.
			GenerateResultMesh(coreValue - amount);
		}
	}
}
