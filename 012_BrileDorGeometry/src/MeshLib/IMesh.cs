using System;
using System.Collections.Generic;
using System.IO;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
    public interface IMesh : IMeshLite, ICloneable
    {           
        #region Public Methods

        /// <summary>
        ///     Adds a new triangle to the mesh.
        /// </summary>
        /// <param name="v0">Position of a vertex.</param>
        /// <param name="v1">Position of another vertex.</param>
        /// <param name="v2">Position of another vertex.</param>
        /// <returns>
        ///     Index of the new triangle.
        /// </returns>
        int AddTriangle(HVector v0, HVector v1, HVector v2);

        /// <summary>
        ///     Adds a new triangle to the mesh.
        /// </summary>
        /// <param name="v0">Position of a vertex.</param>
        /// <param name="v1">Position of another vertex.</param>
        /// <param name="v2">Position of another vertex.</param>
        /// <returns>
        ///     Index of the new triangle.
        /// </returns>
        int AddTriangle(Point3D v0, Point3D v1, Point3D v2);

        /// <summary>
        ///     Adds a new triangle to the mesh that has its own index.
        /// </summary>
        /// <param name="triIndex">
        ///     Index of the new triangle. Should not be larger than current triangle count.
        /// </param>
        /// <param name="v0">Position of a vertex.</param>
        /// <param name="v1">Position of another vertex.</param>
        /// <param name="v2">Position of another vertex.</param>
        /// <remarks>
        ///     This method is usually used for adding child mesh to the parent. Use everywhere else is
        ///     strongly discouraged.
        /// </remarks>
        void AddTriangle(int triIndex, HVector v0, HVector v1, HVector v2);

        /// <summary>
        ///     Gets the common edge between two triangles.
        /// </summary>
        /// <param name="v1">Index of the first triangle.</param>
        /// <param name="v2">Index of the  second triangle.</param>
        /// <param name="target"></param>
        /// <returns>Index of common triangle. -1 if not found.</returns>
        int GetCommonEdge(uint v1, uint v2, int target);

        ICollection<uint> GetCommonTriangles(uint v1, uint v2);

        /// <summary>
        ///     Gets the triangles that connects with this one.
        /// </summary>
        IMesh GetHust(uint triSeed);

        /// <summary>
        ///     Gets the center of a triangle.
        /// </summary>
        /// <param name="triIndex">Index of the triangle.</param>
        /// <returns>The center position of the triangle.</returns>
        HVector GetTriCenter(uint triIndex);

        /// <summary>
        ///     Gets other two vertices that forms the same triangle with current vertex.
        /// </summary>
        /// <param name="triIndex">Index of the triangle.</param>
        /// <param name="vertex0">Index of one of the vert.</param>
        /// <param name="vertex1">Index of the second vertex.</param>
        /// <param name="vertex2">Index of its third vertex</param>
        void GetVertexIndex(uint triIndex, uint vertex0, out uint vertex1, out uint vertex2);

        /// <summary>
        ///     Gets another vertex that forms the same triangle with two vertices given.
        /// </summary>
        /// <param name="triIndex">Index of the triangle.</param>
        /// <param name="vertex0">Index of a vertex.</param>
        /// <param name="vertex1">Index of another vertex</param>
        /// <returns>Index of its another vertex.</returns>
        int GetVertexIndex(uint triIndex, uint vertex0, uint vertex1);

        bool IsOneNeighbour(int tri1, int tri2);
        bool IsTwoNeighbour(int tri1, int tri2);

        bool Save(string fileName, byte[] header, XForm t);
        bool Save(string fileName, string message, XForm t = null);
        void SaveVrt(Stream stream, sbyte mode = 1, XForm t = null);

        double GetSimplifyCurvature(uint triIndex, byte index);

        [Obsolete("Method name clarify. Use GetCwNeighbour instead.", false)]
        int GetLeftNeighbour(int triIndex, byte index);

        [Obsolete("Method name clarify. Use GetCcwNeighbour instead.", false)]
        int GetRightNeighbour(int triIndex, byte index);

        int GetCwNeighbour(int triIndex, byte index);
        int GetCcwNeighbour(int triIndex, byte index);

        ICollection<LinkedList<uint>> GetTriChain(uint triIndex, uint vertexIndex);

        double EdgeLength(uint v0, uint v1);
        bool IsSaddlePoint(uint vertexIndex);
        byte GetOrderInTriangle(uint vertexIndex, uint tri);
        void ReverseIndexOrder(int triIndex);

        #endregion
        #region Change from IMeshLite

        void Close();

        void EnterEditMode();

        #endregion

        #region Properties
        HVector this[uint tri, byte index] { get; set; }
        /// <summary>
        ///     Gets or sets certain vertex.
        /// </summary>
        /// <param name="vertexIndex">Index of the vertex</param>
        /// <returns>Position of the vertex</returns>
        /// <remarks>Any changes on position will be reflected on every triangles that contain the vertex.</remarks>
        HVector this[uint vertexIndex] { get; set; }
        ICollection<uint>[] ReverseLookup { get; }
        float[] VertexBuffer { get; }
        float Epsilon { get; }
        float Tolerance { get; set; }
        PointSetF PointSet { get; }
        

        #endregion
    }


    /// <summary>
    /// Providing basic read only mesh interface. The mesh is a collection of triangle.
    /// </summary>
    public interface IMeshLite
    {
        /// <summary>
        /// Returns the position of certain vertex
        /// </summary>
        /// <param name="vertexIndex">Index of the vertex.</param>
        /// <returns>Position of the vertex.</returns>
        HVector this[uint vertexIndex] { get; }

        /// <summary>
        ///     Gets or sets the index of certain vertex in a triangle.
        /// </summary>
        /// <param name="tri">Index of the triangle</param>
        /// <param name="index">
        ///     Index of the vertex in the triangle.
        ///     A triangle always includes three vertices, this index valued in [0,2].
        /// </param>
        /// <returns></returns>
        /// <remarks>Any changes on position will be reflected on every triangle that contain the vertex.</remarks>
        HVector this[uint tri, byte index] { get; set; }
        

        /// <summary>
        ///     Calculates the normal of certain vertex in certain triangle.
        /// </summary>
        /// <param name="triIndex">Index of the triangle.</param>
        /// <param name="index">Its index of the vertex.</param>
        /// <returns>The normal</returns>
        HVector VertexNormal(uint triIndex, byte index);

        HVector VertexNormal(uint i);

        /// <summary>
        ///     Calculates the normal of the triangle.
        /// </summary>
        /// <param name="triIndex">Index of the triangle.</param>
        /// <returns>Direction of the normal.</returns>
        HVector TriNormal(uint triIndex);

        BoundingBox ExtendBox { get; }

        /// <summary>
        ///     Gets the list that stores all indices.
        /// </summary>
        /// <remarks>
        ///     This property should be further encapsulated, in case mesh structure gets changed.
        /// </remarks>
        IList<int> IndexArray { get; }

        /// <summary>
        /// Gets the total number of vertices in the mesh.
        /// </summary>
        /// <remarks>This number might be changed when save/loading.</remarks>
        int NumOfPoints { get; }

        /// <summary>
        /// Gets the total number of triangles in thge mesh.
        /// </summary>
        int NumOfTriangles { get; }

        IndexLookup IndexLookup { get; }
    }
}
