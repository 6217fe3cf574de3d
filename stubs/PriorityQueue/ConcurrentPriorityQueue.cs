// Stands in for ca.belsanor.Collections.ConcurrentPriorityQueue<T>: a thread-safe priority queue of
// PriorityValuePair<T> (src/ca/belsanor/Collections). The lowest priority value comes first; equal
// priorities keep the order they were enqueued in. Enumeration walks a snapshot in that order, so the
// queue may be changed while it is enumerated.
using System.Collections;
using System.Collections.Generic;

namespace ca.belsanor.Collections
{
    public class ConcurrentPriorityQueue<T> : IEnumerable<PriorityValuePair<T>>
    {
        private readonly List<PriorityValuePair<T>> items = new List<PriorityValuePair<T>>();
        private readonly object sync = new object();

        public int Count
        {
            get { lock (sync) { return items.Count; } }
        }

        public void Enqueue(double priority, T value)
        {
            Enqueue(new PriorityValuePair<T>(priority, value));
        }

        private void Enqueue(PriorityValuePair<T> item)
        {
            lock (sync)
            {
                // After every item of the same or a lower priority.
                int lo = 0, hi = items.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (items[mid].Priority <= item.Priority)
                    {
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                items.Insert(lo, item);
            }
        }

        /// <summary>
        /// Removes and returns the first item; null when the queue is empty.
        /// </summary>
        public PriorityValuePair<T> Dequeue()
        {
            lock (sync)
            {
                if (items.Count == 0)
                {
                    return null;
                }
                var head = items[0];
                items.RemoveAt(0);
                return head;
            }
        }

        /// <summary>
        /// The first item, left in the queue; null when the queue is empty.
        /// </summary>
        public PriorityValuePair<T> Peek()
        {
            lock (sync)
            {
                return items.Count == 0 ? null : items[0];
            }
        }

        /// <summary>
        /// Removes that very pair (as found by enumerating the queue); false when it is not queued.
        /// </summary>
        public bool Remove(PriorityValuePair<T> item)
        {
            lock (sync)
            {
                int i = items.IndexOf(item);
                if (i < 0)
                {
                    return false;
                }
                items.RemoveAt(i);
                return true;
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                items.Clear();
            }
        }

        public IEnumerator<PriorityValuePair<T>> GetEnumerator()
        {
            PriorityValuePair<T>[] snapshot;
            lock (sync)
            {
                snapshot = items.ToArray();
            }
            return ((IEnumerable<PriorityValuePair<T>>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
