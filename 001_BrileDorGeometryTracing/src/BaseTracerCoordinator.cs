/*
 * Builds, for each unit of a batch, a base mesh, a cutting tracer and a labeling tracer from tooth
 * meshes and per-unit alignment matrices, then writes mesh files, machine code and QR outputs per
 * unit. A single BaseGenerator holds the tooth geometry and is re-aligned for each unit in turn.
 * MatrixToGeneralProcessingPos maps generator coordinates into the common processing frame that
 * every tracer and output mesh uses. Calls must come in order: construction, optional parameter
 * selection, StartWorkingBatch, then GetBatchExport or GetBatchCode. Component meshes are loaded
 * lazily from STL files into a static cache that every instance shares, while each BatchUnit keeps
 * its own label, tag, error and compensation state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrileDor.Geometry.BooleanOps;
using BrileDor.Geometry.CollisionDetection;
using BrileDor.Geometry.Dentition;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using BrileDor.Geometry.Distance;
using BrileDor.PPS;


namespace BrileDor.Geometry.Tracing
{
    /// <summary>
    /// Instance state is split between the copied generator, the per-tooth trimmers and the
    /// WorkingBatch dictionary. Static members (component cache, tracer list, geometry constants)
    /// are shared by every instance.
    /// </summary>
    public class BaseTracerCoordinator
    {
        /// <summary>
        /// Folder beside the running assembly. LoadDentalModelComponent appends the enum member
        /// name and ".stl", so every DentalModelComponent value except HeightAdjustmentComponents
        /// needs a matching file here.
        /// </summary>
        internal static string ComponentPath = Path.Combine(OtherTools.AssemblyDirectory, "AutomaticProcessing_Models") + Path.DirectorySeparatorChar;

        /// <summary>
        /// Tracers are built per unit in this order, labeling first and then cutting.
        /// IsCuttingTracerFiveAxisTracer and GetDefaultProcessingMatrix read the first Cutting
        /// entry, so with this list the five-axis branches across the class are the ones taken.
        /// </summary>
        internal static readonly Tuple<TracerPurpose, Type>[] DefaultTracerList = new Tuple<TracerPurpose, Type>[]
        {
            Tuple.Create<TracerPurpose,Type>(TracerPurpose.Labeling, typeof(ScaraTracer)),
            Tuple.Create<TracerPurpose,Type>(TracerPurpose.Cutting, typeof(FiveAxisTracer)),
        };

        /// <summary>
        /// Number of checkpoints each unit's labeling tracer receives. GetCheckpointsFromAssembler
        /// also uses it to size its request to the assembler, as (unit order + 1) times this value.
        /// </summary>
        internal static int DefaultNumOfCheckpts = 3;
        /// <summary>
        /// Used as the length unit for the cutting height offsets in
        /// GetCuttingHeightAdjustmentMatrix; for example, 0.5 * 3.5 gives a 1.75 shift along the
        /// base normal.
        /// </summary>
        internal static double BurrRadius = 3.5;

        /// <summary>
        /// Two direction vectors (fourth component 0) in the label's local frame. For each label
        /// contour point, GetLabelingInitLineSegs builds a segment from the point plus the first
        /// vector to the point plus the second, after mapping both through the unit's label matrix,
        /// so every segment lies along the label's negative X axis.
        /// </summary>
        internal static readonly HVector[] ExtentionForLabelSegments = new HVector[] { new HVector(-300, 0, 0, 0), new HVector(-0.5, 0, 0, 0) };

        /// <summary>
        /// Read by GetReferenceDirectionFromBaseCurve and GetLabelAttachmentMatrix: Crown searches
        /// along the base normal, Buccal outward from the base curve, and Lingual (the default) the
        /// opposite way.
        /// </summary>
        internal static LabelLocation DefaultLabelLocation = LabelLocation.Lingual;
        private static double[] IndentationRegionProportion = new double[] { 0.7, 0.9 };
        /// <summary>
        /// Multiplier on the indentation region's Y extent. GetTracerTagMatrix refuses to place a
        /// tag taller than this fraction of the region.
        /// </summary>
        private static double IndentationRegionOccupationRatio = 1.0;
        private static HVector[] TrayClearancePts = new HVector[] { new HVector(-15, 16, 0), new HVector(-15, -16, 0) };
        /// <summary>
        /// Offset applied to the indentation region when the cutting tracer is five-axis. It equals
        /// the generator's origin displacement moved 2 units along negative X.
        /// </summary>
        internal static HVector IndentationDisplacement = BaseGenerator.OriginDisplacement + new HVector(-2, 0, 0);
        /// <summary>
        /// Extension ratio passed to the generator when boundary curves are sampled for header
        /// points of units that have an external base.
        /// </summary>
        private static double ExternalBaseTrimmingExtensionRatio = 1.0;

        public static DirectoryInfo BatchOutputDirectory { get; set; }
        /// <summary>
        /// Falls back to the assembly folder when no batch directory is set. A trailing separator
        /// is always appended, so callers can concatenate file names directly.
        /// </summary>
        private string GetOutputDirectory()
        {
            return (BatchOutputDirectory == null ? OtherTools.AssemblyDirectory : BatchOutputDirectory.FullName) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Lazily filled cache indexed by the DentalModelComponent ordinal. It is static, so a
        /// loaded component is reused by every coordinator instance.
        /// </summary>
        internal static IMesh[] DentalModels;

        internal enum DentalModelComponent
        {
            IndentationRegion_FiveAxis,
            Tray_VacuumCup,
            Tray_Simplified,
            VacuumDent_FiveAxis,
            VacuumDent_120,
            VacuumDent_120_ForDentition_square,
            FiveAxis_BladeAndSpindle,
            PinCovers_Inner,
            PinCovers_Outer,
            ThicknessMarker,
            HeightAdjustmentComponents,
            ElevationPins,
            NameTagWithPlate,
            Pins_FiveAxis,
            PinConnector,
        }

        internal enum LabelLocation
        {
            Lingual,
            Buccal,
            Crown,
        }

        public enum TracerPurpose
        {
            Cutting,
            Labeling,
        }

        /// <summary>
        /// Returns the cached mesh for a component, loading and storing it on first request. The
        /// array is sized from the enum member count, so every enum value has a slot and the cast
        /// to int is always in range.
        /// </summary>
        internal static IMesh GetDentalModelComponent(DentalModelComponent nameComponent)
        {
            if (DentalModels == null)
                DentalModels = new IMesh[Enum.GetNames(typeof(DentalModelComponent)).Length];

            IMesh output = DentalModels[(int)nameComponent];
            if (output != null)
                return output;

            output = LoadDentalModelComponent(nameComponent);
            DentalModels[(int)nameComponent] = output;

            return output;
        }

        /// <summary>
        /// Pin height is the top Z of the outer pin cover's bounding box. It feeds
        /// InitializeProperties, the elevation threshold, the height adjustment search and the
        /// external trimmer height.
        /// </summary>
        internal static double GetFiveAxisPinHeight()
        {
            return GetDentalModelComponent(DentalModelComponent.PinCovers_Outer).ExtendBox.UpperRight.Z;
        }

        /// <summary>
        /// HeightAdjustmentComponents has no file of its own. It is the merge of the outer pin
        /// covers and the simplified tray, both fetched through the cache, so loading it also
        /// caches those two.
        /// </summary>
        internal static IMesh LoadDentalModelComponent(DentalModelComponent nameComponent)
        {
            if (nameComponent == DentalModelComponent.HeightAdjustmentComponents)
            {
                return MeshFactory.Merge(
                    GetDentalModelComponent(DentalModelComponent.PinCovers_Outer), GetDentalModelComponent(DentalModelComponent.Tray_Simplified), 0);
            }

            IMesh output;
            // FileMode.Open throws when the STL is absent, so a missing component file surfaces as
            // an exception on first use rather than as an empty mesh.
            using (FileStream stream = new FileStream(ComponentPath + nameComponent.ToString() + ".stl", FileMode.Open, FileAccess.Read))
            {
                output = MeshFactory.LoadStl(stream, Criteria.MeshConstructionTolerance);
            }
            // The loaded mesh is closed before caching, so every cached component is handed out
            // already finalized.
            output.Close();

            return output;
        }

        private BrileDor.Geometry.BaseGenerator generator;
        public BaseGenerator CoordGenerator
        {
            get
            {
                return generator;
            }
        }

        /// <summary>
        /// Transforms uploaded tooth model to the position that is convenient for processing.
        /// </summary>
        public XForm MatrixToGeneralProcessingPos { get; private set; }

        private CoordinatorParameter parameters;
        /// <summary>
        /// Assigning parameters discards every existing batch unit and reruns InitializeParameters,
        /// which pushes the set onto the generator and recomputes the polylines to trace. Any units
        /// started before the assignment must be started again.
        /// </summary>
        public CoordinatorParameter CoordParameters
        {
            get
            {
                return parameters;
            }
            set
            {
                parameters = value;
                WorkingBatch?.Clear();

                InitializeParameters();
            }
        }

        public void ApplyLatestParameters()
        {
            ApplyLatestParameters(null);
        }

        /// <summary>
        /// Builds, for tooth positions 1 to 8, the gingival correction ratio that each known
        /// parameter set prescribes and stores it in the set. Assigning the set through
        /// CoordParameters then triggers full reinitialization.
        /// </summary>
        internal void ApplyLatestParameters(CoordinatorParameter parameterCurrent)
        {
            // A null argument, which is what the public overload passes, selects
            // BrinonoSanta_2024.
            if (parameterCurrent == null)
                parameterCurrent = CoordinatorParameter.BrinonoSanta_2024;

            // Keys are tooth positions 1 to 8. For Parameter_20230308, positions 7 and 8 get 1.0
            // and the rest 0.0.
            Dictionary<int, double> newRatio = new Dictionary<int, double>();
            if (parameterCurrent.Equals(CoordinatorParameter.Parameter_20230308))
            {
                for (int ind = 1; ind <= 8; ind++)
                {
                    if (ind >= 7)
                        newRatio.Add(ind, 1.0);
                    else
                        newRatio.Add(ind, 0.0);
                }
            }
            else if (parameterCurrent.Equals(CoordinatorParameter.Parameter_20230314) ||
                        parameterCurrent.Equals(CoordinatorParameter.Parameter_20230317))
            {
                for (int ind = 1; ind <= 8; ind++)
                {
                    if (ind >= 6)
                        newRatio.Add(ind, 0.10);
                    else
                        newRatio.Add(ind, 0.0);
                }
            }
            else if (parameterCurrent.Equals(CoordinatorParameter.Parameter_20240115))
            {
                for (int ind = 1; ind <= 8; ind++)
                {
                    if (ind >= 6)
                        newRatio.Add(ind, 0.10);
                    else
                        newRatio.Add(ind, 0.0);
                }

                // ElevationHeight and ToHandleDiastema are only ever set here, never cleared, so a
                // set that does not assign them keeps whatever an earlier call left.
                ElevationHeight = 2;
            }
            else if (parameterCurrent.Equals(CoordinatorParameter.Parameter_20240308))
            {
                for (int ind = 1; ind <= 8; ind++)
                {
                    if (ind >= 7)
                        newRatio.Add(ind, 0.3);
                    else
                        newRatio.Add(ind, 1.0);
                }

                ElevationHeight = 2;
                ToHandleDiastema = true;
            }
            else if (parameterCurrent.Equals(CoordinatorParameter.Brinono_20240731))
            {
                for (int ind = 1; ind <= 8; ind++)
                {
                    // Positions missing from the set's own table fall back to the first value of
                    // the default parameter's table.
                    if (parameterCurrent.tri_RatioGingivalCorrToInd.ContainsKey(ind))
                        newRatio.Add(ind, parameterCurrent.tri_RatioGingivalCorrToInd[ind]);
                    else
                        newRatio.Add(ind, CoordinatorParameter.DefaultParameter.tri_RatioGingivalCorrToInd.Values.First());
                }
                ElevationHeight = 2;
            }
            else if (parameterCurrent.Equals(CoordinatorParameter.Brinono_20241007))
            {
                for (int ind = 1; ind <= 8; ind++)
                    newRatio.Add(ind, 1);
                ElevationHeight = 2;
                ToHandleDiastema = true;
            }
            else if (parameterCurrent.Equals(CoordinatorParameter.BrinonoSanta_2024))
            {
                for (int ind = 1; ind <= 8; ind++)
                    newRatio.Add(ind, 1);
                ElevationHeight = 2;
                ToHandleDiastema = true;
            }
            else
            {
                for (int ind = 1; ind <= 8; ind++)
                {
                    if (parameterCurrent.tri_RatioGingivalCorrToInd.ContainsKey(ind))
                        newRatio.Add(ind, parameterCurrent.tri_RatioGingivalCorrToInd[ind]);
                    else
                        newRatio.Add(ind, CoordinatorParameter.DefaultParameter.tri_RatioGingivalCorrToInd.Values.First());
                }
            }

            // The ratio table is replaced before the assignment below, so InitializeParameters
            // sees the new ratios when it applies the set to the trimmers.
            parameterCurrent.tri_RatioGingivalCorrToInd = newRatio;
            CoordParameters = parameterCurrent;
        }

        public int NumCheckpoints { get; internal set; }

        /// <summary>
        /// One trimmer per tooth index. Teeth without a mesh get a trimmer over an empty mesh, so
        /// every index from the generator or the external teeth has an entry.
        /// </summary>
        internal Dictionary<int, ToothTrimmer> indicesAndTrimmers;
        /// <summary>
        /// Closed tooth meshes per index, filled only by parameter sets that retrieve gingival
        /// lines from the trimmers. GetClosedDentitionAtGeneralProcessingPos and
        /// GetCrownsWithAlignment index it directly, so they need an entry for every index they
        /// touch.
        /// </summary>
        private Dictionary<int, IMesh[]> teethClosed;

        /// <summary>
        /// Copies the given generator and lets the parameters adapt from it instead of overwriting
        /// it. Trimmers must exist before InitializeParameters, because some parameter sets read
        /// gingival lines from them.
        /// </summary>
        public BaseTracerCoordinator(BaseGenerator generatorGiven)
        {
            generator = new BaseGenerator(generatorGiven);
            InitializeIndicesAndTrimmers();
            InitializeParameters(generator);

            InitializeProperties();

            MatrixToGeneralProcessingPos = GetDefaultProcessingMatrix();
        }

        /// <summary>
        /// Builds the generator from crowns alone. The processing matrix stays null until
        /// StartWorkingBatch computes it.
        /// </summary>
        internal BaseTracerCoordinator(IDictionary<int, IMesh> indicesAndCrowns)
        {
            MatrixToGeneralProcessingPos = null;

            generator = new BaseGenerator(indicesAndCrowns);
            InitializeIndicesAndTrimmers();
            InitializeParameters();

            InitializeProperties();
        }

        /// <summary>
        /// Builds the generator from the open boundaries of a gingiva mesh, each paired with the
        /// tooth whose mesh it matches. The base direction is reversed when the generator's base
        /// normal points against the negated mean normal of those openings.
        /// </summary>
        public BaseTracerCoordinator(IMesh gingivaInit, IDictionary<int, IMesh> indicesAndTeeth)
        {
            // From 3Shape original spec. file to BaseGenerator
            MeshDiagnosis gingivaInitDggn = new MeshDiagnosis(gingivaInit);
            // Bad contours are the open boundary loops of the gingiva mesh, one per tooth opening.
            IList<IPolyline2> badContourList3Shape = gingivaInitDggn.GetBadContour();
            IDictionary<int, IPolyline2> indsAndOpeningsrdr = ThreeShapeReader.PairPolylinesWithMeshIndices(indicesAndTeeth, badContourList3Shape); //indices that the polyline b/c matches the mesh which correspond to

            generator = new BaseGenerator(indsAndOpeningsrdr);

            // Check Reverse_Base
            if (CoordGenerator.BasePlane.Normal.Dot(GetReferenceBaseDirectionFromOpenings(badContourList3Shape)) < 0)
                CoordGenerator.ReverseBaseGenerationDirection();

            // The external tooth meshes, not the generator's crowns, seed the trimmers here.
            InitializeIndicesAndTrimmers(indicesAndTeeth);
            InitializeParameters();

            InitializeProperties();

            MatrixToGeneralProcessingPos = GetDefaultProcessingMatrix();
            // The final call replaces the placeholder parameters from InitializeParameters and
            // reinitializes once more with this set.
            ApplyLatestParameters(CoordinatorParameter.VALVONIX_20230531); // First parameter set in SOV
        }

        /// <summary>
        /// Creates a trimmer per tooth index, from the external teeth when given or from the
        /// generator's initial crowns otherwise.
        /// </summary>
        private void InitializeIndicesAndTrimmers(IDictionary<int, IMesh> teethExternal = null)
        {
            IDictionary<int, IMesh> indicesAndCrowns = (teethExternal == null) ? CoordGenerator.GetIndicesAndInitialCrowns() : teethExternal;
            indicesAndTrimmers = new Dictionary<int, ToothTrimmer>();
            foreach (int ind in indicesAndCrowns.Keys)
            {
                try
                {
                    // A null crown gets a trimmer over an empty mesh, so later lookups by index
                    // never miss a key.
                    indicesAndTrimmers.Add(ind, indicesAndCrowns[ind] == null ? new ToothTrimmer(MeshAndPolylineTool.CreateEmptyMesh(), default) : new ToothTrimmer(indicesAndCrowns[ind]));
                }
                catch (Exception e)
                {
                    // Wraps any trimmer failure with the tooth index, message and stack trace, so
                    // a batch failure can be traced to the tooth that caused it.
                    throw new ArgumentException(string.Format("[ InitializeIndicesAndTrimmers: trouble initializing ToothTrimmer of {0}. StackTrace:{3}{1}. {2} ]",
                        ind, e.StackTrace, e.Message, Environment.NewLine));
                }
            }
            // Reset here so the previous closed meshes never outlive the trimmers that produced
            // them.
            teethClosed = new Dictionary<int, IMesh[]>();
        }

        /// <summary>
        /// Ensures a parameter set exists, syncs it with the generator in one direction or the
        /// other, then recomputes the generator's polylines to trace.
        /// </summary>
        private void InitializeParameters(BaseGenerator generatorGiven = null)
        {
            if (parameters == null)
            {
                // Placeholder set with an empty version name and negative values. It is used only
                // until a real set is assigned.
                parameters = new CoordinatorParameter("", -1.0, -0.1, -1, -1, -1, -0.1, -0.1, -0.1, true, Math.PI, default(Tracer.LaserStyle));
            }

            // With a generator given, the parameters read their values from it; otherwise the
            // parameters are written into the generator, which is passed by reference and may be
            // replaced.
            if (generatorGiven != null)
                parameters.AdaptFromGenerator(generatorGiven);
            else
                parameters.ApplyToGenerator(ref generator);

            BaseGenerator currGenerator = CoordGenerator;
            IList<IPolyline2> lstToTraceCuttingGiven;
            // Only VALVONIX_20230531 and Brinono_20240731 take traced lines from the generator's
            // subgingival polylines; other sets take gingival lines from the trimmers, which also
            // fill teethClosed.
            if (!(parameters.ParameterVersionName.Equals("VALVONIX_20230531") || parameters.ParameterVersionName.Equals("Brinono_20240731")))
            {
                lstToTraceCuttingGiven = parameters.ApplyToTrimmersAndRetrieveGingivalLines(indicesAndTrimmers, out teethClosed).Values.ToList();
            }
            else
            {
                // Subgingival polylines are taken 3 * Limit_Z deep, with a ratio pair of {1,
                // 0.825} for Brinono_20240731 and {0.80, 0.50} for VALVONIX_20230531.
                lstToTraceCuttingGiven = CoordGenerator.GetSubgingivalPolylinesToTrace(3.0 * FiveAxisTracer.Limit_Z,
                    parameters.ParameterVersionName.Equals("Brinono_20240731") ? new double[] { 1, 0.825 } : new double[] { 0.80, 0.50 });
            }

            // The traced polylines also drive diastema filtering, through
            // GetFilterSegmentsFromCoordinatorGenerator.
            currGenerator.PolylinesToTrace = lstToTraceCuttingGiven;
        }

        /// <summary>
        /// Resets the checkpoint count and, for a five-axis cutting tracer, raises the generator's
        /// base height to the pin height so the base meets the pin covers.
        /// </summary>
        private void InitializeProperties()
        {
            NumCheckpoints = DefaultNumOfCheckpts;

            if (IsCuttingTracerFiveAxisTracer())
                CoordGenerator.BaseHeight = GetFiveAxisPinHeight();
        }

        /// <summary>
        /// Builds and completes an assembler for the current alignment and asks the generator where
        /// the cutting tracer type sits relative to the assembler's bottom segments. The result
        /// becomes the shared processing frame.
        /// </summary>
        private XForm GetDefaultProcessingMatrix()
        {
            Type ver = DefaultTracerList.Where(tpl => tpl.Item1 == TracerPurpose.Cutting).Select(tpl => tpl.Item2).First();
            BaseAssembler assembler = GetAssemblerForCurrentAlignment();
            return CoordGenerator.GetTracerPosition(ver, assembler.GetBottomSegments()); // Suppose that bottom ridge of scanned model suits any final cas
        }

        /// <summary>
        /// Maps each requested tooth's closed meshes into the processing frame, applying the
        /// tooth's alignment first and the processing matrix second.
        /// </summary>
        internal IDictionary<int, IMesh[]> GetClosedDentitionAtGeneralProcessingPos(IEnumerable<int> indicesRequested = null)
        {
            Dictionary<int, IMesh[]> output = new Dictionary<int, IMesh[]>();

            Dictionary<int, XForm> alignmentCurr = CoordGenerator.Alignment;
            foreach (int ind in indicesRequested == null ? alignmentCurr.Keys : indicesRequested)
            {
                // Teeth whose first closed mesh has no triangles are left out, so the result can
                // have fewer keys than were requested.
                if (teethClosed[ind].First().NumOfTriangles != 0)
                    output.Add(ind, teethClosed[ind].Select(mod => MeshAndPolylineTool.TransformMesh(mod, MatrixToGeneralProcessingPos * alignmentCurr[ind])).ToArray());
            }

            return output;
        }

        /// <summary>
        /// Compares the first Cutting entry of DefaultTracerList with FiveAxisTracer. Many geometry
        /// choices below branch on this result.
        /// </summary>
        internal static bool IsCuttingTracerFiveAxisTracer()
        {
            if (DefaultTracerList.Where(tpl => tpl.Item1 == TracerPurpose.Cutting).Select(tpl => tpl.Item2).First() == (typeof(FiveAxisTracer)))
                return true;
            return false;
        }

        /// <summary>
        /// Key is lot number.
        /// </summary>
        public BatchUnit this[string tagBatch]
        {
            get
            {
                // WorkingBatch is null until StartWorkingBatch runs, so this indexer must not be
                // used before then. For an unknown tag it returns null instead of throwing.
                if (!WorkingBatch.ContainsKey(tagBatch))
                    return null;

                return WorkingBatch[tagBatch];
            }
        }
        /// <summary>
        /// Units keyed by lot-number tag. StartWorkingBatch replaces the whole dictionary, and
        /// assigning CoordParameters clears it.
        /// </summary>
        public Dictionary<string, BatchUnit> WorkingBatch { get; private set; }

        /// <summary>
        /// Asynchronous version of AddUnitToWorkingBatch. Preparation runs synchronously before the
        /// first await, so the unit is already registered when its tracers start building.
        /// </summary>
        private async Task BeginUnitToWorkingBatch(string tag, IEnumerable<XForm> alignment, IMesh meshBaseExternal = null)
        {
            PreparePriorToBaseRetrieval(tag, alignment, meshBaseExternal);

            KeyValuePair<string, BaseAssembler> kvpAsb = new KeyValuePair<string, BaseAssembler>(tag, GetAssemblerForCurrentAlignment());
            // Count - 1 right after the unit was added is its zero-based position in the batch,
            // which selects its subset of checkpoints.
            var taskAsb = BeginTracersInUnitAndReturnBase(kvpAsb, WorkingBatch.Count - 1);
            if (meshBaseExternal == null)
            {
                // The generated base is taken from the tracer task's result and moved to the
                // processing frame on a worker thread. External bases are trimmed instead.
                var baseTask = Task.WhenAll(new Task<IMesh>[] { taskAsb });
                this[tag].meshBaseWithTray = await Task.Run(() => AddTrayToBase(baseTask.Result.First()));
            }
            else
            {
                this[tag].meshBaseWithTray = await Task.Run(() => ProcessExternalBase(meshBaseExternal, this[tag].GetExternalModelTrimmer));
            }
        }

        /// <summary>
        /// Wraps up the tracing path and other tag & carving information
        /// </summary>
        private async Task<IMesh> BeginTracersInUnitAndReturnBase(KeyValuePair<string, BaseAssembler> tagAndAssembler, int nOrderCheckpt = -1)
        {
            // Builds the labeling tracer and then the cutting tracer, each awaited in turn,
            // attaches checkpoints to the labeling one only, and finally returns the assembler's
            // base computed on a worker thread.
            this[tagAndAssembler.Key].ListOfWorkingTracers = new Dictionary<TracerPurpose, Tracer>();
            foreach (var purposeAndType in DefaultTracerList)
            {
                Tracer trcResult = await BeginTracer(purposeAndType, purposeAndType.Item1 == TracerPurpose.Cutting ?
                    GetCuttingInitLineSegs(tagAndAssembler.Value) : GetLabelingInitLineSegs(tagAndAssembler.Key));

                trcResult.TracerTag = tagAndAssembler.Key;
                trcResult.CheckpointInfo = purposeAndType.Item1 == TracerPurpose.Labeling ? GetCheckpointsFromAssembler(tagAndAssembler.Value, nOrderCheckpt) : new List<Tuple<HVector, HVector>>();
                if (trcResult is MillingTracer mlttcr)
                    mlttcr.FluctuationSmoothingCentres = this[tagAndAssembler.Key].centresSmoothingGeneral;

                this[tagAndAssembler.Key].ListOfWorkingTracers.Add(purposeAndType.Item1, trcResult);
            }

            return await Task.Run(() => tagAndAssembler.Value.GetBase());
        }

        /// <summary>
        /// Intersects an external base with the unit's trimmer solid. The processing matrix goes to
        /// the intersection, so the identity is passed onward to avoid applying it twice.
        /// </summary>
        private IMesh ProcessExternalBase(IMesh meshBaseExternal, BaseTrimmerGetter getterTrimmer)
        {
            IMesh trimmer = getterTrimmer();

            BooleanOp bop = new BooleanOp(meshBaseExternal, trimmer);
            IMesh output = bop.Intersection(MatrixToGeneralProcessingPos);

            return AddTrayToBase(output, new XForm()); // Already in the right height
        }

        /// <summary>
        /// Mainly to inject tray, component of setting printed base position on dental model to be rotated onto FiveAxis cutting coordinate.
        /// </summary>
        private IMesh AddTrayToBase_old(IMesh meshBase, XForm matBaseToGeneralProcessingPos = null)
        {
            if (matBaseToGeneralProcessingPos == null)
                matBaseToGeneralProcessingPos = MatrixToGeneralProcessingPos;

            if (ElevationHeight != 0)
                return MeshAndPolylineTool.TransformMesh(meshBase, matBaseToGeneralProcessingPos);

            IMesh tray = GetDentalModelComponent(IsCuttingTracerFiveAxisTracer() ? DentalModelComponent.Tray_Simplified : DentalModelComponent.Tray_VacuumCup);

            BooleanOp bop = new BooleanOp(tray, meshBase);
            return bop.Union(new XForm(), matBaseToGeneralProcessingPos);
        }


        /// <summary>
        /// Moves the base to the general processing position.
        /// </summary>
        private IMesh AddTrayToBase(IMesh meshBase, XForm matBaseToGeneralProcessingPos = null)
        {
            // Only transforms the mesh; nothing is merged with it. A null matrix means the
            // coordinator's processing matrix.
            if (matBaseToGeneralProcessingPos == null)
                matBaseToGeneralProcessingPos = MatrixToGeneralProcessingPos;

            return MeshAndPolylineTool.TransformMesh(meshBase, matBaseToGeneralProcessingPos);
        }

        /// <summary>
        /// Prepares everything a unit needs before its base is built. Alignment must be applied to
        /// the generator first, because the new BatchUnit copies CoordGenerator.Alignment and
        /// UnitSetupConfirmation checks that the two agree.
        /// </summary>
        private void PreparePriorToBaseRetrieval(string tag, IEnumerable<XForm> alignment, IMesh meshBaseExternal = null)
        {
            ApplyAlignment(alignment);
            // Add throws on a duplicate tag, so every tag in a batch must be distinct.
            WorkingBatch.Add(tag, new BatchUnit(tag, CoordGenerator.Alignment));
            UnitSetupConfirmation(tag);

            // Returns -1 with a null crown when no molar exists. The label matrix then becomes the
            // identity and no label mesh is stored.
            this[tag].LabelIndex = PickLabelTargetMolar_AlongBaseNormal_6to8(out IMesh crownLabel);
            this[tag].SetLabelMatrix(GetLabelAttachmentMatrix(crownLabel));
            if (this[tag].LabelIndex > 0)
                this[tag].meshLabel = GetClosedDentitionAtGeneralProcessingPos(new int[] { this[tag].LabelIndex })[this[tag].LabelIndex];
            this[tag].IndentationRegionMatrix_GeneralProcessingPos = GetIndentationRegionPositionInGeneralProcessingPos(tag);
            this[tag].centresSmoothingGeneral = GetCurrentSmoothingCentresInGeneralCoord();

            // Header points must be set before output, because GetExternalModelTrimmer and the
            // saved STL header both read them.
            this[tag].HeaderInformationPoints = GetHeaderInformationPoints(meshBaseExternal != null);
        }

        /// <summary>
        /// Synchronous unit setup: prepare, build both tracers, then store the base moved to the
        /// processing frame, or the trimmed external base when one was supplied.
        /// </summary>
        private void AddUnitToWorkingBatch(string tag, IEnumerable<XForm> alignment, IMesh meshBaseExternal = null)
        {
            PreparePriorToBaseRetrieval(tag, alignment, meshBaseExternal);

            KeyValuePair<string, BaseAssembler> kvpAsb = new KeyValuePair<string, BaseAssembler>(tag, GetAssemblerForCurrentAlignment());
            // The unit's zero-based position in the batch picks which checkpoints its labeling
            // tracer receives.
            IMesh meshBaseGeneratorCoordinate = AssignWorkingTracersAndReturnBase(kvpAsb, WorkingBatch.Count - 1);

            if (meshBaseExternal == null)
            {
                this[tag].meshBaseWithTray = AddTrayToBase(meshBaseGeneratorCoordinate);
            }
            else
            {
                this[tag].meshBaseWithTray = ProcessExternalBase(meshBaseExternal, this[tag].GetExternalModelTrimmer);
            }
        }

        /// <summary>
        /// Guards against the generator and the stored unit disagreeing. It throws when the unit is
        /// missing, when the matrix counts differ, or when any tooth's matrix differs.
        /// </summary>
        private void UnitSetupConfirmation(string tagCurr)
        {
            if (this[tagCurr] == null)
                throw new Exception("[UnitSetupConfirmation: corresponding BatchUnit is not in WorkingBatch]");

            BatchUnit unit = this[tagCurr];
            if (CoordGenerator.Alignment.Count() != unit.unitAlignment.Count())
                throw new Exception("[UnitSetupConfirmation: unconformity in the number of matrices]");
            foreach (int indCrown in CoordGenerator.Alignment.Keys)
            {
                if (!CoordGenerator.Alignment[indCrown].Equals(unit.unitAlignment[indCrown]))
                    throw new Exception("[UnitSetupConfirmation: matrices conflict in CoordGenerator and WorkingBatch]");
            }
        }

        /// <summary>
        /// Units use the given alignments, with no external gingiva.
        /// </summary>
        public void StartWorkingBatch(IDictionary<string, IEnumerable<XForm>> tagsAndAlignments)
        {
            StartWorkingBatch(tagsAndAlignments.Keys, tagsAndAlignments.Values);
        }

        /// <summary>
        /// Each tuple pairs an external gingiva mesh with its alignment. The two are split into
        /// parallel sequences in key order.
        /// </summary>
        public void StartWorkingBatch(IDictionary<string, Tuple<IMesh, IEnumerable<XForm>>> tagsAndExGingivasAlignments)
        {
            StartWorkingBatch(tagsAndExGingivasAlignments.Keys, tagsAndExGingivasAlignments.Select(kvp => kvp.Value.Item2),
                tagsAndExGingivasAlignments.Select(kvp => kvp.Value.Item1));
        }

        /// <summary>
        /// Assignments are discarded and the backing field stays true, so units are set up one
        /// after another through AddUnitToWorkingBatch, and BaseAssembler receives true as well.
        /// </summary>
        public bool flagSynchrousBatchUnitInitialization { get { return _flagSynchrousBatchUnitInitialization; } set { } }
        private bool _flagSynchrousBatchUnitInitialization = true;

        /// <summary>
        /// Sets up a collection of BatchUnit, each one potientially be processed as ToBFinalTeeth.
        /// </summary>
        private void StartWorkingBatch(IEnumerable<string> tags, IEnumerable<IEnumerable<XForm>> matsGiven, IEnumerable<IMesh> externalsOrg = null)
        {
            // Recomputes the processing frame, keeps the generator's current matrices as the
            // archetype, builds every unit, and restores the archetype at the end, because each
            // unit's ApplyAlignment overwrites the generator's matrices.
            MatrixToGeneralProcessingPos = GetDefaultProcessingMatrix();

            IEnumerable<XForm> matArchetype = CoordGenerator.TransformationMatrices;
            CoordParameters.ApplyToGenerator(ref generator);

            // Replaces any previous batch, so earlier units and their tracers are dropped.
            WorkingBatch = new Dictionary<string, BatchUnit>();
            // ToBFinalTeeth unit is initialized through CoordGenerator,
            // and the index is transformed into tag.
            List<IEnumerable<XForm>> lstMatrices = new List<IEnumerable<XForm>>();
            // A tag whose alignment is absent, null or beyond the given list falls back to the
            // archetype matrices.
            for (int ind = 0; ind < tags.Count(); ind++)
                lstMatrices.Add((matsGiven == null || (ind >= matsGiven.Count()) || matsGiven.ElementAt(ind) == null) ? matArchetype : matsGiven.ElementAt(ind));

            // Runs once for the whole batch before any unit is built, so every unit shares the
            // same raised processing frame.
            ApplyBaseHeightAdjustmentForPins(lstMatrices, externalsOrg);

            List<IMesh> lstMesh = new List<IMesh>();
            // External meshes get simple hole filling before they are used; null entries are kept
            // as placeholders so indices still line up with the tags.
            if (externalsOrg != null)
                for (int ind = 0; ind < externalsOrg.Count(); ind++)
                {
                    IMesh mesh = externalsOrg.ElementAt(ind);
                    if (mesh != null)
                        FillHolesInExternalGingiva(ref mesh);
                    lstMesh.Add(mesh);
                }

            // Not taken while the flag stays true. The asynchronous branch starts every unit and
            // blocks until all of them finish.
            if (!flagSynchrousBatchUnitInitialization)
            {
                List<Task> lstTasks = new List<Task>();
                for (int ind = 0; ind < tags.Count(); ind++)
                {
                    lstTasks.Add(BeginUnitToWorkingBatch(tags.ElementAt(ind), lstMatrices[ind], (lstMesh == null || ind >= lstMesh.Count) ? null : lstMesh[ind]));
                }
                Task.WaitAll(lstTasks.ToArray());
            }
            else
            {
                for (int ind = 0; ind < tags.Count(); ind++)
                {
                    AddUnitToWorkingBatch(tags.ElementAt(ind), (lstMatrices == null || ind > lstMatrices.Count()) ? null : lstMatrices.ElementAt(ind),
                        (lstMesh == null || ind >= lstMesh.Count) ? null : lstMesh[ind]);
                }
            }

            // Restores the matrices saved at the start.
            CoordGenerator.TransformationMatrices = matArchetype;
        }

        /// <summary>
        /// Collects every unit's aligned crowns, plus any external bases, in the processing frame,
        /// and lifts the processing frame by the height needed to clear the pins and tray.
        /// </summary>
        private void ApplyBaseHeightAdjustmentForPins(IEnumerable<IEnumerable<XForm>> alignments, IEnumerable<IMesh> meshesBaseOpen = null)
        {
            IDictionary<int, IMesh> crowns = CoordGenerator.GetIndicesAndInitialCrowns();
            List<IMesh> lstObjectToCheckCollision = new List<IMesh>();

            foreach (IEnumerable<XForm> alignmentCurr in alignments)
            {
                // Null entries from combining or transforming are skipped, so an empty crown set
                // does not add an object.
                IMesh toCheck = MeshAndPolylineTool.CombineMeshes(crowns.Values, alignmentCurr, float.MinValue);
                toCheck = MeshAndPolylineTool.TransformMesh(toCheck, MatrixToGeneralProcessingPos);
                if (toCheck != null)
                    lstObjectToCheckCollision.Add(toCheck);
            }

            if (meshesBaseOpen != null)
                foreach (IMesh meshOpen in meshesBaseOpen)
                    lstObjectToCheckCollision.Add(MeshAndPolylineTool.TransformMesh(meshOpen, MatrixToGeneralProcessingPos));

            // One combined mesh lets a single boolean intersection find the lowest colliding point
            // across the whole batch.
            IMesh objToCheckCollision = MeshAndPolylineTool.CombineMeshes(lstObjectToCheckCollision, null, float.MinValue);

            double valAdjust = GetTargetHeightToAdjust(objToCheckCollision);
            // A zero adjustment leaves the matrix unchanged in effect.
            ApplyHeightAdjustmentToGeneralProcessingPos(valAdjust);
        }

        private double beforeElevate_GetTargetHeightToAdjust(IMesh objToCheckCollision)
        {
            IMesh pinAndTray = GetDentalModelComponent(DentalModelComponent.PinCovers_Outer);

            if (objToCheckCollision == null || objToCheckCollision.NumOfTriangles == 0)
                return 0;

            IMesh intersect = new BooleanOp(objToCheckCollision, pinAndTray).Intersection();

            SortedSet<int> colIndices = new SortedSet<int>();
            double heightIn = pinAndTray.ExtendBox.Dimension.Z, height = heightIn;
            for (uint indPt = 0; indPt < intersect.NumOfPoints; indPt++)
            {
                HVector subject = intersect[indPt];

                uint indCheck = objToCheckCollision.PointSet.FindClosestIndexToPt(
                    Convert.ToSingle(subject.X),
                    Convert.ToSingle(subject.Y),
                    Convert.ToSingle(subject.Z));
                if ((subject - objToCheckCollision[indCheck]).Length < BrileDor.MathLib.Criteria.Precision)
                {
                    if (subject.Z < height)
                        height = subject.Z;

                    colIndices.Add((int)indPt);
                }
            }

            return (pinAndTray.ExtendBox.Dimension.Z - height);
        }

        /// <summary>
        /// The translation is left-multiplied, so it moves along Z of the processing frame, after
        /// all other transforms.
        /// </summary>
        internal void ApplyHeightAdjustmentToGeneralProcessingPos(double valAdjust)
        {
            MatrixToGeneralProcessingPos = XForm.Translate(0, 0, valAdjust) * MatrixToGeneralProcessingPos;
        }

        /// <summary>
        /// Returns the STL path output/tag/tag.stl, creating the folder and deleting any existing
        /// file first. It returns null when there is no batch or the tag is unknown.
        /// </summary>
        internal string GetDentalModelPathToSave(string tagUnit)
        {
            if (WorkingBatch == null || !WorkingBatch.ContainsKey(tagUnit))
                return null;

            string pathToSave = GetOutputDirectory() + tagUnit + Path.DirectorySeparatorChar;
            if (!Directory.Exists(pathToSave))
                Directory.CreateDirectory(pathToSave);

            string output = string.Format("{0}{1}.stl", pathToSave, tagUnit);

            if (File.Exists(output))
                File.Delete(output);

            return output;
        }

        /// <summary>
        /// Key is the unit label; value holds the file name and the code of each TracerPurpose.
        /// </summary>
        [Obsolete]
        internal IDictionary<string, (string, Dictionary<TracerPurpose, string>)> GetBatchCode_sync(Dictionary<string, IMesh> tagsAndDentitionOriginalCoordinate = null)
        {
            Dictionary<string, (string, Dictionary<TracerPurpose, string>)> output = new Dictionary<string, (string, Dictionary<TracerPurpose, string>)>();

            foreach (string tagUnit in WorkingBatch.Keys)
            {
                BatchUnit unitCurr = this[tagUnit];
                Dictionary<TracerPurpose, string> liOneCode = new Dictionary<TracerPurpose, string>();
                liOneCode.Add(TracerPurpose.Labeling, unitCurr.GetCodeWithPurposeTag(TracerPurpose.Labeling));

                IMesh accessoryInOriginalCoordinate = (tagsAndDentitionOriginalCoordinate != null && tagsAndDentitionOriginalCoordinate.ContainsKey(tagUnit)) ? tagsAndDentitionOriginalCoordinate[tagUnit] : null;
                Tuple<IMesh, IMesh> models = AssembleMeshAccordingToOutputStyle(tagUnit, accessoryInOriginalCoordinate);
                IMesh toSave = (models.Item2 != null) ? MeshFactory.Merge(models.Item1, models.Item2, 0) : models.Item2;

                string fileName = GetDentalModelPathToSave(tagUnit);
                toSave.Save(fileName, string.Empty);

                liOneCode.Add(TracerPurpose.Cutting, unitCurr.GetCodeWithPurposeTag(TracerPurpose.Cutting));

                output.Add(tagUnit, (fileName, liOneCode));
            }

            return output;
        }

        /// <summary>
        /// Routes for tracing.
        /// </summary>
        public IList<IPolyline2> GetCuttingRoutes(string tagBatch)
        {
            List<IPolyline2> output = new List<IPolyline2>();

            Tracer trcrCut = this[tagBatch]?[TracerPurpose.Cutting];
            if (trcrCut == null)
                return output;

            IList<IPolyline2> routingTrimmed = trcrCut.GetRouteToTrace();
            // The inverse takes route points from the tracer's axis frame back into the model
            // frame. Each strip is rebuilt through PolylineFactory, whose Close may yield more
            // than one polyline.
            XForm matToApply = trcrCut.MatrixFromAxisInModelToJ4.GetInverse();
            foreach (IPolyline2 routeCurr in routingTrimmed)
            {
                var tmp = new PolylineFactory(new BoundingBox(routeCurr), routeCurr.Tolerance);
                tmp.AddStrip(routeCurr.Select(pt => matToApply * pt).ToList());

                output.AddRange(tmp.Close());
            }

            return output;
        }

        [Obsolete]
        private Task<KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)>> beforeElevate_BeginUnitOuput(string labelUnit, IMesh accessoryInOriginalCoordinate = null)
        {
            return Task.Run(() =>
            {
                BatchUnit unit = this[labelUnit];
                unit.CleanDataForOutput();

                Dictionary<TracerPurpose, string> kvpCurr = new Dictionary<TracerPurpose, string>();
                kvpCurr.Add(TracerPurpose.Labeling, unit.GetCodeWithPurposeTag(TracerPurpose.Labeling));

                Tuple<IMesh, IMesh> models = AssembleMeshAccordingToOutputStyle(labelUnit, accessoryInOriginalCoordinate);
                IMesh toSave = (models.Item2 != null) ? MeshFactory.Merge(models.Item1, models.Item2, 0) : models.Item1;

                string fileName = GetDentalModelPathToSave(labelUnit);
                byte[] bytesHeader = GetBytesFromHeaderInformationPoints(labelUnit);
                toSave.Save(fileName, bytesHeader, null);

                if (unit[TracerPurpose.Cutting] is MillingTracer unitCutting)
                    unitCutting.PathReferenceBase = fileName;
                if (unit[TracerPurpose.Cutting] is FiveAxisTracer unitTracer5)
                {
                    unitTracer5.BaseRemapping = toSave;
                    unitTracer5.BaseCollision = models.Item2;
                }

                kvpCurr.Add(TracerPurpose.Cutting, unit.GetCodeWithPurposeTag(TracerPurpose.Cutting));

                return new KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)>(labelUnit, (fileName, kvpCurr));
            });
        }

        /// <summary>
        /// Runs output for every unit concurrently and blocks on the combined result. Each value is
        /// the saved STL path and the generated code per tracer purpose.
        /// </summary>
        internal Dictionary<string, (string, Dictionary<TracerPurpose, string>)> GetBatchCode(Dictionary<string, IMesh> tagsAndDentitionOriginalCoordinate = null)
        {
            var tasksPrepared = WorkingBatch.Keys.Select(key => BeginUnitOuput(key, (tagsAndDentitionOriginalCoordinate != null && tagsAndDentitionOriginalCoordinate.ContainsKey(key)) ? tagsAndDentitionOriginalCoordinate[key] : null));

            Task<KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)>[]> multTasks = Task.WhenAll(tasksPrepared);

            Dictionary<string, (string, Dictionary<TracerPurpose, string>)> output = new Dictionary<string, (string, Dictionary<TracerPurpose, string>)>();
            foreach (KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)> kvpCurr in multTasks.Result)
            {
                output.Add(kvpCurr.Key, kvpCurr.Value);
            }

            return output;
        }

        /// <summary>
        /// Produces every unit's STL and codes, then writes into each unit's folder a QR bitmap, a
        /// QR text file, one code file per purpose using that tracer's extension, and an optional
        /// drilling STL. Units with error messages are reported through the out dictionary.
        /// </summary>
        public DirectoryInfo GetBatchExport(out Dictionary<string, IList<string>> tagsAndErrorMsgs,
            Dictionary<string, IMesh> tagsAndDentitionOriginalCoordinate = null)
        {
            IEnumerable<Task<KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)>>> tasksPrepared = WorkingBatch.Keys.Select(
                key => BeginUnitOuput(key, (tagsAndDentitionOriginalCoordinate != null && tagsAndDentitionOriginalCoordinate.ContainsKey(key)) ? tagsAndDentitionOriginalCoordinate[key] : null));

            tagsAndErrorMsgs = new Dictionary<string, IList<string>>();
            foreach (KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)> kvpCurr in Task.WhenAll(tasksPrepared).Result)
            {
                string tagUnit = kvpCurr.Key;

                if (this[tagUnit].errMessage.Count != 0)
                    tagsAndErrorMsgs.Add(tagUnit, this[tagUnit].errMessage);

                // The unit's folder is taken from the STL path that GetDentalModelPathToSave
                // created, so every file for a tag lands beside its STL.
                string fileName = new FileInfo(kvpCurr.Value.Item1).DirectoryName + Path.DirectorySeparatorChar;
                AutomaticProcessing.GetQrCode(tagUnit).Save(fileName + "ToPrint.bmp");
                File.WriteAllLines(fileName + "ToPrint.txt", AutomaticProcessing.GetQrCodeTextFile(tagUnit));
                foreach (TracerPurpose tag in kvpCurr.Value.Item2.Keys)
                {
                    File.WriteAllText(fileName + tagUnit + this[tagUnit][tag].Extension, kvpCurr.Value.Item2[tag]);
                }

                // Drilling uses each unit's CodeCompensationMatrix, which is set only when the
                // unit's cutting code was generated in the tasks above.
                IMesh comp = GetDrillingComponents(tagUnit);
                if (comp != null)
                    comp.Save(fileName + tagUnit + "_Drill.stl", "");
            }
            return new DirectoryInfo(GetOutputDirectory());
        }

        /// <summary>
        /// Takes the first and last trimmers, as enumerated, that have a non-empty active border,
        /// and places their drilling objects in the unit's output frame. It returns null when no
        /// trimmer qualifies.
        /// </summary>
        private IMesh GetDrillingComponents(string tagUnit)
        {
            List<IMesh> lstMeshesToSetDrill = new List<IMesh>();

            IEnumerable<int> indices = indicesAndTrimmers.Where(tpl => tpl.Value.ActiveBorder != null && tpl.Value.ActiveBorder.Count != 0).Select(tpl => tpl.Key);
            if (indices.Count() == 0)
                return null;

            BatchUnit unit = this[tagUnit];

            // With one qualifying trimmer, First and Last are the same index, so its drilling
            // object is added twice.
            foreach (int ind in new int[] { indices.First(), indices.Last() })
            {
                // The transforms apply right to left: tooth alignment, processing frame, code
                // compensation, then the elevation plate offset.
                lstMeshesToSetDrill.Add(MeshAndPolylineTool.TransformMesh(
                indicesAndTrimmers[ind].GetDrillingObject(1.5),
                GetAdjustmentForElevationPlate(tagUnit) * unit.CodeCompensationMatrix * MatrixToGeneralProcessingPos * unit.unitAlignment[ind]));
            }

            lstMeshesToSetDrill = new List<IMesh>() { AddTubeToBorder(lstMeshesToSetDrill) };
            return lstMeshesToSetDrill.First();
        }

        /// <summary>
        /// For each mesh, finds its open boundary loops and closes each with a tube to a copy
        /// raised 3 units in Z. The meshes are edited in place and then combined into one.
        /// </summary>
        internal static IMesh AddTubeToBorder(IList<IMesh> toAddTo)
        {
            HVector height = new HVector(0, 0, 3);
            for (int ind = 0; ind < toAddTo.Count; ind++)
            {
                IMesh toProcess = toAddTo[ind];

                IList<IPolyline2> badContourList = new MeshDiagnosis(toProcess).GetBadContour();
                // Edit mode must be entered before AddTube and closed afterwards. Boundaries are
                // found before editing so the new tubes do not add loops to the list.
                toProcess.EnterEditMode();

                foreach (IPolyline2 toTubify in badContourList)
                    MeshFactory.AddTube(toProcess, toTubify.Select(pt => pt + height).ToList(), toTubify);

                toProcess.Close();
            }

            return MeshAndPolylineTool.CombineMeshes(toAddTo);
        }

        /// <summary>
        /// Ignores null or mismatched-length input without error. UnitSetupConfirmation then fails
        /// if the unit expected different matrices.
        /// </summary>
        internal void ApplyAlignment(IEnumerable<XForm> matsGiven = null)
        {
            if (matsGiven != null && matsGiven.Count() == CoordGenerator.TransformationMatrices.Count())
                CoordGenerator.TransformationMatrices = matsGiven;
        }

        private BaseAssembler GetAssemblerForCurrentAlignment()
        {
            // The flag is static on BaseAssembler, so it affects every assembler created
            // afterwards.
            BaseAssembler.flagSynchronous = flagSynchrousBatchUnitInitialization;

            BaseAssembler mbAssembly = new BaseAssembler(CoordGenerator, CoordParameters.RatioTrimmingOff);

            // Complete must run before the assembler is queried for segments, checkpoints or the
            // base.
            mbAssembly.Complete();

            return mbAssembly;
        }

        internal BaseAssembler temp_ForTesting()
        {
            return GetAssemblerForCurrentAlignment();
        }

        /// <summary>
        /// Synchronous counterpart of BeginTracersInUnitAndReturnBase. Each tracer is built from
        /// its initial segments, tagged with the unit tag, and a tracer that is a MillingTracer
        /// receives the unit's smoothing centres.
        /// </summary>
        private IMesh AssignWorkingTracersAndReturnBase(KeyValuePair<string, BaseAssembler> tagAndAssembler, int nOrderCheckpt = -1)
        {
            this[tagAndAssembler.Key].ListOfWorkingTracers = new Dictionary<TracerPurpose, Tracer>();
            foreach (var purposeAndType in DefaultTracerList)
            {
                Tracer trcResult = InitializeTracer(purposeAndType, purposeAndType.Item1 == TracerPurpose.Cutting ?
                    GetCuttingInitLineSegs(tagAndAssembler.Value) : GetLabelingInitLineSegs(tagAndAssembler.Key));

                trcResult.TracerTag = tagAndAssembler.Key;
                // Only labeling tracers carry checkpoints; the cutting tracer gets an empty list.
                trcResult.CheckpointInfo = purposeAndType.Item1 == TracerPurpose.Labeling ? GetCheckpointsFromAssembler(tagAndAssembler.Value, nOrderCheckpt) : new List<Tuple<HVector, HVector>>();
                if (trcResult is MillingTracer mlttcr)
                    mlttcr.FluctuationSmoothingCentres = this[tagAndAssembler.Key].centresSmoothingGeneral;

                this[tagAndAssembler.Key].ListOfWorkingTracers.Add(purposeAndType.Item1, trcResult);
            }

            return tagAndAssembler.Value.GetBase();
        }

        /// <summary>
        /// Asks the assembler for (order + 1) * DefaultNumOfCheckpts checkpoints and takes every
        /// (order + 1)-th one starting at index order. With 3 checkpoints and order 1, six are
        /// requested and indices 1, 3 and 5 kept; with order 0, indices 0, 1 and 2. A negative
        /// order returns an empty list.
        /// </summary>
        private IList<Tuple<HVector, HVector>> GetCheckpointsFromAssembler(BaseAssembler assemblerTarget, int nOrderCheckpt = -1)
        {
            List<Tuple<HVector, HVector>> output = new List<Tuple<HVector, HVector>>();
            if (nOrderCheckpt < 0)
                return output;

            IList<Tuple<HVector, HVector>> checkptInfo = assemblerTarget.GetCheckpointPosAndDir((nOrderCheckpt + 1) * DefaultNumOfCheckpts);
            // Positions and directions are both mapped into the processing frame before selection.
            checkptInfo = checkptInfo.Select(kvp => Tuple.Create(MatrixToGeneralProcessingPos * kvp.Item1, MatrixToGeneralProcessingPos * kvp.Item2)).ToList();

            for (int inter = 0; inter < DefaultNumOfCheckpts; inter++)
                output.Add(checkptInfo[nOrderCheckpt + inter * (nOrderCheckpt + 1)]);

            return output;
        }

        /// <summary>
        /// Builds two meshes: the base with vacuum dent cut away, the tag mesh and (five-axis) the
        /// outer pin cover and optional thickness marker; and the external dentition, or an empty
        /// mesh, with its own dent cut and (five-axis) the inner pin cover.
        /// </summary>
        private Tuple<IMesh, IMesh> AssembleMeshAccordingToOutputStyle(string tagTarget, IMesh externalOrgCoordinate = null)
        {
            BatchUnit unit = this[tagTarget];
            IMesh meshBase = unit.meshBaseWithTray;

            bool flagStyle5th = IsCuttingTracerFiveAxisTracer();

            BooleanOp bop = new BooleanOp(meshBase, flagStyle5th ?
                GetDentalModelComponent(DentalModelComponent.VacuumDent_FiveAxis) : GetDentalModelComponent(DentalModelComponent.VacuumDent_120));
            IMesh output1 = bop.Subtraction();

            // A null tag matrix means the tag is too tall for the region, so no tag is added.
            if (unit.GetTracerTagMatrix() != null)
            {
                // Better performance if to wear all at once.
                output1 = MeshFactory.Merge(output1, MeshAndPolylineTool.TransformMesh(unit.TracerTagMesh, unit.GetTracerTagMatrix()), 0);
            }

            if (IsCuttingTracerFiveAxisTracer())
            {
                output1 = MeshFactory.Merge(output1, GetDentalModelComponent(DentalModelComponent.PinCovers_Outer), 0);

                // The thickness marker is added only for valid aligner numbers whose lot part, the
                // text before the first '-', has style UpperZero.
                if (PalletPoolClientTool.IsValidAlignerNumber(tagTarget))
                {
                    // Add Zero Thickness Marker
                    if (PalletPoolClientTool.GetAlignerStyleFromLotNumber(tagTarget.Split('-')[0]).Equals(PalletPoolClientTool.AlignerStyle.UpperZero))
                    {
                        output1 = MeshFactory.Merge(output1, GetDentalModelComponent(DentalModelComponent.ThicknessMarker), 0);
                    }
                }
            }

            // The external dentition arrives in original coordinates and is moved into the
            // processing frame before subtraction.
            bop = new BooleanOp(((externalOrgCoordinate != null) ? MeshAndPolylineTool.TransformMesh(externalOrgCoordinate, MatrixToGeneralProcessingPos) : MeshAndPolylineTool.CreateEmptyMesh()),
                IsCuttingTracerFiveAxisTracer() ? GetDentalModelComponent(DentalModelComponent.VacuumDent_FiveAxis) : GetDentalModelComponent(DentalModelComponent.VacuumDent_120_ForDentition_square));
            IMesh output2 = bop.Subtraction();
            if (IsCuttingTracerFiveAxisTracer())
            {
                output2 = MeshFactory.Merge(output2, GetDentalModelComponent(DentalModelComponent.PinCovers_Inner), 0);
            }

            return new Tuple<IMesh, IMesh>(output1, output2);
        }

        // Current machines have divergence of trimming decisions on ToBFinalTeeth.
        // Modify by CoordinatorParameter? xyz - mm displacement.
        internal Dictionary<BaseGenerator.BoundarySide, XForm> GetCuttingHeightAdjustmentMatrix()
        {
            // Returns a translation along the base normal per boundary side, identity by default.
            // With BurrRadius 3.5, Parameter_20240308 gives buccal 2.2 and lingual 0.6,
            // Brinono_20241007 gives buccal 3.85 and lingual 3.08, and BrinonoSanta_2024 gives
            // buccal -0.25 and lingual -0.75. Sets not named here keep the identity on both sides.
            Dictionary<BaseGenerator.BoundarySide, XForm> output = new Dictionary<BaseGenerator.BoundarySide, XForm>();
            foreach (BaseGenerator.BoundarySide side in Enum.GetValues(typeof(BaseGenerator.BoundarySide)))
                output.Add(side, new XForm());

            double unitAdj = 0.00;
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Parameter_20230308.ParameterVersionName))
            {
                unitAdj = -1.0;
                // Both sides share the same shift; for this set, one unit against the base normal.
                output[BaseGenerator.BoundarySide.Lingual] = output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate(unitAdj * CoordGenerator.BasePlane.Normal);
            }
            else
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Parameter_20230314.ParameterVersionName))
            {
                unitAdj = 1.25;
                output[BaseGenerator.BoundarySide.Lingual] = output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate(unitAdj * CoordGenerator.BasePlane.Normal);
            }
            else
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Parameter_20230317.ParameterVersionName))
            {
                unitAdj = 0.5 * BurrRadius;
                output[BaseGenerator.BoundarySide.Lingual] = output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate(unitAdj * CoordGenerator.BasePlane.Normal);
            }
            else
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Parameter_20240115.ParameterVersionName))
            {
                unitAdj = 0.5 * BurrRadius;
                output[BaseGenerator.BoundarySide.Lingual] = output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate(unitAdj * CoordGenerator.BasePlane.Normal);
            }
            else
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Parameter_20240308.ParameterVersionName))
            {
                unitAdj = 0.40 * BurrRadius;
                output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate((unitAdj + 0.80) * CoordGenerator.BasePlane.Normal);
                output[BaseGenerator.BoundarySide.Lingual] = XForm.Translate((unitAdj - 0.80) * CoordGenerator.BasePlane.Normal);
            }
            else
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Brinono_20241007.ParameterVersionName))
            {
                unitAdj = 1.1 * BurrRadius;
                output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate(unitAdj * CoordGenerator.BasePlane.Normal);
                output[BaseGenerator.BoundarySide.Lingual] = XForm.Translate(0.80 * unitAdj * CoordGenerator.BasePlane.Normal);
            }
            else
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.BrinonoSanta_2024.ParameterVersionName))
            {
                unitAdj = -0.25;
                output[BaseGenerator.BoundarySide.Buccal] = XForm.Translate(unitAdj * CoordGenerator.BasePlane.Normal);
                output[BaseGenerator.BoundarySide.Lingual] = XForm.Translate(3.0 * unitAdj * CoordGenerator.BasePlane.Normal);
            }
            return output;
        }

        /// <summary>
        /// When true, GetCuttingInitLineSegs drops cutting segments that lie in the gaps between
        /// neighbouring gingival polylines.
        /// </summary>
        public bool ToHandleDiastema { get; set; }

        /// <summary>
        /// True when the midpoint of toCheck lies between the ends of segROI and the closest
        /// connection between the two segments is no longer than segROI itself.
        /// </summary>
        internal static bool IsLineSegWithinROI(LineSeg segROI, LineSeg toCheck)
        {
            if (segROI.IsBetween(toCheck.Mid))
                if (segROI.GetClosestConnection(toCheck).Length <= segROI.Length)
                    return true;

            return false;
        }

        /// <summary>
        /// Connects the centres of consecutive traced polylines and shortens each connection evenly
        /// at both ends. A 10-unit connection with ratio 0.8 loses 1 unit at each end and keeps 8.
        /// Three parameter versions override the caller's ratio.
        /// </summary>
        internal IList<LineSeg> GetFilterSegmentsFromCoordinatorGenerator(double ratioValid = 0.80)
        {
            if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Parameter_20240308.ParameterVersionName))
                ratioValid = 0.8;
            else
                if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.Brinono_20241007.ParameterVersionName))
                ratioValid = 0.95;
            else if (CoordParameters.ParameterVersionName.Equals(CoordinatorParameter.BrinonoSanta_2024.ParameterVersionName))
                ratioValid = 0.8;

            // Null or zero-length polylines are skipped, so a gap in the list joins the neighbours
            // on either side of it.
            List<HVector> lstGingivalPolylineMid = CoordGenerator.PolylinesToTrace.Where(poly => poly != null && poly.Length != 0).Select(poly => OtherTools.GetAverageHVector(poly)).ToList();

            List<LineSeg> lstConnection = new List<LineSeg>();
            for (int ind = 1; ind < lstGingivalPolylineMid.Count; ind++)
            {
                LineSeg line = new LineSeg(lstGingivalPolylineMid[ind - 1], lstGingivalPolylineMid[ind]);
                double toAdj = (1.0 - ratioValid) * line.Length / 2.0;

                lstConnection.Add(new LineSeg(line.Org + toAdj * line.Direction, line.Dest - toAdj * line.Direction));
            }

            return lstConnection;
        }

        private IList<LineSeg> FilterOutDiastema(IList<LineSeg> segs)
        {
            if (!ToHandleDiastema)
                return segs;

            IList<LineSeg> toOppose = GetFilterSegmentsFromCoordinatorGenerator();

            List<LineSeg> residual = new List<LineSeg>();
            foreach (LineSeg toCheck in segs)
            {
                bool flagKeep = true;
                foreach (LineSeg segOppose in toOppose)
                {
                    // A segment is dropped when it lies within a gap segment and its footprint on
                    // the base plane is shorter than that gap segment.
                    if (IsLineSegWithinROI(segOppose, toCheck)) // is ratio of covering covered by trimming ratio
                        if ((CoordGenerator.BasePlane.Project(toCheck.Org) - CoordGenerator.BasePlane.Project(toCheck.Dest)).Length < segOppose.Length)
                            flagKeep = false;
                }
                if (flagKeep)
                    residual.Add(toCheck);
            }
            return residual;
        }

        /// <summary>
        /// Takes the assembler's adjusted segments, smooths them, filters diastemas, and maps them
        /// into the processing frame with per-side height offsets. The output is in reverse order.
        /// </summary>
        private IList<LineSeg> GetCuttingInitLineSegs(BaseAssembler assemblerTarget)
        {
            IList<LineSeg> segsInit = assemblerTarget.GetAdjustedTracerLineSeg();
            segsInit = Tracer.SmoothRoute(segsInit, CoordParameters.gen_tra_NumAvgToSmooth);

            // Filtering runs after smoothing, so the gap checks see the smoothed positions.
            segsInit = FilterOutDiastema(segsInit);

            Dictionary<BaseGenerator.BoundarySide, XForm> heightAdj = GetCuttingHeightAdjustmentMatrix();

            List<LineSeg> output = new List<LineSeg>();
            for (int ind = segsInit.Count - 1; ind >= 0; ind--)
            {
                LineSeg target = segsInit[ind];
                // The end segments keep their original height. Inner segments lift their start by
                // the buccal offset and their end by the lingual offset before the processing
                // matrix is applied.
                if (ind == 0 || ind == (segsInit.Count - 1))
                    output.Add(new LineSeg(MatrixToGeneralProcessingPos * target.Org, MatrixToGeneralProcessingPos * target.Dest));
                else
                    output.Add(new LineSeg(MatrixToGeneralProcessingPos * heightAdj[BaseGenerator.BoundarySide.Buccal] * target.Org, MatrixToGeneralProcessingPos * heightAdj[BaseGenerator.BoundarySide.Lingual] * target.Dest));
            }

            return output;
        }

        /// <summary>
        /// Creates the tracer of the listed type and applies the purpose's parameters to it. An
        /// unlisted type gives null, which is passed on to ApplyToTracer.
        /// </summary>
        private Tracer InitializeTracer(Tuple<TracerPurpose, Type> purposeAndType, IList<LineSeg> segsToBuild)
        {
            Tracer output;
            if (purposeAndType.Item2 == typeof(ScaraTracer))
                output = new ScaraTracer(segsToBuild);
            else if (purposeAndType.Item2 == typeof(MillingTracer))
                output = new MillingTracer(segsToBuild);
            else
            if (purposeAndType.Item2 == typeof(FiveAxisTracer))
                output = new FiveAxisTracer(segsToBuild);
            else
                output = null;

            CoordParameters.ApplyToTracer(ref output, purposeAndType.Item1);
            return output;
        }

        /// <summary>
        /// Same as InitializeTracer, but the tracer is constructed on a worker thread.
        /// </summary>
        private async Task<Tracer> BeginTracer(Tuple<TracerPurpose, Type> purposeAndType, IList<LineSeg> segsToBuild)
        {
            Task<Tracer> task = null;
            if (purposeAndType.Item2 == typeof(ScaraTracer))
                task = Task.Run(() => (Tracer)new ScaraTracer(segsToBuild));
            else if (purposeAndType.Item2 == typeof(MillingTracer))
                task = Task.Run(() => (Tracer)new MillingTracer(segsToBuild));
            else if (purposeAndType.Item2 == typeof(FiveAxisTracer))
                task = Task.Run(() => (Tracer)new FiveAxisTracer(segsToBuild));

            Tracer output = await task;
            CoordParameters.ApplyToTracer(ref output, purposeAndType.Item1);

            return output;
        }

        /// <summary>
        /// The base plane's normal and point mapped into the processing frame.
        /// </summary>
        private Plane GetBasePlaneInGeneralProcessingPos()
        {
            return new Plane(MatrixToGeneralProcessingPos * CoordGenerator.BasePlane.Normal, MatrixToGeneralProcessingPos * CoordGenerator.BasePlane.PointOnPlane);
        }

        [Obsolete]
        private IList<XForm> GetTipIndentationMatrices(string tagUnit)
        {
            if (WorkingBatch == null || !WorkingBatch.ContainsKey(tagUnit))
                return null;

            Tracer genuine = this[tagUnit][TracerPurpose.Cutting];

            LineSeg[] tipSegs = new LineSeg[] { genuine.segsGingiva.First(), genuine.segsGingiva.Last() };
            Plane basePlane = GetBasePlaneInGeneralProcessingPos();
            HVector normTgt = basePlane.Normal;

            List<XForm> output = new List<XForm>();
            foreach (LineSeg tipSeg in tipSegs)
            {
                HVector dirToRotate = (tipSeg.Direction - normTgt.Dot(tipSeg.Direction) * normTgt).Normal;

                HVector dirZ = new HVector(1, 0, 0).Cross(dirToRotate).Normal;
                if (dirZ.Z < 0)
                    dirZ = -dirZ;

                HVector unitQuat = MatrixProcessor.GetRotation(
                        Tuple.Create(new HVector(0, 0, 1), new HVector(0, 1, 0)),
                        Tuple.Create(new HVector(0, 0, 1), dirZ));

                output.Add(XForm.Translate(basePlane.Project(tipSeg.Mid)) * XForm.Rotate(unitQuat, unitQuat.W));
            }

            return output;
        }

        /// <summary>
        /// Returns null for an unknown tag; otherwise the same matrix for every unit. The rotation
        /// sends X to -Z and Z to X, followed by the five-axis displacement when that tracer is in
        /// use.
        /// </summary>
        internal XForm GetIndentationRegionPositionInGeneralProcessingPos(string tagTarget)
        {
            if (WorkingBatch == null || !WorkingBatch.ContainsKey(tagTarget))
                return null;

            HVector axisAndAngle = MatrixProcessor.GetRotation(
                        Tuple.Create(new HVector(1, 0, 0), new HVector(0, 0, 1)),
                        Tuple.Create(new HVector(0, 0, -1), new HVector(1, 0, 0)));
            return XForm.Translate(IsCuttingTracerFiveAxisTracer() ? IndentationDisplacement : new HVector(0, 0, 0)) * XForm.Rotate(axisAndAngle, axisAndAngle.W);
        }

        /// <summary>
        /// Places the label frame on the chosen crown: origin at the selected vertex, X along its
        /// vertex normal, Y along the base-curve tangent flattened against that normal. An empty or
        /// null crown gives the identity.
        /// </summary>
        internal XForm GetLabelAttachmentMatrix(IMesh meshTarget)
        {
            if (meshTarget == null || meshTarget.NumOfTriangles == 0)
                return new XForm();

            uint indCenter = GetTargetVertexIndexFromMesh_BasePlaneNormal(meshTarget, out HVector tangent);
            HVector toRefer = meshTarget.VertexNormal(indCenter);
            // Removes the part of the tangent along the vertex normal, so Y is perpendicular to X.
            HVector normProject = (tangent - tangent.Dot(toRefer) * toRefer).Normal;

            // For side labels, Y is flipped when normal × Y points against the base normal, so the
            // label's Z axis always has the base normal's orientation.
            if (DefaultLabelLocation != LabelLocation.Crown)
                if (CoordGenerator.BasePlane.Normal.Dot(toRefer.Cross(normProject)) < 0)
                    normProject *= -1.0;

            HVector axisAndAngle = MatrixProcessor.GetRotation(
                        Tuple.Create(new HVector(1, 0, 0, 0), new HVector(0, 1, 0, 0)),
                        Tuple.Create(toRefer, normProject));
            return XForm.Translate(meshTarget[indCenter]) * XForm.Rotate(axisAndAngle, axisAndAngle.W);
        }

        private uint GetTargetVertexIndexFromMesh_BoundingBoxCentre(IMesh meshTarget, out HVector tangent)
        {
            HVector boxMid = meshTarget.ExtendBox.Center;
            double tBase = CoordGenerator.GetTOnBaseCurve(boxMid);
            HVector guideFromCenter = GetReferenceDirectionFromBaseCurve(tBase, out tangent);

            try
            {
                HVector closestProjectionPt = new LineDetector(meshTarget).FindProjection(boxMid, guideFromCenter, new XForm());
                return meshTarget.PointSet.FindClosestIndexToPt(
                    Convert.ToSingle(closestProjectionPt.X),
                    Convert.ToSingle(closestProjectionPt.Y),
                    Convert.ToSingle(closestProjectionPt.Z));
            }
            catch (Exception err)
            {
                Console.WriteLine("[GetTargetVertexIndexFromMesh: {0}]", err.Message);
                return 0;
            }
        }

        /// <summary>
        /// Starts at the middle of the crown's extent along the base normal, projects along the
        /// search direction from the base curve onto the mesh, and returns the nearest vertex. On
        /// any exception it logs and returns vertex 0.
        /// </summary>
        private uint GetTargetVertexIndexFromMesh_BasePlaneNormal(IMesh meshTarget, out HVector tangent)
        {
            HVector mid = MeshAndPolylineTool.GetRangeAlongDirection(meshTarget, CoordGenerator.BasePlane.Normal).Mid;
            double tBase = CoordGenerator.GetTOnBaseCurve(mid);
            HVector guideFromCenter = GetReferenceDirectionFromBaseCurve(tBase, out tangent);

            try
            {
                HVector closestProjectionPt = new LineDetector(meshTarget).FindProjection(mid, guideFromCenter, new XForm());
                return meshTarget.PointSet.FindClosestIndexToPt(
                    Convert.ToSingle(closestProjectionPt.X),
                    Convert.ToSingle(closestProjectionPt.Y),
                    Convert.ToSingle(closestProjectionPt.Z));
            }
            catch (Exception err)
            {
                Console.WriteLine("[GetTargetVertexIndexFromMesh: {0}]", err.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the base normal for crown labels. Otherwise it returns the in-plane
        /// perpendicular to the base-curve tangent, oriented by DetermineSideToBaseCurve: kept as
        /// is for Buccal and negated for Lingual.
        /// </summary>
        private HVector GetReferenceDirectionFromBaseCurve(double tPos, out HVector tangent)
        {
            HVector pos = new HVector();

            CoordGenerator.BaseCurve.d1Position(tPos, out pos, out tangent);
            HVector normBase = CoordGenerator.BasePlane.Normal;

            if (DefaultLabelLocation == LabelLocation.Crown)
                return normBase;

            // Base normal × tangent lies in the base plane and crosses the curve.
            HVector directionToSearch = normBase.Cross(tangent).Normal;
            // A probe one unit along the direction decides the side; a negative side means flip,
            // so the direction always points to the non-negative side.
            if (CoordGenerator.DetermineSideToBaseCurve(pos + directionToSearch) < 0)
                directionToSearch = -directionToSearch;


            if (DefaultLabelLocation == LabelLocation.Buccal)
                return directionToSearch;

            return -directionToSearch;
        }


        /// <summary>
        /// Takes every tooth in the current alignment and transforms its initial crown. An empty
        /// crown is replaced by the first closed mesh from teethClosed, which must then have an
        /// entry for that index.
        /// </summary>
        private IDictionary<int, IMesh> GetCrownsWithAlignment()
        {
            IDictionary<int, IMesh> indicesAndCrowns = CoordGenerator.GetIndicesAndInitialCrowns();
            Dictionary<int, IMesh> output = new Dictionary<int, IMesh>();
            Dictionary<int, XForm> matrices = CoordGenerator.Alignment;

            foreach (int indCrownArchet in matrices.Keys)
            {
                IMesh crown = indicesAndCrowns[indCrownArchet];
                if (crown == null || crown.NumOfPoints == 0)
                    crown = teethClosed[indCrownArchet].First();

                output.Add(indCrownArchet, MeshAndPolylineTool.TransformMesh(crown, matrices[indCrownArchet]));
            }

            return output;
        }

        [Obsolete]
        internal int PickLabelTargetTooth_Biggest(out IMesh crownBiggest)
        {
            IDictionary<int, IMesh> teethProcessed = GetCrownsWithAlignment();

            Dictionary<int, IMesh> teethExistingProcessed = new Dictionary<int, IMesh>();
            foreach (int ind in teethProcessed.Keys)
            {
                if (teethProcessed[ind] != null && teethProcessed[ind].NumOfTriangles != 0)
                    teethExistingProcessed.Add(ind, teethProcessed[ind]);
            }

            int indBiggest = teethExistingProcessed.First().Key;
            foreach (int ind in teethExistingProcessed.Keys)
            {
                IMesh teethCurr = teethExistingProcessed[ind], crownBiggestCurr = teethExistingProcessed[indBiggest];

                if (teethCurr.ExtendBox.Dimension.Length > crownBiggestCurr.ExtendBox.Dimension.Length)
                    indBiggest = ind;
            }

            crownBiggest = teethExistingProcessed[indBiggest];

            return indBiggest;
        }

        [Obsolete]
        internal int PickLabelTargetMolar_AlongBaseNormal(out IMesh crownTarget)
        {
            IDictionary<int, IMesh> teethProcessed = GetCrownsWithAlignment();

            Dictionary<int, IMesh> teethMolarExistingProcessed = new Dictionary<int, IMesh>();
            foreach (int ind in teethProcessed.Keys)
            {
                if (teethProcessed[ind] != null && teethProcessed[ind].NumOfTriangles != 0 && (ind % 10 >= 6))
                    teethMolarExistingProcessed.Add(ind, teethProcessed[ind]);
            }

            int indTarget = teethMolarExistingProcessed.First().Key;
            foreach (int ind in teethMolarExistingProcessed.Keys)
            {
                IMesh teethCurr = teethMolarExistingProcessed[ind], crownBiggestCurr = teethMolarExistingProcessed[indTarget];

                if (MeshAndPolylineTool.GetRangeAlongDirection(teethCurr, CoordGenerator.BasePlane.Normal).Length >
                    MeshAndPolylineTool.GetRangeAlongDirection(crownBiggestCurr, CoordGenerator.BasePlane.Normal).Length)
                    indTarget = ind;
            }

            crownTarget = teethMolarExistingProcessed[indTarget];
            return indTarget;
        }

        /// <summary>
        /// Looks only at teeth whose index ends in 6, 7 or 8 and has triangles, taking the first of
        /// those digits that has any tooth. Among that group it returns the tallest along the base
        /// normal, ties keeping the first. With 16 and 26 present, both are compared and 17 or 27
        /// are ignored.
        /// </summary>
        internal int PickLabelTargetMolar_AlongBaseNormal_6to8(out IMesh crownTarget)
        {
            crownTarget = null;

            IDictionary<int, IMesh> teethProcessed = GetCrownsWithAlignment();

            var indToCheck = teethProcessed.Where(kvp => kvp.Key % 10 >= 6 && kvp.Value != null && kvp.Value.NumOfTriangles != 0).Select(kvp => kvp.Key);

            Dictionary<int, IMesh> teethMolarExistingProcessed = new Dictionary<int, IMesh>();
            // Stops at the first digit that yields a tooth, so an 8 is used only when no 6 or 7
            // exists.
            for (int ind = 6; ind <= 8; ind++)
            {
                foreach (int indCurr in indToCheck)
                {
                    if (indCurr % 10 == ind)
                        teethMolarExistingProcessed.Add(indCurr, teethProcessed[indCurr]);
                }
                if (teethMolarExistingProcessed.Count != 0)
                    break;
            }
            // No molar: -1 with a null crown, which callers check before building the label mesh.
            if (teethMolarExistingProcessed.Count == 0)
                return -1;

            int indTarget = teethMolarExistingProcessed.First().Key;
            foreach (int ind in teethMolarExistingProcessed.Keys)
            {
                IMesh teethCurr = teethMolarExistingProcessed[ind], crownBiggestCurr = teethMolarExistingProcessed[indTarget];

                if (MeshAndPolylineTool.GetRangeAlongDirection(teethCurr, CoordGenerator.BasePlane.Normal).Length >
                    MeshAndPolylineTool.GetRangeAlongDirection(crownBiggestCurr, CoordGenerator.BasePlane.Normal).Length)
                    indTarget = ind;
            }

            crownTarget = teethMolarExistingProcessed[indTarget];
            return indTarget;
        }

        /// <summary>
        /// Centres of non-edentulous objects, moved into the processing frame, for MillingTracer
        /// smoothing.
        /// </summary>
        private IList<HVector> GetCurrentSmoothingCentresInGeneralCoord()
        {
            return CoordGenerator.GetObjectCentresExcludingEdentulous().Select(kvp => MatrixToGeneralProcessingPos * kvp.Value).ToList();
        }

        /// <summary>
        /// Sets a new label matrix and rebuilds the labeling tracer from the new segments. A fresh
        /// tracer is created, so the old checkpoints and tag are read first and copied onto it.
        /// </summary>
        public void UpdateUnitLabelMatrix(string tagUnit, XForm matrixToAssign)
        {
            this[tagUnit].SetLabelMatrix(matrixToAssign);

            IList<LineSeg> inits = GetLabelingInitLineSegs(tagUnit);
            IList<Tuple<HVector, HVector>> info = this[tagUnit][TracerPurpose.Labeling].CheckpointInfo;
            string tag = this[tagUnit][TracerPurpose.Labeling].TracerTag;

            // The existing tracer's runtime type is reused, so the replacement is of the same
            // kind.
            this[tagUnit].ListOfWorkingTracers[TracerPurpose.Labeling] = InitializeTracer(Tuple.Create(TracerPurpose.Labeling, this[tagUnit][TracerPurpose.Labeling].GetType()), inits);
            this[tagUnit][TracerPurpose.Labeling].CheckpointInfo = info;
            this[tagUnit][TracerPurpose.Labeling].TracerTag = tag;
        }

        /// <summary>
        /// Turns each label contour point into one segment in the processing frame. Contours follow
        /// each other, with a null entry between consecutive ones.
        /// </summary>
        private IList<LineSeg> GetLabelingInitLineSegs(string tagUnit)
        {
            BatchUnit unitCurr = this[tagUnit];
            IList<IPolyline2> masterROIs = unitCurr.GetLabelPolylines_BaseGeneratorCoordinate();

            List<LineSeg> segs = new List<LineSeg>();
            foreach (IPolyline2 maserROI in masterROIs)
            {
                // Migrate from 20210928. Accommodate multiple ROIs
                if (segs.Count != 0)
                    segs.Add(null);

                // The extension vectors are rotated into the label frame and added to each contour
                // point before the processing matrix is applied.
                foreach (HVector ptToAdd in maserROI)
                    segs.Add(new LineSeg(MatrixToGeneralProcessingPos * (ptToAdd + unitCurr.LabelMatrix_BaseGeneratorCoordinate * ExtentionForLabelSegments.First()),
                        MatrixToGeneralProcessingPos * (ptToAdd + unitCurr.LabelMatrix_BaseGeneratorCoordinate * ExtentionForLabelSegments.Last())));
            }

            return segs;
        }

        /// <summary>
        /// The negated mean of the opening normals is the reference the gingiva constructor
        /// compares with the base normal.
        /// </summary>
        private static HVector GetReferenceBaseDirectionFromOpenings(IList<IPolyline2> openings)
        {
            return -OtherTools.GetAverageHVector(openings.Select(poly => poly.Normal));
        }

        /// <summary>
        /// Fills holes in place through the ref parameter; callers keep using the same variable.
        /// </summary>
        internal static void FillHolesInExternalGingiva(ref IMesh gingivaExternal)
        {
            MeshAndPolylineTool.ApplySimpleHoleFilling(ref gingivaExternal, 5.0);
        }

        /// <summary>
        /// Performs coordinate transformation cooperating with ExternalBase.
        /// </summary>
        internal static XForm GetTransformationMatrix(IMesh meshOrg, IMesh meshDest)
        {
            // Meshes must be non-empty and have equal point counts, and points are paired by
            // index; otherwise null is returned.
            if (meshOrg == null || meshDest == null || meshOrg.NumOfPoints != meshDest.NumOfPoints || meshOrg.NumOfPoints == 0)
                return null;

            // Three sample points: first, middle and last. With 1000 points, indices 0, 500 and
            // 999 are registered.
            int[] indices = new int[] { 0, meshOrg.NumOfPoints / 2, meshOrg.NumOfPoints - 1 };

            List<HVector> org = indices.Select(ind => meshOrg[(uint)ind]).ToList();
            List<HVector> dest = indices.Select(ind => meshDest[(uint)ind]).ToList();

            return BrileDor.MathLib.Utilities.PointRegister(org, dest);
        }

        // wrapping up base positions, matrices, tracing purposes
        Dictionary<BrileDor.Geometry.BaseGenerator.BoundarySide, List<AutomaticProcessing.Short2D>> GetHeaderInformationPoints(bool IsExternalBaseAvailable)
        {
            // Samples points per boundary side in the processing frame, to be written into the STL
            // header and later used to build the external trimmer.
            Dictionary<BrileDor.Geometry.BaseGenerator.BoundarySide, List<AutomaticProcessing.Short2D>> output =
                        new Dictionary<BrileDor.Geometry.BaseGenerator.BoundarySide, List<AutomaticProcessing.Short2D>>();

            // Integer division: half the header per side, each point taking two shorts.
            int iterationPerSide = BrileDor.Geometry.BaseGenerator.HeaderLength / 2 / (AutomaticProcessing.NumBytesPerShort * 2);

            if (IsExternalBaseAvailable)
            {
                Dictionary<BaseGenerator.BoundarySide, NurbsCurve> preMatrixCurves = CoordGenerator.GetCurvesWithCustomizedExtensionRatio(ExternalBaseTrimmingExtensionRatio);
                Plane plnBase = CoordGenerator.GetBasePlaneAtAssignedHeight();

                foreach (BaseGenerator.BoundarySide side in Enum.GetValues(typeof(BaseGenerator.BoundarySide)))
                {
                    List<HVector> preMatrixPoints = new List<HVector>();
                    // Parameters run from 0 to 1 inclusive in equal steps, so both curve ends are
                    // sampled.
                    for (double step = 0; step < iterationPerSide; step++)
                        preMatrixPoints.Add(preMatrixCurves[side].Position(step / (iterationPerSide - 1)));

                    // Points are projected onto the base plane at the assigned height before
                    // entering the processing frame.
                    output.Add(side, preMatrixPoints.Select(pt => new AutomaticProcessing.Short2D(MatrixToGeneralProcessingPos * plnBase.Project(pt))).ToList());
                }
            }
            else
            {
                foreach (BaseGenerator.BoundarySide side in Enum.GetValues(typeof(BaseGenerator.BoundarySide)))
                {
                    // Without an external base, the generator's own bottom boundary points are
                    // used directly.
                    IList<HVector> pts = CoordGenerator.GetCurveInformationPoints((int)BaseGenerator.BoundaryType.Bottom, side, iterationPerSide);
                    output.Add(side, pts.Select(pt => new AutomaticProcessing.Short2D(MatrixToGeneralProcessingPos * pt)).ToList());
                }
            }

            return output;
        }

        /// <summary>
        /// Concatenates every header point's bytes side by side, in the order the sides were added.
        /// Each Short2D converts to its own byte list.
        /// </summary>
        private byte[] GetBytesFromHeaderInformationPoints(string tag)
        {
            List<byte> output = new List<byte>();

            foreach (BaseGenerator.BoundarySide side in this[tag].HeaderInformationPoints.Keys)
            {
                foreach (AutomaticProcessing.Short2D pt in this[tag].HeaderInformationPoints[side])
                    output.AddRange((List<byte>)pt);
            }

            return output.ToArray();
        }

        // Elevation & Pins

        internal double ElevationHeight { get; set; } = 0.0;
        /// <summary>
        /// Half the elevation below the pin height. With pin height 10 and ElevationHeight 2, bases
        /// above 9 get elevated.
        /// </summary>
        internal double GetElevationThreshold()
        {
            return GetFiveAxisPinHeight() - 0.5 * ElevationHeight;
        }

        /// <summary>
        /// Builds the saved output meshes. The base moves by the code compensation and has pins or
        /// dents removed; for five-axis output it is also joined with the elevated tray, has the
        /// name-tag plate hollowed out, gets markers and the tag, and has pin covers and the
        /// connector merged in at the elevation offset.
        /// </summary>
        private Tuple<IMesh, IMesh> elevate_AssembleMeshAccordingToOutputStyle(string tagTarget, IMesh externalOrgCoordinate = null)
        {
            BatchUnit unit = this[tagTarget];
            // The compensation comes from the cutting code, so this must run after
            // GetCodeWithPurposeTag(Cutting) for the unit.
            IMesh meshBase = MeshAndPolylineTool.TransformMesh(unit.meshBaseWithTray, unit.CodeCompensationMatrix);

            bool flagStyle5th = IsCuttingTracerFiveAxisTracer();

            BooleanOp bop = new BooleanOp(meshBase, flagStyle5th ? GetDentalModelComponent(DentalModelComponent.Pins_FiveAxis) : GetDentalModelComponent(DentalModelComponent.VacuumDent_120));
            IMesh output1 = bop.Subtraction();

            bop = new BooleanOp(((externalOrgCoordinate != null) ? MeshAndPolylineTool.TransformMesh(externalOrgCoordinate,
                unit.CodeCompensationMatrix * MatrixToGeneralProcessingPos) : MeshAndPolylineTool.CreateEmptyMesh()),
                flagStyle5th ? GetDentalModelComponent(DentalModelComponent.Pins_FiveAxis) : GetDentalModelComponent(DentalModelComponent.VacuumDent_120_ForDentition_square));
            IMesh output2 = bop.Subtraction();
            if (IsCuttingTracerFiveAxisTracer())
            {
                XForm matElevate = GetAdjustmentForElevationPlate(tagTarget);
                if (matElevate.Translation.Length != 0)
                {
                    Console.WriteLine("[ AssembleMeshAccordingToOutputStyle: elevation matrix {0} ]", matElevate.Translation);
                }

                bop = new BooleanOp(output1, GetDentalModelComponent(DentalModelComponent.Tray_Simplified));
                // The elevation offset goes to the first operand's transform, so only the tray
                // side moves with the plate.
                output1 = bop.Union(matElevate * new XForm(), new XForm());

                // Overwrites the mesh kept from the height adjustment search; after output it
                // holds the last unit's base joined with the tray.
                tmpTargetHeightAdj = output1;

                // Hollow name tag
                bop = new BooleanOp(output1, GetDentalModelComponent(DentalModelComponent.NameTagWithPlate));
                output1 = bop.Subtraction();

                // Hole filling after the name-tag subtraction closes any openings the cut leaves.
                MeshAndPolylineTool.ApplySimpleHoleFilling(ref output1, 0);

                if (PalletPoolClientTool.IsValidAlignerNumber(tagTarget))
                {
                    // Add Zero Thickness Marker
                    if (PalletPoolClientTool.GetAlignerStyleFromLotNumber(tagTarget.Split('-')[0]).Equals(PalletPoolClientTool.AlignerStyle.UpperZero))
                    {
                        output1 = MeshFactory.Merge(output1, GetDentalModelComponent(DentalModelComponent.ThicknessMarker), 0);
                    }
                }

                if (unit.GetTracerTagMatrix() != null)
                {
                    // Better performance if to wear all at once.
                    output1 = MeshFactory.Merge(output1, MeshAndPolylineTool.TransformMesh(unit.TracerTagMesh, unit.GetTracerTagMatrix()), 0);
                }

                bop = new BooleanOp(output2, GetDentalModelComponent(DentalModelComponent.NameTagWithPlate));
                output2 = bop.Subtraction(matElevate * new XForm());

                // Elevation pins are subtracted only when an elevation offset is actually applied.
                if (!matElevate.Equals(new XForm()))
                {
                    bop = new BooleanOp(output1, GetDentalModelComponent(DentalModelComponent.ElevationPins));
                    output1 = bop.Subtraction();
                    bop = new BooleanOp(output2, GetDentalModelComponent(DentalModelComponent.ElevationPins));
                    output2 = bop.Subtraction();
                }

                bop = new BooleanOp(
                    MeshFactory.Merge(GetDentalModelComponent(DentalModelComponent.PinCovers_Inner),
                    GetDentalModelComponent(DentalModelComponent.PinCovers_Outer), 0),
                    GetDentalModelComponent(DentalModelComponent.NameTagWithPlate));
                // Pin covers minus the name-tag plate are placed with both elevation and code
                // compensation, matching the base's shifted position.
                output1 = MeshFactory.Merge(output1, bop.Subtraction(matElevate * new XForm() * unit.CodeCompensationMatrix), 0);

                output1 = MeshFactory.Merge(output1, MeshAndPolylineTool.TransformMesh(
                    GetDentalModelComponent(DentalModelComponent.PinConnector), matElevate), 0);
            }

            return new Tuple<IMesh, IMesh>(output1, output2);
        }

        /// <summary>
        /// Returns an elevation translation along the laser direction when elevation is enabled and
        /// the compensated base sits above the threshold, and the identity otherwise.
        /// </summary>
        internal XForm GetAdjustmentForElevationPlate(string tagUnit)
        {
            HVector onBase = MatrixToGeneralProcessingPos * CoordGenerator.GetBasePlaneAtAssignedHeight().PointOnPlane;
            // Sums the generator base height, the base plane point's Z in the processing frame,
            // and the code compensation's Z shift.
            double baseHeight = CoordGenerator.BaseHeight + onBase.Z + this[tagUnit].CodeCompensationMatrix.Translation.Z;
            if (ElevationHeight == 0 || baseHeight <= GetElevationThreshold())
                return new XForm();

            return XForm.Translate(ElevationHeight * FiveAxisTracer.DefaultLaserDirection);
        }

        internal IMesh tmpTargetHeightAdj;
        /// <summary>
        /// Finds how far the processing frame must rise so that crowns and bases clear the pins and
        /// tray. An empty or null object needs no lift and gives 0.
        /// </summary>
        private double GetTargetHeightToAdjust(IMesh objToCheckCollision)
        {
            IMesh pinAndTray = GetDentalModelComponent(DentalModelComponent.HeightAdjustmentComponents);

            if (objToCheckCollision == null || objToCheckCollision.NumOfTriangles == 0)
                return 0;

            // The intersection is computed with a Z shift of Limit_Z. Each point is shifted back
            // down and kept only if it coincides, within Precision, with an object vertex, which
            // marks points that come from the object's surface.
            IMesh intersect = new BooleanOp(objToCheckCollision, pinAndTray).Intersection(XForm.Translate(0, 0, FiveAxisTracer.Limit_Z));

            SortedSet<int> colIndices = new SortedSet<int>();
            double initZ = GetFiveAxisPinHeight();
            double minZ = initZ;
            for (uint indPt = 0; indPt < intersect.NumOfPoints; indPt++)
            {
                HVector subject = XForm.Translate(0, 0, -FiveAxisTracer.Limit_Z) * intersect[indPt]; // z is plus. adding height to tip end
                uint indCheck = objToCheckCollision.PointSet.FindClosestIndexToPt(
                    Convert.ToSingle(subject.X),
                    Convert.ToSingle(subject.Y),
                    Convert.ToSingle(subject.Z));
                if ((subject - objToCheckCollision[indCheck]).Length < BrileDor.MathLib.Criteria.Precision)
                {
                    // minZ tracks the lowest matched point before the shift back. It starts at the
                    // pin height, so points above the pins never count.
                    if (intersect[indPt].Z < minZ)
                        minZ = intersect[indPt].Z;

                    colIndices.Add((int)indPt);
                }
            }

            // Built only when no mesh is kept yet: the triangles whose three vertices all matched,
            // kept for inspection.
            if (tmpTargetHeightAdj == null)
            {
                tmpTargetHeightAdj = MeshFactory.MakeMesh(intersect.ExtendBox, intersect.Tolerance);
                IList<int> idxArr = intersect.IndexArray;
                for (int ind = 0; ind < intersect.NumOfTriangles; ind++)
                {
                    if (colIndices.Contains(idxArr[3 * ind]) && colIndices.Contains(idxArr[3 * ind + 1]) && colIndices.Contains(idxArr[3 * ind + 2]))
                        tmpTargetHeightAdj.AddTriangle(intersect[(uint)ind, 0], intersect[(uint)ind, 1], intersect[(uint)ind, 2]);
                }
                tmpTargetHeightAdj.Close();
            }

            // With the pin top at Z 10 and the lowest matched point at 8.5, the lift is 1.5 +
            // Limit_Z; with no match, it is Limit_Z alone.
            return (initZ - minZ + FiveAxisTracer.Limit_Z);
        }

        private delegate IMesh BaseTrimmerGetter();
        /// <summary>
        /// Per-unit output on a worker thread. It clears errors, generates the labeling code,
        /// builds the reference meshes and gives them to a five-axis cutter, generates the cutting
        /// code (setting the compensation), then builds the elevated meshes and saves them with the
        /// header bytes.
        /// </summary>
        private Task<KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)>> BeginUnitOuput(string labelUnit, IMesh accessoryInOriginalCoordinate = null)
        {
            return Task.Run(() => Task.Run(() =>
            {
                BatchUnit unit = this[labelUnit];
                // Errors are reset first, because both code generators append to errMessage.
                unit.CleanDataForOutput();

                Dictionary<TracerPurpose, string> kvpCurr = new Dictionary<TracerPurpose, string>();
                kvpCurr.Add(TracerPurpose.Labeling, unit.GetCodeWithPurposeTag(TracerPurpose.Labeling));

                Tuple<IMesh, IMesh> models = AssembleMeshAccordingToOutputStyle(labelUnit, accessoryInOriginalCoordinate);
                // The base used for cutting references is the raw base plus the outer pin cover;
                // the dent-cut first mesh from the assembly is discarded.
                models = Tuple.Create(MeshFactory.Merge(unit.meshBaseWithTray, GetDentalModelComponent(DentalModelComponent.PinCovers_Outer), 0), models.Item2);
                IMesh toSave = (models.Item2 != null) ? MeshFactory.Merge(models.Item1, models.Item2, 0) : models.Item1;

                string fileName = GetDentalModelPathToSave(labelUnit);
                byte[] bytesHeader = GetBytesFromHeaderInformationPoints(labelUnit);

                if (unit[TracerPurpose.Cutting] is MillingTracer unitCutting)
                    unitCutting.PathReferenceBase = fileName;
                // The remapping and collision meshes must be set before the cutting code is
                // generated, because the tracer uses them while producing it.
                if (unit[TracerPurpose.Cutting] is FiveAxisTracer unitTracer5)
                {
                    unitTracer5.BaseRemapping = toSave;
                    unitTracer5.BaseCollision = models.Item2;
                }

                // Cutting code sets CodeCompensationMatrix, which the elevated assembly below
                // depends on.
                kvpCurr.Add(TracerPurpose.Cutting, unit.GetCodeWithPurposeTag(TracerPurpose.Cutting));

                models = elevate_AssembleMeshAccordingToOutputStyle(labelUnit, accessoryInOriginalCoordinate);
                toSave = (models.Item2 != null) ? MeshFactory.Merge(models.Item1, models.Item2, 0) : models.Item1;

                // The file saved is the elevated assembly, not the reference mesh given to the
                // tracer.
                toSave.Save(fileName, bytesHeader, null);

                return new KeyValuePair<string, (string, Dictionary<TracerPurpose, string>)>(labelUnit, (fileName, kvpCurr));
            }));
        }

        /// <summary>
        /// State for one unit: its alignment, label and tag meshes, tracers, remapped routes,
        /// errors and the compensation derived from the cutting code.
        /// </summary>
        public class BatchUnit
        {
            /// <summary>
            /// Copy of the generator's alignment when the unit was created, checked by
            /// UnitSetupConfirmation.
            /// </summary>
            internal readonly IDictionary<int, XForm> unitAlignment;
            internal int indLabel;
            private TextMesher unitMesher;
            internal double scaleTracerTag;
            internal IList<HVector> centresSmoothingGeneral;
            internal IMesh meshBaseWithTray;
            internal IMesh[] meshLabel;
            internal IMesh meshCheckpts;
            internal IList<List<Tuple<HVector, HVector>>> unitLabelRemapped;
            internal IList<List<Tuple<HVector, HVector>>> unitCuttingRemapped;
            /// <summary>
            /// Created by CleanDataForOutput; code generation appends to it, so that must run
            /// before GetCodeWithPurposeTag.
            /// </summary>
            internal IList<string> errMessage;

            internal XForm IndentationRegionMatrix_GeneralProcessingPos { get; set; }

            internal IMesh TracerTagMesh { get; private set; }

            /// <summary>
            /// Builds the engraved tag mesh from the printable form of the lot number, 2.05 thick
            /// and TracerTagHeight tall.
            /// </summary>
            private void InitializeTracerTag(string tagCurr)
            {
                TracerTagMesh = new TextMesher(PalletPoolClientTool.ConvertLotNumberToPrintable(tagCurr), default(HVector), default(HVector))
                {
                    FontType = "微軟正黑體",
                    MeshThickness = 2.05f
                }.GetStandardLabelMesh(TracerTagHeight, 1f);
            }

            /// <summary>
            /// When the fit length is under 0.625 of the tag's Y extent, the scale is 0.7 + 0.3 *
            /// length / diagonal; otherwise 1.0. A tag of Y 5 given length 2 (ratio 0.4) is scaled
            /// down.
            /// </summary>
            internal void AssessTracerTagScaling(double lengthToFit)
            {
                BoundingBox boxTag = TracerTagMesh.ExtendBox;
                if (lengthToFit / boxTag.Dimension.Y < 0.625)
                {
                    scaleTracerTag = 0.7 + 0.3 * lengthToFit / boxTag.Dimension.Length;
                    return;
                }
                scaleTracerTag = 1.0;
            }

            /// <summary>
            /// Null means the tag's Y extent exceeds the indentation region's Y extent times the
            /// occupation ratio; callers then skip the tag and report it as an error.
            /// </summary>
            internal XForm GetTracerTagMatrix()
            {
                double heightTag = TracerTagMesh.ExtendBox.Dimension.Y;
                double heightRegion = GetDentalModelComponent(DentalModelComponent.IndentationRegion_FiveAxis).ExtendBox.Dimension.Y;
                if (heightTag > IndentationRegionOccupationRatio * heightRegion)
                    return null;

                return IndentationRegionMatrix_GeneralProcessingPos;
            }

            public XForm LabelMatrix_BaseGeneratorCoordinate { get; private set; }

            internal int LabelIndex { get; set; }

            public Dictionary<TracerPurpose, Tracer> ListOfWorkingTracers { get; internal set; }

            /// <summary>
            /// Null for a purpose the unit has no tracer for.
            /// </summary>
            public Tracer this[TracerPurpose tag]
            {
                get
                {
                    if (!ListOfWorkingTracers.ContainsKey(tag))
                        return null;

                    return ListOfWorkingTracers[tag];
                }
            }

            /// <summary>
            /// Translation against the laser direction by the Z compensation read from the cutting
            /// code; identity for non-five-axis cutters. It is null until cutting code is
            /// generated.
            /// </summary>
            internal XForm CodeCompensationMatrix { get; private set; }

            internal Dictionary<BaseGenerator.BoundarySide, List<AutomaticProcessing.Short2D>> HeaderInformationPoints { get; set; }

            /// <summary>
            /// The label text is the step number from the tag, while the engraved tag uses the full
            /// printable lot number.
            /// </summary>
            internal BatchUnit(string tagGiven, IDictionary<int, XForm> alignmentGiven)
            {
                unitAlignment = alignmentGiven;
                InitTextMesher(PalletPoolClientTool.GetStepNumberFromAlignerNumber(tagGiven));
                InitializeTracerTag(tagGiven);
            }

            private void InitTextMesher(string label)
            {
                unitMesher = new TextMesher(label, default(HVector), default(HVector));
                unitMesher.FontType = LabelFont;
            }

            /// <summary>
            /// Must run before code generation: it starts a new error list and drops remapped
            /// routes from any earlier output.
            /// </summary>
            internal void CleanDataForOutput()
            {
                errMessage = new List<string>();
                unitLabelRemapped = null;
                unitCuttingRemapped = null;
            }

            /// <summary>
            /// Generates code for one purpose against a reference mesh in the tracer's axis frame,
            /// records remapped routes, and appends any validation error. For a five-axis cutter
            /// the reference is the blade-and-spindle component; otherwise it is the base. For
            /// labeling it is the label crown meshes.
            /// </summary>
            internal string GetCodeWithPurposeTag(TracerPurpose tagPurpose)
            {
                Tracer tracerCurr = this[tagPurpose];

                IMesh meshReference;
                if (tagPurpose == TracerPurpose.Cutting)
                    meshReference = IsCuttingTracerFiveAxisTracer() ? GetDentalModelComponent(DentalModelComponent.FiveAxis_BladeAndSpindle) : meshBaseWithTray;
                else
                    meshReference = meshLabel == null ? null : MeshAndPolylineTool.CombineMeshes(meshLabel);
                // A label unit without a crown passes a null reference through the transform.
                meshReference = MeshAndPolylineTool.TransformMesh(meshReference, tracerCurr.MatrixFromAxisInModelToJ4);

                string output = string.Empty;
                if (tagPurpose == TracerPurpose.Cutting)
                {
                    output = tracerCurr.GetCodeForRoute(out unitCuttingRemapped, meshReference);
                    if (tracerCurr is FiveAxisTracer)
                        CodeCompensationMatrix = XForm.Translate(-FiveAxisTracer.GCode_RetrieveZCompensation(output) * FiveAxisTracer.DefaultLaserDirection);
                    else
                        CodeCompensationMatrix = new XForm();

                    string errCutting = CheckIfCuttingPathExportedProperly(output);
                    if (!errCutting.Equals(string.Empty))
                        errMessage.Add(errCutting);
                }
                else if (tagPurpose == TracerPurpose.Labeling)
                {
                    // Checkpoint markers are built before the route code.
                    meshCheckpts = tracerCurr.GetCheckpointMarkerMesh();
                    output = tracerCurr.GetCodeForRoute(out unitLabelRemapped, meshReference);

                    string errLabel = CheckIfLabelAndTracerTagIsWellPositioned();
                    if (!errLabel.Equals(string.Empty))
                        errMessage.Add(errLabel);
                }

                return output;
            }

            internal void SetLabelMatrix(XForm matTarget)
            {
                LabelMatrix_BaseGeneratorCoordinate = matTarget;
            }

            /// <summary>
            /// Label text contours at LabelHeight, each mapped through the label matrix and rebuilt
            /// as closed loops. Null contours give an empty list.
            /// </summary>
            internal IList<IPolyline2> GetLabelPolylines_BaseGeneratorCoordinate()
            {
                List<IPolyline2> output = new List<IPolyline2>();
                ICollection<IPolyline2> contours = unitMesher.GetStandardLabelContours(LabelHeight, 1f);
                if (contours != null)
                {
                    foreach (IPolyline2 contour in contours)
                    {
                        var factory = new PolylineFactory(new BoundingBox(contour), contour.Tolerance);
                        factory.AddLoop(contour.Select(pt => LabelMatrix_BaseGeneratorCoordinate * pt).ToList());

                        output.AddRange(factory.Close());
                    }
                }

                return output;
            }

            /// <summary>
            /// Extrudes each label contour LabelThickness along the label's X axis as side walls
            /// only, two triangles per contour edge, with no top or bottom faces.
            /// </summary>
            public IMesh GetLabelMeshForDisplay()
            {
                IList<IPolyline2> contours = GetLabelPolylines_BaseGeneratorCoordinate();
                if (contours.Count == 0)
                    return MeshAndPolylineTool.CreateEmptyMesh();

                IMesh output = MeshFactory.MakeMesh(new BoundingBox(contours.First()), BrileDor.MathLib.Criteria.MeshConstructionTolerance);
                HVector dirProtruding = LabelMatrix_BaseGeneratorCoordinate * new HVector(1, 0, 0, 0);
                foreach (IPolyline2 contour in contours)
                {
                    List<HVector> raised = contour.Select(pt => pt + LabelThickness * dirProtruding).ToList();
                    for (int ind = 1; ind < contour.Count; ind++)
                    {
                        output.AddTriangle(contour[ind - 1], raised[ind - 1], contour[ind]);
                        output.AddTriangle(raised[ind - 1], raised[ind], contour[ind]);
                    }
                }
                output.Close();

                return output;
            }

            private IMesh GetCrownForLabelConfirmation()
            {
                return MeshAndPolylineTool.TransformMesh(meshLabel.First(), this[TracerPurpose.Labeling].MatrixFromAxisInModelToJ4);
            }

            /// <summary>
            /// Checks in order and returns the first failure: tag too tall; remapped contour count
            /// differs from the label, is zero, or no crown exists; any remapped point farther than
            /// Precision from the crown; total remapped length outside 0.9 to 1.2 of the original.
            /// An empty string means all checks passed.
            /// </summary>
            internal string CheckIfLabelAndTracerTagIsWellPositioned()
            {
                IList<IPolyline2> labelPolylines = GetLabelPolylines_BaseGeneratorCoordinate();

                if (GetTracerTagMatrix() == null)
                    return LabelErrors.Tag_Not_Fit_to_Print.ToString();

                if (unitLabelRemapped.Count != labelPolylines.Count || unitLabelRemapped.Count == 0 || meshLabel == null)
                    return LabelErrors.Bad_Result_of_Laser_Label_Remapped.ToString();

                // The crown is measured in the labeling tracer's axis frame, the same frame as the
                // remapped points.
                Mesh2PointDistance distanceToCrown = new Mesh2PointDistance(GetCrownForLabelConfirmation());
                double distance = 0;
                foreach (List<Tuple<HVector, HVector>> remapped in unitLabelRemapped)
                {
                    foreach (Tuple<HVector, HVector> pair in remapped)
                    {
                        if ((distance = Math.Abs(distanceToCrown.GetDistanceToSurface(pair.Item1, null))) > BrileDor.MathLib.Criteria.Precision)
                            return LabelErrors.Long_Distance_to_Crown_From_Laser_Label.ToString() + string.Format(": {0:0.000000}", distance);
                    }
                }

                double lengthOriginal = 0;
                foreach (IPolyline2 poly in labelPolylines)
                    lengthOriginal += poly.Length;

                double lengthRemapped = 0;
                foreach (List<Tuple<HVector, HVector>> remapped in unitLabelRemapped)
                {
                    for (int ind = 1; ind < remapped.Count; ind++)
                        lengthRemapped += (remapped[ind - 1].Item1 - remapped[ind].Item1).Length;
                }

                // Original length 20 and remapped length 25 give 1.25, which is reported as
                // distorted.
                double ratio = lengthRemapped / lengthOriginal;
                if (ratio < 0.9 || ratio > 1.2)
                    return LabelErrors.Distorted_Remapped_Label.ToString() + string.Format(": {0:0.00000}/ {1:0.00000}", lengthRemapped, lengthOriginal);

                return string.Empty;
            }

            /// <summary>
            /// Generated code containing the 1.0 dwell command counts as too much collision.
            /// </summary>
            private string CheckIfCuttingPathExportedProperly(string code)
            {
                if (code.Contains(FiveAxisTracer.GCode_GetDwellCode(1.0)))
                    return CutErrors.Too_Much_Collision.ToString();

                return string.Empty;
            }

            /// <summary>
            /// Builds a closed solid from the header points lifted 2 × pin height along the laser
            /// direction. It consists of a cap between the lingual and buccal rows and walls
            /// extruded five times that offset the other way. ProcessExternalBase intersects the
            /// external base with it.
            /// </summary>
            internal IMesh GetExternalModelTrimmer()
            {
                HVector trimmerHeight = -2.0 * GetFiveAxisPinHeight() * FiveAxisTracer.DefaultLaserDirection;

                List<HVector> contour = new List<HVector>();
                foreach (BaseGenerator.BoundarySide side in Enum.GetValues(typeof(BaseGenerator.BoundarySide)))
                {
                    IEnumerable<HVector> sidePts = HeaderInformationPoints[side].Select(pt => (HVector)pt - trimmerHeight);
                    // Buccal points are reversed so the two sides join into one loop around the
                    // base outline.
                    contour.AddRange(side == BaseGenerator.BoundarySide.Buccal ? sidePts.Reverse() : sidePts);
                }
                // The first point is repeated so the wall loop closes.
                contour.Add(contour.First());

                IMesh output = MeshFactory.MakeMesh(new BoundingBox(contour), BrileDor.MathLib.Criteria.MeshConstructionTolerance);

                List<AutomaticProcessing.Short2D> ptsOcclusal = HeaderInformationPoints[BaseGenerator.BoundarySide.Buccal];
                List<AutomaticProcessing.Short2D> ptsFaceLingual = HeaderInformationPoints[BaseGenerator.BoundarySide.Lingual];
                // Both rows must have the same number of points, which GetHeaderInformationPoints
                // ensures by sampling each side equally.
                for (int ind = 1; ind < ptsOcclusal.Count; ind++)
                {
                    output.AddTriangle((HVector)ptsFaceLingual[ind - 1] - trimmerHeight, (HVector)ptsFaceLingual[ind] - trimmerHeight, (HVector)ptsOcclusal[ind - 1] - trimmerHeight);
                    output.AddTriangle((HVector)ptsOcclusal[ind - 1] - trimmerHeight, (HVector)ptsFaceLingual[ind] - trimmerHeight, (HVector)ptsOcclusal[ind] - trimmerHeight);
                }

                for (int ind = 1; ind < contour.Count; ind++)
                {
                    output.AddTriangle(contour[ind - 1] + 5.0 * trimmerHeight, contour[ind] + 5.0 * trimmerHeight, contour[ind - 1]);
                    output.AddTriangle(contour[ind - 1], contour[ind] + 5.0 * trimmerHeight, contour[ind]);
                }
                output.Close();

                return output;
            }

            /// <summary>
            /// Label text height, font and extrusion thickness used by
            /// GetLabelPolylines_BaseGeneratorCoordinate and GetLabelMeshForDisplay.
            /// </summary>
            internal static float LabelHeight = 1.5f;
            internal static string LabelFont = "Calibri";
            public static double LabelThickness = 0.5;
            internal static float TracerTagHeight = 3.51f;
            private static float ScaleThreshold = 3.075f / TracerTagHeight;

            public enum CutErrors
            {
                Too_Much_Collision,
                Ill_Posed_Pins,
            }

            public enum LabelErrors
            {
                Tag_Not_Fit_to_Print,
                Bad_Result_of_Laser_Label_Remapped,
                Long_Distance_to_Crown_From_Laser_Label,
                Distorted_Remapped_Label,
            }
        }
    }
}
