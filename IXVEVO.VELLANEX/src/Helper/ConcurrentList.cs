/*
 * A list whose members each take one private lock around an inner List<T>, so single operations
 * from different threads do not interleave. Enumeration runs over a copy taken under the lock. A
 * foreach therefore never holds the lock, never sees later changes, and is not disturbed when
 * other threads change the list meanwhile. A sequence of calls, such as Count followed by the
 * indexer, is not atomic as a whole.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.VELLANEX.Helper
{
    internal class ConcurrentList<T> : IList<T>
    {
        private List<T> _List;
        /// <summary>
        /// The only lock object; every member that reads or changes _List takes it, directly or
        /// through Clone.
        /// </summary>
        private readonly object _SyncRoot = new object();

        public ConcurrentList()
        {
            _List = new List<T>();
        }

        public T this[int index]
        {
            get
            {
                lock (_SyncRoot)
                {
                    return _List[index];
                }
            }
            set
            {
                lock (_SyncRoot)
                {
                    _List[index] = value;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_SyncRoot)
                {
                    return _List.Count;
                }
            }
        }

        public bool IsReadOnly { get { return false; } }

        public void Add(T item)
        {
            lock (_SyncRoot)
            {
                _List.Add(item);
            }
        }

        /// <summary>
        /// All items are added under a single lock hold, so other threads see none of them or all
        /// of them.
        /// </summary>
        public void AddRange(T[] items)
        {
            lock (_SyncRoot)
            {
                foreach(var item in items)
                {
                    _List.Add(item);
                }
            }
        }

        public void Clear()
        {
            lock (_SyncRoot)
            {
                _List.Clear();
            }
        }

        public bool Contains(T item)
        {
            lock (_SyncRoot)
            {
                return _List.Contains(item);
            }
        }

        /// <summary>
        /// Returns a new List&lt;T&gt; holding the items present at the moment of the call; later
        /// changes to either list do not affect the other.
        /// </summary>
        public List<T> Clone()
        {
            lock (_SyncRoot)
            {
                return new List<T>(_List);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_SyncRoot)
            {
                _List.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Clone().GetEnumerator();
        }

        public int IndexOf(T item)
        {
            lock (_SyncRoot)
            {
                return _List.IndexOf(item);
            }
        }

        public void Insert(int index, T item)
        {
            // A negative index or a null item is ignored without error; an index past Count still
            // throws from List.Insert.
            if (index >= 0 && item != null)
            {
                lock (_SyncRoot)
                {
                    _List.Insert(index, item);
                }
            }
        }

        public bool Remove(T item)
        {
            lock (_SyncRoot)
            {
                return _List.Remove(item);
            }
        }

        /// <summary>
        /// Removes one occurrence per array element, the first match each time: with [a, a, b] and
        /// items [a] the list becomes [a, b], and items [a, a] would leave [b]. Items not found are
        /// skipped.
        /// </summary>
        public void RemoveAll(T[] items)
        {
            lock (_SyncRoot)
            {
                foreach (var item in items)
                {
                    _List.Remove(item);
                }
            }
        }

        public void RemoveAt(int index)
        {
            lock (_SyncRoot)
            {
                _List.RemoveAt(index);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Clone().GetEnumerator();
        }       
    }
}
