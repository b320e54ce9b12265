/*
 * Runs on the local player's tool object and joins storm detection, drop picking and the visual
 * rain. Awake wires the detector's start and end events. Update ticks the detector, then the rain,
 * each frame. Each natural thunder strike arrives through OnStrike, which asks for a landing spot
 * and rolls the current storm before handing both to the rain.
 */
using UnityEngine;

namespace AskaBloodRain;

// Blood Rain's local-player tool.
public class BloodRainTool : MonoBehaviour
{
    private readonly System.Random _random = new();
    private Core.BloodStorm? _storm;

    internal static BloodRainTool? Current { get; private set; }
    internal StormDetector Detector { get; } = new();
    internal BloodDropper Dropper { get; } = new();
    internal VisualRain Rain { get; private set; } = null!;

    private void Awake()
    {
        // Thunder strikes reach this instance through Current.
        Current = this;
        Rain = new VisualRain(Dropper, transform, _random);
        Detector.ThunderstormStarted += OnThunderstormStarted;
        Detector.ThunderstormEnded += OnThunderstormEnded;
    }

    private void Update()
    {
        Detector.Tick();
        Rain.Tick();
    }

    private void OnDestroy()
    {
        Detector.Detach();
        Rain.Destroy();
        if (Current == this)
            Current = null;
    }

    internal void OnStrike()
    {
        if (!Plugin.IsEnabled)
            return;
        // No storm has started since this tool woke, so strikes before the first detected
        // thunderstorm drop nothing.
        if (_storm == null)
            return;
        // The roll runs only after a spot is found, so a strike with nowhere to land does not
        // count against the storm; on failure the pick stays default and onHeadNow is false.
        bool onHeadNow = Dropper.TryPick(transform.position, out DropSpot.Pick pick) && Roll();
        Rain.Strike(onHeadNow, pick);
    }

    private bool Roll()
    {
        double roll = _random.NextDouble();
        return _storm!.Strike(roll);
    }

    private void OnThunderstormStarted()
    {
        // A fresh storm per thunderstorm, with the drop limits read from config now, so config
        // changes take effect at the next storm.
        _storm = Plugin.NewStorm();
        _storm.StormStarted();
        Rain.StormStarted();
    }

    private void OnThunderstormEnded()
    {
        _storm?.StormEnded();
        Rain.StormEnded();
    }
}
