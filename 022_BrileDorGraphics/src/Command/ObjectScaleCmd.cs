/*
 * Scales a geometry node from a mouse drag, with undo and redo. The first two constructors record
 * a start point and one or two pairs of a model direction and its on-screen direction. Each
 * Execute with a Point projects the drag onto those screen directions, builds a scale matrix, and
 * writes the result to the node's transform. The third constructor rebuilds a finished command
 * from logged parameters; Execute(null) reapplies CommandXForm and logs it. Undo and Redo switch
 * the node between OriginalXForm and CommandXForm.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using log4net;
using BrileDor.Graphics.Model;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Tools.Commands;

namespace BrileDor.Graphics.Command
{
  public class ObjectScaleCmd : IMetaCommand2, IPointCmd
  {
    protected static IValueConverter ByteConverter { get; } = new Tools.Converter.ByteStringConverter();

    public ObjectScaleCmd(IGeometryNode node, Point pt, HVector scaleDir, Vector screenDir, ILog logger)
    {
      Node = node;
      // Cloned so that OriginalXForm keeps the start pose while CommandXForm is replaced on each
      // drag step.
      OriginalXForm = node.Transform.Clone() as XForm;
      CommandXForm = node.Transform;
      ScreenDirection = screenDir;
      ScaleDir = scaleDir;
      startPt = pt;
      Logger = logger;
    }

    public ObjectScaleCmd(IGeometryNode node, Point pt, HVector scaleDir, Vector screenDir, HVector scaleDir2, Vector screenDir2, ILog logger)
      : this(node, pt, scaleDir, screenDir, logger)
    {
      ScreenDirection2 = screenDir2;
      ScaleDir2 = scaleDir2;
    }

    public ObjectScaleCmd(IGeometryNode node, object[] parameters, ILog logger)
    {
      Node = node;
      // Here OriginalXForm is the node's current transform object, not a copy. parameters[2] holds
      // the matrix as text, turned back into a double array by the same ByteConverter that Log
      // uses.
      OriginalXForm = node.Transform;
      CommandXForm = new XForm((double[])ByteConverter.ConvertBack(parameters[2], typeof(double[]), null, null));
      Logger = logger;
    }

    public IGeometryNode Node { get; }
    public XForm OriginalXForm { get; }
    /// <summary>
    /// When set, Execute scales in the frame this transform defines, not directly after the
    /// original transform.
    /// </summary>
    public XForm AncestorXForm { get; set; }

    public XForm CommandXForm { get; set; }

    private Point startPt { get; }

    private Vector ScreenDirection { get; }

    /// <summary>
    /// A zero vector means there is no second axis, and Execute skips it.
    /// </summary>
    private Vector ScreenDirection2 { get; } = new Vector(0, 0);

    private HVector ScaleDir { get; }

    private HVector ScaleDir2 { get; } = new HVector(0, 0, 0, 0);

    protected ILog Logger { get; }

    public virtual string Name
    {
      get { return "ObjectScaleCmd"; }
    }

    public virtual void Redo()
    {
      Node.Transform = CommandXForm;
    }

    public virtual void Undo()
    {
      Node.Transform = OriginalXForm;
    }

    public virtual void Execute(object parameter)
    {
      if (parameter == null)
      {
        Node.Transform = CommandXForm;
        Log();
        return;
      }
      if (parameter.GetType() != typeof(Point))
        return;

      var pt = (Point)parameter;
      var diff = pt - startPt;
      // Projects the drag onto ScreenDirection by dividing the dot product by the squared length.
      // With screenDir (100,0) and a drag of (50,0), the result is 0.5 × ScaleDir.
      var scaleDirN = ScaleDir * (diff.X * ScreenDirection.X + diff.Y * ScreenDirection.Y) / (ScreenDirection.Length * ScreenDirection.Length);
      // Checked first, because a zero-length second direction would give a zero divisor.
      if (ScreenDirection2.LengthSquared > 0)
      {
        var scaleDirN2 = ScaleDir2 * (diff.X * ScreenDirection2.X + diff.Y * ScreenDirection2.Y) / (ScreenDirection2.Length * ScreenDirection2.Length);
        scaleDirN += scaleDirN2;
      }

      // Adding 1 turns the projected offsets into scale factors, so with no drag every factor is
      // 1. With ScaleDir (1,0,0) and the 0.5 projection, the factors become (1.5,1,1).
      scaleDirN.X += 1;
      scaleDirN.Y += 1;
      scaleDirN.Z += 1;
      var scale = XForm.Scale(scaleDirN);
      if (AncestorXForm == null)
      {
        CommandXForm = this.OriginalXForm * scale;
      }
      else //子坐标系下的执行scale， 最后需要坐标转换到到世界坐标系
      {
        // The scale is wrapped by the ancestor's inverse and the ancestor, then applied before
        // OriginalXForm instead of after it.
        scale = AncestorXForm.GetInverse() * scale * AncestorXForm;
        CommandXForm = scale * OriginalXForm;
      }
      Node.Transform = CommandXForm;
    }

    public virtual void Log()
    {
      // Writes the command name, the node name and the whole CommandXForm matrix as text, using
      // the converter the third constructor reverses.
      Logger.Info(String.Format("{0}|{1}|{2}",
                                "ObjectScaleCmd",
                                Node.Name,
                                ByteConverter.Convert((double[])CommandXForm, typeof(string), null, null)));
    }
  }
}
