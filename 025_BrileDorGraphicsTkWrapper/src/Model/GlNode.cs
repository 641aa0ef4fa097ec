/*
 * Base scene-graph node for the OpenGL wrapper. It keeps parent and child links consistent,
 * forwards child property changes upward, and draws its children in order, each under its own
 * selection name.
 */
using System.ComponentModel;
using System.Windows.Media.Media3D;
using BrileDor.Graphics.Model;
using OpenTK.Graphics.OpenGL;

namespace BrileDor.Graphics.TkWrapper.Model
{
    public abstract class GlNode : BasicNode
    {
        protected GlNode(string name) : base(name)
        {
        }

        [Browsable(false)]
        public override Model3D Model3D => null;

        public override bool AddChild(IBasicNode child)
        {
            if (child == null)
                return false;
            // A child that already has a parent, or the node itself, is refused, so a node sits in
            // at most one parent's list.
            if ((child.Parent == null) && (this != (child)))
            {
                (child).Parent = this;
                Children.Add(child);
                // After notifying, the node subscribes to the child's changes so they bubble up to
                // this node's listeners; RemoveChild removes that subscription again.
                NotifyPropertyChanged("Children");
                ((INotifyPropertyChanged)child).PropertyChanged += OnChildPropertyChanged;
                return true;
            }
            return false;
        }

        public override bool RemoveChild(IBasicNode child)
        {
            if (Children.Contains(child))
            {
                (child).Parent = null;
                ((INotifyPropertyChanged)child).PropertyChanged -= OnChildPropertyChanged;
                Children.Remove(child);
                NotifyPropertyChanged("Children");
                return true;
            }
            return false;
        }

        public override void DrawContent()
        {
            var index = 0;
            foreach (var node in Children)
            {
                // Each child's position in Children is pushed on the GL name stack, so in
                // selection mode a hit records the path of indices down the tree.
                GL.PushName(index++);
                node.DrawContent();
                GL.PopName();
            }
        }
        protected void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes other than "Children" are re-raised as "NodeContent - " followed by the
            // original property name.
            if (e?.PropertyName == "Children")
                NotifyPropertyChanged("Children");
            else
                NotifyPropertyChanged($"NodeContent - {e?.PropertyName}");
        }
    }
}
