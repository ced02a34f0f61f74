/*
 * Holds the most recent items up to a fixed count, dropping the oldest when full. Reads return the
 * oldest and newest items, or an item counted back from the end together with the newest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcarsLib.Errors;

namespace AcarsLib.Utils
{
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
                if (Queue.Count == 0)
                {
                    Queue.AddFirst(node);
                    return;
                }

                // With Size 3, adding a, b, c, d leaves b, c, d.
                if (Queue.Count == Size) Queue.RemoveFirst();

                Queue.AddLast(item);
            }
        }

        public (T first, T last) GetFirstLast()
        {
            if (Queue.Count == 0) throw new NoItemsInQueue();

            return (Queue.First.Value, Queue.Last.Value);
        }

        /// <summary>
        /// With 5 items and size 2, ElementAt(3) is returned, which is the second-newest, paired
        /// with the newest; a size above Count falls back to the oldest and newest.
        /// </summary>
        public (T, T) GetFromIndex(int size)
        {
            if (size > Queue.Count) return GetFirstLast();
            if (Queue.Count - size < 0) return GetFirstLast();
            return (Queue.ElementAt(Queue.Count - size), Queue.Last.Value);
        }
    }
}
