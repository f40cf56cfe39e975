using System.Collections;
using HarmonyLib;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.World;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// Another Leash's world side: Kevin, who waits outside Dead Roots for a
    /// player leaving it with clues, and the Purifier handed over in the
    /// Hallowed scenes.
    /// </summary>
    internal static class AnotherLeashWorld
    {
        /// <summary>
        /// Scene name compared exactly in OnLoaded and at the door.
        /// </summary>
        public const string DeadRoots = "Hallowed_Dungeon7";
        public const string KevinName = "Nervous Man";

        /// <summary>
        /// Armed from the door's pass, consumed when the next scene loads.
        /// </summary>
        internal static bool KevinWaiting;

        static void Log(string s)
        {
            Plugin.Log.LogMessage("[Q2] " + s);
        }

        public static void Register()
        {
            Doors.OnPass("Q2: leaving Dead Roots", LeavingDeadRoots);
            KevinTemplate.ApplyTemplate();
            Plugin.OnWorldLoaded("Q2 world", OnLoaded);
        }

        // ----- Kevin's encounter ---------------------------------------------

        /// <summary>
        /// Kevin appears once, while the quest is on, with at least three clues.
        /// </summary>
        public static bool KevinCanAppear
        {
            get
            {
                // Requiring Active keeps him from appearing before the quest is on, or after it is
                // finished.
                return AnotherLeashQuest.Active &&
                    !AnotherLeashQuest.KevinMet &&
                    AnotherLeashQuest.Clues >= 3;
            }
        }

        static readonly SL_Character KevinTemplate = new SL_Character
        {
            UID = "altalix.immcov.kevin",
            Name = KevinName,
            SaveType = CharSaveType.Temporary,
            Faction = Character.Factions.NONE,
            TargetableFactions = new Character.Factions[0],
            CharacterVisualsData = new SL_Character.VisualData
            {
                Gender = Character.Gender.Male,
                HairStyleIndex = 9
            },
            Chest_ID = 3000081, Boots_ID = 3000083,
            Health = 100f,
            StartSheathed = true
        };

        // Spawns Kevin a few metres ahead of the player, and removes him when the
        // player walks away or stays idle too long after talking.
        internal class KevinEncounter : MonoBehaviour
        {
            float since;
            bool talked;
            public static Character Kevin { get; private set; }

            IEnumerator Start()
            {
                Character p = CharacterManager.Instance.GetFirstLocalCharacter();
                if (p == null)
                {
                    Destroy(gameObject);
                    yield break;
                }
                // Four metres ahead of the player, snapped to the ground, turned to face the
                // player.
                Vector3 ground = Companion.FiCompanion.FootLevel(null, p.transform.position + p.transform.forward * 4f);
                Kevin = KevinTemplate.Spawn(ground, Quaternion.LookRotation(-p.transform.forward).eulerAngles);
                Log("Kevin spawned: " + (Kevin != null) + " at " + ground);
                if (Kevin == null)
                {
                    Destroy(gameObject);
                    yield break;
                }
                // Let him settle before his lines go up with him.
                yield return new WaitForSecondsRealtime(1.5f);
                // When false, Update never runs its removal checks.
                talked = CompanionTalk.PlayFrom(Kevin, KevinName,
                    AnotherLeashDialogue.Kevin());
                // The idle minute starts once the dialogue starts.
                since = Time.time;
            }

            void Update()
            {
                // Walking away or a minute without dialogue removes him.
                if (Kevin == null || !talked)
                {
                    return;
                }
                Character p = CharacterManager.Instance.GetFirstLocalCharacter();
                // While dialogue is open the timer keeps resetting, so the minute counts from when
                // it ends.
                if (p != null && p.CharacterUI != null && p.CharacterUI.IsDialogueInProgress)
                {
                    since = Time.time;
                    return;
                }
                // 25 metres away, or 60 seconds without dialogue.
                if (p == null ||
                    Vector3.Distance(p.transform.position, Kevin.transform.position) > 25f ||
                    Time.time - since > 60f)
                {
                    Destroy(gameObject);
                }
            }

            /// <summary>
            /// Destroying the encounter also removes Kevin and clears the static reference.
            /// </summary>
            void OnDestroy()
            {
                if (Kevin != null)
                {
                    Destroy(Kevin.gameObject);
                }
                Kevin = null;
            }
        }

        static void OnLoaded()
        {
            string name = SceneManagerHelper.ActiveSceneName;
            // Every Hallowed scene load tries the handover; HandOverToPurifier does nothing once
            // it no longer applies.
            if (name.StartsWith("Hallowed", System.StringComparison.Ordinal))
            {
                AnotherLeashQuest.HandOverToPurifier();
            }
            // Q2's own encounter: once per departure, gone again if the player
            // walks away (KevinEncounter).
            if (KevinWaiting && name != DeadRoots)
            {
                // Cleared on the first load outside Dead Roots, even when he can no longer appear.
                KevinWaiting = false;
                if (KevinCanAppear)
                {
                    new GameObject("ImmCov_KevinEncounter")
                        .AddComponent<KevinEncounter>();
                }
            }
        }

        // Leaving Dead Roots: catches the quest up, and arms Kevin if he can appear.
        static void LeavingDeadRoots(InteractionSwitchArea door)
        {
            // The door hook fires for doors in any scene; only exits from Dead Roots count.
            if (SceneManagerHelper.ActiveSceneName != DeadRoots)
            {
                return;
            }
            // Catch up first: KevinCanAppear needs Active, so this same exit can arm Kevin.
            AnotherLeashQuest.CatchUp();
            if (KevinCanAppear)
            {
                KevinWaiting = true;
                Log("leaving Dead Roots with " + AnotherLeashQuest.Clues +
                    " clues: Kevin waits outside");
            }
        }

    }
}
