using System;
using System.Linq;

namespace ImmaculateCovenant.Camp;

/// <summary>
/// A place an errand points at: an area, optionally the spawn points that mark it,
/// and optionally a localization key for its name.
/// </summary>
internal sealed class Dungeon
{
    public readonly int Area;
    public readonly int[] Spawns;
    public readonly string LocKey;

    public Dungeon(int area, params int[] spawns) : this(null, area, spawns) { }

    public Dungeon(string locKey, int area, params int[] spawns)
    {
        LocKey = locKey;
        Area = area;
        // An empty spawn list is kept as null, so Matches accepts any spawn in the area and Name
        // falls back to spawn 0.
        Spawns = spawns.Length == 0 ? null : spawns;
    }

    public string Name => LocKey != null
        ? LocalizationManager.Instance.GetLoc(LocKey)
        : AreaManager.Instance.GetAreaName((AreaManager.AreaEnum)Area, Spawns?[0] ?? 0);

    /// <summary>
    /// With spawns given, only those spawns count; e.g. (650, 6, 7, 12) matches spawns 6, 7 and 12
    /// of area 650.
    /// </summary>
    public bool Matches(int area, int spawn) =>
        area == Area && (Spawns == null || Spawns.Contains(spawn));

    public override string ToString() =>
        Spawns == null ? $"area {Area}" : $"area {Area} spawn {string.Join("/", Spawns)}";
}
