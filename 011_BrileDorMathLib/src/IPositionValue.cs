namespace BrileDor.MathLib
{
    /// <summary>
    /// Position value that also has a settable name.
    /// </summary>
    public interface INamedPosition : IPositionValue
    {
        string Name { get; set; }
    }

    /// <summary>
    /// Position exposed both as a homogeneous vector and as a 3D point.
    /// </summary>
    public interface IPositionValue
    {
        HVector Pos { get; set; }
        Point3D Point { get; set; }
    } 
}
