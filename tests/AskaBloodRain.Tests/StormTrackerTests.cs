using System;
using AskaBloodRain.Core;
using Xunit;

// The plug-in, its Harmony patch and the engine stand-in are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AskaBloodRain.Tests
{
    public class StormTrackerTests
    {
        private static StormCondition Reading(int config, StormKind kind, float progress)
            => new(new IntPtr(config), kind, progress, 1f);

        [Fact]
        public void ThunderReadingStartsTheSpanAndProgressPastOneEndsIt()
        {
            var tracker = new StormTracker();
            Assert.Equal(SpanEdge.Started, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 0.2f) }));
            Assert.Equal(SpanEdge.None, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 0.9f) }));
            Assert.Equal(SpanEdge.Ended, tracker.Update(new[] { Reading(1, StormKind.RainWithThunder, 1.1f) }));
            Assert.Equal(StormTracker.ReasonProgress, tracker.Changes[0].Reason);
        }
    }
}
