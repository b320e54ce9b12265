/*
 * The matching half of StormTracker. MatchEvents pairs each tracked event with the reading that
 * continues it in this poll, by config, and marks that reading claimed so no second event and no
 * new start takes it.
 */
using System.Collections.Generic;

namespace AskaBloodRain.Core
{
    public sealed partial class StormTracker
    {
        // Events take readings in list order: each the first unclaimed one with its config.
        private void MatchEvents(IReadOnlyList<StormCondition> conditions)
        {
            _claimedBy.Clear();
            for (int i = 0; i < conditions.Count; i++) _claimedBy.Add(-1);
            for (int e = 0; e < _events.Count; e++)
            {
                Tracked tracked = _events[e];
                tracked.Match = -1;
                for (int i = 0; i < conditions.Count; i++)
                {
                    if (_claimedBy[i] >= 0 || conditions[i].Config != tracked.Config) continue;
                    tracked.Match = i;
                    _claimedBy[i] = e;
                    break;
                }
            }
        }
    }
}
