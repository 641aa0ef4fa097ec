using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;

namespace BrileDor.Geometry.Utilities
{
    #region Logical Function Delegates
    public delegate void MarchingOrder(int triIndex, HVector v0, HVector v1, HVector v2);

    /// <summary>
    /// Logical function of propogate control
    /// </summary>
    /// <param name="triIndex">Index of the propagated triangle</param>
    /// <param name="v0">Position of it's first  vertex</param>
    /// <param name="v1">Position of it's second  vertex</param>
    /// <param name="v2">Position of it's three  vertex</param>
    /// <returns>True if this tri needs cutoff propogate.</returns>
    public delegate bool PropagateCutoff(int triIndex, HVector v0, HVector v1, HVector v2);
    #endregion

    public interface IMeshPropagator
    {
        #region Methods
        void AddSeed(uint seed, sbyte category);
        void MeshPropagate(MarchingOrder _delegate);
        void CountDown(MarchingOrder _delegate);
        #endregion

        #region Properties
        PropagateCutoff CutOff { get; set; }
        IMesh MeshModel { get; }
        sbyte[] Category { get; }
        #endregion
    }
}
