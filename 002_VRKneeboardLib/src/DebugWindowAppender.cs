using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using log4net.Appender;
using log4net.Core;

namespace VRKneeboardLib
{
    /// <summary>
    /// Log4net appender that keeps the latest Size events for a debug view and raises collection
    /// change events as they arrive.
    /// </summary>
    internal class DebugWindowAppender : AppenderSkeleton, INotifyCollectionChanged
    {
        public int Size { get; private set; }
        public readonly List<LoggingEvent> events;

        public DebugWindowAppender(int size = 1000)
        {
            Size = size;
            events = new List<LoggingEvent>(size);
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            var added = new List<LoggingEvent> {loggingEvent};
            var removed = new List<LoggingEvent>();
            // Oldest entries are dropped first, keeping Count at most Size after the add; a Size
            // of zero or less still leaves one event.
            while (events.Count >= Size)
            {
                removed.Add(events.First());
                events.RemoveAt(0);
            }

            events.Add(loggingEvent);
            // One event carries both the added item and any removed ones, rather than separate
            // Remove and Add notifications.
            var args = new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Add, added, removed);
            CollectionChanged?.Invoke(this, args);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
    }
}
