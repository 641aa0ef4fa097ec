/*
 * Draws a filled polygon from a WPF Point3DCollection in OpenGL immediate mode, unlit and in one
 * colour, optionally textured and moved by an XForm. When TexCoords is given, points and texture
 * coordinates are walked in step and paired vertex by vertex; otherwise only the points are sent.
 * The texture loads lazily: a Texture change just raises a flag, and the next Draw deletes the old
 * GL texture and uploads the new one. Draw leaves lighting on and texturing off for whatever is
 * drawn next.
 */
using OpenTK.Graphics.OpenGL;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using BrileDor.MathLib;
using Color = System.Windows.Media.Color;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualPolygon : VisualObj
    {
        #region "Data members"

        /// <summary>
        /// Points changes go through their own callback, which only forwards to OnPropertyChanged
        /// and never marks the texture for reload.
        /// </summary>
        private static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
                                                                    nameof(Points), typeof(Point3DCollection),
                                                                    typeof(VisualPolygon),
                                                                    new PropertyMetadata(null, OnPointsChanged));

        private static readonly DependencyProperty ColourProperty = DependencyProperty.Register(
                                                                    nameof(Colour), typeof(Color), typeof(VisualPolygon),
                                                                    new PropertyMetadata(Color.FromArgb(255, 255, 255, 255), OnDpChanged));

        private static readonly DependencyProperty TexCoordsProperty = DependencyProperty.Register(
                                                                       nameof(TexCoords), typeof(IEnumerable<Point2D>),
                                                                       typeof(VisualPolygon),
                                                                       new PropertyMetadata(null, OnDpChanged));

        private static readonly DependencyProperty TextureProperty = DependencyProperty.Register(
                                                                     nameof(Texture), typeof(BitmapSource),
                                                                     typeof(VisualPolygon),
                                                                     new PropertyMetadata(null, OnDpChanged));

        /// <summary>
        /// The default XForm object lives in the property metadata, so every VisualPolygon that
        /// never sets Transform shares that one instance.
        /// </summary>
        private static readonly DependencyProperty TransformProperty = DependencyProperty.Register(
                                                                       nameof(Transform), typeof(XForm), typeof(VisualPolygon),
                                                                       new PropertyMetadata(new XForm(), OnDpChanged));

        #endregion

        #region Constructor and Finaliser

        public VisualPolygon()
        {
        }

        #endregion

        #region "Properties"

        public Point3DCollection Points
        {
            get { return GetValue(PointsProperty) as Point3DCollection; }
            set { SetValue(PointsProperty, value); }
        }

        public Color Colour
        {
            get { return (Color)GetValue(ColourProperty); }
            set { SetValue(ColourProperty, value); }
        }

        public IEnumerable<Point2D> TexCoords
        {
            get { return GetValue(TexCoordsProperty) as IEnumerable<Point2D>; }
            set { SetValue(TexCoordsProperty, value); }
        }

        public BitmapSource Texture
        {
            get { return GetValue(TextureProperty) as BitmapSource; }
            set { SetValue(TextureProperty, value); }
        }

        public XForm Transform
        {
            get { return GetValue(TransformProperty) as XForm; }
            set { SetValue(TransformProperty, value); }
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// GL texture name, 0 while none is loaded. reloadTex starts true, so the first Draw that
        /// has a Texture uploads it.
        /// </summary>
        private int texID;
        private bool reloadTex = true;

        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property.Name == "Texture")
            {
                (d as VisualPolygon).reloadTex = true;
            }
            ((VisualPolygon)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);
        }

        private static void OnPointsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VisualPolygon)d).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);
        }

        public override void Draw()
        {
            // While the polygon is hidden or has no points, nothing is drawn and base.Draw is not
            // called.
            if (Visibility != Visibility.Visible || Points == null)
                return;
            base.Draw();

            // Drops the previous texture after any Texture change, including a change to null, so
            // its GL name is freed before a new upload.
            if (reloadTex && texID != 0)
            {
                GL.Enable(EnableCap.Texture2D);
                GL.BindTexture(TextureTarget.Texture2D, texID);
                GL.DeleteTexture(texID);
                texID = 0; // Clear texture for new image
            }
            if (Texture != null)
            {
                GL.Enable(EnableCap.Texture2D);
                if (reloadTex)
                {
                    texID = OtkWpfControl.LoadTexture(Texture);
                    reloadTex = false;
                }
                GL.BindTexture(TextureTarget.Texture2D, texID);
            }

            // Lighting is off so the polygon shows Colour exactly, with each 0–255 byte channel
            // mapped to 0–1.
            GL.Disable(EnableCap.Lighting);

            GL.Color4(Colour.R, Colour.G, Colour.B, Colour.A);

            if (TexCoords != null)
            {
                // Push and pop confine Transform to this polygon. GL.MultMatrix reads its 16
                // values in column-major order.
                GL.PushMatrix();
                {
                    if (Transform != null)
                        GL.MultMatrix((double[])Transform.GetTranspose());
                    Point3DCollection.Enumerator pntE = Points.GetEnumerator();
                    IEnumerator<Point2D> cpntE = TexCoords.GetEnumerator();
                    GL.Begin(PrimitiveType.Polygon);
                    {
                        // Pairing stops at the shorter sequence, and && stops before advancing the
                        // coordinate enumerator once the points run out. With five points and
                        // three coordinates, only three vertices are drawn.
                        while (pntE.MoveNext() && cpntE.MoveNext())
                        {
                            // The texture coordinate must come first, because Vertex3 takes the
                            // current texture coordinate.
                            GL.TexCoord2(cpntE.Current.X, cpntE.Current.Y);
                            GL.Vertex3(pntE.Current.X, pntE.Current.Y, pntE.Current.Z);
                        }
                    }
                    GL.End();
                }
                GL.PopMatrix();
            }
            else
            {
                GL.PushMatrix();
                {
                    if (Transform != null)
                        GL.MultMatrix((double[])Transform.GetTranspose());
                    // GL_POLYGON is drawn correctly only for convex, planar outlines.
                    GL.Begin(PrimitiveType.Polygon);
                    {
                        foreach (Point3D p in Points)
                            GL.Vertex3(p.X, p.Y, p.Z);
                    }
                    GL.End();
                }
                GL.PopMatrix();
            }
            if (Texture != null)
            {
                GL.BindTexture(TextureTarget.Texture2D, 0);
                GL.Disable(EnableCap.Texture2D);
            }
            // Lighting is switched on whatever its state was before Draw.
            GL.Enable(EnableCap.Lighting);
        }

        #endregion
    }
}
