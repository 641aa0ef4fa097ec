/*
 * Draws a flat rectangle spanned by two half-extent vectors around a centre point, using
 * fixed-function OpenGL. It first draws an unlit outline in Color, then a filled quad with a
 * normal, a material and an optional texture. FrontVisibility and BackVisibility choose face
 * culling, Lighting decides whether the fill is lit, and Opacity gives the fill its alpha. The
 * texture loads lazily: a Texture change only raises a flag, and the next Draw deletes the old GL
 * texture and uploads the new one.
 */
using OpenTK.Graphics.OpenGL;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrileDor.MathLib;
using Color = System.Windows.Media.Color;
using Point3D = BrileDor.MathLib.Point3D;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualPlane : VisualObj
    {
        #region "Data members"

        private static readonly DependencyProperty FrontVisibilityProperty = DependencyProperty.Register(
                                                                             nameof(FrontVisibility), typeof(bool),
                                                                             typeof(VisualPlane),
                                                                             new PropertyMetadata(true, OnDpChanged));

        private static readonly DependencyProperty BackVisibilityProperty = DependencyProperty.Register(
                                                                            nameof(BackVisibility), typeof(bool),
                                                                            typeof(VisualPlane),
                                                                            new PropertyMetadata(true, OnDpChanged));

        private static readonly DependencyProperty LightingProperty = DependencyProperty.Register(
                                                                      nameof(Lighting), typeof(bool), typeof(VisualPlane),
                                                                      new PropertyMetadata(true, OnDpChanged));

        private static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
                                                                    nameof(Center), typeof(Point3D), typeof(VisualPlane),
                                                                    new PropertyMetadata(new Point3D(0, 0, 0), OnDpChanged));

        /// <summary>
        /// uDir and vDir are half extents: the corners sit at Center ± uDir ± vDir, so the defaults
        /// give a square two units wide in the X–Y plane.
        /// </summary>
        private static readonly DependencyProperty uDirProperty = DependencyProperty.Register(
                                                                  nameof(uDir), typeof(HVector), typeof(VisualPlane),
                                                                  new PropertyMetadata(new HVector(1, 0, 0, 1), OnDpChanged));

        private static readonly DependencyProperty vDirProperty = DependencyProperty.Register(
                                                                  nameof(vDir), typeof(HVector), typeof(VisualPlane),
                                                                  new PropertyMetadata(new HVector(0, 1, 0, 1), OnDpChanged));

        /// <summary>
        /// The default is red with alpha 127. That alpha reaches only the outline, because the fill
        /// takes its alpha from Opacity.
        /// </summary>
        private static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
                                                                   nameof(Color), typeof(Color), typeof(VisualPlane),
                                                                   new PropertyMetadata(Color.FromArgb(127, 255, 0, 0), OnDpChanged));

        private static readonly DependencyProperty TextureProperty = DependencyProperty.Register(
                                                                     nameof(Texture), typeof(BitmapSource),
                                                                     typeof(VisualPlane),
                                                                     new PropertyMetadata(null, OnDpChanged));

        #endregion

        #region "Properties"

        public bool FrontVisibility
        {
            get { return (bool)GetValue(FrontVisibilityProperty); }
            set { SetValue(FrontVisibilityProperty, value); }
        }

        public bool BackVisibility
        {
            get { return (bool)GetValue(BackVisibilityProperty); }
            set { SetValue(BackVisibilityProperty, value); }
        }

        public bool Lighting
        {
            get { return (bool)GetValue(LightingProperty); }
            set { SetValue(LightingProperty, value); }
        }

        public Point3D Center
        {
            get { return (Point3D)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        public HVector uDir
        {
            get { return (HVector)GetValue(uDirProperty); }
            set { SetValue(uDirProperty, value); }
        }

        public HVector vDir
        {
            get { return (HVector)GetValue(vDirProperty); }
            set { SetValue(vDirProperty, value); }
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public BitmapSource Texture
        {
            get { return GetValue(TextureProperty) as BitmapSource; }
            set { SetValue(TextureProperty, value); }
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// GL name of the uploaded texture. 0 means none is loaded, since OpenGL never hands out 0
        /// as a texture name.
        /// </summary>
        private int texID;
        /// <summary>
        /// Starts true and is set again by every Texture change. Draw clears it only after a load,
        /// so it stays true while Texture is null.
        /// </summary>
        private bool reloadTex = true;

        /// <summary>
        /// Only flags the texture for reload and leaves the GL work to Draw. Every change, texture
        /// or not, is forwarded to OnPropertyChanged with its old value, new value and name.
        /// </summary>
        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.Property.Name == "Texture")
            {
                (d as VisualPlane).reloadTex = true;
            }
            (d as VisualPlane).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);
        }

        public override void Draw()
        {
            // With both faces hidden nothing is drawn and no GL state is touched.
            if (FrontVisibility || BackVisibility)
            {
                // Frees the previous texture before a new one is loaded. This also runs when
                // Texture was set to null, so the old image is dropped and texID returns to 0.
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
                        // Loaded once per change; later Draws only bind texID.
                        texID = OtkWpfControl.LoadTexture(Texture);
                        reloadTex = false;
                    }
                    GL.BindTexture(TextureTarget.Texture2D, texID);
                }

                // The corners are sent counter-clockwise as seen from the side that uDir × vDir
                // points to, which is the front face under OpenGL's default winding. Culling front
                // faces hides that side, and culling back faces hides the other.
                if (!FrontVisibility)
                {
                    GL.CullFace(CullFaceMode.Front);
                    GL.Enable(EnableCap.CullFace);
                }
                else if (!BackVisibility)
                {
                    GL.CullFace(CullFaceMode.Back);
                    GL.Enable(EnableCap.CullFace);
                }
                else
                {
                    GL.Disable(EnableCap.CullFace);
                }

                // The outline is drawn unlit so it shows the raw colour. Culling does not apply to
                // lines, so the outline stays visible from both sides.
                GL.Disable(EnableCap.Lighting);

                // This byte overload maps each 0–255 channel to 0–1.
                GL.Color4(Color.R, Color.G, Color.B, Color.A);

                GL.Begin(PrimitiveType.LineLoop);
                {
                    Point3D P = Center - uDir - vDir;
                    GL.Vertex3(P.X, P.Y, P.Z);

                    P = Center + uDir - vDir;
                    GL.Vertex3(P.X, P.Y, P.Z);

                    P = Center + uDir + vDir;
                    GL.Vertex3(P.X, P.Y, P.Z);

                    P = Center - uDir + vDir;
                    GL.Vertex3(P.X, P.Y, P.Z);
                }
                GL.End();

                if (Lighting)
                    GL.Enable(EnableCap.Lighting);

                // Color's RGB, scaled to 0–1 with Opacity as alpha, becomes both the current
                // colour (used when lighting is off) and the ambient and diffuse material (used
                // when it is on). There is no specular highlight.
                float[] mat_ambient = new float[4] { Color.R / 255.0f, Color.G / 255.0f, Color.B / 255.0f, (float)Opacity };
                GL.Color4(mat_ambient[0], mat_ambient[1], mat_ambient[2], mat_ambient[3]);
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.AmbientAndDiffuse, mat_ambient);
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Specular, new float[] { 0.0f, 0.0f, 0.0f, 0.0f });
                GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Shininess, 0);

                GL.Begin(PrimitiveType.Quads);
                {
                    Point3D P;
                    // One normal for the whole quad, the unit vector along uDir × vDir. It is set
                    // before the vertices because each vertex takes the current normal.
                    HVector normal = uDir.Cross(vDir).Normal;
                    GL.Normal3(normal.X, normal.Y, normal.Z);

                    P = Center - uDir - vDir;
                    // Texture coordinates run from (0,0) at Center − uDir − vDir to (1,1) at
                    // Center + uDir + vDir, stretching the whole image once across the rectangle.
                    GL.TexCoord2(0, 0);
                    GL.Vertex3(P.X, P.Y, P.Z);

                    P = Center + uDir - vDir;
                    GL.TexCoord2(1, 0);
                    GL.Vertex3(P.X, P.Y, P.Z);

                    P = Center + uDir + vDir;
                    GL.TexCoord2(1, 1);
                    GL.Vertex3(P.X, P.Y, P.Z);

                    P = Center - uDir + vDir;
                    GL.TexCoord2(0, 1);
                    GL.Vertex3(P.X, P.Y, P.Z);
                }
                GL.End();

                // Lighting is switched on here even if Lighting is false or it was off before
                // Draw; texture and culling are switched off, and culling set back to back faces,
                // for later objects.
                GL.Enable(EnableCap.Lighting);
                // Unbinds only when a texture was bound above; a texture cleared to null was
                // already deleted earlier in Draw.
                if (Texture != null)
                {
                    GL.BindTexture(TextureTarget.Texture2D, 0);
                    GL.Disable(EnableCap.Texture2D);
                }
                GL.CullFace(CullFaceMode.Back);
                GL.Disable(EnableCap.CullFace);
            }
        }

        #endregion
    }
}
