/*
 * Applies a Transform3D, optionally followed by a plane mirror, to every facet of an STL mesh, and
 * merges several meshes into one array. The path-based Mirror and Transform overloads read through
 * STLReadWrite.ReadSTL, which accepts binary or text STL, and save through the binary WriteSTL
 * overload. The array overloads return their result through an out parameter. Each facet is
 * rebuilt from its three transformed points with the three-point Facet constructor, so the source
 * normal is not passed on.
 */
using MyGeometry;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ModelReadWrite
{
    /// <summary>
    /// 用于操作STL文件的类
    /// </summary>
    public static class STLFileHelper
    {
        public static void Mirror(string sourcepath, Transform3D transform, string targetpath, Plane mirror_plane)
        {
            Facet[] facets;
            STLReadWrite.ReadSTL(sourcepath, out facets);

            Facet[] new_facets = new Facet[facets.Length];
            for (int i = 0; i < facets.Length; i++)
            {
                Facet facet = facets[i];

                //对一个面片应用偏移矩阵
                Point3D p1, p2, p3;
                // The transform is applied before the mirror: a translation moves the part first,
                // and the reflection then acts on the moved points.
                transform.TryTransform(facet.P1, out p1);
                transform.TryTransform(facet.P2, out p2);
                transform.TryTransform(facet.P3, out p3);

                //然后按照指定平面镜像
                Point3D new_p1 = mirror_plane.MirrorPoint(p1);
                Point3D new_p2 = mirror_plane.MirrorPoint(p2);
                Point3D new_p3 = mirror_plane.MirrorPoint(p3);

                // A reflection turns counter-clockwise vertex order into clockwise. Writing P1,
                // P3, P2 restores the source winding, and with it the facet's facing.
                new_facets[i] = new Facet(new_p1, new_p3, new_p2);                //注意颠倒顺序防止法向向量反向

            }
            STLReadWrite.WriteSTL(targetpath, new_facets);
        }
        /// <summary>
        /// Mirror
        /// </summary>
        /// <param name="source"></param>
        /// <param name="transform"></param>
        /// <param name="target"></param>
        public static void Mirror(Facet[] source, Transform3D transform, out Facet[] target, Plane mirror_plane)
        {
            // An empty source gives a one-element target rather than an empty one, and neither the
            // transform nor the plane is used.
            if (source.Length == 0)
            {
                target = new Facet[1];
                return;
            }
            target = new Facet[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Facet facet = source[i];

                //对一个面片应用偏移矩阵
                Point3D p1, p2, p3;
                transform.TryTransform(facet.P1, out p1);
                transform.TryTransform(facet.P2, out p2);
                transform.TryTransform(facet.P3, out p3);

                //然后按照指定平面镜像
                Point3D new_p1 = mirror_plane.MirrorPoint(p1);
                Point3D new_p2 = mirror_plane.MirrorPoint(p2);
                Point3D new_p3 = mirror_plane.MirrorPoint(p3);

                // The same P1, P3, P2 swap as the path-based Mirror keeps the reflected facets
                // facing the same way as the source.
                target[i] = new Facet(new_p1, new_p3, new_p2); //注意颠倒顺序防止法向向量反向

            }


        }
        /// <summary>
        /// Transform
        /// </summary>
        /// <param name="sourcepath"></param>
        /// <param name="transform"></param>
        /// <param name="targetpath"></param>
        public static void Transform(string sourcepath, Transform3D transform, string targetpath)
        {
            Facet[] facets;
            STLReadWrite.ReadSTL(sourcepath, out facets);

            Facet[] new_facets = new Facet[facets.Length];
            for (int i = 0; i < facets.Length; i++)
            {
                Facet facet = facets[i];

                //对一个面片应用偏移矩阵
                Point3D p1, p2, p3;
                transform.TryTransform(facet.P1, out p1);
                transform.TryTransform(facet.P2, out p2);
                transform.TryTransform(facet.P3, out p3);

                new_facets[i] = new Facet(p1, p2, p3);

            }
            STLReadWrite.WriteSTL(targetpath, new_facets);
        }
        /// <summary>
        /// Transform
        /// </summary>
        /// <param name="source"></param>
        /// <param name="transform"></param>
        /// <param name="target"></param>
        public static void Transform(Facet[] source, Transform3D transform, out Facet[] target)
        {
            // As in the array Mirror, an empty source yields a one-element target.
            if (source.Length == 0)
            {
                target = new Facet[1];
                return;
            }
            target = new Facet[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Facet facet = source[i];

                //对一个面片应用偏移矩阵
                Point3D p1, p2, p3;
                transform.TryTransform(facet.P1, out p1);
                transform.TryTransform(facet.P2, out p2);
                transform.TryTransform(facet.P3, out p3);

                target[i] = new Facet(p1, p2, p3);

            }

        }

        /// <summary>
        /// Files are read in argument order and their facets concatenated. Two files with 10 and 4
        /// facets give 14, the first 10 coming from the first file.
        /// </summary>
        public static Facet[] Combine(params string[] sources)
        {
            List<Facet[]> facetsList = new List<Facet[]>();
            foreach (var source in sources)
            {
                Facet[] sourceFacet;
                STLReadWrite.ReadSTL(source, out sourceFacet);
                facetsList.Add(sourceFacet);
            }

            return Combine(facetsList.ToArray());
        }
        /// <summary>
        /// Facet order within and across the inputs is kept, and an empty sources list returns an
        /// empty array.
        /// </summary>
        public static Facet[] Combine(params Facet[][] sources)
        {
            List<Facet> facetsList = new List<Facet>();
            foreach (var facets in sources)
            {
                foreach (var facet in facets)
                {
                    facetsList.Add(facet);
                }
            }
            return facetsList.ToArray();
        }
    }
}
