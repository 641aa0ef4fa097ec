/*
 * Extends a scalar field with a two-parameter GetValue overload and an average error.
 */
namespace BrileDor.MathLib.ImplicitFunc
{
    public interface IHeightFunction : IScalarField
    {
        double GetValue(double u, double y);
        double AvgError { get; }
    }
}
