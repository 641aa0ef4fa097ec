/*
 * Builds a bracket's triangle mesh from a BracketParameter. The constructor sizes the vertex lists
 * and calls applyParameter2BracketModel, which places 56 body vertices and a pentagon-shaped base.
 * It then subdivides the base into small triangles, bends them onto a parabolic surface, stitches
 * a side wall between that surface and the flat pentagon outline, and finally scales every X by
 * LeftRightRatio and every Z by UpDownRation. createBracket turns these shared lists into one
 * closed mesh, and createBracketFace builds a second mesh of the curved triangles alone from the
 * first mesh's ExtendBox, so it needs createBracket to have run first. Changing Parameter moves no
 * vertex until applyParameter2BracketModel runs again.
 */
using System;
using System.Collections.Generic;
using BrileDor.MathLib;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.DataAccess;



namespace BrileDor.Geometry.BracketDeformer
{
    /// <summary>
    /// Holds the vertex lists and the two meshes built from them; every method reads and writes the
    /// same instance fields, so the order of calls on one instance matters.
    /// </summary>
    public class BrackerElement
    {
        public enum Coordinate { UNKNOWN, F123, B45 };
        public enum Position { UNKNOWN, LU, LD, RU, RD };

        /// <summary>
        /// Body vertices, 56 entries. applyParameter2BracketModel assigns every index 0-55 on each
        /// call, and createBracket refers to them by fixed index, so the numbering in the two
        /// methods must stay in step.
        /// </summary>
        List<HVector> bracketPoints;
        /// <summary>
        /// Base vertices in 16 slots. Indices 0-4 are the flat pentagon outline on the base plane,
        /// 5-9 the same outline dropped by BThick*10, and 10 the center of the curved face; 11-15
        /// keep their default value and are touched only by the mirror scaling.
        /// </summary>
        List<HVector> basePoints;
        /// <summary>
        /// Small triangles that fill the pentagon. segPentagonTriangle produces them,
        /// buildPentagonCurve lifts them onto the curved surface, and both meshes use them.
        /// </summary>
        List<Triangle> pentagonCurve;
        /// <summary>
        /// Wall triangles built by buildPentagonSide, linking the curved pentagon's outline to the
        /// flat outline in basePoints[0]-[4].
        /// </summary>
        List<Triangle> pentagonSide;

        /// <summary>
        /// Mesh produced by createBracket. createBracketFace reads its ExtendBox, so this stays
        /// null until createBracket has run.
        /// </summary>
        IMesh bracketIMesh;
        /// <summary>
        /// Mesh of the curved base triangles only, produced by createBracketFace.
        /// </summary>
        IMesh bracketFaceIMesh;

        /// <summary>
        /// Allocates the vertex lists at their full size and builds all geometry from para straight
        /// away; no mesh exists until createBracket is called.
        /// </summary>
        public BrackerElement(BracketParameter para)
        {
            bracketPoints = new List<HVector>();
            // The lists are pre-filled with default vectors because applyParameter2BracketModel
            // writes by index, and assigning through the List<T> indexer throws
            // ArgumentOutOfRangeException for an index not yet present.
            for (int i = 0; i < 56; i++)
            {
                bracketPoints.Add(new HVector());
            }
            basePoints = new List<HVector>();
            for (int i = 0; i < 16; i++)
            {
                basePoints.Add(new HVector());
            }
            pentagonCurve = new List<Triangle>();
            pentagonSide = new List<Triangle>();
            // Created here so that applyParameter2BracketModel can Clear and refill it on every
            // call.
            PentagonCornerPoints = new List<HVector>();

            Parameter = para;
            applyParameter2BracketModel();
        }

        /// <summary>
        /// Holds the five pentagon corners followed by the curve center basePoints[10]. The list is
        /// filled before the mirror scaling, so these points are not multiplied by LeftRightRatio
        /// or UpDownRation.
        /// </summary>
        public List<HVector> PentagonCornerPoints
        {
            get;
            private set;
        }

        /// <summary>
        /// Setting this rebuilds nothing; call applyParameter2BracketModel afterwards, before
        /// creating meshes.
        /// </summary>
        public BracketParameter Parameter
        {
            get;
            set;
        }

        /// <summary>
        /// Recomputes every vertex and triangle list from Parameter in a fixed order: body points,
        /// base points, pentagon subdivision, curve bending, side strip, then mirror scaling. The
        /// side strip reads the already bent curve. The mirror step comes last so that all lists
        /// are scaled once and together.
        /// </summary>
        public void applyParameter2BracketModel()
        {
            // Tip and Torque are in degrees. Tip shears the body along X, giving each point X =
            // ±HWidth/2 + Z*tan(tip) plus any wing offset; with Tip=10 and Z=-0.25, X shifts by
            // -0.25*0.176, about -0.044.
            double tipAngle = Parameter.Tip / 180d * Math.PI;
            // Torque is negated and then used as the slope of the base plane Y = -Slot2Base +
            // Z*tan(torqueAngle) along Z.
            double torqueAngle = -Parameter.Torque / 180d * Math.PI;
            // Points 0-3 form the rectangle at Y=0, with half extents HWidth/2 in X and
            // SlotWidth/2 in Z. Points 4-7 repeat them at Y = HHeight - Slot2Base. createBracket
            // uses these eight for the slot floor and its two walls.
            bracketPoints[0] = new HVector(-1 * (Parameter.HWidth / 2) - Parameter.SlotWidth / 2 * Math.Tan(tipAngle), 0d, -Parameter.SlotWidth / 2, 1d);
            bracketPoints[1] = new HVector(1 * (Parameter.HWidth / 2) - Parameter.SlotWidth / 2 * Math.Tan(tipAngle), 0d, -Parameter.SlotWidth / 2, 1d);
            bracketPoints[2] = new HVector(1 * (Parameter.HWidth / 2) + Parameter.SlotWidth / 2 * Math.Tan(tipAngle), 0d, Parameter.SlotWidth / 2, 1d);
            bracketPoints[3] = new HVector(-1 * (Parameter.HWidth / 2) + Parameter.SlotWidth / 2 * Math.Tan(tipAngle), 0d, Parameter.SlotWidth / 2, 1d);
            bracketPoints[4] = new HVector(-1 * (Parameter.HWidth / 2) - Parameter.SlotWidth / 2 * Math.Tan(tipAngle), Parameter.HHeight - Parameter.Slot2Base, -Parameter.SlotWidth / 2, 1d);
            bracketPoints[5] = new HVector(1 * (Parameter.HWidth / 2) - Parameter.SlotWidth / 2 * Math.Tan(tipAngle), Parameter.HHeight - Parameter.Slot2Base, -Parameter.SlotWidth / 2, 1d);
            bracketPoints[6] = new HVector(1 * (Parameter.HWidth / 2) + Parameter.SlotWidth / 2 * Math.Tan(tipAngle), Parameter.HHeight - Parameter.Slot2Base, Parameter.SlotWidth / 2, 1d);
            bracketPoints[7] = new HVector(-1 * (Parameter.HWidth / 2) + Parameter.SlotWidth / 2 * Math.Tan(tipAngle), Parameter.HHeight - Parameter.Slot2Base, Parameter.SlotWidth / 2, 1d);

            // Points 8-19 all lie at the height of point 4, in four groups of three, one per
            // corner in X and Z. Each group has an outer corner at Z = ±HLength/2, that corner
            // shifted by WingWidth toward the other side in X, and a point at Z =
            // ±HBracketBaseWidth/2 with the same WingWidth shift.
            bracketPoints[8] = new HVector(-1 * (Parameter.HWidth / 2) - Parameter.HLength / 2 * Math.Tan(tipAngle), bracketPoints[4].Y, -Parameter.HLength / 2, 1d);
            bracketPoints[9] = new HVector(bracketPoints[8].X + Parameter.WingWidth, bracketPoints[4].Y, -Parameter.HLength / 2, 1d);
            bracketPoints[10] = new HVector(-1 * (Parameter.HWidth / 2) - Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle) + Parameter.WingWidth, bracketPoints[4].Y, -Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[11] = new HVector(1 * (Parameter.HWidth / 2) - Parameter.HLength / 2 * Math.Tan(tipAngle), bracketPoints[4].Y, -Parameter.HLength / 2, 1d);
            bracketPoints[12] = new HVector(bracketPoints[11].X - Parameter.WingWidth, bracketPoints[4].Y, -Parameter.HLength / 2, 1d);
            bracketPoints[13] = new HVector(1 * (Parameter.HWidth / 2) - Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle) - Parameter.WingWidth, bracketPoints[4].Y, -Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[14] = new HVector(1 * (Parameter.HWidth / 2) + Parameter.HLength / 2 * Math.Tan(tipAngle), bracketPoints[4].Y, Parameter.HLength / 2, 1d);
            bracketPoints[15] = new HVector(bracketPoints[14].X - Parameter.WingWidth, bracketPoints[4].Y, Parameter.HLength / 2, 1d);
            bracketPoints[16] = new HVector(1 * (Parameter.HWidth / 2) + Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle) - Parameter.WingWidth, bracketPoints[4].Y, Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[17] = new HVector(-1 * (Parameter.HWidth / 2) + Parameter.HLength / 2 * Math.Tan(tipAngle), bracketPoints[4].Y, Parameter.HLength / 2, 1d);
            bracketPoints[18] = new HVector(bracketPoints[17].X + Parameter.WingWidth, bracketPoints[4].Y, Parameter.HLength / 2, 1d);
            bracketPoints[19] = new HVector(-1 * (Parameter.HWidth / 2) + Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle) + Parameter.WingWidth, bracketPoints[4].Y, Parameter.HBracketBaseWidth / 2, 1d);

            // Points 20-35 lie WingHeight lower, in groups of four. The first two of each group
            // sit under the outer corner pair, and the other two are moved WingLength along Z
            // toward Z=0, with their X re-sheared for that new Z.
            bracketPoints[20] = new HVector(bracketPoints[8].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[8].Z, 1d);
            bracketPoints[21] = new HVector(bracketPoints[9].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[9].Z, 1d);
            // Index 23 is set before 22 because 22 takes its X from point 23; the same holds for
            // 27/26, 31/30 and 35/34.
            bracketPoints[23] = new HVector(-1 * (Parameter.HWidth / 2) - (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[20].Z + Parameter.WingLength, 1d);
            bracketPoints[22] = new HVector(bracketPoints[23].X + Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[21].Z + Parameter.WingLength, 1d);

            bracketPoints[24] = new HVector(bracketPoints[11].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[11].Z, 1d);
            bracketPoints[25] = new HVector(bracketPoints[12].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[12].Z, 1d);
            bracketPoints[27] = new HVector(1 * (Parameter.HWidth / 2) - (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[24].Z + Parameter.WingLength, 1d);
            bracketPoints[26] = new HVector(bracketPoints[27].X - Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[25].Z + Parameter.WingLength, 1d);

            bracketPoints[28] = new HVector(bracketPoints[14].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[14].Z, 1d);
            bracketPoints[29] = new HVector(bracketPoints[15].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[15].Z, 1d);
            bracketPoints[31] = new HVector(1 * (Parameter.HWidth / 2) + (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[28].Z - Parameter.WingLength, 1d);
            bracketPoints[30] = new HVector(bracketPoints[31].X - Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[29].Z - Parameter.WingLength, 1d);

            bracketPoints[32] = new HVector(bracketPoints[17].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[17].Z, 1d);
            bracketPoints[33] = new HVector(bracketPoints[18].X, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[18].Z, 1d);
            bracketPoints[35] = new HVector(-1 * (Parameter.HWidth / 2) + (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[32].Z - Parameter.WingLength, 1d);
            bracketPoints[34] = new HVector(bracketPoints[35].X + Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingHeight, bracketPoints[33].Z - Parameter.WingLength, 1d);

            // Points 36-51 lie WingNeck below point 4. For each corner there is a point at Z =
            // ±HBracketBaseWidth/2, one at Z = ±(HLength/2 - WingLength), and each of these
            // shifted by WingWidth in X. Points 36, 40, 44 and 48 are the outer corners reused for
            // the footprint below.
            bracketPoints[36] = new HVector(-1 * (Parameter.HWidth / 2) - Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, -Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[37] = new HVector(-1 * (Parameter.HWidth / 2) - (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, -Parameter.HLength / 2 + Parameter.WingLength, 1d);
            bracketPoints[38] = new HVector(bracketPoints[37].X + Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[37].Z, 1d);
            bracketPoints[39] = new HVector(bracketPoints[36].X + Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[36].Z, 1d);

            bracketPoints[40] = new HVector(1 * (Parameter.HWidth / 2) - Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, -Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[41] = new HVector(1 * (Parameter.HWidth / 2) - (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, -Parameter.HLength / 2 + Parameter.WingLength, 1d);
            bracketPoints[42] = new HVector(bracketPoints[41].X - Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[41].Z, 1d);
            bracketPoints[43] = new HVector(bracketPoints[40].X - Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[40].Z, 1d);

            bracketPoints[44] = new HVector(1 * (Parameter.HWidth / 2) + Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[45] = new HVector(1 * (Parameter.HWidth / 2) + (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, Parameter.HLength / 2 - Parameter.WingLength, 1d);
            bracketPoints[46] = new HVector(bracketPoints[45].X - Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[45].Z, 1d);
            bracketPoints[47] = new HVector(bracketPoints[44].X - Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[44].Z, 1d);

            bracketPoints[48] = new HVector(-1 * (Parameter.HWidth / 2) + Parameter.HBracketBaseWidth / 2 * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, Parameter.HBracketBaseWidth / 2, 1d);
            bracketPoints[49] = new HVector(-1 * (Parameter.HWidth / 2) + (Parameter.HLength / 2 - Parameter.WingLength) * Math.Tan(tipAngle), bracketPoints[4].Y - Parameter.WingNeck, Parameter.HLength / 2 - Parameter.WingLength, 1d);
            bracketPoints[50] = new HVector(bracketPoints[49].X + Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[49].Z, 1d);
            bracketPoints[51] = new HVector(bracketPoints[48].X + Parameter.WingWidth, bracketPoints[4].Y - Parameter.WingNeck, bracketPoints[48].Z, 1d);

            // Points 52-55 are points 36, 40, 44 and 48 dropped onto the base plane. Example:
            // Torque=15 gives torqueAngle = -15 degrees, tan about -0.268. With
            // HBracketBaseWidth=3, point 52 at Z=-1.5 gets Y = -Slot2Base + 0.402, and point 54 at
            // Z=+1.5 gets Y = -Slot2Base - 0.402.
            bracketPoints[52] = new HVector(bracketPoints[36].X, -Parameter.Slot2Base - Parameter.HBracketBaseWidth / 2 * Math.Tan(torqueAngle), bracketPoints[36].Z, 1d);
            bracketPoints[53] = new HVector(bracketPoints[40].X, bracketPoints[52].Y, bracketPoints[40].Z, 1d);
            bracketPoints[54] = new HVector(bracketPoints[44].X, -Parameter.Slot2Base + Parameter.HBracketBaseWidth / 2 * Math.Tan(torqueAngle), bracketPoints[44].Z, 1d);
            bracketPoints[55] = new HVector(bracketPoints[48].X, bracketPoints[54].Y, bracketPoints[48].Z, 1d);


            // Sets up the base pentagon, all on the base plane. basePoints[0] is the tip at X=0, Z
            // = -|BLength*BasehBracketRatio|; points 1 and 4 sit at X = ±BWidth/2, and points 2
            // and 3 at X = ±(BWidth/2 - PentagonSideWidth2) on the far side. Example: BLength=4,
            // ratio 0.5 and PentagonSideWidth1=0.5 give Z=-2 for the tip, -1.5 for points 1/4 and
            // +2 for points 2/3, so the pentagon spans exactly BLength in Z.
            double z = Math.Abs(-(Parameter.BLength * Parameter.BasehBracketRatio));
            basePoints[0] = new HVector(0, -Parameter.Slot2Base - z * Math.Tan(torqueAngle), -z, 1);
            z = Math.Abs(basePoints[0].Z) - Parameter.PentagonSideWidth1;
            basePoints[1] = new HVector(Parameter.BWidth / 2, -Parameter.Slot2Base - z * Math.Tan(torqueAngle), -z, 1);
            z = Parameter.BLength - Math.Abs(basePoints[0].Z);
            basePoints[2] = new HVector(Parameter.BWidth / 2 - Parameter.PentagonSideWidth2, -Parameter.Slot2Base + z * Math.Tan(torqueAngle), z, 1);
            basePoints[3] = new HVector(-basePoints[2].X, basePoints[2].Y, basePoints[2].Z, 1);
            basePoints[4] = new HVector(-basePoints[1].X, basePoints[1].Y, basePoints[1].Z, 1);
            // Points 5-9 copy 0-4 lowered by BThick*10. buildPentagonCurve later replaces the Y of
            // every subdivided vertex, and buildPentagonSide compares against these points only in
            // X and Z. Their Y still enters the 3D edge lengths that segPentagonTriangle measures.
            basePoints[5] = new HVector(basePoints[0].X, basePoints[0].Y - Parameter.BThick * 10, basePoints[0].Z, 1);
            basePoints[6] = new HVector(basePoints[1].X, basePoints[1].Y - Parameter.BThick * 10, basePoints[1].Z, 1);
            basePoints[7] = new HVector(basePoints[2].X, basePoints[2].Y - Parameter.BThick * 10, basePoints[2].Z, 1);
            basePoints[8] = new HVector(basePoints[3].X, basePoints[3].Y - Parameter.BThick * 10, basePoints[3].Z, 1);
            basePoints[9] = new HVector(basePoints[4].X, basePoints[4].Y - Parameter.BThick * 10, basePoints[4].Z, 1);

            // Center of the curved face: at X=0, Z=0 the parabola in buildPentagonCurve gives
            // exactly this Y.
            basePoints[10] = new HVector(0, -(Parameter.Slot2Base + Parameter.BThick - Parameter.BDepth), 0, 1);
            // The corner list is rebuilt on each call. Adding the BThick*10 offset back to points
            // 5-9 brings them to the heights of basePoints[0]-[4].
            PentagonCornerPoints.Clear();
            PentagonCornerPoints.Add(basePoints[5] + new HVector(0, Parameter.BThick * 10, 0, 1));
            PentagonCornerPoints.Add(basePoints[6] + new HVector(0, Parameter.BThick * 10, 0, 1));
            PentagonCornerPoints.Add(basePoints[7] + new HVector(0, Parameter.BThick * 10, 0, 1));
            PentagonCornerPoints.Add(basePoints[8] + new HVector(0, Parameter.BThick * 10, 0, 1));
            PentagonCornerPoints.Add(basePoints[9] + new HVector(0, Parameter.BThick * 10, 0, 1));
            PentagonCornerPoints.Add(basePoints[10]);

            // segPentagonTriangle only appends, so the old triangles must be cleared first, or a
            // second call would double the list.
            pentagonCurve.Clear();

            // Any triangle edge with a 3D length above 0.5 gets halved; a smaller value gives
            // more, smaller triangles.
            double threshold = 0.5;
            // These three triangles fan the pentagon 5-9 from corners 5 and 7. Subdivision only
            // adds midpoints, so all five corners stay vertices of pentagonCurve, which
            // buildPentagonSide relies on.
            segPentagonTriangle(basePoints[8], basePoints[9], basePoints[5], threshold);
            segPentagonTriangle(basePoints[8], basePoints[5], basePoints[7], threshold);
            segPentagonTriangle(basePoints[7], basePoints[5], basePoints[6], threshold);
            buildPentagonCurve();

            // Must follow buildPentagonCurve, because the side strip uses the bent curve vertices
            // as one of its edges.
            buildPentagonSide();

            //mirror build
            for (int j = 0; j < bracketPoints.Count; j++)
            {
                // Mirror step: X is multiplied by LeftRightRatio and Z by UpDownRation, while Y is
                // left alone. All 56 body points were just recomputed, so repeated calls do not
                // compound the scaling on them.
                bracketPoints[j] = new HVector(bracketPoints[j].X * Parameter.LeftRightRatio, bracketPoints[j].Y, bracketPoints[j].Z * Parameter.UpDownRation, 1);
            }

            for (int j = 0; j < basePoints.Count; j++)
            {
                basePoints[j] = new HVector(basePoints[j].X * Parameter.LeftRightRatio, basePoints[j].Y, basePoints[j].Z * Parameter.UpDownRation, 1);
            }

            for (int j = 0; j < pentagonCurve.Count; j++)
            {
                for (int m = 0; m < 3; m++)
                {
                    // The triangle lists are scaled separately. The loops above replace list
                    // entries with new vectors, so corners stored inside triangles are not changed
                    // by them.
                    pentagonCurve[j][m] = new HVector(pentagonCurve[j][m].X * Parameter.LeftRightRatio, pentagonCurve[j][m].Y, pentagonCurve[j][m].Z * Parameter.UpDownRation, 1);
                }
            }

            for (int j = 0; j < pentagonSide.Count; j++)
            {
                for (int m = 0; m < 3; m++)
                {
                    pentagonSide[j][m] = new HVector(pentagonSide[j][m].X * Parameter.LeftRightRatio, pentagonSide[j][m].Y, pentagonSide[j][m].Z * Parameter.UpDownRation, 1);
                }
            }
        }

        /// <summary>
        /// Builds the wall between the curved pentagon and the flat outline basePoints[0]-[4]. For
        /// each of the five edges it collects the curve vertices lying on that edge in XZ, removes
        /// duplicates and orders them from the edge's start corner. It then joins each consecutive
        /// pair to the matching flat point with two triangles and closes the edge with two more at
        /// its end corner.
        /// </summary>
        private void buildPentagonSide()
        {
            pentagonSide.Clear();
            //find points
            List<List<HVector>> pentagonSideCrossPoints = new List<List<HVector>>();
            // Slope dZ/dX of the current outline edge in the XZ plane.
            double deltaK = 0;
            double k2 = 0;

            for (int i = 0; i < 5; i++)
            {
                pentagonSideCrossPoints.Add(new List<HVector>());
                // Edge i runs from basePoints[i+5] to basePoints[(i+1)%5+5]; the modulo wraps edge
                // 4 back to corner 5.
                deltaK = (basePoints[(i + 1) % 5 + 5].Z - basePoints[i + 5].Z) / (basePoints[(i + 1) % 5 + 5].X - basePoints[i + 5].X);

                for (int j = 0; j < pentagonCurve.Count; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // A vertex on the start corner goes to the front, so index 0 is the point
                        // that distances are measured from; testing this first also avoids a 0/0
                        // slope. A vertex on the end corner is skipped, because it becomes index 0
                        // of the next edge's list.
                        if (checkSidePointWithoutYEqual(pentagonCurve[j][k], basePoints[i + 5]))
                        {
                            pentagonSideCrossPoints[i].Insert(0, pentagonCurve[j][k]);
                        }
                        else
                            if (!checkSidePointWithoutYEqual(pentagonCurve[j][k], basePoints[(i + 1) % 5 + 5]))
                            {
                                // Other vertices count as on the edge when their slope from the
                                // start corner matches deltaK within 1e-3. Example: an edge from
                                // (0,-2) to (2,-1.5) in XZ has deltaK 0.25, and a vertex at
                                // (1,-1.75) gives k2 = 0.25 and is kept.
                                k2 = (pentagonCurve[j][k].Z - basePoints[i + 5].Z) / (pentagonCurve[j][k].X - basePoints[i + 5].X);
                                if (Math.Abs(deltaK - k2) < 1e-3)
                                {
                                    pentagonSideCrossPoints[i].Add(pentagonCurve[j][k]);
                                }
                            }
                    }
                }
            }

            //remove repeat points
            for (int i = 0; i < pentagonSideCrossPoints.Count; i++)
            {
                // Adjacent triangles share vertices, so each edge point was found several times.
                // For each j, later equal entries are removed scanning backward, so removals do
                // not shift unvisited indices. Index 0 is never removed, so the start corner stays
                // first.
                for (int j = 0; j < pentagonSideCrossPoints[i].Count; j++)
                {
                    for (int k = pentagonSideCrossPoints[i].Count - 1; k > j; k--)
                    {
                        if (checkSidePointEqual(pentagonSideCrossPoints[i][j], pentagonSideCrossPoints[i][k]))
                        {
                            pentagonSideCrossPoints[i].RemoveAt(k);
                        }
                    }

                }
            }

            //sort by length
            for (int i = 0; i < pentagonSideCrossPoints.Count; i++)
            {
                // Orders entries 1..n by XZ distance from entry 0, swapping whenever an earlier
                // slot is farther. Example with distances [0, 1.0, 0.5, 0.25]: j=1 gives [0, 0.25,
                // 1.0, 0.5], and j=2 gives [0, 0.25, 0.5, 1.0].
                for (int j = 1; j < pentagonSideCrossPoints[i].Count; j++)
                {
                    for (int k = j; k < pentagonSideCrossPoints[i].Count; k++)
                    {
                        if (calculate2Point2LengthWithoutY(pentagonSideCrossPoints[i][0], pentagonSideCrossPoints[i][j]) >
                            calculate2Point2LengthWithoutY(pentagonSideCrossPoints[i][0], pentagonSideCrossPoints[i][k]))
                        {
                            HVector tempPoint = pentagonSideCrossPoints[i][j];
                            pentagonSideCrossPoints[i][j] = pentagonSideCrossPoints[i][k];
                            pentagonSideCrossPoints[i][k] = tempPoint;
                        }
                    }
                }
            }

            //each connects two points
            HVector point = new HVector();
            Triangle triangle;
            for (int i = 0; i < pentagonSideCrossPoints.Count; i++)
            {
                for (int j = 0; j < pentagonSideCrossPoints[i].Count - 1; j++)
                {
                    // Maps a curve point onto the flat edge basePoints[i] to basePoints[(i+1)%5]
                    // at the same fraction of the edge's XZ length. Example: an edge of XZ length
                    // 2 and a point 0.5 from the start corner give fraction 0.25. basePoints[i]
                    // and basePoints[i+5] share X and Z, so the mapped point has the curve point's
                    // X and Z and differs only in Y.
                    point = basePoints[i] + (basePoints[(i + 1) % 5] - basePoints[i]) * calculate2Point2LengthWithoutY(basePoints[i + 5], pentagonSideCrossPoints[i][j]) / calculate2Point2LengthWithoutY(basePoints[i + 5], basePoints[(i + 1) % 5 + 5]);
                    // Each segment between consecutive curve points becomes a quad of two
                    // triangles: (curve j, flat j, curve j+1) and (flat j, flat j+1, curve j+1).
                    // The second triangle recomputes flat j with the same expression as point.
                    triangle = new Triangle(pentagonSideCrossPoints[i][j], point, pentagonSideCrossPoints[i][j + 1]);
                    pentagonSide.Add(triangle);
                    triangle = new Triangle(
                        basePoints[i] + (basePoints[(i + 1) % 5] - basePoints[i]) * calculate2Point2LengthWithoutY(basePoints[i + 5], pentagonSideCrossPoints[i][j]) / calculate2Point2LengthWithoutY(basePoints[i + 5], basePoints[(i + 1) % 5 + 5]),
                        basePoints[i] + (basePoints[(i + 1) % 5] - basePoints[i]) * calculate2Point2LengthWithoutY(basePoints[i + 5], pentagonSideCrossPoints[i][j + 1]) / calculate2Point2LengthWithoutY(basePoints[i + 5], basePoints[(i + 1) % 5 + 5]),
                        pentagonSideCrossPoints[i][j + 1]);
                    pentagonSide.Add(triangle);
                }

                // Closes the edge by joining the last curve point on edge i to the next edge's
                // entry 0, which is the shared end corner, and to the flat corner
                // basePoints[(i+1)%5]. This reads entry 0 of every list, which exists because
                // every corner stays a vertex of pentagonCurve.
                triangle = new Triangle(pentagonSideCrossPoints[i][pentagonSideCrossPoints[i].Count - 1],
                    basePoints[i] + (basePoints[(i + 1) % 5] - basePoints[i]) * calculate2Point2LengthWithoutY(basePoints[i + 5], pentagonSideCrossPoints[i][pentagonSideCrossPoints[i].Count - 1]) / calculate2Point2LengthWithoutY(basePoints[i + 5], basePoints[(i + 1) % 5 + 5]),
                    pentagonSideCrossPoints[(i + 1) % 5][0]);
                pentagonSide.Add(triangle);

                triangle = new Triangle(
                    basePoints[i] + (basePoints[(i + 1) % 5] - basePoints[i]) * calculate2Point2LengthWithoutY(basePoints[i + 5], pentagonSideCrossPoints[i][pentagonSideCrossPoints[i].Count - 1]) / calculate2Point2LengthWithoutY(basePoints[i + 5], basePoints[(i + 1) % 5 + 5]),
                    basePoints[(i + 1) % 5],
                    pentagonSideCrossPoints[(i + 1) % 5][0]);
                pentagonSide.Add(triangle);
            }
        }

        /// <summary>
        /// Lifts every subdivided vertex onto a parabolic surface, Y = -4*X^2*BDepth/BWidth^2 -
        /// (Slot2Base + BThick - BDepth), then tilts it by Z*tan(torqueAngle) like the base plane;
        /// X and Z are kept. Example: BWidth=4, BDepth=0.2, Slot2Base=1 and BThick=0.5 give Y =
        /// -1.3 at X=0 and -1.5 at X=±2. The outer sides thus lie BDepth below the center and, at
        /// Z=0, BThick below the base plane.
        /// </summary>
        private void buildPentagonCurve()
        {
            double torqueAngle = -Parameter.Torque * Math.PI / 180;
            for (int i = 0; i < pentagonCurve.Count; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // A vertex shared by several triangles is recomputed once per triangle from
                    // the same X and Z, so every copy lands on the same Y.
                    double y = -4 * pentagonCurve[i][j].X * pentagonCurve[i][j].X * Parameter.BDepth / (Parameter.BWidth * Parameter.BWidth) - (Parameter.Slot2Base + Parameter.BThick - Parameter.BDepth);

                    pentagonCurve[i][j] = new HVector(
                        pentagonCurve[i][j].X,
                        y + pentagonCurve[i][j].Z * Math.Tan(torqueAngle),
                        pentagonCurve[i][j].Z, 1);
                }
            }
        }

        /// <summary>
        /// Recursively splits a triangle at the midpoint of its longest edge until no edge exceeds
        /// threshold, then appends it to pentagonCurve. Example: edges of 1.2, 0.9 and 0.8 with
        /// threshold 0.5 first halve the 1.2 edge into two triangles sharing the new midpoint, and
        /// recursion continues on each.
        /// </summary>
        private void segPentagonTriangle(HVector point1, HVector point2, HVector point3, double threshold)
        {
            double length1 = (point1 - point2).Length;
            double length2 = (point2 - point3).Length;
            double length3 = (point3 - point1).Length;

            // On equal lengths the earlier branch wins because every test uses >=, so each step
            // splits exactly one edge. A triangle with every edge at or below threshold falls
            // through to the else.
            if (length1 > threshold && length1 >= length2 && length1 >= length3)
            {
                HVector point4 = new HVector((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2, (point1.Z + point2.Z) / 2, 1);
                // Both halves keep the cyclic order of point1, point2, point3, so the winding of
                // the input triangle carries into every leaf.
                segPentagonTriangle(point1, point4, point3, threshold);
                segPentagonTriangle(point4, point2, point3, threshold);
            }
            else if (length2 > threshold && length2 >= length1 && length2 >= length3)
            {
                HVector point4 = new HVector((point2.X + point3.X) / 2, (point2.Y + point3.Y) / 2, (point2.Z + point3.Z) / 2, 1);

                segPentagonTriangle(point2, point4, point1, threshold);
                segPentagonTriangle(point4, point3, point1, threshold);
            }
            else if (length3 > threshold && length3 >= length1 && length3 >= length2)
            {
                HVector point4 = new HVector((point3.X + point1.X) / 2, (point3.Y + point1.Y) / 2, (point3.Z + point1.Z) / 2, 1);
                segPentagonTriangle(point3, point4, point2, threshold);
                segPentagonTriangle(point4, point1, point2, threshold);
            }
            else
            {
                Triangle triangle = new Triangle(point1, point2, point3);
                pentagonCurve.Add(triangle);
            }
        }

        /// <summary>
        /// Builds the closed bracket mesh from the current vertex lists. It adds the slot, wing and
        /// body faces from bracketPoints, then the flat ring between the body footprint and the
        /// pentagon outline, then every curve and side triangle. The result is stored in
        /// bracketIMesh, replacing any earlier one, and returned.
        /// </summary>
        public IMesh createBracket()
        {
            BoundingBox box = new BoundingBox();


            List<HVector> pts = new List<HVector>();
            // The mesh is created from this fixed cube from -1.5 to 1.5 on every axis, whatever
            // the bracket parameters are.
            pts.Add(new HVector(-1.5, -1.5, -1.5, 1));
            pts.Add(new HVector(-1.5, 1.5, -1.5, 1));
            pts.Add(new HVector(1.5, 1.5, -1.5, 1));
            pts.Add(new HVector(1.5, -1.5, -1.5, 1));
            pts.Add(new HVector(-1.5, -1.5, 1.5, 1));
            pts.Add(new HVector(-1.5, 1.5, 1.5, 1));
            pts.Add(new HVector(1.5, 1.5, 1.5, 1));
            pts.Add(new HVector(1.5, -1.5, 1.5, 1));
            for (int i = 0; i < 8; i++)
            {
                box.AddPoint(pts[i]);
            }

            //create mesh faces
            bracketIMesh = MeshFactory.MakeMesh(box, 0f);
            // Convert.ToInt32 rounds the sum to the nearest integer. With ratios of ±1, (-1, 1) or
            // (1, -1) gives 0, one reflection, and addTriangle2Bracket reverses the vertex order.
            // (1, 1) gives 2 and (-1, -1) gives -2, and the order is kept.
            int mirrorIndex = Convert.ToInt32(Parameter.LeftRightRatio + Parameter.UpDownRation);


            // Slot floor on points 0-3, then the two slot walls at Z = ±SlotWidth/2 reaching up to
            // points 4-7.
            addTriangle2Bracket(mirrorIndex, bracketPoints[3], bracketPoints[1], bracketPoints[0]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[3], bracketPoints[2], bracketPoints[1]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[0], bracketPoints[1], bracketPoints[5]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[5], bracketPoints[4], bracketPoints[0]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[3], bracketPoints[6], bracketPoints[2]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[3], bracketPoints[7], bracketPoints[6]);

            //add wing
            addTriangle2Bracket(mirrorIndex, bracketPoints[4], bracketPoints[9], bracketPoints[8]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[4], bracketPoints[10], bracketPoints[9]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[4], bracketPoints[5], bracketPoints[10]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[5], bracketPoints[11], bracketPoints[13]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[10], bracketPoints[5], bracketPoints[13]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[13], bracketPoints[11], bracketPoints[12]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[7], bracketPoints[17], bracketPoints[18]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[18], bracketPoints[19], bracketPoints[7]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[7], bracketPoints[19], bracketPoints[16]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[7], bracketPoints[16], bracketPoints[6]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[6], bracketPoints[16], bracketPoints[14]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[15], bracketPoints[14], bracketPoints[16]);

            // Each of these four groups uses one corner's top points from 8-19 and its four points
            // from 20-35.
            addTriangle2Bracket(mirrorIndex, bracketPoints[8], bracketPoints[9], bracketPoints[21]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[20], bracketPoints[8], bracketPoints[21]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[21], bracketPoints[22], bracketPoints[23]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[20], bracketPoints[21], bracketPoints[23]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[24], bracketPoints[25], bracketPoints[12]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[24], bracketPoints[12], bracketPoints[11]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[24], bracketPoints[26], bracketPoints[25]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[26], bracketPoints[24], bracketPoints[27]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[14], bracketPoints[15], bracketPoints[28]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[15], bracketPoints[29], bracketPoints[28]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[28], bracketPoints[29], bracketPoints[31]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[29], bracketPoints[30], bracketPoints[31]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[18], bracketPoints[17], bracketPoints[33]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[17], bracketPoints[32], bracketPoints[33]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[32], bracketPoints[34], bracketPoints[33]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[32], bracketPoints[35], bracketPoints[34]);

            // Each group of four triangles connects one corner's points from 20-35 with its neck
            // points from 36-51.
            addTriangle2Bracket(mirrorIndex, bracketPoints[23], bracketPoints[22], bracketPoints[37]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[22], bracketPoints[38], bracketPoints[37]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[37], bracketPoints[38], bracketPoints[39]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[36], bracketPoints[37], bracketPoints[39]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[27], bracketPoints[41], bracketPoints[42]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[26], bracketPoints[27], bracketPoints[42]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[40], bracketPoints[42], bracketPoints[41]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[40], bracketPoints[43], bracketPoints[42]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[46], bracketPoints[45], bracketPoints[31]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[46], bracketPoints[31], bracketPoints[30]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[44], bracketPoints[45], bracketPoints[46]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[44], bracketPoints[46], bracketPoints[47]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[34], bracketPoints[35], bracketPoints[49]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[34], bracketPoints[49], bracketPoints[50]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[48], bracketPoints[50], bracketPoints[49]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[48], bracketPoints[51], bracketPoints[50]);

            // The remaining body faces close the gaps between the top outline, the wing points,
            // the neck ring and the bottom corners 52-55.
            addTriangle2Bracket(mirrorIndex, bracketPoints[9], bracketPoints[22], bracketPoints[21]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[9], bracketPoints[38], bracketPoints[22]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[38], bracketPoints[9], bracketPoints[10]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[10], bracketPoints[39], bracketPoints[38]);

            addTriangle2Bracket(mirrorIndex, bracketPoints[43], bracketPoints[13], bracketPoints[42]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[42], bracketPoints[13], bracketPoints[12]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[42], bracketPoints[12], bracketPoints[25]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[25], bracketPoints[26], bracketPoints[42]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[10], bracketPoints[13], bracketPoints[43]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[10], bracketPoints[43], bracketPoints[39]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[29], bracketPoints[46], bracketPoints[30]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[46], bracketPoints[29], bracketPoints[15]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[15], bracketPoints[16], bracketPoints[46]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[46], bracketPoints[16], bracketPoints[47]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[33], bracketPoints[34], bracketPoints[18]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[18], bracketPoints[34], bracketPoints[50]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[18], bracketPoints[50], bracketPoints[19]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[50], bracketPoints[51], bracketPoints[19]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[51], bracketPoints[47], bracketPoints[19]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[19], bracketPoints[47], bracketPoints[16]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[8], bracketPoints[20], bracketPoints[23]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[8], bracketPoints[23], bracketPoints[37]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[8], bracketPoints[37], bracketPoints[4]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[37], bracketPoints[36], bracketPoints[4]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[32], bracketPoints[49], bracketPoints[35]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[32], bracketPoints[17], bracketPoints[49]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[49], bracketPoints[17], bracketPoints[7]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[48], bracketPoints[49], bracketPoints[7]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[3], bracketPoints[48], bracketPoints[7]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[3], bracketPoints[55], bracketPoints[48]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[55], bracketPoints[3], bracketPoints[0]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[55], bracketPoints[0], bracketPoints[52]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[52], bracketPoints[0], bracketPoints[36]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[0], bracketPoints[4], bracketPoints[36]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[24], bracketPoints[11], bracketPoints[27]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[27], bracketPoints[11], bracketPoints[41]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[40], bracketPoints[41], bracketPoints[11]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[40], bracketPoints[11], bracketPoints[5]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[28], bracketPoints[31], bracketPoints[45]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[28], bracketPoints[45], bracketPoints[14]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[14], bracketPoints[45], bracketPoints[44]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[14], bracketPoints[44], bracketPoints[6]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[2], bracketPoints[6], bracketPoints[44]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[44], bracketPoints[54], bracketPoints[2]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[1], bracketPoints[2], bracketPoints[54]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[53], bracketPoints[1], bracketPoints[54]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[53], bracketPoints[40], bracketPoints[1]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[1], bracketPoints[40], bracketPoints[5]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[52], bracketPoints[36], bracketPoints[39]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[52], bracketPoints[39], bracketPoints[53]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[39], bracketPoints[43], bracketPoints[53]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[53], bracketPoints[43], bracketPoints[40]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[39], bracketPoints[13], bracketPoints[43]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[39], bracketPoints[10], bracketPoints[13]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[48], bracketPoints[55], bracketPoints[51]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[51], bracketPoints[55], bracketPoints[54]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[51], bracketPoints[54], bracketPoints[47]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[47], bracketPoints[54], bracketPoints[44]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[19], bracketPoints[51], bracketPoints[47]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[47], bracketPoints[16], bracketPoints[19]);

            // Ring between the body footprint 52-55 and the pentagon outline basePoints[0]-[4].
            // All these vertices were placed on the same base plane before mirroring, so the ring
            // is flat.
            addTriangle2Bracket(mirrorIndex, basePoints[3], bracketPoints[55], basePoints[4]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[55], bracketPoints[52], basePoints[4]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[52], basePoints[0], basePoints[4]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[52], bracketPoints[53], basePoints[0]);
            addTriangle2Bracket(mirrorIndex, bracketPoints[53], basePoints[1], basePoints[0]);

            addTriangle2Bracket(mirrorIndex, basePoints[1], bracketPoints[53], bracketPoints[54]);
            addTriangle2Bracket(mirrorIndex, basePoints[2], basePoints[1], bracketPoints[54]);
            addTriangle2Bracket(mirrorIndex, basePoints[2], bracketPoints[54], bracketPoints[55]);
            addTriangle2Bracket(mirrorIndex, basePoints[3], basePoints[2], bracketPoints[55]);

            // Curve triangles keep the order segPentagonTriangle gave them and pass through the
            // same winding rule as the body.
            for (int i = 0; i < pentagonCurve.Count; i++)
            {
                addTriangle2Bracket(mirrorIndex, pentagonCurve[i][0], pentagonCurve[i][1], pentagonCurve[i][2]);
            }


            // Side wall triangles go in last, with the same winding rule.
            for (int i = 0; i < pentagonSide.Count; i++)
            {
                addTriangle2Bracket(mirrorIndex, pentagonSide[i][0], pentagonSide[i][1], pentagonSide[i][2]);
            }

            bracketIMesh.Close();

            return bracketIMesh;
        }

        /// <summary>
        /// Builds a separate mesh of only the curved base triangles. It reads
        /// bracketIMesh.ExtendBox, so createBracket must have been called on this instance first,
        /// or bracketIMesh is null.
        /// </summary>
        public IMesh createBracketFace()
        {
            int mirrorIndex = Convert.ToInt32(Parameter.LeftRightRatio + Parameter.UpDownRation);
            bracketFaceIMesh = MeshFactory.MakeMesh(bracketIMesh.ExtendBox, 0f);


            for (int i = 0; i < pentagonCurve.Count; i++)
            {
                // The winding here is the opposite of addTriangle2Bracket. With mirrorIndex 0
                // these triangles keep their stored order, which the bracket mesh reverses;
                // otherwise they are reversed, where the bracket mesh keeps the order.
                if (mirrorIndex == 0)
                    bracketFaceIMesh.AddTriangle(pentagonCurve[i][0], pentagonCurve[i][1], pentagonCurve[i][2]);
                else
                    bracketFaceIMesh.AddTriangle(pentagonCurve[i][2], pentagonCurve[i][1], pentagonCurve[i][0]);
            }

            bracketFaceIMesh.Close();

            return bracketFaceIMesh;
        }

        /// <summary>
        /// Adds one triangle to bracketIMesh, swapping the first and third vertex when mirrorIndex
        /// is 0. A single reflection from the mirror scaling reverses a triangle's orientation, and
        /// the swap reverses it back.
        /// </summary>
        private void addTriangle2Bracket(int mirrorIndex, HVector point1, HVector point2, HVector point3)
        {
            if (mirrorIndex == 0)
                bracketIMesh.AddTriangle(point3, point2, point1);
            else
                bracketIMesh.AddTriangle(point1, point2, point3);
        }

        /// <summary>
        /// Returns true when the summed absolute X, Y and Z differences are below 1e-4. Example:
        /// differences of 4e-5 on each axis add up to 1.2e-4 and compare as different, although
        /// each axis alone is within 1e-4.
        /// </summary>
        private bool checkSidePointEqual(HVector point1, HVector point2)
        {
            if (Math.Abs(point1.X - point2.X) + Math.Abs(point1.Y - point2.Y) + Math.Abs(point1.Z - point2.Z) < 1e-4)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same test ignoring Y, so points stacked vertically count as equal. buildPentagonSide
        /// uses it to find outline corners among curve vertices whose Y was replaced.
        /// </summary>
        private bool checkSidePointWithoutYEqual(HVector point1, HVector point2)
        {
            if (Math.Abs(point1.X - point2.X) + Math.Abs(point1.Z - point2.Z) < 1e-4)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Distance in the XZ plane only. Example: (0,5,0) and (3,9,4) are 5 apart.
        /// </summary>
        private double calculate2Point2LengthWithoutY(HVector point1, HVector point2)
        {
            return Math.Sqrt((point1.X - point2.X) * (point1.X - point2.X) + (point1.Z - point2.Z) * (point1.Z - point2.Z));
        }



    }
}
