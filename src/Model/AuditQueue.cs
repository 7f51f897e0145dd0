/*
 * Buffers items in arrival order while thinning bursts once the buffer is full. Each entry records
 * how many milliseconds passed since the previous Enqueue. That gap decides what is evicted when
 * the count reaches the limit. Enqueue and Dequeue share one lock, so producers and a consumer can
 * run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrotro.OfficeTools.Audit.Model
{
    public class AuditQueue<T>
    {
        /// <summary>
        /// The defaults are 10 items and a 20 ms burst threshold.
        /// </summary>
        public AuditQueue()
            : this(10, 20)
        {
        }

        /// <summary>
        /// Times are in milliseconds: ticks are 100 ns, so dividing by TicksPerMillisecond gives ms.
        /// </summary>
        private long _timeOfLastArrival = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

        private readonly LinkedList<QueueItem> _queue = new LinkedList<QueueItem>();

        private readonly object _syncRoot = new object();

        /// <summary>
        /// The count at which Enqueue starts evicting before it adds.
        /// </summary>
        private readonly int _maxItems;

        /// <summary>
        /// A gap in milliseconds. Arrivals at or below it count as part of a burst.
        /// </summary>
        private readonly long _timeThreshold;

        public AuditQueue(int maxItems, long timeThreshold)
        {
            _maxItems = maxItems;
            _timeThreshold = timeThreshold;
        }

        /// <summary>
        /// Example with max 10 and threshold 20, when the queue already holds 10 items. An item
        /// arriving 50 ms after the last one evicts the oldest, leaving 10. An item arriving 5 ms
        /// after the last one removes every stored item whose own gap was 20 ms or less. If none
        /// qualify, nothing is removed and the count becomes 11. The first item's gap is measured
        /// from construction time.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (_syncRoot)
            {
                var currentMillisecs = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                var timeSeparation = currentMillisecs - _timeOfLastArrival;
                _timeOfLastArrival = currentMillisecs; 

                if (_queue.Count >= _maxItems)
                {
                    if (timeSeparation > _timeThreshold)
                    {
                        _queue.RemoveFirst();
                    }
                    else
                    {
                        // ToList takes a snapshot so that removing entries does not modify the
                        // sequence being enumerated.
                        foreach (var qi in _queue.Where(qi => qi.TimeSeparation <= _timeThreshold).ToList())
                        {
                            _queue.Remove(qi);
                        }
                    }
                }

                _queue.AddLast(new QueueItem(item, timeSeparation));
            }
        }

        /// <summary>
        /// Returns default(T) when the queue is empty, so a null or zero result cannot be told
        /// apart from a stored default value.
        /// </summary>
        public T Dequeue()
        {
            var result = default(T);

            lock (_syncRoot)
            {
                if (_queue.First != null)
                {
                    result = _queue.First.Value.Payload;
                    _queue.RemoveFirst();
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs a payload with the gap that preceded its arrival. Enqueue uses that gap when it
        /// evicts burst entries.
        /// </summary>
        private class QueueItem
        {
            public QueueItem(T payload, long gap)
            {
                this.Payload = payload;
                this.TimeSeparation = gap;
            }

            public T Payload { get; set; }
            public long TimeSeparation { get; set; }
        }
    }
}
