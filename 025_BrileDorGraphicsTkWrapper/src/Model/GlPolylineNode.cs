/*
 * Draws a list of polylines in immediate mode with lighting off, either as connected line strips
 * or as bare points. Everything uses the node's Color inside its own transform. The vertex total
 * is summed once in the constructor, and drawing reads Polylines directly each frame, so no
 * buffers are kept.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using OpenTK.Graphics.OpenGL;
using BrileDor.MathLib;
using BrileDor.Graphics.Model;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Graphics.TkWrapper.Model
{
    internal class GlPolylineNode: GlNode, IPolylineNode
    {
        private RenderMode drawMode;
        private IList<IPolyline2> polyline;
        /// <summary>
        /// Backing field for LineWidth, which sets the point size in Points mode and the line width
        /// otherwise.
        /// </summary>
        private float lineWidth = 1;

        public GlPolylineNode(string name, IList<IPolyline2> polyline) : base(name)
        {
            Polylines = polyline;
            DrawMode = RenderMode.Wireframe;
            lineWidth = 1;
            VertexCount = 0;
            // Counted once here; replacing Polylines later does not change VertexCount.
            foreach (var poly in Polylines)
                VertexCount += poly.Count;
        }

        #region Public Properties

        public RenderMode DrawMode
        {
            get => drawMode;
            set
            {
                drawMode = value;
                NotifyPropertyChanged("DrawMode");
            }
        }

        public IList<IPolyline2> Polylines
        {
            get => polyline;
            set
            {
                polyline = value;
                NotifyPropertyChanged("Polylines");
            }
        }

        public float LineWidth
        {
            get => lineWidth;
            set
            {
                if (value > 0 && lineWidth != value)
                {
                    lineWidth = value;
                    NotifyPropertyChanged("LineWidth");
                }
            }
        }

        public int LineCount => Polylines.Count;

        public int VertexCount { get; private set; }

        #endregion

        public override void DrawContent()
        {
            if (!Visibility)
                return;
            GL.PushMatrix();
            GL.MultMatrix((double[])Transform.GetTranspose());
            if (DrawMode == RenderMode.Points)
                GL.PointSize(LineWidth);
            else
                GL.LineWidth(LineWidth);
            GL.Disable(EnableCap.Lighting);
            GL.Color4(Color.R, Color.G, Color.B, Color.A);
            // Each polyline gets its own Begin/End, so strips are never joined. A polyline of 4
            // points gives 3 segments, and the last point of one polyline never connects to the
            // first point of the next.
            foreach (var poly in Polylines)
            {
                if (DrawMode == RenderMode.Points)
                    GL.Begin(PrimitiveType.Points);
                else
                    GL.Begin(PrimitiveType.LineStrip);
                foreach (var p in poly)
                    GL.Vertex3(p.X, p.Y, p.Z);
                GL.End();
            }
            // Size and width go back to 1 and lighting is re-enabled so that nodes drawn
            // afterwards are unaffected.
            if (DrawMode == RenderMode.Points)
                GL.PointSize(1);
            else
                GL.LineWidth(1);
            GL.Enable(EnableCap.Lighting);
            base.DrawContent();
            GL.PopMatrix();
        }
    }
}
