/*
 * Stores three HVector corners in a fixed array of length three and exposes them by index 0 to 2.
 */
using System;
using BrileDor.MathLib;

namespace BrileDor.Geometry.BracketDeformer
{
    public class Triangle
    {
        private HVector[] points;
        public Triangle(HVector v1, HVector v2, HVector v3)
        {
            points = new HVector[3];
            points[0] = v1;
            points[1] = v2;
            points[2] = v3;
        }

        public HVector this[int i]
        {
            get {
                // Only indices above 2 are checked here. A negative index reaches the array, which
                // throws IndexOutOfRangeException.
                if( i > 2 ) { throw new Exception("Out of Triangle range"); }
                return points[i];
            }
            set {
                if (i > 2) { throw new Exception("Out of Triangle range"); }
                points[i] = value;
            }
        }

    }
}
