/*
 * Wraps a Dictionary and mirrors its entries into a keys list and a values list that stay
 * index-aligned, so views can observe them. Each mutating method changes the inner dictionary
 * first and then raises CollectionChanged. The constructor's handler, OnSelfChanged, reacts to
 * that event by applying the same change to the two lists. Because that handler is subscribed
 * first, the lists are already updated when outside subscribers receive the event. The values list
 * is flagged read-only except while the dictionary edits it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BrileDor.Tools.Collections
{
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the actual entries; lookups, counts and enumeration read only this.
        /// </summary>
        private Dictionary<TKey, TValue> data = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Keys in insertion order; position i here matches position i of values.
        /// </summary>
        private ObservableCollection<TKey> keys = new ObservableCollection<TKey>();

        private ItemsChangeObservableCollection<TValue> values = new ItemsChangeObservableCollection<TValue>();

        public ObservableDictionary()
        {
            // Subscribed before any outside code can subscribe, so it runs first on each raised
            // event.
            CollectionChanged += OnSelfChanged;
            values.IsReadOnly = true;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get
            {
                return data[key];
            }
            set
            {
                if (data.ContainsKey(key))
                {
                    // Only a different reference triggers a Replace; for value types the boxed
                    // operands never match, so every assignment to an existing key raises one.
                    if (!ReferenceEquals(data[key], value))
                    {
                        values.IsReadOnly = false;
                        TValue oldValue = data[key];
                        data[key] = value;                        
                        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, oldValue)));
                        values.IsReadOnly = true;
                    }
                }
                else { Add(key, value); }
            }
        }

        public int Count => data.Count;

        public bool IsReadOnly => true;

        public ICollection<TKey> Keys => keys;

        public ICollection<TValue> Values => values;

        /// <summary>
        /// Replays each raised event onto keys and values, finding a value's slot through its key's
        /// position.
        /// </summary>
        private void OnSelfChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    values.IsReadOnly = false;
                    foreach (KeyValuePair<TKey, TValue> item in e.NewItems)
                    {
                        Keys.Add(item.Key);
                        Values.Add(item.Value);
                    }
                    values.IsReadOnly = true;
                    break;
                case NotifyCollectionChangedAction.Remove:
                    values.IsReadOnly = false;
                    foreach (KeyValuePair<TKey, TValue> item in e.OldItems)
                    {
                        // The index is taken before the key is removed, since values is trimmed at
                        // that position. Example: with keys [a, b, c], removing b gives index 1,
                        // so values drops its second item.
                        var index = keys.IndexOf(item.Key);
                        keys.Remove(item.Key);
                        values.RemoveAt(index);
                    }
                    values.IsReadOnly = true;
                    break;
                case NotifyCollectionChangedAction.Replace:
                    values.IsReadOnly = false;
                    foreach (KeyValuePair<TKey, TValue> item in e.NewItems)
                    {
                        var index = keys.IndexOf(item.Key);
                        // Replace keeps the key in place, so only the value slot at that index
                        // changes.
                        values[index] = item.Value;
                    }
                    values.IsReadOnly = true;
                    break;
                case NotifyCollectionChangedAction.Reset:
                    values.IsReadOnly = false;
                    Keys.Clear();
                    Values.Clear();
                    values.IsReadOnly = true;
                    break;
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Add(TKey key, TValue value)
        {
            // Throws on a duplicate key before any event is raised, leaving the lists unchanged.
            data.Add(key, value);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        }

        public void Clear()
        {
            data.Clear();
            // Reset carries no items, so the handler clears both lists wholesale.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return data.Contains(item);
        }

        public bool ContainsKey(TKey key)
        {
            return data.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // Writes Count entries from arrayIndex onward, in the dictionary's enumeration order.
            foreach (var item in data)
            {
                array[arrayIndex++] = item;
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return data.GetEnumerator();
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Matches by key only, so an entry with a different value is still removed; the event
            // carries the passed item, whose key the handler uses to find the slot.
            var result = data.Remove(item.Key);
            if (result)
            {
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            }
            return result;
        }

        public bool Remove(TKey key)
        {
            if (data.ContainsKey(key))
            {
                // Captures the stored value before removal so the Remove event reports the pair
                // that was actually held.
                var toRemove = new KeyValuePair<TKey, TValue>(key, data[key]);
                var result = data.Remove(key);
                if (result)
                {
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, toRemove));
                }
                return result;
            }
            return false;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return data.TryGetValue(key, out value);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return data.GetEnumerator();
        }
    }
}
