/*
 * Plays the host that loads the plug-in: the loader's part (construct Plugin, call Load) and the
 * game's part, through the stand-ins: a world with weather, a settlement with a lake, loaded
 * ground and the player inside, then one thunderstorm at a fixed frame step. It prints what shows
 * in the stand-in scene: each item dropped, and once a second the visual drops and shatter pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AskaBloodRain;
using SandSailorStudio.Inventory;
using SandSailorStudio.TerrainTools;
using SSSGame;
using SSSGame.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

var world = new HostWorld();
new Plugin().Load();
SceneManager.LoadScene("StreamingWorld");
world.Players.OnPlayerSpawned.Invoke();

const float Step = 0.1f, StormAt = 2f, StormSeconds = 30f, ThunderEvery = 3f, End = 37f;
WeatherSystem.ProgressingWeatherConditionState? storm = null;
var seen = new HashSet<ItemObject>();
for (int frame = 1; frame * Step <= End + 1e-3f; frame++)
{
    float t = frame * Step;
    if (storm == null && t >= StormAt) storm = world.StartStorm();
    if (storm != null) storm.progress = (t - StormAt) / StormSeconds;
    // Thunder flashes every few seconds while the storm runs.
    if (storm != null && storm.progress <= 1f && frame % (int)(ThunderEvery / Step) == 0) world.Weather._OnThunder(true);
    Engine.Frame(Step);
    foreach (ItemObject item in world.DroppedItems().Where(seen.Add))
        Console.WriteLine($"t={t:F1}s item dropped at {item.transform.position}");
    if (frame % (int)(1f / Step) == 0)
    {
        (int falling, int shards) = world.VisualRain();
        Console.WriteLine($"t={t:F0}s storm={(storm != null && storm.progress <= 1f ? "on" : "off")} falling={falling} shatter={shards}");
    }
}
Console.WriteLine($"Items dropped in the storm: {seen.Count}");

/// <summary>The game's side: what the plug-in finds in the world, built through the stand-ins.</summary>
public sealed class HostWorld
{
    public const float Ground = 12f;
    public const string ItemName = "Item_Magic_EyeOfOdin";
    public readonly WeatherSystem Weather;
    public readonly SettlementManager Settlements;
    public readonly WaterSurfaceManager Water;
    public readonly ItemDatabaseManager Items;
    public readonly PlayerManager Players;
    public readonly ItemObject Prefab;

    public HostWorld()
    {
        Weather = new GameObject("WeatherSystem").AddComponent<WeatherSystem>();
        Weather.Object = Weather.gameObject;
        Weather.HasStateAuthority = true;
        Weather._initDone = true;
        Weather.forecast = new WeatherForecast();

        // Cells of 10 round a core in cell (0, 0): the border spans -20 to 30 on x and z.
        Structure core = new GameObject("SettlementCore").AddComponent<Structure>();
        core.transform.position = new Vector3(5f, Ground, 5f);
        Settlements = new GameObject("SettlementManager").AddComponent<SettlementManager>();
        Settlements.worldSettlement = new Settlement { borderRadius = 3, core = core };
        // A lake over the settlement's north-east quarter.
        Water = new GameObject("WaterSurfaceManager").AddComponent<WaterSurfaceManager>();
        Water.waterAreas.Add(new Rect(10f, 10f, 20f, 20f));
        TerrainSampler.loadedArea = new Rect(-100f, -100f, 200f, 200f);
        TerrainSampler.groundHeight = Ground;

        var prefab = new GameObject(ItemName);
        prefab.transform.position = new Vector3(0f, -1000f, 0f);
        Prefab = prefab.AddComponent<ItemObject>();
        Prefab.geometry = new GameObject("EyeOfOdin_Geometry");
        Prefab.geometry.transform.SetParent(prefab.transform, false);
        Items = new GameObject("ItemDatabaseManager").AddComponent<ItemDatabaseManager>();
        Items.Database = new ItemInfoDatabase();
        Items.Database.items.Add(new ItemInfo { name = ItemName, spawnObject = prefab });

        Players = new GameObject("PlayerManager").AddComponent<PlayerManager>();
        Character player = new GameObject("Player").AddComponent<Character>();
        player.transform.position = new Vector3(0f, Ground, 0f);
        Players.LocalPlayer = new Player { playerCharacter = player };
    }

    /// <summary>A rain storm with thunder appears in the weather's running conditions.</summary>
    public WeatherSystem.ProgressingWeatherConditionState StartStorm()
    {
        var state = new WeatherSystem.ProgressingWeatherConditionState
        {
            config = new RainStormConfig { thunders = new[] { "thunder" } },
            weight = 1f,
        };
        Weather._weatherConditionStates!.Add(state);
        return state;
    }

    public IEnumerable<ItemObject> DroppedItems() => UnityEngine.Object.FindObjectsOfType<ItemObject>().Where(item => item != Prefab);

    /// <summary>Visible clones of the item's model: full size while falling, shrunk as shatter pieces.</summary>
    public (int Falling, int Shards) VisualRain()
    {
        GameObject? root = GameObject.Find("AskaBloodRain_VisualRain");
        int falling = 0, shards = 0;
        for (int i = 0; root != null && i < root.transform.childCount; i++)
        {
            Transform piece = root.transform.GetChild(i);
            if (!piece.gameObject.activeSelf) continue;
            if (piece.localScale.x >= Prefab.geometry!.transform.localScale.x) falling++;
            else shards++;
        }
        return (falling, shards);
    }
}
