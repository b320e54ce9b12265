/*
 * Finds the drop item and the settlement's drop spot on first use and hands out drop positions.
 * Ready does both lookups together and only once. TryPick asks the DropSpot for a landing and
 * reports success. DropAt spawns one item at the pick's spawn point. Ready must have succeeded
 * before DropAt, because DropAt dereferences the cached item without a check.
 */
using SandSailorStudio.Inventory;
using SSSGame;
using UnityEngine;
using static AskaBloodRain.Plugin;

namespace AskaBloodRain;

// Blood Rain's drop source.
internal sealed class BloodDropper
{
    internal const string ItemName = "Item_Magic_EyeOfOdin";
    internal const float FallHeight = 60f;

    private ItemInfo? _item;
    private DropSpot? _spot;
    /// <summary>
    /// Set before the lookups run, so a world where any lookup failed is never searched again and
    /// logs its error only once.
    /// </summary>
    private bool _lookedUp;

    internal ItemInfo? Item => _item;
    internal DropSpot? Spot => _spot;

    // Find the item and the settlement together, once. In a world without one, log it and give
    // it up: nothing drops in that world.
    internal bool Ready()
    {
        if (_lookedUp)
            return _item != null && _spot != null;
        _lookedUp = true;
        ItemDatabaseManager? manager = Object.FindObjectOfType<ItemDatabaseManager>();
        ItemInfoDatabase? db = manager != null ? manager.Database : null;
        _item = db != null ? db.GetItemInfo(ItemName) : null;
        SettlementManager? settlements = Object.FindObjectOfType<SettlementManager>();
        WaterSurfaceManager? water = Object.FindObjectOfType<WaterSurfaceManager>();
        if (settlements != null && water != null)
            _spot = new DropSpot(settlements, water);
        if (_item != null && _spot != null)
            return true;
        Log.LogError($"Blood Rain drops nothing in this world: item '{ItemName}' found={_item != null}, "
            + $"SettlementManager found={settlements != null}, WaterSurfaceManager found={water != null}.");
        return false;
    }

    internal bool TryPick(Vector3 player, out DropSpot.Pick pick)
    {
        pick = default;
        if (!Ready())
            return false;
        // The skip reason is dropped; a false result only means no landing this strike.
        if (_spot!.TryPick(FallHeight, player, out pick, out _))
            return true;
        return false;
    }

    internal void DropAt(DropSpot.Pick pick)
    {
        Vector3 spawn = pick.Spawn;
        // One item, upright, at unit scale, in the lightning spawn context; the arguments are
        // fields because the call takes them by reference.
        _item!.SpawnObject(ref _lightning, ref _one, ref spawn, ref _identity, ref _unitScale, null, _sync);
    }

    private static ItemObjectSpawnContext _lightning = ItemObjectSpawnContext.Lightning;
    private static int _one = 1;
    private static Quaternion _identity = Quaternion.identity;
    private static Vector3 _unitScale = Vector3.one;
    private const bool _sync = false;
}
