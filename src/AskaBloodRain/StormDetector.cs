/*
 * Turns the weather system's condition list into thunderstorm start and end events. Tick polls
 * each frame until the weather system is ready, then settles once; only the copy with state
 * authority subscribes to the weather update. Each update Scan classifies the active conditions,
 * feeds them to the StormTracker, and raises an event when the tracker reports a start or end
 * edge. Detach removes the subscription.
 */
using System;
using System.Collections.Generic;
using AskaBloodRain.Core;
using Il2CppInterop.Runtime;
using SSSGame.Weather;

namespace AskaBloodRain;

// Decides when a thunderstorm starts and ends from the weather system's update event, on the
// copy that has state authority.
internal sealed class StormDetector
{
    private WeatherSystem? _ws;
    private Il2CppSystem.Action? _handler;
    /// <summary>
    /// Per detector instance, so each new tool can log one failure.
    /// </summary>
    private bool _failureLogged;
    /// <summary>
    /// Keyed by the native pointer of each condition config.
    /// </summary>
    private readonly Dictionary<IntPtr, StormKind> _kinds = new();

    internal bool Settled { get; private set; }
    internal event Action? ThunderstormStarted, ThunderstormEnded;

    private readonly StormTracker _tracker = new();
    private readonly List<StormCondition> _conditions = new();

    internal void Tick()
    {
        // Once settled this never looks again, so a copy that lacked state authority at that
        // moment never subscribes.
        if (Settled)
            return;
        WeatherSystem? ws = WeatherSystem.Instance;
        if (ws == null || ws.Object == null || !ws._initDone || ws.GetWeatherForecast() == null)
            return;
        Settled = true;
        if (!ws.HasStateAuthority)
            return;
        _ws = ws;
        // The converted delegate is kept so Detach can remove the same instance it added.
        _handler = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
            new Action(OnWeatherUpdate));
        ws.OnWeatherUpdate += _handler;
    }

    internal void Detach()
    {
        if (_ws != null && _handler != null)
            _ws.OnWeatherUpdate -= _handler;
        _ws = null;
    }

    private void OnWeatherUpdate()
    {
        try
        {
            Scan();
        }
        catch (Exception e)
        {
            if (_failureLogged)
                return;
            _failureLogged = true;
            Plugin.Log.LogError($"Reading the weather conditions threw; reported once per world: {e}");
        }
    }

    // The weather keeps the active conditions with their progress and weight, so this reads
    // them on each update rather than replaying the timeline.
    private void Scan()
    {
        Il2CppSystem.Collections.Generic.List<WeatherSystem.ProgressingWeatherConditionState>? states
            = _ws!._weatherConditionStates;
        _conditions.Clear();
        int count = states == null ? 0 : states.Count;
        for (int i = 0; i < count; i++)
        {
            WeatherSystem.ProgressingWeatherConditionState state = states![i];
            ProgressingWeatherConditionConfig? config = state.config;
            if (config == null)
                continue;
            StormKind kind = KindOf(config);
            if (kind == StormKind.NotAStorm)
                continue;
            // Only conditions of a known kind reach the tracker, each with its config pointer,
            // progress and weight.
            _conditions.Add(new StormCondition(config.Pointer, kind, state.progress, state.weight));
        }
        switch (_tracker.Update(_conditions))
        {
            case SpanEdge.Started:
                ThunderstormStarted?.Invoke();
                break;
            case SpanEdge.Ended:
                ThunderstormEnded?.Invoke();
                break;
        }
    }

    // What a config releases: lightning, rain, or snow. Cached per config, because this runs
    // on each weather update and a cast is a native call.
    private StormKind KindOf(ProgressingWeatherConditionConfig config)
    {
        if (_kinds.TryGetValue(config.Pointer, out StormKind kind))
            return kind;
        RainStormConfig? rain = config.TryCast<RainStormConfig>();
        // A rain storm with at least one thunder entry counts as lightning; a null or empty
        // thunder list makes it plain rain.
        if (rain != null)
            kind = rain.thunders != null && rain.thunders.Length > 0
                ? StormKind.RainWithThunder : StormKind.RainWithoutThunder;
        else
            kind = config.TryCast<SnowStormConfig>() != null ? StormKind.SnowStorm : StormKind.NotAStorm;
        _kinds[config.Pointer] = kind;
        return kind;
    }
}
