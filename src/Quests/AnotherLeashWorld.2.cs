using ImmaculateCovenant.World;
using SideLoader;
using System.Collections;
using UnityEngine;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// The Kevin encounter's world side: leaving Dead Roots with enough clues makes him wait in
    /// the next scene, where he is spawned in front of the player and talks.
    /// </summary>
    internal static class AnotherLeashWorld
    {
        // Dead Roots' scene name only.
        public const string DeadRoots = "Hallowed_Dungeon7";
        /// <summary>
        /// Used both as the spawned character's name and as the dialogue speaker.
        /// </summary>
        public const string KevinName = "Nervous Man";

        static void Log(string s) { Plugin.Log.LogMessage("[Q2] " + s); }

        public static void Register()
        {
            Doors.OnPass("Q2: leaving Dead Roots", LeavingDeadRoots);
            KevinTemplate.ApplyTemplate();
            Plugin.OnWorldLoaded("Q2 world", OnLoaded);
        }

        public static bool KevinCanAppear =>
            AnotherLeashQuest.Active && !AnotherLeashQuest.KevinMet && AnotherLeashQuest.Clues >= 3;

        static void OnLoaded()
        {
            // Any Hallowed scene hands the Purifier over.
            var scene = SceneManagerHelper.ActiveSceneName;
            // Ordinal prefix match, so every scene whose name starts with Hallowed counts, Dead
            // Roots included.
            if (scene.StartsWith("Hallowed", System.StringComparison.Ordinal))
                AnotherLeashQuest.HandOverToPurifier();

            // The flag is cleared on the first load outside Dead Roots even if he cannot appear,
            // so each exit gives one chance.
            if (KevinWaiting && scene != DeadRoots)
            {
                KevinWaiting = false;
                if (KevinCanAppear)
                {
                    new GameObject("ImmCov_KevinEncounter").AddComponent<KevinEncounter>();
                }
            }
        }

        /// <summary>
        /// Static and never saved: it is lost if the game restarts between leaving and loading.
        /// </summary>
        internal static bool KevinWaiting;

        static void LeavingDeadRoots(InteractionSwitchArea door)
        {
            // The door hook fires for any door, so only exits from Dead Roots itself count.
            if (SceneManagerHelper.ActiveSceneName != DeadRoots) return;
            // This checks the same conditions as OnLoaded, so state that changes in between is
            // checked again there.
            if (!KevinCanAppear) return;
            KevinWaiting = true;
            Log($"leaving Dead Roots with {AnotherLeashQuest.Clues} clues: Kevin waits outside");
        }

        // --- The man ---------------------------------------------------------
        // No faction and an empty Targetable list: nobody here seeks him.
        static readonly SL_Character KevinTemplate = new SL_Character
        {
            UID = "altalix.immcov.kevin", Name = KevinName,
            SaveType = CharSaveType.Scene,
            Faction = Character.Factions.NONE, TargetableFactions = new Character.Factions[0],
            CharacterVisualsData = new SL_Character.VisualData { Gender = Character.Gender.Male, HairStyleIndex = 9 },
            Chest_ID = 3000081, Boots_ID = 3000083,
            Health = 100,
            StartSheathed = true,
        };

        internal class KevinEncounter : MonoBehaviour
        {
            public static Character Kevin { get; private set; }
            float since;
            bool talked;

            IEnumerator Start()
            {
                var player = CharacterManager.Instance.GetFirstLocalCharacter();
                if (player == null) { Destroy(gameObject); yield break; }
                // Four metres ahead of the player, facing back at them.
                var rot = Quaternion.LookRotation(-player.transform.forward);
                var spot = Companion.FiCompanion.FootLevel(null,
                    player.transform.position + player.transform.forward * 4f);
                Kevin = KevinTemplate.Spawn(spot, rot.eulerAngles);
                Log($"Kevin spawned: {Kevin != null} at {spot}");
                if (Kevin == null) { Destroy(gameObject); yield break; }
                // Real time, so the wait before he speaks ignores the time scale.
                yield return new WaitForSecondsRealtime(1.5f);
                talked = Companion.CompanionTalk.PlayFrom(Kevin, KevinName, AnotherLeashDialogue.Kevin());
                since = Time.time;
            }

            void Update()
            {
                if (Kevin == null || !talked) return;
                var player = CharacterManager.Instance.GetFirstLocalCharacter();
                // While any dialogue is open, the idle timer restarts, so he never vanishes
                // mid-conversation.
                if (player != null && player.CharacterUI != null && player.CharacterUI.IsDialogueInProgress)
                { since = Time.time; return; }
                // He goes once the player is over 25 m away or 60 s pass with no dialogue open.
                if (player == null || Vector3.Distance(player.transform.position, Kevin.transform.position) > 25f
                    // He offered what he came to offer; a minute of standing around is enough.
                    || Time.time - since > 60f) Destroy(gameObject);
            }

            void OnDestroy()
            {
                // The spawned character lives only as long as the encounter and is removed with
                // it.
                if (Kevin != null) UnityEngine.Object.Destroy(Kevin.gameObject);
                Kevin = null;
            }
        }
    }
}
