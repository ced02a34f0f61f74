using System.Collections.Generic;
using System.Linq;
using AcarsLib.Errors;

namespace Acars.Lib
{
    /// <summary>
    /// Keeps at most Size items; when full, adding drops the oldest from the head. Add and the
    /// read methods take the same lock.
    /// </summary>
    public class FixedQueue<T>
    {
        protected readonly int Size;
        protected readonly LinkedList<T> Queue;
        protected object _lock = new object();

        public FixedQueue(int size)
        {
            Size = size;
            Queue = new LinkedList<T>();
        }

        public void Add(T item)
        {
            lock (_lock)
            {
                var node = new LinkedListNode<T>(item);
                // The first item goes in as a node; later items go in by value, so the result is
                // the same either way.
                if (Queue.Count == 0)
                {
                    Queue.AddFirst(node);
                    return;
                }

                // remove current head
                if (Queue.Count == Size)
                    Queue.RemoveFirst();

                // add new item
                Queue.AddLast(item);
            }
        }

        public (T first, T last) GetFirstLast()
        {
            lock (_lock)
            {
                if (Queue.Count == 0) throw new NoItemsInQueue();
                return (Queue.First.Value, Queue.Last.Value);
            }
        }

        /// <summary>
        /// Returns the item that sits size places back from the tail, along with the tail. With 5
        /// items and size 2, index is 3, so it returns the fourth item and the last. If size is
        /// larger than Count, it gives the same result as GetFirstLast.
        /// </summary>
        public (T first, T last) GetFromIndex(int size)
        {
            lock (_lock)
            {
                if (size > Queue.Count) return GetFirstLast();
                var index = Queue.Count - size;
                if (index < 0) return GetFirstLast();
                return (Queue.ElementAt(index), Queue.Last.Value);
            }
        }
    }
}
