using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NodeCanvas.Tasks.Actions;
using ImmaculateCovenant.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Rally;

/// <summary>
/// World side of rallying: finds the candidates in the scene, keeps them switched on or hides
/// them once rallied, and turns a peaceful one hostile when the player strikes him.
/// </summary>
internal static class RallyWorld
{
	/// <summary>
	/// Characters this mod switched on, which KeepForcedOn protects from graph actions switching
	/// them off.
	/// </summary>
	private static readonly HashSet<Character> ForcedOn = [];
	private static readonly Dictionary<string, Character?> found = [];

	internal static void Log(string s) => Plugin.Log.LogMessage($"[Rally] {s}");

	public static void Register()
	{
		// A candidate killed is gone for good; camp NPCs and sparring fighters are skipped.
		Deaths.OnDeath("rally: a candidate killed is gone for good", Killed);
		ButcherSpar.Register();
		Plugin.OnWorldLoaded("rally world", OnLoaded);
	}

	private static void OnLoaded()
	{
		var scene = SceneManagerHelper.ActiveSceneName;
		// The cache and the scan marker are per scene; clearing them lets the new scene be scanned
		// once.
		found.Clear();
		scanned = null;
		// No director at all for non-members or scenes without candidates.
		if (!Membership.IsMember || !RallyRegistry.InScene(scene).Any()) return;
		new GameObject("ImmCov_RallyDirector").AddComponent<Director>();
	}

	/// <summary>A roaming candidate's squad goes back to the reserve; anyone else, or a roaming
	/// one without a squad, is simply hidden.</summary>
	public static void Leave(RallyCandidate c, Character npc)
	{
		if (c.Roaming)
		{
			var squad = npc.GetComponent<AISquadMember>()?.AISquad;
			var mgr = AISquadManager.Instance;
			var keeper = npc.GetComponent<RallyKeeper>();
			// The quiet ends before the squad leaves, whether or not the squad is found.
			if (keeper != null) keeper.EndQuiet("rallied");
			if (squad != null && mgr != null)
			{
				// Out of the in-play list first, so the squad manager can use it again.
				mgr.m_specialSquadInPlay.Remove(squad);
				squad.SetSquadActive(false, true);
				mgr.SyncSquadInfo(squad);
				Log($"{c.Id}: squad '{squad.name}' back to the reserve");
				return;
			}
		}
		npc.gameObject.SetActive(false);
	}

	/// <summary>The scene last scanned for candidates: each scene is scanned once.</summary>
	private static string? scanned;

	/// <summary>UID first, skipping camp NPCs and the Butcher's sparring partners; a miss scans
	/// the scene once.</summary>
	public static Character? Find(RallyCandidate c)
	{
		// A cached character is reused only while its UID still matches the candidate.
		if (found.TryGetValue(c.Id, out var cached) && cached != null && cached.UID == (UID)c.Uid) return cached;

		var fromUid = CharacterManager.Instance.GetCharacter(c.Uid);
		if (fromUid == null || RallyCamp.IsCampNpc(fromUid) || ButcherSpar.IsFighter(fromUid)) fromUid = null;

		var active = SceneManagerHelper.ActiveSceneName;
		// Only one full scan per scene: a later miss returns null instead of scanning again.
		var scan = fromUid == null && scanned != active;
		if (scan) scanned = active;

		var ch = scan ? Scan(c) : fromUid;
		if (ch != null) found[c.Id] = ch;
		return ch;
	}

	/// <summary>Every Character in the scene, hidden ones included.</summary>
	private static Character? Scan(RallyCandidate c)
	{
		var scene = SceneManager.GetActiveScene();
		var here = new HashSet<string>(RallyRegistry.InScene(SceneManagerHelper.ActiveSceneName).Select(x => x.Uid));
		// FindObjectsOfTypeAll also returns inactive objects and assets, hence the scene check.
		foreach (var ch in Resources.FindObjectsOfTypeAll<Character>())
			if (ch != null && ch.gameObject.scene == scene && here.Contains((string)ch.UID)
				&& !RallyCamp.IsCampNpc(ch) && !ButcherSpar.IsFighter(ch))
				foreach (var candidate in RallyRegistry.InScene(SceneManagerHelper.ActiveSceneName).Where(x => (UID)x.Uid == ch.UID))
					found[candidate.Id] = ch;
		found.TryGetValue(c.Id, out var match);
		return match;
	}

	private static void Killed(Character ch)
	{
		if (RallyCamp.IsCampNpc(ch) || ButcherSpar.IsFighter(ch)) return;
		var c = RallyRegistry.OfCharacter(ch);
		// A rallied candidate's death is not recorded as a kill, and a kill is recorded only once.
		if (c != null && !c.Rallied && !CovenantEvents.Has(c.KilledEvent))
		{
			CovenantEvents.Add(c.KilledEvent);
			Log($"{c.Id} killed: gone for good");
		}
	}

	private class Director : MonoBehaviour
	{
		private float next;

		private void Update()
		{
			if (Time.time < next) return;
			// Tending runs every two seconds, not every frame.
			next = Time.time + 2.0f;
			foreach (var c in RallyRegistry.InScene(SceneManagerHelper.ActiveSceneName))
				Plugin.Guard($"rally director {c.Id}", () => Tend(c));
		}

		private static void Tend(RallyCandidate c)
		{
			var ch = Find(c);
			if (ch == null) return;

			if (c.Kind == RallyKind.Butcher && Membership.IsMember && (c.Wanted || c.Rallied))
				ButcherSpar.ClearLair(ch);

			// A rallied non-roaming one is hidden and no longer forced on; roaming ones leave
			// through Leave.
			if (c.Rallied && !c.Roaming)
			{
				ForcedOn.Remove(ch);
				if (ch.gameObject.activeSelf)
				{
					ch.gameObject.SetActive(false);
					Log($"{c.Id} rallied: no longer here");
				}
				return;
			}

			if (c.ForceActive && c.Wanted)
			{
				// A dead one is never switched back on.
				if (!ch.gameObject.activeInHierarchy && !ch.IsDead)
				{
					// Switch him on, and every hidden parent with him.
					ForcedOn.Add(ch);
					// A child stays inactive in hierarchy while any parent is inactive, so every
					// parent up the chain is switched on.
					for (var t = ch.transform; t != null; t = t.parent)
						if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
					Log($"{c.Id} switched on at {ch.transform.position}");
				}
			}
			else if (!c.Wanted)
			{
				ForcedOn.Remove(ch);
			}

			if (!ch.gameObject.activeInHierarchy || ch.IsDead) return;
			if (c.Build == "Sword" && c.Kind == RallyKind.Willing)
				RunedLook.Apply(ch);

			if (c.Kind == RallyKind.Butcher && c.Wanted && ch.GetComponent<ButcherTrial>() == null)
				ch.gameObject.AddComponent<ButcherTrial>().Init(c, ch);

			// Only one keeper per character, and only while peaceful.
			if (ch.GetComponent<RallyKeeper>() != null || !c.Peaceful) return;
			ch.gameObject.AddComponent<RallyKeeper>().Init(c, ch);
		}
	}

	/// <summary>Keeps a forced-on candidate on: a graph action that would switch off him or one
	/// of his parents is ended instead.</summary>
	[HarmonyPatch(typeof(SetActiveGameObject), "OnExecute")]
	private static class KeepForcedOn
	{
		private static bool Prefix(SetActiveGameObject __instance)
		{
			var go = __instance.Target?.value;
			// Only switch-off actions are of interest; switch-on actions run as normal.
			if (go == null || __instance.IsActive == null || __instance.IsActive.value) return true;
			if (ForcedOn.Count == 0) return true;

			// Destroyed characters compare equal to null in Unity and are dropped first.
			ForcedOn.RemoveWhere(ch => ch == null);
			// IsChildOf is true for the object itself too, so a direct switch-off is caught as
			// well.
			if (!ForcedOn.Any(ch => ch.transform.IsChildOf(go.transform))) return true;

			// The action is ended so the graph moves on instead of hanging.
			__instance.EndAction();
			return false;
		}
	}

	/// <summary>Struck BY THE PLAYER turns a peaceful candidate hostile for good. Scoped to the
	/// player only — a fight between NPCs is their business.</summary>
	[HarmonyPatch(typeof(Character), "OnReceiveHit")]
	private static class StruckByThePlayer
	{
		private static void Prefix(Character __instance, Character _dealerChar)
		{
			// Only a hit dealt by a player-owned character counts.
			if (_dealerChar == null || _dealerChar.OwnerPlayerSys == null) return;
			var keeper = __instance.GetComponent<RallyKeeper>();
			if (keeper == null || !keeper.Peaceful) return;

			// Struck while quieted: the quiet ends.
			if (keeper.Quieted)
			{
				keeper.EndQuiet("struck by the player");
				return;
			}
			keeper.TurnHostile(_dealerChar);
		}
	}
}
