using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrileDor.Graphics.DataAccess;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using BrileDor.Tools.Commands;

namespace BrileDor.Graphics.ViewModel
{
    public enum ProjectionMode
    {
        /// <summary>
        /// Uses FOV for the view angle.
        /// </summary>
        PERSPECTIVE,
        /// <summary>
        /// FOV is not used in this mode.
        /// </summary>
        ORTHOGONAL
    }

    /// <summary>
    /// Model for 3D view of volume visualisation.
    /// </summary>
    public interface IVolumeViewModel2
    {
        IMetaCommand ActiveCmd { get; set; }
        bool AltPressed { get; set; }
        double AspectRatio { get; }
        Color BackGroundLower { get; set; }
        Color BackGroundUpper { get; set; }
        HVector CameraDir { get; }
        ProjectionMode CameraMode { get; set; }
        HVector CameraUp { get; }
        HVector CamPosition { get; set; }

        /// <summary>
        /// The cellsize of the camera aperture. This is used to set the viewing angle.
        /// </summary>
        Size CellSize { get; set; }
        IGeometryNode ConeNode { get; }
        bool CtrlPressed { get; set; }
        HVector CubeCenter { get; }
        float CubeSize { get; set; }

        /// <summary>
        /// XForm to map strokes to dataset axis system (like Common.SceneReferenceAxis).
        /// </summary>
        XForm CubeXForm { get; set; }
        HVector CursorPos { get; set; }
        IGeometryNode CylinderNode { get; }
        bool DrawCube { get; set; }

        /// <summary>
        /// If both NearPlane and FarPlane are 0 the planes will be determined automatically.
        /// </summary>
        double FarPlane { get; set; }
        double FocalLength { get; set; }

        /// <summary>
        /// View angle, only used in perspective mode.
        /// </summary>
        double FOV { get; set; }
        /// <summary>
        /// Derived from FOV; it is read-only here.
        /// </summary>
        double Fov2 { get; }
        ICollection<BrileDor.Graphics.Model.Line> Grid { get; }
        Color GridColour { get; set; }
        float GridInterval { get; set; }
        double GridLineWidth { get; set; }
        ScreenMessage GridSizeText { get; }
        bool GridVisibility { get; set; }
        /// <summary>
        /// The inverse of PixelSpacing.
        /// </summary>
        double invPixelSpacing { get; }
        Color MarkerColor { get; }
        double MarkerRadius { get; set; }
        IList<IPositionValue> Markers { get; }

        /// <summary>
        /// Far distance at which indistinguishable short stick figure symbol is used instead of large one.
        /// </summary>
        double MaxRadius { get; set; }

        /// <summary>
        /// The directional light source that moves with the camera.
        /// </summary>
        IDirectionLight MovLight { get; }
        /// <summary>
        /// Used with FarPlane; when both are 0, the clipping planes are determined automatically.
        /// </summary>
        double NearPlane { get; set; }

        /// <summary>
        /// Size of the physical display rectangle on the screen.
        /// </summary>
        Size PhysicalSize { get; set; }
        double PixelSpacing { get; }

        /// <summary>
        /// Transform of camera coordinates into world coordinate space.
        /// </summary>
        XForm ReverseCamXForm { get; set; }
        ControlOrthoRing RingOrtho { get; }
        Visual RingView { get; set; }
        ControlRing RingX { get; }
        ControlRing RingY { get; }
        ControlRing RingZ { get; }
        IScene Scene { get; set; }
        /// <summary>
        /// The root for the objects in the scene.
        /// </summary>
        IBasicNode SceneRoot { get; }

        /// <summary>
        /// Node selected by user for editing pose.
        /// </summary>
        IGeometryNode SelectedNode { get; set; }
        /// <summary>
        /// Transform of selected geometry node in world.
        /// </summary>
        XForm SelectedNodeTransform { get; }
        bool ShiftPressed { get; set; }

        bool ShowRing { get; set; }
        ICollection<ScreenMessage> StringMsgs { get; }
        HVector Target { get; set; }
        ICommand ViewControlCommand { get; }
        Visual Viewport3d { get; set; }

        void AddMarker(ICollection<IPositionValue> points);
        void AddMarker(IPositionValue point);
        void ClearLines();

        /// <summary>
        /// Moves the camera so as to fit the scene in the view volume.
        /// </summary>
        void FitViewVolume();
        /// <summary>
        /// Builds the ray in world space that runs through the given screen point, as used for
        /// picking and for casting into the volume.
        /// </summary>
        LineSeg GetRay(Point point);

        /// <summary>
        /// Selects a leaf geometry node
        /// </summary>
        /// <param name="point">Position on the screen</param>
        /// <returns>The visible node at the position.</returns>
        IBasicNode Pick(Point point);
        /// <summary>
        /// Called on both key down and key up, so modifier flags such as ShiftPressed can be kept
        /// current.
        /// </summary>
        void ProcessKeyEvent(Key key, bool isDown);
        /// <summary>
        /// Reports a press or release of one mouse button, together with the 3D point under the
        /// cursor, so that picking and ring dragging can use scene coordinates.
        /// </summary>
        void ProcessMouseButtonEvent(Point pos, HVector p3d, MouseButton buttonChanged, bool isPressed);
        void ProcessMouseDoubleClick(Point pos, HVector p3d, MouseButton buttonChanged);
        void ProcessMouseMove(Point pos, bool leftButton, bool rightButton, bool middleButton);
        /// <summary>
        /// Same as the overload without pos3D, but also passes the scene point under the cursor for
        /// commands that work in world space.
        /// </summary>
        void ProcessMouseMove(Point pos, HVector pos3D, bool leftButton, bool rightButton, bool middleButton);
        void ProcessMouseUp(Point pos, bool leftButton, bool rightButton, bool middleButton);
        void ProcessMouseWheel(Point pos, int delta, bool leftButton, bool rightButton, bool middleButton);

        /// <summary>
        /// Projects points on the scene to viewport.
        /// </summary>
        /// <param name="wcs">The point to project.</param>
        /// <returns>The screen position.</returns>
        Point Project(HVector wcs);
        /// <summary>
        /// Projects a polyline, with each segment taken through the given transform, to screen
        /// points; limit bounds how much of the polyline is projected.
        /// </summary>
        IList<Point> Project(ICollection<LineSeg> polyline, XForm transform, int limit);
        /// <summary>
        /// Tests whether the point, given relative to the reference visual, lies on one of the
        /// rotation rings, and returns a string naming the ring that was hit.
        /// </summary>
        string RingHitTest(Visual reference, Point point);
        /// <summary>
        /// Sets the view direction and the up vector together, since neither one fixes the
        /// orientation on its own.
        /// </summary>
        void SetCameraDirection(HVector camDir, HVector up);
        /// <summary>
        /// Inverse of Project: maps a viewport point back to a point in the scene.
        /// </summary>
        HVector Unproject(Point pointToConvert);
        /// <summary>
        /// Places the rotation rings around center with the given radius, oriented by transform, so
        /// they follow the selected node's pose.
        /// </summary>
        void UpdateCircles(XForm transform, HVector center, double radius);
    }
}
