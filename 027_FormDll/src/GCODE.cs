/*
 * Models one toolpath segment, either a straight line (Gcode "G01") or an arc through start,
 * middle and end points ("G23"). It measures the segment's length, finds a point a given fraction
 * along it, maps a point back to that fraction, and reverses the segment's direction.
 * GetGcodeLength stores the arc centre and the I/J/K offsets, and ReverseGcode recomputes the
 * offsets from that stored centre, so arcs need GetGcodeLength called first. For any other Gcode
 * value the length stays zero and points come back as the origin.
 */
using devDept.Eyeshot;
using devDept.Graphics;
using devDept.Eyeshot.Entities;
using devDept.Geometry;
using System;
using System.Windows.Forms;

namespace FormDll
{
    public class GCODE
    {
        /// <summary>
        /// Only the exact strings "G01" and "G23" select the geometry; the comparison is
        /// case-sensitive.
        /// </summary>
        public string Gcode;

        /// <summary>
        /// X0..Z0 is the start, Mx..Mz the arc's middle point, X1..Z1 the end; I, J, K are the
        /// start-to-centre offset.
        /// </summary>
        public double X0, Y0, Z0, Mx, My, Mz, X1, Y1, Z1, R, I, J, K;
        //شروع, انتهائ ,قسمت میانی
        public double V1, V2;
        public double A, B;
        public double AxisTha;
        public double Cx, Cy, Cz;
        public double Nx, Ny, Nz;
        public double Tx, Ty, Tz;
        public double Radius, Diameter;
        public double Length;
        public int FullCircle;
        public int Sel;
        public int CadLayerNdx;
        public int WorkLineStyle;

        public Point3D AStartPoint, AMedPoint, AEndPoint;
        public Vector3D Txyz;
        public int PortionNdx;

        /// <summary>
        /// Builds the point objects from the raw coordinates. It takes the midpoint at t = 0.5 and
        /// stores Txyz as the unit chord from start to end, which for an arc is not the tangent.
        /// </summary>
        public void SetGcodeFullValue()
        {
            AStartPoint = new Point3D();
            AEndPoint = new Point3D();
            AMedPoint = new Point3D();
            Txyz = new Vector3D();

            AStartPoint.X = X0;
            AStartPoint.Y = Y0;
            AStartPoint.Z = Z0;

            AEndPoint.X = X1;
            AEndPoint.Y = Y1;
            AEndPoint.Z = Z1;
            // These locals hide the Tx, Ty, Tz fields, so the midpoint is written only to
            // AMedPoint.
            double Tx, Ty, Tz;
            GetPxyzByTValue(0.5, out Tx, out Ty, out Tz);
            AMedPoint.X = Tx;
            AMedPoint.Y = Ty;
            AMedPoint.Z = Tz;
            Txyz.X = AEndPoint.X - AStartPoint.X;
            Txyz.Y = AEndPoint.Y - AStartPoint.Y;
            Txyz.Z = AEndPoint.Z - AStartPoint.Z;
            Txyz.Normalize();

        }

        /// <summary>
        /// Overwrites Length on every call, and for arcs also Radius, Diameter, the centre and
        /// I/J/K.
        /// </summary>
        public double GetGcodeLength()
        {
            Length = 0;
            if (Gcode == "G01")
            {
                Point3D StartPoint = new Point3D();
                Point3D EndPoint = new Point3D();
                StartPoint.X = X0;
                StartPoint.Y = Y0;
                StartPoint.Z = Z0;
                EndPoint.X = X1;
                EndPoint.Y = Y1;
                EndPoint.Z = Z1;
                Length = StartPoint.DistanceTo(EndPoint);

            }
            if (Gcode == "G23")
            {
                Point3D StartPoint = new Point3D();
                Point3D MidPoint = new Point3D();
                Point3D EndPoint = new Point3D();
                StartPoint.X = X0;
                StartPoint.Y = Y0;
                StartPoint.Z = Z0;
                MidPoint.X = Mx;
                MidPoint.Y = My;
                MidPoint.Z = Mz;
                EndPoint.X = X1;
                EndPoint.Y = Y1;
                EndPoint.Z = Z1;

                // The arc is rebuilt from the three stored points on each call; nothing is cached
                // between calls.
                devDept.Eyeshot.Entities.Arc arc = new devDept.Eyeshot.Entities.Arc(StartPoint, MidPoint, EndPoint, false);
                Length = arc.Length();
                Radius = arc.Radius;
                Diameter = Radius * 2;
                Cx = arc.Center.X;
                Cy = arc.Center.Y;
                Cz = arc.Center.Z;
                // For example, a centre at (5,0,0) with the start at (0,0,0) gives I = 5, J = 0, K
                // = 0.
                I = Cx - X0;
                J = Cy - Y0;
                K = Cz - Z0;
            }

            return Length;
        }

        /// <summary>
        /// Only start and end swap; the middle point stays, since the arc through the same three
        /// points is unchanged. I/J/K are then measured from the new start.
        /// </summary>
        public void ReverseGcode()
        {
            SwapValue(ref X0, ref X1);
            SwapValue(ref Y0, ref Y1);
            SwapValue(ref Z0, ref Z1);
            SwapPoint3D(ref AStartPoint, ref AEndPoint);
            I = Cx - X0;
            J = Cy - Y0;
            K = Cz - Z0;
        }
        void SwapValue(ref double A, ref double B)
        {
            double C = A;
            A = B;
            B = C;
        }
        void SwapPoint3D(ref Point3D A, ref Point3D B)
        {
            Point3D C = A;
            A = B;
            B = C;

        }

        /// <summary>
        /// t is a fraction of the segment's length. For example, t = 0.5 on a 10-unit arc converts
        /// to 5 units of arc length, then to the arc's own parameter, then to a point.
        /// </summary>
        public void GetPxyzByTValue(double t, out double Px, out double Py, out double Pz)
        {
            Px = 0;
            Py = 0;
            Pz = 0;

            if (Gcode == "G01")
            {
                Px = X0 + (X1 - X0) * t;
                Py = Y0 + (Y1 - Y0) * t;
                Pz = Z0 + (Z1 - Z0) * t;

            }
            if (Gcode == "G23")
            {
                Point3D StartPoint = new Point3D();
                Point3D MidPoint = new Point3D();
                Point3D EndPoint = new Point3D();
                StartPoint.X = X0;
                StartPoint.Y = Y0;
                StartPoint.Z = Z0;
                MidPoint.X = Mx;
                MidPoint.Y = My;
                MidPoint.Z = Mz;
                EndPoint.X = X1;
                EndPoint.Y = Y1;
                EndPoint.Z = Z1;

                devDept.Eyeshot.Entities.Arc arc = new devDept.Eyeshot.Entities.Arc(StartPoint, MidPoint, EndPoint, false);

                double dle;
                // This local hides the Length field, so the field is not updated here.
                double Length = arc.Length();
                arc.GetParamFromLength(t * Length, out dle);
                Point3D dd = arc.PointAt(dle);

                Px = dd.X;
                Py = dd.Y;
                Pz = dd.Z;

            }

        }
        /// <summary>
        /// GetGcodeLength runs first so Length is current. A line from (0,0,0) to (10,0,0) with P =
        /// (4,0,0) gives t = 4 / 10 = 0.4.
        /// </summary>
        public void GetTValueByPxyz(double Px, double Py, double Pz, out double t)
        {
            GetGcodeLength();
            t = 0;
            if (Gcode == "G01")
            {
                double Leng;

                Point3D StartPoint = new Point3D();
                Point3D EndPoint = new Point3D();
                StartPoint.X = X0;
                StartPoint.Y = Y0;
                StartPoint.Z = Z0;
                EndPoint.X = Px;
                EndPoint.Y = Py;
                EndPoint.Z = Pz;
                Leng = StartPoint.DistanceTo(EndPoint);
                t = Leng / Length;

            }
            if (Gcode == "G23")
            {

            }

        }

        /// <summary>
        /// MemberwiseClone gives a shallow copy: the doubles are copied, but the point and vector
        /// fields refer to the same objects as the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
