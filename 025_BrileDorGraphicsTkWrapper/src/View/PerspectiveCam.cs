/*
 * Builds a perspective projection from a field-of-view angle, aspect ratio and clip distances,
 * with the view matrix coming from the base class. Width is a plain value rather than a dependency
 * property, and the Angle and NearPlaneDistance setters each recompute it. SetProjection turns
 * Width, Aspect and the clip distances into a frustum and leaves Modelview current for MoveCamera.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BrileDor.MathLib;
using OpenTK.Graphics.OpenGL;
using OpenTK;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class PerspectiveCam : Camera
    {
        #region DependencyProperties

        // Angle
        private static readonly DependencyProperty AngleProperty =
            DependencyProperty.Register(
              "Angle",
              typeof(double),
              typeof(PerspectiveCam),
              new PropertyMetadata(OnDpChanged));

        // Aspect
        private static readonly DependencyProperty AspectProperty =
            DependencyProperty.Register(
              "Aspect",
              typeof(double),
              typeof(PerspectiveCam),
              new PropertyMetadata(OnDpChanged));

        // NearPlaneDistance
        private static readonly DependencyProperty NearPlaneDistanceProperty =
            DependencyProperty.Register(
              "NearPlaneDistance",
              typeof(double),
              typeof(PerspectiveCam),
              new PropertyMetadata(OnDpChanged));

        // FarPlaneDistance
        private static readonly DependencyProperty FarPlaneDistanceProperty =
            DependencyProperty.Register(
              "FarPlaneDistance",
              typeof(double),
              typeof(PerspectiveCam),
              new PropertyMetadata(OnDpChanged));

        #endregion

        /// <summary>
        /// Angle is the full field of view in radians, because it is halved and passed to Math.Tan.
        /// For example, Angle π/2 with NearPlaneDistance 1 gives Width tan(π/4) = 1.
        /// </summary>
        public double Angle
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value);
                Width = NearPlaneDistance * Math.Tan(0.5 * value); }

            
        }

        /// <summary>
        /// Here Width is half the near-plane width, unlike OrthoCam's full width. A value set
        /// directly is overwritten by the next Angle or NearPlaneDistance assignment.
        /// </summary>
        public override  double Width { get; set; }

        public override double Aspect
        {
            get { return (double)GetValue(AspectProperty); }
            set { SetValue(AspectProperty, value); }
        }

        public override double NearPlaneDistance
        {
            get { return (double)GetValue(NearPlaneDistanceProperty); }
            set {
                // A negative distance is replaced by 1, but zero is kept.
                if (value < 0) {value = 1;}
                SetValue(NearPlaneDistanceProperty, value); 
                // Recomputing Width here keeps it matched to the new near plane, whichever of
                // Angle and NearPlaneDistance is set first.
                Width = NearPlaneDistance * Math.Tan(0.5 * Angle); }
        }

        public override double FarPlaneDistance
        {
            get { return (double)GetValue(FarPlaneDistanceProperty); }
            set { SetValue(FarPlaneDistanceProperty, value); }
        }


        private static void OnDpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            switch (e.Property.Name)
            {
                case ("Width"):
                    break;

                case ("Aspect"):
                    break;

                case ("NearPlaneDistance"):
                    break;

                case ("FarPlaneDistance"):
                    break;
                case ("Position"):
                    break;

                case ("LookDirection"):
                    break;

                case ("UpDirection"):
                    break;

                default:
                    break;
            }
        }


        public override void SetProjection()
        {
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            // The near plane spans ±Width across and ±Width / Aspect vertically. With Width 1 and
            // Aspect 2, x runs from -1 to 1 and y from -0.5 to 0.5.
            GL.Frustum(-Width, Width, -Width / Aspect, Width / Aspect, NearPlaneDistance, FarPlaneDistance);
            // Modelview is made current but not reset, and MoveCamera's GL.LoadMatrix replaces it.
            GL.MatrixMode(MatrixMode.Modelview);
        }
    }
}
