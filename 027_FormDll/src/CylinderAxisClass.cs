/*
 * Stores each of Center, Start, End and Normal twice: once as an Eyeshot Point3D or Vector3D and
 * once as loose doubles such as ACx, ACy and ACz. The class does not link the two forms, so
 * changing one leaves the other unchanged.
 */
using devDept.Geometry;

namespace FormDll
{
    public class CylinderAxisClass
    {
        public int Style;
        public Point3D Center;
        public double ACx;
        public double ACy;
        public double ACz;
        public Point3D Start;
        public double ASx;
        public double ASy;
        public double ASz;
        public Point3D End;
        public double AEx;
        public double AEy;
        public double AEz;
        public Vector3D Normal;
        public double NormalX;
        public double NormalY;
        public double NormalZ;
        public double AxisLength;
        /// <summary>
        /// Radius and diameter are separate fields: setting CylinderDiameter to 10 leaves
        /// CylinderRadius at 0 unless it is also set to 5.
        /// </summary>
        public double CylinderRadius;
        public double CylinderDiameter;
        public string PlaneName;
        public double PlaneXAxis_XDir;
        public double PlaneXAxis_YDir;
        public double PlaneXAxis_ZDir;
        public double PlaneYAxis_XDir;
        public double PlaneYAxis_YDir;
        public double PlaneYAxis_ZDir;
        public double PlaneZAxis_XDir;
        public double PlaneZAxis_YDir;
        public double PlaneZAxis_ZDir;
        public double AxisModifyStartExten;
        public double AxisModifyEndExten;
        public bool AxisReverseDirFlag;
        public int Sel;
        public int WorkLineStyle;
        public bool RealCutPathFlag;
    }
}
