/*
 * Hosts a 3D ring view with translate and rotate handles and a marker container, and maps screen
 * hits back to model data. The constructor gives each axis one shared name across several meshes,
 * so two arrows, or two arrows plus a circle, report as one control. Hit tests then read those
 * names back. Unproject turns a ray hit into a world position and snaps to a marker center when
 * the marker container was hit. Pick resolves the hit model to a scene node through the view
 * model.
 */
using System.Collections.Generic;
using HelixToolkit.Wpf;
using BrileDor.Graphics.Converter;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.View;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BrileDor.Graphics.HelixHelper.View
{
  public partial class RingControl : UserControl, I3DViewport
  {

        /// <summary>
        /// Used here only in reverse, to turn a hit model's Transform back into an XForm.
        /// </summary>
        protected static IValueConverter xformConverter { get; } = new XFormConverter();

    public RingControl()
    {
      InitializeComponent();

      AttachedProperties.SetName(tranX1, "TransX");
      AttachedProperties.SetName(tranX2, "TransX");
      AttachedProperties.SetName(tranY1, "TransY");
      AttachedProperties.SetName(tranY2, "TransY");
      AttachedProperties.SetName(tranZ1, "TransZ");
      AttachedProperties.SetName(tranZ2, "TransZ");
      AttachedProperties.SetName(tranOrtho1, "TransOrtho");
      AttachedProperties.SetName(tranOrtho2, "TransOrtho");

      AttachedProperties.SetName(rotX1, "RotX");
      AttachedProperties.SetName(rotX2, "RotX");
      AttachedProperties.SetName(circleX, "RotX");
      AttachedProperties.SetName(rotY1, "RotY");
      AttachedProperties.SetName(rotY2, "RotY");
      AttachedProperties.SetName(circleY, "RotY");
      AttachedProperties.SetName(rotZ1, "RotZ");
      AttachedProperties.SetName(rotZ2, "RotZ");
      AttachedProperties.SetName(circleZ, "RotZ");
      AttachedProperties.SetName(rotOrtho1, "RotOrtho");
      AttachedProperties.SetName(rotOrtho2, "RotOrtho");
      AttachedProperties.SetName(circleOrtho, "RotOrtho");

      // Unproject tests the hit visual against this exact name to switch to marker snapping.
      AttachedProperties.SetName(markers, "Marker"); //container name for all marker elements
    }

    public HVector Unproject(System.Windows.Point point, HitTestResult hitResult, IList<IPositionValue> markers, double markerRadius) {
      // Returned unchanged, with w of 0, when the hit is not a ray mesh hit.
      HVector positionWorld = new HVector(0, 0, 0, 0);
      //Ray hit test.
      if (hitResult is RayMeshGeometry3DHitTestResult rayResult) {
          //Get data
          var mesh = rayResult.MeshHit;

          var p0 = mesh.Positions[rayResult.VertexIndex1];
          var p1 = mesh.Positions[rayResult.VertexIndex2];
          var p2 = mesh.Positions[rayResult.VertexIndex3];
          // Barycentric interpolation of the hit triangle: weights 0.5, 0.25, 0.25 on (0,0,0),
          // (4,0,0), (0,4,0) give (1,1,0), with w set to 1 so the transform's translation applies.
          var pos = new HVector(p0.X * rayResult.VertexWeight1 + p1.X * rayResult.VertexWeight2 + p2.X * rayResult.VertexWeight3,
                                    p0.Y * rayResult.VertexWeight1 + p1.Y * rayResult.VertexWeight2 + p2.Y * rayResult.VertexWeight3,
                                    p0.Z * rayResult.VertexWeight1 + p1.Z * rayResult.VertexWeight2 + p2.Z * rayResult.VertexWeight3, 1);

          positionWorld = (xformConverter.ConvertBack(rayResult.ModelHit.Transform, typeof(XForm), null, null) as XForm) * pos;

          if (AttachedProperties.GetName(rayResult.VisualHit) == "Marker") {
            double distMin = float.MaxValue;
            HVector positionMarker = new HVector(0, 0, 0, 1);
            foreach (var m in markers)
            {
              // Distance from the hit to the sphere surface; a hit exactly on a sphere of radius
              // 2.25 gives 0 and ends the search early.
              double dist = (positionWorld - m.Pos).Length - markerRadius;
                            //id auf sphere stimmt und der Abstand klein ist
                            if (m.ToString() == AttachedProperties.GetName(rayResult.ModelHit) && dist < distMin)
                            {
                                distMin = dist;
                                positionMarker = m.Pos;
                                if (distMin < Constants.SingleEpsilon) break;
                            }
            }
            // If no marker's name matches the hit model, the origin (0,0,0,1) is returned instead
            // of the surface point.
            positionWorld = positionMarker;
          }
      }

      return positionWorld;
    }

    public string GetControlElement(System.Windows.Point point)
    {
      return RingControl.GetControlElement(this, point);
    }

    public static string GetControlElement(Visual reference, System.Windows.Point point)
    {
      if (VisualTreeHelper.HitTest(reference, point) is RayMeshGeometry3DHitTestResult rayResult)
      {
        // Joins the visual's and the model's names with a space; when the hit is not a ray mesh
        // hit, an empty string is returned instead.
        return AttachedProperties.GetName(rayResult.VisualHit) + " " + AttachedProperties.GetName(rayResult.ModelHit);
      }
      return string.Empty;
    }

    public IBasicNode Pick(System.Windows.Point point, HitTestResult hitResult)
    {
      if (hitResult is RayMeshGeometry3DHitTestResult rayResult)
      {
        return (DataContext as IVolumeViewModel).Scene.GetNode(rayResult.ModelHit);
      }
      return null;
    }
  }
}
