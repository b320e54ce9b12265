/*
 * Each test runs against the one world that Host's static constructor builds: it writes a config
 * with MaxDrops 3, loads the plug-in and the world scene, spawns the player and runs a frame.
 * Later state comes from Host's helpers, which run 0.1-second frames, start and end storms by
 * editing the weather's condition list, and fire thunder straight into _OnThunder. Because
 * StartStorm ends any earlier storm first and storm tests end their own, tests can run in any
 * order. The checks read the shared console log, Harmony patch info, dropped items and the visual
 * rain counters.
 */
using System.Collections.Generic;
using System.Linq;
using AskaBloodRain.Core;
using AskaShared.Game;
using HarmonyLib;
using SSSGame;
using SSSGame.Weather;
using UnityEngine;
using Xunit;

namespace AskaBloodRain.Tests
{
    // One test a job, through the plug-in as the host loaded it.
    public class JobTests
    {
        private static HostWorld World => Host.World;

        [Fact]
        public void LoadBindsTheConfigPatchesThunderAndLogs()
        {
            Assert.Contains("Blood Rain v1.0.0 loaded.", Host.Log);
            // Exactly one postfix sits on _OnThunder, and it belongs to this plug-in's GUID.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(WeatherSystem), nameof(WeatherSystem._OnThunder)));
            Assert.Equal(Plugin.PluginGuid, Assert.Single(patches.Postfixes).owner);
            Assert.True(Plugin.IsEnabled);
            // MaxDrops comes from the config file the host wrote.
            BloodStorm storm = Plugin.NewStorm();
            storm.StormStarted();
            // A roll of 0.0 always lands while the chance is above zero, so ten strikes would drop
            // ten without the cap; Drops stops at 3.
            for (int i = 0; i < 10; i++) storm.Strike(0.0);
            Assert.Equal(Host.MaxDrops, storm.Drops);
        }

        [Fact]
        public void ToolAttachesToThePlayerOnce()
        {
            Character player = World.Players.LocalPlayer!.playerCharacter!;
            // A second spawn event must reuse the tool already on the player, so Single finds only
            // one.
            World.Players.OnPlayerSpawned.Invoke();
            BloodRainTool tool = Assert.Single(Object.FindObjectsOfType<BloodRainTool>());
            Assert.Equal("AskaBloodRain_Tool", tool.gameObject.name);
            Assert.Same(player.transform, tool.transform.parent);
            Assert.Same(tool.transform, player.transform.Find("AskaBloodRain_Tool"));
        }

        [Fact]
        public void ThunderReadingStartsAStormAndProgressPastOneEndsIt()
        {
            Host.StartStorm();
            // Strike counts how many more dropped items exist after the strikes than before.
            Assert.True(Host.Strike(10) > 0);
            Host.EndStorm();
            // EndStorm pushed progress past one and cleared the list, so strikes now drop nothing.
            Assert.Equal(0, Host.Strike(10));
        }

        [Fact]
        public void StrikesDropTheItemOnDryGroundInsideTheBorderUpToMaxDrops()
        {
            // Items from earlier tests stay in the world; the snapshot keeps them out of the
            // checks below.
            var before = new HashSet<ItemObject>(World.DroppedItems());
            Host.StartStorm();
            // A hundred strikes give far more chances than needed, yet only MaxDrops items fall.
            Assert.Equal(Host.MaxDrops, Host.Strike(100));
            foreach (ItemObject item in World.DroppedItems().Where(i => !before.Contains(i)))
            {
                Vector3 at = item.transform.position;
                Assert.Equal("Item_Magic_EyeOfOdin(Clone)", item.gameObject.name);
                // The example's border spans -20 to 30 on x and z; its lake covers 10 to 30 on both.
                Assert.InRange(at.x, -20f, 30f);
                Assert.InRange(at.z, -20f, 30f);
                Assert.False(at.x >= 10f && at.z >= 10f);
                // Items spawn 60 above the ground they were picked over.
                Assert.Equal(HostWorld.Ground + 60f, at.y);
            }
            Host.EndStorm();
        }

        [Fact]
        public void VisualDropsFallLandAndShatter()
        {
            Host.StartStorm();
            Host.Run(1f);
            Assert.True(World.VisualRain().Falling > 0);
            Host.Run(5f);
            Assert.True(World.VisualRain().Shards > 0);
            Host.EndStorm();
            // Up to 100 more 0.1-second frames, stopping once no drop is still falling.
            for (int i = 0; i < 100 && World.VisualRain().Falling > 0; i++) Host.Run(0.1f);
            Assert.Equal(0, World.VisualRain().Falling);
            Assert.True(World.VisualRain().Shards > 0);
            // Shards from the last landings are gone within 0.6 seconds.
            Host.Run(0.6f);
            Assert.Equal(0, World.VisualRain().Shards);
        }

        [Fact]
        public void ModStringsGivesTheShippedEnglishText()
        {
            // Get needs Init first.
            ModStrings.Init(Plugin.Log, "[Blood Rain]");
            Assert.Equal("Blood Rain", ModStrings.Get("PluginName"));
        }
    }
}
