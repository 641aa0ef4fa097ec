/*
 * Contract for a named, typed unit that raises property change notifications and collects units it
 * depends on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrileDor.Ceph.ViewModel;

namespace BrileDor.Ceph.Model
{
  public interface IUnit : INotifyPropertyChanged
  {
    string Name { get; set; }
    string Type { get; set; }
    List<IUnit> Dependencies { get; }
    void AddDependency(IUnit unit);
  }

}
