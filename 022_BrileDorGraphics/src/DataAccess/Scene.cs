/*
 * Builds and owns a scene tree from an INodeFactory: a dark grey ambient light is the root and a
 * white directional light is its first child. Nodes are added under the root and removed from
 * whichever parent holds them, and both raise "SceneRootChildren". The root's own change events
 * are forwarded under their original names.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;

namespace BrileDor.Graphics.DataAccess
{
  /// <summary>
  /// Scene tree made by the renderer's node factory: an ambient light is the root, and the light
  /// that moves with the camera and the added nodes are its children.
  /// </summary>
  public class Scene : IScene
  {
    public Scene(INodeFactory factory)
    {
      Root = factory.LightNode("Ambient");
      Root.Color = Color.FromRgb(0x40, 0x40, 0x40);
      // The factory must return an IDirectionLight for "Diffuse"; otherwise the as cast gives null
      // and the next line throws.
      MovLight = factory.LightNode("Diffuse") as IDirectionLight;
      MovLight.Color = Colors.White;
      Root.AddChild(MovLight);
      Root.PropertyChanged += OnRootChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public IBasicNode Root { get; }

    public IDirectionLight MovLight { get; }

    private void NotifyPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void OnRootChanged(object sender, PropertyChangedEventArgs e) => NotifyPropertyChanged(e.PropertyName);

    public bool AddToScene(IBasicNode node)
    {
      if (!Root.AddChild(node))
        return false;
      NotifyPropertyChanged("SceneRootChildren");
      return true;
    }

    public bool RemoveNode(IBasicNode node)
    {
      if (node?.Parent == null || !node.Parent.RemoveChild(node))
        return false;
      NotifyPropertyChanged("SceneRootChildren");
      return true;
    }

    public IBasicNode GetNode(Model3D node) => Root.Search(node);

    public XForm GetAncestorXForm(IBasicNode node)
    {
      var xForm = new XForm();
      for (var p = node?.Parent; p != null; p = p.Parent)
        xForm = p.Transform * xForm;
      return xForm;
    }

    public void Dispose()
    {
      Root.PropertyChanged -= OnRootChanged;
      Root.Dispose();
    }
  }
}
