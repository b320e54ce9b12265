/*
 * Shows the storm's blood as falling models near the player and hands kept candidates on to
 * BloodDropper. Tick drives it all: it advances shatter pieces and falling drops, asks
 * RainSchedule how many visuals and kept drops are due, spawns visuals into a fixed pool, then
 * dequeues exactly that many kept picks for DropAt. Strike must queue a pick before the Tick that
 * drains it, because the schedule's kept count and the queue grow together. The pool's parallel
 * arrays are indexed by slot, and InAir counts the slots whose falling flag is set.
 */
using AskaBloodRain.Core;
using SSSGame;
using UnityEngine;

namespace AskaBloodRain
{
    /// <summary>
    /// The Jotun Blood seen falling during a storm. While the player is inside the settlement,
    /// visual drops come at the schedule's rate, up to the pool's cap; they fall and shatter where
    /// they land. Candidates the roll kept are queued and dropped by BloodDropper on the next tick.
    /// </summary>
    internal sealed class VisualRain
    {
        internal const float FallSpeed = 12f;

        // Added to the reach of the ray that finds the landing point.
        private const float RayMargin = 2f;
        // Between tries at gathering while the cache has no cells.
        private const float RegatherSeconds = 1f;

        private readonly BloodDropper _dropper;
        private readonly Transform _player;
        /// <summary>
        /// Parallel per-slot arrays, all sized to the schedule's cap, hold each slot's model, its
        /// transform, its spawn point, its landing height, its spawn time and whether it is
        /// falling.
        /// </summary>
        private readonly GameObject[] _objects;
        private readonly Transform[] _transforms;
        private readonly Vector3[] _spawns;
        private readonly float[] _landAt;
        private readonly float[] _since;
        private readonly bool[] _falling;
        private GameObject? _root;
        /// <summary>
        /// Makes Pool build at most once, even when the build failed.
        /// </summary>
        private bool _poolTried;
        /// <summary>
        /// Set after the first gather warning so that a storm logs it only once; StormStarted
        /// clears it.
        /// </summary>
        private bool _gatherWarned;
        private float _lastGather;
        private readonly RainSchedule _schedule;
        // Kept candidates not yet dropped.
        private readonly System.Collections.Generic.Queue<DropSpot.Pick> _keptPicks = new();
        private readonly Shatter _shatter;

        internal VisualRain(BloodDropper dropper, Transform player, System.Random random)
        {
            _dropper = dropper;
            _player = player;
            _schedule = new RainSchedule();
            // Every per-slot array and the shatter take the cap, so the schedule's visual limit
            // and the pool size agree.
            int cap = _schedule.Cap;
            _objects = new GameObject[cap]; _transforms = new Transform[cap];
            _spawns = new Vector3[cap]; _landAt = new float[cap]; _since = new float[cap]; _falling = new bool[cap];
            _shatter = new Shatter(random, cap);
        }

        internal int Cap => _schedule.Cap;
        internal double PerSecond => _schedule.PerSecond;
        internal int InAir { get; private set; }

        private void Gather()
        {
            // A world without a player settlement is an expected case and never warns; any other
            // failed gather warns once per storm.
            if (!_dropper.Spot.Gather(out string reason) && reason != DropSpot.NoSettlement && !_gatherWarned)
            {
                _gatherWarned = true;
                Plugin.Log.LogWarning($"Blood Rain found no settlement cells to rain in: {reason}.");
            }
        }

        internal void StormStarted()
        {
            // When the dropper isn't ready the schedule is never started, so this storm stays
            // idle.
            if (!_dropper.Ready()) return;
            _gatherWarned = false; _lastGather = Time.time;
            Gather();
            _schedule.StormStarted(Time.time);
        }

        internal void StormEnded() => _schedule.StormEnded();

        /// <summary>
        /// One roll, made elsewhere: a candidate that came up kept is queued, and the next
        /// <see cref="Tick"/> drops it.
        /// </summary>
        internal void Strike(bool kept, DropSpot.Pick pick)
        {
            // The schedule counts every kept strike and the queue holds the same picks, so the
            // Kept count that Update returns matches what is queued.
            _schedule.Strike(kept);
            if (!kept) return;
            _keptPicks.Enqueue(pick);
        }

        /// <summary>
        /// Advance the pieces and the falling drops, pace the storm, and drop the queued
        /// candidates. Only runs while there is something to advance.
        /// </summary>
        internal void Tick()
        {
            // With no storm running, nothing falling and nothing shattering, the tick is skipped
            // entirely.
            if (!_schedule.Busy && InAir == 0 && !_shatter.Busy) return;
            float now = Time.time;
            if (_shatter.Busy) _shatter.Tick(now);
            if (InAir > 0) Fall(now);

            // The pass itself, while a storm runs.
            int due = 0;
            if (_schedule.Busy)
            {
                Vector3 player = _player.position;
                bool playerInside = false;
                // The player's position is tested only when drops are due and the dropper is
                // ready. Otherwise playerInside stays false and Update counts any due drops as
                // handled, with no visual.
                if (_schedule.VisualDue(now) && _dropper.Ready())
                {
                    // The cache can go cold; gather again, at most once per RegatherSeconds.
                    if (!_dropper.Spot.HasCells && now - _lastGather >= RegatherSeconds)
                    {
                        _lastGather = now;
                        Gather();
                    }
                    playerInside = _dropper.Spot.PlayerInside(player);
                }
                RainStep step = _schedule.Update(now, playerInside, InAir);
                due = step.Kept;
                // Update already caps visuals at Cap minus InAir, and each Spawn raises InAir by
                // at most one, so this loop never needs more free slots than exist.
                if (step.Visuals > 0 && Plugin.IsEnabled && Plugin.VisualRainOn && Pool())
                    for (int i = 0; i < step.Visuals; i++) Spawn(player, now);
            }
            // This still runs after the storm ends, because the schedule stays Busy while kept
            // candidates are pending.
            for (int i = 0; i < due; i++) _dropper.DropAt(_keptPicks.Dequeue());
        }

        internal void Destroy()
        {
            // The pooled drops and shatter pieces were parented to _root, so destroying it removes
            // them all.
            if (_root != null) Object.Destroy(_root);
        }

        private void Fall(float now)
        {
            for (int i = 0; i < _falling.Length; i++)
            {
                if (!_falling[i]) continue;
                Vector3 p = _spawns[i];
                // The position is recomputed from the spawn point and the elapsed time rather than
                // stepped. At 12 per second, a drop is 6 below its spawn 0.5 s after spawning.
                p.y -= FallSpeed * (now - _since[i]);
                if (p.y > _landAt[i]) { _transforms[i].position = p; continue; }
                // The drop is clamped to its landing height, then the slot is freed and the
                // shatter plays at that point.
                p.y = _landAt[i];
                _transforms[i].position = p;
                _falling[i] = false;
                _objects[i].SetActive(false);
                InAir--;
                _shatter.Land(p, now);
            }
        }

        private void Spawn(Vector3 player, float now)
        {
            // Picks a spot near the player, spawning FallHeight above its ground. A spot whose
            // ground isn't loaded is skipped, so that due drop shows nothing.
            if (!_dropper.Spot.TryPickNear(BloodDropper.FallHeight, player, out DropSpot.Pick pick)) return;
            if (!pick.GroundLoaded) return;

            // Every layer but Ignore Raycast; triggers are skipped.
            bool onGround = Physics.Raycast(pick.Spawn, Vector3.down, out RaycastHit landing,
                BloodDropper.FallHeight + RayMargin, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

            int slot = System.Array.IndexOf(_falling, false);  // caller guarantees one is free
            _falling[slot] = true; _spawns[slot] = pick.Spawn;
            // The ray reaches 2 past the 60 used for the pick. When it hits nothing, the drop
            // lands at the pick's own ground height.
            _landAt[slot] = onGround ? landing.point.y : pick.Ground.y;
            _since[slot] = now; _transforms[slot].position = pick.Spawn;
            _objects[slot].SetActive(true);
            InAir++;
        }

        // Build the pool from the blood item's own geometry, once.
        private bool Pool()
        {
            // Later calls return the first attempt's outcome, so a missing model logs its error
            // only once.
            if (_poolTried) return _root != null;
            _poolTried = true;
            GameObject? spawn = _dropper.Item.spawnObject;
            ItemObject? obj = spawn != null ? spawn.GetComponent<ItemObject>() : null;
            GameObject? model = obj != null ? obj.geometry : null;
            if (model == null)
            {
                Plugin.Log.LogError($"Blood Rain shows no visual Jotun Blood in this world: '{BloodDropper.ItemName}' has no ItemObject.geometry.");
                return false;
            }

            // Every pooled copy is parented to this root and starts inactive. Spawn activates a
            // copy and Fall deactivates it on landing.
            _root = new GameObject("AskaBloodRain_VisualRain");
            for (int i = 0; i < _objects.Length; i++)
            {
                GameObject go = Object.Instantiate(model, _root.transform);
                go.SetActive(false);
                _objects[i] = go; _transforms[i] = go.transform;
            }
            _shatter.Build(model, _root.transform);
            return true;
        }
    }
}
