/*
 * Pairs an Eyeshot Point3D, ModPoint, with an integer Level value.
 */
using devDept.Geometry;

namespace FormDll
{
    public class PointSequence
    {
        public Point3D ModPoint;
        public int Level;
    }
}
