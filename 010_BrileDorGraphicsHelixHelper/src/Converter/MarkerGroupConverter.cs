/*
 * Turns a bound collection of positions into a group of sphere meshes for a 3D scene, as a
 * multi-value converter whose inputs are the positions, a radius and a fallback color. Each item
 * becomes one sphere at its point. A sphere takes the item's own color when the item carries one.
 * Each sphere is named after its item's ToString text, so a hit sphere can later be matched back
 * to its item. Conversion runs only one way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using BrileDor.Graphics.Converter;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;

namespace BrileDor.Graphics.HelixHelper.Converter
{
  public class MarkerGroupConverter : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      Model3DGroup container = new Model3DGroup();
      try
      {
        // Inputs of the wrong type fall back to defaults: no positions give an empty group, a
        // missing radius gives 2.25 and a missing color gives a light red.
        ICollection<IPositionValue> markerCollection = values[0] is ICollection<IPositionValue> ? (ICollection<IPositionValue>)values[0] : new System.Collections.Generic.List<IPositionValue>();
        double markerRadius = values[1] is double ? (double)values[1] : 2.25;
        var defaultColor = values[2] is Color ? (Color)values[2] : Color.FromArgb(255, 255, 96, 96);

        // Eight phi steps give spheres of 16 theta by 8 phi divisions.
        double phiSteps = 8;
          foreach (IPositionValue markerItem in markerCollection)
          {
            GeometryModel3D marker = new GeometryModel3D();
            var meshBuilder = new MeshBuilder(true, false, false);
            var point = markerItem.Point;
            meshBuilder.AddSphere(new System.Windows.Media.Media3D.Point3D(point.X, point.Y, point.Z), markerRadius, (int)(phiSteps * 2), (int)phiSteps);
            marker.Geometry = meshBuilder.ToMesh(true);
            if (markerItem is IColorPosValue) marker.Material = new DiffuseMaterial(new SolidColorBrush((markerItem as IColorPosValue).Color));
            else marker.Material = new DiffuseMaterial(new SolidColorBrush(defaultColor));
            // Picking code compares this name with each item's ToString text to find which marker
            // was hit.
            AttachedProperties.SetName(marker, markerItem.ToString()); //works only for sphere marker
            container.Children.Add(marker);
          }
          AttachedProperties.SetName(container, "Markers"); //Ring is always single and therefore markers can be without graph id
      }
      catch (Exception ex)
      {
        throw ex;
      }

      return container;
    }


    public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new System.NotSupportedException();
    }
  }
}
