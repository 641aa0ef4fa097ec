/*
 * Moves a geometry node from a mouse drag, with undo and redo, in the same way as the scale
 * command. Each Execute with a Point projects the drag onto one or two screen directions. It sums
 * the matching model directions into an offset and combines the resulting translation matrix with
 * the original transform. Execute(null) reapplies CommandXForm and logs only its translation. The
 * third constructor rebuilds a command from such a logged translation.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using log4net;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Tools.Commands;

namespace BrileDor.Graphics.Command
{
  public class ObjectTranslateCmd : IMetaCommand2, IPointCmd
  {
    protected static IValueConverter ByteConverter { get; } = new Tools.Converter.ByteStringConverter();

    public ObjectTranslateCmd(IGeometryNode node, Point pt, HVector transDir, Vector screenDir, ILog logger)
    {
      Node = node;
      // Cloned so that Undo can restore the start pose after CommandXForm has been replaced.
      OriginalXForm = node.Transform.Clone() as XForm;
      CommandXForm = node.Transform;
      ScreenDirection = screenDir;
      TranslateDir = transDir;
      oldPt = pt;
      Logger = logger;
    }

    public ObjectTranslateCmd(IGeometryNode node, Point pt, HVector transDir, Vector screenDir, HVector transDir2, Vector screenDir2, ILog logger)
      : this(node, pt, transDir, screenDir, logger)
    {
      ScreenDirection2 = screenDir2;
      TranslateDir2 = transDir2;
    }

    public ObjectTranslateCmd(IGeometryNode node, object[] parameters, ILog logger)
    {
      Node = node;
      OriginalXForm = node.Transform;
      // This copy lets Translation be set below without changing OriginalXForm.
      CommandXForm = OriginalXForm.Clone() as XForm;
      // A string shorter than 64 characters leaves the copied transform unchanged, so the command
      // then reproduces the original pose.
      if ((parameters[2] as string).Length >= 64)
        CommandXForm.Translation = new HVector((double[])ByteConverter.ConvertBack(parameters[2], typeof(double[]), null, null));

      Logger = logger;
    }

    public IGeometryNode Node { get; }
    public XForm OriginalXForm { get; }
    public XForm AncestorXForm { get; set; }

    public XForm CommandXForm { get; set; }

    /// <summary>
    /// Never updated after construction, so each Execute measures the whole drag from its start and
    /// replaces the previous offset rather than adding to it.
    /// </summary>
    private Point oldPt { get; }

    private Vector ScreenDirection { get; }

    private Vector ScreenDirection2 { get; } = new Vector(0, 0);

    private HVector TranslateDir { get; }

    private HVector TranslateDir2 { get; } = new HVector(0, 0, 0, 0);
    protected ILog Logger { get; }

    public override string ToString()
    {
      return Name;
    }

    public virtual string Name
    {
      get { return "ObjectTranslateCmd"; }
    }

    #region IMetaCommand2 Members

    public virtual void Redo()
    {
      Node.Transform = CommandXForm;
    }

    public virtual void Undo()
    {
      Node.Transform = OriginalXForm;
    }

    #endregion

    #region IPointCmd Member

    public virtual void Execute(object parameter)
    {
      if (parameter == null)// Undo or Redo
      {
        Node.Transform = CommandXForm;
        Log();
        return;
      }
      if (parameter.GetType() != typeof(Point))
        return;

      var pt = (Point)parameter;
      var diff = pt - oldPt;
      // Projects the drag onto ScreenDirection. With screenDir (0,200) and a drag of (0,50), the
      // result is 50·200/40000 = 0.25 × TranslateDir.
      var transDirN = TranslateDir * (diff.X * ScreenDirection.X + diff.Y * ScreenDirection.Y) / (ScreenDirection.Length * ScreenDirection.Length);
      // Only a supplied second direction is added; a zero length would give a zero divisor.
      if (ScreenDirection2.LengthSquared != 0)
        transDirN += TranslateDir2 * (diff.X * ScreenDirection2.X + diff.Y * ScreenDirection2.Y) / (ScreenDirection2.Length * ScreenDirection2.Length);
      XForm transform = XForm.Translate(transDirN);

      if (AncestorXForm == null)
      {
        CommandXForm = this.OriginalXForm * transform;
      }
      else //子坐标系下的执行translate， 最后需要坐标转换到到世界坐标系
      {
        // The offset is wrapped by the ancestor's inverse and the ancestor, then applied before
        // OriginalXForm instead of after it.
        transform = AncestorXForm.GetInverse() * transform * AncestorXForm;
        CommandXForm = transform * OriginalXForm;
      }

      Node.Transform = CommandXForm;
    }
    #endregion

    #region Logging

    //NodeType|Name|Transform.Translation
    public virtual void Log()
    {
      // Logs only the translation, which is the only part the third constructor restores.
      Logger.Info(String.Format("{0}|{1}|{2}",
                                "ObjectTranslateCmd",
                                Node.Name,
                                ByteConverter.Convert((double[])CommandXForm.Translation, typeof(string), null, null)));
    }
    #endregion
  }
}
