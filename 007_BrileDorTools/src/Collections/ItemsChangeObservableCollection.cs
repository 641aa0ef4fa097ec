/*
 * Extends ObservableCollection so that a property change on any item raises a Reset on the whole
 * collection. It subscribes to an item's PropertyChanged when the item is inserted or set, and
 * unsubscribes on remove, replace or clear. Insert, remove, replace and clear each call
 * CheckWritable first, so they throw while IsReadOnly is true.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BrileDor.Tools.Collections
{
    /// <summary>
    /// An observable collection that also raises a Reset when a property of one of its items changes.
    /// </summary>
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T>
    {
        public bool IsReadOnly { get; set; }

        protected override void InsertItem(int index, T item)
        {
            CheckWritable();
            // Items that do not implement INotifyPropertyChanged are stored but never cause a
            // reset.
            if (item is INotifyPropertyChanged n) n.PropertyChanged += OnItemChanged;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            CheckWritable();
            // Unsubscribing before removal stops a removed item from still raising resets on this
            // collection.
            if (this[index] is INotifyPropertyChanged n) n.PropertyChanged -= OnItemChanged;
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            CheckWritable();
            // The outgoing item is detached before the new one is attached, so setting the same
            // item again leaves it subscribed exactly once.
            if (this[index] is INotifyPropertyChanged old) old.PropertyChanged -= OnItemChanged;
            if (item is INotifyPropertyChanged n) n.PropertyChanged += OnItemChanged;
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            CheckWritable();
            // Every item is detached before base.ClearItems empties the list, because afterwards
            // they can no longer be reached.
            foreach (var item in this)
            {
                if (item is INotifyPropertyChanged n) n.PropertyChanged -= OnItemChanged;
            }
            base.ClearItems();
        }

        private void CheckWritable()
        {
            if (IsReadOnly) throw new System.NotSupportedException("The collection is read-only.");
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reset makes bound views re-read the whole collection; the changed item and property
            // name are not passed on.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
