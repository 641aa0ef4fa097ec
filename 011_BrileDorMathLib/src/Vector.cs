/*
 * Makes any use of Vector a compile error naming HVector.
 */
using System;
namespace BrileDor.MathLib
{
    [Obsolete("Renamed to HVector", true)]
    public class Vector
    {
        public Vector()
        { }
    }

}
