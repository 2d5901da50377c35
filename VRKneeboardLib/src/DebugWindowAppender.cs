using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using log4net.Appender;
using log4net.Core;

namespace VRKneeboardLib
{
    /// <summary>
    /// Log4net appender that keeps the latest Size events for a debug view and raises collection
    /// change events as they arrive. The list is changed, and the events raised, on the logging
    /// thread while holding a lock on events; a WPF view of it must synchronise on that lock.
    /// </summary>
    internal class DebugWindowAppender : AppenderSkeleton, INotifyCollectionChanged, IEnumerable<LoggingEvent>
    {
        public int Size { get; private set; }
        public readonly List<LoggingEvent> events;

        public DebugWindowAppender(int size = 1000)
        {
            Size = size;
            events = new List<LoggingEvent>(System.Math.Max(size, 0));
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            lock (events)
            {
                // Oldest entries are dropped first, keeping Count at most Size after the add; a Size
                // of zero or less still leaves one event.
                while (events.Count >= Size && events.Count > 0)
                {
                    var removed = events.First();
                    events.RemoveAt(0);
                    // WPF lists accept only single-item changes with their index: one Remove per
                    // dropped event, then the Add.
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Remove, removed, 0));
                }

                events.Add(loggingEvent);
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add, loggingEvent, events.Count - 1));
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Enumerates a copy taken under the lock, so logging can go on while it is read.
        /// </summary>
        public IEnumerator<LoggingEvent> GetEnumerator()
        {
            lock (events)
            {
                return events.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
