/*
 * Keeps Element objects in a SortedDictionary keyed by their GnEn value, so enumeration, Keys and
 * Values come back in ascending key order. Most members pass straight through to that dictionary.
 * The Element overload of Add keeps the first entry stored for a key and silently ignores later
 * ones. The key/value overload of Add, the indexer and Remove work on the given key as supplied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BrileDor.Tools.Elements;

namespace BrileDor.Tools.IO
{
    public class ElementDump
    {
        /// <summary>
        /// Sorted by key, so lookups, adds and removes cost logarithmic time in the count.
        /// </summary>
        private IDictionary<uint, Element> database;

        public ElementDump()
        {
            database = new SortedDictionary<uint, Element>();
        }

        public void Add(Element value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // A second Element with an existing GnEn is dropped rather than replacing the stored
            // one.
            if (!database.ContainsKey(value.GnEn))
            {
                database.Add(value.GnEn, value);
            }
        }

        public bool ContainsKey(uint key)
        {
            return database.ContainsKey(key);
        }

        public ICollection<uint> Keys => database.Keys;

        public bool Remove(uint key)
        {
            return database.Remove(key);
        }

        public bool TryGetValue(uint key, out Element value)
        {
            return database.TryGetValue(key, out value);
        }

        public ICollection<Element> Values => database.Values;

        public Element this[uint key]
        {
            get => database[key];
            // Unlike Add(Element), assigning replaces any existing entry for the key.
            set => database[key] = value;
        }

        public void Add(KeyValuePair<uint, Element> item)
        {
            // Throws when the key is already present, and the key need not match item.Value.GnEn.
            database.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            database.Clear();
        }

        public bool Contains(KeyValuePair<uint, Element> item)
        {
            return database.Contains(item);
        }

        public int Count => database.Count;

        public bool IsReadOnly => false;

        public bool Remove(KeyValuePair<uint, Element> item)
        {
            return database.Remove(item);
        }

        public IEnumerator<KeyValuePair<uint, Element>> GetEnumerator()
        {
            return database.GetEnumerator();
        }
    }
}
