/*
 * Reads membership from the FactionImmaculate event and acts on it in three places: Join at the
 * oath, a load hook in solo sessions, and a Harmony prefix that keeps the locked flags unrecorded
 * for as long as the player is a member.
 */
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Quests;
using ImmaculateCovenant.Rally;
using ImmaculateCovenant.World;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmaculateCovenant
{
    // Membership of the Immaculate Covenant: joining clears the other camps' visit flags,
    // completes Looking to the Future and teaches Possessed.
    internal static class Membership
    {
        public const int Possessed = 8200190;
        public const string EnmerkarVisited = "Cm_v5-h2zUexTtxQUJNNFg";
        public const string ImmaculateItems = "vyd636V_RE-RqTzBdB3vYg";
        public const int LookingToTheFuture = 7011002;

        public static bool IsMember => CovenantEvents.Has(CovenantEvents.FactionImmaculate);
        /// <summary>
        /// Open until either outcome is recorded, so the gift can be given or refused only once.
        /// </summary>
        public static bool GiftsOpen => !CovenantEvents.Has("altalix.immcov.fi.gift") && !CovenantEvents.Has("altalix.immcov.fi.refused");

        // Completes Looking to the Future on every load of a solo session.
        public static void Init()
        {
            Plugin.OnWorldLoaded("Looking to the Future", CompleteLookingToTheFuture);
        }

        // Idempotent.
        public static void CompleteLookingToTheFuture()
        {
            if (!IsMember) return;
            CharacterQuestKnowledge? knowledge =
                CharacterManager.Instance?.GetWorldHostCharacter()?.Inventory?.QuestKnowledge;
            // The quest is only completed, never granted. A host who never learned it is left
            // alone, as is a session without a host character.
            if (knowledge == null || !knowledge.IsItemLearned(LookingToTheFuture)) return;
            QuestProgress? progress =
                (knowledge.GetItemFromItemID(LookingToTheFuture) as Quest)?.GetComponent<QuestProgress>();
            if (progress == null || progress.IsCompleted) return;

            progress.SetIsCompleted(true);
            Plugin.Log.LogMessage("[Covenant] 'Looking to the Future' completed (faction commitment)");
        }

        // Called once, when the player chooses the Immaculate.
        public static void Join(Character? player)
        {
            foreach (string uid in Locked) CovenantEvents.Remove(uid);
            // This does nothing unless the faction event is already present, so the quest
            // completes here only when that event was added before Join; otherwise the next solo
            // load completes it.
            CompleteLookingToTheFuture();

            // A player who already knows Possessed is not given it twice.
            if (player != null && !player.Inventory.SkillKnowledge.IsItemLearned(Possessed))
            {
                player.Inventory.ReceiveSkillReward(Possessed);
                Plugin.Log.LogMessage($"[Covenant] {nameof(Possessed)} taught with the oath");
            }
        }

        public static readonly HashSet<string> Locked = new HashSet<string>(
            CovenantEvents.OtherCampsVisited.Concat(new[] { EnmerkarVisited, ImmaculateItems }));

        // A member records none of the locked flags
        [HarmonyPatch(typeof(QuestEventManager), nameof(QuestEventManager.AddEvent),
            new System.Type[] { typeof(string), typeof(int), typeof(bool) })]
        private static class BlockLockedFlags
        {
            private static bool Prefix(string _eventUID, ref bool __result)
            {
                // A null or unlisted uid, or a player who is not a member, falls through to the
                // game's own AddEvent.
                if (_eventUID == null || !Locked.Contains(_eventUID) || !IsMember) return true;
                // Skipping the original and reporting false tells the caller that nothing was
                // added.
                __result = false;
                return false;
            }
        }
    }
}
