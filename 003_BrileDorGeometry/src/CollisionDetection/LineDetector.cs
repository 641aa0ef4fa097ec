/*
 * Finds where a line crosses a closed triangle mesh and uses that to test whether a point is
 * inside the mesh and to project a point along a direction onto its surface. Each crossing is
 * classed as an entry or an exit by the sign of the line direction against the triangle normal.
 * The crossings are sorted along the line and paired into inside segments. Both the sequential and
 * threaded intersection walk the mesh's OBB tree. They skip any box that the zero-width line box
 * cannot touch, then test the triangles of the leaves that remain. The threaded path shares a node
 * queue between two background workers and waits on events for them to finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.Geometry.BooleanOps;
namespace BrileDor.Geometry.CollisionDetection
{
    public class LineDetector
    {
        /// <summary>
        /// The mesh is always read from the tree, so triangle indices in ObbIndexArray resolve
        /// against the same model the tree was built on.
        /// </summary>
        IMesh geoModel { get; }
        ObbTree obbTree { get; }
        public LineDetector(IMesh model) : this(new ObbTree(model))
        {
        }

        /// <summary>
        /// Rejects a null tree; the mesh is then taken from the tree rather than passed separately.
        /// </summary>
        public LineDetector(ObbTree obbTree)
        {
            this.obbTree = obbTree ?? throw new ArgumentNullException("obbTree is null");
            geoModel = this.obbTree.MeshModel;
        }

        [Obsolete("Use LineDetector(ObbTree tree)")]
        public LineDetector(IMesh model, ObbTree obbTree):this(obbTree)
        {
        }

        /// <summary>
        /// Casts a line from pos along the root box's D2 axis and reports inside when pos falls
        /// within one of the resulting inside segments.
        /// </summary>
        public bool DoesSolidMeshContain(HVector pos)
        {
            // Points outside the mesh's extended bounding box return false without any tree walk.
            if (!geoModel.ExtendBox.Contains(pos)) { return false; }
            HVector target = pos - obbTree.Root.orientation.GetDir(AxisDir.D2);
            Line line = new Line(pos, target);
            // The mesh is tested in its own frame via a default-constructed XForm.
            var k = LineIntersect(line, new XForm());
            foreach (var o in k)
                if (o.IsBetween(pos))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the nearest surface point at or ahead of point along dir, or a point with W = -1
        /// when there is none.
        /// </summary>
        public HVector FindProjection(HVector point, HVector dir, XForm t1)
        {
            var k = LineIntersect(new Line(point, dir), t1);
            double minValue = double.MaxValue;
            // W = -1 marks "no projection"; real hits from LineIntersect carry W = 1.
            HVector minProject = new HVector(0, 0, 0, -1);
            foreach (var o in k)
            {
                // Signed distance along dir, scaled by dir's length. Negative values lie behind
                // point and are ignored, so a hit at h = 0 (point on the surface) is kept.
                double h = (o.Org - point).Dot(dir);
                if (h >= 0 && minValue > h)
                {
                    minValue = h;
                    minProject = o.Org;
                }
                h = (o.Dest - point).Dot(dir);
                if (h >= 0 && minValue > h)
                {
                    minValue = h;
                    minProject = o.Dest;
                }
            }
            // A hit found outside the extended box is discarded and the W = -1 sentinel is
            // returned instead.
            if (minProject.W != 0 && !geoModel.ExtendBox.Contains(minProject))
                minProject = new HVector(0, 0, 0, -1);
            return minProject;
        }

        /// <summary>
        /// Same test as DoesSolidMeshContain but using the two-worker intersection; this method
        /// itself blocks until the workers finish.
        /// </summary>
        public bool DoesSolidMeshContainAsync(HVector pos)
        {
            if (!geoModel.ExtendBox.Contains(pos)) { return false; }
            HVector target = pos - obbTree.Root.orientation.GetDir(AxisDir.D2);
            Line line = new Line(pos, target);
            var k = LineIntersectAsync(line, new XForm());
            foreach (var o in k)
                if (o.IsBetween(pos))
                    return true;
            return false;
        }

        /// <summary>
        /// Same nearest-hit search as FindProjection, fed by LineIntersectAsync.
        /// </summary>
        public HVector FindProjectionAsync(HVector point, HVector dir, XForm t1)
        {
            var k = LineIntersectAsync(new Line(point, dir), t1);
            double minValue = double.MaxValue;
            HVector minProject = new HVector(0, 0, 0, -1);
            foreach (var o in k)
            {
                double h = (o.Org - point).Dot(dir);
                if (h >= 0 && minValue > h)
                {
                    minValue = h;
                    minProject = o.Org;
                }
                h = (o.Dest - point).Dot(dir);
                if (h >= 0 && minValue > h)
                {
                    minValue = h;
                    minProject = o.Dest;
                }
            }
            if (minProject.W != 0 && !geoModel.ExtendBox.Contains(minProject))
                minProject = new HVector(0, 0, 0, -1);
            return minProject;
        }

        #region LineIntersect
        /// <summary>
        /// Walks the tree recursively on the calling thread. It collects entry and exit hits,
        /// merges them by position along the line and pairs them into LineSegs whose endpoints have
        /// W = 1.
        /// </summary>
        public IList<LineSeg> LineIntersect(Line line, XForm t12)
        {
            List<LineSeg> ans = new List<LineSeg>();
            #region lineBox construct

            #region 世界、模型、距離平方
            ObbTree.ObbNode lineBox = new ObbTree.ObbNode();
            HVector Z, X, Y = line.Direction, O = line.PointOnLine;
            // The line direction becomes the box's third column. The reference vector for the
            // cross product is switched by dominant axis so it is never close to parallel with Y,
            // which would give a near-zero cross product.
            if (Y.MaxAxis() == AxisDir.D2)
            {
                X = Y.Cross(new HVector(1, 0, 0)).Normal;
                Z = X.Cross(Y).Normal;
            }
            else
            {
                Z = new HVector(0, 0, 1).Cross(Y).Normal;
                X = Y.Cross(Z).Normal;
            }
            //以線方向為Y軸
            lineBox.orientation[0, 0] = Z.X;
            lineBox.orientation[0, 1] = X.X;
            lineBox.orientation[0, 2] = Y.X;
            lineBox.orientation[0, 3] = O.X;
            lineBox.orientation[1, 0] = Z.Y;
            lineBox.orientation[1, 1] = X.Y;
            lineBox.orientation[1, 2] = Y.Y;
            lineBox.orientation[1, 3] = O.Y;
            lineBox.orientation[2, 0] = Z.Z;
            lineBox.orientation[2, 1] = X.Z;
            lineBox.orientation[2, 2] = Y.Z;
            lineBox.orientation[2, 3] = O.Z;
            // Zero half-width across the line and a huge half-length along it make this box stand
            // in for the whole line in the overlap test.
            lineBox.radius[0] = lineBox.radius[1] = 0; lineBox.radius[2] = float.MaxValue;
            List<HVector> ins = new List<HVector>();
            List<HVector> outs = new List<HVector>();
            #endregion
            #endregion

            void LineIntersect(ObbTree.ObbNode meshBox)
            {
                #region 簡易判斷最優化
                {
                    {
                        // Maps the mesh box into the line box's frame; rows 0 and 1 then hold
                        // coordinates across the line, and row 2 along it.
                        XForm TmpTran = lineBox.orientation.GetInverse() * t12 * meshBox.orientation;
                        for (byte i = 0; i < 2; i++)
                        {
                            // r is the mesh box's half-extent projected on that cross axis. With
                            // radii (1,2,3) aligned to the frame and a centre offset of 5 on row
                            // 0, r = 1 and 5 > 1, so the box and its subtree are skipped. The axis
                            // along the line is never tested because the line box is unbounded
                            // there.
                            double r = Math.Abs(TmpTran[i, 0] * meshBox.radius[0])
                                + Math.Abs(TmpTran[i, 1] * meshBox.radius[1])
                                + Math.Abs(TmpTran[i, 2] * meshBox.radius[2]);
                            if (Math.Abs(TmpTran[i, 3]) > r)
                                return;
                        }
                    }
                }
                #endregion
                //並不是葉節點：遞迴
                if (meshBox.child0 != null)
                {
                    // Both children are visited even if the first one yields hits, since every
                    // crossing is needed.
                    LineIntersect(meshBox.child0); LineIntersect(meshBox.child1);
                }
                //是葉節點
                else
                {
                    // Leaf boxes own the range startIndex to endIndex - 1 of ObbIndexArray, which
                    // maps to triangle indices in the mesh.
                    for (int a = meshBox.startIndex; a < meshBox.endIndex; a++)
                    {
                        HVector res = new HVector(0, 0, 0);
                        uint i = (uint)obbTree.ObbIndexArray[a];
                        if (TriIntersection.Line2TriIntersect(line, ref res, geoModel[i, 0], geoModel[i, 1], geoModel[i, 2], t12))
                        {
                            // A hit is an entry when the line runs against the triangle normal and
                            // an exit otherwise; a normal exactly perpendicular counts as an exit.
                            if (line.Direction.Dot(obbTree.GetTriInfo(i).nor) < 0)
                                ins.Add(res);
                            else
                                outs.Add(res);
                        }
                    }
                }
            }
            LineIntersect(obbTree.Root);
            var insArr = ins.ToArray();
            var outsArr = outs.ToArray();
            // W is reused as the sort key: the hit's projection on the line direction, so larger W
            // lies further along the line.
            for (int i = 0; i < insArr.Length; i++)
                insArr[i].W = insArr[i].Dot(Y);
            for (int i = 0; i < outsArr.Length; i++)
                outsArr[i].W = outsArr[i].Dot(Y);
            SortVectorAscendingHelper k = new SortVectorAscendingHelper();
            Array.Sort(insArr, k);
            Array.Sort(outsArr, k);
            var result = new List<HVector>();
            int inIndex = 0, outIndex = 0;
            // Two-pointer merge of the sorted entries and exits into one ordered list, with W
            // rewritten to -1 for entry and +1 for exit.
            while (inIndex < insArr.Length || outIndex < outsArr.Length)
            {
                if (inIndex >= insArr.Length)
                {
                    HVector q = new HVector(outsArr[outIndex].X, outsArr[outIndex].Y, outsArr[outIndex].Z);
                    q.W = 1;
                    result.Add(q);
                    outIndex++;
                }
                else if (outIndex >= outsArr.Length)
                {
                    HVector q = new HVector(insArr[inIndex].X, insArr[inIndex].Y, insArr[inIndex].Z);
                    q.W = -1;
                    result.Add(q);
                    inIndex++;
                }
                else if (insArr[inIndex].W - outsArr[outIndex].W < 1e-8) //因模型素質故與在模型內判別法不同
                {
                    // An entry is taken first whenever it is less than 1e-8 beyond the exit, so an
                    // entry and exit at the same position give entry then exit.
                    HVector q = new HVector(insArr[inIndex].X, insArr[inIndex].Y, insArr[inIndex].Z);
                    q.W = -1;
                    result.Add(q);
                    inIndex++;
                }
                else
                {
                    HVector q = new HVector(outsArr[outIndex].X, outsArr[outIndex].Y, outsArr[outIndex].Z);
                    q.W = 1;
                    result.Add(q);
                    outIndex++;
                }
            }
            #region 若交點端點數不為偶數
            // Pairs the merged list into segments, patching runs that do not alternate cleanly
            // between entry and exit.
            int j = 1;
            var res1 = result.ToArray();
            for (int i = 0; i < res1.Length; )
            {
                // A leading exit means the line starts inside, so the segment begins 1e10 back
                // along the direction.
                if (i == 0 && res1[i].W == 1)
                {
                    var ins2 = new HVector(res1[i].X, res1[i].Y, res1[i].Z) { W = 1 };
                    var outs2 = ins2 - 1e10 * line.Direction;
                    ans.Add(new LineSeg(outs2, ins2));
                    i++;
                    continue;
                }
                else
                if (res1[i].W == 1)
                {
                    // An exit reached without a pending entry gets a segment from the midpoint of
                    // the previous hit to itself. For In, In, Out, the first entry pairs with the
                    // exit, i advances by two onto that exit, and this branch adds a second
                    // segment from midway between the two later hits.
                    var ins2 = new HVector(res1[i - 1].X, res1[i - 1].Y, res1[i - 1].Z) { W = 1 };
                    var outs2 = new HVector(res1[i].X, res1[i].Y, res1[i].Z) { W = 1 };
                    ins2 = (ins2 + outs2) * 0.5;
                    ans.Add(new LineSeg(ins2, outs2));
                    i++;
                    continue;
                }
                // Searches forward from an entry for the next exit, skipping any further entries.
                for (j = i + 1; j < res1.Length; j++)
                {
                    if (res1[j].W == 1)
                        break;
                }
                // An entry with no later exit gets a segment running 1e6 forward, and pairing
                // stops there.
                if (j == res1.Length)
                {
                    var ins2 = new HVector(res1[i].X, res1[i].Y, res1[i].Z) { W = 1 };
                    var outs2 = (ins2 + 1e6 * line.Direction);
                    ans.Add(new LineSeg(ins2, outs2));
                    i++;
                    break;
                }
                else
                {
                    // The entry is paired with the first exit after it; i then moves two places,
                    // not past j.
                    var ins2 = new LineSeg(new HVector(res1[i].X, res1[i].Y, res1[i].Z) { W = 1 },
                        new HVector(res1[j].X, res1[j].Y, res1[j].Z) { W = 1 });
                    ans.Add(ins2);
                    i += 2;
                }
            }
            #endregion
            return ans;
        }
        #endregion

        /// <summary>
        /// Shared between the workers: the node queue feeds both of them, and first is signalled
        /// after a worker handles a node.
        /// </summary>
        internal class Par
        {
            public ConcurrentQueue<ObbTree.ObbNode> Candidates { get; } = new ConcurrentQueue<ObbTree.ObbNode>();
            /// <summary>
            /// 第一圈要知道要多少元素
            /// </summary>
            public AutoResetEvent first = new AutoResetEvent(false);
        }
        /// <summary>
        /// Same line box and pruning as LineIntersect, but the tree is walked by two
        /// BackgroundWorkers that pull nodes from one shared queue. This method blocks on their
        /// events and throws if they take too long.
        /// </summary>
        public IList<LineSeg> LineIntersectAsync(Line line, XForm t1)
        {
            Par par = new Par();
            #region lineBox construct

            #region 世界、模型、距離平方
            ObbTree.ObbNode lineBox = new ObbTree.ObbNode();
            HVector Z, X, Y = line.Direction, O = line.PointOnLine;
            if (Y.MaxAxis() == AxisDir.D2)
            {
                X = Y.Cross(new HVector(1, 0, 0)).Normal;
                Z = X.Cross(Y).Normal;
            }
            else
            {
                Z = new HVector(0, 0, 1).Cross(Y).Normal;
                X = Y.Cross(Z).Normal;
            }
            //以線方向為Y軸
            lineBox.orientation[0, 0] = Z.X;
            lineBox.orientation[0, 1] = X.X;
            lineBox.orientation[0, 2] = Y.X;
            lineBox.orientation[0, 3] = O.X;
            lineBox.orientation[1, 0] = Z.Y;
            lineBox.orientation[1, 1] = X.Y;
            lineBox.orientation[1, 2] = Y.Y;
            lineBox.orientation[1, 3] = O.Y;
            lineBox.orientation[2, 0] = Z.Z;
            lineBox.orientation[2, 1] = X.Z;
            lineBox.orientation[2, 2] = Y.Z;
            lineBox.orientation[2, 3] = O.Z;
            lineBox.radius[0] = lineBox.radius[1] = 0; lineBox.radius[2] = float.MaxValue;
            #endregion
            #endregion
            // Hits from both workers gather here with their type and W already set to the
            // projection on the direction.
            ConcurrentBag<(PtType type,HVector Pt)> pts = new ConcurrentBag<(PtType type, HVector Pt)>();
            par.Candidates.Enqueue(obbTree.Root);
            // One event per worker; each worker sets its own event as its last step.
            AutoResetEvent[] resets = new AutoResetEvent[2];
            for (int w = 0; w < resets.Length; w++)
            {
                resets[w] = new AutoResetEvent(false);
                BackgroundWorker backgroundWorker = new BackgroundWorker { WorkerReportsProgress = false, WorkerSupportsCancellation = true };
                backgroundWorker.DoWork += LineIntersect_DoWork;
                backgroundWorker.RunWorkerAsync(new object[] { t1, line, pts, lineBox, w, par, resets[w] });
                // The second worker starts only after the first has processed at least the root
                // and queued its children, so it does not find the queue empty and exit at once.
                // The wait is limited to 2.5 s.
                if (w == 0 && !par.first.WaitOne(2500))
                    throw new TimeoutException("LineDetector-first iteration timeout");
            }
            // Each worker gets up to 10 s; a timeout throws and discards any hits already found.
            foreach (var r in resets)
                if (!r.WaitOne(10000))
                    throw new Exception("LineDetector-timeout");
            // Hits are ordered by W only. Unlike LineIntersect, pairing below goes by position in
            // this list, not by entry or exit type.
            var pt = pts.OrderBy(o => o.Pt.W).ToList();
            List<LineSeg> ans = new List<LineSeg>();
            if (pt.Count > 0)
            {
                if (pt.First().type == PtType.Out)//第一個是出 => 添進入在過去
                    pt.Insert(0, (PtType.In, pt[0].Pt - 1e10 * line.Direction));
                // Consecutive hits form segments; an odd hit left at the end opens a segment
                // running 1e10 forward.
                for (int w = 0; w < pt.Count; w += 2)
                    if (w + 1 < pt.Count)
                        ans.Add(new LineSeg(ToPoint(pt[w].Pt), ToPoint(pt[w + 1].Pt)));
                    else
                        ans.Add(new LineSeg(ToPoint(pt[w].Pt), ToPoint(pt[w].Pt) + 1e10 * line.Direction));
            }
            return ans;
        }

        enum PtType
        {
            In = 0, Out = 1
        }

        /// <summary>
        /// Copies a hit's coordinates and replaces the W sort key with 1 so it is a point again.
        /// </summary>
        private static HVector ToPoint(HVector v)
        {
            return new HVector(v.X, v.Y, v.Z) { W = 1 };
        }

        /// <summary>
        /// Worker body: unpacks the argument array by position, so the order built in
        /// LineIntersectAsync must match. It then drains the shared queue until it finds it empty.
        /// </summary>
        private void LineIntersect_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] arguments = e.Argument as object[];
            XForm t1 = arguments[0] as XForm;
            Line line = (Line)arguments[1];
            ConcurrentBag<(PtType type, HVector Pt)> pts = arguments[2] as ConcurrentBag<(PtType type, HVector Pt)>;
            ObbTree.ObbNode lineBox = arguments[3] as ObbTree.ObbNode;
            var par = arguments[5] as Par;
            // Same box pruning and leaf test as the recursive version, but child nodes are queued
            // rather than visited, so either worker may handle them.
            void seqLineIntersect(ObbTree.ObbNode meshBox)
            {
                //簡易判斷最優化
                {
                    XForm TmpTran = lineBox.orientation.GetInverse() * t1 * meshBox.orientation;
                    for (byte i = 0; i < 2; i++)
                    {
                        double r = Math.Abs(TmpTran[i, 0] * meshBox.radius[0])
                            + Math.Abs(TmpTran[i, 1] * meshBox.radius[1])
                            + Math.Abs(TmpTran[i, 2] * meshBox.radius[2]);
                        if (Math.Abs(TmpTran[i, 3]) > r)
                            return;
                    }
                }
                //並不是葉節點：遞迴
                if (meshBox.child0 != null)
                {
                    par.Candidates.Enqueue(meshBox.child0);
                    par.Candidates.Enqueue(meshBox.child1);
                }
                //是葉節點
                else
                {
                    for (int a = meshBox.startIndex; a < meshBox.endIndex; a++)
                    {
                        HVector res = new HVector(0, 0, 0);
                        uint i = (uint)obbTree.ObbIndexArray[a];
                        if (TriIntersection.Line2TriIntersect(line, ref res, geoModel[i, 0], geoModel[i, 1], geoModel[i, 2], t1))
                        {
                            var p = line.Direction.Dot(obbTree.GetTriInfo(i).nor);
                            // W is set here so the caller can sort hits from both workers without
                            // a second pass.
                            res.W = line.Direction.Dot(res);
                            if (p < 0)
                            {
                                pts.Add((PtType.In, res));
                            }
                            else
                                pts.Add((PtType.Out,res)) ;
                        }
                    }
                }
            }
            // Signalling after every node lets the first wait in LineIntersectAsync release as
            // soon as the root is handled.
            while (par.Candidates.TryDequeue(out var node))
            {
                seqLineIntersect(node);
                par.first.Set();
            }
            // Signalled again after the loop so the caller's first wait is released even when this
            // worker found no node in the queue.
            par.first.Set();
            (arguments.Last() as AutoResetEvent).Set();
        }
    }
}
