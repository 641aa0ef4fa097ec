/*
 * Wraps one CephImage so it can be shown in a selectable list. IsSelected and Color raise a
 * property-change notification only when the assigned value differs from the stored one, and Ceph
 * keeps the image passed to the constructor.
 */
using System.Windows.Media;
using BrileDor.Ceph.Model.Model;
using BrileDor.Tools;

namespace BrileDor.Ceph.ViewModel
{
    public class CephItem: CommonBase
    {
        public CephItem(CephImage ceph)
        {
            this.Ceph = ceph;
        }
        
        #region Public property
        /// <summary>
        /// Backing field for IsSelected; every item starts unselected.
        /// </summary>
        private bool showItem = false;
        public bool IsSelected
        {
            get
            {
                return this.showItem;
            }

            set
            {
                // Comparing first means assigning the same value again raises no notification, so
                // bindings are not refreshed for nothing.
                if (this.showItem != value)
                {
                    this.showItem = value;
                    this.NotifyPropertyChanged(nameof(ViewModel.CephItem.IsSelected));
                }
            }
        }

        private Color color;
        public Color Color
        {
            get
            {
                return this.color;
            }

            set
            {
                if (this.color != value)
                {
                    this.color = value;
                    this.NotifyPropertyChanged(nameof(ViewModel.CephItem.Color));
                }
            }
        }

        public CephImage Ceph { get; }
        #endregion
    }
}
