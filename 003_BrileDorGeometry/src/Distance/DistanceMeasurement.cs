/*
 * Finds the point on a triangle mesh surface that is closest to a query point, and the signed
 * distance to it, by searching an oriented-bounding-box tree whose leaves hold ranges of triangle
 * indices. A query point is first mapped into the mesh frame through the inverse of an optional
 * transform, and the result is mapped back. The best distance found so far is shared state that
 * shrinks during the search, so that any box farther away than it is skipped. The asynchronous
 * variant does the same search on four background workers that pop boxes from one concurrent stack
 * and update a locked shared best result.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Geometry.TreeStructure;

// ReSharper disable once CheckNamespace

namespace BrileDor.Geometry.Distance
{
    [Obsolete("Use Mesh2PointDistance", true)]
    public class DistanceMeasurement
    {

    }

    /// <summary>
    /// Answers closest-point and signed-distance queries against the mesh held by an ObbTree.
    /// </summary>
    public class Mesh2PointDistance
    {
        private IMesh geoModel { get; }
        private ObbTree obbTree { get; }

        #region constructor
        public Mesh2PointDistance(IMesh geoModel) : this(new ObbTree(geoModel))
        {
        }

        public Mesh2PointDistance(ObbTree obbTree)
        {
            this.obbTree = obbTree ?? throw new ArgumentNullException("obbTree is null");
            // The mesh is always taken from the tree, so the triangle indices stored in the tree's
            // leaves refer to this same mesh.
            geoModel = obbTree.MeshModel;
        }

        [Obsolete("Use Mesh2PointDistance(ObbTree)", false)]
        public Mesh2PointDistance(IMesh geoModel, ObbTree obbTree) : this(obbTree)
        {
        }
        #endregion

        /// <summary>
        /// Returns the closest surface point in world coordinates, with its W component overwritten
        /// by the index of the triangle it lies on. When t1 is null the identity transform is used.
        /// </summary>
        public HVector GetClosestSurfacePt(HVector pos, XForm t1 = null)
        {
            t1 ??= new XForm();

            pos = t1.GetInverse() * pos;
            uint triIndex = 0;
            // The search is seeded with the first vertex of triangle 0; it lies on that triangle,
            // so the seed index 0 stays valid if no triangle gives a shorter distance.
            HVector surfacePt = geoModel[0u, 0];
            double upperEst = (pos - geoModel[0u, 0]).Length;
            TriSurfacePtType type = TriSurfacePtType.Uninitialised;
            HVector result = t1 * surfacePt;
            var ti = RecursiveFindClosestTri(pos, ref triIndex, ref upperEst, obbTree.Root, ref surfacePt, ref type);
            result = t1 * surfacePt;
            result.W = ti;
            return result;
        }

        /// <summary>
        /// Returns a distance that is negative when pos is inside the solid mesh and positive
        /// otherwise. The inside test is made in the mesh frame, after the inverse transform.
        /// </summary>
        public double GetDistanceToSurface(HVector pos, XForm t1 = null)
        {
            t1 ??= new XForm();

            pos = t1.GetInverse() * pos;
            uint triIndex = 0;
            HVector surfacePt = geoModel[0u, 0];
            double upperEst = (pos - geoModel[0u, 0]).Length;
            TriSurfacePtType type = TriSurfacePtType.Uninitialised;
            RecursiveFindClosestTri(pos, ref triIndex, ref upperEst, obbTree.Root, ref surfacePt, ref type);
            LineDetector ld = new LineDetector(obbTree);

            if (!ld.DoesSolidMeshContain(pos))
                return (pos - surfacePt).Length;
            return -(pos - surfacePt).Length;
        }


        /// <summary>
        /// Walks the tree depth-first and updates triIndex, upperEst and surfacePt in place
        /// whenever a closer triangle is found. The returned value is always the index of the best
        /// triangle found so far.
        /// </summary>
        private uint RecursiveFindClosestTri(HVector pos, ref uint triIndex, ref double upperEst, ObbTree.ObbNode obbNode,
            ref HVector surfacePt, ref TriSurfacePtType type)
        {
            if (obbNode.child0 == null)
            {
                // A leaf covers the positions startIndex up to endIndex, without endIndex, in
                // ObbIndexArray, which maps them to triangle indices.
                for (int idx = obbNode.startIndex; idx < obbNode.endIndex; idx++)
                {
                    HVector interPt = TriIntersection.ClosestPointOnTri(pos,
                        geoModel[(uint)obbTree.ObbIndexArray[idx],0], geoModel[(uint)obbTree.ObbIndexArray[idx],1], geoModel[(uint)obbTree.ObbIndexArray[idx],2], out type);
                    double currentUpper = (interPt - pos).Length;
                    // The comparison is strict, so on equal distances the triangle found first is
                    // kept.
                    if (Math.Abs(upperEst) > Math.Abs(currentUpper))
                    {
                        surfacePt = interPt;
                        upperEst = currentUpper;
                        triIndex = (uint)obbTree.ObbIndexArray[idx];
                    }
                }

                return triIndex;
            }

            // Children are visited only when their box is no farther away than the current best.
            // child1 is tested after child0 has been searched, so a closer hit found in child0 can
            // already prune child1.
            if (obbNode.child0.Dist(pos) <= Math.Abs(upperEst))
                RecursiveFindClosestTri(pos, ref triIndex, ref upperEst, obbNode.child0, ref surfacePt, ref type);
            if (obbNode.child1.Dist(pos) <= Math.Abs(upperEst))
                RecursiveFindClosestTri(pos, ref triIndex, ref upperEst, obbNode.child1, ref surfacePt, ref type);

            return triIndex;
        }

        #region Async

        /// <summary>
        /// State shared by all workers of one query: the stack of boxes still to visit, the best
        /// point, triangle and distance found so far, and a signal that the first box has been
        /// handled.
        /// </summary>
        internal class Par
        {
            public ConcurrentStack<ObbTree.ObbNode> Candidates { get; } = new ConcurrentStack<ObbTree.ObbNode>();
            public HVector surPt { get; set; }
            public uint triIndex { get; set; }
            public double upperEst { get; set; }
            public AutoResetEvent first { get; } = new AutoResetEvent(false);
            public readonly object tmpResultLock = new object();
        }

        /// <summary>
        /// Parallel form of GetClosestSurfacePt with the same result layout, including the triangle
        /// index in W. It throws TimeoutException if the root is not handled within 2.5 s or if any
        /// worker does not finish within 50 s.
        /// </summary>
        public HVector GetClosestSurfacePtAsync(HVector pos, XForm t1 = null)
        {
            t1 ??= new XForm();

            pos = t1.GetInverse() * pos;

            Par par = new Par()
            {
                triIndex = 0,
                surPt = geoModel[0u, 0],
                upperEst = (pos - geoModel[0u, 0]).Length
            };
            #region First Level
            par.Candidates.Push(obbTree.Root);
            #endregion

            var autoEvents = new AutoResetEvent[4];
            for (int i = 0; i < autoEvents.Length; i++)
            {
                autoEvents[i] = new AutoResetEvent(false);
                var worker = new BackgroundWorker()
                {
                    WorkerReportsProgress = false,
                    WorkerSupportsCancellation = false
                };
                worker.DoWork += GetSurfacePt_DoWork;
                worker.RunWorkerAsync(new object[] { pos, par, i, autoEvents[i] });

                // The other workers start only after worker 0 has popped the root and pushed its
                // children. Without this wait they could find the stack empty and exit at once.
                if (i == 0 && !par.first.WaitOne(2500))
                    throw new TimeoutException("time out processing first node");
            }
            foreach (var ae in autoEvents)
                if (!ae.WaitOne(50000))
                    throw new TimeoutException();

            var result = t1 * par.surPt;
            result.W = par.triIndex;
            return result;
        }

        private void GetSurfacePt_DoWork(object sender, DoWorkEventArgs e)
        {
            var arg = e.Argument as object[];

            var pos = (HVector)arg[0];
            var par = (Par)arg[1];
            _ = (int)arg[2];
            // A worker stops as soon as it finds the stack empty.
            while (par.Candidates.TryPop(out ObbTree.ObbNode node))
            {
                // A box farther away than the best distance is dropped. first is still signalled,
                // so the starting thread is released even if the root itself is pruned.
                if (node.Dist(pos) > par.upperEst)
                {
                    par.first.Set();
                    continue;
                }

                if (node.child0 != null)
                {
                    #region LevelsToDigDeeper
                    par.Candidates.Push(node.child0);
                    par.Candidates.Push(node.child1);
                    #endregion
                }
                else
                {
                    for (int i = node.startIndex; i < node.endIndex; i++)
                    {

                        var ti = (uint)obbTree.ObbIndexArray[i];
                        var sp = TriIntersection.ClosestPointOnTri(pos, geoModel[ti,0], geoModel[ti,1],
                            geoModel[ti,2], out _);

                        // The comparison and the three updates happen under one lock, so the
                        // point, distance and triangle index stay consistent with each other.
                        lock (par.tmpResultLock)
                        {
                            double upperDist = (sp - pos).Length;
                            if (par.upperEst <= upperDist)
                                continue;
                            par.surPt = sp;
                            par.upperEst = upperDist;
                            par.triIndex = ti;
                        }
                    }
                }

                par.first.Set();
            }

            (arg.Last() as AutoResetEvent).Set();
        }

        public double GetDistanceToSurfaceAsync(HVector pos, XForm t1 = null)
        {
            t1 ??= new XForm();
            pos = t1.GetInverse() * pos;
            // pos is already in the mesh frame here, so no transform is passed on and the surface
            // point comes back in the same frame.
            var plSurfacePt = GetClosestSurfacePtAsync(pos);
            LineDetector ld = new LineDetector(obbTree);
            if (!ld.DoesSolidMeshContainAsync(pos))
                return (pos - plSurfacePt).Length;
            return -(pos - plSurfacePt).Length;
        }

        #endregion
    }
}
