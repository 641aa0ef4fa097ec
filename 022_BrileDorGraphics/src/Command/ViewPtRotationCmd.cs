/*
 * Orbits the view camera by rotating the view model's ReverseCamXForm as the mouse moves, keeping
 * the camera position fixed. Each Execute rotates by the step since the previous point, so the
 * rotations accumulate. Undo puts back the start pose and Redo puts back the latest pose.
 */
using System;
using System.Windows;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Tools.Commands;

namespace BrileDor.Graphics.Command
{
  public class ViewPtRotationCmd : IMetaCommand, IPointCmd
  {
    #region Constructors and Destructor
    public ViewPtRotationCmd(IVolumeViewModel vm)
    {
      this.vm = vm;

      // A separate copy of the start pose, since the first Execute changes the live transform.
      original = (XForm)vm.ReverseCamXForm.Clone();
      cmdPos = vm.ReverseCamXForm;
    }
    #endregion
    #region Private Properties
    IVolumeViewModel vm { get; }
    #endregion
    #region Private Member data
    /// <summary>
    /// float.MinValue marks that no point has been seen yet, so the first Execute has a zero step.
    /// </summary>
    private Point oldPt = new Point(float.MinValue, float.MinValue);
    XForm original;
    XForm cmdPos;
    #endregion

    public void Undo()
    {
      vm.ReverseCamXForm = original;
    }

    public void Redo()
    {
      vm.ReverseCamXForm = cmdPos;
    }

    public void Execute(object parameter)
    {
      if (parameter == null)
      {
        return;
      }
      var pt = (Point)parameter;

      if (oldPt.X == float.MinValue)
        oldPt = pt;

      Vector diff = pt - oldPt;

      // The angle is 4π per cell width of travel: moving a quarter of CellSize.Width gives π, a
      // half turn.
      double dAngle = 4 * Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y) * Math.PI / vm.CellSize.Width;

      var originalTranslation = vm.ReverseCamXForm.Translation;
      cmdPos.Translation = new HVector(0, 0, 0, 1);
      // The axis (-dy, -dx, 0) lies across the drag, so the view turns in the direction of the
      // mouse.
      cmdPos *= XForm.Rotate(-diff.Y, -diff.X, 0, dAngle);
      cmdPos.Translation = originalTranslation;

      vm.ReverseCamXForm = this.cmdPos;
      oldPt = pt;
    }

    public string Name
    {
      get { return "View Rotation Cmd"; }
    }

    public override string ToString()
    {
      return this.Name;
    }
  }

}
