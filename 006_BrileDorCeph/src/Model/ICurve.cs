/*
 * Declares a curve defined by an observable list of landmark control points.
 */
using BrileDor.MathLib;
using System.Collections.ObjectModel;

namespace BrileDor.Ceph.Model
{
  public interface ICurve
  {
    ObservableCollection<Landmark> ControlPoints { get; }
  }
}
