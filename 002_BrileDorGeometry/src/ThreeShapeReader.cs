using System.Collections.Generic;
using BrileDor.MathLib;
using System.Linq;
using BrileDor.Geometry.Utilities;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Geometry
{
    /// <summary>
    /// Class to use polyline/gingivaline from threeshape file and match with their respective teeth (e.g. 2nd polyline corresponds to 2nd tooth in list).
    /// Unfortuantely, no convenient/interpretable resource is available from threeshape regarding the order of polylines,
    /// and the information on which tooth the plane is intersecting in order to generate the polyline is also missing.
    /// </summary>
    internal class ThreeShapeReader
    {
        private List<IPolyline2> polysToOrder;
        private List<HVector> centresPolyToOrder;
        private SortedSet<int> indicesToOrder { get; set; }

        internal ThreeShapeReader(IEnumerable<IPolyline2> polysGiven)
        {
            this.polysToOrder = polysGiven.ToList();
            this.centresPolyToOrder = new List<HVector>();
            foreach (IPolyline2 p in polysGiven)
            {
                this.centresPolyToOrder.Add(OtherTools.GetAverageHVector(p));
            }
            this.indicesToOrder = new SortedSet<int>();
            for (int i = 0; i < this.centresPolyToOrder.Count; i++)
            {
                indicesToOrder.Add(i);
            }
        }

        /// <summary>
        /// Given the closest index (actually 3rd closest index), check both ways/sides, respectively, for the closest index on the 2 sides of the target index.
        /// </summary>
        /// <param name="indTarget"></param>
        /// <returns></returns>
        private List<int> GetClosestIndicesOnBothSides(int indTarget)
        {
            HVector ptTarget = centresPolyToOrder[indTarget];
            // The target's own index sorts first at distance zero, so elements 1 and 2 are its two
            // nearest other outlines. With fewer than three outlines, only those that exist are taken.
            IOrderedEnumerable<int> orderedInds = indicesToOrder.OrderBy(ind => (ptTarget - centresPolyToOrder[ind]).Length);
            List<int> indicesBilateral = new List<int>();
            indicesBilateral.AddRange(orderedInds.Skip(1).Take(2));
            if (indicesBilateral.Count == 2)
            {
                CheckBilateralIndices(ptTarget, ref indicesBilateral);
            }
            return indicesBilateral;    //Final indices will be a list, in order based on location on jaw
        }

        /// <summary>
        /// One of the "bilateral" indices should be removed, and which one depends on which side/direction it is.
        /// </summary>
        /// <param name="ptTarget"></param>
        /// <param name="indicesBilateral"></param>
        private void CheckBilateralIndices(HVector ptTarget, ref List<int> indicesBilateral)
        {
            List<HVector> pts = indicesBilateral.Select(ind => centresPolyToOrder[ind]).ToList();
            HVector centroidBilateralPositions = (pts.First() + pts.Last()) / 2;
            double distFromCentroid = (ptTarget - centroidBilateralPositions).Length;
            // If the target lies closer to the midpoint of the two neighbours than to either of
            // them, the neighbours sit on opposite sides and both are kept. For example, with
            // centres at x = 0, 1, 2 and the target at 1, the midpoint is 1 and its distance is 0,
            // below 1, so both are kept. With the target at 0, the neighbours are 1 and 2, the
            // midpoint is 1.5, and 1.5 is not below 1, so they share a side.
            if (distFromCentroid < (ptTarget - pts.First()).Length && distFromCentroid < (ptTarget - pts.Last()).Length)
            {
                return;
            }
            // When both neighbours lie on one side, only the nearer one (the first) is kept.
            indicesBilateral.RemoveAt(indicesBilateral.Count - 1);  //Remove last one
        }

        /// <summary>
        /// Continually traverses to centre of nearest to the 2 new indices until we have all indices.
        /// </summary>
        /// <returns></returns>
        internal IList<int> GetOrderedIndices()
        {
            List<int> ordered = new List<int>();
            ordered.Add(0);
            // Seeds the chain with outline 0 and its nearest neighbour. The chain is then grown
            // outwards from both ends.
            ordered.AddRange(GetClosestIndicesOnBothSides(ordered.First()).Take(1));
            while (ordered.Count < centresPolyToOrder.Count)
            {
                int firstInd = ordered.First();
                // Neighbours already in the chain are discarded, so growth only moves towards
                // unvisited outlines.
                List<int> cand = UpdateWithAlreadyOrdered(GetClosestIndicesOnBothSides(firstInd), ordered);
                if (cand.Count == 0)
                {
                    //Then nothing can be determined with certainty forward, namely we have the end
                    break;
                }
                // Inserting at the front extends the chain from the first end until no new
                // neighbour is found.
                ordered.Insert(0, cand.First());
            }
            // The second loop extends the opposite end, because outline 0 need not lie at an end
            // of the jaw.
            while (ordered.Count < centresPolyToOrder.Count)
            {
                int lastInd = ordered.Last();
                List<int> cand = UpdateWithAlreadyOrdered(GetClosestIndicesOnBothSides(lastInd), ordered);
                if (cand.Count == 0)
                {
                    //Then nothing can be determined with certainty forward, namely we have the end
                    break;
                }
                // Each accepted neighbour is appended, so the result runs along the jaw in one
                // direction.
                ordered.Add(cand.First());
            }
            return ordered;
        }

        /// <summary>
        /// Only adds index to ordered if ordered does not already contains index.
        /// </summary>
        /// <param name="indicesBilateral"></param>
        /// <param name="ordered"></param>
        private List<int> UpdateWithAlreadyOrdered(List<int> indicesBilateral, List<int> ordered)
        {
            List<int> toReturn = new List<int>();
            foreach (int ind in indicesBilateral)
            {
                if (!ordered.Contains(ind))
                {
                    toReturn.Add(ind);
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Iterates through (in some order) and matches polyline with respective teeth, if possible. Otherwise, just returns empty polyline.
        /// </summary>
        /// <param name="indicesAndClosedTeeth"></param>
        /// <returns></returns>
        internal IDictionary<int, IPolyline2> PairIndexWithClosedTeeth(IDictionary<int, IMesh> indicesAndClosedTeeth)
        {
            List<IPolyline2> orderedPolys = GetOrderedIndices().Select(ind => polysToOrder[ind]).ToList();
            Dictionary<int, List<IPolyline2>> toSendBoundingBoxIndToPolysContained = new Dictionary<int, List<IPolyline2>>();
            foreach (int ind in indicesAndClosedTeeth.Keys)
            {
                toSendBoundingBoxIndToPolysContained.Add(ind, new List<IPolyline2>());
            }
            //Build the dict of bounding box ind to polylines it contains (it may contain multiple)
            foreach (IPolyline2 poly in orderedPolys)
            {
                HVector centrePoly = OtherTools.GetAverageHVector(poly);
                // Null meshes are skipped. A tooth counts only if its ExtendBox contains the
                // outline's centre.
                IEnumerable<int> indsContain = indicesAndClosedTeeth.Keys.Where(ind => indicesAndClosedTeeth[ind] != null && indicesAndClosedTeeth[ind].ExtendBox.Contains(centrePoly));
                bool anyContain = indsContain.Count() != 0;
                if (!anyContain)
                {
                    continue;   //Can't do anything
                }
                // When several boxes contain the centre, the outline goes to the tooth whose box
                // centre is nearest, so each outline is assigned at most once.
                int indToContain = indsContain.OrderBy(ind => GetDistanceFromPolyToMeshCentre(poly, indicesAndClosedTeeth[ind])).First();
                toSendBoundingBoxIndToPolysContained[indToContain].Add(poly);
            }
            //Build dict of bounding box ind to polyline it contains
            Dictionary<int, IPolyline2> toReturn = new Dictionary<int, IPolyline2>();
            // If no outline landed in any box, an empty dictionary is returned instead of one
            // entry per tooth with empty outlines.
            bool anyPolyContained = toSendBoundingBoxIndToPolysContained.Values.Where(list => list.Count != 0).Count() != 0;
            if (!anyPolyContained)
            {
                return toReturn;   //Means that nothing had a polyline contained inside it, so just return empty dictionary
            }

            foreach (int indCurr in toSendBoundingBoxIndToPolysContained.Keys)
            {
                var listContained = toSendBoundingBoxIndToPolysContained[indCurr];
                // A tooth holding several outlines keeps only the one nearest its box centre, and
                // the rest are dropped. A tooth with none gets an empty polyline.
                toReturn.Add(indCurr, (listContained.Count != 0)? listContained.OrderBy(
                         ln => GetDistanceFromPolyToMeshCentre(ln, indicesAndClosedTeeth[indCurr])).First() 
                        : new Polyline(new List<HVector>(), Criteria.MeshConstructionTolerance));
            }
            return toReturn;
        }

        /// <summary>
        /// Uses the average vertex of the outline and the centre of the mesh's ExtendBox.
        /// </summary>
        internal static double GetDistanceFromPolyToMeshCentre(IPolyline2 poly, IMesh mesh)
        {
            return (OtherTools.GetAverageHVector(poly) - mesh.ExtendBox.Center).Length;
        }

        /// <summary>
        /// Unlike PairIndexWithClosedTeeth, this does no ordering. It also does not stop one
        /// outline from being given to several teeth whose boxes overlap.
        /// </summary>
        internal static IDictionary<int, IPolyline2> PairPolylinesWithMeshIndices(IDictionary<int, IMesh> indicesAndTeeth, IList<IPolyline2> polysToPair)
        {
            //Get centre
            Dictionary<int, HVector> indToPolyCentre = new Dictionary<int, HVector>();
            for (int i = 0; i < polysToPair.Count; i++)
            {
                // Keys are the positions in polysToPair, so a matched key indexes straight back
                // into that list.
                indToPolyCentre.Add(i, OtherTools.GetAverageHVector(polysToPair[i]));
            }
            Dictionary<int, IPolyline2> toSendIndsMatchedPolys = new Dictionary<int, IPolyline2>();
            //Go to each mesh and find which polyline is containted inside
            foreach (int indCurr in indicesAndTeeth.Keys)
            {
                // Every tooth starts with an empty polyline, so the result always has one entry
                // per input key.
                toSendIndsMatchedPolys.Add(indCurr, new Polyline(new List<HVector>(), Criteria.MeshConstructionTolerance));
                // A mesh with no triangles keeps its empty polyline and is not tested against its
                // box.
                if (indicesAndTeeth[indCurr].NumOfTriangles == 0)
                {
                    continue;
                }
                BoundingBox boxMesh = indicesAndTeeth[indCurr].ExtendBox;
                //Now filter
                IEnumerable<int> polysContainedIndices = indToPolyCentre.Where(kvp => boxMesh.Contains(kvp.Value))
                                                                       .OrderBy(kvp => (kvp.Value - boxMesh.Center).Length).Select(kvp => kvp.Key);
                if (polysContainedIndices.Count() != 0)
                {
                    toSendIndsMatchedPolys[indCurr] = polysToPair[polysContainedIndices.First()];
                }
            }
            return toSendIndsMatchedPolys;
        }
    }

}
