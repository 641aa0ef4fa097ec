/*
 * Finds a tooth's long axis and landmark points from a triangle mesh. Import splits the label into
 * a tens digit (dim) and a ones digit (type), and rotates every vertex and normal so the given up
 * direction lands on ±Z and the front direction lands on +Y. It then keeps only vertices whose
 * normals face one side along X and that lie beyond the given position. For types up to 5, the
 * kept triangles are swept by horizontal planes from the top Z downward, and each Triangle yields
 * its crossing segment, to build a list of point sets. Process reduces those sets, or Y bands of
 * the point cloud for the molar enum values, to an axis or to convex and concave points, and also
 * finds the cusp and the two Y-extreme sides; results are mapped back with the inverse rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
namespace BrileDor.Geometry.LongAxis
{
    /// <summary>
    /// Holds one mesh triangle in the rotated frame plus its bounds, and computes where a
    /// horizontal plane Z = val cuts it.
    /// </summary>
    public class Triangle
    {
        public HVector A, B, C;
        public HVector ANormal, BNormal, CNormal;
        /// <summary>
        /// Scratch lists refilled by each GetLine call: vertices on the plane, above it and below
        /// it; afterwards line holds the cut segment's endpoints.
        /// </summary>
        public List<HVector> line = new List<HVector>();
        public List<HVector> up = new List<HVector>();
        public List<HVector> low = new List<HVector>();

        /// <summary>
        /// Set by CrossValue; maxVal and minVal are the Z extremes tested by IsCross and GetCurves,
        /// so CrossValue must run before either.
        /// </summary>
        public double maxVal, minVal, minX, minY;

        public Triangle(HVector a, HVector b, HVector c)
        {
            A = a;
            B = b;
            C = c;
        }

        public void CrossValue()
        {
            maxVal = A.Z > B.Z ? A.Z : B.Z;
            maxVal = maxVal > C.Z ? maxVal : C.Z;
            minVal = A.Z < B.Z ? A.Z : B.Z;
            minVal = minVal < C.Z ? minVal : C.Z;

            minX = A.X < B.X ? A.X : B.X;
            minX = minX < C.X ? minX : C.X;
            minY = A.Y < B.Y ? A.Y : B.Y;
            minY = minY < C.Y ? minY : C.Y;
        }

        /// <summary>
        /// True when the plane touches the triangle, endpoints included; for a Z range of [2, 5]
        /// the test passes at 2, 3.5 and 5 but not at 5.01.
        /// </summary>
        public bool IsCross(double val)
        {
            if (maxVal >= val && minVal <= val)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Exact equality decides "on the plane", so a vertex a hair off it counts as above or
        /// below; an on-plane vertex is stored with its Z forced to val.
        /// </summary>
        private void Classify(double compVal, double val, ref HVector which)
        {
            if (compVal > val)
            {
                up.Add(which);
            }
            else if (compVal == val)
            {
                var line = new HVector(which.X, which.Y, val);
                this.line.Add(line);
            }
            else
            {
                low.Add(which);
            }
        }

        /// <summary>
        /// Callers must pass a val inside [minVal, maxVal]; otherwise all three vertices land in up
        /// or in low, no branch adds a point, and line stays empty.
        /// </summary>
        public void GetLine(double val)
        {
            line.Clear();
            up.Clear();
            low.Clear();
            Classify(A.Z, val, ref A);
            Classify(B.Z, val, ref B);
            Classify(C.Z, val, ref C);
            // Two above and none on the plane leaves exactly one below, so both crossing edges end
            // at low[0]. Each point is up + (up − low)·m with m = (val − up.Z)/(up.Z − low.Z); for
            // up Z 10, low Z 0 and val 4, m = −0.6 and Z = 10 − 6 = 4.
            if (up.Count() == 2 && line.Count() == 0)
            {
                var upLow = up[0] - low[0];
                var upLow2 = up[1] - low[0];
                var m = (val - up[0].Z) / upLow.Z;
                var x = up[0].X + upLow.X * m;
                var y = up[0].Y + upLow.Y * m;
                var z = val;
                line.Add(new HVector(x, y, z));


                m = (val - up[1].Z) / upLow2.Z;
                x = up[1].X + upLow2.X * m;
                y = up[1].Y + upLow2.Y * m;
                line.Add(new HVector(x, y, z));

            }
            else if (low.Count() == 2 && line.Count() == 0)
            {
                var upLow = up[0] - low[0];
                var upLow2 = up[0] - low[1];
                var m = (val - up[0].Z) / upLow.Z;
                var x = up[0].X + upLow.X * m;
                var y = up[0].Y + upLow.Y * m;
                var z = val;
                line.Add(new HVector(x, y, z));


                m = (val - up[0].Z) / upLow2.Z;
                x = up[0].X + upLow2.X * m;
                y = up[0].Y + upLow2.Y * m;
                line.Add(new HVector(x, y, z));
            }
            else if (line.Count() == 1)
                line.Add(line[0]);
            else if (line.Count() == 2)
                Console.WriteLine("two");
            else if (line.Count() == 3)
                Console.WriteLine("three");

        }
    }
    /// <summary>
    /// Working state for one tooth: the rotation into the working frame, the filtered point cloud
    /// and triangles, the slice curves, and the landmark results.
    /// </summary>
    public class GetFeaturePoints
    {
        /// <summary>
        /// rotate maps mesh coordinates into the working frame; rotateR is its inverse and is
        /// applied to each landmark before it is stored.
        /// </summary>
        Matrix rotate;
        Matrix rotateR;

        /// <summary>
        /// Nothing clears these lists, so calling Import twice on one instance mixes both meshes'
        /// data.
        /// </summary>
        readonly List<Triangle> triangles = new List<Triangle>();
        /// <summary>
        /// One set per slicing plane, ordered from the highest plane down.
        /// </summary>
        readonly List<HashSet<HVector>> curves = new List<HashSet<HVector>>();

        /// <summary>
        /// Vertices that passed PreProcess's side filter, in the rotated frame; GetSides and Molar
        /// sort it in place.
        /// </summary>
        readonly List<HVector> pointCloud = new List<HVector>();
        /// <summary>
        /// Results in the mesh frame: sides holds the largest-Y then the smallest-Y point, and
        /// molarMesial and molarDistal each hold the convex point then the concave point.
        /// </summary>
        public HVector longAxis = new HVector();
        public HVector cusp = new HVector();
        public HVector[] sides = new HVector[2];
        public HVector[] molarMesial = new HVector[2];
        public HVector[] molarDistal = new HVector[2];

        /// <summary>
        /// For example, label 36 gives dim 3 and type 6. Rotate rewrites the helper's vertex and
        /// normal arrays in place, so PreProcess sees rotated data.
        /// </summary>
        public void Import(IMesh mesh, HVector toothDir, HVector pos, HVector upDir, int label)
        {
            VboHelper VBO = new VboHelper(mesh, 0.1);

            int dim = label / 10;
            int type = label % 10;
            Rotate(VBO, toothDir, upDir, dim);
            rotateR = rotate.GetInverse();

            PreProcess(VBO, dim, type, pos);
            Process(dim, type);
        }
        public void PreProcess(VboHelper Vbo, int dim, int type, HVector pos)
        {
            HVector sideDir;
            var disconti = new List<int>();
            // pos is rotated into the vertices' frame so the X comparison below compares like with
            // like.
            pos = MatrixXVector(rotate, pos);

            if (dim == 2 || dim == 3)
                sideDir = new HVector(-1, 0, 0);
            else
                sideDir = new HVector(1, 0, 0);

            for (int j = 0; j < Vbo.VertexArray.Count(); j++)
            {
                // A vertex is kept only if its normal faces the side direction and it lies beyond
                // pos on that side. The sign of sideDir flips the side for dim 2 and 3.
                if (Vbo.NormalArray[j].Dot(sideDir) > 0 && Vbo.VertexArray[j].X * sideDir.X > pos.X * sideDir.X)
                {
                    // disconti is indexed like VertexArray: 0 marks a kept vertex and −1 a dropped
                    // one, which lets triangles be filtered by index.
                    disconti.Add(0);
                    pointCloud.Add(Vbo.VertexArray[j]);
                }
                else
                {
                    disconti.Add(-1);
                }
            }

            // Types above 5 get only the point cloud; no triangles or curves are built, so the
            // curve-based axis methods would see no slices.
            if (type > 5) return;

            // IndexArray is read in triples, and a triangle is kept only if all three of its
            // vertices passed the filter.
            for (int i = 0; i < Vbo.IndexArray.Count();)
            {
                if (disconti[Vbo.IndexArray[i]] == -1 || disconti[Vbo.IndexArray[i + 1]] == -1 || disconti[Vbo.IndexArray[i + 2]] == -1)
                {
                    i += 3;
                    continue;
                }

                var t = new Triangle(Vbo.VertexArray[Vbo.IndexArray[i]],
                                     Vbo.VertexArray[Vbo.IndexArray[i + 1]],
                                     Vbo.VertexArray[Vbo.IndexArray[i + 2]]);
                t.CrossValue();
                triangles.Add(t);
                i += 3;
            }
            // GetCurves reads triangles[0], so at least one triangle must survive the filter.
            GetCurves();

        }
        /// <summary>
        /// The incisor and canine/premolar branches set longAxis from the slice curves, while the
        /// molar branch fills molarMesial (mode 0) and molarDistal (mode 1) from the point cloud.
        /// Cusp and sides are computed for every type, and GetSides re-sorts pointCloud after Molar
        /// has sorted it.
        /// </summary>
        public void Process(int dim, int type)
        {
            if (type == (int)DesignOnJawType.Incisor ||
                type == (int)DesignOnJawType.Second_Incisor)
            {
                Incisor();
            }
            else if (type == (int)DesignOnJawType.First_Premolar ||
                     type == (int)DesignOnJawType.Second_Premolar ||
                     type == (int)DesignOnJawType.Canine)
            {
                CanineNPremolar(dim);
            }
            else if (type == (int)DesignOnJawType.First_Molar ||
                     type == (int)DesignOnJawType.Second_Molar ||
                     type == (int)DesignOnJawType.Third_Molar)
            {
                Molar(dim, 0, 5);
                Molar(dim, 1, 5);
            }
            GetCusp(dim);
            GetSides(dim);
        }
        /// <summary>
        /// Uses only the upper-left 3×3 block of m, so any translation part is ignored; the result
        /// is a new vector.
        /// </summary>
        public HVector MatrixXVector(Matrix m, HVector v)
        {
            var t = v;
            var x = t.X * m[0, 0] + t.Y * m[0, 1] + t.Z * m[0, 2];
            var y = t.X * m[1, 0] + t.Y * m[1, 1] + t.Z * m[1, 2];
            var z = t.X * m[2, 0] + t.Y * m[2, 1] + t.Z * m[2, 2];
            return new HVector(x, y, z);
        }
        /// <summary>
        /// Builds the rotation in two steps and applies each to the helper's arrays in place. Step
        /// one turns the normalized upDir onto up with R = I + [v]× + [v]×²/(1 + s), where v =
        /// upDir × up and s = upDir · up; this divides by zero when upDir points exactly opposite
        /// to up.
        /// </summary>
        public void Rotate(VboHelper Vbo, HVector frontDir, HVector upDir, int dim, HVector? up = null, HVector? front = null)
        {
            // dim 1 and 2 send upDir to −Z, and higher dims send it to +Z; GetCusp and Molar rely
            // on this when they seek the smallest or largest Z.
            if (!up.HasValue)
            {
                if (dim <= 2)
                    up = new HVector(0, 0, -1);
                else
                    up = new HVector(0, 0, 1);
            }
            if (!front.HasValue)
                front = new HVector(0, 1, 0);

            var temp_val = Math.Sqrt(
                upDir.X * upDir.X +
                upDir.Y * upDir.Y +
                upDir.Z * upDir.Z);
            upDir /= temp_val;
            temp_val = Math.Sqrt(
                frontDir.X * frontDir.X +
                frontDir.Y * frontDir.Y +
                frontDir.Z * frontDir.Z);
            frontDir /= temp_val;

            var a = upDir;
            var b = up.Value;
            var v = a.Cross(b);
            var s = a.Dot(b);

            Matrix B = new Matrix(3, 3);
            Matrix I = new Matrix(3, 3);

            // Skew-symmetric matrix of v, so B·x equals v × x.
            B[0, 1] = -1 * v.Z;
            B[0, 2] = v.Y;
            B[1, 0] = v.Z;
            B[1, 2] = -1 * v.X;
            B[2, 0] = -1 * v.Y;
            B[2, 1] = v.X;

            I[0, 0] = 1;
            I[1, 1] = 1;
            I[2, 2] = 1;

            var m = I + B + B * B * (1 / (1 + s));
            // The front direction is carried through step one, its Z part is dropped, and it is
            // renormalized; if it was parallel to upDir its length is zero and the result is NaN.
            frontDir = MatrixXVector(m, frontDir);
            frontDir.Z = 0;
            temp_val = Math.Sqrt(
                frontDir.X * frontDir.X +
                frontDir.Y * frontDir.Y);
            frontDir /= temp_val;

            for (int i = 0; i < Vbo.VertexArray.Count(); i++)
            {
                Vbo.VertexArray[i] = MatrixXVector(m, Vbo.VertexArray[i]);
                Vbo.NormalArray[i] = MatrixXVector(m, Vbo.NormalArray[i]);
            }
            
            // Both vectors now lie in the XY plane, so v points along Z and this rotation spins
            // about Z without undoing the up alignment.
            a = frontDir;
            b = front.Value;
            v = a.Cross(b);
            s = a.Dot(b);

            B[0, 1] = -1 * v.Z;
            B[0, 2] = v.Y;
            B[1, 0] = v.Z;
            B[1, 2] = -1 * v.X;
            B[2, 0] = -1 * v.Y;
            B[2, 1] = v.X;

            var rm = I + B + B * B * (1 / (1 + s));

            for (int i = 0; i < Vbo.VertexArray.Count(); i++)
            {
                Vbo.VertexArray[i] = MatrixXVector(rm, Vbo.VertexArray[i]);
                Vbo.NormalArray[i] = MatrixXVector(rm, Vbo.NormalArray[i]);
            }
            // rm is applied after m, matching the order in which the arrays were transformed.
            rotate = rm * m;
        }
        /// <summary>
        /// Returns the point reaching farthest along upDir: smallest Z for dim 1 and 2, largest Z
        /// for dim 3 and 4. The ±1000 starting bounds assume coordinates inside that range; for any
        /// other dim, cusp is left unchanged and a default vector is returned.
        /// </summary>
        public HVector GetCusp(int dim)
        {
            double min;
            HVector vec;

            if (dim == 1 || dim == 2)
            {
                min = 1000;
                vec = new HVector();
                for (int i = 0; i < pointCloud.Count(); i++)
                {
                    var v = pointCloud[i];
                    if (v.Z < min)
                    {
                        v = pointCloud[i];
                        min = v.Z;
                        vec = pointCloud[i];
                    }
                }
                vec = MatrixXVector(rotateR, vec);
                cusp = vec;
                return vec;
            }
            else if (dim == 3 || dim == 4)
            {
                double max = -1000;
                HVector retval;
                retval = new HVector();
                for (int i = 0; i < pointCloud.Count(); i++)
                {
                    var v = pointCloud[i];
                    if (v.Z > max)
                    {
                        v = pointCloud[i];
                        max = v.Z;
                        retval = pointCloud[i];
                    }
                }
                retval = MatrixXVector(rotateR, retval);
                cusp = retval;

                return retval;

            }
            return new HVector();
        }
        /// <summary>
        /// Sorting by descending Y puts the point farthest forward along the front direction first
        /// and the farthest back last; an empty point cloud makes First throw.
        /// </summary>
        public (HVector, HVector) GetSides(int dim)
        {
            pointCloud.Sort((HVector x, HVector y) => { return -1 * x.Y.CompareTo(y.Y); });
            var a = MatrixXVector(rotateR, pointCloud.First());
            var b = MatrixXVector(rotateR, pointCloud.Last());
            sides[0] = a;
            sides[1] = b;
            return (a, b);
        }
        /// <summary>
        /// Plane sweep over triangles sorted by descending maxVal. The first plane sits 0.01 below
        /// the highest vertex and each emitted curve lowers it by 0.01, so a top of 5.00 gives
        /// planes 4.99, 4.98 and so on. tList is the active set of triangles that may still touch
        /// the plane.
        /// </summary>
        public void GetCurves()
        {
            triangles.Sort((Triangle x, Triangle y) => { return -1 * x.maxVal.CompareTo(y.maxVal); });

            double threshold = 0.01;
            var val = triangles[0].maxVal - threshold;

            var tList = new LinkedList<Triangle>();
            int i = 0;
            List<Triangle> removeList = new List<Triangle>();
            while (i < triangles.Count())
            {
                if (triangles[i].IsCross(val))
                {
                    tList.AddLast(triangles[i]);
                    i++;
                }
                else if (triangles[i].maxVal < val)
                {
                    // The set drops points that repeat under HVector's equality, such as an
                    // on-plane vertex shared by neighbouring triangles.
                    var HS = new HashSet<HVector>();
                    foreach (var item in tList)
                    {
                        // An active triangle now wholly above the plane can never cross a lower
                        // one, so it leaves the active set.
                        if (item.minVal > val)
                        {
                            removeList.Add(item);
                        }
                        else
                        {
                            item.GetLine(val);
                            HS.Add(item.line[0]);
                            HS.Add(item.line[1]);
                        }
                    }
                    foreach (var item in removeList)
                    {
                        tList.Remove(item);
                    }
                    removeList.Clear();
                    val -= threshold;
                    curves.Add(HS);
                }
                else
                {
                    // The triangle lies wholly above the current plane, and planes only move down,
                    // so it is skipped for good.
                    i++;
                }
            }
        }

        /// <summary>
        /// The X component is removed, since t = X and each point gets X subtracted.
        /// The axis is the normalized sum of unit steps between consecutive centers, so it comes
        /// out as NaN if fewer than two centers exist or any two coincide.
        /// </summary>
        public HVector GetAxis(List<HVector> points)
        {
            List<HVector> vecs = new List<HVector>();
            var dir = new HVector(1, 0, 0);
            for (int i = 0; i < points.Count(); i++)
            {
                var t = dir.Dot(points[i]) / dir.Dot(dir);
                vecs.Add(new HVector(points[i].X - dir.X * t, points[i].Y - dir.Y * t,
                       points[i].Z - dir.Z * t));
            }

            // Each step between consecutive centres is normalized before summing, so every pair
            // counts equally however far apart the slices are. The input order, from higher slices
            // to lower, sets which way the axis points.
            var sum = new HVector(0, 0, 0);
            for (int i = 0; i < vecs.Count() - 1; i++)
            {
                var t = vecs[i + 1] - vecs[i];
                var mag = Math.Sqrt(t.Dot(t));
                t.X /= mag;
                t.Y /= mag;
                t.Z /= mag;
                sum += t;
            }
            var magSum = Math.Sqrt(sum.Dot(sum));
            sum.X /= magSum;
            sum.Y /= magSum;
            sum.Z /= magSum;

            sum = MatrixXVector(rotateR, sum);
            longAxis = sum;
            return sum;
        }
        /// <summary>
        /// Uses only slices with more than 50 distinct points; each centre is the midpoint of that
        /// slice's lowest-Y and highest-Y points.
        /// </summary>
        public HVector Incisor()
        {
            List<HVector> incisorCenters = new List<HVector>();
            for (int i = 0; i < curves.Count(); i++)
            {
                if (curves[i].Count() > 50)
                {
                    var tList = curves[i].ToList();
                    tList.Sort((HVector x, HVector y) => x.Y.CompareTo(y.Y));
                    var center = (tList.First() + tList.Last()) / 2;
                    incisorCenters.Add(center);
                }
            }
            return GetAxis(incisorCenters);
        }
        /// <summary>
        /// From each slice with more than 50 points, takes the point farthest along the side
        /// direction PreProcess used: smallest X for dim 2 and 3, largest X otherwise.
        /// </summary>
        public HVector CanineNPremolar(int dim)
        {
            List<HVector> cuspidCenters = new List<HVector>();
            for (int i = 0; i < curves.Count(); i++)
            {
                if (curves[i].Count() > 50)
                {
                    var tList = curves[i].ToList();
                    if (dim == 2 || dim == 3)
                    {
                        tList.Sort((HVector x, HVector y) => -x.X.CompareTo(y.X));
                    }
                    else
                    {
                        tList.Sort((HVector x, HVector y) => x.X.CompareTo(y.X));
                    }
                    cuspidCenters.Add(tList.Last());
                }
            }
            return GetAxis(cuspidCenters);
        }
        /// <summary>
        /// Cuts the point cloud's Y range into bands of height/100 from the top Y down, keeping per
        /// band the point farthest along upDir (largest Z for dim 3 and 4, smallest otherwise) to
        /// form a profile along the front direction.
        /// </summary>
        public (HVector, HVector) Molar(int dim, int mode, int threshold)
        {
            pointCloud.Sort((HVector x, HVector y) => x.Y.CompareTo(y.Y));

            var pnt = pointCloud.Count();
            double height = pointCloud.Last().Y - pointCloud.First().Y;

            // If all points share one Y, height is 0, no band is made and contour stays empty.
            double shortEdge = (height) / 100;
            double cutLevel = pointCloud.Last().Y - (height) / 100;
            var pivot = pnt - 1;
            var contour = new List<HVector>();
            while (cutLevel > pointCloud.First().Y)
            {
                if (dim == 3 || dim == 4)
                {
                    var maxVal = new HVector(-1000, -1000, -1000);
                    // pivot walks down the Y-sorted list once across all bands; it stops at index
                    // 0 at the latest, because the outer loop runs only while cutLevel exceeds the
                    // smallest Y.
                    while (pointCloud[pivot].Y > cutLevel)
                    {
                        maxVal = pointCloud[pivot].Z > maxVal.Z ? pointCloud[pivot] : maxVal;
                        pivot--;
                    }

                    // An empty band repeats the previous contour point; if the very first band is
                    // empty, contour has no last element and Last throws.
                    if (maxVal.Z == -1000)
                    {
                        contour.Add(contour.Last());
                    }
                    else
                    {
                        contour.Add(maxVal);
                    }
                }
                else
                {
                    var minVal = new HVector(1000, 1000, 1000);
                    while (pointCloud[pivot].Y > cutLevel)
                    {
                        minVal = pointCloud[pivot].Z < minVal.Z ? pointCloud[pivot] : minVal;
                        pivot--;
                    }
                    if (minVal.Z == 1000)
                    {
                        contour.Add(contour.Last());
                    }
                    else
                    {
                        contour.Add(minVal);
                    }
                }

                cutLevel -= shortEdge;
            }

            return GetFit(contour, threshold, dim, mode);

        }
        /// <summary>
        /// sign flips Z for dim 1 and 2 so "higher" always means farther along upDir. Mode 0 scans
        /// from the high-Y end: convex is the first point at least as high as each of its next
        /// threshold points, and concave is the first later point at least as low as its next
        /// threshold points. With threshold 5 and values 5,4,3,2,1,0,1,2,3,4,5,6, convex is index 0
        /// and concave is index 5.
        /// </summary>
        public (HVector, HVector) GetFit(List<HVector> contour, int threshold, int dim, int mode)
        {

            int i = 0;
            double sign = 1;
            if (dim == 1 || dim == 2) sign = -1;
            if (mode == 0)
            {
                Console.WriteLine("into 0 mode");
                HVector convex;
                convex = new HVector();
                for (i = 0; i < contour.Count() - threshold; i++)
                {
                    bool allSign = true;
                    for (int j = 1; j <= threshold; j++)
                    {
                        if (contour[i].Z * sign < contour[i + j].Z * sign)
                        {
                            allSign = false;
                            break;
                        }
                    }
                    if (allSign)
                    {
                        convex = contour[i];
                        break;
                    }
                }
                HVector concave;
                concave = new HVector();
                // The search restarts at the convex index; if no convex was found, i already
                // equals the bound and both points stay default vectors.
                for (i = i; i < contour.Count() - threshold; i++)
                {
                    bool antiSign = true;
                    for (int j = 1; j <= threshold; j++)
                    {
                        if (contour[i].Z * sign > contour[i + j].Z * sign)
                        {
                            antiSign = false;
                            break;
                        }
                    }
                    if (antiSign)
                    {
                        concave = contour[i];
                        break;
                    }
                }
                convex = MatrixXVector(rotateR, convex);
                concave = MatrixXVector(rotateR, concave);
                Console.WriteLine("convex : {0}, concave : {1}", convex, concave);
                molarMesial[0] = convex;
                molarMesial[1] = concave;
                return (convex, concave);
            }
            else
            {
                // Mode 1 mirrors mode 0 from the low-Y end, comparing each point with the
                // threshold points before it; i stays above threshold, so i − j never drops below
                // 1.
                Console.WriteLine("into 1 mode");
                HVector convex;
                convex = new HVector();
                for (i = contour.Count() - 1; i > threshold; i--)
                {
                    bool allSign = true;
                    for (int j = 1; j <= threshold; j++)
                    {
                        if (contour[i].Z * sign < contour[i - j].Z * sign)
                        {
                            allSign = false;
                            break;
                        }
                    }
                    if (allSign)
                    {
                        convex = contour[i];
                        break;
                    }
                }
                HVector concave;
                concave = new HVector();
                for (i = i; i > threshold; i--)
                {
                    bool antiSign = true;
                    for (int j = 1; j <= threshold; j++)
                    {
                        if (contour[i].Z * sign > contour[i - j].Z * sign)
                        {
                            antiSign = false;
                            break;
                        }
                    }
                    if (antiSign)
                    {
                        concave = contour[i];
                        break;
                    }
                }
                convex = MatrixXVector(rotateR, convex);
                concave = MatrixXVector(rotateR, concave);
                Console.WriteLine("convex : {0}, concave : {1}", convex, concave);
                molarDistal[0] = convex;
                molarDistal[1] = concave;
                return (convex, concave);
            }
        }

    }
}
