/*
 * Paces a storm's drops against the clock and collects kept candidates for the caller.
 * StormStarted fixes the start time. Each Update works out how many drops the rate has reached
 * since then and turns as many as fit under the cap into visuals when the player is inside. It
 * also returns every kept strike counted since the last Update.
 */
namespace AskaBloodRain.Core
{
    /// <summary>
    /// The rate a storm is paced at. While a storm runs, the drops due from the rate become
    /// visuals when the player is inside, up to the cap; kept candidates are handed on every tick.
    /// </summary>
    public sealed class RainSchedule
    {
        public const double DefaultPerSecond = 20.0;
        public const int DefaultCap = 100;            // 5 s of drops at the default rate

        // While a storm is running, and when it started: the pass counts from the storm's start.
        private bool _steadyOn;
        private double _steadyStart;
        private int _steadyHandled;   // drops the pacer has already handled, this storm
        private int _keptPending;     // candidates the roll kept, waiting for BloodDropper

        public RainSchedule(double perSecond = DefaultPerSecond, int cap = DefaultCap)
        { PerSecond = perSecond; Cap = cap; }

        public double PerSecond { get; }
        public int Cap { get; }

        /// <summary>
        /// Resetting the handled count restarts the pass from the new start time.
        /// </summary>
        public void StormStarted(double now) { _steadyOn = true; _steadyStart = now; _steadyHandled = 0; }
        public void StormEnded() => _steadyOn = false;
        /// <summary>True while there is pacing or drop-calling left to do: what the tick polls.</summary>
        public bool Busy => _steadyOn || _keptPending > 0;

        /// <summary>A candidate the roll kept: the next Update yields it to be dropped.</summary>
        public void Strike(bool kept) { if (kept) _keptPending++; }

        /// <summary>Any drops due now, while the pacer is running and the clock has moved.</summary>
        public bool VisualDue(double now)
            => _steadyOn && (int)System.Math.Floor((now - _steadyStart) * PerSecond) > _steadyHandled;

        /// <summary>
        /// One tick: the drops due from the rate become visuals while the player is inside,
        /// capped at the cap minus <paramref name="inAir"/>; the rest are counted as capped.
        /// Candidates the roll kept are returned for BloodDropper every tick.
        /// </summary>
        public RainStep Update(double now, bool playerInside, int inAir)
        {
            int visuals = 0, capped = 0;
            if (_steadyOn)
            {
                // Counts the drops reached since the start. At 20 per second, 0.26 s in gives
                // floor(5.2) = 5; with 3 already handled, 2 are new.
                int reached = (int)System.Math.Floor((now - _steadyStart) * PerSecond);
                int newlyDue = System.Math.Max(0, reached - _steadyHandled);
                // All due drops are marked handled whether they are shown or not, so leaving and
                // re-entering the settlement brings no backlog burst.
                _steadyHandled += newlyDue;
                if (playerInside)
                {
                    // With a cap of 100 and 97 in the air, 5 due drops give 3 visuals and 2
                    // capped.
                    visuals = System.Math.Min(newlyDue, System.Math.Max(0, Cap - inAir));
                    capped = newlyDue - visuals;
                }
                // Out of sight: the due drops are counted as handled, with no visual.
            }
            // Kept candidates are handed over on every Update, even after the storm has ended, and
            // the count then starts again from zero.
            int kept = _keptPending;
            _keptPending = 0;
            return new RainStep(visuals, capped, kept);
        }
    }

    /// <summary>
    /// What one tick of the schedule did with the drops it held.
    /// </summary>
    public readonly struct RainStep
    {
        public RainStep(int visuals, int capped, int kept) => (Visuals, Capped, Kept) = (visuals, capped, kept);
        /// <summary>Drops to show as visuals near the player.</summary>
        public int Visuals { get; }
        /// <summary>Drops past the cap: no visual.</summary>
        public int Capped { get; }
        /// <summary>Candidates the roll kept: for BloodDropper.DropAt.</summary>
        public int Kept { get; }
    }
}
