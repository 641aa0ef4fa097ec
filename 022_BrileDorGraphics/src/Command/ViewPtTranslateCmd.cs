/*
 * Pans the view camera by shifting the translation of ReverseCamXForm with each mouse step. Each
 * Execute moves the camera along its X axis and up vector by the step since the last point, so
 * pans accumulate. Undo and Redo restore saved translations rather than separate matrices.
 */
using System.Windows;
using BrileDor.Graphics.ViewModel;
using BrileDor.MathLib;
using Vector = System.Windows.Vector;
using BrileDor.Tools.Commands;

namespace BrileDor.Graphics.Command
{
  public class ViewPtTranslateCmd : IMetaCommand, IPointCmd
  {
    #region Private Member data

    /// <summary>
    /// float.MinValue marks that no point has been seen yet, so the first step is zero.
    /// </summary>
    private Point oldPt = new Point(float.MinValue, float.MinValue);
    XForm original;
    XForm cmdPos;
    HVector originalTranslation;
    HVector cmdTranslation;
    IVolumeViewModel vm;
    #endregion
    public ViewPtTranslateCmd(IVolumeViewModel vm)
    {
      this.vm = vm;
      // original and cmdPos refer to the same transform object, so Undo and Redo restore the pose
      // by resetting Translation from the two saved vectors.
      original = vm.ReverseCamXForm;
      cmdPos = vm.ReverseCamXForm;
      originalTranslation = original.Translation;
      cmdTranslation = cmdPos.Translation;
    }

    public void Undo()
    {
      original.Translation = originalTranslation;
      vm.ReverseCamXForm = original;


    }

    public void Redo()
    {
      cmdPos.Translation = cmdTranslation;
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
      // For example, a move 100 pixels right with FOV 1 and a cell width of 200 shifts the
      // translation by −1 along cmdPos.X.
      HVector panDirection = -diff.X * cmdPos.X + diff.Y * vm.CameraUp;
      cmdPos.Translation += panDirection * vm.FOV * 2 / vm.CellSize.Width;
      cmdTranslation = cmdPos.Translation;

      vm.ReverseCamXForm = this.cmdPos;
      oldPt = pt;
    }

    public string Name
    {
      get { return "View Translate Cmd"; }
    }

    public override string ToString()
    {
      return Name;
    }
  }

}
