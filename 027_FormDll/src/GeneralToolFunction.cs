using System;
using System.Globalization;
using devDept.Geometry;

namespace FormDll
{
    /// <summary>
    /// Number, string and rotation helpers for the NC writer and the playback.
    /// </summary>
    public class GeneralToolFunction
    {
        public double MaxValue(double a, double b) => Math.Max(a, b);
        public int MaxValue(int a, int b) => Math.Max(a, b);

        /// <summary>Turns V by Ang radians about the direction Axis (right-hand rule).</summary>
        public void RotationAnyAxisVector3D(double Ang, Vector3D Axis, Vector3D V, out Vector3D Result)
        {
            var k = new Vector3D(Axis.X, Axis.Y, Axis.Z);
            k.Normalize();
            double c = Math.Cos(Ang), s = Math.Sin(Ang);
            Result = c * V + s * Vector3D.Cross(k, V) + (Vector3D.Dot(k, V) * (1 - c)) * k;
        }

        /// <summary>Turns P by Ang radians about the axis through Center along AxisDir.</summary>
        public void RotationAnyAxisPoint3D(double Ang, Point3D Center, Point3D AxisDir, Point3D P, out Point3D Result)
        {
            RotationAnyAxisVector3D(Ang, new Vector3D(AxisDir.X, AxisDir.Y, AxisDir.Z), P - Center, out Vector3D r);
            Result = Center + r;
        }

        /// <summary>Start and end index of the first Sub in S; both -1 when it is absent.</summary>
        public void GetSubStringNdxIfHappen(string S, string Sub, out int SNdx, out int ENdx)
        {
            SNdx = S.IndexOf(Sub, StringComparison.Ordinal);
            ENdx = SNdx < 0 ? -1 : SNdx + Sub.Length - 1;
        }

        /// <summary>Reads the number that starts at Start; ENdx is its last character.</summary>
        public double Ch_NumValue(string S, int Start, out int ENdx)
        {
            int i = Start;
            while (i < S.Length && (char.IsDigit(S[i]) || S[i] == '.' || ((S[i] == '-' || S[i] == '+') && i == Start))) i++;
            ENdx = i - 1;
            return i > Start ? double.Parse(S.Substring(Start, i - Start), CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>Formats one NC word, e.g. "A" and 370 give "A370.000".</summary>
        public void PrNumToString(int Style, out string Result, string Word, double Value)
        {
            Result = Word + Value.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
