/*
 * Entry point. Awake registers the mod's events and dialogues, hooks SideLoader's load callbacks,
 * binds config and finally applies every Harmony patch in the assembly. Quest journals and custom
 * items are built once SideLoader's packs are ready, and quests are refreshed on each return to
 * gameplay after a load. Solo decides whether world content runs. Guard wraps callbacks so that
 * one that throws is logged by name instead of stopping the rest.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ImmaculateCovenant.Camp;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Debug;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Quests;
using ImmaculateCovenant.Rally;
using ImmaculateCovenant.World;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Altalix.ImmaculateCovenant";
        public const string NAME = "Immaculate Covenant";
        public const string VERSION = "0.4.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private static readonly JournalQuest[] Quests = new JournalQuest[]
        {
            RecruitmentQuest.Journal,
            TwoHeartsQuest.Journal,
            AnotherLeashQuest.Journal,
            GatheringQuest.Journal,
            CampQuests.ErrandsQuest.Journal
        };

        /// <summary>
        /// Static, so the co-op notice is shown at most once per game run, not once per load.
        /// </summary>
        private static bool toldCoop;

        /// Force coop behaviour in a solo session, for testing
        internal static bool ForceCoop;

        private void Awake()
        {
            // Log is set first because Guard and the registrations below write to it.
            Log = Logger;
            Instance = this;
            // Runs before any of the SideLoader callbacks below can fire.
            CovenantEvents.Register();

            // Built once SideLoader's packs are loaded.
            SL.OnPacksLoaded += () => Guard("build quests", () =>
            {
                foreach (JournalQuest quest in Quests) quest.Build();
            });
            SL.OnPacksLoaded += () => Guard("build items", () =>
            {
                TwoHeartsBonuses.Build();
                Lexicons.BuildCorruptedLexicon();
                AnotherLeashSkills.Build();
                QuietingRune.Build();
            });
            // Runs after every load, so the journals follow whatever events the loaded save holds.
            SL.OnGameplayResumedAfterLoading += () => Guard("refresh quests", () =>
            {
                foreach (JournalQuest quest in Quests) quest.Refresh();
            });

            SL.OnGameplayResumedAfterLoading += () => Guard("co-op notice", TellCoop);

            CampDialogues.Register();
            SelfTest.Init();
            CampTest.Init();
            CampProbe.Init();
            // Config.Bind returns the value stored in the config file when there is one, and the
            // default given here otherwise.
            CompanionKeeper.HoldDistance = Config.Bind("Companion", "HoldDistance", 3f,
                "The Immaculate stays put while his place beside you is closer than this (metres).");
            CompanionKeeper.PushGap = Config.Bind("Companion", "PushGap", 0.1f,
                "Walking into the Immaculate pushes him aside when the gap between your bodies is below this (metres).");
            ButcherSpar.MaxLessons = Config.Bind("Rally", "ButcherMaxLessons", -1,
                "The most lessons the rallied Butcher can learn from the matches he loses (+4% health, +3 impact resistance, +3% damage each). -1: no limit.");
            Membership.Init();
            FiCompanion.Init();
            TwoHeartsWorld.Register();
            AnotherLeashWorld.Register();
            RallyWorld.Register();
            RallyCamp.Register();
            CampWalk.Register();
            CampNets.Register();
            CompanionTest.Init();
            SceneDump.Init();
            TemplateDump.Init();
            ItemDump.Init();
            LootCensus.Init();
            Q1Test.Init();
            Q2Test.Init();
            RallyTest.Init();
            Rally5Test.Init();
            RoamTest.Init();
            CampQuestTest.Init();
            PerfCheck.Init();
            PerfScenario.Init();

            // Applies every HarmonyPatch class in this assembly, including Membership's
            // locked-flag block and the Doors and Deaths hooks.
            new Harmony(GUID).PatchAll();
            Log.LogMessage($"{NAME} {VERSION} loaded.");
        }

        /// True when no other player shares the session and coop is not forced.
        internal static bool Solo
        {
            get
            {
                // With ForceCoop set, or when this client is in the room but not its master, the
                // session counts as co-op even if nothing else is checked.
                if (ForceCoop || PhotonNetwork.isNonMasterClientInRoom) return false;
                if (PhotonNetwork.room != null && PhotonNetwork.room.PlayerCount > 1) return false;
                // Without a character manager the session counts as solo. Two player characters on
                // one machine make it co-op.
                return CharacterManager.Instance == null || CharacterManager.Instance.PlayerCharacters.Count <= 1;
            }
        }

        /// Runs the action after every load, in a solo session only.
        internal static void OnWorldLoaded(string what, Action action) =>
            SL.OnGameplayResumedAfterLoading += () =>
            {
                // Solo is checked at each load, not at registration, so once a session turns co-op
                // the action is skipped from then on.
                if (Solo) Guard(what, action);
            };

        private static void TellCoop()
        {
            if (Solo || toldCoop) return;
            toldCoop = true;
            Log.LogMessage("co-op detected: the Covenant's world content stays off (solo mod)");
            CharacterManager.Instance?.GetFirstLocalCharacter()?.CharacterUI
                ?.ShowInfoNotification("Immaculate Covenant is a solo mod: its quests and characters stay away in co-op.");
        }

        /// Runs an action and logs what it throws
        internal static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The exception is logged with its label and swallowed; the caller sees no
                // failure.
                Log.LogError($"{what} failed: {ex}");
            }
        }
    }
}
