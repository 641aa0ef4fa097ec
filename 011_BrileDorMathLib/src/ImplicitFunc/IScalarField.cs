/*
 * Declares a function evaluated at HVector or Point3D positions, with a quality flag, per-position
 * weight and bounding-box domain.
 */
namespace BrileDor.MathLib.ImplicitFunc
{
    public interface IScalarField
    {
        double GetValue(HVector pos);
        double GetValue(Point3D pos);

        bool GoodQuality { get; }
        double Weight(HVector pos);
        BoundingBox Domain { get; }
    }
}
