/*
 * Reads and writes STL meshes as Facet arrays, in both the binary layout and the text layout.
 * ReadSTL peeks at the 80-byte header and the 32-bit facet count. If the file length equals 84 +
 * 50 × count it hands the file to the binary parser, otherwise to the text parser. The WriteSTL
 * overloads choose between the two exporters and fall back to binary when no choice matches.
 * ExportPointCloud writes only the vertices, as tab-separated text. Binary files keep coordinates
 * as 32-bit floats, while text files round them to three decimals.
 */
using MyGeometry;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows.Media.Media3D;

namespace ModelReadWrite
{
    /// <summary>
    /// 二制STL文件操作类
    /// </summary>
    public class STLReadWrite
    {
        /// <summary>
        /// Selects the exporter in WriteSTL. Any value outside these two is written as binary.
        /// </summary>
        public enum STLType
        {
            Binary,
            ASCII
        }

        /// <summary>
        /// 读取二进制STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool ReadSTL(string filename, out Facet[] facet)
        {
            if (File.Exists(filename))
            {
                FileInfo fileInfo = new FileInfo(filename);
                using (FileStream fileStream = File.Open(filename, FileMode.OpenOrCreate))
                {
                    BinaryReader br = new BinaryReader(fileStream);
                    // Skips the 80-byte header. The next four bytes are read as a little-endian
                    // facet count.
                    br.ReadBytes(80);
                    int facetCount = br.ReadInt32();
                    // Closing the reader also closes the underlying stream, which releases the
                    // file before either parser opens it again by name.
                    br.Close();
                    // Each binary facet takes 50 bytes: twelve 4-byte floats for the normal and
                    // three vertices, plus a 2-byte attribute. Two facets give 84 + 100 = 184
                    // bytes, and any other length sends the file to the text parser.
                    if (84 + facetCount * 50 != fileInfo.Length)
                    {
                        ReadASCiiSTL(filename, out facet);
                    }
                    else
                    {
                        ReadBinarySTL(filename, out facet);
                    }
                }
                return true;
            }
            facet = null;
            return false;

        }
        /// <summary>
        /// 写STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facet"></param>
        /// <param name="type"></param>
        public static void WriteSTL(string filename, Facet[] facet, STLType type)
        {
            switch (type)
            {
                case STLType.Binary:
                    ExportBinarySTL(filename, facet);
                    break;
                case STLType.ASCII:
                    ExportASCiiSTL(filename, facet);
                    break;
                default:
                    ExportBinarySTL(filename, facet);
                    break;
            }
        }
        /// <summary>
        /// 写STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facet"></param>
        /// <param name="type"></param>
        public static void WriteSTL(string filename, MyGeometry.Facet[] facet, string type)
        {
            // Matching is case-sensitive for the text choice. "ASCII" writes text, while "ascii"
            // or any other string, null included, falls to the default and writes binary.
            switch (type)
            {
                case "Binary":
                case "binary":
                    ExportBinarySTL(filename, facet);
                    break;
                case "ASCII":
                    ExportASCiiSTL(filename, facet);
                    break;
                default:
                    ExportBinarySTL(filename, facet);
                    break;
            }
        }

        public static void WriteSTL(string filename, params Facet[] facet)
        {
            // This overload, which STLFileHelper uses, writes binary.
            ExportBinarySTL(filename, facet);
        }

        public static void ExportPointCloud(string filename, params Facet[] facet)
        {
            // Each facet's three vertices go on separate lines as tab-separated values with five
            // decimals, so a vertex shared by several facets appears once per facet. Saved as .txt
            // or .asc, the output can be read by ASCIIReadWrite.ReadASCModel.
            using (StreamWriter sw = new StreamWriter(filename))
            {
                foreach (Facet facet1 in facet)
                {
                    string p1 = facet1.P1.X.ToString("0.00000", CultureInfo.InvariantCulture) + "\t" + facet1.P1.Y.ToString("0.00000", CultureInfo.InvariantCulture) + "\t" + facet1.P1.Z.ToString("0.00000", CultureInfo.InvariantCulture);
                    string p2 = facet1.P2.X.ToString("0.00000", CultureInfo.InvariantCulture) + "\t" + facet1.P2.Y.ToString("0.00000", CultureInfo.InvariantCulture) + "\t" + facet1.P2.Z.ToString("0.00000", CultureInfo.InvariantCulture);
                    string p3 = facet1.P3.X.ToString("0.00000", CultureInfo.InvariantCulture) + "\t" + facet1.P3.Y.ToString("0.00000", CultureInfo.InvariantCulture) + "\t" + facet1.P3.Z.ToString("0.00000", CultureInfo.InvariantCulture);
                    sw.WriteLine(p1);
                    sw.WriteLine(p2);
                    sw.WriteLine(p3);
                }
            }
        }

        /// <summary>
        /// 读取ASCii STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facets"></param>
        /// <returns></returns>
        private static bool ReadASCiiSTL(string filename, out Facet[] facets)
        {
            StreamReader sr = new StreamReader(filename);
            // This first read consumes the opening solid line, so it is never parsed as a facet.
            string line = sr.ReadLine();
            FileInfo fi = new FileInfo(filename);
            // Returns false only when the length fits the binary layout and each of the first
            // three characters differs from 's', 'o' and 'l' at its position. A header such as
            // "solid part" therefore always passes.
            if ((fi.Length - 80 - 4) % 50 == 0 && line[0] != 's' && line[1] != 'o' && line[2] != 'l')
            {
                facets = null;
                return false;
            }
            ArrayList facetList = new ArrayList();

            // The loop expects the seven-line block that ExportASCiiSTL writes: facet normal,
            // outer loop, three vertex lines, endloop and endfacet. Each read takes the next line,
            // so a block with extra or missing lines shifts every later facet.
            while (!sr.EndOfStream)
            {
                line = sr.ReadLine(); //facet normal 0.000 1.000 0.000 
                // Blank lines are skipped only where a block should start.
                if (string.IsNullOrEmpty(line))
                    continue;
                // Stops at a line whose first eight characters spell endsolid with no leading
                // whitespace, as ExportASCiiSTL writes it. Any other line is taken to be a facet
                // normal line.
                if (line[0] == 'e' && line[1] == 'n' && line[2] == 'd' && line[3] == 's' && line[4] == 'o' && line[5] == 'l' && line[6] == 'i' && line[7] == 'd')
                {
                    break;
                }
                else
                {
                    // Only the last three tokens are parsed, so "facet normal 0.000 1.000 0.000"
                    // gives the normal (0, 1, 0) whatever words come before.
                    string[] str = line.Split(new char[] { ' ', ',', '\t' });
                    Vector3D vector = new Vector3D(System.Convert.ToDouble(str[str.Length - 3], CultureInfo.InvariantCulture), System.Convert.ToDouble(str[str.Length - 2], CultureInfo.InvariantCulture), System.Convert.ToDouble(str[str.Length - 1], CultureInfo.InvariantCulture));

                    line = sr.ReadLine(); //\t\touter loop
                    line = sr.ReadLine(); //\t\t\tvertex 3.0 0.0 10.0
                    // Vertex lines are parsed the same way: "vertex 1.5 -2 4" gives the point
                    // (1.5, -2, 4).
                    string[] str1 = line.Split(new char[] { ' ', ',', '\t' });
                    Point3D point1 = new Point3D(System.Convert.ToDouble(str1[str1.Length - 3], CultureInfo.InvariantCulture), System.Convert.ToDouble(str1[str1.Length - 2], CultureInfo.InvariantCulture), System.Convert.ToDouble(str1[str1.Length - 1], CultureInfo.InvariantCulture));

                    line = sr.ReadLine();
                    string[] str2 = line.Split(new char[] { ' ', ',', '\t' });
                    Point3D point2 = new Point3D(System.Convert.ToDouble(str2[str2.Length - 3], CultureInfo.InvariantCulture), System.Convert.ToDouble(str2[str2.Length - 2], CultureInfo.InvariantCulture), System.Convert.ToDouble(str2[str2.Length - 1], CultureInfo.InvariantCulture));

                    line = sr.ReadLine();
                    string[] str3 = line.Split(new char[] { ' ', ',', '\t' });
                    Point3D point3 = new Point3D(System.Convert.ToDouble(str3[str3.Length - 3], CultureInfo.InvariantCulture), System.Convert.ToDouble(str3[str3.Length - 2], CultureInfo.InvariantCulture), System.Convert.ToDouble(str3[str3.Length - 1], CultureInfo.InvariantCulture));

                    line = sr.ReadLine(); //\t\tendloop
                    line = sr.ReadLine(); //\tendfacet
                    // Unlike the rebuilt facets in STLFileHelper, this constructor takes the
                    // normal read from the file along with the three points.
                    Facet myFacet = new Facet(vector, point1, point2, point3);
                    facetList.Add(myFacet);
                }
            }
            sr.ReadLine();
            sr.Close();
            // ArrayList.ToArray with the element type produces a typed array, which is what allows
            // the cast to Facet[].
            facets = (Facet[])facetList.ToArray(typeof(Facet));
            return true;

        }
        /// <summary>
        /// 读取二进制STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facets"></param>
        /// <returns></returns>
        private static bool ReadBinarySTL(string filename, out Facet[] facets)
        {
            FileInfo fileInfo = new FileInfo(filename);
            using (FileStream fileStream = File.Open(filename, FileMode.OpenOrCreate))
            {
                BinaryReader br = new BinaryReader(fileStream);
                br.ReadBytes(80);
                int facetCount = br.ReadInt32();
                // The same size rule as ReadSTL is applied again. A mismatch returns false with a
                // null array, and a match guarantees the loop never reads past the end of the
                // file.
                if (84 + facetCount * 50 != fileInfo.Length)
                {
                    facets = null;
                    return false;
                }
                facets = new Facet[facetCount];
                for (int i = 0; i < facetCount; i++)
                {
                    // Fields are filled in file order: the normal, then P1, P2 and P3, each as
                    // three 4-byte floats widened to double.
                    facets[i] = new Facet();
                    facets[i].N.X = br.ReadSingle();
                    facets[i].N.Y = br.ReadSingle();
                    facets[i].N.Z = br.ReadSingle();

                    facets[i].P1.X = br.ReadSingle();
                    facets[i].P1.Y = br.ReadSingle();
                    facets[i].P1.Z = br.ReadSingle();

                    facets[i].P2.X = br.ReadSingle();
                    facets[i].P2.Y = br.ReadSingle();
                    facets[i].P2.Z = br.ReadSingle();

                    facets[i].P3.X = br.ReadSingle();
                    facets[i].P3.Y = br.ReadSingle();
                    facets[i].P3.Z = br.ReadSingle();

                    // Skips the 2-byte attribute field so the next read starts at the following
                    // facet's normal.
                    br.ReadBytes(2);
                }
                br.Close();
                fileStream.Close();
            }
            return true;
        }
        /// <summary>
        /// 导出ASCii STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facets"></param>
        /// <returns></returns>
        private static bool ExportASCiiSTL(string filename, params Facet[] facets)
        {
            if (facets == null)
            {
                return false;
            }
            // Normals and vertices are written with three decimals, so the text loses precision.
            StreamWriter sw = new StreamWriter(filename);
            // The solid line names the file and endsolid repeats that name. ReadASCiiSTL consumes
            // the first line and stops at the second.
            sw.WriteLine("solid " + Path.GetFileName(filename));
            foreach (Facet facet in facets)
            {
                sw.WriteLine("\tfacet normal " + facet.N.X.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.N.Y.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.N.Z.ToString("0.000", CultureInfo.InvariantCulture));
                sw.WriteLine("\t\touter loop");
                sw.WriteLine("\t\t\tvertex " + facet.P1.X.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.P1.Y.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.P1.Z.ToString("0.000", CultureInfo.InvariantCulture));
                sw.WriteLine("\t\t\tvertex " + facet.P2.X.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.P2.Y.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.P2.Z.ToString("0.000", CultureInfo.InvariantCulture));
                sw.WriteLine("\t\t\tvertex " + facet.P3.X.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.P3.Y.ToString("0.000", CultureInfo.InvariantCulture) + " " + facet.P3.Z.ToString("0.000", CultureInfo.InvariantCulture));
                sw.WriteLine("\t\tendloop");
                sw.WriteLine("\tendfacet");
            }
            sw.Write("endsolid " + Path.GetFileName(filename));
            sw.Close();
            return true;
        }
        /// <summary>
        /// 导出二进制STL文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facets"></param>
        /// <returns></returns>
        private static bool ExportBinarySTL(string filename, params Facet[] facets)
        {
            if (facets == null)
            {
                return false;
            }
            // The old file is deleted because OpenOrCreate would not truncate it. Leftover bytes
            // from a longer file would break the 84 + 50 × count length rule that ReadSTL uses to
            // recognise binary.
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            using (FileStream fileStream = File.Open(filename, FileMode.OpenOrCreate))
            {
                BinaryWriter bw = new BinaryWriter(fileStream);
                // The header is 80 zero bytes, and the count follows as a 4-byte little-endian
                // integer.
                bw.Write(new byte[80]);
                bw.Write(facets.Length);
                foreach (Facet facet in facets)
                {
                    // Coordinates are narrowed to float, so about seven significant digits
                    // survive.
                    bw.Write(System.Convert.ToSingle(facet.N.X));
                    bw.Write(System.Convert.ToSingle(facet.N.Y));
                    bw.Write(System.Convert.ToSingle(facet.N.Z));
                    bw.Write(System.Convert.ToSingle(facet.P1.X));
                    bw.Write(System.Convert.ToSingle(facet.P1.Y));
                    bw.Write(System.Convert.ToSingle(facet.P1.Z));
                    bw.Write(System.Convert.ToSingle(facet.P2.X));
                    bw.Write(System.Convert.ToSingle(facet.P2.Y));
                    bw.Write(System.Convert.ToSingle(facet.P2.Z));
                    bw.Write(System.Convert.ToSingle(facet.P3.X));
                    bw.Write(System.Convert.ToSingle(facet.P3.Y));
                    bw.Write(System.Convert.ToSingle(facet.P3.Z));
                    // Two zero bytes fill the attribute field, so three facets make a file of 84 +
                    // 150 = 234 bytes.
                    bw.Write(new byte[2]);
                }
                bw.Close();
                fileStream.Close();
            }
            return true;
        }
    }
}
