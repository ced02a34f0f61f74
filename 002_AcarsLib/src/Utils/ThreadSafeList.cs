/*
 * Subclass of List<T> that hides common members with new versions taking a private lock, so calls
 * made through a ThreadSafeList reference are serialised. Members not redeclared here, and calls
 * through a List<T> or interface reference, run the base implementations without the lock.
 * GetEnumerator returns a SafeEnumerator that holds the same lock until disposed. ForEach and Find
 * rely on this when they loop over the list inside their own lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AcarsLib.Utils
{

    /// <summary>
    ///     A thread-safe implementation of a List.
    /// </summary>
    public class ThreadSafeList<T> : List<T>
    {
        /// <summary>
        /// Shared by every member below and by the enumerators, so only one thread at a time works
        /// on the list through them.
        /// </summary>
        private readonly object _lock = new object();

        public new int Count
        {
            get
            {
                lock (_lock)
                {
                    return base.Count;
                }
            }
        }

        public new bool IsReadOnly
        {
            // Always false, because the list accepts writes.
            get { return false; }
        }

        public new T this[int index]
        {
            get
            {
                lock (_lock)
                {
                    return base[index];
                }
            }
            set
            {
                lock (_lock)
                {
                    base[index] = value;
                }
            }
        }

        public new void Add(T item)
        {
            lock (_lock)
            {
                base.Add(item);
            }
        }

        public new void Clear()
        {
            lock (_lock)
            {
                base.Clear();
            }
        }

        public new bool Contains(T item)
        {
            lock (_lock)
            {
                return base.Contains(item);
            }
        }

        public new void CopyTo(T[] array, int arrayIndex)
        {
            lock (_lock)
            {
                base.CopyTo(array, arrayIndex);
            }
        }

        public new bool Remove(T item)
        {
            lock (_lock)
            {
                return base.Remove(item);
            }
        }

        public new System.Collections.IEnumerator GetEnumerator()
        {
            lock (_lock)
            {
                // The lock here only covers creating the enumerator. The SafeEnumerator then
                // enters the lock itself and keeps it until disposed, so other threads wait for
                // the whole iteration.
                return new SafeEnumerator<T>(base.GetEnumerator(), _lock);
            }
        }

        public new int IndexOf(T item)
        {
            lock (_lock)
            {
                return base.IndexOf(item);
            }
        }

        public new void Insert(int index, T item)
        {
            lock (_lock)
            {
                base.Insert(index, item);
            }
        }

        public new void RemoveAt(int index)
        {
            lock (_lock)
            {
                base.RemoveAt(index);
            }
        }

        public new ReadOnlyCollection<T> AsReadOnly()
        {
            lock (_lock)
            {
                // Wraps this list itself rather than a copy, so later changes show through the
                // wrapper.
                return new ReadOnlyCollection<T>(this);
            }
        }

        public new void ForEach(Action<T> action)
        {
            lock (_lock)
            {
                // The enumerator re-enters the lock already held here, which Monitor allows on the
                // same thread.
                foreach (T item in this)
                {
                    action(item);
                }
            }
        }

        public new T Find(Predicate<T> match)
        {
            lock (_lock)
            {
                foreach (T item in this)
                {
                    if (match(item))
                    {
                        // Returning from inside the loop disposes the enumerator and releases its
                        // hold. When nothing matches, default(T) is returned.
                        return item;
                    }
                }
            }
            return default(T);
        }
    }
}
