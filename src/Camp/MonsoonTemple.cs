/*
 * Harmony prefix on InteractionWarp.OnActivate that stops the warp named by Door, but only for a
 * member playing solo while the active scene is Monsoon; every other warp, player or scene gets
 * the game's own activation.
 */
using HarmonyLib;
using ImmaculateCovenant.Companion;

namespace ImmaculateCovenant.Camp
{
    /// <summary>
    ///   Keeps camp members playing alone out of the temple in Monsoon: the warp is cancelled and a
    ///   Holy Mission guard turns them away.
    /// </summary>
    internal static class MonsoonTemple
    {
        public const string Door = "Warp_Monsoon_Temple";
        public const string Refusal = "A Holy Mission guard bars the door: \"Not you. The Scourge clings to you like smoke.\"";

        internal static int Refused;

        [HarmonyPatch(typeof(InteractionWarp), "OnActivate")]
        private static class Closed
        {
            /// <summary>
            /// Harmony skips the original OnActivate only when this returns false, so each early
            /// true return leaves that case untouched.
            /// </summary>
            private static bool Prefix(InteractionWarp __instance)
            {
                if (__instance.WarpName != Door)
                    return true;

                if (!Membership.IsMember || !Plugin.Solo)
                    return true;

                if (SceneManagerHelper.ActiveSceneName != "Monsoon")
                    return true;

                __instance.InterruptActivation();
                // LastCharacter may be unset, so the refusal notice falls back to the first local
                // player.
                var who = __instance.LastCharacter ?? CharacterManager.Instance.GetFirstLocalCharacter();
                if ((object)who != null)
                    who.CharacterUI?.ShowInfoNotification(Refusal);

                Refused++;
                Plugin.Log.LogMessage("[Camp] Elatt's temple refused to a member");
                return false;
            }
        }
    }
}
