/*
 * These tests feed StormTracker hand-built weather readings and check two things: the span edge
 * each Update returns, and the Changes it records. Changes holds only the last Update's entries,
 * so tests that make several updates are checking the final one. A span starts when a thunder
 * reading shows up, and it ends only once no thunder event is left running, either because
 * progress went past one or because the reading dropped out of the list.
 */
using System;
using AskaBloodRain.Core;
using Xunit;

// The plug-in, its Harmony patch and the engine stand-in are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AskaBloodRain.Tests
{
    public class StormTrackerTests
    {
        /// <summary>
        /// The int becomes the config handle that tells events apart; the same number across
        /// updates is the same event.
        /// </summary>
        private static StormCondition Reading(int config, StormKind kind, float progress)
            => new(new IntPtr(config), kind, progress, 1f);

        [Fact]
        public void ThunderReadingStartsTheSpanAndProgressPastOneEndsIt()
        {
            var tracker = new StormTracker();
            Assert.Equal(SpanEdge.Started, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 0.2f) }));
            // Further progress on a running span returns None.
            Assert.Equal(SpanEdge.None, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 0.9f) }));
            Assert.Equal(SpanEdge.Ended, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 1.1f) }));
            // The ending is recorded with the progress reason.
            Assert.Equal(StormTracker.ReasonProgress, tracker.Changes[0].Reason);
        }

        [Fact]
        public void EventThatLeftTheListEndsWithNaNProgress()
        {
            var tracker = new StormTracker();
            tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 0.2f) });
            // An empty list means the event is gone, and with no reading left its progress is NaN.
            Assert.Equal(SpanEdge.Ended, tracker.Update(new StormCondition[0]));
            StormChange end = Assert.Single(tracker.Changes);
            Assert.Equal(StormTracker.ReasonLeft, end.Reason);
            Assert.True(float.IsNaN(end.Progress));
        }

        [Fact]
        public void OneOfTwoThunderEventsEndingKeepsTheSpan()
        {
            var tracker = new StormTracker();
            tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 0.5f), Reading(2, StormKind.RainWithThunder, 0.1f) });
            // Event 1 passes one while event 2 is still at 0.2, so the span goes on and only event
            // 1's end is recorded.
            Assert.Equal(SpanEdge.None, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 1.2f), Reading(2, StormKind.RainWithThunder, 0.2f) }));
            Assert.True(tracker.ThunderstormRunning);
            Assert.Equal(new IntPtr(1), Assert.Single(tracker.Changes).Config);
        }

        [Fact]
        public void ReadingFirstSeenPastOneReportsNothing()
        {
            var tracker = new StormTracker();
            // Already past one on first sight, the event neither starts nor ends anything.
            Assert.Equal(SpanEdge.None, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 1.5f) }));
            Assert.Empty(tracker.Changes);
        }

        [Fact]
        public void SnowAndRainWithoutThunderStartNoSpan()
        {
            var tracker = new StormTracker();
            Assert.Equal(SpanEdge.None, tracker.Update(new[] { Reading(1, StormKind.SnowStorm, 0.1f), Reading(2, StormKind.RainWithoutThunder, 0.1f) }));
            // Both non-thunder readings are recorded, but neither starts a span.
            Assert.Equal(2, tracker.Changes.Count);
            Assert.False(tracker.ThunderstormRunning);
        }
    }
}
