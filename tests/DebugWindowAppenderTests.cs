/*
 * Logs three messages through a log4net repository whose only appender is a DebugWindowAppender
 * built with 2, then checks that only the two newest events remain and that one collection-change
 * notification is raised per insertion or eviction, in the order they happen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using log4net;
using log4net.Config;
using log4net.Core;
using VRKneeboardLib;
using Xunit;

namespace VRKneeboard.Tests
{
    public class DebugWindowAppenderTests
    {
        [Fact]
        public void KeepsTheLatestSizeEventsAndReportsEachChange()
        {
            var appender = new DebugWindowAppender(2);
            // A repository of its own, so no other logger writes here.
            var repo = LogManager.CreateRepository("vrk-debugwindow-" + Guid.NewGuid().ToString("N"));
            BasicConfigurator.Configure(repo, appender);
            ILog log = LogManager.GetLogger(repo.Name, "x");
            var changes = new List<string>();
            appender.CollectionChanged += (s, e) =>
            {
                IList items = e.Action == NotifyCollectionChangedAction.Add ? e.NewItems : e.OldItems;
                int index = e.Action == NotifyCollectionChangedAction.Add ? e.NewStartingIndex : e.OldStartingIndex;
                changes.Add($"{e.Action} {((LoggingEvent)items[0]).RenderedMessage}@{index}");
            };

            log.Info("one");
            log.Info("two");
            log.Info("three");

            Assert.Equal(new[] { "two", "three" }, appender.events.Select(e => e.RenderedMessage));
            // Trace: one and two fill indices 0 and 1; three first evicts one at index 0, which
            // moves two down to 0, and is then added at index 1.
            Assert.Equal(new[] { "Add one@0", "Add two@1", "Remove one@0", "Add three@1" }, changes);
        }
    }
}
