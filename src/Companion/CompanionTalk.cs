using System;
using NodeCanvas.DialogueTrees;
using UnityEngine;

namespace ImmaculateCovenant.Companion {
    /// <summary>
    /// The chosen one can be spoken to. The game's own merchant rig is borrowed whole:
    /// its interaction, its localised name, its menu.
    /// Two trees run on it. The menu before the mission; the mission's scripted lines,
    /// played over that same face.
    /// </summary>
    internal static class CompanionTalk {
        public const string RigTemplate = "editor/templates/TrainerTemplate";
        public const string ActorKey = "name_unpc_immaculate_01";

        static DialogueTreeController scripted;

        static void Log(string s) => Plugin.Log.LogMessage("[Talk] " + s);

        /// <summary>
        /// The companion's face. Its own interaction and name from a copy of
        /// <see cref="RigTemplate"/>; its own dialogue tree for each purpose.
        /// </summary>
        public static DialogueTreeController Attach(Character npc, DialogueTreeExt menu) {
            // No interaction on the scripted rig. Two speaking at once is the bug this avoids.
            var interactive = Rig(npc.transform, "ImmCov_TalkRig", interactive: true);
            if (interactive != null) {
                menu.blackboard = interactive.blackboard;
                interactive.graph = menu;
            }
            // The scripted rig is always a fresh copy; a second Attach on the same character adds
            // another rather than reusing the first.
            scripted = Rig(npc.transform, "ImmCov_ScriptRig", interactive: false);
            return interactive;
        }

        /// <summary>
        /// A talking rig for another NPC: his own menu in his own blackboard. A rig
        /// already put on him is reused.
        /// </summary>
        public static DialogueTreeController AttachTo(Character npc, DialogueTreeExt menu, string actorKey) {
            // Found by name, so a rig left by an earlier call is reused and a second call does not
            // stack a second talking rig.
            var talkRig = npc.transform.Find("ImmCov_TalkRig");
            // A reused rig keeps the actor key it was first built with; actorKey only applies when
            // a new rig is made.
            var interactive = talkRig != null ? talkRig.GetComponentInChildren<DialogueTreeController>(true)
                : Rig(npc.transform, "ImmCov_TalkRig", interactive: true, actorKey);
            if (interactive != null) {
                menu.blackboard = interactive.blackboard;
                interactive.graph = menu;
            }
            return interactive;
        }

        /// <summary>
        /// Returns null when the template cannot be loaded or holds no controller; every caller has
        /// to cope with null.
        /// </summary>
        static DialogueTreeController Rig(Transform parent, string name, bool interactive, string actorKey = ActorKey) {
            var template = Resources.Load<GameObject>(RigTemplate);
            if (template == null) {
                Log("'" + RigTemplate + "' not found: the Immaculate cannot be spoken to.");
                return null;
            }
            // Parented without keeping world position, then zeroed locally, so the rig sits on the
            // character and moves with him.
            var rig = UnityEngine.Object.Instantiate(template, parent, false);
            rig.name = name;
            rig.transform.localPosition = Vector3.zero;
            // Removing the interaction parts means the player cannot open this rig; it only speaks
            // when Start drives it.
            if (!interactive) {
                // One speaker at a time: this companion only says what we say for him.
                foreach (var interaction in rig.GetComponentsInChildren<NPCInteraction>(true))
                    UnityEngine.Object.DestroyImmediate(interaction);
                foreach (var activator in rig.GetComponentsInChildren<InteractionActivator>(true))
                    UnityEngine.Object.DestroyImmediate(activator);
                foreach (var trigger in rig.GetComponentsInChildren<InteractionTriggerBase>(true))
                    UnityEngine.Object.DestroyImmediate(trigger);
            }
            // The localisation key and the shown name are both set, so the rig speaks under
            // actorKey rather than the template's name.
            var localize = rig.GetComponentInChildren<DialogueActorLocalize>(true);
            if (localize != null)
                localize.LocKey = actorKey; // the Immaculate's, not the merchant's
            // SetName takes the text resolved at this moment, so the name is looked up once, when
            // the rig is built.
            rig.GetComponentInChildren<DialogueActor>(true)?.SetName(LocalizationManager.Instance.GetLoc(actorKey));
            var controller = rig.GetComponentInChildren<DialogueTreeController>(true);
            if (controller == null) Log(name + ": no DialogueTreeController in the rig.");
            return controller;
        }

        /// <summary>His own given lines: the scripted rig's blackboard, spoken by him.</summary>
        public static bool Play(DialogueTreeExt tree) => Start(scripted, tree);

        /// <summary>A line spoken by this NPC, carrying that NPC's own actor name.</summary>
        public static bool PlayFrom(Character host, string actorKey, DialogueTreeExt tree) {
            if (host == null) return false;
            var scriptRig = host.transform.Find("ImmCov_ScriptRig");
            // Reuses this NPC's scripted rig if present; otherwise builds one carrying the given
            // actorKey.
            return Start(scriptRig != null ? scriptRig.GetComponentInChildren<DialogueTreeController>(true)
                : Rig(host.transform, "ImmCov_ScriptRig", interactive: false, actorKey), tree);
        }

        static bool Start(DialogueTreeController ctrl, DialogueTreeExt tree) {
            var player = CharacterManager.Instance?.GetFirstLocalCharacter();
            // Without a local player's dialogue panel there is nothing to show the lines on; the
            // tree is not assigned in that case.
            if (ctrl == null || player == null || player.CharacterUI == null || player.CharacterUI.DialoguePanel == null) {
                Log($"cannot play '{tree?.name}': rig={ctrl != null}, player={player != null}");
                return false;
            }
            // The tree takes the rig's blackboard before becoming its graph, so its variables
            // resolve against this rig.
            tree.blackboard = ctrl.blackboard;
            ctrl.graph = tree;
            // Started through the local player's dialogue panel; only the first local character
            // hears it.
            player.CharacterUI.DialoguePanel.RequestStartDialogue(ctrl, null, false);
            Log($"playing '{tree.name}'");
            return true;
        }
    }
}
