/*
 * An empty class marked obsolete, with only a parameterless constructor.
 */
using System;

namespace BrileDor.MathLib
{
    [System.Obsolete("Moved to CriteriaAndTools, namespace BrileDor.Geometry.Utilities, and renamed into MatrixProcessor")]
    public class MatrixProcess
    {

        public MatrixProcess()
        {

        }
    }
}
