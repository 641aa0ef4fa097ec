using System;
using System.Collections.Generic;
using BrileDor.Geometry.DataAccess;
using BrileDor.MathLib;
//
//  LineSet -  A linear set of points
//             A point set can not contain points that are closer than the tolerance
//

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    /// A LineSet behaves just like mesh faces, but it is actually an extension set to 
    /// a mesh objects, for the purpose of book-keeping contours
    /// </summary>
    [Obsolete]
	public class LineSet:IPolyline
	{
        /// <summary>
        /// Separate from the mesh's own point set, so merging contour points within the tolerance
        /// never touches mesh vertices.
        /// </summary>
        protected PointSetD vertices;   //we need a separate pointset to keep track of edge loops
		internal PolylineFactory.EdgeData[] edges;
        internal PolylineFactory.VertexData[] vertexArray;
        protected IList<IList<uint>> polygons;
        protected int actualEdgeCount;

        /// <summary>
        /// Creates a linear set of points
        /// </summary>
        /// <param name="tolerance">Any point within this
        /// distance from another will be one and the same</param>
        /// <param name="box">Lineset is contained within this bounding box</param>
        public LineSet(float tolerance, BoundingBox box)
		{
            actualEdgeCount = 0;

            BoundingBox tempBB = box;
            HVector tempDim = tempBB.Dimension;
            // A flat or degenerate box (zero volume, e.g. all contour points in one plane) is
            // grown by 1 so the point set still gets a usable volume.
            if (tempDim.X * tempDim.Y * tempDim.Z < Constants.SingleEpsilon)
            {
                tempBB.Expand(1);
            }

            vertices = new PointSetD(tolerance, tempBB);
			edges = new PolylineFactory.EdgeData[2];
            vertexArray = new PolylineFactory.VertexData[2];
			for( int i=0;i<2;i++)
			{
                edges[i] = new PolylineFactory.EdgeData();
                vertexArray[i] = new PolylineFactory.VertexData();
			}

            polygons = new List<IList<uint>>();

		}

		#region IPolyline Members

		public int NumOfPoints 
		{
			get
			{
				return vertices.Count;
			}
		}
		

		public int NumOfEdges
		{
			get
			{
				return actualEdgeCount;
			}
		}

		public int NumOfPolys
		{
			get
			{		
				return polygons.Count;
			}
		}

		public float Tolerance
		{
			get
			{
				return vertices.Tolerance;
			}
		}

		public HVector this[int poly, int index]
		{
			get
			{
                return vertices[polygons[poly][index]];
			}
			set
			{
                vertices[polygons[poly][index]]=value;
			}
		}

		public LineSeg Edgelets(uint index)
		{
            return new LineSeg(vertices[(uint)edges[index].BeginsWith],
                        vertices[(uint)edges[index].EndsWith]);
		}

        #endregion

        /// <summary>
        /// Adds a sequence of edges as a path
        /// </summary>
        /// <param name="segs">The segments, as an IEnumerable</param>
        public void AddEdges(IEnumerable<LineSeg> segs)
        {
            foreach (LineSeg i in segs)
                AddEdge(i);
        }

        /// <summary>
        /// Adds an edge to the linear set
        /// </summary>
        /// <param name="seg">The segment to add</param>
        /// <returns>The current edge count</returns>
        public int AddEdge(LineSeg seg)
        {
            // Segments no longer than the tolerance would collapse to a single merged point, so
            // they are dropped and the edge count stays the same.
            if (seg.Length <= vertices.Tolerance)
                return actualEdgeCount;

            // Add returns the index of an existing point when one lies within the tolerance, which
            // is how shared endpoints join adjacent segments.
            int first = vertices.Add(seg.Org);
            int last = vertices.Add(seg.Dest);
            
            // The vertex records must cover every point index before the two endpoints are
            // registered below.
            if( vertexArray.Length < vertices.Count)
                ResizeVertexDatabase();
            vertexArray[first].RegisterBeginningOf(actualEdgeCount);
            vertexArray[last].RegisterEndingOf(actualEdgeCount);
            
            // The edge array grows ahead of the write; with actualEdgeCount 3 and length 3 it
            // becomes (3+1)*2 = 8.
            if( edges.Length < actualEdgeCount + 1)
                ResizeEdgeDatabase();
            
            edges[actualEdgeCount].RegisterBeginVertex (first);
            edges[actualEdgeCount].RegisterEndVertex (last);

            // The edge is counted only after both of its endpoints are registered.
            return ++actualEdgeCount;
        }

        /// <summary>
        /// Adds a series of strips
        /// </summary>
        /// <param name="pts">Points, as a collection of HVectors</param>
        public void AddStrip(IList<HVector> pts)
        {
            // Fewer than two points add no edges.
            for (int i = 0; i < pts.Count - 1; i++)
                AddEdge(new LineSeg(pts[i], pts[i + 1]));
        }

        /// <summary>
        /// Adds a series of points that draw a loop
        /// </summary>
        /// <param name="pts">Points, as a collection of HVectors</param>
        public void AddLoop(IList<HVector> pts)
        {
            AddStrip(pts);
            // Closes the loop from the last point back to the first; the list must not be empty.
            AddEdge(new LineSeg(pts[pts.Count - 1],
                pts[0]));
        }
        #region Memory handling private functions
        private void ResizeEdgeDatabase()
		{
			// Doubling the needed size keeps repeated AddEdge calls from resizing on every edge.
			Array.Resize<PolylineFactory.EdgeData>( ref edges, (actualEdgeCount+1)*2 );
			for( int i = actualEdgeCount; i < edges.Length; i ++)
				edges[i] = new PolylineFactory.EdgeData();
		}

		private void ResizeVertexDatabase()
		{
			int itemNum = vertexArray.Length;
            // Grows to exactly the point count, so the vertex records follow the point set one to
            // one.
            Array.Resize<PolylineFactory.VertexData>(ref vertexArray, vertices.Count);
			for( int i = itemNum; i < vertexArray.Length; i ++)
				vertexArray[i] = new PolylineFactory.VertexData();
		}
		#endregion 

		#region Memory shrink private functions
		// This function goes through each vertex, and remove its repeat by half, plus one
		// Because that when loops are formed, we would like to find out when the looping
		// structure happens, and when we have done with the half loop structure where all
		// the head edges are removed. If the repeat is not removed by one half, all the 
		// head edges of the loop would not be used.
		//
		// Set up a flag for the vertices is really necessary, because with out a flag, we use
		// either repeat == 1 or repeat == 0 as a flag, while creating loops, sometimes the 
		// repeats for tail or head edge might not be adjusted right, because both head and tail
		// just need one edge.
		int LinkEdges()
		{
			foreach( PolylineFactory.VertexData i in vertexArray)
			{
				// Odd repeat counts round up: 3 becomes 2 and 1 becomes 1, while 4 becomes 2.
				if( i.repeats % 2 == 1 )
					i.repeats = i.repeats/2 + 1;
				else
					i.repeats = i.repeats /2;
			}
            // This local list hides the vertices field; this.vertices is used below for the point
            // set.
            List<int> vertices = new List<int>();

			for( int i =0; i < this.vertices.Count; i ++)
				vertices.Add( i );

            List<uint[]> finalPolyLoops = new List<uint[]>();
			while ( vertices.Count > 0)
			{
				int head=-1, sentinal=-1;
				// Without a strip head or a loop vertex left in the pool, no further polyline can
				// start.
				if (!GetBeginning( vertices, ref head))
					break;
				List<uint> newLoop = new List<uint>();
				newLoop.Add((uint)head);

				// remove vertex: 
				// while adding the beginning head, only the head repeat is removed
				// since the loop curve begins from the head
				RemoveFromPool( vertices , head );

				int currentEdge = this.vertexArray[head].PopHead();
                do
                {
                    newLoop.Add((uint)edges[currentEdge].EndsWith);
                    RemoveFromPool(vertices, edges[currentEdge].EndsWith);

                    // The walk stops when the current end vertex has no outgoing edge left, which
                    // ends an open strip.
                    if ( !this.vertexArray[edges[currentEdge].EndsWith].CanPop())
                        break;
                    currentEdge = this.vertexArray[edges[currentEdge].EndsWith].PopHead();
                    sentinal = edges[currentEdge].EndsWith;
                }
				while ( (sentinal != head) && ( vertices.Count > 0));
				
				// For a closed loop the head is written again at the end; IsPolyLineLoop relies on
				// the first and last indices matching.
				if (sentinal == head)
					newLoop.Add ((uint)sentinal);
				
				finalPolyLoops.Add(newLoop.ToArray());
			}
			polygons = finalPolyLoops.ToArray();
			return polygons.Count;
		}

		void RemoveFromPool( List<int> pool, int vertex )
		{
            vertexArray[vertex].repeats--;
			if ( vertexArray[vertex].ReadyForRemove())
				pool.Remove( vertex );
		}
	
		protected bool GetBeginning (List<int> pool, ref int nStart)
		{
			foreach( int i in pool )
				if( vertexArray[i].IsHeadOfStrip() )
				{
					nStart = i;
					break;
				}
			
			// nStart must come in as -1, or an earlier value would be taken as a found start.
			if (nStart == -1)
			{ // It forms a loop...
				foreach( int i in pool )
					if (!vertexArray[i].IsHeadOfStrip() && !vertexArray[i].IsTailOfStrip())
					{
						nStart = i;
						break;
					}
			}
			return (nStart != -1);
		}
		#endregion

		//After sewing, call this function to shrink useless memory
		public void Close()
		{
			//First of all, create polygon loops
			LinkEdges();
			// LinkEdges runs first, while the edge and vertex records still cover every index it
			// reads.
			vertices.Close();
            // Trims the spare capacity left by the doubling resize.
            Array.Resize<PolylineFactory.EdgeData>(ref edges, actualEdgeCount);
            Array.Resize<PolylineFactory.VertexData>(ref vertexArray, vertices.Count);
		}
		
		#region Visit functions
		public bool IsPolyLineLoop ( int index )
		{
			return ( polygons[index][0] == polygons[index][polygons[index].Count-1]);
		}

		public int NumOfVertices (int index)
		{
			return polygons[index].Count;
		}

		public HVector Pos(int poly, int index)
		{
            return vertices[polygons[poly][index]];
		}
		#endregion 
	}
}
