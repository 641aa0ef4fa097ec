using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using Line = BrileDor.Graphics.Model.Line;
using BrileDor.Tools.ViewModel;

namespace BrileDor.Graphics.ViewModel
{
  /// <summary>
  /// The view model shared by the viewport and the camera commands.
  /// </summary>
  public interface IVolumeViewModel : IViewModel, INotifyPropertyChanged
  {
    #region Borders

    /// <summary>
    /// The camera commands use Width as the view width in pixels to scale drags. A zero width would
    /// divide by zero.
    /// </summary>
    Size CellSize { get; set; }

    Size PhysicalSize { get; set; }

    double PixelSpacing { get; }

    double AspectRatio { get; }

    #endregion

    #region Camera Properties

    HVector CameraDir { get; }

    /// <summary>
    /// The pan command moves along this for vertical drags.
    /// </summary>
    HVector CameraUp { get; }

    HVector CamPosition { get; set; }

    HVector Target { get; set; }

    double FocalLength { get; set; }

    /// <summary>
    /// The camera commands read this and assign it whole. Pan uses its X axis and its translation,
    /// and rotation keeps its translation.
    /// </summary>
    XForm ReverseCamXForm { get; set; }

    ProjectionMode CameraMode { get; set; }

    /// <summary>
    /// The pan command multiplies by this, so a wider field of view pans further per pixel.
    /// </summary>
    double FOV { get; set; }

    double NearPlane { get; set; }

    double FarPlane { get; set; }

    #endregion

    #region Cursor Position(x,y,z)
    HVector CursorPos { get; set; }
    #endregion

    #region 3D scene

    IScene Scene { get; }

    IBasicNode SceneRoot { get; }

    Visual Viewport3d { get; set; }

    /// <summary>
    /// 绘制漫游地球所需要的图像
    /// </summary>
    Visual RingView { get; set; }

    /// <summary>
    /// 在漫游视角下，光线照射方向与观察方向是相互独立的。
    /// 虽然直接设置光线方向与照射方向相同即可。 
    /// </summary>
    IDirectionLight MovLight { get; }


    #endregion

    #region Grid
    ICollection<Line> Grid { get; }

    bool GridVisibility { get; set; }

    float GridInterval { get; set; }

    Color GridColour { get; set; }

    #endregion

    #region Bounding Cube
    bool DrawCube { get; set; }

    float CubeSize { get; set; }

    HVector CubeCenter { get; }

    XForm CubeXForm { get; set; }
    #endregion

    #region Markers

    Color MarkerColor { get; }

    double MarkerRadius { get; set; }

    IList<IPositionValue> Markers { get; }

    #endregion

    #region Background

    Color BackGroundUpper { get; set; }

    Color BackGroundLower { get; set; }

    ICollection<ScreenMessage> StringMsgs { get; }

    #endregion
    /// <summary>
    /// This is the moving XYZ control rings that appear on the spot 
    /// you left-button-down on a mesh in 3D, and then hover away while
    /// still holding down the button.
    /// </summary>
    ControlRing RingX { get; }

    ControlRing RingY { get; }

    ControlRing RingZ { get; }

    ControlOrthoRing RingOrtho { get; }

    bool ShowRing { get; set; }

    /// <summary>
    /// returns a transform matrix of the selected Node
    /// this is used to provide this information in order to
    /// to correctly draw the control ring.
    /// </summary>
    XForm SelectedNodeTransform { get; }
    #region Method

    void SetCameraDirection(HVector camDir, HVector up);

    void FitViewVolume();

    HVector Unproject(Point pointToConvert);

    Point Project(HVector wcs);

    IList<Point> Project(ICollection<LineSeg> polyline, XForm transform, int limit);

    /// <summary>
    /// Returns the ray under a screen point.
    /// </summary>
    LineSeg GetRay(Point point);

    #endregion
  }
}
