/*
 * Names the four coordinate axes by index; D2 shares Z's value, 2.
 */
namespace BrileDor.MathLib
{
    public enum AxisDir :int { X = 0, Y = 1, Z = 2, W = 3, D2 = Z };
}
