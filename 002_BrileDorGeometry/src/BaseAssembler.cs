/*
 * Builds a closed base mesh from cross-section units sampled along a curve parameter t. The
 * constructor asks the generator for one tracing polyline per t, either in a loop or split across
 * parallel tasks. It stores each unit and its contact region, then adds two virtual units just
 * outside the outermost t values by projecting the end caps. Add can insert further units but
 * drops completion. Complete deep-copies the units in ascending t, assigns lower caps and can
 * smooth them. GetBase and the segment and checkpoint queries read only that completed copy, so
 * they need Complete to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.DataAccess;
using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry
{
    //Assembling base components
    internal class BaseAssembler
    {
        //Base composition data
        private BaseGenerator GeneratorRef;
        /// <summary>
        /// Raw units keyed by t: one per generator key whose polyline was not null, plus the two
        /// virtual head and tail units that SetHeadAndTail adds. Complete copies these and never
        /// changes them.
        /// </summary>
        protected internal Dictionary<double, BaseStructureUnit> TsAndStructureUnits;
        /// <summary>
        /// Filled only for generator keys, never for the virtual head and tail keys, so readers
        /// must check ContainsKey before indexing.
        /// </summary>
        protected internal Dictionary<double, LineSeg> TsAndContactRegions;

        /// <summary>
        /// After SetHeadAndTail this holds four keys: the smallest and largest real t and the two
        /// virtual t just outside them. Min and Max are therefore the virtual ones whenever the
        /// step is positive.
        /// </summary>
        public SortedSet<double> KeysHeadAndTail { get; private set; }

        /// <summary>
        /// Clearing the flag also clears CompleteStructureUnits, so no result built from an older
        /// set of units survives a later Add.
        /// </summary>
        public bool IsComplete {
            get { return completed; }
            private set {
                completed = value;
                if( !completed )
                    CompleteStructureUnits = null;
            }
        }
        protected bool completed;

        //Restoration dimensions and specification
        public IDictionary<double, BaseStructureUnit> CompleteStructureUnits { get; private set; }
       
        /// <summary>
        /// With a null generator nothing is loaded and SetHeadAndTail is skipped, so
        /// KeysHeadAndTail stays empty until units are added by hand.
        /// </summary>
        public BaseAssembler( BaseGenerator generatorGiven = null, double ratioTrimmingOff = 0 ) {
            TsAndStructureUnits = new Dictionary<double, BaseStructureUnit>();
            TsAndContactRegions = new Dictionary<double, LineSeg>();

            KeysHeadAndTail = new SortedSet<double>();
            // Also nulls CompleteStructureUnits through the property setter.
            IsComplete = false;

            GeneratorRef = generatorGiven;
            InitializeStructureUnits( ratioTrimmingOff );
        }

        //Initialize Structure Unit
        private object tokenAsync = new object();

        /// <summary>
        /// Number of parallel tasks and also the stride each task uses to step through the
        /// generator keys.
        /// </summary>
        internal static int 
            RetrievalNumBatch = 3;
        internal static double
            SlitDimension = 0.5;
        /// <summary>
        /// Chooses between the sequential loop and the striped parallel retrieval in
        /// InitializeStructureUnits.
        /// </summary>
        internal static bool flagSynchronous { get; set; }

        private void InitializeStructureUnits( double ratioTrimmingOff ) {
            if( GeneratorRef == null )
                return;

            // Must run first, because both retrieval paths enumerate tsAndPlateauBuilders
            // afterwards.
            GeneratorRef.GetAllPlateauBuilders();

            //Try synchronous computation
            if( flagSynchronous ) {
                foreach( double t in GeneratorRef.tsAndPlateauBuilders.Keys ) {
                    IList<int> contactIndices;

                    var pline = GeneratorRef.GetPolylineForTracing(t, out contactIndices, ratioTrimmingOff);
                    // A null polyline drops this t entirely, so it gets neither a unit nor a
                    // contact region.
                    if( pline == null )
                        continue;

                    TsAndStructureUnits.Add(
                        t,
                        new BaseStructureUnit(pline, contactIndices, GeneratorRef.RangeForSlit, GeneratorRef.SpaceFromContact)
                    );

                    TsAndContactRegions.Add(
                        t, GeneratorRef.GetContactRegion( t, BaseGenerator.PolylinePurpose.GingivaSynthesis )
                    );
                }
            } //end of synchronous
            else {
                List<int> seeds = new List<int>();
                // Seeds 0 to RetrievalNumBatch-1; each seed becomes one task's starting index.
                for( int seedAsInteger = 0; seedAsInteger < RetrievalNumBatch; seedAsInteger++ )
                    seeds.Add( seedAsInteger );

                // The query is lazy, so the tasks only start when ToArray enumerates it. Each
                // lambda captures its own range variable s.
                var actionBatch = from s in seeds select Task.Run( () => this.RetrieveStructureUnitInBatch( s, ratioTrimmingOff ) );
                // Blocks until every batch finishes, so SetHeadAndTail sees the full dictionaries.
                Task.WaitAll( actionBatch.ToArray() );
            }//end of else

            // Requires at least one stored unit, because Keys.Min() throws on an empty key set.
            SetHeadAndTail();
        }


        private void RetrieveStructureUnitInBatch( int seed, double ratioTrimmingOff ) {
            // Names a pool thread only if it has no name yet, e.g. "Seed02" for seed 2, which
            // makes debug output easier to attribute.
            if( System.Threading.Thread.CurrentThread.Name == null ) System.Threading.Thread.CurrentThread.Name = string.Format( "Seed{0:00}", seed );
            int index  = 0,
                offset = 0;
            // Striding: with RetrievalNumBatch 3, seed 1 visits indices 1, 4, 7 and so on, so the
            // tasks cover disjoint keys. The index is computed in the loop condition with
            // offset++, so a continue still advances to the next stride.
            while( ( index = RetrievalNumBatch * offset++ + seed ) < GeneratorRef.tsAndPlateauBuilders.Count ) {
                double t = GeneratorRef.tsAndPlateauBuilders.ElementAt( index ).Key;

                IList<int> contactIndices;
                var pline = GeneratorRef.GetPolylineForTracing(t, out contactIndices, ratioTrimmingOff);
                if( pline == null )
                    continue;

                // Dictionary is not safe for concurrent writes, so both adds share one lock. The
                // polyline retrieval above stays outside the lock.
                lock( tokenAsync ) {
                    TsAndStructureUnits.Add(
                        t,
                        new BaseStructureUnit(pline, contactIndices, GeneratorRef.RangeForSlit, GeneratorRef.SpaceFromContact)
                    );

                    TsAndContactRegions.Add(
                        t, GeneratorRef.GetContactRegion( t, BaseGenerator.PolylinePurpose.GingivaSynthesis )
                    );
                }
            }
        } //End of Method


        /// <summary>
        /// Debug report: lists keys whose upper cap is null, compares key counts, and names
        /// generator keys with no unit, such as those skipped for a null polyline.
        /// </summary>
        private void CheckTsAndStructureUnits() {
            Utility.DebugWriteLine( "[CheckTsAndStructureUnits]" );

            foreach( double key in TsAndStructureUnits.Keys )
                if( TsAndStructureUnits[key].CapUpper == null )
                    Utility.DebugWriteLine( string.Format( "{0,5}", key ) );

            if( GeneratorRef == null )
                return;

            Utility.DebugWriteLine( string.Format( "{0} in Generator and {1} in TsAndStructureUnits",
                GeneratorRef.tsAndPlateauBuilders.Count,
                TsAndStructureUnits.Count ) );

            foreach( double t in GeneratorRef.tsAndPlateauBuilders.Keys )
                if( !TsAndStructureUnits.ContainsKey( t ) )
                    Utility.DebugWriteLine( string.Format( "{0,5} in Generator cannot be found in TsAndStructureUnits", t ) );
        } //End of Method


        //Add up virtual parameters for head and tail
        private void SetHeadAndTail()
        {
            // Outermost real keys; index 0 is the head and index 1 the tail throughout this
            // method.
            double[] eHeadAndTail = new double[] { TsAndStructureUnits.Keys.Min(), TsAndStructureUnits.Keys.Max() };
            KeysHeadAndTail = new SortedSet<double>(eHeadAndTail);

            BaseStructureUnit[] unitsHeadAndTail = (from t in eHeadAndTail select TsAndStructureUnits[t]).ToArray();

            // Step is the smallest of 0.008 and a third of the gap from each extreme to 0 or 1.
            // Example: extremes 0.06 and 0.95 give min(0.008, 0.02, 0.0167) = 0.008, so the new
            // keys are 0.052 and 0.958.
            double deltaT = (new double[] { 0.008, eHeadAndTail[0] / 3, ( 1 - eHeadAndTail[1] ) / 3 }).Min();
            // A zero step would make each new key equal an existing extreme, and Add would reject
            // it as a duplicate. The negative step instead places the virtual keys 0.003 inside
            // the extremes.
            if( deltaT == 0 ) {
                deltaT = -0.003;
                Utility.DebugWriteLine( String.Format( "[ BaseAssembler.SetHeadAndTail: step of t is {0:0.000} ]", deltaT ) );
            }

            double[] newT = new double[] { eHeadAndTail.First() - deltaT, eHeadAndTail.Last() + deltaT };

            //Projection
            for( int i = 0; i < newT.Length; i++ )
            {
                double t = newT[i];
                KeysHeadAndTail.Add( t );

                Plane plnStructure = GeneratorRef.GetStructurePlane( t );
                // The virtual unit reuses the neighbouring end cap's points, flattened onto the
                // structure plane at the new t.
                var prjCoords = from pt in unitsHeadAndTail[i].CapUpper select plnStructure.Project( pt );
                // The zero slit range and contact spacing are replaced inside Add whenever a
                // generator is present.
                Add( t, new BaseStructureUnit( prjCoords, unitsHeadAndTail[i].ContactIndices, 0, 0 ) );
            }
        }

        public bool Add( double keyGiven, BaseStructureUnit unitGiven )
        {
            // Duplicate keys leave the existing unit untouched and report false.
            if( TsAndStructureUnits.ContainsKey( keyGiven ) )
                return false;

            if( GeneratorRef != null )
            {
                unitGiven.SpaceFromContact = GeneratorRef.SpaceFromContact;
                unitGiven.RangeForSlit = GeneratorRef.RangeForSlit;
            }
            TsAndStructureUnits.Add( keyGiven, unitGiven );
            // Any added unit invalidates the completed set, so Complete must run again before
            // GetBase.
            IsComplete = false;
            return true;
        }

        public bool Complete( bool flagSmooth = true, double thicknessForNonSolid = 0 )
        {
            // Set before processing; setting it true does not clear anything, and
            // SetCompleteStructureUnits then replaces CompleteStructureUnits.
            IsComplete = true;
            ProcessAfterCompletion( flagSmooth, thicknessForNonSolid );
            return IsComplete;
        }

        internal bool WhetherToStayFlatInEdentulousRegion() {
            if( GeneratorRef != null )
                return GeneratorRef.FlatInEdentulousRegion;
            else
                return false;
        }

        //Compute structure units to form base
        private void SetCompleteStructureUnits( double thicknessForNonSolid ) {
            // Entries are inserted in ascending t. SmoothCurveWise, the mesh builders and
            // GetCheckpointPosAndDir walk this dictionary by position and rely on that order.
            Dictionary<double, BaseStructureUnit> dictCompleteUnits = new Dictionary<double, BaseStructureUnit>();

            bool flatInEdentulousRegion = WhetherToStayFlatInEdentulousRegion();
            var ascendedKeys = from k in TsAndStructureUnits.Keys
                               orderby k
                               select k;
            foreach( double t in ascendedKeys ) {
                BaseStructureUnit unitToCompute = TsAndStructureUnits[t];
                // In flat mode, units without a contact region are dropped from the completed set,
                // which leaves a gap in the lower cap along those stretches.
                if( flatInEdentulousRegion && unitToCompute.ContactRegion == null )
                    continue;

                // Works on a deep copy so smoothing and lower-cap assignment never change the raw
                // units, which lets Complete be repeated.
                var newUnit = unitToCompute.DeepCopy();
                newUnit.AssignLowerCap(GeneratorRef, thicknessForNonSolid, KeysHeadAndTail.Contains(t));
                dictCompleteUnits.Add( t, newUnit );
            }

            CompleteStructureUnits = dictCompleteUnits;
        }

        private void ProcessAfterCompletion( bool flagSmooth, double thicknessForNonSolid ) {
            SetCompleteStructureUnits( thicknessForNonSolid );
            if( flagSmooth ) {
                //smooth
                SmoothCurveWise();
            }
        }

        private void SmoothCurveWise()
        {
            // Neighbouring upper caps in completed order are passed together, so smoothing
            // averages across successive t.
            var argSmooth = ( from unit in CompleteStructureUnits
                              select ( unit.Value.CapUpper.ToList() ) ).ToList();

            List<List<HVector>> trys = BaseGenerator.SmoothByAverageCurveWise(argSmooth);
            for( int i = 0; i < trys.Count; i++ ) {
                double t = CompleteStructureUnits.ElementAt( i ).Key;
                BaseStructureUnit unitToBeAssigned = CompleteStructureUnits[t];

                Plane plnStructure = null;
                // Head and tail units are projected back onto their structure planes after
                // smoothing so they stay planar. Without a generator they take the smoothed points
                // unprojected.
                if( GeneratorRef != null && KeysHeadAndTail.Contains( t ) )
                    plnStructure = GeneratorRef.GetStructurePlane( t );

                for( int j = 0; j < trys[i].Count; j++ ) {
                    unitToBeAssigned[j] = plnStructure == null
                        ? trys[i][j]
                        : plnStructure.Project( trys[i][j] );
                }
            }
        }

        //Construct base
        public BrileDor.Geometry.MeshLib.IMesh GetBase( double depthSlit = 0 ) {
            // Returns null instead of throwing when Complete has not run.
            if( !IsComplete )
                return null;

            var baseMesh = FormCapUpper(depthSlit);
            // Order matters: the upper and lower caps are added first, and FormTips then fills the
            // holes that remain between them.
            FormCapLower( ref baseMesh );
            FormTips( ref baseMesh ); //Generate tips to cover skirts for cement leaking
            baseMesh.Close();
            return baseMesh;
        }

        internal IList<LineSeg> GetBottomSegments() {
            if( !IsComplete )
                return null;

            List<LineSeg> segs = new List<LineSeg>();
            foreach( var unit in CompleteStructureUnits.Values )
                segs.Add( new LineSeg( unit.CapUpper.First(), unit.CapUpper.Last() ) );
            return segs;
        } //End of method

        internal IList<LineSeg> GetActualContactLineSegs() {
            List<LineSeg> segs = new List<LineSeg>();

            if( CompleteStructureUnits == null )
                return segs;

            var ascendedKeys = ( from k in CompleteStructureUnits.Keys
                                 orderby k
                                 select k ).ToList();
            // Kept only where the completed unit still has a contact region and the raw region
            // exists and is longer than Criteria.Precision. Virtual keys never pass, because they
            // have no raw region.
            foreach( double t in ascendedKeys )
                if( CompleteStructureUnits[t].ContactRegion != null &&
                    TsAndContactRegions.ContainsKey( t ) &&
                    TsAndContactRegions[t] != null &&
                    TsAndContactRegions[t].Length > Criteria.Precision )
                    segs.Add( TsAndContactRegions[t] );

            return segs;
        } //End of method

        public IList<LineSeg> GetAdjustedTracerLineSeg() {
            List<LineSeg> segs = new List<LineSeg>();

            if( CompleteStructureUnits == null )
                return segs;

            var ascendedKeys = ( from k in CompleteStructureUnits.Keys
                                 orderby k
                                 select k ).ToList();
            // Only the extreme keys of KeysHeadAndTail are dropped. With keys {0.052, 0.06, 0.95,
            // 0.958}, the keys 0.052 and 0.958 go, while 0.06 and 0.95 stay if they have contact
            // regions.
            if( KeysHeadAndTail.Count > 0 ) {
                var eHeadAndTail = new double[] { KeysHeadAndTail.Min, KeysHeadAndTail.Max };
                foreach( var t in eHeadAndTail )
                    if( !CompleteStructureUnits.ContainsKey( t ) || CompleteStructureUnits[t].ContactRegion == null )
                        ascendedKeys.Remove( t );

                ascendedKeys.Remove( KeysHeadAndTail.Min );
                ascendedKeys.Remove( KeysHeadAndTail.Max );
            }

            foreach( double t in ascendedKeys )
                if( CompleteStructureUnits[t].ContactRegion != null )
                    segs.Add( CompleteStructureUnits[t].ContactAdjustedToSlit );

            return segs;
        } //End of method

        [Obsolete]
        internal IList<LineSeg> GetAdjustedTracerLineSegExtendedToTip() {
            // Assumes at least one adjusted segment; First and Last throw on an empty list.
            List<LineSeg> segs = new List<LineSeg>( GetAdjustedTracerLineSeg() );

            LineSeg seg = segs.First();
            var segPoints = new HVector[] { seg.Org, seg.Dest };
            var polyPoints = CompleteStructureUnits[CompleteStructureUnits.Keys.Min()].CapUpper;
            List<HVector> endPoints = new List<HVector>();
            foreach( HVector pt in segPoints )
                endPoints.Add( polyPoints.OrderBy( pInPoly => ( pInPoly - pt ).Length ).First() );
            segs.Insert( 0, new LineSeg( endPoints.First(), endPoints.Last() ) );

            seg = segs.Last();
            segPoints = new HVector[] { seg.Org, seg.Dest };
            polyPoints = CompleteStructureUnits[CompleteStructureUnits.Keys.Max()].CapUpper;
            endPoints = new List<HVector>();
            foreach( HVector pt in segPoints )
                endPoints.Add( polyPoints.OrderBy( pInPoly => ( pInPoly - pt ).Length ).First() );
            segs.Add( new LineSeg( endPoints.First(), endPoints.Last() ) );

            return segs;
        } //End of method

        internal BrileDor.Geometry.MeshLib.IMesh FormCapUpper( double depthSlit ) {
            List<HVector> vertices = new List<HVector>();

            // With no slit, consecutive upper caps are stitched directly into triangles, in
            // completed order.
            if( depthSlit == 0 ) //No structure unit analysis, and connect contour if number is larger enough.
                vertices.AddRange(
                    MeshAndPolylineTool.ApplyTriangleListFuncOnPolys(
                        from unit in CompleteStructureUnits select unit.Value.CapUpper.ToList(),
                        BaseGenerator.GetTriangleListOfRoughlySameNumPolys
                    )
                );
            else { //Need structure unit analysis for pusing slit inside
                // Each unit is split into NumDistributeParts polylines, and the same part index is
                // then stitched across all units, one band per part.
                var results = ( from unit in CompleteStructureUnits select unit.Value.DistributeIntoPartsWithSlit( depthSlit, KeysHeadAndTail.Contains( unit.Key ) ) ).ToArray();

                for( int nPart = 0; nPart < BaseStructureUnit.NumDistributeParts; nPart++ )
                    vertices.AddRange(
                        MeshAndPolylineTool.ApplyTriangleListFuncOnPolys(
                            from part in results select part[nPart], //In Shape[n] arrays, the indices specify the parts, topMost, footOuter, footInner, leftBranch, and rightBranch, respectively.
                            BaseGenerator.GetTriangleListOfRoughlySameNumPolys //The arg is interpreted as a list of n-sided polygons, for some fixed positive integer n.
                        )
                    );
            }

            var candBox = new BoundingBox( vertices );
            // The mesh tolerance is derived from the bounding box of all cap vertices.
            var meshTarget = MeshFactory.MakeMesh( candBox, BaseGenerator.AssessToleranceForMeshConstruction( candBox ) );
            MeshFactory.AddTriangleList( meshTarget, vertices );
            return meshTarget;
        }


        private void FormCapLower( ref BrileDor.Geometry.MeshLib.IMesh meshTarget ) {
            var vertices = MeshAndPolylineTool.ApplyTriangleListFuncOnPolys(
                 from unit in CompleteStructureUnits select unit.Value.CapLower.ToList(),
                 MeshAndPolylineTool.GetListOfTrianglesByConnectingTheCloser ); //func required to process polygons with arbitrary number of sides.
            MeshFactory.AddTriangleList( meshTarget, vertices );
        } //End of method


        private void FormTips( ref BrileDor.Geometry.MeshLib.IMesh meshTarget ) {
            // Closed first so the diagnosis in GetPatches sees all triangles added so far and can
            // find the open boundary rings.
            meshTarget.Close();
            IList<BrileDor.Geometry.MeshLib.IMesh> patches = GetPatches( meshTarget );

            // Edit mode is re-entered so patch triangles can be added; GetBase closes the mesh
            // again afterwards.
            meshTarget.EnterEditMode();
            foreach( var patch in patches ) {
                for( uint i = 0; i < patch.NumOfTriangles; i++ )
                    meshTarget.AddTriangle(
                        patch[i, 0],
                        patch[i, 1],
                        patch[i, 2]
                    );
            }
        } //End of method

        private static IList<BrileDor.Geometry.MeshLib.IMesh> GetPatches( BrileDor.Geometry.MeshLib.IMesh meshTarget ) {
            // Boundary rings left open in the mesh; only rings that form a loop are filled.
            var boundaries = new Geometry.Utilities.MeshDiagnosis( meshTarget ).GetBadContour();
            List<BrileDor.Geometry.MeshLib.IMesh> patches = new List<BrileDor.Geometry.MeshLib.IMesh>();

            Tessellation.PolynomialFiller polygonFiller = new Tessellation.PolynomialFiller( meshTarget );
            // Patch triangles are sized to the mesh's current average edge length so they match
            // the surrounding triangles.
            polygonFiller.AvgEdgeLength = new Geometry.Utilities.TriSetQuery( meshTarget ).GetAvgEdgeLength();

            try {
                foreach( BrileDor.Geometry.MeshLib.IPolyline2 ring in boundaries ) {
                    if( !ring.IsLooped )
                        continue;
                    patches.Add( polygonFiller.FillHole( ring ) );
                }
            }
            catch( Exception e ) {
                Console.WriteLine( "[ BaseAssembler.GetPatches: {0}, {1} ]", e.Message, e.StackTrace );
            }

            return patches;
        }


        public IList<Tuple<HVector, HVector>> GetCheckpointPosAndDir(int numPts) {
            if( !IsComplete )
                return new List<Tuple<HVector, HVector>>();

            List<Tuple<HVector, HVector>> positionAndDirection = new List<Tuple<HVector, HVector>>();
            for( int i = 1; i <= numPts; i++ ) {
                // Integer division spreads numPts positions evenly and never reaches Count.
                // Example: Count 10 and numPts 3 give indices 2, 5 and 7. A numPts of 0 or less
                // returns an empty list.
                int indexBaseStructureUnit = CompleteStructureUnits.Count * i / ( numPts + 1 );
                BaseStructureUnit unit = CompleteStructureUnits.ElementAt( indexBaseStructureUnit ).Value;
                int indexVertex = unit.GetIndexOfCheckpoint();

                // The position is the unit's checkpoint vertex, paired with the unit's own
                // reference direction.
                positionAndDirection.Add( Tuple.Create( unit[indexVertex], unit.GetRefereceDirection() ) );
            }
            return positionAndDirection;
        }

        [Obsolete]
        private IList<Tuple<HVector, HVector>> GetCheckpointPosAndDir_WithProportion() {
            if( !IsComplete )
                return new List<Tuple<HVector, HVector>>();

            List<Tuple<HVector, HVector>> positionAndDirection = new List<Tuple<HVector, HVector>>();
            foreach( var proportion in Tracing.ScaraTracer.CheckpointProportion ) {
                // Convert.ToInt32 rounds the product to the nearest integer.
                int indexBaseStructureUnit = Convert.ToInt32( proportion * CompleteStructureUnits.Count );
                BaseStructureUnit unit = CompleteStructureUnits.ElementAt( indexBaseStructureUnit ).Value;
                int indexVertex = unit.GetIndexOfCheckpoint();

                // Uses the reversed contact direction rather than the unit's reference direction.
                positionAndDirection.Add( Tuple.Create( unit[indexVertex], -unit.ContactRegion.Direction ) );
            }
            return positionAndDirection;
        }
    }
}
