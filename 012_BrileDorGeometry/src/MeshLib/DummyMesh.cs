/*
 * Stands in for an IMesh that holds no geometry. Most queries return a fixed neutral value: zero,
 * -1, false, a new empty collection, null, or the homogeneous origin (0,0,0,1). Setters, edit-mode
 * and close calls do nothing, and both Save overloads report failure. Nothing is shared between
 * calls, so results never depend on call order or on earlier writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
    internal class DummyMesh : IMesh
    {
        public int AddTriangle(HVector v0, HVector v1, HVector v2)
        {
            // Returns 0 without storing the triangle, so every call yields the same index.
            return 0;
        }

        public void AddTriangle(int triIndex, HVector v0, HVector v1, HVector v2)
        {
        }

        public int AddTriangle(Point3D v0, Point3D v1, Point3D v2)
        {
            throw new NotImplementedException();
        }

        public object Clone()
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
        }

        public double EdgeLength(uint v0, uint v1)
        {
            return 0.0;
        }

        public void EnterEditMode()
        {
        }

        public int GetCcwNeighbour(int triIndex, byte index)
        {
            throw new NotImplementedException();
        }

        public int GetCommonEdge(uint v1, uint v2, int target)
        {
            // -1 means no common edge, the same not-found value that GetLeftNeighbour and
            // GetRightNeighbour return below.
            return -1;
        }

        public ICollection<uint> GetCommonTriangles(uint v1, uint v2)
        {
            // A new empty list is built on each call, so a caller that adds to it cannot affect
            // later calls.
            return new List<uint>();
        }

        public int GetCwNeighbour(int triIndex, byte index)
        {
            throw new NotImplementedException();
        }

        public IMesh GetHust(uint triSeed)
        {
            // A fresh DummyMesh is returned instead of null, so the result can be queried further
            // with the same neutral answers.
            return new DummyMesh();
        }

        public int GetLeftNeighbour(int triIndex, byte index)
        {
            return -1;
        }

        public byte GetOrderInTriangle(uint vertexIndex, uint tri)
        {
            return 0;
        }

        public int GetRightNeighbour(int triIndex, byte index)
        {
            return -1;
        }

        public double GetSimplifyCurvature(uint triIndex, byte index)
        {
            return 0;
        }

        public HVector GetTriCenter(uint triIndex)
        {
            // (0,0,0,1) is the origin in homogeneous form with w = 1. TriNormal and both
            // VertexNormal overloads return this same value, so it is not a unit direction.
            return new HVector(0, 0, 0, 1);
        }

        public ICollection<LinkedList<uint>> GetTriChain(uint triIndex, uint vertexIndex)
        {
            return new List<LinkedList<uint>>();
        }

        public int GetVertexIndex(uint triIndex, uint vertex0, uint vertex1)
        {
            return 0;
        }

        public void GetVertexIndex(uint triIndex, uint vertex0, out uint vertex1, out uint vertex2)
        {
            vertex1 = 0;
            vertex2 = 0;
        }

        public bool IsOneNeighbour(int tri1, int tri2)
        {
            return false;
        }

        public bool IsSaddlePoint(uint vertexIndex)
        {
            return false;
        }

        public bool IsTwoNeighbour(int tri1, int tri2)
        {
            return false;
        }

        public void ReverseIndexOrder(int triIndex)
        {
            throw new NotImplementedException();
        }

        public bool Save(string fileName, byte[] header, XForm t)
        {
            // false tells the caller that nothing was written; neither the file name nor the
            // header is used.
            return false;
        }

        public bool Save(string fileName, string message, XForm t = null)
        {
            return false;
        }

        public void SaveVrt(Stream stream, sbyte mode = 1, XForm t = null)
        {
        }

        public HVector TriNormal(uint triIndex)
        {
            return new HVector(0, 0, 0, 1);
        }

        public HVector VertexNormal(uint vertexIndex)
        {
            return new HVector(0, 0, 0, 1);
        }

        public HVector VertexNormal(uint triIndex, byte index)
        {
            return new HVector(0, 0, 0, 1);
        }

        public HVector this[uint vertexIndex]
        {
            // Reads always give the origin, and the setter discards its value.
            get { return new HVector(0, 0, 0, 1); }
            set { }
        }

        public HVector this[uint tri, byte index]
        {
            get { return new HVector(0, 0, 0, 1); }
            set { }
        }

        public float Epsilon
        {
            get { return 0.0f; }
        }

        public BoundingBox ExtendBox
        {
            get { return new BoundingBox(); }
        }

        public IList<int> IndexArray
        {
            // A new one-element array holding 0 is created on each read.
            get { return new[] {0}; }
        }

        public IndexLookup IndexLookup
        {
            // null rather than an empty lookup, so callers must check before dereferencing.
            // PointSet and ReverseLookup behave the same way.
            get { return null; }
        }

        public int NumOfPoints
        {
            get { return 0; }
        }

        public int NumOfTriangles
        {
            get { return 0; }
        }

        public PointSetF PointSet
        {
            get { return null; }
        }

        public ICollection<uint>[] ReverseLookup
        {
            get { return null; }
        }

        public float Tolerance
        {
            // Reads always give 0, and written values are dropped.
            get { return 0.0f; }
            set { }
        }

        public float[] VertexBuffer
        {
            // A new single-element array is allocated on each read, so writes into it are lost.
            get { return new float[1]; }
        }
    }
}
