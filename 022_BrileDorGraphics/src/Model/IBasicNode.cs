using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BrileDor.MathLib;

namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// Node of the scene tree. Parent and Children link it to the rest of the tree, and the node owns
  /// a WPF Model3D.
  /// </summary>
  public interface IBasicNode : INotifyPropertyChanged, IDisposable
  {
    /// <summary>
    /// Name of the node
    /// </summary>
    string Name { get; set; }
    /// <summary>
    /// Ambient color
    /// </summary>
    Color Color { get; set; }
    /// <summary>
    /// Specular color
    /// </summary>
    Color Specular { get; set; }

    /// <summary>
    /// The scale and translate commands replace this value as a whole on every drag, undo and redo.
    /// </summary>
    XForm Transform { get; set; }
    bool Visibility { get; set; }

    IBasicNode Parent { get; set; }

    /// <summary>
    /// List of IBasicNodes which are child to this node.
    /// </summary>
    IList<IBasicNode> Children { get; }

    /// <summary>
    /// The Model3D of hte node
    /// </summary>
    Model3D Model3D { get; }

    void DrawContent();
    /// <summary>
    /// Both return bool, so callers can tell whether the tree changed.
    /// </summary>
    bool AddChild(IBasicNode child);
    bool RemoveChild(IBasicNode child);
    /// <summary>
    /// The transform is passed in, so a box can be computed under any placement, not only the
    /// node's own.
    /// </summary>
    BoundingBox GetExtendBox(XForm xForm);

    IBasicNode FindByName(string name);

    /// <summary>
    /// Finds the node whose Model3D is the given one, for hit-test results.
    /// </summary>
    IBasicNode Search(Model3D node);

    /// <summary>
    /// Related data is a generic object which can be
    /// used to associate arbitrary information connected
    /// with the current Node without actually changing
    /// the internals of this node. This is intended to
    /// be used where algorithms passes a node and want
    /// to store certain information, but issue is that
    /// there is always a need to store a new class or datatype
    /// which could be harder to maintain since it pollute the
    /// base classes and interfaces. Since Node is such a 
    /// huge part of the system this is a way to allow applications
    /// and libraries to store app/library-specific information, 
    /// but clients must be aware that since this is a free-form
    /// object then there no assumption about what the content
    /// of this object is. The best example of use is to store
    /// something which must be related to this node but is kinda
    /// foreign to the internals.
    /// </summary>
    object RelatedData { get; set; }
  }
}
