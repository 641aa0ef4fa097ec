/*
 * Produces milling commands and NC code for a traced route. The command is the J4-rotated target
 * negated, with the J4 angle in W. NC output and simulation go through GCoder with the parameters
 * and smoothing centres held by the instance. While flagDummyVersion is set, InitializeParameters
 * returns before creating the GCoder objects. In that mode GetCodeForRoute returns only a tag
 * string and GetMillSimulation returns 0. The smoothing centres are stored as APoint3D and
 * converted to and from HVector at the property boundary.
 */
namespace BrileDor.Geometry.Tracing
{
    using FormDll;
    using Geometry.MeshLib;
    using MathLib;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using static FormDll.GCoder;

    /// <summary>
    /// Traces a route with a milling tool and produces NC code for it.
    /// </summary>
    [Obsolete]
    public sealed class MillingTracer : Tracer
    {
        internal static readonly double DefaultBladeRadius = 1.0;

        internal static readonly HVector DefaultRotationAxisJ4 = new HVector(0.0, 0.0, 1.0, 0.0);

        internal static readonly XForm DefaultMatrixAxisInModelToJ4 = new XForm();

        /// <summary>
        /// The downward direction (0, 0, −1) tilted 35° about the Y axis, with degrees converted to
        /// radians. The field is static, so a set through DirectionLaser applies to every instance.
        /// </summary>
        private static HVector DirectionMillingTool = XForm.Rotate(new HVector(0, 1, 0, 1), 35.0 / Criteria.RadianToDegree) * new HVector(0.0, 0, -1, 0);

        private static HVector DefaultInitialPosition = new HVector(0.0, 0.0, 0.0, 1.0);

        private List<APoint3D> centresSmoothing;

        internal static readonly bool flagDummyVersion = true;

        public string PathReferenceBase { get; set; }

        internal FormDll.GCoder NCCoder { get; set; }

        internal FormDll.GCoder.ParStruct NCParameter { get; set; }

        /// <summary>
        /// Creates an instance to trace a given polygon
        /// </summary>
        /// <param name="segsToTrace">Rim of polygon to trace.</param>
        public MillingTracer(IList<LineSeg> segsToTrace, string tagGiven = "", IList<HVector> centresGiven = null) : base(segsToTrace, tagGiven)
        {
            if (MillingTracer.flagDummyVersion) { Console.WriteLine("[ MillingTracer constructor: Dummy version]"); }

            // A null argument becomes an empty list so the setter below can iterate it.
            IList<HVector> givenCentres = (centresGiven != null) ? centresGiven : new List<HVector>();

            this.InitializeParameters();
            // Runs after InitializeParameters and replaces whatever centre list it left, so the
            // list exists even in the dummy version.
            this.FluctuationSmoothingCentres = givenCentres;

        }

        internal override void InitializeParameters()
        {
            base.InitializeParameters();

            this.RotationAxisJ4 = MillingTracer.DefaultRotationAxisJ4;
            this.MatrixFromAxisInModelToJ4 = MillingTracer.DefaultMatrixAxisInModelToJ4;
            this.PositionLaser = MillingTracer.DefaultInitialPosition;
            this.BladeRadius = DefaultBladeRadius;

            // In the dummy version the NC coder and parameters are not created.
            if (MillingTracer.flagDummyVersion) { return; }

            this.centresSmoothing = new List<APoint3D>();
            this.NCCoder = new FormDll.GCoder();
            this.NCParameter = new FormDll.GCoder.ParStruct();

        }

        /// <summary>
        /// Position of laser.
        /// </summary>
        public override HVector PositionLaser { get; internal set; }

        /// <summary>
        /// Direction of the milling tool.
        /// </summary>
        public override HVector DirectionLaser
        {
            get { return DirectionMillingTool; }
            internal set { DirectionMillingTool = value.Normal; }
        }
 
        public IList<HVector> FluctuationSmoothingCentres
        {
            get
            {
                // A fresh list is built on each read, so changes to it do not reach the stored
                // centres; each point gets w of 1.
                List<HVector> retVal = new List<HVector>();

                foreach (APoint3D ptToConvert in this.centresSmoothing)
                {
                    retVal.Add(ConvertAPoint3DToHVector(ptToConvert));
                }

                return retVal;
            }

            internal set
            {
                this.centresSmoothing = new List<APoint3D>();
                foreach (HVector ptToConvert in value)
                {
                    this.centresSmoothing.Add(ConvertHVectorToAPoint3D(ptToConvert));
                }
            }
        }

        /// <summary>
        /// Get command for checkpoint.
        /// </summary>
        /// <param name="ptTargetAndDirRef"> Direction is referenced for adjusting rotations bounded in [0, 2pi).</param>
        /// <returns></returns>
        public override CommandComp GetCommandForPoint(Tuple<HVector, HVector> ptTargetAndDirRef, bool toAdjustAngToPrecision = false)
        {
            double radJ4 = this.GetJ4AngleForPointInModelCoord(ptTargetAndDirRef.Item2, toAdjustAngToPrecision);

            XForm matrix = this.GetJ4Matrix(radJ4);

            // Arm tip is in opposite direction, hence minus
            HVector cmd = -(matrix * ptTargetAndDirRef.Item1);
            cmd.W = radJ4;

            return new CommandComp(cmd, 0.0);
        }

        public override string GetCodeForRoute(out IList<List<Tuple<HVector, HVector>>> sectionsToTrace, IMesh meshToRemap = null)
        {
            // The out sections are filled before the dummy check, so callers get them in either
            // mode. A mesh remaps the route along the laser direction; without one the base
            // sections are used.
            sectionsToTrace = (meshToRemap == null) ? this.GetRouteSectionsToProcess() : this.MapRouteOnModelWithLaserDirection(new CollisionDetection.LineDetector(meshToRemap), 0);

            if (MillingTracer.flagDummyVersion) { return $"({this.TracerTag+"..Dummy version.."})"; }

            Console.WriteLine("[MillingTracer.GetCodeForRoute: NCDll]");

            List<APoint3D> routeProcess = new List<APoint3D>();

            // Flattens every section into one point list; the directions are dropped.
            foreach (List<Tuple<HVector, HVector>> sectionCurr in sectionsToTrace)
            {
                foreach (Tuple<HVector, HVector> ptAndDir in sectionCurr)
                {
                    routeProcess.Add(ConvertHVectorToAPoint3D(ptAndDir.Item1));
                }
            }

            // Without a reference path no NC code is produced, though the sections are still
            // returned.
            if (this.PathReferenceBase == null) { return string.Empty; }

            FileInfo fileRef = new FileInfo(this.PathReferenceBase);

            this.NCCoder.DllCallNCOutput(this.NCParameter, this.PathReferenceBase,
                routeProcess, this.centresSmoothing, out string content, out int status);

            // The tag line goes ahead of the generated NC content.
            return NCCode_Tag() + content;
        }

        internal string NCCode_Tag() => string.Format("({0})" + Environment.NewLine, this.TracerTag);

        public int GetMillSimulation(string contentNC)
        {
            if (MillingTracer.flagDummyVersion) { return 0; }

            int status;

            try
            {
                this.NCCoder.DllCallNCSimulation(this.NCParameter, this.PathReferenceBase, contentNC, out status);
            }
            catch (Exception e)
            {
                // Any exception from the simulation counts as status 0 and is logged; only a
                // positive status opens the coder's dialog.
                status = 0;
                Console.WriteLine("[ GetMillSimulation: {0}, {1} ]", e.Message, e.Source);
            }

            if (status > 0) { this.NCCoder.ShowDialog(); }

            return status;
        }

        /// <summary>
        /// W is dropped; only X, Y and Z are copied.
        /// </summary>
        private static APoint3D ConvertHVectorToAPoint3D(HVector ptsToConvert)
        {
            APoint3D retVal = new APoint3D
            {
                X = ptsToConvert.X,
                Y = ptsToConvert.Y,
                Z = ptsToConvert.Z
            };

            return retVal;
        }

        internal static HVector ConvertAPoint3DToHVector(APoint3D ptToConvert)
        {
            return new HVector(ptToConvert.X, ptToConvert.Y, ptToConvert.Z, 1.0);
        }
    }
}
