/*
 * Lets other types hook door use without patching it themselves. Refuse adds a rule kept sorted by
 * its order number, OnPass adds an observer in registration order, and the prefix on
 * InteractionSwitchArea.OnActivate walks both lists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ImmaculateCovenant.World
{
    /// One patch on the game's door handler. Rules run first and observers after them, both
    /// before the game's handler and in declared order, and every callback is contained: one
    /// that throws is logged under its door's name and passes.
    internal static class Doors
    {
        private static readonly List<(int Order, string Name, Func<InteractionSwitchArea, bool> Refuses)> rules = new List<(int, string, Func<InteractionSwitchArea, bool>)>();
        private static readonly List<(string Name, Action<InteractionSwitchArea> Passes)> observers = new List<(string, Action<InteractionSwitchArea>)>();

        /// <summary>
        /// Sorts again after every add, so only the order number matters, not when a rule was
        /// registered; lower numbers are asked first.
        /// </summary>
        public static void Refuse(int order, string name, Func<InteractionSwitchArea, bool> refuses)
        {
            rules.Add((order, name, refuses));
            rules.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        public static void OnPass(string name, Action<InteractionSwitchArea> passes)
        {
            observers.Add((name, passes));
        }

        [HarmonyPatch(typeof(InteractionSwitchArea), "OnActivate")]
        private static class Patch
        {
            private static bool Prefix(InteractionSwitchArea __instance)
            {
                foreach ((int Order, string Name, Func<InteractionSwitchArea, bool> Refuses) rule in rules)
                {
                    bool refused = false;
                    // A rule that throws leaves refused false, so the door stays open.
                    Plugin.Guard($"door rule '{rule.Name}'", () => refused = rule.Refuses(__instance));
                    if (refused)
                    {
                        // Refusing interrupts the activation and returns false, so the game's
                        // handler, any later rule and all observers are skipped.
                        __instance.InterruptActivation();
                        Plugin.Log.LogMessage($"[Doors] door to {__instance.Area} refused by '{rule.Name}'");
                        return false;
                    }
                }

                foreach ((string Name, Action<InteractionSwitchArea> Passes) observer in observers)
                {
                    Plugin.Guard($"door observer '{observer.Name}'", () => observer.Passes(__instance));
                }

                // True lets the game's OnActivate run after the observers.
                return true;
            }
        }
    }
}
