using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// Manipulator ring around one axis: a circle of line segments in the plane normal to Direction,
  /// two rotation arrows tangent to the circle and two translation arrows. Positions are in the
  /// frame of the selected node.
  /// </summary>
  public class ControlRing : INotifyPropertyChanged, IDisposable
  {
    private HVector tranOrigin1, tranOrigin2;

    public ControlRing(HVector direction)
    {
      Direction = direction;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public HVector Direction { get; set; }
    public Color RotColor { get; set; }
    public Color TranColor { get; set; }
    public int Segments { get; set; } = 64;
    public IList<LineSeg> Circle { get; } = new List<LineSeg>();
    public HVector Center { get; private set; }
    public double Radius { get; private set; }
    public double ArrowLength { get; set; } = 1;
    public double ArrowDiameter { get; set; } = 0.2;
    /// <summary>Head length in units of ArrowDiameter.</summary>
    public double HeadLength { get; set; } = 3;
    public HVector RotOrigin { get; private set; }
    public HVector RotEnd1 { get; private set; }
    public HVector RotEnd2 { get; private set; }
    public HVector TranEnd1 { get; private set; }
    public HVector TranEnd2 { get; private set; }

    /// <summary>Start of translation arrow 1 or 2.</summary>
    public HVector TranOrigin(int i) => i == 1 ? tranOrigin1 : tranOrigin2;

    public void ClearLines()
    {
      Circle.Clear();
      NotifyPropertyChanged("Circle");
    }

    public void UpdateCircle(HVector center, double radius)
    {
      Center = center;
      Radius = radius;
      ArrowLength = 0.25 * radius;
      ArrowDiameter = 0.04 * radius;
      var (u, v) = HVector.GetOrthoDirs(Direction.Normal);
      Circle.Clear();
      for (int i = 0; i < Segments; i++)
      {
        double a0 = i * Utilities.twopi / Segments, a1 = (i + 1) * Utilities.twopi / Segments;
        Circle.Add(new LineSeg(center + radius * (Math.Cos(a0) * u + Math.Sin(a0) * v),
                               center + radius * (Math.Cos(a1) * u + Math.Sin(a1) * v)));
      }
      NotifyPropertyChanged("Circle");
    }

    /// <summary>
    /// Puts the rotation arrows on the part of the circle nearest the top of the screen, and the
    /// translation arrows on the rim along TranslationDir, pointing outwards.
    /// </summary>
    public void UpdateArrows(XForm transform, HVector camDir, HVector camUp)
    {
      var n = Direction.Normal;
      var up = transform.GetInverse() * camUp;
      var r = up - up.Dot(n) * n;
      r = r.Length > Constants.SingleEpsilon ? r.Normal : HVector.GetOrthoDirs(n).uDir;
      var t = n.Cross(r).Normal;
      RotOrigin = Center + Radius * r;
      RotEnd1 = RotOrigin + ArrowLength * t;
      RotEnd2 = RotOrigin - ArrowLength * t;
      var d = TranslationDir(n, r);
      tranOrigin1 = Center + Radius * d;
      tranOrigin2 = Center - Radius * d;
      TranEnd1 = tranOrigin1 + ArrowLength * d;
      TranEnd2 = tranOrigin2 - ArrowLength * d;
      NotifyPropertyChanged("Arrows");
    }

    /// <summary>Axis rings translate along their axis.</summary>
    protected virtual HVector TranslationDir(HVector axis, HVector up) => axis;

    protected void NotifyPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
      Circle.Clear();
      PropertyChanged = null;
    }
  }

  /// <summary>
  /// The ring that faces the viewer: Direction is the view direction, and it translates across the
  /// screen.
  /// </summary>
  public class ControlOrthoRing : ControlRing
  {
    public ControlOrthoRing(HVector direction) : base(direction)
    {
    }

    protected override HVector TranslationDir(HVector axis, HVector up) => axis.Cross(up).Normal;
  }
}
