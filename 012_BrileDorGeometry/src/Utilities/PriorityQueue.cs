/*
 * Keeps its items in a list sorted in ascending CompareTo order, so PopHead takes the smallest
 * item as long as only Add has filled the queue. Add finds the place by recursive binary search,
 * and an item equal to existing ones goes after them, so equal items leave in insertion order.
 * Insert places an item at any index without regard to order, and Remove never removes anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BrileDor.Geometry.Utilities
{
    public class PriorityQueue<T> : IPriorityQueue<T>, ICollection<T> where T : IComparable
    {
        private List<T> data = new List<T> ();

        public PriorityQueue ()
        {
        }

        public void Insert(int index, T item)
        {
            data.Insert(index, item);
        }
        public T this[int index]
        {
            get { return data[index]; }
        }
        public void Add (T item)
        {
            int index = data.Count > 0 ? GetSortedIndex(item, 0, data.Count) : 0;
            data.Insert (index, item);
        }

        /// <summary>
        /// Returns the place to insert within the range from lower to upper. Example: for data 1,
        /// 3, 5 and item 4, the middle value 3 sends the search to 1..3. The middle value 5 then
        /// sends it to 1..2. Since 4 is not less than 3, the item goes at index 2.
        /// </summary>
        int GetSortedIndex (T item, int lower, int upper)
        {
            if (upper - lower <= 1)
            {
                // Any negative CompareTo result counts as smaller.
                if (item.CompareTo(data[lower]) < 0)
                {
                    return lower;
                }
                else
                {
                    return upper;
                }
            }
            int middle = (lower + upper) / 2;
            if (item.CompareTo (data[middle]) < 0) 
            {
				return GetSortedIndex (item, lower, middle);
			}
			return GetSortedIndex (item, middle, upper);
        }

        public void Clear ()
        {
            data.Clear();
        }

        public int Count
        {
            get { return data.Count; }
        }

        public T PopHead ()
        {
            T head = data [0];
            data.RemoveAt (0);
            return head;
        }

        public bool Contains (T item)
        {
            return data.Contains (item);
        }

        public void CopyTo (T[] array, int arrayIndex)
        {
            data.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(T item)
        {
            return false;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return data.GetEnumerator();
        }
    }
}
