/*
 * Turns a MathLib plane into an OpenGL user clip plane each time Draw runs: it enables the plane
 * while visible and disables it when hidden. PlaneId picks the GL slot by enum name, Direction
 * picks the side that is kept, and Offset shifts the cut. Linemode also switches polygons to unlit
 * wireframe. The GL state set here is global and outlasts Draw, so it affects everything drawn
 * afterwards until a hidden Draw of this object restores it. The change callback does nothing.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using BrileDor.MathLib;
using Point3D = BrileDor.MathLib.Point3D;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class VisualClippingPlane : VisualObj
    {
        /// <summary>
        /// PlaneId must be a name found in both EnableCap and ClipPlaneName, because Draw parses it
        /// into each; any other name makes Enum.Parse throw.
        /// </summary>
        private static readonly DependencyProperty PlaneIdProperty = DependencyProperty.Register(
                                                                     nameof(PlaneId), typeof(string),
                                                                     typeof(VisualClippingPlane),
                                                                     new PropertyMetadata(string.Empty));

        private static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
                                                                     nameof(Content),
                                                                     typeof(BrileDor.MathLib.Plane),
                                                                     typeof(VisualClippingPlane),
                                                                     new PropertyMetadata(OnDpChanged));

        private static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(
                                                                       nameof(Direction), typeof(Dir),
                                                                       typeof(VisualClippingPlane),
                                                                       new PropertyMetadata(Dir.Normal, OnDpChanged));

        private static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
                                                                    nameof(Offset), typeof(double),
                                                                    typeof(VisualClippingPlane),
                                                                    new PropertyMetadata(0.0, OnDpChanged));

        private static readonly DependencyProperty LinemodeProperty = DependencyProperty.Register(
                                                                      nameof(Linemode), typeof(bool),
                                                                      typeof(VisualClippingPlane),
                                                                      new PropertyMetadata(OnDpChanged));

        public string PlaneId
        {
            get { return GetValue(PlaneIdProperty) as string; }
            set { SetValue(PlaneIdProperty, value); }
        }

        public BrileDor.MathLib.Plane Content
        {
            get { return GetValue(ContentProperty) as BrileDor.MathLib.Plane; }
            set { SetValue(ContentProperty, value); }
        }

        public Dir Direction
        {
            get { return (Dir)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        public bool Linemode
        {
            get { return (bool)GetValue(LinemodeProperty); }
            set { SetValue(LinemodeProperty, value); }
        }

        public enum Dir
        {
            Normal,
            Reverse
        }

        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public override void Draw()
        {
            if (Content != null)
            {
                // This parse runs whenever Content is set, before the visibility check, so a
                // hidden plane still needs a valid PlaneId.
                var planeID = (EnableCap)System.Enum.Parse(typeof(EnableCap), PlaneId);
                var plane = Content;

                if (Visibility == Visibility.Visible)
                {
                    var planeName = (ClipPlaneName)System.Enum.Parse(typeof(ClipPlaneName), PlaneId);

                    GL.Enable(planeID);
                    double[] clip_equation = null;

                    // OpenGL keeps points where a·x + b·y + c·z + d >= 0. Normal therefore keeps
                    // A·x + B·y + C·z >= D − Offset, and Reverse keeps A·x + B·y + C·z <= D +
                    // Offset, so a positive Offset widens the kept side either way. With A=0, B=0,
                    // C=1, D=2 and Offset 0.5, Normal keeps z >= 1.5 and Reverse keeps z <= 2.5.
                    if (Direction == Dir.Normal)
                        clip_equation = new double[] { plane.A, plane.B, plane.C, -plane.D + Offset };
                    else
                        clip_equation = new double[] { -plane.A, -plane.B, -plane.C, plane.D + Offset };
                    // OpenGL maps the equation through the inverse of the modelview matrix current
                    // at this call, so the plane is fixed in the coordinates that matrix defines.
                    GL.ClipPlane(planeName, clip_equation);

                    // Wireframe and lighting-off stay in effect for later objects until this plane
                    // is drawn hidden.
                    if (Linemode)
                    {
                        GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
                        GL.Disable(EnableCap.Lighting);
                    }
                }
                else
                {
                    // Undoes the visible branch, turning lighting on, the plane off and polygons
                    // back to filled, whether or not Linemode was set.
                    GL.Enable(EnableCap.Lighting);
                    GL.Disable(planeID);
                    GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
                }
            }
        }
    }
}
