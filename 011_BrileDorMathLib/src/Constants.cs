/*
 * Holds fixed tolerances; BasisFunc.AdjustParameter subtracts DoubleEpsilon to keep a parameter
 * just below the end knot.
 */
namespace BrileDor.MathLib
{
    public static class Constants
    {
        public static double DoubleEpsilon
        {
            get { return 2.220446049250313E-16d; }
        }

        public static float SingleEpsilon
        {
            get { return 1.1920928955078125E-07f; }
        }
    }
}
