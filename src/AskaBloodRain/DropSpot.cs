/*
 * Picks the landing point of a drop inside the player settlement's border. Gather rebuilds the
 * border cell list and copies each cell's rectangle into flat bound arrays. CellAt tests points
 * against those arrays. TryPick gathers first, tries a point near the player when they stand
 * inside the border, then falls back to random points in random cells. TryPoint samples the
 * terrain and water and builds the Pick. Every pick reads cells from the latest Gather, so
 * TryPickNear and PlayerInside are only meaningful after one.
 */
using SandSailorStudio.TerrainTools;
using SSSGame;
using Settlement = SSSGame.Settlement;
using SettlementCellNode = SSSGame.Settlement.SettlementCellNode;
using UnityEngine;

namespace AskaBloodRain;

// Picks where a drop lands: a spot inside the player settlement's border, with the water check
// so a drop does not land in a lake.
internal sealed class DropSpot
{
    internal const string NoSettlement = "no player settlement";
    internal const string NoCell = "no cell inside the border";
    internal const string NoDrySpot = "no dry spot in any attempt";

    // A position with no ground readable under it (not streamed in) spawns this far above the
    // settlement core.
    internal const float UnloadedClearance = 100f;
    // A drop for a player inside the border lands within this distance of them.
    internal const float NearRadius = 25f;
    /// <summary>
    /// Tries per search: a search that fails this many times gives up for that strike.
    /// </summary>
    private const int Attempts = 8;

    private readonly SettlementManager _settlements;
    private readonly WaterSurfaceManager _water;
    /// <summary>
    /// Number of valid entries in the bound arrays; the arrays only grow, so they can be longer
    /// than this.
    /// </summary>
    private int _count;
    private Structure? _core;
    private Il2CppSystem.Collections.Generic.List<SettlementCellNode> _cells = new();
    /// <summary>
    /// Cell rectangles keep x and y from the Rect, stored here as world x and z.
    /// </summary>
    private float[] _minX = new float[0], _minZ = new float[0];
    private float[] _maxX = new float[0], _maxZ = new float[0];

    internal DropSpot(SettlementManager settlements, WaterSurfaceManager water)
    {
        _settlements = settlements;
        _water = water;
    }

    internal SSSGame.Settlement? Settlement => _settlements.worldSettlement;

    internal bool TryGetCore(out Structure core)
    {
        Settlement? settlement = Settlement;
        core = settlement != null ? settlement.GetSettlementCore() : null!;
        return core != null;
    }

    internal bool HasCells => _count > 0;

    internal readonly struct Pick
    {
        internal Pick(Vector3 ground, Vector3 spawn, bool groundLoaded, bool near)
        {
            Ground = ground;
            Spawn = spawn;
            GroundLoaded = groundLoaded;
            Near = near;
        }

        internal Vector3 Ground { get; }
        internal Vector3 Spawn { get; }
        internal bool GroundLoaded { get; }
        internal bool Near { get; }
        /// <summary>
        /// Names which branch of TryPoint made the pick.
        /// </summary>
        internal string Route => GroundLoaded ? "loaded" : "unloaded";
    }

    internal bool Gather(out string? skipReason)
    {
        // Cleared first so a failed gather leaves no stale cells for CellAt or TryPick.
        _cells.Clear();
        _count = 0;
        if (!TryGetCore(out _core))
        {
            skipReason = NoSettlement;
            return false;
        }
        Settlement settlement = Settlement!;
        // Appends the cells at each border distance from 0 to borderRadius minus 1 into the same
        // list; a radius of 0 gathers nothing and gives NoCell.
        for (int distance = 0; distance < settlement.borderRadius; distance++)
            settlement.GetBorderCellsAtDistance(distance, ref _cells, float.NegativeInfinity, true);
        int n = _cells.Count;
        // Grown to the largest count seen and never shrunk, so repeated gathers reuse the arrays.
        if (_minX.Length < n)
        {
            _minX = new float[n];
            _minZ = new float[n];
            _maxX = new float[n];
            _maxZ = new float[n];
        }
        for (int i = 0; i < n; i++)
        {
            Rect area = _cells[i]._cellArea;
            _minX[i] = area.xMin;
            _minZ[i] = area.yMin;
            _maxX[i] = area.xMax;
            _maxZ[i] = area.yMax;
        }
        _count = n;
        if (_cells.Count == 0)
        {
            skipReason = NoCell;
            return false;
        }
        skipReason = null;
        return true;
    }

    // One pass over the cell bounds gathered last.
    internal bool PlayerInside(Vector3 player) => CellAt(player) >= 0;

    // With the player inside the border a drop lands near them; otherwise it lands anywhere
    // inside the border, on dry ground.
    internal bool TryPick(float fallHeight, Vector3 player, out Pick pick, out string? skipReason)
    {
        pick = default;
        if (!Gather(out skipReason))
            return false;
        if (PlayerInside(player) && TryNear(fallHeight, player, trace: true, out pick))
            return true;
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            // Every cell has the same chance regardless of size, and the point is uniform within
            // that cell; Range with ints excludes the upper bound.
            Rect area = _cells[UnityEngine.Random.Range(0, _cells.Count)]._cellArea;
            var point = new Vector3(
                area.x + UnityEngine.Random.value * area.width,
                0f,
                area.y + UnityEngine.Random.value * area.height);
            // A point over water is rejected and uses up one attempt.
            if (TryPoint(point, fallHeight, near: false, out pick, out _))
                return true;
        }
        pick = default;
        skipReason = NoDrySpot;
        return false;
    }

    // A drop within NearRadius of the player, on dry land inside the border, once a settlement
    // core has been found.
    internal bool TryPickNear(float fallHeight, Vector3 player, out Pick pick)
    {
        pick = default;
        // _core is set only by Gather, so this fails until a gather has found a settlement core.
        return _core != null && TryNear(fallHeight, player, trace: false, out pick);
    }

    private bool TryNear(float fallHeight, Vector3 player, bool trace, out Pick pick)
    {
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            // A uniform point in a disc of radius 25 around the player, e.g. offset (10, -7) from
            // player (100, y, 50) gives (110, 0, 43).
            Vector2 r = UnityEngine.Random.insideUnitCircle * NearRadius;
            var point = new Vector3(player.x + r.x, 0f, player.z + r.y);
            // Points outside every border cell still use up an attempt.
            if (CellAt(point) < 0)
                continue;
            if (TryPoint(point, fallHeight, near: true, out pick, out _))
                return true;
        }
        pick = default;
        return false;
    }

    // Index of a cell containing the point, or -1.
    private int CellAt(Vector3 point)
    {
        // Bounds are half-open, so a point on the shared edge of two cells belongs to the one
        // whose minimum it sits on; the first matching cell wins.
        for (int i = 0; i < _count; i++)
            if (point.x >= _minX[i] && point.x < _maxX[i]
                && point.z >= _minZ[i] && point.z < _maxZ[i])
                return i;
        return -1;
    }

    // Ground height and water at a point; where the terrain is not loaded, the drop spawns high
    // above the settlement core instead.
    private bool TryPoint(Vector3 point, float fallHeight, bool near, out Pick pick, out bool water)
    {
        float height = 0f;
        bool hit = TerrainSampler.TrySampleHeight(ref point, ref height);
        water = false;
        if (hit)
        {
            point.y = height;
            // Water is checked at the ground point: with height 12 and fallHeight 60 the ground is
            // y 12 and the spawn y 72.
            water = _water.IsUnderwater(point.x, point.z, 0f);
            pick = new Pick(point, point + Vector3.up * fallHeight, true, near);
        }
        else
        {
            // Unloaded ground: both Ground and Spawn sit 100 above the core, water stays false, so
            // this branch always succeeds.
            point.y = _core!.transform.position.y + UnloadedClearance;
            pick = new Pick(point, point, false, near);
        }
        return !water;
    }
}
