/*
 * These tests cover the rules under the plug-in's jobs: storm chance, rain pacing, storm
 * detection, which strikes count, where drops land, a world without the item, shatter bursts, a
 * scene without a player manager, and text lookup. Some build a core type directly and trace it
 * with chosen numbers. Others change state on Host's shared world and put it back before
 * returning, because every test shares that world: authority, water areas, the loaded terrain
 * area, the item list, the enabled flag, the player manager and the language. Several tests count
 * lines in the shared log to show an error is logged once.
 */
using System;
using System.Reflection;
using AskaBloodRain.Core;
using AskaShared.Game;
using SandSailorStudio.Localization;
using SandSailorStudio.TerrainTools;
using SSSGame;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace AskaBloodRain.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests
    {
        private static HostWorld World => Host.World;
        /// <summary>
        /// The player stands at the origin, so a pick's x and z distance from the origin is its
        /// distance from the player.
        /// </summary>
        private static readonly Vector3 PlayerAt = new(0f, HostWorld.Ground, 0f);

        [Fact]
        public void BloodStormChanceClimbsBelowMinThenIsBaseAndStopsAtMax()
        {
            // Traced: before a storm the chance is 0. After StormStarted, two misses at 0.99 raise
            // it to 0.45, which is 0.25 plus 0.1 a miss. A roll of 0.0 drops and brings it back to
            // 0.25. A miss at two drops leaves it at 0.25, and the third drop reaches 3 and sets
            // it to 0.
            var storm = new BloodStorm(2, 3, 0.25, 0.1);
            Assert.Equal(0.0, storm.Chance);
            storm.StormStarted();
            Assert.False(storm.Strike(0.99));
            Assert.False(storm.Strike(0.99));
            Assert.Equal(0.45, storm.Chance, 6);
            Assert.True(storm.Strike(0.0));
            Assert.Equal(0.25, storm.Chance, 6);
            Assert.True(storm.Strike(0.0));
            Assert.False(storm.Strike(0.99));
            Assert.Equal(0.25, storm.Chance, 6);
            Assert.True(storm.Strike(0.0));
            Assert.Equal(0.0, storm.Chance);
            // Ending a storm also leaves the chance at 0.
            storm.StormStarted();
            storm.StormEnded();
            Assert.Equal(0.0, storm.Chance);
        }

        [Fact]
        public void RainSchedulePacesVisualsUnderTheCapWithNoBacklog()
        {
            var schedule = new RainSchedule();
            schedule.StormStarted(0.0);
            Assert.Equal(5, schedule.Update(0.26, true, 0).Visuals);
            // With 97 already showing, 3 visuals are let through and the other 2 are counted as
            // capped instead of being saved for later.
            RainStep capped = schedule.Update(0.51, true, 97);
            Assert.Equal((3, 2), (capped.Visuals, capped.Capped));
            Assert.Equal(0, schedule.Update(1.0, false, 0).Visuals);
            // After a frame with the flag false, only 1 visual comes 0.05 seconds later, so the
            // paused time is not made up.
            Assert.Equal(1, schedule.Update(1.05, true, 0).Visuals);
        }

        [Fact]
        public void RainScheduleHandsOnKeptCandidatesAfterTheStormEnds()
        {
            var schedule = new RainSchedule();
            schedule.StormStarted(0.0);
            // Of these two strikes, only one comes out as Kept once the storm has ended.
            schedule.Strike(true);
            schedule.Strike(false);
            schedule.StormEnded();
            // The schedule is still busy after the end because a kept candidate is waiting.
            Assert.True(schedule.Busy);
            // This first update after the end shows no visuals but passes on the kept one, and
            // then the schedule is idle.
            RainStep step = schedule.Update(2.0, true, 0);
            Assert.Equal((0, 1), (step.Visuals, step.Kept));
            Assert.False(schedule.Busy);
        }

        [Fact]
        public void DetectorOnACopyWithoutStateAuthorityNeverSubscribes()
        {
            World.Weather.HasStateAuthority = false;
            var detector = new StormDetector();
            // This first tick sees no state authority, and later ticks with authority do not
            // change the outcome: the detector is settled and never raises ThunderstormStarted.
            detector.Tick();
            World.Weather.HasStateAuthority = true;
            bool started = false;
            detector.ThunderstormStarted += () => started = true;
            detector.Tick();
            Host.StartStorm();
            Assert.True(detector.Settled);
            Assert.False(started);
            Host.EndStorm();
        }

        [Fact]
        public void StrikesDropNothingUnlessNaturalOnTheAuthorityInAStormAndEnabled()
        {
            Host.EndStorm();
            // The number of "threw" lines now, so the test can show that none of the refusals
            // below logged an exception.
            int failures = Host.Count("threw");
            Host.Respawn();
            // No storm is running, so even natural strikes drop nothing.
            Assert.Equal(0, Host.Strike(10));
            Host.StartStorm();
            // Thunder that isn't natural drops nothing, even in a storm.
            Assert.Equal(0, Host.Strike(10, natural: false));
            World.Weather.HasStateAuthority = false;
            Assert.Equal(0, Host.Strike(10));
            World.Weather.HasStateAuthority = true;
            Plugin.ConfigEnabled.Value = false;
            Assert.Equal(0, Host.Strike(10));
            Plugin.ConfigEnabled.Value = true;
            // With every condition met again, drops come back.
            Assert.True(Host.Strike(10) > 0);
            Host.EndStorm();
            Assert.Equal(failures, Host.Count("threw"));
        }

        [Fact]
        public void StrikeHandlerThatThrowsIsLoggedOnce()
        {
            Host.StartStorm();
            var water = World.Water.waterAreas;
            // Broken water state makes the pick throw; no frame runs meanwhile, so only strikes meet it.
            World.Water.waterAreas = null!;
            // Both strikes throw, but only the first is logged.
            World.Weather._OnThunder(true);
            World.Weather._OnThunder(true);
            // Water is restored before EndStorm runs frames that would meet it.
            World.Water.waterAreas = water;
            Host.EndStorm();
            Assert.Equal(1, Host.Count("Handling a thunder strike threw"));
        }

        [Fact]
        public void DropSpotKeepsDropsNearThePlayerOnDryGround()
        {
            // A settlement manager with nothing in it gives the NoSettlement reason.
            Assert.False(new DropSpot(new SettlementManager(), World.Water).TryPick(60f, PlayerAt, out _, out string? reason));
            Assert.Equal(DropSpot.NoSettlement, reason);

            var spot = new DropSpot(World.Settlements, World.Water);
            // Picks are random, so fifty tries check that each one lands near the player, within
            // NearRadius and out of the water.
            for (int i = 0; i < 50; i++)
            {
                Assert.True(spot.TryPick(60f, PlayerAt, out DropSpot.Pick pick, out _));
                Assert.True(pick.Near);
                Assert.InRange(MathF.Sqrt(pick.Ground.x * pick.Ground.x + pick.Ground.z * pick.Ground.z), 0f, DropSpot.NearRadius);
                Assert.False(World.Water.IsUnderwater(pick.Ground.x, pick.Ground.z, 0f));
            }

            var flooded = new WaterSurfaceManager();
            // One water area spans -1000 to 1000 on both axes, covering every spot near the
            // player, so no dry spot exists.
            flooded.waterAreas.Add(new Rect(-1000f, -1000f, 2000f, 2000f));
            Assert.False(new DropSpot(World.Settlements, flooded).TryPick(60f, PlayerAt, out _, out reason));
            Assert.Equal(DropSpot.NoDrySpot, reason);
        }

        [Fact]
        public void DropSpotOverUnloadedGroundSpawnsAboveTheCore()
        {
            Rect loaded = TerrainSampler.loadedArea;
            // With the loaded area cleared, the pick can't read the ground, so it spawns
            // UnloadedClearance above Ground instead of 60 above the picked ground.
            TerrainSampler.loadedArea = default;
            try
            {
                Assert.True(new DropSpot(World.Settlements, World.Water).TryPick(60f, PlayerAt, out DropSpot.Pick pick, out _));
                Assert.False(pick.GroundLoaded);
                Assert.Equal(HostWorld.Ground + DropSpot.UnloadedClearance, pick.Spawn.y);
            }
            finally
            {
                // Restored so later tests see loaded terrain again.
                TerrainSampler.loadedArea = loaded;
            }
        }

        [Fact]
        public void DropperInAWorldWithoutTheItemLogsOnceAndDropsNothing()
        {
            var item = World.Items.Database!.GetItemInfo(HostWorld.ItemName)!;
            World.Items.Database.items.Remove(item);
            var dropper = new BloodDropper();
            int before = Host.Count("Blood Rain drops nothing in this world");
            // The first pick misses the item and logs it.
            Assert.False(dropper.TryPick(PlayerAt, out _));
            World.Items.Database.items.Add(item);
            // Putting the item back doesn't help this dropper: it still refuses, and it doesn't
            // log again.
            Assert.False(dropper.TryPick(PlayerAt, out _));
            Assert.Equal(before + 1, Host.Count("Blood Rain drops nothing in this world"));
        }

        [Fact]
        public void ShatterLandingWhileEveryBurstRunsShowsNothing()
        {
            var root = new GameObject("ShatterTest");
            var shatter = new Shatter(new System.Random(1), 1);
            shatter.Build(World.Prefab.geometry!, root.transform);
            // The second landing comes 0.1 seconds later, while the first burst still runs, and
            // shows no piece at x 9.
            shatter.Land(new Vector3(1f, 0f, 1f), 0f);
            shatter.Land(new Vector3(9f, 0f, 9f), 0.1f);
            int shown = 0;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                Transform piece = root.transform.GetChild(i);
                if (!piece.gameObject.activeSelf) continue;
                shown++;
                Assert.Equal(1f, piece.position.x);
            }
            // Only the first burst's shards are shown, all at its x of 1.
            Assert.Equal(Shatter.ShardsPerBurst, shown);
            UnityEngine.Object.Destroy(root);
        }

        [Fact]
        public void WorldSceneWithoutAPlayerManagerLogsTheError()
        {
            // While its object is inactive the PlayerManager isn't found when the scene loads, so
            // the error is logged; reactivating it keeps later tests working.
            World.Players.gameObject.SetActive(false);
            SceneManager.LoadScene("StreamingWorld");
            World.Players.gameObject.SetActive(true);
            Assert.Contains("No PlayerManager when the world scene 'StreamingWorld' loaded", Host.Log);
        }

        [Fact]
        public void ModStringsFallsBackAndThrowsBeforeInit()
        {
            // Back to the state before any Init.
            typeof(ModStrings).GetField("_log", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            // Get throws until Init has run.
            Assert.Throws<InvalidOperationException>(() => ModStrings.Get("PluginName"));
            ModStrings.Init(Plugin.Log, "[Blood Rain]");
            // An unknown key returns the key itself; asking twice logs the warning only once.
            Assert.Equal("NoSuchKey", ModStrings.Get("NoSuchKey"));
            Assert.Equal("NoSuchKey", ModStrings.Get("NoSuchKey"));
            Assert.Equal(1, Host.Count("'NoSuchKey' has no english text"));
            // With no French text the English text is shown, and the fallback is logged.
            LocalizationManager.Instance = new LocalizationManager { SystemLanguage = Language.French };
            try
            {
                Assert.Equal("Blood Rain", ModStrings.Get("PluginName"));
                Assert.Contains("'PluginName' has no French text; showing english", Host.Log);
            }
            finally
            {
                // Cleared so later tests use the default language path.
                LocalizationManager.Instance = null;
            }
        }
    }
}
