// Stand-in for devDept Eyeshot's scene entities (devDept.Eyeshot.Entities): plain holders with the
// called members; Arc and Curve do their geometry for real.
using System;
using System.Collections.Generic;
using System.Drawing;
using devDept.Geometry;

namespace devDept.Eyeshot.Entities
{
    /// <summary>
    /// CreateSphere, CreateCone and CreateArrow return meshes with no vertices or triangles, only
    /// BoxMin and BoxMax set; Eyeshot's versions tessellate the shape into triangles.
    /// </summary>
    public enum colorMethodType { byLayer, byEntity, byParent }

    [Serializable]
    public class Entity
    {
        public Color Color;
        public colorMethodType ColorMethod, LineWeightMethod;
        public float LineWeight;
        public bool Selected, Selectable = true, Visible = true;
        public string LayerName;
        public Point3D BoxMin = new Point3D(), BoxMax = new Point3D();
        public virtual object Clone() => MemberwiseClone();
    }

    [Serializable]
    public class Mesh : Entity
    {
        public enum natureType { Plain, Smooth, RichSmooth }
        public enum edgeStyleType { None, Sharp, Free }
        public List<Point3D> Vertices = new List<Point3D>();
        public List<int[]> Triangles = new List<int[]>();
        public void Translate(double dx, double dy, double dz)
        {
            foreach (var p in Vertices) { p.X += dx; p.Y += dy; p.Z += dz; }
            BoxMin = new Point3D(BoxMin.X + dx, BoxMin.Y + dy, BoxMin.Z + dz);
            BoxMax = new Point3D(BoxMax.X + dx, BoxMax.Y + dy, BoxMax.Z + dz);
        }
        static Mesh Box(double r, double z0, double z1) => new Mesh { BoxMin = new Point3D(-r, -r, z0), BoxMax = new Point3D(r, r, z1) };
        public static Mesh CreateSphere(double radius, int slices, int stacks, natureType nature) => Box(radius, -radius, radius);
        public static Mesh CreateCone(double r1, double r2, Point3D p1, Point3D p2, int slices) => Box(Math.Max(r1, r2), p1.Z, p2.Z);
        public static Mesh CreateArrow(Point3D start, Vector3D dir, double shaftRadius, double shaftLength, double headRadius, double headLength, int slices, natureType nature, edgeStyleType edge)
        {
            var m = Box(headRadius, 0, shaftLength + headLength); m.Translate(start.X, start.Y, start.Z); return m;
        }
    }

    [Serializable]
    public class Curve : Entity
    {
        protected List<Point3D> Points = new List<Point3D>();
        protected List<double> Lengths = new List<double>();
        public Interval Domain => new Interval(0, Lengths.Count == 0 ? 0 : Lengths[Lengths.Count - 1]);
        protected Curve() { }
        /// <summary>Piecewise-linear through the points, parameterised by length.</summary>
        public static Curve CubicSplineInterpolation(IList<Point3D> points, bool closed)
        {
            var c = new Curve();
            double s = 0;
            for (int i = 0; i < points.Count; i++) { if (i > 0) s += points[i].DistanceTo(points[i - 1]); c.Points.Add(points[i]); c.Lengths.Add(s); }
            return c;
        }
        int Seg(double t) { int i = 1; while (i < Points.Count - 1 && Lengths[i] < t) i++; return i; }
        public virtual Point3D PointAt(double t)
        {
            if (Points.Count == 1) return Points[0];
            int i = Seg(t); double f = (t - Lengths[i - 1]) / Math.Max(Lengths[i] - Lengths[i - 1], 1e-12);
            return Points[i - 1] + f * (Points[i] - Points[i - 1]);
        }
        public virtual Vector3D TangentAt(double t) { int i = Seg(t); var v = Points[i] - Points[i - 1]; v.Normalize(); return v; }
        public bool ClosestPointTo(Point3D p, out double t)
        {
            t = 0; double best = double.MaxValue;
            for (int i = 1; i < Points.Count; i++)
            {
                var d = Points[i] - Points[i - 1]; double l = Lengths[i] - Lengths[i - 1];
                double f = l > 0 ? Math.Max(0, Math.Min(1, Vector3D.Dot(p - Points[i - 1], d) / (l * l))) : 0;
                double dist = (Points[i - 1] + f * d).DistanceTo(p);
                if (dist < best) { best = dist; t = Lengths[i - 1] + f * l; }
            }
            return Points.Count > 1;
        }
    }

    [Serializable]
    public class Arc : Curve
    {
        public Point3D Center;
        public double Radius;
        readonly Vector3D u, v;
        readonly double sweep;
        /// <summary>Circle arc through three points.</summary>
        public Arc(Point3D start, Point3D mid, Point3D end, bool flip)
        {
            Vector3D a = mid - start, b = end - start, n = Vector3D.Cross(a, b);
            double nn = Vector3D.Dot(n, n);
            Vector3D c = (1 / (2 * nn)) * (Vector3D.Dot(b, b) * Vector3D.Cross(n, a) + Vector3D.Dot(a, a) * Vector3D.Cross(b, n));
            Center = start + c; Radius = c.Length;
            u = start - Center; u.Normalize(); n.Normalize(); v = Vector3D.Cross(n, u);
            sweep = Angle(end);
        }
        double Angle(Point3D p) { var d = p - Center; double t = Math.Atan2(Vector3D.Dot(d, v), Vector3D.Dot(d, u)); return t < 0 ? t + 2 * Math.PI : t; }
        public double Length() => Radius * sweep;
        public bool GetParamFromLength(double length, out double t) { t = length / Radius; return true; }
        public override Point3D PointAt(double t) => Center + (Radius * Math.Cos(t) * u + Radius * Math.Sin(t) * v);
    }

    [Serializable] public class CompositeCurve : Curve { public CompositeCurve() { } }
    [Serializable] public class Surface : Entity { }
    [Serializable] public class Brep : Entity { public class Edge { } }

    public class BlockReference : Entity
    {
        public string BlockName;
        /// <summary>
        /// Position, scale factors and rotation are dropped here, so the reference has no
        /// transformation; Eyeshot's BlockReference keeps them and places the block with them.
        /// </summary>
        public BlockReference(double x, double y, double z, string blockName, double sx, double sy, double sz, double rotation) { BlockName = blockName; }
        public BlockReference(string blockName) { BlockName = blockName; }
        protected virtual void Animate(int frameNumber) { }
        internal void Step(int frame) => Animate(frame);
    }
}
