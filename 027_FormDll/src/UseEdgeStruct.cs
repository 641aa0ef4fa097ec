/*
 * Stores a Brep Edge alongside start and end points, start and end tangents, and a Selected flag.
 */
using static devDept.Eyeshot.Entities.Brep;
using devDept.Geometry;

namespace FormDll
{
    public class UseEdgeStruct
    {
        public Edge UnitEdge;
        public Point3D StartPoint;
        public Point3D EndPoint;
        public Vector3D StartTangent;
        public Vector3D EndTangent;
        public bool Selected;
    }
}
