/*
 * Harmony postfix on the weather system's thunder handler that forwards each natural thunder on
 * the state-authority copy to the current tool's OnStrike.
 */
using System;
using HarmonyLib;
using SSSGame.Weather;

namespace AskaBloodRain;

// Every natural thunder flash on the weather copy with state authority reports a strike.
[HarmonyPatch(typeof(WeatherSystem), nameof(WeatherSystem._OnThunder))]
internal static class ThunderHook
{
    /// <summary>
    /// Static, so only the first failure in the process is logged.
    /// </summary>
    private static bool _failureLogged;

    /// <summary>
    /// Harmony fills natural from the patched method's parameter of the same name and __instance
    /// from the weather system.
    /// </summary>
    private static void Postfix(WeatherSystem __instance, bool natural)
    {
        if (!natural)
            return;
        if (!__instance.HasStateAuthority)
            return;
        // A patch body must not throw; a failure is logged once.
        try
        {
            BloodRainTool.Current?.OnStrike();
        }
        catch (Exception e)
        {
            if (_failureLogged)
                return;
            _failureLogged = true;
            Plugin.Log.LogError($"Handling a thunder strike threw; reported once per session: {e}");
        }
    }
}
