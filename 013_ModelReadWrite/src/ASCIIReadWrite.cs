/*
 * Reads plain-text point lists into Point3D values and writes them back out, one point per line.
 * Both readers accept only the .asc or .txt extension. Each takes the last three comma, space or
 * tab separated tokens of a line as x, y and z, parsed in the invariant culture. The single-array
 * reader skips empty lines and lines that are exactly "s", while the jagged-array reader treats
 * those same lines as group breaks. The writer emits tab-separated values that either reader can
 * parse back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace ModelReadWrite
{
    /// <summary>
    /// .xyz .txt .asc 文件操作类
    /// </summary>
    public static class ASCIIReadWrite
    {
        /// <summary>
        /// 读取返回一个模型点
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool ReadASCModel(string filename, out Point3D[] input)
        {
            List<Point3D> points = new List<Point3D>();
            // The extension is compared after lowering the name, so .TXT passes. Any other
            // extension, or a missing file, returns false with a null array.
            if (Path.GetExtension(filename.ToLower()) == ".asc" || Path.GetExtension(filename.ToLower()) == ".txt")
            {
                if (File.Exists(filename))
                {
                    foreach (var line in File.ReadAllLines(filename))
                    {
                        if (!string.IsNullOrEmpty(line) && !string.Equals(line, "s"))
                        {
                            var coord = line.Split(new char[] { ',', ' ', '\t' });
                            double x = System.Convert.ToDouble(coord[coord.Length - 3], CultureInfo.InvariantCulture);
                            double y = System.Convert.ToDouble(coord[coord.Length - 2], CultureInfo.InvariantCulture);
                            double z = System.Convert.ToDouble(coord[coord.Length - 1], CultureInfo.InvariantCulture);
                            points.Add(new Point3D(x, y, z));
                        }
                    }

                    input = points.ToArray();

                    return true;

                }
            }
            input = null;
            return false;
        }
        /// <summary>
        /// 读取返回多个多个模型序列点集合
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool ReadASCModel(string filename, out Point3D[][] input)
        {
            List<List<Point3D>> points = new List<List<Point3D>>();
            if (Path.GetExtension(filename.ToLower()) == ".asc" || Path.GetExtension(filename.ToLower()) == ".txt")
            {
                if (File.Exists(filename))
                {
                    List<Point3D> list = new List<Point3D>();
                    foreach (var line in File.ReadAllLines(filename))
                    {
                        if (!string.IsNullOrEmpty(line) && !string.Equals(line, "s"))
                        {
                            var coord = line.Split(new char[] { ',', ' ', '\t' });

                            double x = System.Convert.ToDouble(coord[coord.Length - 3], CultureInfo.InvariantCulture);
                            double y = System.Convert.ToDouble(coord[coord.Length - 2], CultureInfo.InvariantCulture);
                            double z = System.Convert.ToDouble(coord[coord.Length - 1], CultureInfo.InvariantCulture);
                            list.Add(new Point3D(x, y, z));
                        }
                        else
                        {
                            // A copy is stored because the working list is cleared and reused for
                            // the next group. Two break lines in a row, or a break before any
                            // point, store an empty group.
                            points.Add(new List<Point3D>(list));
                            list.Clear();
                        }
                    }
                    // The last group has no closing break line, so it is added here, but only if
                    // it holds points.
                    if (list.Count != 0)
                    {
                        points.Add(new List<Point3D>(list));
                        list.Clear();
                    }

                    // Each list is copied into its own fixed array, so callers get one Point3D[]
                    // per group in file order.
                    input = new Point3D[points.Count][];

                    for (int i = 0; i < points.Count; i++)
                    {
                        input[i] = new Point3D[points[i].Count];
                        for (int j = 0; j < points[i].Count; j++)
                        {
                            input[i][j] = points[i][j];
                        }
                    }
                    return true;
                }
            }

            input = null;
            return false;
        }
        /// <summary>
        /// 以Tab为分隔符写模型点
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="output"></param>
        public static void WriteASCModel(string filename, params System.Windows.Media.Media3D.Point3D[] output)
        {
            // The file is overwritten, and with no points it ends up empty. Three decimals round
            // each coordinate, so 1.23456 is written as 1.235.
            StreamWriter writer = new StreamWriter(filename);
            foreach (var item in output)
            {
                writer.WriteLine(item.X.ToString("0.000", CultureInfo.InvariantCulture) + "\t" + item.Y.ToString("0.000", CultureInfo.InvariantCulture) + "\t"
                    + item.Z.ToString("0.000", CultureInfo.InvariantCulture));
            }
            writer.Close();
        }
    }
}
