/*
 * Draws a set of 3D samples as points, or as line segments in wireframe mode, using the node's
 * Color with lighting off. On the first DrawContent the samples are copied into a float vertex
 * buffer and an identity index buffer. VertexCount is counted once in the constructor, and the
 * buffer sizes and draw counts all use it.
 */
using System.Collections.Generic;
using System.Linq;
using OpenTK.Graphics.OpenGL;
using BrileDor.MathLib;
using BrileDor.Graphics.Model;
using BrileDor.Geometry.MeshLib;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public class GlPointCloudNode : GlNode, IPointCloudNode
    {
        private RenderMode drawMode;
        private IEnumerable<Point3D> points;
        /// <summary>
        /// Backing field for PointSize; it also serves as the line width in wireframe mode.
        /// </summary>
        private float lineWidth = 1;

        public GlPointCloudNode(string name, IEnumerable<Point3D> samples) : base(name)
        {
            Samples = samples;
            DrawMode = RenderMode.Points;
            lineWidth = 1;
            // VertexCount is counted here only; the Samples setter does not update it.
            VertexCount = Samples.Count();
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

        public IEnumerable<Point3D> Samples
        {
            get => points;
            set
            {
                points = value;
                NotifyPropertyChanged("Samples");
            }
        }

        public float PointSize
        {
            get => lineWidth;
            set
            {
                // Zero, negative and unchanged values are ignored, so no change notification fires
                // for them.
                if (value > 0 && lineWidth != value)
                {
                    lineWidth = value;
                    NotifyPropertyChanged("PointSize");
                }
            }
        }

        public int VertexCount { get; private set; }

        #endregion

        #region OpenGL Graphics
        /// <summary>
        /// Both IDs stay zero until InitializeVbo runs; DrawContent checks the vertex ID as its
        /// flag.
        /// </summary>
        int vboVertexID;
        int vboIndexID;

        public override void DrawContent()
        {
            if (!Visibility)
                return;
            GL.PushMatrix();
            GL.MultMatrix((double[])Transform.GetTranspose());

            // initialize vbo
            if (vboVertexID == 0)
                InitializeVbo();

            // bind buffer for vertices
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboVertexID);
            GL.VertexPointer(3, VertexPointerType.Float, 0, System.IntPtr.Zero);

            // Lighting is turned off so the samples get the flat Color. It is turned back on at
            // the end, and point size and line width are reset to 1.
            GL.Disable(EnableCap.Lighting);
            GL.Color4(Color.R, Color.G, Color.B, Color.A);
            if (DrawMode == RenderMode.Wireframe)
            {
                GL.LineWidth(PointSize);

                GL.BindBuffer(BufferTarget.ElementArrayBuffer, vboIndexID);

                // With the identity index buffer, Lines pairs consecutive samples 0-1, 2-3 and so
                // on; with 5 samples, the last one gets no segment.
                GL.DrawElements(PrimitiveType.Lines, VertexCount, DrawElementsType.UnsignedInt, System.IntPtr.Zero);
                GL.LineWidth(1);
            }
            else
            {
                GL.PointSize(PointSize);
                GL.DrawArrays(PrimitiveType.Points, 0, VertexCount);
                GL.PointSize(1);
            }
            // disable vertex arrays
            GL.DisableClientState(ArrayCap.VertexArray);

            // unbind buffers
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.Enable(EnableCap.Lighting);
            base.DrawContent();
            GL.PopMatrix();
        }
        /// <summary>
        /// Needs a current GL context. The indices are simply 0 to VertexCount-1, so the index
        /// buffer only serves the wireframe line pass.
        /// </summary>
        private void InitializeVbo()
        {
            // create vbo for indices
            GL.GenBuffers(1, out vboIndexID);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, vboIndexID);

            int[] indices = new int[VertexCount];
            for (int i = 0; i < VertexCount;i++)
                indices[i] = i;

            // buffer index data
            GL.BufferData<int>(BufferTarget.ElementArrayBuffer,
                        (System.IntPtr)(sizeof(int) * (VertexCount)), indices, BufferUsageHint.StaticDraw);
            // create vbo for vertices
            var points = Samples;
            float[] vertices = new float[3 * points.Count()];

            // current tracks the sample index because an IEnumerable has no indexer; sample k
            // fills slots 3k to 3k+2.
            int current = 0;
            foreach (var point in Samples)
            {
                vertices[current * 3] = (float)point.X;
                vertices[current * 3 + 1] = (float)point.Y;
                vertices[current * 3 + 2] = (float)point.Z;
                current++;
            }
            GL.GenBuffers(1, out vboVertexID);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboVertexID);
            GL.BufferData<float>(BufferTarget.ArrayBuffer,
                (System.IntPtr)(sizeof(float) * vertices.Length), vertices, BufferUsageHint.StaticDraw);
        }
        #endregion
    }
}
