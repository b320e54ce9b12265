/*
 * Decides, with one roll per second, whether a blood drop arrives during a storm. StormStarted
 * resets the counts and activates the storm, and the caller passes a roll to Strike each second.
 * Chance reads Drops and Misses to give the odds the roll is compared against, and StormEnded
 * brings the chance to zero.
 */
using System;

namespace AskaBloodRain.Core
{
    /// <summary>
    /// The odds of bloods arriving while a thunderstorm is running: a per-second roll whose
    /// chance climbs for each second nothing has arrived, until the minimum number of drops is
    /// reached; after that it is the base chance, and nothing arrives past the maximum.
    ///
    /// Pure, so it can be tested against the formula. The caller owns the tick and the roll.
    /// </summary>
    public sealed class BloodStorm
    {
        private readonly int _minDrops;
        private readonly int _maxDrops;
        private readonly double _baseChance;
        private readonly double _missStep;
        private bool _active;

        public BloodStorm(int minDrops, int maxDrops, double baseChance, double missStep)
        {
            _minDrops = minDrops;
            _maxDrops = maxDrops;
            _baseChance = baseChance;
            _missStep = missStep;
        }

        /// <summary>Drops already made in the current storm.</summary>
        public int Drops { get; private set; }

        /// <summary>Consecutive seconds with no drop; what gives the chance its shape.</summary>
        public int Misses { get; private set; }

        /// <summary>
        /// What the next second's roll is against. Zero while no storm is running and once the
        /// maximum is reached.
        /// </summary>
        public double Chance
        {
            get
            {
                // At zero, any roll of zero or more misses, so nothing drops outside a storm or
                // past the maximum.
                if (!_active || Drops >= _maxDrops) return 0.0;
                if (Drops >= _minDrops) return _baseChance;
                // Below the minimum, the chance climbs by the miss step for each missed second. A
                // base of 0.1 with a step of 0.05 gives 0.3 after 4 misses, and it never goes
                // above 1.
                return Math.Min(1.0, _baseChance + Misses * _missStep);
            }
        }

        /// <summary>A storm just began: reset the count so drops start from a clean slate.</summary>
        public void StormStarted()
        {
            Drops = 0;
            Misses = 0;
            _active = true;
        }

        /// <summary>
        /// One whole second: roll once against <see cref="Chance"/>. At most one drop comes out
        /// here, so the count stays within the configured maximum.
        /// </summary>
        public bool Strike(double roll)
        {
            if (roll >= Chance)
            {
                // Misses only grow while drops are still possible, so an ended or maxed storm
                // builds no streak.
                if (_active && Drops < _maxDrops) Misses++;
                return false;
            }

            Drops++;
            // A hit resets the streak, so the climb starts over from the base chance.
            Misses = 0;
            return true;
        }

        /// <summary>The storm ended: nothing is spawned again until the next storm.</summary>
        public void StormEnded() => _active = false;
    }
}
