using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BrileDor.Geometry.Distance;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.TreeStructure;
using BrileDor.MathLib;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.DataAccess;

namespace BrileDor.Geometry.Register
{
    /// <summary>
    /// Register two given models
    /// </summary>
    public class MeshRegistration
    {
        /// <summary>
        /// initialize the model registration problem
        /// </summary>
        /// <param name="sample">the model that will move</param>
        /// <param name="target">the stationary target  model</param>
        public MeshRegistration(IMesh sample, IMesh target)
        {
            // Seeded from a new Guid, so triangle sampling varies between runs.
            rand = new Random(Guid.NewGuid().GetHashCode());
            Sample = sample ?? throw new ArgumentNullException($"{nameof(sample)} is null");
            Target = target ?? throw new ArgumentNullException($"{nameof(target)} is null");
            AvgLen = new TriSetQuery(Sample).GetAvgEdgeLength();
            // Convergence is reached when the mean error falls below a quarter of the mean sample
            // edge length.
            AcceptanceThreshold = 0.25 * AvgLen;
        }
        /// <summary>
        /// initialize the model registration problem
        /// </summary>
        /// <param name="sampleTree">the tree of the model that will move</param>
        /// <param name="targetTree">the tree of the stationary target  model</param>
        public MeshRegistration(ObbTree sampleTree, ObbTree targetTree) : this(sampleTree.MeshModel, targetTree.MeshModel)
        {
        }

        /// <summary>
        /// the model that will move
        /// </summary>
        public IMesh Sample { get; }
        /// <summary>
        /// the stationary target  model
        /// </summary>
        public IMesh Target { get; }
        /// <summary>
        /// when the average error is less than this value computation ends
        /// </summary>
        public double AcceptanceThreshold { get; set; }
        /// <summary>
        /// the average error of the two models' points.
        /// </summary>
        public double AvgError { get; private set; }

        /// <summary>
        /// average edge length of the first model.
        /// </summary>
        public double AvgLen { get; set; }
        /// <summary>
        /// the final transformation of the first to the second model
        /// </summary>
        public XForm Result { get; set; } = new XForm();
        /// <summary>
        /// the radius of the algorithm's ball for distance measurement
        /// </summary>
        public double SearchRadius { get; set; } = 5;
        /// <summary>
        /// a reduced model from the first model that contains only a few triangles
        /// </summary>
        public IMesh SubSample { get; set; }
        /// <summary>
        /// a reduced model from the second model that contains only a few triangles
        /// </summary>
        public IMesh SubTarget { get; set; }
        private IList<HVector> Samples { get; } = new List<HVector>();
        private readonly Random rand;
        private IList<HVector> Targets { get; } = new List<HVector>();

        /// <summary>
        /// add a point to the sample model.
        /// </summary>
        /// <param name="sample">the sample point to register in homogeneous coordinates</param>
        /// <param name="target">the corresponding point on the target model</param>
        public void AddPair(HVector sample, HVector target)
        {
            Samples.Add(sample);
            Targets.Add(target);
        }
        /// <summary>
        /// Run the model registration method on the given two surface meshes.
        /// </summary>
        public void Start()
        {
            StartAsync(null, null);
        }
        /// <summary>
        /// Run the model registration method on the given two surface meshes.
        /// </summary>
        /// <param name="worker">the Background worker can intercept the calculation process here</param>
        /// <param name="e">passes the arguments of the calculation</param>
        public void StartAsync(BackgroundWorker worker, DoWorkEventArgs e)
        {
            // A rigid point registration needs at least three pairs; with fewer, nothing is
            // computed and Result stays unchanged.
            if (Samples.Count < 3) return;

            Result = BrileDor.MathLib.Utilities.PointRegister(Samples, Targets);
            AvgError = 0;
            // calculate the error of the initial registration
            for (var i = 0; i < Samples.Count; i++)
                AvgError += (Result * Samples[i] - Targets[i]).Length;
            AvgError /= Samples.Count;
            // calculate error and terminate if appropriate
            StartWithInitialSync(worker, e, Result, AvgError);
        }
        /// <summary>
        /// Run the model registration method on the given two surface meshes with an initial registration matrix.
        /// </summary>
        /// <param name="worker">the Background worker can intercept the calculation process here</param>
        /// <param name="e">passes the arguments of the calculation</param>
        /// <param name="initial">the initial transformation matrix</param>
        /// <param name="initError">error of the initial transformation</param>
        public void StartWithInitialSync(BackgroundWorker worker, DoWorkEventArgs e, XForm initial, double initError)
        {
            // apply initial registration as basis for the final transformation
            Result = initial;
            AvgError = initError;

            // AvgError was just set to initError, so the starting progress is always 0; progress
            // is measured as a fraction of the way from initError to AcceptanceThreshold.
            var oldProgressValue = ((initError - AvgError) / (initError - AcceptanceThreshold));
            worker?.ReportProgress((int)(100 * oldProgressValue), (e.Argument as string, Result));
            // Submodels are built once and kept; the radius grows with the current error so that
            // poorly aligned pairs still find nearby triangles.
            if (SubSample == null) SubSample = GetSubmodel(Sample, Samples, (float)(SearchRadius + 2 * AvgError));
            if (SubTarget == null) SubTarget = GetSubmodel(Target, Targets, (float)(SearchRadius + 2 * AvgError));
            var ruler = new Mesh2PointDistance(SubTarget);

            var c = 0;
            var radius = 0.5 * SubSample.ExtendBox.Dimension.Length;
            // Rotation angle that moves a point at half the box diagonal by AcceptanceThreshold;
            // smaller steps count as converged.
            var min = Math.Asin(AcceptanceThreshold / radius);
            int acceptCounter = 0, progressCounter = 0;
            // At most 100 refinement steps.
            while (c < 100)
            {
                if (worker != null && worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                var trafo = RegisterModelStep(ruler);
                c++;
                // determine the change in position before and after applying the transformation
                var screw = new ScrewMotion(trafo);
                var screwError = 0.0;
                // Largest displacement of the eight bounding box corners caused by this step.
                for (byte i = 0; i < 8; i++)
                {
                    var oldPt = SubSample.ExtendBox.GetCorner(i);
                    var oldScrew = Result * oldPt;
                    var newScrew = (trafo * Result) * oldPt;
                    if (screwError < (newScrew - oldScrew).Length)
                        screwError = (newScrew - oldScrew).Length;
                }
                var progressValue = ((initError - AvgError) / (initError - AcceptanceThreshold));

                // New steps are applied after the accumulated transform, composing left to right.
                Result = trafo * Result;
                // Acceptance needs a small rotation and a low error on three steps in a row.
                if (screw.Angle < min && AvgError < AcceptanceThreshold)
                {
                    acceptCounter++;
                }
                else
                {
                    acceptCounter = 0;
                }
                // Five steps in a row with a progress change in [-0.002, 0.015) per average edge
                // length count as a stall and also end the loop.
                if (-0.002 <= (oldProgressValue - progressValue) / AvgLen && (oldProgressValue - progressValue) / AvgLen < +0.015)
                {
                    progressCounter++;
                }
                else
                {
                    progressCounter = 0;
                }

                worker?.ReportProgress((int)(100 * progressValue), (e.Argument as string, Result));


                // terminate if the problem is converged
                oldProgressValue = progressValue;
                if (acceptCounter >= 3 || progressCounter >= 5)
                {
                    if (progressCounter < 5) break;
                    break;
                }
            }

            if (e != null)
            {
                e.Result = (e.Argument as string, Result);
            }
        }

        /// <summary>
        /// extract submodel from given model. The submodel is a subset of triangles such that the                               
        /// sample points lie on the sub model and triangles increase the bounding box only marginally.
        /// </summary>
        /// <param name="model">the given model which is contained by the returning sub model.</param>
        /// <param name="targets">targets points.</param>
        /// <param name="size">the maximum length of an edge in the sub model.</param>
        /// <returns>the requested sub model.</returns>
        public IMesh GetSubmodel(IMesh model, IList<HVector> targets, float size)
        {
            // Collects triangles by breadth-first flood fill from each target's closest triangle,
            // split so no edge exceeds size, keeping only pieces whose centers are near some
            // target.
            IMesh sub = MeshFactory.MakeMesh(model.ExtendBox, 0);
            var avgLen = new TriSetQuery(model).GetAvgEdgeLength();
            var ruler = new Mesh2PointDistance(model);
            // Shared across all targets, so each triangle is enqueued at most once overall.
            var doneFlags = new bool[model.NumOfTriangles];
            for (var i = 0; i < model.NumOfTriangles; i++)
                doneFlags[i] = false;
            for (var j = 0; j < targets.Count; j++)
            {
                var fp = ruler.GetClosestSurfacePt(targets[j]);
                var queue = new Queue<uint>();
                if (!doneFlags[(int)fp.W])
                {
                    queue.Enqueue((uint)fp.W);
                    doneFlags[(int)fp.W] = true;
                }
                while (queue.Any())
                {
                    var available = false;
                    var t = queue.Dequeue();
                    // copy the triangle to the sub model
                    var mainTriangleDivide = MeshFactory.RecursiveDivide(new List<HVector> { model[t, 0], model[t, 1], model[t, 2] }, size);
                    for (var tri = 0; tri < mainTriangleDivide.Count; tri += 3)
                    {
                        var centerTri = (mainTriangleDivide[tri] + mainTriangleDivide[tri + 1] + mainTriangleDivide[tri + 2]) / 3.0;
                        var dist = double.MaxValue;
                        for (var p = 0; p < targets.Count; p++)
                        {
                            dist = Math.Min(dist, (centerTri - targets[p]).Length);
                            // Stops at the first target close enough; an exact minimum is not
                            // needed.
                            if (dist <= size + 2 * avgLen)
                            {
                                break;
                            }
                        }
                        if (dist <= size + 2 * avgLen)
                        {
                            available = true;
                            sub.AddTriangle(mainTriangleDivide[tri], mainTriangleDivide[tri + 1], mainTriangleDivide[tri + 2]);
                        }
                    }
                    // Flood fill spreads only past triangles that kept at least one piece, which
                    // limits the submodel to the neighborhood of the targets.
                    if (available)
                    {
                        for (byte i = 0; i < 3; i++)
                        {
                            var neighbor = model.GetCommonEdge((uint)model.IndexArray[(int)t * 3 + i], (uint)model.IndexArray[((int)t * 3 + (i + 1) % 3)], (int)t);
                            // add the neighbor, if it was not processed beforehand
                            if (neighbor >= 0 && !doneFlags[neighbor])
                            {
                                queue.Enqueue((uint)neighbor);
                                doneFlags[neighbor] = true;
                            }
                        }
                    }
                }
            }
            sub.Close();
            return sub;
        }

        /// <summary>
        /// Run the model registration method on the given two surface meshes with an initial registration matrix.
        /// </summary>
        /// <param name="initial">the initial transformation matrix</param>
        /// <param name="initErr">error of the initial transformation</param>
        public void StartWithInitial(XForm initial, double initErr)
        {
            StartWithInitialSync(null, null, initial, initErr);
        }
        private XForm RegisterModelStep(Mesh2PointDistance ruler)
        {
            IList<HVector> sourcePts = new List<HVector>();
            IList<HVector> targetPts = new List<HVector>();
            var i = 0;
            var k = 0;
            do
            {
                // Small submodels use each triangle in order; over 1000 triangles, up to 1000 are
                // picked at random, possibly repeated.
                var si = (uint)(SubSample.NumOfTriangles > 1000 ? rand.Next(0, SubSample.NumOfTriangles) : k++);
                var original = Result * SubSample.GetTriCenter(si);
                var closestPoint = ruler.GetClosestSurfacePt(original);
                // Pairs farther apart than twice the edge length plus twice the current error are
                // rejected as outliers and not counted.
                if ((original - closestPoint).Length < 2 * AvgLen + 2 * AvgError)
                {
                    sourcePts.Add(original);
                    targetPts.Add(new HVector(closestPoint.X, closestPoint.Y, closestPoint.Z, 1));
                    i++;
                }

            } while (i < 1000 && k < SubSample.NumOfTriangles);

            var trafo = BrileDor.MathLib.Utilities.PointRegister(sourcePts, targetPts);
            // compute the error of the sample points transformed with initTrafo and trafo
            var err = 0.0;
            for (var j = 0; j < targetPts.Count; j++)
                err += (targetPts[j] - trafo * sourcePts[j]).Length;
            err /= targetPts.Count;
            // The step's residual becomes the current error that drives the next pair filter and
            // the convergence check.
            AvgError = err;
            return trafo;
        }
    }
}
