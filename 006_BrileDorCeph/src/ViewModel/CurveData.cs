/*
 * Carries what is needed to draw one polyline (points, colour, offset, angle, pixel spacing and
 * stroke thickness) as plain settable properties with no logic.
 */
using System.Windows;
using System.Windows.Media;

namespace BrileDor.Ceph.ViewModel
{
    /// <summary>
    /// Define description of line
    /// </summary>
    public class CurveData
    {
        #region Public property
        public PointCollection DataPt { get; set; }

        public Color Color { get; set; }

        public Vector Offset { get; set; }

        public double Angle { get; set; }

        public double PixelSpacing { get; set; }

        public double LineThickness { get; set; }
        #endregion
    }
}
