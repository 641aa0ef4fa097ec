/*
 * Holds a tooth's FA point and orientation and saves them as two text lines: the point, then the
 * quaternion written as X, Y, Z, W. Reading parses the lines back into these two values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Dentition
{
    public struct ToothInfo
    {
        public static string FileExtension = ".tinfo";
        private static int WritePrecision = 8;

        internal HVector ptFa;
        internal Quaternion orientation;
        internal ToothInfo(HVector faGiven = new HVector(), Quaternion orientationGiven = new Quaternion())
        {
            // The point is stored with W forced to 1.
            ptFa = new HVector(faGiven.X, faGiven.Y, faGiven.Z, 1.0);
            orientation = new Quaternion(orientationGiven.W, orientationGiven.X, orientationGiven.Y, orientationGiven.Z);
        }
        public bool WriteToFile(FileStream fs)
        {
            if (!fs.CanWrite) return false;
            StreamWriter writer = new StreamWriter(fs);
            writer.WriteLine(ptFa.ToString(WritePrecision));
            var vec4 = new HVector(this.orientation.X, this.orientation.Y, this.orientation.Z, this.orientation.W);
            writer.WriteLine(vec4.ToString(WritePrecision));
            // Closing the writer also closes the passed stream, so it cannot be written to again.
            writer.Close();
            return true;
        }
        public static ToothInfo ReadFromFile(FileStream fs)
        {
            // new ToothInfo() on this struct gives all-zero fields, so the FA point W is 0 here.
            if (!fs.CanRead) return new ToothInfo();
            List<HVector> lstResult = new List<HVector>();
            HVector vecReadOut;
            StreamReader reader = new StreamReader(fs);
            while (reader.Peek() > 0)
            {
                // Lines that do not parse are skipped; only the first two parsed vectors are used.
                if (HVector.TryParse(reader.ReadLine(), out vecReadOut))
                {
                    lstResult.Add(vecReadOut);
                }
            }
            reader.Close();
            if (lstResult.Count < 2) return new ToothInfo();
            // The fourth component goes back into W, undoing the X, Y, Z, W order used when
            // writing.
            return new ToothInfo(lstResult[0], new Quaternion(lstResult[1].W, lstResult[1].X, lstResult[1].Y, lstResult[1].Z));
        }
    }
}
