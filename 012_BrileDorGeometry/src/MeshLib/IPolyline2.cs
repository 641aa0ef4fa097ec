using System.Collections.Generic;
using BrileDor.MathLib;

namespace BrileDor.Geometry.MeshLib
{
    /// <summary>
    ///     Provides an abstraction of polyline.
    /// </summary>
    /// <remarks>
    ///     Should handle cases that two edges cross with each other.
    /// </remarks>
    public interface IPolyline2: IList<HVector>
    {
        
        #region Properties

        bool IsLooped { get; }
        float Tolerance { get; }
        double Length { get; }
        double Area { get; }
        HVector Normal { get; }

        #endregion

        #region Methods

        double ApproximateCurvature(int i, HVector nor);
        int GetClosestIndex(HVector point);

        /// <summary>
        /// Generates a mirrored polyline.
        /// </summary>
        /// <returns>The mirror of this polyline.</returns>
        /// <remarks>
        /// Orientation is reversed in the mirrored polyline.
        /// </remarks>
        IPolyline2 GetReversePolyline();

        /// <summary>
        /// Offsets the polyline in the normal direction for a certain amount.
        /// </summary>
        /// <param name="amount">The amount to be offset.</param>
        /// <returns>The offset polyline</returns>
        /// <remarks>
        /// This function is not very robust, only useful when every vertex is visible from the polyline normal.
        /// </remarks>
        IPolyline2 SingleOffset(double amount);

        IList<IPolyline2> Offset(double amount);

        /// <summary>
        /// Calculates the nearest distance between a point and this polyline.
        /// </summary>
        /// <param name="point">The given point to caculate.</param>
        /// <returns>The closest distance.</returns>
        double CheckDistance(HVector point);
        void Reverse();
        System.Xml.XmlElement GeneratePolylineElement(System.Xml.XmlDocument xmlDoc, string mode);
        /// <summary>
        /// Check the polyline self-intersection in 3D.
        /// </summary>
        /// <returns>True if self-intersection, false if not.</returns>
        bool Selfintersection();
        double GetAngle(int idx);
        HVector GetPrevious(int i);
        HVector GetNext(int idx);
        #endregion
    }
}
