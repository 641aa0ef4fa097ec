/*
 * Holds the same octree-indexed point set as the double variant, but stores coordinates as floats.
 * Every incoming coordinate is narrowed to float before it is compared or stored. Add grows the
 * root if needed, tries a tolerance box search, descends with GetLeafNodeForVertex, checks that
 * leaf's indices and then appends the point. Tree nodes hold slot numbers into posArr, so
 * FindClosestIndexToPt and GetIndicesWithin read the coordinates back through the indexer or
 * directly from the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
	public class PointSetF : OctTree
	{
		/// <summary>
		/// Point i is at i*DIMENSION onward as X, Y, Z floats; only the first pointCount points
		/// have been written.
		/// </summary>
		protected float[] posArr;

		public PointSetF(float tolerance, BoundingBox box)
			: base(box, tolerance)
		{
			posArr = new float[INIT_SIZE * DIMENSION];
		}

		public float[] VertexBuffer
		{
			// The live array is returned, and it is replaced whenever it grows or Close runs.
			get { return posArr; }
		}

		public HVector this[uint index]
		{
			get
			{
				return new HVector(
					posArr[index * DIMENSION],
					posArr[index * DIMENSION + 1],
					posArr[index * DIMENSION + 2],
					(float)1);
			}
			set
			{
				// Values are narrowed to float, and the octree is not updated, so the index stays
				// in the leaf chosen for its old position.
				posArr[index * DIMENSION] = (float)value.X;
				posArr[index * DIMENSION + 1] = (float)value.Y;
				posArr[index * DIMENSION + 2] = (float)value.Z;
			}
		}

		public float get_X(uint index)
		{
			return posArr[index * DIMENSION];
		}

		public float get_Y(uint index)
		{
			return posArr[index * DIMENSION + 1];
		}

		public float get_Z(uint index)
		{
			return posArr[index * DIMENSION + 2];
		}

		public bool IsSame(uint index, float x, float y, float z)
		{
			// Exact float equality, so the caller must pass values already narrowed to float.
			return (posArr[index * DIMENSION] == x && posArr[index * DIMENSION + 1] == y && posArr[index * DIMENSION + 2] == z);
		}

		public bool IsCloseEnough(uint index, float x, float y, float z)
		{
			var dx = posArr[index * DIMENSION] - x;
			var dy = posArr[index * DIMENSION + 1] - y;
			var dz = posArr[index * DIMENSION + 2] - z;
			// The distances are computed in float and checked against toleranceSqr without taking
			// a square root.
			return (dx*dx + dy*dy + dz*dz) <= toleranceSqr;
		}


		/// <summary>
		/// Always return index of a point, even when it is added multiple times.
		/// </summary>
		public int Add(HVector newPos)
		{
			var cur = Root;
			if (cur.IsOutside(newPos))
			{
				cur = RelocateRoot(newPos);
			}
			if (tolerance > 0)
			{
				var box = new BoundingBox(newPos);
				box.Expand(tolerance);
				// Returns the first hit in breadth-first visit order, which need not be the
				// closest point.
				var indices = GetIndicesWithin(box);
				if (indices.Count > 0)
				{
					return indices.First();
				}
			}

			// Narrowing once means the comparisons and the stored values use the same float, so
			// adding the same double twice finds the earlier copy.
			var x = (float)newPos.X;
			var y = (float)newPos.Y;
			var z = (float)newPos.Z;
			cur = GetLeafNodeForVertex(x, y, z, cur);
			foreach (var index in cur.indices)
			{
				if (tolerance == 0 && IsSame(index, x, y, z)
					|| IsCloseEnough(index, x, y, z))
				{
					return (int)index;
				}
			}

			// The index is registered before the array grows; nothing reads the slot until it is
			// written just below.
			cur.indices.Add((uint)pointCount);
			actualExtend.AddPoint(newPos);
			if (posArr.Length <= pointCount * DIMENSION)
			{
				// The second argument makes sure there is room for this point when the array is
				// empty, as it is after Close with Count 0, where doubling 0 gives 0.
				Array.Resize(ref posArr, Math.Max(posArr.Length * 2, (pointCount + 1) * DIMENSION));
			}
			posArr[pointCount * DIMENSION + 0] = x;
			posArr[pointCount * DIMENSION + 1] = y;
			posArr[pointCount * DIMENSION + 2] = z;
			return (pointCount++);
		}

		public int Add(float x, float y, float z)
		{
			// W of 1 marks the values as a position; Add then narrows them to float again.
			var p = new HVector(x, y, z, 1);
			return Add(p);
		}

		/// <summary>
		/// Splits a full leaf by pushing its indices into children picked from their stored float
		/// coordinates, then goes round again on the same node. At an interior node it follows the
		/// branch for (x, y, z) and returns a newly created child at once, since that child is an
		/// empty leaf.
		/// </summary>
		protected Node GetLeafNodeForVertex(float x, float y, float z, Node cur)
		{
			do
			{
				if (cur.IsLeaf())
				{
					if (cur.IsFull())
					{
						foreach (var index in cur.indices)
						{
							var xTmp = posArr[index * DIMENSION];
							var yTmp = posArr[index * DIMENSION + 1];
							var zTmp = posArr[index * DIMENSION + 2];
							var branch = cur.GetBranch(xTmp, yTmp, zTmp);
							if (cur.children[branch] == null)
							{
								cur.AddNewBranch(branch);
							}
							cur.children[branch].indices.Add(index);
						}
						cur.indices = null;
					}
					else
					{
						break;
					}
				}
				else
				{
					var branch = cur.GetBranch(x, y, z);
					if (cur.children[branch] == null)
					{
						cur.AddNewBranch(branch);
						cur = cur.children[branch];
						break;
					}
					cur = cur.children[branch];
				}
			} while (cur != null);
			return cur;
		}

		public override void Close()
		{
			// Trims the buffer to exactly Count points.
			Array.Resize<float>(ref posArr, Count * DIMENSION);
		}

		public uint FindClosestIndexToPt(float x, float y, float z)
		{
			var box = new BoundingBox();
			box.AddPoint(new HVector(x, y, z, 1));
			var v = box.Center;
			// The distance to point 0 seeds the radius Upper, and the cube of side 2*Upper around
			// the query is sure to contain a candidate.
			var w = new HVector(posArr[0 * DIMENSION], posArr[0 * DIMENSION + 1], posArr[0 * DIMENSION + 2], 1);
			var Upper = (v - w).Length;
			box.Dimension = new HVector(Upper * 2, Upper * 2, Upper * 2, 1);
			uint minIndex = 0;
			return FindClosestIndexToPt(box, ref minIndex, ref Upper, root);
		}

		/// <summary>
		/// Each closer point shrinks the search box to the new distance, so later branches outside it are pruned.
		/// </summary>
		uint FindClosestIndexToPt(BoundingBox box, ref uint minIndex, ref double Upper, Node node)
		{
			var v = box.Center;
			if (node.IsLeaf())//leafnode
			{
				foreach (var i in node.indices)
				{
					// The indexer widens the float coordinates to an HVector with W 1 before
					// measuring the distance.
					var w = this[i];
					// Strict less-than keeps the first of equally distant points.
					if ((box.Center - w).Length < Upper)
					{
						Upper = (box.Center - w).Length;
						minIndex = i;
						box.Dimension = new HVector(Upper * 2, Upper * 2, Upper * 2, 1);
					}
				}
			}
			else
			{
				for (int k = 0; k < 8; ++k)
				{
					if (node.children[k] != null)
					{
						var _temp = new BoundingBox();
						_temp.AddPoint(node.children[k].box.LowerLeft);
						_temp.AddPoint(node.children[k].box.UpperRight);
						// Subtrees whose boxes miss the current search box, which shrinks as
						// closer points are found, are skipped.
						if (box.Intersect(_temp).IsValid())
						{
							FindClosestIndexToPt(box, ref minIndex, ref Upper, (node.children[k]));
						}
					}
				}
			}
			return minIndex;
		}

		public ICollection<int> GetIndicesWithin(BoundingBox box)
		{
			var resultIndices = new List<int>();
			Queue<Node> searchNodes = new Queue<Node>();
			searchNodes.Enqueue(root);
			while (searchNodes.Count > 0)
			{
				var curNode = searchNodes.Dequeue();
				if (curNode.IsLeaf())//leafnode
				{
					foreach (var index in curNode.indices)
					{
						if (box.Contains(this[index]))
						{
							resultIndices.Add((int)index);
						}
					}
				}
				else
				{
					for (int k = 0; k < 8; ++k)
					{
						// The child's box is tested directly; short-circuiting avoids reading the
						// box of a missing child.
						if (curNode.children[k] != null
							&& box.Intersect(curNode.children[k].box).IsValid())
						{
							searchNodes.Enqueue(curNode.children[k]);
						}
					}
				}
			}
			return resultIndices;
		}
	}
}
