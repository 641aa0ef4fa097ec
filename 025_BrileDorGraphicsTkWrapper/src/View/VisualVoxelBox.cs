/*
 * Volume-renders voxel data inside a bounding box by drawing a stack of textured slice polygons
 * perpendicular to StackDir. Draw first draws the base box, then uploads the voxel data as a 3D
 * texture when the data's Reset flag is set, storing the texture id back on the VoxelData. It
 * projects the eight transformed box corners onto StackDir and steps planes from the farthest
 * projection to the nearest, cutting each plane against the box's twelve edges into a polygon
 * whose vertices get texture coordinates in the box's 0–1 space. Changes to Voxel, including ones
 * the data object raises itself, reach the base OnPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using OpenTK.Graphics.OpenGL;
using BrileDor.MathLib;
using BrileDor.Graphics.TkWrapper.Model;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualVoxelBox : VisualBoundingBox
    {
        public VoxelData Voxel
        {
            get { return this.GetValue(VoxelProperty) as VoxelData; }
            set { this.SetValue(VoxelProperty, value); }
        }

        public HVector StackDir
        {
            get { return (HVector)this.GetValue(StackDirProperty); }
            set { this.SetValue(StackDirProperty, value); }
        }

        public double SliceThickness
        {
            get { return (double)this.GetValue(SliceThicknessProperty); }
            set { this.SetValue(SliceThicknessProperty, value); }
        }


        private readonly static DependencyProperty VoxelProperty =
             DependencyProperty.Register("Voxel", typeof(VoxelData), typeof(VisualVoxelBox),
             new PropertyMetadata(null, new PropertyChangedCallback(OnVoxelChanged)));

        private readonly static DependencyProperty StackDirProperty =
            DependencyProperty.Register("StackDir", typeof(HVector), typeof(VisualVoxelBox),
            new PropertyMetadata(new HVector(1, 0, 0, 1), new PropertyChangedCallback(OnDpChanged)));

        private readonly static DependencyProperty SliceThicknessProperty =
           DependencyProperty.Register("SliceThickness", typeof(double), typeof(VisualVoxelBox),
           new PropertyMetadata(1.0, new PropertyChangedCallback(OnDpChanged)));

        /// <summary>
        /// Moves the data-level subscription from the old Voxel to the new one; a value that does
        /// not implement INotifyPropertyChanged is simply not observed.
        /// </summary>
        private static void OnVoxelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged)
            {
                (e.OldValue as INotifyPropertyChanged).PropertyChanged -= (d as VisualVoxelBox).OnVoxelDataChanged;
            }
            if (e.NewValue is INotifyPropertyChanged)
            {
                (e.NewValue as INotifyPropertyChanged).PropertyChanged += (d as VisualVoxelBox).OnVoxelDataChanged;
            }

        }

        private void OnVoxelDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // The event args object is passed as both old and new value, together with the data's
            // property name.
            OnPropertyChanged(e, e, e.PropertyName);
        }

        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as VisualVoxelBox).OnPropertyChanged(e.OldValue, e.NewValue, e.Property.Name);
        }

        public override void Draw()
        {
            if (Visibility != Visibility.Visible || (Voxel == null))
            {
                return;
            }
            base.Draw();
            // Upload happens only when Reset is set and LA holds data; Reset is then cleared, so
            // later frames reuse texID.
            if (Voxel.Reset && Voxel.LA != null)
            {
                GL.Enable(EnableCap.Texture3DExt);
                // Zero means no texture yet, since OpenGL never hands out name 0; any earlier
                // texture is freed before a new one is made.
                if (Voxel.texID != 0)
                {
                    GL.DeleteTexture(Voxel.texID);
                }

                GL.GenTextures(1, out uint glID);
                GL.BindTexture(TextureTarget.Texture3D, glID);
                GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)TextureWrapMode.ClampToEdge);
                GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                // The min filter samples mipmaps, which GenerateMipmap builds below from the
                // uploaded level.
                GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapNearest);
                // Only Gray8 data is uploaded, with LA read as luminance-alpha byte pairs, two
                // bytes per voxel.
                if (Voxel.PixelFormat == PixelFormats.Gray8)
                {
                    GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.Luminance8Alpha8, Voxel.Width, Voxel.Height, Voxel.Depth, 0, OpenTK.Graphics.OpenGL.PixelFormat.LuminanceAlpha, PixelType.UnsignedByte, Voxel.LA);
                }
                GL.GenerateMipmap(GenerateMipmapTarget.Texture3D);
                GL.BindTexture(TextureTarget.Texture3D, 0);

                Voxel.texID = glID;
                Voxel.Reset = false;
            }

            // project the box corners onto the stack direction and find the farthest corner
            double minD = double.MaxValue;
            // minD and maxD bracket the corner projections; end records the corner farthest along
            // StackDir.
            double maxD = double.MinValue;
            Point3D end = new Point3D(0, 0, 0);
            var dArr = new double[8];
            var pt1 = new Point3D[8];
            for (byte i = 0; i < 8; i++)
            {
                // Corner indices 0–7 here are the same indices the pairs edge table uses.
                pt1[i] = Transform * ExtendBox.GetCorner(i);
                dArr[i] = StackDir.Dot((HVector)pt1[i]);
                if (maxD < dArr[i])
                {
                    maxD = dArr[i];
                    end = pt1[i];
                }
                minD = Math.Min(minD, dArr[i]);
            }
            // Shifting by maxD turns each entry into the signed distance from the current plane:
            // the farthest corner becomes 0 and the rest negative.
            for (int i = 0; i < 8; i++)
            {
                dArr[i] -= maxD;
            }
            var (axisX, axisY) = HVector.GetOrthoDirs(StackDir);
            // Plane spacing splits the corner depth range into 128 steps, e.g. a range of 64 gives
            // 0.5.
            double disPlane = (maxD - minD) / 128;

            // Inverse transform takes slice vertices back into the box's own frame for texture
            // coordinates.
            var invXf = Transform.GetInverse();
            // draw with texture
            GL.Enable(EnableCap.CullFace);
            GL.Enable(EnableCap.Texture3DExt);
            GL.BindTexture(TextureTarget.Texture3D, Voxel.texID);

            GL.Material(MaterialFace.Front, MaterialParameter.Specular, new float[] { 0, 0, 0, 0, 1 });
            GL.Material(MaterialFace.Front, MaterialParameter.Shininess, 0);
            // Planes start at the far end along StackDir and move toward the near end.
            for (double d = maxD; d >= minD; d -= disPlane)
            {
                var plane = new Plane(StackDir, end);
                var ptList = new List<HVector>();
                var ptSum = new HVector(0, 0, 0, 1);
                foreach (var c in pairs)
                {
                    // A negative product means the edge's corners lie on opposite sides of the
                    // plane; a corner exactly on it gives 0 and is not counted.
                    if (dArr[c.Item1] * dArr[c.Item2] < 0)
                    {
                        // Interpolates by distance: with signed distances −1 and 3 the weights are
                        // 3/4 and 1/4, and 0.75·(−1) + 0.25·3 = 0, the crossing point.
                        var pt = (Math.Abs(dArr[c.Item2]) / Math.Abs(dArr[c.Item1] - dArr[c.Item2])) * (HVector)pt1[c.Item1] +
                            (Math.Abs(dArr[c.Item1]) / Math.Abs(dArr[c.Item1] - dArr[c.Item2])) * (HVector)pt1[c.Item2];
                        ptList.Add(pt);
                        ptSum += pt;
                    }
                }
                // Fewer than three crossings enclose no area, so this plane draws nothing.
                if (ptList.Count >= 3)
                {
                    ptSum /= ptList.Count;
                    // Keys are angles around the centroid in the axisX/axisY plane, so the sorted
                    // dictionary orders the convex cut's vertices around its edge; a point whose
                    // angle is already present is dropped, and negating the x term reverses the
                    // winding.
                    var ptDic = new SortedDictionary<double, HVector>();
                    foreach (var pt in ptList)
                    {
                        var angle = Math.Atan2((pt - ptSum).Dot(axisY), -(pt - ptSum).Dot(axisX));
                        if (!ptDic.ContainsKey(angle))
                        {
                            ptDic.Add(angle, pt);
                        }
                    }

                    GL.Begin(PrimitiveType.Polygon);
                    GL.Material(MaterialFace.Front, MaterialParameter.Diffuse, new float[] { Colour.R / 255f, Colour.G / 255f, Colour.B / 255f, Colour.A / 255f });
                    // Normal points against StackDir.
                    GL.Normal3(-StackDir.X, -StackDir.Y, -StackDir.Z);

                    foreach (var pt in ptDic.Values)
                    {
                        // Maps the box into texture coordinates from 0 to 1 on each axis. A
                        // point halfway along x gets 0.5.
                        var ptTex = invXf * pt - ExtendBox.LowerLeft;
                        GL.TexCoord3(ptTex.X / ExtendBox.Dimension.X,
                                     ptTex.Y / ExtendBox.Dimension.Y,
                                     ptTex.Z / ExtendBox.Dimension.Z);
                        GL.Vertex3(pt.X, pt.Y, pt.Z);
                    }
                    GL.End();
                }

                // Moves to the next plane: every corner distance rises by one spacing, so the
                // farthest corner becomes +disPlane, then +2·disPlane, and the zero crossing moves
                // toward the near end.
                end -= disPlane * StackDir;
                for (int i = 0; i < 8; i++)
                {
                    dArr[i] += disPlane;
                }
            }
            GL.BindTexture(TextureTarget.Texture3D, 0);
            GL.Disable(EnableCap.Texture3DExt);
            GL.Disable(EnableCap.CullFace);
        }

        /// <summary>
        /// Corner-index pairs for the box's 12 edges: four pairs whose indices differ by 4, then a
        /// loop over corners 0–3 and a loop over 4–7.
        /// </summary>
        static Tuple<byte, byte>[] pairs = new Tuple<byte, byte>[]{
                    Tuple.Create((byte)0,(byte)4), Tuple.Create((byte)1,(byte)5), Tuple.Create((byte)2,(byte)6), Tuple.Create((byte)3,(byte)7), Tuple.Create((byte)0,(byte)1),
                    Tuple.Create((byte)1,(byte)3), Tuple.Create((byte)3,(byte)2), Tuple.Create((byte)2,(byte)0), Tuple.Create((byte)4,(byte)5), Tuple.Create((byte)5,(byte)7),
                    Tuple.Create((byte)7,(byte)6), Tuple.Create((byte)6,(byte)4) };
    }

}
