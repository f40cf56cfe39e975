/*
 * Runs the companion checks across scene loads: each time SideLoader reports gameplay resumed,
 * OnLoaded picks a step from the scene name and the static flags, and starts Run on the plugin's
 * coroutine host. Step 1 records a quest-event flag and travels to First. Step 2 runs the
 * behaviour checks in First while KeepPlayerStanding heals the player, then downs him and travels
 * to Second. Step 3 checks in Second that he was left behind and Q1 failed. The static fields
 * carry state from one scene to the next, and Check counts failures for End's summary.
 */
using System;
using System.Collections;
using System.Linq;
using ImmaculateCovenant.Companion;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug;

// Game-side check of the companion, driven by a launch flag so it can run
// unattended, e.g.
//   client.exe -batchMode -standalone -fullscreen 0 -no_appshell -nographics \
//       -scene 01.2-Characters_PetriaLobby --immcov-companiontest
// Each check prints OK or FAIL, and the last line counts the failures.
internal static class CompanionTest
{
	/// <summary>
	/// Step 2 runs in First; step 3 runs in Second.
	/// </summary>
	private const string First = "ChersoneseNewTerrain";
	private const string Second = "ChersoneseDungeonsSmall";
	// Bandages, used for the rescue check.
	private const int Bandages = 4400010;

	/// <summary>
	/// Static state outlives scene loads. step is also read by KeepPlayerStanding, which stops once
	/// step is no longer 2.
	/// </summary>
	private static int step;
	private static bool travelled;
	private static bool firstDone;
	/// <summary>
	/// Set in step 1 and compared in step 2, after he has fallen, to show the fall left the flag as
	/// it was.
	/// </summary>
	private static bool deadBefore;
	private static int failures;

	public static void Init()
	{
		if (!Environment.GetCommandLineArgs().Contains("--immcov-companiontest"))
			return;
		// Set before the first load event is handled, since OnLoaded only runs after this point.
		FiCompanion.ForceActive = true;
		SL.OnGameplayResumedAfterLoading += OnLoaded;
	}

	private static void Log(string s) => Plugin.Log.LogMessage("immcov-companiontest: " + s);

	private static void Check(bool ok, string what)
	{
		if (!ok)
			failures++;
		Log((ok ? "OK   " : "FAIL ") + what);
	}

	/// <summary>
	/// The branch order matters. The first visit to First gives step 2 even if the game started
	/// there. Second counts only after First was done. Any other scene gives step 1, but only once.
	/// Every later load is ignored, so a load can't start a second run.
	/// </summary>
	private static void OnLoaded()
	{
		string here = SceneManagerHelper.ActiveSceneName;
		if (here == First && !firstDone)
		{
			firstDone = true;
			step = 2;
		}
		else if (here == Second && firstDone)
			step = 3;
		else if (!travelled)
		{
			travelled = true;
			step = 1;
		}
		else
			return;
		Plugin.Instance.StartCoroutine(Run(step, here));
	}

	private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();
	private static Character Fi => FiCompanion.Current;
	private static float Distance
		=> Vector3.Distance(Player.transform.position, Fi.transform.position);

	/// <summary>
	/// s is passed in rather than read from step, so each coroutine keeps the step it was started
	/// for.
	/// </summary>
	private static IEnumerator Run(int s, string scene)
	{
		// Step 1 waits 8 s after the load and the others wait 2 s.
		yield return new WaitForSecondsRealtime(s == 1 ? 8f : 2f);
		Log($"step {s} in {scene}");

		if (s == 1)
		{
			// The event id is checked before anything can change it, to get a baseline.
			deadBefore = CovenantEvents.Has("MTRMDD0o0UGhfrQ4-pRNYw");
			Log($"SideQuests_ImmaculateDead before: {deadBefore}");
			Travel(First);
			yield break;
		}

		if (s == 2)
		{
			yield return new WaitForSecondsRealtime(3f);
			// Without a companion, no later check can run, so End reports what has failed so far.
			if (!Spawned(scene))
			{
				End();
				yield break;
			}
			// A watcher keeps the player alive while he is tested.
			Plugin.Instance.StartCoroutine(KeepPlayerStanding());
			Log($"distance {Distance:0.0} m, health {Fi.Stats.CurrentHealth:0}/" +
				$"{Fi.Stats.ActiveMaxHealth:0}, targets [{string.Join(",", Fi.TargetingSystem.TargetableFactions ?? new Character.Factions[0])}]");
			// This count only goes to the log and never into a check.
			int hostiles = CharacterManager.Instance.Characters.Values
				.Count(c => c != null && c.Alive && c != Fi && !c.IsLocalPlayer
					&& Vector3.Distance(c.transform.position, Fi.transform.position) < 60f 
					&& Fi.TargetingSystem.TargetableFactions != null
					&& Fi.TargetingSystem.IsTargetable(c));
			Log($"{hostiles} character(s) he would fight within 60 m");

			// Moving the player must bring him back in close within 10 s.
			MovePlayer(Player.transform.position + Player.transform.forward * 15f);
			yield return new WaitForSecondsRealtime(10f);
			Check(Distance < 7f,
				$"follows: {Distance:0.0} m from the player 10 s after a 15 m move");

			MovePlayer(Player.transform.position + Player.transform.forward * 60f);
			yield return new WaitForSecondsRealtime(3f);
			Check(Distance < 10f, $"catches up: {Distance:0.0} m after a 60 m move");

			// Where he appeared relative to the player when spawned.
			Vector3 ahead = FiCompanion.LastSpawnLocal;
			// The offset is read in the player's frame: 0.3 to 2.5 m ahead on z, and less than 1.5
			// m to either side.
			Check(ahead.z > 0.3f && ahead.z < 2.5f && Mathf.Abs(ahead.x) < 1.5f,
				$"appeared in front of the player: local {ahead}");

			// A small step of the player must not make him move.
			yield return new WaitForSecondsRealtime(4f);
			Vector3 rest = Fi.transform.position;
			MovePlayer(Player.transform.position + Player.transform.right * 1.5f);
			yield return new WaitForSecondsRealtime(4f);
			Check(Vector3.Distance(rest, Fi.transform.position) < 0.6f,
				$"stays put after a 1.5 m step: moved {Vector3.Distance(rest, Fi.transform.position):0.00} m");

			// Turning on the spot must not count as following.
			rest = Fi.transform.position;
			// Subtracting forward from zero gives the reverse of forward, so the player turns 180°
			// in place.
			Player.Teleport(Player.transform.position, Quaternion.LookRotation(Vector3.zero - Player.transform.forward));
			yield return new WaitForSecondsRealtime(4f);
			Check(Vector3.Distance(rest, Fi.transform.position) < 0.6f,
				$"stays put when the player turns around: moved {Vector3.Distance(rest, Fi.transform.position):0.00} m");

			// Press-to-talk: the player's own interaction with him, opening the
			// dialogue in the game's own panel while he is alive.
			Vector3 dir = Fi.transform.position - Player.transform.position;
			// The height difference is dropped, so the player stands 1.6 m from him on the flat
			// and faces him level.
			dir.y = 0;
			Player.Teleport(FiCompanion.FootLevel(Player, Fi.transform.position - dir.normalized * 1.6f),
				Quaternion.LookRotation(dir.normalized));
			yield return new WaitForSecondsRealtime(1.5f);
			InteractionTriggerBase interactable = Player.Interactable;
			// The prompt counts as his only if the interaction trigger sits under his transform.
			bool hisPrompt
				= interactable != null && interactable.transform.IsChildOf(Fi.transform);
			Log($"talk: interactable '{(interactable != null ? interactable.name : "none")}' (his: {hisPrompt}), " +
				$"{Vector3.Distance(Player.transform.position, Fi.transform.position):0.0} m, " +
				$"NPC blocked: {NPCInteraction.IsNPCBlocked("name_unpc_immaculate_01")}");
			Check(hisPrompt, "his talk prompt is the player's current interaction");
			// Button down, one frame, then button up, the same as a key press.
			Player.OnInteractButtonDown();
			yield return null;
			Player.OnInteractButtonUp();
			yield return new WaitForSecondsRealtime(1.5f);
			// The result is taken here. The diagnostics and the two direct starts below only log,
			// so they can't turn this check into a pass.
			bool opened = Player.CharacterUI.IsDialogueInProgress;
			if (!opened && interactable != null)
			{
				// Deeper look at the chain we build, and a try of its last step.
				NPCInteraction npc
					= Fi.GetComponentsInChildren<NPCInteraction>(true).FirstOrDefault();
				DialogueStarter starter = npc?.NPCDialogue;
				var ctrl = starter?.DialogueController;
				Log($"talk chain: conditions valid {interactable.GetBasicConditionsValid(Player, false)}, " +
					$"manager '{interactable.CurrentTriggerManager?.name}', " +
					$"npc {npc != null} canActivate {npc?.CanBeActivated} extTree '{npc?.ExtTree?.name ?? "null"}', " +
					$"starter {starter != null} tree '{starter?.DialogueTree?.name ?? "null"}', controller '{ctrl?.name}' " +
					$"graph '{ctrl?.graph?.name ?? "null"}', actor key '{npc?.ActorLocKey}', " +
					$"in dialogue {Player.CharacterUI.IsDialogueInProgress}");
				var trigger = interactable.CurrentTriggerManager as InteractionActivator;
				var basic = trigger?.BasicInteraction as InteractionBase;
				Log($"talk gate: has basic {trigger?.HasBasicInteraction}, locked {trigger?.m_basicIsLocked}, " +
					$"basic '{basic?.GetType().Name}' on '{basic?.name}' " +
					$"(is our npc {basic == (object)npc}), canActivate {basic?.CanBeActivated}, busy {basic?.IsBusy}, " +
					$"delay {basic?.ActivationDelay}, canDoBasic {trigger?.CanDoBasic}");
				Log($"talk: after the key, graph running {ctrl?.graph?.isRunning}, " +
					$"player dialogue interaction '{(Player.m_dialogueInteraction != null ? Player.m_dialogueInteraction.name : "none")}'");
				interactable.TryActivateBasicAction(Player);
				yield return new WaitForSecondsRealtime(1.5f);
				Log($"talk: direct activation -> dialogue {Player.CharacterUI.IsDialogueInProgress}, graph running {ctrl?.graph?.isRunning}");
				Player.CharacterUI.DialoguePanel.RequestStartDialogue(ctrl);
				yield return new WaitForSecondsRealtime(1.5f);
				Log($"talk: panel start -> dialogue {Player.CharacterUI.IsDialogueInProgress}, graph running {ctrl?.graph?.isRunning}, " +
					$"panel displayed {Player.CharacterUI.DialoguePanel.IsDisplayed}");
			}
			Check(opened, "pressing the interaction key opens his dialogue");
			Player.CharacterUI.DialoguePanel.Hide();
			yield return new WaitForSecondsRealtime(1f);

			// Walking into him must push him aside.
			Vector3 post = Fi.transform.position;
			Vector3 fromHim = Player.transform.position - Fi.transform.position;
			// The player steps back 2.5 m along the line from him to the player, so the walk below
			// heads straight at him.
			MovePlayer(post + fromHim.normalized * 2.5f);
			yield return new WaitForSecondsRealtime(1f);
			Vector3 before = Fi.transform.position;
			// Walk at him for two seconds and watch how close the bodies get.
			float closest = 99f;
			// Each frame the player moves toward him at 3 m/s on the flat. The closest horizontal
			// centre distance is logged with both controller radii.
			for (float t = 0; t < 2f; t += Time.deltaTime)
			{
				Vector3 push = Fi.transform.position - Player.transform.position;
				push.y = 0;
				closest = Mathf.Min(closest, push.magnitude);
				Player.CharacterController.Move(push.normalized * 3f * Time.deltaTime);
				yield return null;
			}
			Log($"push: radii player {Player.CharacterController.radius:0.00} / " +
				$"him {Fi.CharacterController.radius:0.00}, closest centre distance {closest:0.00} m");
			yield return new WaitForSecondsRealtime(2f);
			Check(Vector3.Distance(before, Fi.transform.position) > 1f,
				$"pushed aside: moved {Vector3.Distance(before, Fi.transform.position):0.0} m");

			// Out of combat he recovers on his own.
			Fi.Stats.SetHealth(Fi.Stats.ActiveMaxHealth * 0.3f);
			yield return new WaitForSecondsRealtime(8f);
			Check(Fi.Stats.CurrentHealth > Fi.Stats.ActiveMaxHealth * 0.35f,
				$"regenerates out of combat: {Fi.Stats.CurrentHealth / Fi.Stats.ActiveMaxHealth:P0} 8 s after 30 %");

			// And he fights against whatever was around.
			yield return Fight();

			// Going down: he stays down, and the death flag stays as it was.
			// A wallet refilled by the fight would save him at once.
			foreach (int id in CompanionKeeper.RescueItems)
				Player.Inventory.RemoveItem(id, Player.Inventory.ItemCount(id));
			Fi.Stats.SetHealth(0f);
			Fi.Die(Vector3.zero);
			yield return new WaitForSecondsRealtime(3f);
			Check(Fi.IsDead && FiCompanion.Downed,
				$"downed: alive={Fi.Alive}, Downed={FiCompanion.Downed}");
			Check(CovenantEvents.Has("MTRMDD0o0UGhfrQ4-pRNYw") == deadBefore,
				"SideQuests_ImmaculateDead unchanged by his fall");

			// Close, but with nothing to help: nothing may bring him back.
			MovePlayer(Fi.transform.position + Vector3.right * 1.2f);
			yield return new WaitForSecondsRealtime(5f);
			Check(Fi.IsDead, "no rescue without Bandages or a Life Potion");

			// Close, with Bandages in the wallet: one is used and he is up again.
			Player.Inventory.ReceiveItemReward(Bandages, 2);
			yield return new WaitForSecondsRealtime(8f);
			Check(!Fi.IsDead,
				$"rescued by the player: alive={Fi.Alive}, health {Fi.Stats.CurrentHealth / Fi.Stats.ActiveMaxHealth:P0}");
			Check(Player.Inventory.ItemCount(Bandages) == 1,
				$"one bandage used: {Player.Inventory.ItemCount(Bandages)} left");

			// With a short rescue window and the player away, he is lost for good.
			CompanionKeeper.RescueWindow = 4f;
			MovePlayer(Fi.transform.position + Vector3.forward * 10f);
			Fi.Stats.SetHealth(0f);
			Fi.Die(Vector3.zero);
			yield return new WaitForSecondsRealtime(7f);
			bool gone = Fi == null && CovenantEvents.Has("altalix.immcov.q1.failed");
			Check(gone,
				$"lost when not tended in time: companion {(Fi == null ? "gone" : "still here")}, " +
				$"Q1_Failed {CovenantEvents.Has("altalix.immcov.q1.failed")}");

			// The loss is undone for the checks that follow.
			CompanionKeeper.RescueWindow = 60f;
			CovenantEvents.Remove("altalix.immcov.q1.failed");
			FiCompanion.Spawn();
			yield return new WaitForSecondsRealtime(2f);
			Check(Fi != null, "a new companion after the failure was cleared");

			// Down again, then away to the second scene: left behind, the quest fails.
			foreach (int id in CompanionKeeper.RescueItems)
				Player.Inventory.RemoveItem(id, Player.Inventory.ItemCount(id));
			MovePlayer(Fi.transform.position + Vector3.forward * 10f);
			Fi.Stats.SetHealth(0f);
			Fi.Die(Vector3.zero);
			yield return new WaitForSecondsRealtime(2f);
			Log("down again before travelling: leaving him behind must fail Q1");
			Travel(Second);
		}
		else
		{
			yield return new WaitForSecondsRealtime(3f);
			// FindObjectsOfTypeAll also returns objects that are in no scene, such as prefabs. The
			// scene filter counts only keepers in a loaded scene.
			int liveFis = Resources.FindObjectsOfTypeAll<CompanionKeeper>()
				.Count(k => k.gameObject.scene.IsValid());
			Check(liveFis == 0 && CovenantEvents.Has("altalix.immcov.q1.failed"),
				$"left behind: {liveFis} companion(s) in {scene}, Q1_Failed " +
				CovenantEvents.Has("altalix.immcov.q1.failed"));
			End();
		}
	}

	// A fight against the nearest hostile that would also fight the player.
	private static IEnumerator Fight()
	{
		// The foe is the living character nearest the player that he can target and whose own
		// targeting accepts the Player faction.
		Character foe = CharacterManager.Instance.Characters.Values
			.Where(c => c != null && c.Alive && c != Fi && !c.IsLocalPlayer
				&& Fi.TargetingSystem.IsTargetable(c)
				&& c.TargetingSystem != null && c.TargetingSystem.IsTargetable(Character.Factions.Player))
			.OrderBy(c => Vector3.Distance(c.transform.position, Player.transform.position))
			.FirstOrDefault();
		if (foe == null)
		{
			Log("no hostile character in the scene: combat not checked");
			yield break;
		}
		float before = foe.Stats.CurrentHealth;
		// Health is recorded for every character he can target within 40 m of the foe, because the
		// damage check sums over all of them.
		var around = CharacterManager.Instance.Characters.Values
			.Where(c => c != null && c.Alive && c != Fi && !c.IsLocalPlayer
				&& Fi.TargetingSystem.IsTargetable(c)
				&& Vector3.Distance(c.transform.position, foe.transform.position) < 40f)
			.ToDictionary(c => c, c => c.Stats.CurrentHealth);
		Log($"fight: '{foe.Name}' ({foe.Faction}) {Vector3.Distance(foe.transform.position, Player.transform.position):0} m away, " +
			$"health {before:0}");

		// Behind it, with him beside the player.
		Vector3 fromFoe = foe.transform.position - foe.transform.forward * 8f;
		MovePlayer(fromFoe);
		Fi.Teleport(FiCompanion.FootLevel(Fi, fromFoe + Vector3.right * 2f), Fi.transform.rotation);
		Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth);
		// The player locks on to the foe.
		Player.TargetingSystem.SetLockingPoint(foe.LockingPoint);

		bool engaged = false;
		var keeper = CompanionKeeper.Of(Fi);
		// Hurt him, so any regeneration would show.
		Fi.Stats.SetHealth(Fi.Stats.ActiveMaxHealth * 0.6f);
		float healed = 0f;
		float seen = Fi.Stats.CurrentHealth;
		int fightingTicks = 0;
		// Up to 60 half-second ticks, about 30 s at most. The loop ends early if the foe dies or
		// is destroyed.
		for (int i = 0; i < 60 && foe != null && foe.Alive; i++)
		{
			yield return new WaitForSecondsRealtime(0.5f);
			var fiAi = Fi.CharacterControl as CharacterAI;
			if (fiAi != null && fiAi.CurrentAiState is AISCombat)
				engaged = true;
			if (keeper != null && keeper.Fighting)
			{
				fightingTicks++;
				// Health gained is only counted on ticks where the keeper reports fighting. seen
				// is refreshed on every tick, so gains between fights never build up.
				if (Fi.Stats.CurrentHealth > seen)
					healed += Fi.Stats.CurrentHealth - seen;
			}
			seen = Fi.Stats.CurrentHealth;
			// Logs every fourth tick, every 2 s, with t = i / 2.
			if (i % 4 == 0)
			{
				Log($"   t={i / 2f}s state {fiAi?.CurrentAiState?.name}, " +
					$"to foe {Vector3.Distance(Fi.transform.position, foe.transform.position):0.0} m, " +
					$"his lock '{Fi.TargetingSystem.LockedCharacter?.Name}', " +
					$"foe health {foe.Stats.CurrentHealth:0}, foe lock '{foe.TargetingSystem?.LockedCharacter?.Name}', " +
					$"foe state {(foe.CharacterControl as CharacterAI)?.CurrentAiState?.name}, " +
					$"weapon '{Fi.CurrentWeapon?.Name}', swings {CompanionHitProbe.Swings}, " +
					$"contacts {CompanionHitProbe.Contacts}, on characters {CompanionHitProbe.Hits}");
			}
			// Each tick the player moves 3 m to his right and is healed to full, so the player
			// stays close and out of danger.
			MovePlayer(Fi.transform.position + Vector3.right * 3f);
			Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth);
		}
		float after = foe == null ? 0f : foe.Stats.CurrentHealth;
		Check(engaged, $"enters combat against '{foe?.Name}'");
		// What a 1 % regeneration per half-second tick would have given.
		float allowed = Fi.Stats.ActiveMaxHealth * 0.01f * fightingTicks;
		Check(fightingTicks > 0 && healed < allowed * 0.2f,
			$"no companion regeneration while he fights: {healed:0} health regained " +
			$"over {fightingTicks / 2f:0.0} s of fighting (ours would give {allowed:0}; " +
			$"vanilla stat regen {Fi.Stats.HealthRegen:0.00}/s)");
		// The hurt is summed over every enemy around, not the target alone.
		float hurt = around.Sum(kv => kv.Key == null
			? 0f : kv.Value - (kv.Key.Alive ? kv.Key.Stats.CurrentHealth : 0f));
		Check(hurt > 0f,
			$"hurts the enemies: {hurt:0} health lost by {around.Count} enemy(ies) around (target {before:0} -> {after:0})");
		Fi.Stats.SetHealth(Fi.Stats.ActiveMaxHealth);
	}

	private static IEnumerator KeepPlayerStanding()
	{
		// This runs alongside Run and sets the player to full health every 0.25 s while step stays
		// 2.
		while (step == 2)
		{
			Character p = CharacterManager.Instance?.GetFirstLocalCharacter();
			if (p != null && p.Alive)
				p.Stats.SetHealth(p.Stats.ActiveMaxHealth);
			yield return new WaitForSecondsRealtime(0.25f);
		}
	}

	private static bool Spawned(string scene)
	{
		Check(Fi != null, $"companion present in {scene}");
		return Fi != null;
	}

	/// <summary>
	/// The player is moved through FiCompanion.FootLevel and keeps the current rotation.
	/// </summary>
	private static void MovePlayer(Vector3 to)
	{
		Character p = Player;
		p.Teleport(FiCompanion.FootLevel(p, to), p.transform.rotation);
	}

	private static void Travel(string scene)
	{
		Log("travel to " + scene);
		NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f);
	}

	/// <summary>
	/// Prints "done" when no check failed, and the failure count otherwise.
	/// </summary>
	private static void End() => Log(failures == 0 ? "done" : $"FAILED ({failures} check(s))");
}
