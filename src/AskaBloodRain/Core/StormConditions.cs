/*
 * Turns each poll of the game's running weather readings into start and end changes and
 * thunderstorm edges. Update first matches tracked events against the new readings and ends those
 * that lost their reading or passed progress 1. It then starts events for unclaimed storm
 * readings, recomputes whether any tracked event is rain with thunder, and compares that with the
 * previous poll. Changes is rebuilt on every Update, so a caller reads it after one poll and
 * before the next.
 */
using System;
using System.Collections.Generic;

namespace AskaBloodRain.Core
{
    /// <summary>
    /// One active storm or rain record. <see cref="Config"/> is the storm's configuration,
    /// <see cref="Progress"/> is how far the event is through its period, and
    /// <see cref="Weight"/> is its weight.
    /// </summary>
    public readonly struct StormCondition
    {
        public StormCondition(IntPtr config, StormKind kind, float progress, float weight)
            => (Config, Kind, Progress, Weight) = (config, kind, progress, weight);

        /// <summary>
        /// Kept on the tracked event and repeated in both its start and its end change.
        /// </summary>
        public IntPtr Config { get; }
        public StormKind Kind { get; }
        public float Progress { get; }
        public float Weight { get; }
    }

    /// <summary>
    /// What happened to an event between polls.
    /// </summary>
    public enum StormChangeType
    {
        Started,
        Ended,
    }

    /// <summary>
    /// The kind of weather an event is.
    /// </summary>
    public enum StormKind
    {
        NotAStorm,
        RainWithThunder,
        RainWithoutThunder,
        SnowStorm,
    }

    /// <summary>
    /// Whether a poll saw a thunderstorm span begin or end.
    /// </summary>
    public enum SpanEdge
    {
        None,
        Started,
        Ended,
    }

    /// <summary>
    /// One change to an active event. <see cref="Weight"/> is the reading's weight on a start,
    /// and 0 on an end. <see cref="Progress"/> is the reading's progress, and NaN when the event
    /// had already left the list by the next poll.
    /// </summary>
    public readonly struct StormChange
    {
        public StormChange(StormChangeType type, IntPtr config, StormKind kind, float progress, float weight, string reason)
            => (Type, Config, Kind, Progress, Weight, Reason) = (type, config, kind, progress, weight, reason);

        public StormChangeType Type { get; }
        public IntPtr Config { get; }
        public StormKind Kind { get; }
        public float Progress { get; }
        public float Weight { get; }
        public string? Reason { get; }
    }

    /// <summary>
    /// Follows the events the game keeps running. <see cref="Update"/> is one poll: which
    /// events started or ended since the last poll, and whether a rain event with thunder is
    /// among the ones running.
    /// <see cref="Changes"/> holds one entry per change seen in the last poll: a start when a
    /// new reading appears, an end when the progress passes 1 or the event left the list.
    ///
    /// Pure. The caller reads the running conditions.
    /// </summary>
    public sealed partial class StormTracker
    {
        public IReadOnlyList<StormChange> Changes => _changes;

        public bool ThunderstormRunning { get; private set; }
        public const string ReasonProgress = "progress";
        public const string ReasonLeft = "left";

        /// <summary>One poll of the running conditions.</summary>
        public SpanEdge Update(IReadOnlyList<StormCondition> conditions)
        {
            _changes.Clear();
            // The thunder state before this poll, kept for the edge test at the end.
            bool sawThunderstorm = ThunderstormRunning;

            // Match every tracked event against the running readings.
            MatchEvents(conditions);

            // Walks backward because End removes the event at i, which would otherwise shift the
            // next index.
            for (int i = _events.Count - 1; i >= 0; i--)
            {
                Tracked tracked = _events[i];
                // A negative Match means no reading continued this event in this poll, so it ends
                // with NaN progress.
                if (tracked.Match < 0)
                {
                    End(i, ReasonLeft, float.NaN);
                    continue;
                }
                tracked.Progress = conditions[tracked.Match].Progress;
                // Progress past 1 ends the event, and the change reports the reading that passed
                // it.
                if (tracked.Progress > 1f) End(i, ReasonProgress, tracked.Progress);
            }

            // Readings not continuing a tracked event start one.
            for (int i = 0; i < conditions.Count; i++)
            {
                StormCondition condition = conditions[i];
                // Claimed readings already continue an event. Non-storm readings and readings
                // already past 1 never start one, so an event first seen after it finished reports
                // neither a start nor an end.
                if (_claimedBy[i] >= 0 || condition.Kind == StormKind.NotAStorm || condition.Progress > 1f) continue;
                _events.Add(new Tracked { Config = condition.Config, Kind = condition.Kind, Progress = condition.Progress });
                _changes.Add(new StormChange(StormChangeType.Started, condition.Config, condition.Kind, condition.Progress, condition.Weight, null));
            }

            ThunderstormRunning = false;
            // Recomputed over all events still tracked. With two thunder events and one ending,
            // the span stays running and no Ended edge is reported.
            foreach (Tracked tracked in _events) ThunderstormRunning |= tracked.Kind == StormKind.RainWithThunder;

            if (ThunderstormRunning && !sawThunderstorm) return SpanEdge.Started;
            if (!ThunderstormRunning && sawThunderstorm) return SpanEdge.Ended;
            return SpanEdge.None;
        }

        private void End(int index, string reason, float progress)
        {
            Tracked tracked = _events[index];
            _events.RemoveAt(index);
            // An end always carries weight 0.
            _changes.Add(new StormChange(StormChangeType.Ended, tracked.Config, tracked.Kind, progress, 0f, reason));
        }

        /// <summary>Per reading, whether an event continued it this poll (negative when none did).</summary>
        private readonly List<int> _claimedBy = new();

        private readonly List<StormChange> _changes = new();
        private readonly List<Tracked> _events = new();

        private sealed class Tracked
        {
            public IntPtr Config;
            public StormKind Kind;
            public float Progress;
            /// <summary>
            /// The index of the reading that continued this event in this poll, negative when none
            /// did.
            /// </summary>
            public int Match;
        }
    }
}
