/*
 * Builds an orthographic projection for a camera whose view matrix comes from the base class. The
 * four dependency properties hold the box width, aspect ratio and clip distances, and
 * SetProjection reads them to load the projection matrix. Call SetProjection before MoveCamera: it
 * ends in Modelview mode with an identity matrix, which MoveCamera then replaces with the view
 * matrix.
 */
using System.Windows;
using System.Windows.Media;
using BrileDor.MathLib;
using OpenTK.Graphics.OpenGL;
using OpenTK;

namespace BrileDor.Graphics.TkWrapper.View
{
    public class OrthoCam : Camera
    {
        #region DependencyProperties

        // Width
        private static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register(
              "Width",
              typeof(double),
              typeof(OrthoCam),
              new PropertyMetadata(OnDpChanged));

        // Aspect
        private static readonly DependencyProperty AspectProperty =
            DependencyProperty.Register(
              "Aspect",
              typeof(double),
              typeof(OrthoCam),
              new PropertyMetadata(OnDpChanged));

        // NearPlaneDistance
        private static readonly DependencyProperty NearPlaneDistanceProperty =
            DependencyProperty.Register(
              "NearPlaneDistance",
              typeof(double),
              typeof(OrthoCam),
              new PropertyMetadata(OnDpChanged));

        // FarPlaneDistance
        private static readonly DependencyProperty FarPlaneDistanceProperty =
            DependencyProperty.Register(
              "FarPlaneDistance",
              typeof(double),
               typeof(OrthoCam),
              new PropertyMetadata(OnDpChanged));

        #endregion

        /// <summary>
        /// Full width of the visible box in world units, split evenly either side of the view axis.
        /// </summary>
        public override double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        /// <summary>
        /// Width over height, so the visible height is Width / Aspect.
        /// </summary>
        public override double Aspect
        {
            get { return (double)GetValue(AspectProperty); }
            set { SetValue(AspectProperty, value); }
        }

        /// <summary>
        /// The near and far clip distances along the look direction are passed to GL.Ortho
        /// unchanged.
        /// </summary>
        public override double NearPlaneDistance
        {
            get { return (double)GetValue(NearPlaneDistanceProperty); }
            set { SetValue(NearPlaneDistanceProperty, value); }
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
            // The box is centred on the camera axis: with Width 10 and Aspect 2, x runs from -5 to
            // 5 and y from -2.5 to 2.5.
            GL.Ortho(-0.5 * Width, 0.5 * Width, -0.5 * Width / Aspect, 0.5 * Width / Aspect, NearPlaneDistance, FarPlaneDistance);
            // Switching back to Modelview lets MoveCamera and later transforms act on the view
            // rather than the projection.
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
        }

    }

}
