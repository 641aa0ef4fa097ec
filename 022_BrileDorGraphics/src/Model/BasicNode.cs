/*
 * Abstract base for scene nodes that keeps name, colours, transform, visibility and tree links,
 * with each setter raising PropertyChanged under the property's name so subclasses can update
 * their drawing. Drawing, the Model3D and child attachment are left to subclasses. The base walks
 * the Children list for bounds, name and model searches, and disposal. Parent and Children are not
 * linked here, so every AddChild and RemoveChild override has to set both itself.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// Common state of the scene nodes: name, colours, transform, visibility and the tree links.
  /// Each renderer adds the drawing and the way children are attached.
  /// </summary>
  public abstract class BasicNode : IBasicNode
  {
    private string name;
    private Color color = Color.FromRgb(0xC0, 0xC0, 0xC0);
    private Color specular = Color.FromRgb(0x7F, 0x7F, 0x7F);
    private XForm transform = new XForm();
    private bool visibility = true;

    protected BasicNode(string name)
    {
      this.name = name;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public string Name
    {
      get => name;
      // Every setter here notifies even when the new value equals the old one.
      set { name = value; NotifyPropertyChanged("Name"); }
    }

    public Color Color
    {
      get => color;
      set { color = value; NotifyPropertyChanged("Color"); }
    }

    public Color Specular
    {
      get => specular;
      set { specular = value; NotifyPropertyChanged("Specular"); }
    }

    public XForm Transform
    {
      get => transform;
      set { transform = value; NotifyPropertyChanged("Transform"); }
    }

    public bool Visibility
    {
      get => visibility;
      set { visibility = value; NotifyPropertyChanged("Visibility"); }
    }

    [Browsable(false)]
    public IBasicNode Parent { get; set; }

    [Browsable(false)]
    public IList<IBasicNode> Children { get; } = new List<IBasicNode>();

    [Browsable(false)]
    public object RelatedData { get; set; }

    public abstract Model3D Model3D { get; }

    public abstract void DrawContent();

    public abstract bool AddChild(IBasicNode child);

    public abstract bool RemoveChild(IBasicNode child);

    /// <summary>
    /// xForm already holds this node's transform; each child adds its own.
    /// </summary>
    public virtual BoundingBox GetExtendBox(XForm xForm)
    {
      var box = new BoundingBox();
      foreach (var child in Children)
        box = box.Union(child.GetExtendBox(xForm));
      return box;
    }

    /// <summary>
    /// Depth first. Without a match the node itself is returned, so callers compare the name.
    /// </summary>
    public IBasicNode FindByName(string name)
    {
      if (Name == name)
        return this;
      foreach (var child in Children)
      {
        var found = child.FindByName(name);
        // A child subtree without a match returns its own root, so the name is checked again
        // before that result is accepted.
        if (found.Name == name)
          return found;
      }
      return this;
    }

    public IBasicNode Search(Model3D node)
    {
      if (node == null)
        return null;
      // Matches by reference, not by equal content, so only the exact model instance is found.
      if (ReferenceEquals(Model3D, node))
        return this;
      foreach (var child in Children)
      {
        var found = child.Search(node);
        if (found != null)
          return found;
      }
      return null;
    }

    public virtual void Dispose()
    {
      // Children are disposed depth first before the list is cleared; parent links and event
      // handlers are left as they are.
      foreach (var child in Children)
        child.Dispose();
      Children.Clear();
    }
  }
}
