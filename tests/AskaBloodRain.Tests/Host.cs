using System;
using System.IO;
using System.Linq;
using SSSGame.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AskaBloodRain.Tests
{
    /// <summary>
    /// The plug-in, loaded once per run as the host loads it, in the example's world, with the
    /// helpers that drive frames, weather and thunder through the stand-ins.
    /// </summary>
    internal static class Host
    {
        internal const int MaxDrops = 3;
        private static readonly StringWriter Output = new();
        internal static readonly HostWorld World;

        static Host()
        {
            Console.SetOut(Output);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/ixretro.bloodrain.cfg", $"[BloodRain]\nMaxDrops = {MaxDrops}\n");
            World = new HostWorld();
            new Plugin().Load();
            SceneManager.LoadScene("StreamingWorld");
            World.Players.OnPlayerSpawned.Invoke();
            Engine.Frame(0.1f);
        }

        internal static string Log => Output.ToString();
        internal static int Count(string text)
        {
            string log = Log;
            return (log.Length - log.Replace(text, "").Length) / text.Length;
        }

        internal static void Run(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds * 10); i++) Engine.Frame(0.1f);
        }

        /// <summary>A fresh thunderstorm, after any earlier one has ended.</summary>
        internal static void StartStorm()
        {
            EndStorm();
            World.StartStorm();
            Run(0.1f);
        }

        internal static void EndStorm()
        {
            foreach (WeatherSystem.ProgressingWeatherConditionState state in World.Weather._weatherConditionStates!)
                state.progress = 1.1f;
            Run(0.1f);
            World.Weather._weatherConditionStates.Clear();
        }

        /// <summary>Thunder strikes, a frame after each; gives how many items they dropped.</summary>
        internal static int Strike(int count, bool natural = true)
        {
            int before = World.DroppedItems().Count();
            for (int i = 0; i < count; i++)
            {
                World.Weather._OnThunder(natural);
                Run(0.1f);
            }
            return World.DroppedItems().Count() - before;
        }

        /// <summary>The player spawns again without the tool: a fresh one attaches.</summary>
        internal static void Respawn()
        {
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<BloodRainTool>()!.gameObject);
            World.Players.OnPlayerSpawned.Invoke();
            Run(0.1f);
        }
    }
}
