/*
 * Stores 3D points as consecutive doubles in one flat array and indexes them in the inherited
 * octree, so that adding a point that matches one already stored gives back the existing index
 * instead of a new one. Add grows the root when a point lies outside it. With a positive
 * tolerance, Add first queries GetIndicesWithin on a box around the point. It then descends with
 * GetLeafNode, checks that leaf's indices, and appends the point to both posArr and the leaf.
 * Every index held by a tree node is a slot number in posArr, so the array and the tree are read
 * together by both searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
	public class PointSetD : OctTree
	{
		/// <summary>
		/// Point i occupies DIMENSION slots starting at i*DIMENSION, with X, Y and Z in the first
		/// three; only slots below pointCount*DIMENSION hold written points.
		/// </summary>
		protected double[] posArr;

		public PointSetD(float tolerance, BoundingBox box)
			: base(box, tolerance)
		{
			pointCount = 0;
			posArr = new double[OctTree.INIT_SIZE * OctTree.DIMENSION];
		}

		public double[] VertexBuffer
		{
			// Hands out the live array, which Array.Resize later replaces, so a reference taken
			// before growth or Close goes stale; until Close the length can exceed
			// Count*DIMENSION.
			get { return posArr; }
		}

		public HVector this[uint index]
		{
			get
			{
				// W is fixed at 1, so stored coordinates come back as positions.
				return new HVector(
					posArr[index * DIMENSION],
					posArr[index * DIMENSION + 1],
					posArr[index * DIMENSION + 2],
					(float)1);
			}
			set
			{
				// Only the coordinates change; the octree is untouched, so the index stays in the
				// leaf chosen for its old position.
				posArr[index * DIMENSION] = value.X;
				posArr[index * DIMENSION + 1] = value.Y;
				posArr[index * DIMENSION + 2] = value.Z;
			}
		}

		public bool IsSame(uint index, HVector pt)
		{
			// Exact comparison, used by Add when tolerance is 0.
			return (posArr[index * DIMENSION] == pt.X && posArr[index * DIMENSION + 1] == pt.Y && posArr[index * DIMENSION + 2] == pt.Z);
		}

		public bool IsCloseEnough(uint index, HVector pt)
		{
			var dx = posArr[index * DIMENSION] - pt.X;
			var dy = posArr[index * DIMENSION + 1] - pt.Y;
			var dz = posArr[index * DIMENSION + 2] - pt.Z;
			// Squared distance against toleranceSqr avoids a square root; for example dx 0.06, dy
			// 0.08, dz 0 gives 0.01, which matches once toleranceSqr is at least 0.01.
			return (dx*dx + dy*dy + dz*dz) <= toleranceSqr;
		}

		public int Add(Point3D pt)
		{
			return Add(((HVector)pt));
		}

		public int Add(HVector pt)
		{
			var cur = root;
			// The root must enclose the point before any descent, or GetLeafNode could not place
			// it.
			if (root.IsOutside(pt))
			{
				cur = RelocateRoot(pt);
			}

			// A match within tolerance can sit in a neighbouring leaf across a cell boundary, so a
			// box search replaces the single-leaf check; the first hit in breadth-first visit
			// order wins, which need not be the nearest.
			if (tolerance > 0)
			{
				var box = new BoundingBox(pt);
				box.Expand(tolerance);
				var itr = GetIndicesWithin(box).GetEnumerator();
				if (itr.MoveNext())
				{
					return itr.Current;
				}
			}

			// Descending may split full leaves, so cur afterwards is the leaf that will also
			// receive the new index.
			cur = GetLeafNode(pt, cur);
			foreach (uint index in cur.indices)
			{
				if (tolerance == 0)
				{
					if (IsSame(index, pt))
						return (int)index;
				}
				else
				{
					if (IsCloseEnough(index, pt))
						return (int)index;
				}
			}

			// Doubling keeps appends amortised constant; with INIT_SIZE 1 the array grows 3, 6,
			// 12 slots.
			if (posArr.Length <= pointCount * DIMENSION)
			{
				// Math.Max covers an empty array: after Close on a set with Count 0 the length is
				// 0, doubling keeps it at 0, and the fallback restores INIT_SIZE*DIMENSION.
				Array.Resize<double>(ref posArr, Math.Max(posArr.Length * 2, OctTree.INIT_SIZE * OctTree.DIMENSION));
			}

			// actualExtend is widened only for points that are really stored, not for merged
			// duplicates.
			actualExtend.AddPoint(pt);
			posArr[pointCount * DIMENSION + 0] = pt.X;
			posArr[pointCount * DIMENSION + 1] = pt.Y;
			posArr[pointCount * DIMENSION + 2] = pt.Z;

			// Registering the index in the leaf lets later Add calls and both searches find it;
			// the post-increment returns this point's slot.
			cur.indices.Add((uint)pointCount);
			return (pointCount++);
		}

		/// <summary>
		/// At a full leaf the loop pushes each stored index down into the child chosen by its own
		/// coordinates, nulls the leaf's list and goes round again on the same node. At an interior
		/// node it follows pt's branch. A branch it has to create is returned at once, since a new
		/// child is an empty leaf.
		/// </summary>
		private Node GetLeafNode(HVector pt, Node cur)
		{
			do
			{
				if (cur.IsLeaf())
				{
					if (cur.IsFull())
					{
						foreach (uint index in cur.indices)
						{
							var x = posArr[index * DIMENSION];
							var y = posArr[index * DIMENSION + 1];
							var z = posArr[index * DIMENSION + 2];
							var branch = cur.GetBranch(x, y, z);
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
					var branch = cur.GetBranch(pt.X, pt.Y, pt.Z);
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
			// Drops the spare capacity left by doubling so VertexBuffer ends exactly at Count
			// points.
			Array.Resize<double>(ref posArr, Count * DIMENSION);
		}

		public uint FindClosestIndexToPt(HVector pt)
		{
			var box = new BoundingBox(pt);
			var v = box.Center;
			// Seeding with point 0 gives a finite starting radius: for pt (3,4,0) and point 0 at
			// the origin, Upper is 5 and the box is 10 wide, so it already holds a candidate.
			var w = new HVector(posArr[0], posArr[1], posArr[2], 1);
			var Upper = (v - w).Length;
			box.Dimension = new HVector(Upper * 2, Upper * 2, Upper * 2, 1);
			uint minIndex = 0;
			// minIndex starts at 0 to match that seed, so point 0 is the result if nothing closer
			// is found.
			return FindClosestIndexToPt(box, ref minIndex, ref Upper, root);
		}

		/// <summary>
		/// Depth-first search that shrinks the box to the best distance so far and skips
		/// children whose boxes no longer meet it.
		/// </summary>
		uint FindClosestIndexToPt(BoundingBox box, ref uint minIndex, ref double Upper, Node node)
		{
			var v = box.Center;
			if (node.IsLeaf())//leafnode
			{
				foreach (var i in node.indices)
				{
					var w = new HVector(posArr[i * DIMENSION], posArr[i * DIMENSION + 1], posArr[i * DIMENSION + 2], 1);
					// Strict less-than keeps the earlier index when two points are equally close.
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
						// A child is entered only if its box meets the current search box, which
						// shrinks as closer points are found.
						if (box.Intersect(_temp).IsValid())
						{
							FindClosestIndexToPt(box, ref minIndex, ref Upper, (node.children[k]));
						}
					}
				}
			}
			// The answer travels through the ref parameter, so every recursion level returns the
			// same best index.
			return minIndex;
		}

		/// <summary>
		/// Breadth-first walk with a queue: interior nodes enqueue the children whose boxes meet
		/// the query, and leaves test each stored point with Contains, so results come out in visit
		/// order.
		/// </summary>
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
						var pos = new HVector(posArr[index * DIMENSION], posArr[index * DIMENSION + 1], posArr[index * DIMENSION + 2], 1);
						if (box.Contains(pos))
						{
							resultIndices.Add((int)index);
						}
					}
				}
				else
				{
					for (int k = 0; k < 8; ++k)
					{
						if (curNode.children[k] != null)
						{
							var _temp = new BoundingBox();
							_temp.AddPoint(curNode.children[k].box.LowerLeft);
							_temp.AddPoint(curNode.children[k].box.UpperRight);
							if (box.Intersect(_temp).IsValid())
							{
								searchNodes.Enqueue(curNode.children[k]);
							}
						}
					}
				}
			}
			return resultIndices;
		}
	}
}
