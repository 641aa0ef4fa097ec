/*
 * Carries the same fields as GPOINTCODE in the same order, plus two doubles, Length and t, placed
 * before FullCircle and Sel. The two classes share no base type, so copying between them has to go
 * field by field.
 */
using devDept.Geometry;

namespace FormDll
{
    public class IntersectionTxy
    {
        // 結構元素 : 
        public string Gcode;
        public double X;
        public double Y;
        public double Z;
        public double R;
        public double I;
        public double J;
        public double K;
        public double V1;
        public double V2;
        public double A;
        public double B;
        public double Cx;
        public double Cy;
        public double Cz;
        public double Nx;
        public double Ny;
        public double Nz;
        public double Length;
        public double t;
        public int FullCircle;
        public int Sel;
    }
}
