/*
 * WPF 3D scene nodes: each DxNode owns a Model3DGroup that holds its own model (a mesh or a light)
 * followed by its children's groups, so the WPF tree mirrors the node tree. The groups carry no
 * transform, so the own model is given the accumulated world transform. A Transform change pushes
 * that down the whole subtree. BasicNode setters are routed to OnChanged to update geometry,
 * materials or light colour. Child changes bubble up to the parent.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BrileDor.Geometry.MeshLib;
using BrileDor.Geometry.Utilities;
using BrileDor.Graphics.Converter;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace BrileDor.Segmentation.Model
{
    /// <summary>
    /// A scene node drawn by WPF 3D: its own model and its children's groups sit in one group.
    /// The own model carries the node's world transform, as hit tests read ModelHit.Transform.
    /// </summary>
    public class DxNode : BasicNode
    {
        private static readonly XFormConverter xformConverter = new XFormConverter();
        protected readonly Model3DGroup group = new Model3DGroup();

        public DxNode(string name) : base(name)
        {
            PropertyChanged += (s, e) => OnChanged(e.PropertyName);
        }

        public override Model3D Model3D => group;

        /// <summary>
        /// What the parent's group holds for this node.
        /// </summary>
        public Model3D Content => group;

        /// <summary>
        /// The model this node draws itself, if any.
        /// </summary>
        protected virtual Model3D Own => null;

        /// <summary>
        /// Parents multiply on the left of the local transform: for a node N under P under R the
        /// result is R * P * N.
        /// </summary>
        public XForm GetAccumulatedXForm()
        {
            var xForm = Transform;
            for (var node = Parent; node != null; node = node.Parent)
                xForm = node.Transform * xForm;
            return xForm;
        }

        private void UpdateXForm()
        {
            // A plain DxNode has no own model and only passes the update on to its DxNode
            // children.
            if (Own != null)
                Own.Transform = (Transform3D)xformConverter.Convert(GetAccumulatedXForm(), typeof(Transform3D), null, null);
            foreach (var child in Children.OfType<DxNode>())
                child.UpdateXForm();
        }

        protected virtual void OnChanged(string property)
        {
            if (property == nameof(Transform))
                UpdateXForm();
        }

        public override void DrawContent() { }

        public override bool AddChild(IBasicNode child)
        {
            // Refuses null, a node that already has a parent, and the node itself, so a node sits
            // under only one parent at a time.
            if (child == null || child.Parent != null || child == this)
                return false;
            child.Parent = this;
            Children.Add(child);
            // A DxNode contributes its whole group, bringing its own model and all descendants
            // along; any other node adds just its Model3D.
            group.Children.Add((child as DxNode)?.Content ?? child.Model3D);
            (child as DxNode)?.UpdateXForm();
            // Child changes are forwarded upward, so a change deep in the tree reaches the root
            // and the Scene listening on it.
            child.PropertyChanged += OnChildChanged;
            NotifyPropertyChanged("Children");
            return true;
        }

        public override bool RemoveChild(IBasicNode child)
        {
            if (child == null || !Children.Remove(child))
                return false;
            child.Parent = null;
            // Removes the same object AddChild inserted; the detached own model keeps its last
            // world transform.
            group.Children.Remove((child as DxNode)?.Content ?? child.Model3D);
            child.PropertyChanged -= OnChildChanged;
            NotifyPropertyChanged("Children");
            return true;
        }

        /// <summary>
        /// Structural changes keep the name "Children"; anything else is prefixed, so a
        /// grandchild's Color reaches the root as "NodeContent - NodeContent - Color".
        /// </summary>
        private void OnChildChanged(object sender, PropertyChangedEventArgs e) => NotifyPropertyChanged(e.PropertyName == "Children" ? "Children" : $"NodeContent - {e.PropertyName}");
    }

    /// <summary>
    /// A mesh; its Model3D is the GeometryModel3D that hit tests return.
    /// </summary>
    public class DxGeometryNode : DxNode, IGeometryNode
    {
        private readonly GeometryModel3D geo = new GeometryModel3D();
        private IMesh mesh;
        private Color backDiffuse = Color.FromArgb(255, 196, 64, 64);

        public DxGeometryNode(string name, IMesh mesh) : base(name)
        {
            group.Children.Add(geo);
            IMesh = mesh;
            // The mesh setter has already set the geometry, but no colour setter has fired yet, so
            // the materials are built here once from the defaults.
            OnChanged(nameof(Color));
        }

        /// <summary>
        /// Search compares this by reference, so a hit on the GeometryModel3D maps back to this
        /// node rather than to its group.
        /// </summary>
        public override Model3D Model3D => geo;

        protected override Model3D Own => geo;

        public IMesh IMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                var vbo = new VboHelper(mesh, 0.2617993877991494);
                Geometry3D = new MeshGeometry3D
                {
                    Positions = new Point3DCollection(vbo.VertexArray.Select(p => new Point3D(p.X, p.Y, p.Z))),
                    Normals = new Vector3DCollection(vbo.NormalArray.Select(n => new Vector3D(n.X, n.Y, n.Z))),
                    TriangleIndices = new Int32Collection(vbo.IndexArray)
                };
                AvgEdgeLength = (float)new TriSetQuery(mesh).GetAvgEdgeLength();
                NotifyPropertyChanged(nameof(IMesh));
            }
        }

        private Geometry3D geometry;
        public Geometry3D Geometry3D
        {
            get => geometry;
            // Goes through the Visibility case, so a hidden node stores the new geometry without
            // showing it.
            set { geometry = value; OnChanged(nameof(Visibility)); }
        }

        public Model3D GeometryModel => geo;

        public Color BackDiffuse
        {
            get => backDiffuse;
            set { backDiffuse = value; NotifyPropertyChanged(nameof(BackDiffuse)); }
        }

        public HVector Center => Transform * mesh.ExtendBox.Center;

        public RenderMode DrawMode { get; set; } = RenderMode.Solid;

        public float AvgEdgeLength { get; private set; }

        public int NumOfTriangle => mesh.NumOfTriangles;

        public int NumOfPoints => mesh.NumOfPoints;

        protected override void OnChanged(string property)
        {
            base.OnChanged(property);
            switch (property)
            {
                case nameof(Visibility):
                    // Hiding clears the geometry but leaves the model in its group, so the tree
                    // and the model reference stay the same.
                    geo.Geometry = Visibility ? geometry : null;
                    break;
                case nameof(Color):
                case nameof(Specular):
                case nameof(BackDiffuse):
                    // Any colour change rebuilds both materials: the front gets diffuse Color plus
                    // Specular with power 64, and the back gets BackDiffuse.
                    geo.Material = new MaterialGroup { Children = { new DiffuseMaterial(new SolidColorBrush(Color)), new SpecularMaterial(new SolidColorBrush(Specular), 64) } };
                    geo.BackMaterial = new DiffuseMaterial(new SolidColorBrush(BackDiffuse));
                    break;
            }
        }

        public override BoundingBox GetExtendBox(XForm xForm)
        {
            var box = new BoundingBox();
            var x = xForm * Transform;
            for (byte i = 0; i < 8; i++)
                box.AddPoint(x * mesh.ExtendBox.GetCorner(i));
            return box.Union(base.GetExtendBox(x));
        }
    }

    /// <summary>
    /// A light; the scene root is the ambient one, so the other nodes hang under it.
    /// </summary>
    public class DxLightNode : DxNode, ILightNode
    {
        protected readonly Light light;

        public DxLightNode(string name, Light light) : base(name)
        {
            this.light = light;
            group.Children.Add(light);
        }

        protected override Model3D Own => light;

        protected override void OnChanged(string property)
        {
            base.OnChanged(property);
            if (property == nameof(Color))
                light.Color = Color;
        }
    }

    /// <summary>
    /// The light that follows the camera.
    /// </summary>
    public class DxDirectionLight : DxLightNode, IDirectionLight
    {
        private HVector direction = new HVector(0, 0, -1, 0);

        public DxDirectionLight(string name) : base(name, new DirectionalLight()) { }

        public HVector Direction
        {
            get => direction;
            set { direction = value; ((DirectionalLight)light).Direction = new Vector3D(value.X, value.Y, value.Z); }
        }

        public HVector Position { get; set; }
    }
}
