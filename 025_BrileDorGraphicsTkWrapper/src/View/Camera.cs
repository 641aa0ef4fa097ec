using System.Windows;
using BrileDor.MathLib;
using OpenTK.Graphics.OpenGL;
using OpenTK;

namespace BrileDor.Graphics.TkWrapper.View
{
    /// <summary>
    /// Base for the viewer cameras: holds eye position and look and up directions, and leaves the
    /// projection to each subclass through SetProjection.
    /// </summary>
    public abstract class Camera : System.Windows.Freezable
    {
          #region DependencyProperties

        // Position
        private static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(
              "Position",
              typeof(HVector),
              typeof(Camera),
              new PropertyMetadata(new HVector()));

        // LookDirection
        private static readonly DependencyProperty LookDirectionProperty =
            DependencyProperty.Register(
              "LookDirection",
              typeof(HVector),
              typeof(Camera),
              new PropertyMetadata(new HVector()));

        // UpDirection
        private static readonly DependencyProperty UpDirectionProperty =
            DependencyProperty.Register(
              "UpDirection",
              typeof(HVector),
              typeof(Camera),
              new PropertyMetadata(new HVector()));

        #endregion

        public abstract double Width { get; set; }
        public abstract double Aspect { get; set; }
        public abstract double NearPlaneDistance { get; set; }
        public abstract double FarPlaneDistance { get; set; }
        public abstract void SetProjection();

        #region Public Properties

        public HVector Position
        {
            get { return (HVector)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public HVector LookDirection
        {
            get { return (HVector)GetValue(LookDirectionProperty); }
            set { SetValue(LookDirectionProperty, value); }
        }

        public HVector UpDirection
        {
            get { return (HVector)GetValue(UpDirectionProperty); }
            set { SetValue(UpDirectionProperty, value); }
        }


        /// <summary>
        /// Loads a view matrix built from Position, LookDirection and UpDirection. All three must
        /// be set first, since their default is the zero vector. The matrix is loaded into whatever
        /// matrix mode is current, so call this after SetProjection has switched back to Modelview.
        /// </summary>
        public void MoveCamera()
        {
            Vector3 eye = new Vector3((float)Position.X, (float)Position.Y, (float)Position.Z);

            // LookAt needs a target point, not a direction, so the look vector is added to the
            // eye. Eye (1,2,3) with look (0,0,-1) gives target (1,2,2).
            Vector3 target =
              new Vector3(eye[0] + (float)LookDirection.X, eye[1] + (float)LookDirection.Y, eye[2] + (float)LookDirection.Z);


            Vector3 updirection =
              new Vector3((float)UpDirection.X, (float)UpDirection.Y, (float)UpDirection.Z);

            // Values are narrowed to float because OpenTK's Vector3 and Matrix4 are single
            // precision.
            Matrix4 lookat = Matrix4.LookAt(eye, target, updirection);

            GL.LoadMatrix(ref lookat);

        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns a new instance of the concrete camera type, so Freezable cloning hands back a
        /// separate camera.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)System.Activator.CreateInstance(GetType());
        }

        #endregion
    }
}
