using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Rally;
using ImmaculateCovenant.World;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.AI;

namespace ImmaculateCovenant.Camp
{
    /// <summary>
    /// A kin from the camp walks with the player to the place his errand names.
    ///
    /// He follows only within his home region and never into a town. Reaching the place finishes
    /// the walk, and he leaves; if the walk ends in his own camp he is put back at the fire.
    /// </summary>
    internal static class CampWalk
    {
        static void Log(string s) { Plugin.Log.LogMessage("[Walk] " + s); }

        /// <summary>
        /// Both the hidden template and each walking clone are named this plus the kin's id.
        /// </summary>
        public const string ObjectName = "ImmCov_Walker_";

        internal static Character Current { get; private set; }
        static GameObject holder, template;
        /// <summary>
        /// Id of the kin the template was copied from; Dismiss reads it after the walk itself has
        /// already been finished.
        /// </summary>
        static string templateOf;

        /// <summary>
        /// Shared with the CompanionKeeper on each clone; its Lose ends the walk as a failure.
        /// </summary>
        public static readonly CompanionState State = new CompanionState { Lose = Lose };

        public static void Register()
        {
            Doors.Refuse(20, "camp walk: this region only, no town", Refuses);
            Doors.OnPass("camp walk: the door taken", Passes);
            Plugin.OnWorldLoaded("camp walk", OnLoaded);
        }

        static int AreaOf(string scene) { return AreaManager.Instance.GetAreaIndexFromSceneName(scene); }

        /// <summary>
        /// Refused: unknown scenes (negative), every index that is a multiple of 100, the listed
        /// indexes, and any town or city.
        /// </summary>
        static bool OffLimits(int area)
        {
            if (area < 0 || area % 100 == 0 || area == 601
                || area == 115 || area == 551 || area == 552 || area == 554)
                return true;
            var a = AreaManager.Instance.GetArea((AreaManager.AreaEnum)area);
            return a != null && AreaManager.Instance.GetIsAreaTownOrCity(a);
        }

        /// <summary>
        /// Region is the area index divided by 100, e.g. area 123 is region 1.
        /// </summary>
        public static int RegionOf(RallyCandidate c) { return AreaOf(Camps.SceneOf(c.HomeCamp)) / 100; }

        public static bool InRegion(RallyCandidate c, string scene)
        {
            int a = AreaOf(scene);
            // The a >= 0 check matters: C# rounds -50 / 100 to 0, which would otherwise match
            // region 0.
            return a >= 0 && a / 100 == RegionOf(c) && !OffLimits(a);
        }

        /// <summary>
        /// Inactive and kept across loads, so the template under it survives scene changes without
        /// ever running.
        /// </summary>
        static Transform Holder()
        {
            if (holder == null)
            {
                holder = new GameObject("ImmCov_WalkerTemplate");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }

        static bool MakeTemplate(RallyCandidate c)
        {
            // Rebuilt only when the kin changes; a failed rebuild leaves the previous template and
            // templateOf untouched.
            if (template != null && templateOf == c.Id) return true;

            var body = RallyCamp.BodySource(c);
            if (body == null) return false;

            if (template != null) UnityEngine.Object.Destroy(template);
            template = UnityEngine.Object.Instantiate(body.gameObject, Holder());
            template.name = ObjectName + c.Id;
            // Only a Willing kin with the Sword build wears the runed look; any other has it
            // stripped.
            if (c.Kind == RallyKind.Willing && c.Build == "Sword") RunedLook.Apply(template.GetComponent<Character>());
            else RunedLook.Remove(template.GetComponent<Character>());
            templateOf = c.Id;
            Log("template for " + c.Id + " from '" + body.name + "'");
            return true;
        }

        // ---------------------------------------------------------------- ask and follow

        /// <summary>Asked to come. Takes him off the fire so there are not two of him.</summary>
        public static void Begin(RallyCandidate c)
        {
            State.HealthRatio = 1f;
            State.Downed = false;
            lastDoor = null;

            if (!MakeTemplate(c)) { Log(c.Id + ": no body to walk with"); return; }

            Plugin.Instance.StartCoroutine(BeginAfterTalk(c));
        }

        static IEnumerator BeginAfterTalk(RallyCandidate c)
        {
            // One frame for the dialogue to open, then polled every 0.1 s; after about 30 s he
            // appears whether it closed or not. With no UI there is no wait.
            var ui = CharacterManager.Instance.GetFirstLocalCharacter()?.CharacterUI;
            yield return null;                          // let the exchange open
            for (float t = 0f; ui != null && ui.IsDialogueInProgress && t < 30f; t += 0.1f)
                yield return new WaitForSeconds(0.1f);

            if (CampQuests.Walking != c) yield break;   // walk called off or re-asked
            // Taken off the fire only after the check above, so a called-off walk leaves him where
            // he was.
            RallyCamp.Remove(c);
            Spawn(c);
        }

        static void Lose(string why)
        {
            // Reached through State.Lose. The clone is dismissed even when no walk is recorded.
            var c = CampQuests.Walking;
            Log("walk lost: " + why);
            if (c != null)
            {
                CampQuests.Finish(c, false);
                CharacterManager.Instance.GetFirstLocalCharacter()?.CharacterUI?.ShowInfoNotification(
                    "The " + c.Epithet + " is gone. He will find his way back to his camp, alone.");
            }
            Dismiss();
        }

        /// <summary>Asked to turn back. He kneels and goes.</summary>
        public static void Abandon()
        {
            var c = CampQuests.Walking;
            if (c != null) CampQuests.Finish(c, false);
            Log("walk abandoned");
            // not yet: the dialogue is still open above us, and killing the speaker mid-sentence
            // leaves the UI up with a broken graph behind it
            Plugin.Instance.StartCoroutine(LeaveSoon());
        }

        static IEnumerator LeaveSoon()
        {
            yield return new WaitForSeconds(0.5f);
            Dismiss();
        }

        /// <summary>
        /// Always leaves Current null and State reset, whether or not a clone existed.
        /// </summary>
        static void Dismiss()
        {
            if (Current != null) UnityEngine.Object.Destroy(Current.gameObject);
            Current = null;
            State.HealthRatio = 1f;
            State.Downed = false;
            lastDoor = null;

            // If the walk ended in his own camp, put him back where he was.
            var c = RallyRegistry.Get(templateOf);
            // Uses templateOf, not CampQuests.Walking, because Finish has usually ended the walk
            // already.
            if (c != null && Camps.CampOfScene(SceneManagerHelper.ActiveSceneName) == c.HomeCamp)
                RallyCamp.Respawn(c);
        }

        // ---------------------------------------------------------------- the world

        static void OnLoaded()
        {
            // The clone lived in the scene just left, so the reference is stale.
            Current = null;

            var c = CampQuests.Walking;
            if (c == null) return;

            var here = SceneManagerHelper.ActiveSceneName;
            var door = lastDoor;                        // read the seam before it can be overwritten
            lastDoor = null;

            // Knocked down is death, whatever it is called. He does not lie there: losing a point
            // while alive heals you, and nothing else undoes that loss.
            if (State.Downed) { Lose("the player left while he was down"); return; }

            // Outside his region he stays unspawned but the walk stays open; coming back into the
            // region brings him again.
            if (!InRegion(c, here)) return;             // the step across the forbidden seam

            if (template == null || templateOf != c.Id)
            {
                // A save reloaded. From his home camp he can be remade from his own object;
                // anywhere else he waits for the player there.
                if (Camps.CampOfScene(here) == c.HomeCamp && MakeTemplate(c))
                    RallyCamp.Remove(c);
                else
                {
                    CharacterManager.Instance.GetFirstLocalCharacter()?.CharacterUI?.ShowInfoNotification(
                        "The " + c.Epithet + " waits for you in his camp.");
                    return;
                }
            }

            Spawn(c);

            // Arrival needs both the goal and the door just taken; after a reload there is no
            // door, so the walk goes on.
            if (CampQuests.DungeonOf(c, CampQuests.Active(c)) is Dungeon goal && door != null && goal.Matches(door.Value.Item1, door.Value.Item2))
                Plugin.Instance.StartCoroutine(Arrive(c, goal));
        }

        static Character Spawn(RallyCandidate c)
        {
            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            if (player == null || template == null) return null;

            // One metre ahead of the player, snapped to the navmesh within 2 m, then to the
            // ground.
            Vector3 pos = player.transform.position + player.transform.forward * 1f;
            if (NavMesh.SamplePosition(pos, out var hit, 2f, NavMesh.AllAreas)) pos = hit.position;
            pos = FiCompanion.FootLevel(null, pos);
            // A drop or climb of more than 1.5 m is overruled: with the player at y 10 and the
            // point at y 12, y becomes 10.
            if (Mathf.Abs(pos.y - player.transform.position.y) > 1.5f) pos.y = player.transform.position.y;

            var walker = CharacterCloner.Clone(template.GetComponent<Character>(), ObjectName + c.Id, pos, player.transform.rotation, true);
            // Mortal, so he can be downed and the walk lost.
            walker.Invincible = false;

            // Keep his own agent running, as a companion's is. Handing that to a stock CompanionAI
            // instead left him standing: the stock one follows through PathFollower, the agent
            // refused a path that partial, and the feet never moved at all.
            var ai = walker.CharacterControl as CharacterAI;
            if (ai != null)
            {
                ai.enabled = true;
                ai.SetNPCActive(true);
            }
            var agent = walker.GetComponent<NavMeshAgent>();
            if (agent != null) agent.enabled = true;

            var k = walker.gameObject.AddComponent<CompanionKeeper>();
            k.Npc = walker;
            k.State = State;
            k.Kneels = true;

            CompanionTalk.AttachTo(walker, Talk(c), c.Speaker);
            Current = walker;
            Log(string.Format("{0} walks with the player in {1} at {2} (AI states {3})", c.Id, SceneManagerHelper.ActiveSceneName, pos, (walker.CharacterControl as CharacterAI)?.AiStates?.Length ?? -1));
            return walker;
        }

        static IEnumerator Arrive(RallyCandidate c, Dungeon goal)
        {
            yield return new WaitForSeconds(2f);
            // Gone or downed during the 2 s pause: no arrival, and the walk stays open.
            if (Current == null || CompanionKeeper.Of(Current)?.Down == true) yield break;

            Log(string.Format("{0} arrived at {1}", c.Id, goal));

            var b = DialogueKit.NewTree("ImmCov_Walk_" + c.Id + "_arrived", c.Speaker);
            var done = b.End();
            // The seam was taken long ago. Arriving is the point of the walk, so this is what
            // finishes it rather than anything back in the camp.
            b.Start(b.Lines(b.Chain(b.Act("walk done", () => Done(c)), done),
                "So this is " + goal.Name + ".", Arrived));
            LastScript = b.Graph;
            // If the scene cannot be played, the walk still finishes.
            if (!CompanionTalk.PlayFrom(Current, c.Speaker, b.Graph)) Done(c);
        }

        static void Done(RallyCandidate c)
        {
            if (CampQuests.Active(c).Kind != ErrandKind.Walk) return;   // he may have turned for home first
            CampQuests.Finish(c, true);

            // He has done what he was asked and he knows it. Stand a moment, then go, so the walk
            // ends with a man and not a bar in the journal.
            Plugin.Instance.StartCoroutine(FadeAway());
        }

        static IEnumerator FadeAway()
        {
            yield return new WaitForSeconds(1f);
            Dismiss();
        }

        // ---------------------------------------------------------------- what he says

        static DialogueTreeExt Talk(RallyCandidate c)
        {
            var b = DialogueKit.NewTree("ImmCov_Walk_" + c.Id, c.Speaker);
            var leave = b.End();

            // Only what he can actually do. He is following the player, so asking him to wait is
            // not on the list.
            var choice = b.Choices(WhereTo, HeadBack, "Farewell.");
            // Output 0 asks where to; the name is read when spoken, so it follows the current
            // errand, and the answer returns to the choices.
            b.Graph.ConnectNodes(choice, b.SayLater(() =>
                "To " + CampQuests.DungeonOf(c, CampQuests.Active(c))?.Name + ". I want to see it with my own eyes.", choice), 0);
            b.Graph.ConnectNodes(choice, b.Lines(b.Chain(b.Act("abandon the walk", Abandon), leave),
                "As you wish. The cave will still be there."), 1);
            // Output 2 only ends the talk.
            b.Graph.ConnectNodes(choice, leave, 2);

            b.Start(choice);
            return b.Graph;
        }

        // ---------------------------------------------------------------- doors

        /// <summary>The last area he refused to enter.</summary>
        internal static int RefusedArea = -1;

        /// <summary>
        /// Area and spawn point of the last door passed during a walk; OnLoaded reads and clears
        /// it.
        /// </summary>
        static (int, int)? lastDoor;

        /// <summary>For the dialogue tests, which cannot take a real door.</summary>
        internal static void TestDoor(int area, int spawn) { lastDoor = (area, spawn); }

        internal static string LastRefusal;
        internal static NodeCanvas.DialogueTrees.DialogueTreeExt LastScript;

        public const string Refusal = "Not that way. This land is enough for one walk.";
        public const string TownRefusal = "Not inside their walls. They would draw steel before I drew breath.";
        public const string Arrived = "...Thank you. I will find my way back to the camp.";
        public const string WhereTo = "Where are we going again?";
        public const string HeadBack = "Let's head back.";

        /// <summary>
        /// Returning true blocks the door. Nothing is refused unless a walk is on and he is
        /// present.
        /// </summary>
        static bool Refuses(InteractionSwitchArea door)
        {
            var c = CampQuests.Walking;
            if (c == null || Current == null) return false;

            int area = (int)door.Area;
            if (area / 100 == RegionOf(c) && !OffLimits(area)) return false;

            RefusedArea = area;
            // Same region but off limits gets the town line; another region gets the general one.
            // In region 1, a town at 105 gives the town line, any 2xx area the general one.
            bool city = OffLimits(area) && area / 100 == RegionOf(c);
            LastRefusal = "The " + c.Epithet + " stops: \"" + (city ? TownRefusal : Refusal) + "\"";
            CharacterManager.Instance.GetFirstLocalCharacter()?.CharacterUI
                ?.ShowInfoNotification(LastRefusal);
            return true;
        }

        static void Passes(InteractionSwitchArea door)
        {
            if (CampQuests.Walking != null && Current != null)
                lastDoor = ((int)door.Area, door.SpawnPoint);
        }
    }
}
