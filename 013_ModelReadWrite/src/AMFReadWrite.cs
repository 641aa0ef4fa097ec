/*
 * Converts between triangle arrays and a minimal AMF XML layout with one object, one mesh, a
 * vertex list and one volume of triangles. WriteAMF stores three vertices for every facet, without
 * sharing, and lets triangle i point at vertex indices 3i, 3i+1 and 3i+2. ReadAMF rebuilds each
 * facet by looking those indices up in the vertex list in document order. Coordinates are written
 * and parsed in the invariant culture, so a file written here reads back on any locale. Only the
 * first object, mesh and volume reached by the fixed paths are read.
 */
using MyGeometry;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;
using System.Xml;

namespace ModelReadWrite
{
    /// <summary>
    /// AMF文件操作类
    /// </summary>
    public class AMFReadWrite
    {
        /// <summary>
        /// 读取AMF文件获得Facet数组
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool ReadAMF(string filename, out Facet[] facet)
        {
            // A missing file returns false with a null array. A present file that is malformed or
            // lacks the expected nodes makes the XML calls throw rather than return false.
            if (File.Exists(filename))
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(filename);

                // Positions in this list are the indices the triangles refer to, so it must be
                // filled in the order the vertex elements appear. Every child of vertices is
                // treated as a vertex whose coordinates element holds x, y and z.
                XmlNodeList node_vertex = xml.SelectSingleNode("amf/object/mesh/vertices").ChildNodes;
                List<Point3D> vertex = new List<Point3D>();
                foreach (XmlNode node in node_vertex)
                {
                    XmlNode coordinates = node.SelectSingleNode("coordinates");
                    double x = System.Convert.ToDouble(coordinates["x"].InnerText, CultureInfo.InvariantCulture);
                    double y = System.Convert.ToDouble(coordinates["y"].InnerText, CultureInfo.InvariantCulture);
                    double z = System.Convert.ToDouble(coordinates["z"].InnerText, CultureInfo.InvariantCulture);
                    Point3D new_vertex = new Point3D(x, y, z);
                    vertex.Add(new_vertex);
                }

                // Each child of volume is read as a triangle whose v1, v2 and v3 hold zero-based
                // indices into the vertex list. For a file from WriteAMF, the third triangle (i =
                // 2) holds 6, 7 and 8.
                XmlNodeList node_facet = xml.SelectSingleNode("amf/object/mesh/volume").ChildNodes;
                List<Facet> facets = new List<Facet>();
                foreach (XmlNode node in node_facet)
                {
                    int v1_index = System.Convert.ToInt32(node["v1"].InnerText);
                    int v2_index = System.Convert.ToInt32(node["v2"].InnerText);
                    int v3_index = System.Convert.ToInt32(node["v3"].InnerText);
                    // An index past the end of the vertex list makes the List indexer throw
                    // ArgumentOutOfRangeException.
                    Facet new_facet = new Facet(vertex[v1_index], vertex[v2_index], vertex[v3_index]);
                    facets.Add(new_facet);
                }

                // Facets come out in triangle order within volume, not in vertex order.
                facet = facets.ToArray();

                return true;
            }
            facet = null;
            return false;

        }

        /// <summary>
        /// 将MyGeometry.Facet类数组保存为AMF文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="facet"></param>
        /// <returns></returns>
        public static bool WriteAMF(string filename, Facet[] facet)
        {
            // A null array writes nothing and returns false. An empty array still produces a file
            // with empty vertices and volume elements.
            if (facet == null)
            {
                return false;
            }
            // 创建一个 XmlTextWriter 对象，用于将数据写入文件
            using (XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8))
            {
                // 设置 XML 的缩进格式和标记风格
                writer.Formatting = Formatting.Indented;
                // Indentation only takes effect because Formatting is set to Indented on the line
                // above.
                writer.Indentation = 4;

                // 写入 XML 声明
                writer.WriteStartDocument();

                // 写入根元素
                writer.WriteStartElement("amf");
                // The unit attribute labels every coordinate as millimetres, and the values are
                // written unscaled.
                writer.WriteAttributeString("unit", "millimeter");

                writer.WriteStartElement("object");
                writer.WriteAttributeString("id", "0");

                writer.WriteStartElement("mesh");

                writer.WriteStartElement("vertices");

                // P1, P2 and P3 of each facet go out as three consecutive vertex elements, so
                // facet i occupies positions 3i to 3i+2. A vertex shared by neighbouring facets is
                // repeated once per facet.
                for (int i = 0; i < facet.Length; i++)
                {
                    writer.WriteStartElement("vertex");
                    writer.WriteStartElement("coordinates");
                    writer.WriteStartElement("x");
                    // Eight fixed decimals in the invariant culture, which ReadAMF also reads with.
                    writer.WriteString(facet[i].P1.X.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("y");
                    writer.WriteString(facet[i].P1.Y.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("z");
                    writer.WriteString(facet[i].P1.Z.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    writer.WriteStartElement("vertex");
                    writer.WriteStartElement("coordinates");
                    writer.WriteStartElement("x");
                    writer.WriteString(facet[i].P2.X.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("y");
                    writer.WriteString(facet[i].P2.Y.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("z");
                    writer.WriteString(facet[i].P2.Z.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    writer.WriteStartElement("vertex");
                    writer.WriteStartElement("coordinates");
                    writer.WriteStartElement("x");
                    writer.WriteString(facet[i].P3.X.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("y");
                    writer.WriteString(facet[i].P3.Y.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteStartElement("z");
                    writer.WriteString(facet[i].P3.Z.ToString("0.00000000", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                // Closes vertices before volume opens, so the two are siblings inside mesh.
                writer.WriteEndElement();
                writer.WriteStartElement("volume");

                for (int i = 0; i < facet.Length; i++)
                {
                    writer.WriteStartElement("triangle");
                    writer.WriteStartElement("v1");
                    // Indices mirror the vertex loop: facet 1 gets v1 = 3, v2 = 4, v3 = 5. Keeping
                    // the P1, P2, P3 order preserves the winding through a round trip.
                    writer.WriteString((i * 3).ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("v2");
                    writer.WriteString((i * 3 + 1).ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("v3");
                    writer.WriteString((i * 3 + 2).ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // These four calls close volume, mesh, object and amf in that order, matching the
                // four elements still open.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();


                writer.WriteEndDocument();
                writer.Close();

            }
            // 关闭 XmlTextWriter 对象
            return true;
        }
    }
}
