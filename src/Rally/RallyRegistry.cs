/*
 * Lists every rally candidate with its scene, UID, kind and home camp, and looks candidates up by
 * scene, id or character. It registers the five quest events each candidate's state is read from,
 * plus the Butcher's lessons counter.
 */
using System.Collections.Generic;
using System.Linq;
using SideLoader.Managers;

namespace ImmaculateCovenant.Rally;

/// <summary>
/// The kind decides a candidate's dialogue and winning argument.
/// </summary>
internal enum RallyKind
{
	/// <summary>Already willing: rallies on the opening line, and teaches the Quieting Rune.</summary>
	Willing,
	/// <summary>Found in a camp.</summary>
	Controlled,
	/// <summary>Found alone; his winning argument is drawn at random.</summary>
	Wild,
	/// <summary>Won over by the Training argument only; the Elatt line makes him refuse rather
	/// than rage.</summary>
	Butcher,
}

/// <summary>
/// The rally candidates, by scene and UID, and the quest events that record their fate.
/// </summary>
internal static class RallyRegistry
{
	/// <summary>
	/// A stackable event whose stack counts the sparring matches the Butcher lost.
	/// </summary>
	public const string ButcherLessons = "altalix.immcov.rally.butcher.lessons";

	public static IEnumerable<RallyCandidate> InScene(string scene)
		=> All.Where(c => c.Scene == scene);

	/// <summary>
	/// Returns null when no candidate has this id.
	/// </summary>
	public static RallyCandidate? Get(string id) => All.FirstOrDefault(c => c.Id == id);

	/// <summary>Found by UID, and only in the active scene.</summary>
	public static RallyCandidate? OfCharacter(Character? ch)
	{
		if (ch == null) return null;
		// A UID alone is not unique here: three Wild entries share one UID in different scenes, so
		// the active scene picks the right one.
		return All.FirstOrDefault(c => (UID)c.Uid == ch.UID && c.Scene == SceneManagerHelper.ActiveSceneName);
	}

	/// <summary>
	/// For example, HallowedMarsh has three candidates, so this returns 0 to 3 for it.
	/// </summary>
	public static int RalliedIn(string camp) => All.Count(c => c.HomeCamp == camp && c.Rallied);

	/// <summary>
	/// With the ten candidates in All, this creates 51 events: five each plus ButcherLessons.
	/// </summary>
	public static void RegisterEvents()
	{
		foreach (var c in All)
		{
			Create(c.RalliedEvent, $"Rally_{c.Id}", $"{c.Epithet} joined the Covenant");
			Create(c.HostileEvent, $"Rally_{c.Id}_Hostile", $"{c.Epithet}: struck by the player, never peaceful again");
			Create(c.RefusedEvent, $"Rally_{c.Id}_Refused", $"{c.Epithet}: refused for good (wrong argument)");
			// The key event must be stackable, since its stack holds the drawn argument (1 or 2).
			Create(c.KeyEvent, $"Rally_{c.Id}_Key", $"{c.Epithet}: winning argument drawn (1 Kin, 2 Training)", stackable: true);
			Create(c.KilledEvent, $"Rally_{c.Id}_Killed", $"{c.Epithet}: killed");
		}
		Create(ButcherLessons, "Rally_Butcher_Lessons",
			"Sparring matches the Butcher lost (he grows stronger)", stackable: true);
	}

	private static void Create(string uid, string name, string desc, bool stackable = false)
	{
		CustomQuests.CreateQuestEvent(uid, false, stackable, true, "IC_Rally", name, desc);
	}

	/// <summary>
	/// Ids must be unique, because every event id is built from the Id. ForceActive is set only on
	/// the runed candidate and the Butcher.
	/// </summary>
	public static readonly RallyCandidate[] All =
	[
		new() { Id = "jager.marsh", Scene = "HallowedDungeonsSmall", Uid = "hauSskFJIE20K4cgOt24ng", Kind = RallyKind.Controlled,
			HomeCamp = "HallowedMarsh", Epithet = "Immaculate of the Marsh Pack", DeathEvent = "tt1zE5uBKkKqGuX3dq3Y-A" },
		new() { Id = "jager.deadroots", Scene = "Hallowed_Dungeon7", Uid = "qvZ55MM-h02bNaaWS2EczA", Kind = RallyKind.Controlled,
			HomeCamp = "HallowedMarsh", Epithet = "Immaculate of the Dead Roots", DeathEvent = "7pfmwlCTw0um8aMX_GBJSQ" },

		new() { Id = "runed", Scene = "AntiqueFieldDungeonsSmall", Uid = "Wys5vscAcEqR4Xwta_E0vQ",
			Kind = RallyKind.Willing, HomeCamp = "AntiqueField", Epithet = "Runed Immaculate",
			ActorKey = "name_unpc_runedimmaculate_01", ForceActive = true, Build = "Sword" },

		new() { Id = "butcher", Scene = "AntiqueFieldDungeonsSmall", Uid = "mqWvHBbvxkWUhdJNOHp1yw",
			Kind = RallyKind.Butcher, HomeCamp = "AntiqueField",
			Epithet = "The Butcher of Men", ActorKey = "name_unpc_butcherofmen_01", ForceActive = true },

		new() { Id = "wild.cabal", Scene = "Emercar", Uid = "aFWh8-z5GkOACRBL9njk6w", Kind = RallyKind.Wild,
			HomeCamp = "Enmerkar", Epithet = "Immaculate of the Wind Temple" },
		new() { Id = "wild.enmerkar", Scene = "Emercar", Uid = "KWx6GkbL1Uib6lCpxuoYog", Kind = RallyKind.Wild,
			HomeCamp = "Enmerkar", Epithet = "Immaculate of the Forest Roads", Roaming = true },
		new() { Id = "wild.chersonese", Scene = "ChersoneseNewTerrain", Uid = "UNA7OILbj0umhDN1GNHVig", Kind = RallyKind.Wild,
			HomeCamp = "Chersonese", Epithet = "Immaculate of the Salt Wind", Roaming = true },
		new() { Id = "wild.abrassar", Scene = "Abrassar", Uid = "KWx6GkbL1Uib6lCpxuoYog", Kind = RallyKind.Wild,
			HomeCamp = "Abrassar", Epithet = "Immaculate of the Dunes", Roaming = true },
		new() { Id = "wild.marsh", Scene = "HallowedMarshNewTerrain", Uid = "KWx6GkbL1Uib6lCpxuoYog", Kind = RallyKind.Wild,
			HomeCamp = "HallowedMarsh", Epithet = "Immaculate of the Black Water", Roaming = true },

		new() { Id = "wild.plateau", Scene = "AntiqueField_Dungeon2", Uid = "Fo6BpM5bXUiWesVztLo2pw",
			Kind = RallyKind.Wild, HomeCamp = "AntiqueField", Epithet = "Immaculate of the Sunken Halls",
			Build = "Sword" },
	];
}
