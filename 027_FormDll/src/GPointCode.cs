/*
 * Holds one record as public fields: a Gcode string, seventeen doubles running from X, Y, Z
 * through the Cx and Nx triples, then the ints FullCircle and Sel.
 */
namespace FormDll
{
    public class GPOINTCODE
    {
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
        public int FullCircle;
        public int Sel;
    }
}
