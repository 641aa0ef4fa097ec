/*
 * Draws a triangle mesh from OpenGL vertex buffer objects inside the node's own transform, with
 * separate front and back material colours and three render modes. The buffers are built on the
 * first DrawContent from VboHelper's index, vertex and normal arrays. A non-zero index buffer ID
 * serves as the "already built" flag. Assigning a different mesh through IMesh deletes the buffers
 * and zeroes the IDs, so the next draw rebuilds them. The node also reports its bounding box in a
 * given frame, its accumulated transform and mesh statistics for property grids.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using BrileDor.Geometry.Utilities;
using BrileDor.Graphics.Model;
using OpenTK.Graphics.OpenGL;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public class GlGeometryNode : GlNode, IGeometryNode
    {
        #region Private Members

        private Color backDiffuse;
        private RenderMode renderMode = RenderMode.Solid;
        private IMesh mesh;

        #endregion

        #region Public Properties

        public float Shininess { get; set; } = 64f;
        /// <summary>
        /// Average edge length of the current mesh, recomputed by the IMesh setter whenever a new
        /// mesh is assigned.
        /// </summary>
        private float avgLen = 0f;

        #endregion

        #region Constructor

        public GlGeometryNode(string name, IMesh mesh) : base(name)
        {
            IMesh = mesh;
            BackDiffuse = Color.FromArgb(255, 196, 64, 64);
            Specular = Color.FromArgb(255, 127, 127, 127);
        }

        #endregion
        #region OpenGL Graphics
        /// <summary>
        /// Buffer names from GL.GenBuffers; zero means the buffer has not been created yet.
        /// </summary>
        int vboNormalID;
        int vboVertexID;
        int vboIndexID;

        public override void DrawContent()
        {
            if (mesh == null || Visibility == false)
                return;
            GL.PushMatrix();
            // Transform keeps translation in column 3, as the light nodes read it, so its
            // transpose is the column-major layout MultMatrix expects. PushMatrix and PopMatrix
            // keep the change from leaking to sibling nodes.
            GL.MultMatrix((double[])Transform.GetTranspose());

            // initialize vbo
            if (vboIndexID == 0)
                InitializeVbo();

            // bind buffers for normals and vertices
            GL.EnableClientState(ArrayCap.NormalArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboNormalID);
            // Normals are stored as signed bytes, which OpenGL maps from -127..127 back to roughly
            // -1..1.
            GL.NormalPointer(NormalPointerType.Byte, 0, IntPtr.Zero);
            GL.EnableClientState(ArrayCap.VertexArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboVertexID);
            GL.VertexPointer(3, VertexPointerType.Float, 0, IntPtr.Zero);
            float[] faceColor = {
                Color.R / 255.0f,
                Color.G / 255.0f,
                Color.B / 255.0f,
                Color.A / 255.0f
            };
            GL.Material(MaterialFace.Front, MaterialParameter.AmbientAndDiffuse,
                faceColor);
            // Color4 also sets the current colour, which is what is used whenever lighting is
            // disabled.
            GL.Color4(Color.R, Color.G, Color.B, Color.A);

            float[] backColor = {
                BackDiffuse.R / 255.0f,
                BackDiffuse.G / 255.0f,
                BackDiffuse.B / 255.0f,
                BackDiffuse.A / 255.0f
            };
            GL.Material(MaterialFace.Back, MaterialParameter.AmbientAndDiffuse, backColor);

            float[] specular = {
                Specular.R / 255.0f,
                Specular.G / 255.0f,
                Specular.B / 255.0f,
                Specular.A / 255.0f
            };
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Specular, specular);
            GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Shininess, Shininess);
            // In wireframe the filled pass is pushed slightly deeper, so the line pass drawn over
            // the same triangles wins the depth test instead of flickering against it.
            if (renderMode == RenderMode.Wireframe)
            {
                GL.Enable(EnableCap.PolygonOffsetFill);
                GL.PolygonOffset(1, 1);
            }
            if (renderMode == RenderMode.Points)
            {
                // Points mode draws the vertex buffer directly and never binds the index buffer.
                GL.DrawArrays(PrimitiveType.Points, 0, mesh.NumOfPoints);
            }
            else
            {
                // The index count is three per triangle, so 100 triangles draw 300 unsigned ints.
                GL.BindBuffer(BufferTarget.ElementArrayBuffer, vboIndexID);
                // draw
                GL.DrawElements(PrimitiveType.Triangles, mesh.NumOfTriangles * 3,
                        DrawElementsType.UnsignedInt, IntPtr.Zero);
            }

            if (renderMode == RenderMode.Wireframe)
            {
                GL.Disable(EnableCap.Lighting);
                GL.Disable(EnableCap.PolygonOffsetFill);
                // The outline colour is a lightened inverse of Color with red and blue swapped.
                // Each component lands between about 0.5 and 1, so pure red (255,0,0) gives
                // roughly (1, 1, 0.5).
                var oColor = new[] { 1 - Color.B / 511.0f,
                1 - Color.G / 511.0f, 
                1 - Color.R / 511.0f };
                GL.Color3(oColor[0], oColor[1], oColor[2]);
                // This second pass redraws the same triangles as outlines with lighting off, then
                // restores fill mode and lighting for later nodes.
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
                GL.DrawElements(PrimitiveType.Triangles, mesh.NumOfTriangles * 3,
                        DrawElementsType.UnsignedInt, IntPtr.Zero);
                GL.DepthFunc(DepthFunction.Less);
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
                GL.Enable(EnableCap.Lighting);
            }
            // disable vertex arrays
            GL.DisableClientState(ArrayCap.NormalArray);
            GL.DisableClientState(ArrayCap.VertexArray);

            // unbind buffers
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            // Children are drawn inside this node's pushed matrix, so they inherit its transform.
            base.DrawContent();
            GL.PopMatrix();
        }

        /// <summary>
        /// Needs a current GL context and is called by DrawContent while vboIndexID is still zero.
        /// The index buffer is created first, so its ID signals that all three buffers exist.
        /// </summary>
        private void InitializeVbo()
        {
            // create vbo for indices
            var geo = new VboHelper(mesh, 0.2617993877991494);
            var indices = geo.IndexArray;
            GL.GenBuffers(1, out vboIndexID);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, vboIndexID);

            // buffer index data
            GL.BufferData<int>(BufferTarget.ElementArrayBuffer,
                        (IntPtr)(sizeof(int) * 3 * mesh.NumOfTriangles), indices.ToArray(), BufferUsageHint.StaticDraw);
            // create vbo for vertices
            var points = geo.VertexArray;
            // Positions are flattened into x,y,z float triples, so vertex i occupies slots 3i to
            // 3i+2.
            float[] vertices = new float[3 * points.Count];

            for (var i = 0; i < points.Count; i++)
            {
                vertices[i * 3] = (float)points[i].X;
                vertices[i * 3 + 1] = (float)points[i].Y;
                vertices[i * 3 + 2] = (float)points[i].Z;
            }
            GL.GenBuffers(1, out vboVertexID);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboVertexID);
            GL.BufferData<float>(BufferTarget.ArrayBuffer,
                (IntPtr)(sizeof(float) * vertices.Length), vertices, BufferUsageHint.StaticDraw);

            // create vbo for normals
            var normals = geo.NormalArray;
            var normalData = new SByte[3 * normals.Count];
            for (var i = 0; i < normals.Count; i++)
            {
                // Scaling by 127 and casting truncates toward zero: a component of 1.0 becomes 127
                // and -0.5 becomes -63.
                normalData[i * 3] = (SByte)(127.0 * normals[i].X);
                normalData[i * 3 + 1] = (SByte)(127.0 * normals[i].Y);
                normalData[i * 3 + 2] = (SByte)(127.0 * normals[i].Z);
            }
            GL.GenBuffers(1, out vboNormalID);
            GL.BindBuffer(BufferTarget.ArrayBuffer, vboNormalID);
            GL.BufferData<SByte>(BufferTarget.ArrayBuffer,
                (IntPtr)(sizeof(SByte) * normalData.Length), normalData, BufferUsageHint.StaticDraw);
        }
        #endregion

        /// <summary>
        /// Combines the given frame with this node's transform and maps all eight corners of the
        /// mesh's box through the result. It then unions them with the children's box, computed in
        /// that combined frame; with no mesh, only the children contribute.
        /// </summary>
        public override BoundingBox GetExtendBox(XForm xForm)
        {
            var eb = new BoundingBox();
            var xNew = xForm * Transform;
            if (mesh != null)
            {
                for (byte i = 0; i < 8; i++)
                    eb.AddPoint(xNew * (mesh.ExtendBox.GetCorner(i)));
            }
            eb = eb.Union(base.GetExtendBox(xNew));
            return eb;
        }
        /// <summary>
        /// Walks up the parent chain multiplying each ancestor's transform on the left, which gives
        /// root * ... * parent * own transform.
        /// </summary>
        public XForm GetAccumulatedXForm()
        {
            var xForm = Transform;
            for (IBasicNode node = Parent; node != null; node = (node).Parent)
                xForm = node.Transform * xForm;
            return xForm;
        }
        #region Public Properties

        [Browsable(false)]
        public IMesh IMesh
        {
            get => mesh;
            set
            {
                // A null value or the current mesh is ignored, so reassigning the same mesh keeps
                // the uploaded buffers.
                if (mesh != value && value != null)
                {
                    mesh = value;
                    if (vboIndexID != 0)
                    {
                        GL.DeleteBuffer(vboVertexID);
                        GL.DeleteBuffer(vboNormalID);
                        GL.DeleteBuffer(vboIndexID);
                    }
                    // Zeroed IDs make the next DrawContent rebuild the buffers from the new mesh.
                    vboVertexID = 0;
                    vboNormalID = 0;
                    vboIndexID = 0;
                    avgLen = (float)new TriSetQuery(mesh).GetAvgEdgeLength();
                    NotifyPropertyChanged("IMesh");
                }
            }
        }

        public RenderMode DrawMode
        {
            get => renderMode;
            set
            {
                renderMode = value;
                NotifyPropertyChanged("DrawMode");
            }
        }

        [DisplayName("Back Colour")]
        public Color BackDiffuse
        {
            get => backDiffuse;
            set
            {
                backDiffuse = value;
                NotifyPropertyChanged("BackDiffuse");
            }
        }

        /// <summary>
        /// The centre of the mesh's bounding box, mapped only through this node's transform;
        /// ancestor transforms are not applied.
        /// </summary>
        public HVector Center => Transform * mesh.ExtendBox.Center;

        [Browsable(false)]
        public Geometry3D Geometry3D { get => null; set { } }

        [Browsable(false)]
        public Model3D GeometryModel => null;
        #region Readonly properties

        [DisplayName("Average Edge Length")]
        public float AvgEdgeLength => avgLen;

        [DisplayName("Number of Triangles")]
        public int NumOfTriangle => IMesh.NumOfTriangles;

        [DisplayName("Number of Vertices")]
        public int NumOfPoints => IMesh.NumOfPoints;

        #endregion
        #endregion
    }
}
