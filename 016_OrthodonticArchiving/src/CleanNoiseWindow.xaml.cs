/*
 * Lets the user cut unwanted parts off an STL model by drawing a polygon over the 3D view. The
 * model's facets sit in an array beside a same-length array of inside/outside flags, and only
 * facets whose flag matches the chosen side are drawn. In edit mode, clicks build a screen-space
 * polygon; OK projects every facet to the screen and flags it inside only when all three vertices
 * fall inside the polygon. Reserve drops the facets of the other side, Give Up resets the flags,
 * and Save keeps the largest piece of the shown mesh and overwrites the loaded file. LoadModel
 * must run before any button, since DisplayModel and both arrays start null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using HelixToolkit.Wpf;
using MyGeometry;
using System.Windows.Input;
using System.ComponentModel;
using System.Xaml;
using System.Globalization;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using ModelReadWrite;
using BrileDor.Geometry.Utilities;
using BrileDor.MathLib;
using Xceed.Wpf.Toolkit;
using Orthodontic_Archiving.Methods;
using Polygon = System.Windows.Shapes.Polygon;
using Line = System.Windows.Shapes.Line;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace Orthodontic_Archiving
{
    /// <summary>
    /// CleanNoiseWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CleanNoiseWindow : Window
    {
        public MeshGeometryVisual3D DisplayModel { get; private set; }
        /// <summary>
        /// Facets read from the STL file; kept the same length as is_inside_or_not by LoadModel and
        /// btn_Reserve_Click.
        /// </summary>
        private Facet[] model_faces;
        /// <summary>
        /// Per-facet flag, matched by index to model_faces: true when the last polygon test put the
        /// facet inside.
        /// </summary>
        private bool[] is_inside_or_not;

        MyData myData = MyData.GetInstance();
        Polygon noisePolygon;
        /// <summary>
        /// Side chosen by the Show Inside/Outside buttons; it decides which facets are drawn, which
        /// Reserve keeps and what Give Up resets the flags to.
        /// </summary>
        bool currentSelect_IsInsideOrNot = true;
        string filename = string.Empty;
        /// <summary>
        /// Rubber-band lines for the polygon being drawn; they are created in Window_Loaded, so
        /// mouse moves must not reach the handler before that.
        /// </summary>
        Line currentLine, currentLastLine;



        public CleanNoiseWindow()
        {
            InitializeComponent();
        }

        private void cleanNoiseWindow_OnInitialized(object sender, EventArgs e)
        {
            loadLanguage();
        }

        private void loadLanguage()
        {
            SetLanguage(myData.CurrentCultureInfo);
        }

        /// <summary>
        /// Loads the resource dictionary named after the culture and falls back to en-US if loading
        /// throws. The culture is stored even when the fallback is used, and the merged
        /// dictionaries are cleared first, so only one language dictionary is active at a time.
        /// </summary>
        public void SetLanguage(CultureInfo culture)
        {
            ResourceDictionary rd = null;
            try
            {
                rd = Application.LoadComponent(new Uri(@"/Orthodontic_Archiving;component/Lang/OA-" + culture.Name + ".xaml",
                                                                UriKind.Relative)) as ResourceDictionary;

            }
            catch (Exception)
            {
                rd = Application.LoadComponent(new Uri(@"/Orthodontic_Archiving;component/Lang/OA-en-US.xaml",
                                                                 UriKind.Relative)) as ResourceDictionary;
            }

            if (rd != null)
            {
                myData.CurrentCultureInfo = culture;
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(rd);
            }
        }


        /// <summary>
        /// A missing file leaves every field as it was. Otherwise all facets start flagged inside,
        /// so the whole model is drawn.
        /// </summary>
        public void LoadModel(string _filename)
        {
            if (File.Exists(_filename))
            {
                filename = _filename;
                DisplayModel = new MeshGeometryVisual3D();

                STLReadWrite.ReadSTL(filename, out model_faces);

                is_inside_or_not = new bool[model_faces.Length];
                for (int i = 0; i < is_inside_or_not.Length; i++)
                {
                    is_inside_or_not[i] = true;
                }
                createDisplayModel(true);
            }
        }

        private void createDisplayModel(bool isInside)
        {
            // The visual is removed before being added again at the end, so repeated calls do not
            // add it to the viewport twice.
            mainViewport3d.Children.Remove(DisplayModel);

            MeshBuilder mb = new MeshBuilder();

            int count = 0;
            foreach (Facet fa in model_faces)
            {
                // Only facets on the requested side are added. With 10 facets of which 7 are
                // flagged true, passing false draws the other 3.
                if (is_inside_or_not[count] == isInside)
                {
                    mb.AddTriangle(fa.P1, fa.P2, fa.P3);
                }
                count++;
            }

            DisplayModel.MeshGeometry = mb.ToMesh();
            DisplayModel.Material = MaterialHelper.CreateMaterial(Colors.LightCyan);
            // Resets any earlier transform to none, so the drawn mesh stays in STL coordinates,
            // which determineInsideOrNot projects directly.
            DisplayModel.Transform = new TranslateTransform3D(0, 0, 0);
            mainViewport3d.Children.Add(DisplayModel);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lb_version.Content = ApplicationInfo.Version.ToString();

            currentLine = new Line();
            currentLine.Stroke = new SolidColorBrush(Colors.DarkOrchid);
            currentLine.StrokeThickness = 2;
            currentLine.IsHitTestVisible = false;

            currentLastLine = new Line();
            currentLastLine.Stroke = new SolidColorBrush(Colors.DarkOrange);
            currentLastLine.StrokeThickness = 2;
            currentLastLine.IsHitTestVisible = false;

            mainGrid.Children.Add(currentLine);
            mainGrid.Children.Add(currentLastLine);

            // A negative near plane lets the orthographic camera draw geometry lying behind its
            // position. The cast assumes the viewport's camera is orthographic.
            this.mainViewport3d.ZoomExtents(500);
            ((OrthographicCamera)this.mainViewport3d.Viewport.Camera).NearPlaneDistance = -200;
        }

        private void mainViewport3d_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (tgbtn_Edit.IsChecked == true)
            {
                //  新增雜訊點
                if (noisePolygon == null)
                {
                    noisePolygon = new Polygon();
                    noisePolygon.Stroke = new SolidColorBrush(Colors.Blue);
                    noisePolygon.StrokeThickness = 2;
                    mainGrid.Children.Add(noisePolygon);
                }

                // Points are in viewport coordinates, the same space Point3DtoPoint2D projects
                // facets into, so the polygon and the facets can be compared directly.
                Point p = e.GetPosition(mainViewport3d);
                noisePolygon.Points.Add(p);
            }
        }

        private void mainViewport3d_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Previews the closed polygon: one line runs from the last clicked point to the cursor
            // and the other from the cursor back to the first point.
            if (noisePolygon != null && noisePolygon.Points.Count != 0)
            {
                var lastpoint = noisePolygon.Points.Last();
                currentLine.X1 = lastpoint.X;
                currentLine.Y1 = lastpoint.Y;
                var mousepoint = e.GetPosition(mainViewport3d);
                currentLine.X2 = mousepoint.X;
                currentLine.Y2 = mousepoint.Y;

                currentLastLine.X1 = mousepoint.X;
                currentLastLine.Y1 = mousepoint.Y;
                var firstPoint = noisePolygon.Points.First();
                currentLastLine.X2 = firstPoint.X;
                currentLastLine.Y2 = firstPoint.Y;
            }
        }

        #region 背板按鈕事件

        /// <summary>
        /// Classifies the facets only if a polygon was started, then ends edit mode and shows the
        /// inside side.
        /// </summary>
        private void MenuItem_OK_Click(object sender, RoutedEventArgs e)
        {
            if (noisePolygon != null)
            {
                determineInsideOrNot();
                ClearPolygon();
            }
            tgbtn_Edit.IsChecked = false;
            btn_ShowInside_Click(null, null);
        }

        private void btn_ShowInside_Click(object sender, RoutedEventArgs e)
        {
            createDisplayModel(true);
            currentSelect_IsInsideOrNot = true;
        }

        private void btn_ShowOutside_Click(object sender, RoutedEventArgs e)
        {
            createDisplayModel(false);
            currentSelect_IsInsideOrNot = false;
        }

        /// <summary>
        /// Uses a winding test on the screen. For each projected vertex, it sums the signed angles
        /// that every polygon edge subtends, closing the polygon from the last point back to the
        /// first. The sum is about ±2π inside and about 0 outside. For the square
        /// (0,0),(10,0),(10,10),(0,10), point (5,5) gives four 90° angles, about 2π, while (20,5)
        /// gives 0. A facet stays inside only if none of its three vertices sums to about 0. The
        /// camera at the moment OK is pressed decides the projection.
        /// </summary>
        private void determineInsideOrNot()
        {
            HelixViewport3D vp = mainViewport3d;
            var polygonpoints = noisePolygon.Points;

            List<Facet> path_in_polygon = new List<Facet>();

            for (int i = 0; i < model_faces.Length; i++)
            {
                bool isInside = true;

                Point pp1 = Viewport3DHelper.Point3DtoPoint2D(vp.Viewport, model_faces[i].P1);
                Point pp2 = Viewport3DHelper.Point3DtoPoint2D(vp.Viewport, model_faces[i].P2);
                Point pp3 = Viewport3DHelper.Point3DtoPoint2D(vp.Viewport, model_faces[i].P3);

                Point[] allpoint = new Point[] { pp1, pp2, pp3 };
                for (int j = 0; j < 3; j++)
                {
                    var plane_angle = 0.0;
                    for (int k = 0; k < polygonpoints.Count; k++)
                    {
                        Vector3D v1 = new Vector3D(polygonpoints[k].X - allpoint[j].X,
                                                  polygonpoints[k].Y - allpoint[j].Y,
                                                  0);
                        Vector3D v2;
                        if (k + 1 < polygonpoints.Count)
                        {
                            v2 = new Vector3D(polygonpoints[k + 1].X - allpoint[j].X,
                                                       polygonpoints[k + 1].Y - allpoint[j].Y,
                                                       0);
                        }
                        else
                        {
                            v2 = new Vector3D(polygonpoints[0].X - allpoint[j].X,
                                                       polygonpoints[0].Y - allpoint[j].Y,
                                                       0);

                        }
                        double angle = Math.Acos(Vector3D.DotProduct(v1, v2) / v1.Length / v2.Length);
                        // Acos alone gives only 0..π, so the sign of the cross product's Z
                        // restores the turning direction, letting angles on either side cancel out
                        // for outside points.
                        if (Vector3D.CrossProduct(v1, v2).Z < 0)
                            angle = -1 * angle;

                        plane_angle += angle;
                    }
                    if (Math.Abs(plane_angle) < 0.00001)
                        isInside = false;
                }

                if (isInside == true)
                {
                    is_inside_or_not[i] = true;
                }
                else
                {
                    is_inside_or_not[i] = false;
                }
            }
        }



        private void ClearPolygon()
        {
            // The polygon shape stays in the grid and is reused for the next selection; only its
            // points and the preview lines are reset.
            noisePolygon.Points.Clear();
            currentLine.X1 = currentLine.Y1 = currentLine.X2 = currentLine.Y2 = 0;
            currentLastLine.X1 = currentLastLine.Y1 = currentLastLine.X2 = currentLastLine.Y2 = 0;
        }

        /// <summary>
        /// Makes the current selection permanent by rebuilding both arrays from the facets on the
        /// chosen side and flagging them all with that side. With 7 of 10 facets flagged inside and
        /// inside chosen, 7 facets remain. The view is not redrawn, since it already shows exactly
        /// those facets.
        /// </summary>
        private void btn_Reserve_Click(object sender, RoutedEventArgs e)
        {
            List<Facet> path_in_polygon = new List<Facet>();

            int count = 0;
            foreach (Facet fa in model_faces)
            {
                if (is_inside_or_not[count] == currentSelect_IsInsideOrNot)
                {
                    path_in_polygon.Add(fa);
                }
                count++;
            }

            model_faces = path_in_polygon.ToArray();
            is_inside_or_not = new bool[model_faces.Length];
            for (int i = 0; i < is_inside_or_not.Length; i++)
            {
                is_inside_or_not[i] = currentSelect_IsInsideOrNot;
            }
        }

        /// <summary>
        /// Undoes an unconfirmed polygon by flagging every remaining facet with the chosen side, so
        /// the whole mesh left after the last Reserve is drawn again.
        /// </summary>
        private void btn_GiveUp_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < is_inside_or_not.Length; i++)
            {
                is_inside_or_not[i] = currentSelect_IsInsideOrNot;
            }
            createDisplayModel(currentSelect_IsInsideOrNot);
        }

        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            if (DisplayModel != null)
            {
                var mg = DisplayModel.MeshGeometry;
                var plc = mg.Positions;

                var surface = MeshFactory.MakeMesh(new BoundingBox(), 0);
                // Reads Positions three at a time, one group for each triangle that
                // createDisplayModel added through MeshBuilder.AddTriangle.
                for (uint i = 0; i < plc.Count; i += 3)
                {
                    var p1 = plc[(int)i];
                    var p2 = plc[(int)i + 1];
                    var p3 = plc[(int)i + 2];

                    surface.AddTriangle(new HVector(p1.X, p1.Y, p1.Z),
                                                    new HVector(p2.X, p2.Y, p2.Z),
                                                    new HVector(p3.X, p3.Y, p3.Z));
                }
                surface.Close();

                var diag = new MeshDiagnosis(surface);
                var meshes = diag.SplitMesh();
                // If no piece has more than zero points, max_index stays -1 and nothing is saved.
                var max_index = -1;
                int max_points = 0;
                int j = 0;
                // The strict comparison keeps the first of equal pieces. Pieces of 1200, 30 and
                // 1200 points give index 0.
                foreach (var m in meshes)
                {
                    if (m.NumOfPoints > max_points)
                    {
                        max_index = j;
                        max_points = m.NumOfPoints;
                    }
                    j++;
                }

                if (max_index < 0)
                    return;
                surface = meshes.ToArray()[max_index];

                var builder = new MeshBuilder();
                for (uint i = 0; i < surface.NumOfTriangles; i++)
                {
                    var p1 = surface[i, 0];
                    var p2 = surface[i, 1];
                    var p3 = surface[i, 2];

                    builder.AddTriangle(new Point3D(p1.X, p1.Y, p1.Z),
                                   new Point3D(p2.X, p2.Y, p2.Z),
                                   new Point3D(p3.X, p3.Y, p3.Z));
                }

                var result = new MeshGeometryVisual3D();
                result.MeshGeometry = builder.ToMesh();
                StlExporter sve = new StlExporter();
                //  Saving file
                using (var fs = File.Create(filename))
                {
                    sve.Export(result, fs);
                }


            }
        }

        private void btn_exit_click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        /// <summary>
        /// Choosing No cancels the close. Choosing Yes closes the window without saving.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Occurs when the window is about to close.
            String msg = this.FindResource("promptCN_Exit_Msg").ToString();
            String caption = this.FindResource("promptCN_Exit_Caption").ToString();

            MessageBoxResult r = Xceed.Wpf.Toolkit.MessageBox.Show(
                    msg
                    , caption
                    , MessageBoxButton.YesNo
                    , MessageBoxImage.Question);

            if (r == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        private void ToggleButton_CheckedChanged(object sender, RoutedEventArgs e)
        {

            // Entering edit mode first commits the current selection through btn_Reserve_Click, so
            // each polygon works only on the facets kept so far. The camera is locked so that
            // clicks add points instead of moving the view, and so the projection stays fixed
            // while the polygon is drawn.
            if ((sender as ToggleButton).IsChecked == true)
            {
                btn_Reserve_Click(null, null);
                bd_Instruction.Visibility = Visibility.Visible;
                mainViewport3d.IsRotationEnabled = false;
                mainViewport3d.IsPanEnabled = false;
                mainViewport3d.IsMoveEnabled = false;
                mainViewport3d.IsZoomEnabled = false;
            }
            else
            {
                bd_Instruction.Visibility = Visibility.Collapsed;
                mainViewport3d.IsRotationEnabled = true;
                mainViewport3d.IsPanEnabled = true;
                mainViewport3d.IsMoveEnabled = true;
                mainViewport3d.IsZoomEnabled = true;
            }
        }
    }
}
