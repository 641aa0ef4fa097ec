/*
 * Loads a mesh into the viewport, lets the user pick up to three reference points on it as red
 * spheres and drag them across its surface, and on closing turns them into the alignment matrix
 * RTMatrix. Ctrl plus double-click adds a point. Ctrl plus a click on a sphere sets
 * adjustSphereModelNo. Ctrl plus mouse movement then moves that sphere, and releasing the mouse
 * ends the drag. The selectPts collection is the shared state: its CollectionChanged handler adds
 * and removes spheres in the viewport, and Window_OnClosing reads it. RTMatrix stays the identity
 * unless three points exist at closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using ModelReadWrite;
using MyGeometry;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace Orthodontic_Archiving
{
    public partial class AlignWindow : Window
    {
        #region 成员变量

        /// <summary>
        /// Shared instance that supplies the output folder and current culture; SetLanguage writes
        /// the chosen culture back into it.
        /// </summary>
        private MyData myData = MyData.GetInstance();

        /// <summary>
        /// Picked spheres in pick order, null until the first pick; indices 0 to 2 define the
        /// closing transform, and every add or remove is mirrored into the viewport by
        /// selectPtsOnCollectionChanged.
        /// </summary>
        ObservableCollection<SphereVisual3D> selectPts;

        #endregion

        #region 属性

        /// <summary>
        /// Set by loadUpModel; hit-test callbacks compare against this reference to tell a model
        /// hit from any other mesh.
        /// </summary>
        public MeshGeometryVisual3D DisplayModel { get; private set; }

        #endregion

        #region 构造函数

        public AlignWindow()
        {
            InitializeComponent();
            // Starts as the identity so a caller reading it after a close with fewer than three
            // points gets no transform.
            RTMatrix = Matrix3D.Identity;
        }

        private void alignWindow_OnInitialized(object sender, EventArgs e)
        {
            loadLanguage();
        }

        private void loadLanguage()
        {
            SetLanguage(myData.CurrentCultureInfo);
        }

        /// <summary>
        /// Builds the dictionary path from culture.Name, so "en-US" loads Lang/OA-en-US.xaml; if
        /// that load throws, the en-US dictionary is used instead, yet the requested culture is
        /// still stored.
        /// </summary>
        public void SetLanguage(CultureInfo culture)
        {
            var resource = (ResourceDictionary) null;

            try
            {
                resource = System.Windows.Application.LoadComponent(new
                        Uri("/Orthodontic_Archiving;component/Lang/OA-" + culture.Name + ".xaml",
                            UriKind.Relative)) as
                    ResourceDictionary;
            }
            catch (Exception)
            {
                resource = System.Windows.Application.LoadComponent(new
                        Uri("/Orthodontic_Archiving;component/Lang/OA-en-US.xaml",
                            UriKind.Relative)) as
                    ResourceDictionary;
            }

            if (resource != null)
            {
                myData.CurrentCultureInfo = culture;
                // Clearing before adding replaces the language rather than stacking dictionaries,
                // so only one set of strings is in effect.
                if (Resources.MergedDictionaries.Count > 0)
                {
                    Resources.MergedDictionaries.Clear();
                }

                Resources.MergedDictionaries.Add(resource);
            }
        }

        #endregion

        #region 事件

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The model is loaded only when both files exist in the output folder, and only the
            // first of them is shown; otherwise the viewport stays empty.
            if (File.Exists(myData.OutputPath + "\\SHANG.XING")&&
                File.Exists(myData.OutputPath + "\\XIA.XING"))
            {
                loadUpModel(myData.OutputPath + "\\SHANG.XING");
            }
            // Fits the camera to the content, animating over 500 milliseconds.
            mainViewport3d.ZoomExtents(500);

            ((OrthographicCamera)mainViewport3d.Viewport.Camera).NearPlaneDistance = -200;
        }
        /// <summary>
        /// Reads the STL facets, drops the previous model from the viewport, rebuilds a mesh one
        /// triangle per facet and adds it with a light cyan material.
        /// </summary>
        private void loadUpModel(string filename)
        {
            Facet[] facets;
            STLReadWrite.ReadSTL(filename, out facets);

            mainViewport3d.Children.Remove(DisplayModel);
            var builder = new MeshBuilder();
            foreach (var facet in facets)
            {
                builder.AddTriangle(facet.P1, facet.P2, facet.P3);
            }
            DisplayModel = new MeshGeometryVisual3D();
            // ToMesh(false) leaves the geometry unfrozen.
            DisplayModel.MeshGeometry = builder.ToMesh(false);
            DisplayModel.Material = MaterialHelper.CreateMaterial(Colors.LightCyan);

            // A zero translation keeps file coordinates; the hit callbacks still map hit points
            // through the visual's transform into world space.
            DisplayModel.Transform = new TranslateTransform3D(0, 0, 0);
            mainViewport3d.Children.Add(DisplayModel);
        }

        /// <summary>
        /// The first click of a double-click arrives with ClickCount 1, so it also runs sphere
        /// selection before the second click adds a point.
        /// </summary>
        private void MainViewport3d_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton==MouseButtonState.Pressed&&e.ClickCount==2&&Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                Point p = e.GetPosition(mainViewport3d);
                PointHitTestParameters hitParams = new PointHitTestParameters(p);
                VisualTreeHelper.HitTest(mainViewport3d, null, ResultCallback_SelectPos, hitParams);
            }
            else if (e.LeftButton == MouseButtonState.Pressed&&e.ClickCount==1&&Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                Point p = e.GetPosition(mainViewport3d);
                PointHitTestParameters hitParams = new PointHitTestParameters(p);
                VisualTreeHelper.HitTest(mainViewport3d, null, ResultCallback_SelectSphere, hitParams);
            }
        }

        #region 调位参考点位置
        /// <summary>
        /// A model hit adds a sphere at the world-space hit point. A sphere hit selects that sphere
        /// for dragging. Any other visual returns Continue so later hits are examined. Once three
        /// points exist, it stops without adding.
        /// </summary>
        public HitTestResultBehavior ResultCallback_SelectPos(HitTestResult result)
        {
            if (selectPts != null && selectPts.Count >= 3)
            {
                return HitTestResultBehavior.Stop;
            }

            if (result is RayHitTestResult rayHitTestResult)
            {
                if (rayHitTestResult is RayMeshGeometry3DHitTestResult rayMeshGeometry3DHitTestResult)
                {
                    if (rayMeshGeometry3DHitTestResult.VisualHit is MeshGeometryVisual3D mgv3d)
                    {
                        if (mgv3d == DisplayModel)
                        {
                            var pointHit = new Point3D();
                            var transform3d = Visual3DHelper.GetTransform(rayMeshGeometry3DHitTestResult.VisualHit);
                            pointHit = transform3d.Transform(rayMeshGeometry3DHitTestResult.PointHit);
                            if (selectPts == null)
                            {
                                selectPts = new ObservableCollection<SphereVisual3D>();
                                selectPts.CollectionChanged += selectPtsOnCollectionChanged;
                            }
                            SphereVisual3D s = new SphereVisual3D();
                            s.Center = pointHit;
                            s.Radius = 0.5;
                            s.Fill = new SolidColorBrush(Colors.Red);
                            selectPts.Add(s);
                        }
                    }
                    else if (rayMeshGeometry3DHitTestResult.VisualHit is SphereVisual3D sv3d)
                    {
                        var v = rayMeshGeometry3DHitTestResult.VisualHit as SphereVisual3D;

                        // If the sphere is not found, adjustSphereModelNo keeps its previous
                        // value.
                        for (int i = 0; i < selectPts.Count; ++i)
                        {
                            if (v == selectPts[i])
                            {
                                adjustSphereModelNo = i;
                            }
                        }
                    }
                    else
                    {
                        return HitTestResultBehavior.Continue;
                    }
                }
            }

            return HitTestResultBehavior.Stop;
        }
        #endregion

        #region 调位参考小球位置
        /// <summary>
        /// Only sphere hits select; any other visual returns Continue, so the ray can reach a
        /// sphere in a later result.
        /// </summary>
        public HitTestResultBehavior ResultCallback_SelectSphere(HitTestResult result)
        {
            if (result is RayHitTestResult rayHitTestResult)
            {
                if (rayHitTestResult is RayMeshGeometry3DHitTestResult rayMeshGeometry3DHitTestResult)
                {
                    if (rayMeshGeometry3DHitTestResult.VisualHit is SphereVisual3D sv3d)
                    {
                        var v = rayMeshGeometry3DHitTestResult.VisualHit as SphereVisual3D;
                        for (int i = 0; i < selectPts.Count; ++i)
                        {
                            if (v == selectPts[i])
                            {
                                adjustSphereModelNo = i;
                            }
                        }
                    }
                    else
                    {
                        return HitTestResultBehavior.Continue;
                    }

                }
            }
            return HitTestResultBehavior.Stop;
        }
        #endregion

        /// <summary>
        /// Index into selectPts of the sphere being dragged; -1 means none. The mouse-down
        /// callbacks set it and MainViewport3d_PreviewMouseUp resets it.
        /// </summary>
        int adjustSphereModelNo = -1;
        /// <summary>
        /// With Ctrl held, every move runs a hit test; the callback does nothing unless a sphere is
        /// selected.
        /// </summary>
        private void MainViewport3d_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                Point p = e.GetPosition(mainViewport3d);
                PointHitTestParameters hitParams = new PointHitTestParameters(p);
                VisualTreeHelper.HitTest(mainViewport3d, null, ResultCallback_AdjustPos_MoveModel, hitParams);
            }
        }
        #region 调位平移模型
        /// <summary>
        /// The dragged sphere sits under the cursor, so non-model hits return Continue to let the
        /// ray reach the model behind it; the sphere's center then snaps to that surface point.
        /// </summary>
        public HitTestResultBehavior ResultCallback_AdjustPos_MoveModel(HitTestResult result)
        {
            if (adjustSphereModelNo == -1)
            {
                return HitTestResultBehavior.Stop;
            }

            if (result is RayHitTestResult rayHitTestResult)
            {
                if (rayHitTestResult is RayMeshGeometry3DHitTestResult rayMeshGeometry3DHitTestResult)
                {
                    if (rayMeshGeometry3DHitTestResult.VisualHit is MeshGeometryVisual3D mgv3d)
                    {
                        if (mgv3d == DisplayModel)
                        {
                            var transform3d = Visual3DHelper.GetTransform(rayMeshGeometry3DHitTestResult.VisualHit);
                            var pointHit = transform3d.Transform(rayMeshGeometry3DHitTestResult.PointHit);

                            selectPts[adjustSphereModelNo].Center = pointHit;
                        }
                    }
                    else
                    {
                        return HitTestResultBehavior.Continue;
                    }

                }
            }

            return HitTestResultBehavior.Stop;
        }
        #endregion

        /// <summary>
        /// Only Add and Remove are mirrored; other actions leave the viewport unchanged.
        /// </summary>
        private void selectPtsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (SphereVisual3D sphere3d in e.OldItems)
                {
                    mainViewport3d.Children.Remove(sphere3d);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (SphereVisual3D sphere3d in e.NewItems)
                {
                    mainViewport3d.Children.Add(sphere3d);
                }
            }
        }


        private void MainViewport3d_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            adjustSphereModelNo = -1;
        }

        /// <summary>
        /// Delegates to Plane from MyGeometry to get the normal of the plane through the three
        /// points.
        /// </summary>
        Vector3D getPlaneNormal(Point3D p1, Point3D p2, Point3D p3)
        {
            return new Plane(p1, p2, p3).Normal();
        }
        public Matrix3D RTMatrix { get; private set; }

        /// <summary>
        /// Averages all points into a centroid and rotates the centroid-to-first-point vector onto
        /// +Y. It then translates the mapped centroid to the origin, rotates the normal of the
        /// three mapped points onto -Z, and finally shifts along X by the centroid's mapped X.
        /// Transform3DGroup applies children in the order they are added, so each step acts on the
        /// previous result.
        /// </summary>
        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            if (selectPts == null || selectPts.Count < 3)
            {
                return;
            }

            var transform = new Transform3DGroup();
            var center = new Point3D(0, 0, 0);
            for (int i = 0; i < selectPts.Count; ++i)
            {
                center.X += selectPts[i].Center.X;
                center.Y += selectPts[i].Center.Y;
                center.Z += selectPts[i].Center.Z;
            }

            center.X /= Convert.ToDouble(selectPts.Count);
            center.Y /= Convert.ToDouble(selectPts.Count);
            center.Z /= Convert.ToDouble(selectPts.Count);

            var p1 = selectPts[0].Center;
            var p2 = selectPts[1].Center;
            var p3 = selectPts[2].Center;

            // Example: with p1 (2,0,0), p2 (-1,1,0) and p3 (-1,-1,0), the centroid is the origin
            // and normal1 is (2,0,0); the cross product with +Y is (0,0,2) and the angle is 90
            // degrees, so p1 maps to (0,2,0).
            var normal1 = new Vector3D(p1.X - center.X, p1.Y - center.Y, p1.Z - center.Z);
            var targetAxis = new Vector3D(0, 1, 0);
            transform.Children.Add(new RotateTransform3D(
                new AxisAngleRotation3D(
                    Vector3D.CrossProduct(normal1, targetAxis),
                    Vector3D.AngleBetween(normal1, targetAxis))));

            // The first rotation turns about an axis through the origin, which moves the centroid,
            // so its new position is measured before being translated away.
            var centerAfterTransform = center.MultiMatrix(transform.Value);

            var translate = new TranslateTransform3D(-centerAfterTransform.X, -centerAfterTransform.Y,
                -centerAfterTransform.Z);
            transform.Children.Add(translate);

            var normal2 = getPlaneNormal(p1.MultiMatrix(transform.Value),
                p2.MultiMatrix(transform.Value),
                p3.MultiMatrix(transform.Value));
            var targetAxis2 = new Vector3D(0, 0, -1);
            transform.Children.Add(new RotateTransform3D(
                new AxisAngleRotation3D(
                    Vector3D.CrossProduct(normal2, targetAxis2),
                    Vector3D.AngleBetween(normal2, targetAxis2))));
            var centerAfterTransform2 = center.MultiMatrix(transform.Value);

            var translate2 = new TranslateTransform3D(-centerAfterTransform2.X, 0, 0);
            transform.Children.Add(translate2);

            // Callers read this after the window closes; closing is never cancelled here.
            RTMatrix = transform.Value;
        }
    }
    #endregion
}
