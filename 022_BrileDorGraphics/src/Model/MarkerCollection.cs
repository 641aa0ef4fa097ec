using System.Collections.Generic;
using System.ComponentModel;
using BrileDor.MathLib;
using BrileDor.Tools.Collections;

namespace BrileDor.Graphics.Model
{
  /// <summary>
  /// The markers of a view. A change of a marker's own properties is raised as a collection reset.
  /// </summary>
  public class MarkerCollection : ItemsChangeObservableCollection<IPositionValue>
  {
    public new event PropertyChangedEventHandler PropertyChanged
    {
      add => base.PropertyChanged += value;
      remove => base.PropertyChanged -= value;
    }

    public void AddRange(IEnumerable<IPositionValue> items)
    {
      foreach (var item in items)
        Add(item);
    }
  }
}
