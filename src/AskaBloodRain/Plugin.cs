/*
 * Plugin entry point that binds the settings, patches thunder handling and registers the
 * local-player tool. Load sets the log first so later steps can report. It then binds the enabled
 * switch and the drop limits, applies the Harmony patch, registers the tool type with IL2CPP, and
 * has the tool attached to the local player. NewStorm builds each storm from the current config
 * values and the fixed chance constants.
 */
using AskaBloodRain.Core;
using AskaShared.Game;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AskaBloodRain;

// Blood Rain: during a thunderstorm the sky occasionally rains Eyes of Odin, with a red effect
// where each one lands.
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "ixretro.bloodrain";
    public const string PluginName = "Blood Rain";
    public const string PluginVersion = "1.0.0";
    /// <summary>
    /// Assigned at the start of Load; every class logs through this.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Read on each strike through IsEnabled, so switching it off stops drops in a running storm.
    /// </summary>
    internal static ConfigEntry<bool> ConfigEnabled = null!;
    private static ConfigEntry<int> _minDrops = null!;
    private static ConfigEntry<int> _maxDrops = null!;

    internal static bool IsEnabled => ConfigEnabled.Value;
    internal static bool VisualRainOn => true;

    // Chance of the first strike, and how much each miss after it adds.
    private const float BaseChance = 0.25f;
    private const float MissStep = 0.1f;
    /// <summary>
    /// Reads the config now, so a value changed mid-storm applies from the next storm.
    /// </summary>
    internal static BloodStorm NewStorm() => new(_minDrops.Value, _maxDrops.Value, BaseChance, MissStep);

    public override void Load()
    {
        Log = base.Log;
        ConfigEnabled = Config.Bind("BloodRain", "Enabled", true, "Master on/off switch for Blood Rain.");
        // Both limits accept 0 up to int.MaxValue; the relation between them is left to
        // BloodStorm.
        _minDrops = Config.Bind(new ConfigDefinition("BloodRain", "MinDrops"), 1,
            new ConfigDescription("Fewest drops Blood Rain tries to give in one storm. Each strike without a drop "
                + "makes the next one more likely until this many have fallen. A short storm can still end below it. "
                + "Above MaxDrops it counts as MaxDrops.",
                new AcceptableValueRange<int>(0, int.MaxValue)));
        _maxDrops = Config.Bind(new ConfigDefinition("BloodRain", "MaxDrops"), 5,
            new ConfigDescription("Most drops in one storm. No more blood falls after this many until the next storm.",
                new AcceptableValueRange<int>(0, int.MaxValue)));
        // Until the tool exists, the patched thunder handler finds no current tool and does
        // nothing.
        new Harmony(PluginGuid).CreateClassProcessor(typeof(ThunderHook)).Patch();
        // An injected MonoBehaviour must be registered with IL2CPP before it can be added as a
        // component, so this precedes the tool registration.
        ClassInjector.RegisterTypeInIl2Cpp<BloodRainTool>();
        LocalPlayerTool.Register(Log, "AskaBloodRain_Tool", Vector3.zero, new[] { typeof(BloodRainTool) });
        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }
}
