/*
 * Keeps an ordered list of position wrappers and exposes it as an IList of HVector. HVector and
 * Point3D inputs are wrapped in NotifyPosValue, while IPositionValue inputs are stored as given.
 * Every stored element that implements INotifyPropertyChanged is subscribed on insert and
 * unsubscribed on removal. When such an element reports a position change, neighbouring points
 * closer than MinGap are pruned. Mutations raise CollectionChanged, and count changes also raise
 * PropertyChanged "Size". When IsReadOnly is set, mutators return quietly instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BrileDor.MathLib.Collection
{
    public class VectorList : IList<HVector>, System.Collections.Specialized.INotifyCollectionChanged, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Guards Dispose so the unsubscription pass runs at most once.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Distance threshold for pruning neighbours. At zero or less, OnContentChanged skips
        /// pruning entirely, and the strict "&lt;" test in setPosVal cannot match, since a length
        /// is not negative.
        /// </summary>
        public double MinGap { get; set; }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Only elements in this list should hold a subscription to OnContentChanged, so every path
        /// that removes or replaces an item unsubscribes it first or right after.
        /// </summary>
        private readonly List<IPositionValue> collection = new List<IPositionValue>();

        public int Count => collection.Count;

        /// <summary>
        /// When true, every mutator returns without change or exception; Remove(IPositionValue)
        /// returns false.
        /// </summary>
        public bool IsReadOnly { get; set; } = false;

        /// <summary>
        /// 建构。
        /// </summary>
        public VectorList(double minGap = 0)
        {
            MinGap = minGap;
        }

        /// <summary>
        /// 建构。
        /// </summary>
        /// <param name="coll"></param>
        /// <param name="minGap"></param>
        public VectorList(IEnumerable<IPositionValue> coll, double minGap = 0) : this(minGap)
        {
            // These items are stored as given, not wrapped, so the caller's own objects receive
            // the subscription.
            AddRange(coll);
        }

        /// <summary>
        /// 建构。
        /// </summary>
        public VectorList(IEnumerable<HVector> coll, double minGap = 0) : this(minGap)
        {
            List<IPositionValue> list = new List<IPositionValue>();

            foreach (var item in coll)
            {
                // Each vector is wrapped first so one AddRange call raises a single Add event for
                // all items.
                list.Add(new NotifyPosValue(item));
            }
            AddRange(list);
        }

        /// <summary>
        /// 建构。
        /// </summary>
        public VectorList(IEnumerable<Point3D> coll, double minGap = 0) : this(minGap)
        {
            List<IPositionValue> list = new List<IPositionValue>();

            foreach (var item in coll)
            {
                list.Add(new NotifyPosValue(item));
            }
            AddRange(list);
        }

        /// <summary>
        /// 以下变更通知动作会造成通知属性改变。
        /// <para/> Instert、Add、AddRange、MoveItem、Clear。
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 响应内容改变的事件。
        /// </summary>
        private void OnContentChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three property names trigger pruning and the Content notification; other
            // names are ignored.
            if (e.PropertyName == "Pos" || e.PropertyName == "Point" || e.PropertyName == "Value")
            {
                var index = collection.IndexOf(sender as IPositionValue);
                bool removed = false;
                // Neighbours are treated as a closed ring here. With Count 4 and index 3, the next
                // neighbour is (3+1)%4 = 0. With index 0, the previous one is (0-1+4)%4 = 3. The
                // loop repeats after each removal, because a new neighbour may also be too close,
                // and stops once fewer than two points remain.
                if (MinGap > 0)
                    do
                    {
                        removed = false;
                        if (Count < 2)
                            break;
                        for (int i = 0; i < Count; i++)
                        {
                            index = collection.IndexOf(sender as IPositionValue);//获取index
                        }
                        // The next neighbour is tested before the previous one, so at most one
                        // point is removed per pass.
                        if ((collection[index].Point - collection[(index + 1) % collection.Count].Point).Length < MinGap)
                        {
                            removed = true;
                            RemoveAt((index + 1) % collection.Count);
                        }
                        else if ((collection[index].Point - collection[(index - 1 + Count) % Count].Point).Length < MinGap)
                        {
                            removed = true;
                            RemoveAt((index - 1 + Count) % Count);
                        }
                    } while (removed);
                // Index is re-read inside the loop, so the event carries the element's position
                // after any removals.
                PropertyChanged?.Invoke(this, new DataChangedEventArgs("Content", index));
            }
        }

        public HVector this[int index]
        {
            get => collection[index].Pos;
            set
            {
                // A write on a read-only list is dropped silently.
                if (IsReadOnly)
                    return;
                // Writes into the existing wrapper rather than replacing it. Pruning then happens
                // only if the wrapper raises PropertyChanged for this change.
                collection[index].Pos = value;
            }
        }

        private void Unsubscribe(IPositionValue item)
        {
            // Items without change notification stay in the list but are never pruned through
            // OnContentChanged.
            if (item is System.ComponentModel.INotifyPropertyChanged)
            {
                (item as System.ComponentModel.INotifyPropertyChanged).PropertyChanged -= OnContentChanged;
            }
        }

        private void Subscribe(IPositionValue item)
        {
            if (item is System.ComponentModel.INotifyPropertyChanged)
            {
                (item as System.ComponentModel.INotifyPropertyChanged).PropertyChanged += OnContentChanged;
            }
        }

        /// <summary>
        /// Returns the live wrapper; edits made through it reach the list via the subscription.
        /// </summary>
        public IPositionValue getPosVal(int index)
        {
            return collection[index];
        }

        public void setPosVal(int index, IPositionValue value)
        {
            if (IsReadOnly)
                return;
            // Storing the same reference again is a no-op, which avoids a duplicate subscription.
            if (collection[index] == value)
                return;

            // The old item is detached before the new one is hooked up, so only the stored item
            // keeps a subscription.
            Unsubscribe(collection[index]);

            Subscribe(value);

            IPositionValue oldItem = collection[index];
            collection[index] = value;

            //去除多余的节点
            if (index != 0)
            {
                // Unlike OnContentChanged, this check is linear and never wraps. Example: setting
                // index 2 when index 1 lies within MinGap removes index 1. The new item is now at
                // 1, and the following test looks at index 2, the former index 3.
                if ((collection[index - 1].Point - value.Point).Length < MinGap)
                {
                    RemoveAt(index - 1);
                    index--;
                }
            }
            if (index < collection.Count - 1)
            {
                if ((collection[index + 1].Point - value.Point).Length < MinGap)
                {
                    RemoveAt(index + 1);
                }
            }

            // Any RemoveAt above has already raised its own Remove event, so listeners see those
            // before this Replace, which uses the item's final index.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, collection[index], oldItem, index));
        }

        public void Add(IPositionValue item)
        {
            if (IsReadOnly)
                return;
            // The item is stored before it is subscribed, and both happen before events fire, so
            // handlers see the new count.
            collection.Add(item);
            Subscribe(item);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Size"));
        }

        public void Add(HVector item)
        {
            Add(new NotifyPosValue(item));
        }

        public void Add(Point3D item)
        {
            Add(new NotifyPosValue(item));
        }

        /// <summary>
        /// A null sequence throws even though the typed overloads also check for null.
        /// </summary>
        public void AddRange(IEnumerable<IPositionValue> collection)
        {
            if (IsReadOnly)
                return;

            if (collection == null)
                throw new ArgumentNullException("collection is null");
            // The parameter shadows the field, hence this.collection. The sequence is enumerated
            // once, into a list that is used for add, subscribe and the event.
            var items = collection.ToList();
            this.collection.AddRange(items);
            foreach (var item in items)
            {
                Subscribe(item);
            }
            // One Add event carries the whole batch and no starting index.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Size"));
        }

        public void AddRange(IEnumerable<HVector> collection)
        {
            if (IsReadOnly)
                return;

            if (collection == null)
                throw new ArgumentNullException("collection is null");
            // Wrapping happens before delegating, so the read-only and null checks in the
            // IPositionValue overload run again on the built list.
            var list = new List<IPositionValue>();
            foreach (var item in collection)
            {
                list.Add(new NotifyPosValue(item));
            }
            AddRange(list);
        }

        public void AddRange(IEnumerable<Point3D> collection)
        {
            if (IsReadOnly)
                return;

            if (collection == null)
                throw new ArgumentNullException("collection is null");
            var list = new List<IPositionValue>();
            foreach (var item in collection)
            {
                list.Add(new NotifyPosValue(item));
            }
            AddRange(list);
        }

        public void Clear()
        {
            if (IsReadOnly)
                return;
            // Every item is unsubscribed before the list is emptied, so cleared items no longer
            // trigger pruning.
            foreach (var item in collection)
            {
                Unsubscribe(item);
            }
            collection.Clear();
            // Reset is raised instead of Remove, so listeners get no list of the removed items.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Size"));
        }

        public bool Contains(IPositionValue item)
        {
            return collection.Contains(item);
        }

        public bool Contains(HVector item)
        {
            // Linear scan comparing each wrapper's Pos with the HVector == operator; the first
            // match wins.
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection[i].Pos == item)
                    return true;
            }
            return false;
        }

        public int IndexOf(IPositionValue item)
        {
            return collection.IndexOf(item);
        }

        public int IndexOf(HVector item)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                if (collection[i].Pos == item)
                    return i;
            }
            return -1;
        }

        public void Insert(int index, IPositionValue item)
        {
            if (IsReadOnly)
                return;

            collection.Insert(index, item);
            Subscribe(item);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Size"));
        }

        public void Insert(int index, HVector item)
        {
            Insert(index, new NotifyPosValue(item));
        }

        public bool Remove(IPositionValue item)
        {
            if (IsReadOnly)
                return false;

            // An item is unsubscribed only if it was actually found and removed.
            bool removed = collection.Remove(item);
            if (removed)
            {
                Unsubscribe(item);
                // The Remove event carries the item but no index.
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new IPositionValue[] { item }));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Size"));
            }
            return removed;
        }

        public bool Remove(HVector item)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                // The read-only check sits inside the loop, so a read-only or empty list returns
                // false.
                if (IsReadOnly)
                    break;
                if (collection[i].Pos == item)
                {
                    RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public void RemoveAt(int index)
        {
            if (IsReadOnly)
                return;
            // Out-of-range indices are ignored silently, unlike List.RemoveAt, which throws.
            if (index < 0 || index >= Count)
                return;
            var item = collection[index];
            Unsubscribe(item);
            collection.RemoveAt(index);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new IPositionValue[] { item }));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Size"));
        }

        public IReadOnlyList<HVector> ToReadOnlyHVectorList()
        {
            // Builds a snapshot copy of the Pos values; later list changes do not show in it.
            var list = new List<HVector>();
            foreach (var item in collection)
            {
                list.Add(item.Pos);
            }
            return new ReadOnlyCollection<HVector>(list);
        }

        public IReadOnlyList<Point3D> ToReadOnlyPointList()
        {
            var list = new List<Point3D>();
            foreach (var item in collection)
            {
                list.Add(item.Point);
            }
            return new ReadOnlyCollection<Point3D>(list);
        }

        public void CopyTo(IPositionValue[] array, int arrayIndex)
        {
            collection.CopyTo(array, arrayIndex);
        }

        public void CopyTo(HVector[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }
            // Rank is checked for parity with ICollection.CopyTo, although a typed HVector[] is
            // always one-dimensional.
            if (array.Rank > 1)
            {
                throw new ArgumentException("array is multidimensional.");
            }

            // Example: with Count 3, arrayIndex 2 needs array.Length of at least 5.
            if (array.Length - arrayIndex < Count)
            {
                throw new ArgumentException("Not enough elements after index in the destination array.");
            }

            for (int i = 0; i < collection.Count; i++)
            {
                // Copies Pos values in list order, starting at arrayIndex.
                array[arrayIndex + i] = collection[i].Pos;
            }
        }

        public ReadOnlyCollection<IPositionValue> AsReadOnlyPosValList()
        {
            // A read-only view over the live list, so it reflects later changes.
            return collection.AsReadOnly();
        }

        public IEnumerator<HVector> GetEnumerator()
        {
            // Enumerates a snapshot, so the list may be modified during a foreach without the
            // enumerator throwing.
            return ToReadOnlyHVectorList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic enumeration yields the IPositionValue wrappers from an array copy, not
            // HVector values.
            return collection.ToArray().GetEnumerator();
        }

        public IEnumerator<IPositionValue> GetPosValEnumerator()
        {
            // A live List enumerator, which throws if the list changes during enumeration.
            return collection.GetEnumerator();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only detaches handlers; the items stay in the list and the event fields are left
            // unchanged.
            if (!disposedValue)
            {
                foreach (var item in collection)
                {
                    Unsubscribe(item);
                }
                disposedValue = true;
            }
        }

        public void Reverse()
        {
            if (IsReadOnly)
                return;
            // Swaps from both ends toward the middle. Example: with Count 5, positions 0 and 4
            // swap, then 1 and 3, and the middle element stays.
            for (int i = 0; i < collection.Count / 2; i++)
            {
                var temp = collection[i];
                collection[i] = collection[collection.Count - 1 - i];
                collection[collection.Count - 1 - i] = temp;
            }
            // Reset is raised but no "Size" notification, since the count is unchanged.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            // Suppressing finalization is harmless here because the class declares no finalizer.
            GC.SuppressFinalize(this);
        }
    }
}
