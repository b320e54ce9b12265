/*
 * Stand-in for the game's own classes that the plug-in reads: weather, settlement, water, terrain,
 * players, items and localization. Each holds plain state that the host (the example or a test)
 * sets, and does the small piece of work the plug-in asks of it; none of the game's systems run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SandSailorStudio.Inventory;
using UnityEngine;
using UnityEngine.Events;

namespace SSSGame.Weather
{
    public class WeatherSystem : MonoBehaviour
    {
        public static WeatherSystem? Instance { get; private set; }

        /// <summary>The network object this copy belongs to; null until the host spawns it.</summary>
        public UnityEngine.Object? Object;
        public bool HasStateAuthority;
        public bool _initDone;
        public WeatherForecast? forecast;
        public Il2CppSystem.Collections.Generic.List<ProgressingWeatherConditionState>? _weatherConditionStates = new();

        public event Il2CppSystem.Action? OnWeatherUpdate;

        public WeatherForecast? GetWeatherForecast() => forecast;

        private void Awake() => Instance = this;
        private void Update() => OnWeatherUpdate?.Invoke();

        // The game plays the flash here; the plug-in patches it to hear each strike.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnThunder(bool natural) { }

        public class ProgressingWeatherConditionState
        {
            public ProgressingWeatherConditionConfig? config;
            public float progress;
            public float weight;
        }
    }

    public class WeatherForecast { }

    public class ProgressingWeatherConditionConfig : UnityEngine.Object { }

    public class RainStormConfig : ProgressingWeatherConditionConfig
    {
        public string[]? thunders;
    }

    public class SnowStormConfig : ProgressingWeatherConditionConfig { }
}

namespace SSSGame
{
    public class SettlementManager : MonoBehaviour
    {
        public Settlement? worldSettlement;
    }

    /// <summary>A settlement on a grid of square cells, its core in the middle one.</summary>
    public class Settlement
    {
        public int borderRadius;
        public float cellSize = 10f;
        public Structure? core;

        public Structure? GetSettlementCore() => core;

        // Appends the cells on the square ring at this distance around the core's cell. The
        // last two arguments filter cells in the game; every cell passes here.
        public void GetBorderCellsAtDistance(int distance, ref Il2CppSystem.Collections.Generic.List<SettlementCellNode> cells,
            float minValue, bool includeAll)
        {
            if (core == null) return;
            Vector3 at = core.transform.position;
            int cx = (int)MathF.Floor(at.x / cellSize), cz = (int)MathF.Floor(at.z / cellSize);
            for (int i = -distance; i <= distance; i++)
                for (int j = -distance; j <= distance; j++)
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) == distance)
                        cells.Add(new SettlementCellNode { _cellArea = new Rect((cx + i) * cellSize, (cz + j) * cellSize, cellSize, cellSize) });
        }

        public class SettlementCellNode
        {
            public Rect _cellArea;
        }
    }

    public class Structure : MonoBehaviour { }

    public class WaterSurfaceManager : MonoBehaviour
    {
        /// <summary>Water, as rectangles in world x and z.</summary>
        public List<Rect> waterAreas = new();

        public bool IsUnderwater(float x, float z, float depth) => waterAreas.Exists(area => area.Contains(x, z));
    }

    public class PlayerManager : MonoBehaviour
    {
        public UnityEvent OnPlayerSpawned = new();
        public Player? LocalPlayer;
    }

    public class Player
    {
        public Character? playerCharacter;
    }

    public class Character : MonoBehaviour { }

    public class ItemObject : MonoBehaviour
    {
        public GameObject? geometry;
    }

    public class ItemDatabaseManager : MonoBehaviour
    {
        public ItemInfoDatabase? Database;
    }
}

namespace SandSailorStudio
{
    public static class GameManagers
    {
        public static bool TryGet<T>(out T manager) where T : UnityEngine.Object
        {
            manager = UnityEngine.Object.FindObjectOfType<T>()!;
            return manager != null;
        }
    }
}

namespace SandSailorStudio.Inventory
{
    public enum ItemObjectSpawnContext { Default, Lightning }

    public class ItemInfo : UnityEngine.Object
    {
        public GameObject? spawnObject;

        public void SpawnObject(ref ItemObjectSpawnContext context, ref int count, ref Vector3 position, ref Quaternion rotation,
            ref Vector3 scale, Transform? parent, bool sync)
        {
            for (int i = 0; i < count && spawnObject != null; i++)
            {
                GameObject item = UnityEngine.Object.Instantiate(spawnObject, parent);
                item.transform.SetPositionAndRotation(position, rotation);
                item.transform.localScale = scale;
            }
        }
    }

    public class ItemInfoDatabase
    {
        public List<ItemInfo> items = new();
        public ItemInfo? GetItemInfo(string itemName) => items.Find(item => item.name == itemName);
    }
}

namespace SandSailorStudio.TerrainTools
{
    public static class TerrainSampler
    {
        /// <summary>Flat ground at this height, streamed in only inside the loaded area.</summary>
        public static Rect loadedArea;
        public static float groundHeight;

        public static bool TrySampleHeight(ref Vector3 position, ref float height)
        {
            if (!loadedArea.Contains(position.x, position.z)) return false;
            height = groundHeight;
            return true;
        }
    }
}

namespace SandSailorStudio.Localization
{
    public enum Language { English, French, German, Spanish }

    public class LocalizationManager
    {
        public static LocalizationManager? Instance;
        public Language SystemLanguage;
    }
}
