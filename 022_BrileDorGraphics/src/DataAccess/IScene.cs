/*
 * Holds a disposable scene graph under Root that reports property changes. Nodes can be added and
 * removed, each call reporting success, and found from a WPF Model3D. Any node's ancestor
 * transform can be queried.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using BrileDor.Graphics.Model;
using BrileDor.MathLib;

namespace BrileDor.Graphics.DataAccess
{
  public interface IScene : INotifyPropertyChanged, IDisposable
  {
    bool AddToScene(IBasicNode node);
    bool RemoveNode(IBasicNode node);

    IBasicNode GetNode(Model3D node);

    XForm GetAncestorXForm(IBasicNode node);
    /// <summary>
    /// 用于实现模型漫游的 光线
    /// </summary>
    IDirectionLight MovLight { get; }

    IBasicNode Root { get; }
  }
}
