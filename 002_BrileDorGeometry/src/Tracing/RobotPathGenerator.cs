/*
 * Defines two enums: an internal two-value move kind and five coordinate components.
 */
using BrileDor.Geometry;
using BrileDor.MathLib;
using BrileDor.Tools;

namespace BrileDor.Geometry.Tracing
{
    internal enum RobotMoveType
    {
        MOVES, MOVEC
    }

    public enum ComponentType
    {
        X, Y, Z, C, B
    }
}
