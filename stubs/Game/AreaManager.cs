// Stand-in for the game: the areas (index = region * 100 + place; x00 the town, x01 the open world, x50 the small dungeons) and their scenes; not the real library.
using System.Collections.Generic;

public class Area
{
    public int ID;
    public string SceneName;
    public string DefaultName;
    public bool IsTownOrCity;
}

public class AreaManager
{
    public enum AreaEnum
    {
        CierzoVillage = 100, Chersonese = 101, ChersoneseDungeonsSmall = 150, HallowedMarsh = 201,
    }

    public static AreaManager Instance { get; } = new AreaManager();

    public readonly List<Area> Areas = new List<Area>();

    AreaManager()
    {
        // region, its name, the scene prefix of its dungeons, town, town scene, open-world scene
        var regions = new[]
        {
            (1, "Chersonese", "Chersonese", "Cierzo", "CierzoNewTerrain", "ChersoneseNewTerrain"),
            (2, "Hallowed Marsh", "Hallowed", "Monsoon", "Monsoon", "HallowedMarshNewTerrain"),
            (3, "Abrassar", "Abrassar", "Levant", "Levant", "Abrassar"),
            (4, "Antique Plateau", "AntiqueField", "Harmattan", "Harmattan", "AntiqueField"),
            (5, "Enmerkar Forest", "Emercar", "Berg", "Berg", "Emercar"),
            (6, "Caldera", "Caldera", "New Sirocco", "NewSirocco", "Caldera"),
        };
        foreach (var (r, region, prefix, town, townScene, outside) in regions)
        {
            Add(r * 100, townScene, town, true);
            Add(r * 100 + 1, outside, region, false);
            for (int d = 1; d <= 12; d++) Add(r * 100 + 1 + d, prefix + "_Dungeon" + d, region + " Dungeon " + d, false);
            Add(r * 100 + 50, prefix + "DungeonsSmall", region + " Small Dungeon", false);
        }
        Areas.Find(a => a.ID == 105).SceneName = "Chersonese_Dungeon4_CommonPath";
        Add(115, "Chersonese_Dungeon4_HolyMission", "Chersonese Dungeon 4, Holy Mission path", false);
    }

    void Add(int id, string scene, string name, bool town) => Areas.Add(new Area { ID = id, SceneName = scene, DefaultName = name, IsTownOrCity = town });

    public Area GetArea(AreaEnum _area) => Areas.Find(a => a.ID == (int)_area);

    /// -1 for a scene that is no area.
    public int GetAreaIndexFromSceneName(string _sceneName) => Areas.Find(a => a.SceneName == _sceneName)?.ID ?? -1;

    public bool GetIsAreaTownOrCity(Area _area) => _area != null && _area.IsTownOrCity;

    /// The small-dungeon scenes hold one dungeon per spawn point, so their name carries the spawn.
    public string GetAreaName(AreaEnum _area, int _spawnPoint)
    {
        var a = GetArea(_area);
        if (a == null) return _area.ToString();
        return a.ID % 100 == 50 ? a.DefaultName + " " + _spawnPoint : a.DefaultName;
    }
}
