using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ImmaculateCovenant.World
{
    /// One patch on Character.Die, the same way Doors is for door handlers: death rules run
    /// before the game's handler and can spare the character, death observers run after it,
    /// and both are contained with the failing one's name in the log.
    internal static class Deaths
    {
        /// <summary>
        /// Sorted by Order on every add; rules with equal Order have no fixed relative order.
        /// </summary>
        private static readonly List<(int Order, string Name, Func<Character, bool> Spares)> rules =
            new List<(int, string, Func<Character, bool>)>();
        private static readonly List<(string Name, Action<Character> Died)> observers =
            new List<(string, Action<Character>)>();

        public static void Spare(int order, string name, Func<Character, bool> spares)
        {
            rules.Add((order, name, spares));
            rules.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        public static void OnDeath(string name, Action<Character> died)
        {
            observers.Add((name, died));
        }

        [HarmonyPatch(typeof(Character), "Die")]
        private static class Patch
        {
            private static bool Prefix(Character __instance, out bool __state)
            {
                // __state carries from Prefix to Postfix whether a rule spared the character, so
                // observers never see a death that did not happen.
                __state = false;
                foreach ((int Order, string Name, Func<Character, bool> Spares) rule in rules)
                {
                    bool spared = false;
                    // A rule that throws leaves spared false, so the death goes ahead.
                    Plugin.Guard($"death rule '{rule.Name}'", () => spared = rule.Spares(__instance));
                    if (spared)
                    {
                        __state = true;
                        // The first rule that spares the character stops the rest and skips the
                        // game's Die.
                        return false;
                    }
                }

                return true;
            }

            private static void Postfix(Character __instance, bool __state)
            {
                // Observers run only when the character actually ended up dead, and so not when
                // Die ran but left it alive.
                if (__state || __instance == null || !__instance.IsDead)
                    return;
                foreach ((string Name, Action<Character> Died) observer in observers)
                {
                    Plugin.Guard($"death observer '{observer.Name}'", () => observer.Died(__instance));
                }
            }
        }
    }
}
