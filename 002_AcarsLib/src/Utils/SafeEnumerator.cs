/*
 * Wraps an enumerator so the caller holds a lock for the whole iteration. The constructor enters
 * the monitor and Dispose leaves it. Because foreach disposes its enumerator, the lock is released
 * at the end of the loop or on an early exit. ThreadSafeList hands these out from GetEnumerator.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace AcarsLib.Utils
{
    /// <summary>
    ///     Wraps a generic enumerator for thread safety in iterations.
    /// </summary>
    public class SafeEnumerator<T> : IEnumerator<T>
    {
        private readonly IEnumerator<T> _mInner;
        private readonly object _mLock;

        public SafeEnumerator(IEnumerator<T> inner, object @lock)
        {
            _mInner = inner;
            _mLock = @lock;
            // Monitor is re-entrant, so a thread that already holds the lock can still enumerate.
            Monitor.Enter(_mLock);
        }

        public void Dispose()
        {
            // Must be called once per instance, on the thread that created it, or Monitor.Exit
            // throws.
            Monitor.Exit(_mLock);
        }

        public bool MoveNext()
        {
            return _mInner.MoveNext();
        }

        public void Reset()
        {
            _mInner.Reset();
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public T Current
        {
            get { return _mInner.Current; }
        }
    }
}
