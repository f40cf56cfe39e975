/*
 * Builds the first companion quest: its dialogue trees, the places where the companion speaks, and
 * the quest's stage tracking. TwoHeartsDialogue assembles NodeCanvas dialogue graphs through
 * DialogueKit. Its menu asks TwoHeartsPlaces.Pending which place matches the player's scene and
 * position. Talking at a place calls TwoHeartsPlaces.Complete, which records that place's event,
 * grants its vital through TwoHeartsBonuses and refreshes the journal. TwoHeartsQuest keeps the
 * stage as a stacked CovenantEvents counter, moves it forward in Start, Depart, Sail and Finish,
 * and rebuilds journal entries from the stage and a failure flag. The classes share state only
 * through CovenantEvents keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// The first companion quest: Two Hearts. The Immaculate walks the Chersonese with you
    /// to learn how humans stay whole - health, stamina, mana - and speaks at the places
    /// you bring it to.
    /// </summary>
    internal static class TwoHeartsDialogue
    {
        /// <summary>
        /// Speaker keys. Fi is passed to every NewTree call in this class, and the others are
        /// passed to SayAs for lines spoken by other characters.
        /// </summary>
        public const string Fi = "name_unpc_immaculate_01";
        public const string Burac = "name_unpc_buraccarillon_01";
        public const string Adalbert = "name_trainer_hermittrainer_01";
        public const string Agatha = "name_merchant_hermitShop_01";
        public const string Caravanner = "name_unpc_caravantrader_01";
        public const string FirstWatcher = "name_unpc_watcher_01";
        public const string Zephyrien = "name_unpc_zephyrien_01";

        // ------------------------------------------------------------------ the conversation

        private static Character Player { get { return CharacterManager.Instance?.GetFirstLocalCharacter(); } }
        /// <summary>
        /// The companion's main menu. The entry node refuses to talk during combat; otherwise it
        /// speaks a seasonal line and returns to the five choices. A choice's output index must
        /// match its position in the Choices call, and the conditions set below address choices 0
        /// and 3 by that same index.
        /// </summary>
        public static DialogueTreeExt Menu()
        {
            DialogueKit k = DialogueKit.NewTree("ImmCov_TwoHearts_Menu", Fi);
            MultipleChoiceNodeExt choices = k.Choices(
                "About this place...",
                "Where should we go now?",
                "Remind me where we stand.",
                "(Give the Light Mender's Lexicon) Here. Something to read.",
                "Let's keep going.");
            // Fallback for choice 0, reached when no place branch matches at the moment the choice
            // is followed.
            Node nowhere = k.Lines(choices, "Hm. Nothing. I thought I felt something here.");
            // Each pass wraps the previous chain in a new branch. The finished node therefore
            // tests LeyLine first, because it is last in All, then works back to Wreck, and falls
            // to the fallback last. Each condition calls Pending again when it is evaluated, and
            // each lambda captures its own place.
            foreach (TwoHeartsPlaces.Place p in TwoHeartsPlaces.All)
            {
                TwoHeartsPlaces.Place place0 = p;
                nowhere = k.Branch("place " + place0.Id,
                    () => TwoHeartsPlaces.Pending() == place0,
                    PlaceTalk(k, place0, choices),
                    nowhere);
            }
            k.Graph.ConnectNodes(choices, nowhere, 0);
            // SayLater takes a method rather than a string, so WhereNext and Reminder read the
            // quest state when the line is spoken, not when the tree is built.
            k.Graph.ConnectNodes(choices, k.SayLater(WhereNext, back: choices), 1);
            k.Graph.ConnectNodes(choices, k.SayLater(Reminder, back: choices), 2);
            // Choice 3 performs the hand-over first and then has Fi react. GiveLightMender checks
            // its own conditions again, so the lines still play even if the take does nothing.
            k.Graph.ConnectNodes(choices,
                k.Chain(
                    k.Act("give light mender", GiveLightMender),
                    k.Lines(choices,
                        "Hss-! It bites. There is a storm folded in these pages, and it remembers what I am.",
                        "...No. Do not take it back. I want to know why it hurts. I will keep it.")),
                3);
            k.Graph.ConnectNodes(choices, k.Say("Lead on."), 4);
            // Choice 0 appears only while the player stands at an unfinished place that is open to
            // them, and choice 3 only while the lexicon can still be given.
            choices.availableChoices[0].condition = new DelegateCondition { Label = "Q1 place pending", Check = () => TwoHeartsPlaces.Pending() != null };
            choices.availableChoices[3].condition = new DelegateCondition { Label = "Q1 can give light mender", Check = CanGiveLightMender };
            // Spoken each time the menu opens, before the choices, because it links back to them.
            Node reminder = k.SayLater(SeasonLine, back: choices);
            // The refusal has no back link, so a conversation opened in combat ends after it.
            Node guard = k.Branch("in combat", () => Player != null && Player.InCombat,
                k.Say("Not now. Fight first, talk after."), reminder);
            k.Start(guard);
            return k.Graph;
        }
        /// <summary>
        /// Returns the first node of Fi's talk at one place. The returned node takes one of three
        /// shapes. Wreck, prison and pylon speak a line and offer a single reply, and only that
        /// reply records the place. The ley line plays a full scene and ends the conversation with
        /// Fi sailing off. Every other place records first and then speaks. Each shape except the
        /// ley line ends back at the menu.
        /// </summary>
        private static Node PlaceTalk(DialogueKit k, TwoHeartsPlaces.Place p, Node menu)
        {
            // A separate node is built for each place, and each shape below puts it at a different
            // point. Where it sits decides whether the vital is granted before or after the
            // player's reply.
            Node done = k.Act("place done " + p.Id, () => TwoHeartsPlaces.Complete(p));
            Node talk;
            switch (p.Id)
            {
                case "wreck":
                    {
                        // The single option exists so the player answers before done runs. Leaving
                        // the conversation at this point leaves the place unrecorded.
                        MultipleChoiceNodeExt ask = k.Choices("That's life at sea. You fix what breaks while you keep sailing.");
                        k.Graph.ConnectNodes(ask, k.Chain(
                            done,
                            k.Lines(menu, "Then I am a ship. Half my planks are the Scourge's, and I cannot pull into harbour to tear them out. I can only replace them, one by one, while the water tries to come in.")));
                        return k.Lines(ask,
                            "Your people say a ship is never finished. Planks rot, and the crew replaces them one by one, far from any shore, because there is no shore to stop at.");
                    }
                case "prison":
                    {
                        MultipleChoiceNodeExt ask = k.Choices("Some of us break them.");
                        k.Graph.ConnectNodes(ask, k.Chain(
                            done,
                            k.Lines(menu, "A body that survives a cage learns something: it can be held, and still be whole. That is a kind of health, I think.")));
                        return k.Lines(ask, "Chains. Your kind put them on each other too.");
                    }
                case "pirates":
                    talk = k.Lines(menu,
                        "Look at their scars. Every one is a wound that decided not to kill them. I have none. The Scourge heals me whether I want it or not.");
                    break;
                case "hyenas":
                    talk = k.Lines(menu, "Hyenas do not outfight their prey. They outlast it. Endurance is just patience with legs.");
                    break;
                case "starfish":
                    talk = k.Lines(menu, "The sea breathes in and out twice a day and never tires. I would like to borrow its lungs.");
                    break;
                case "trogs":
                    talk = k.Lines(menu, "Their queen bears and bears and never rests. Is that strength, or a leash of a different colour?");
                    break;
                case "hermit":
                    // Chain is given menu as its last element, so after the hermit scene the
                    // conversation returns to the choices.
                    talk = k.Chain(
                        k.SayAs(Adalbert, "You bring a Scourge-born to a house of the Five Winds?"),
                        k.Say("Your order taught that every living thing has an Inside Wind. Tell me, hermit: what wind blows in me?"),
                        k.SayAs(Adalbert, "...One that was forced into you. My predecessors twisted a man's Inside Wind to destroy him. You are what the storm left behind."),
                        k.SayAs(Agatha, "Then he is owed a kinder breath than the one he was given. Sit. Both of you."),
                        k.Say("I never tire. I can walk for days. And yet I am always tired. Is that what you call stamina?"),
                        k.SayAs(Agatha, "Stamina is not how far you can run. It's how often you choose to get up."),
                        menu);
                    break;
                case "caravan":
                    talk = k.Chain(
                        k.SayAs(Caravanner, "An Immaculate? On the road? Well... you're not the strangest thing I've hauled."),
                        k.Say("Tell me, how do you keep walking, season after season?"),
                        k.SayAs(Caravanner, "You stop counting the miles and start counting the people. The road's lighter that way."),
                        menu);
                    break;
                case "pylon":
                    {
                        MultipleChoiceNodeExt ask = k.Choices("It keeps the Scourge away.");
                        k.Graph.ConnectNodes(ask, k.Chain(
                            done,
                            k.Lines(menu, "Yes. Pain is a very good fence.")));
                        return k.Lines(ask,
                            "Do you hear it? Something is screaming inside the crystal. One of my... cousins, perhaps. Your priests built a cage out of the dead who hate it.");
                    }
                // Done sits mid-scene, so the mana vital is granted before the farewell. No menu
                // link follows SailAway, so the conversation ends there.
                case "leyline":
                    return k.Chain(
                        k.SayAs(FirstWatcher, "I have watched many come here to give a part of themselves to the Ley Line. None like you."),
                        k.Say("When the Scourge was born, a Ley Line died. Your people felt it swell and break. The world poured itself into us once, uninvited. Now this one stands here and asks permission."),
                        k.SayAs(FirstWatcher, "That is the difference between a wound and a gift. The flow is the same."),
                        k.Say("You gave some of your life to this place to hold mana. I would like to understand that, one day: giving a piece of yourself, and choosing to."),
                        done,
                        k.Say("I will take one of the Fourth Watcher's boats. Find me at one of my camps. And... thank you, for the walk."),
                        k.Act("Q1 sail", TwoHeartsWorld.SailAway));
                // Any id without a case still gets recorded, through the Chain below, and a
                // placeholder line.
                default:
                    talk = k.Lines(menu, "...");
                    break;
            }
            // For the simple cases the place is recorded before any line is spoken.
            return k.Chain(done, talk);
        }
        /// <summary>
        /// Maps the value from TwoHeartsWorld.Season to a line. Any value other than winter, autumn
        /// or spring, summer included, gets the default line.
        /// </summary>
        private static string SeasonLine()
        {
            switch (TwoHeartsWorld.Season())
            {
                case "winter": return "The cold makes my two hearts loud. I can hear them arguing.";
                case "autumn": return "Everything is turning the colour of rust. I like it. It looks like me.";
                case "spring": return "Look how fast things grow back here.";
                default: return "Your sun here is gentle. It warms the stones without trying to kill them.";
            }
        }
        private static string WhereNext()
        {
            TwoHeartsPlaces.Place suggestion = TwoHeartsPlaces.Suggestion();
            if (suggestion == TwoHeartsPlaces.LeyLine)
                return "I have seen what you mend and what you endure. Now take me to the Ley Line, in the Conflux Chambers. I want to see where your people give themselves away.";
            if (suggestion.Vital.GetValueOrDefault() != TwoHeartsBonuses.Vital.Health)
                return "I want to understand how you keep going. Take me to " + suggestion.Name + ".";
            return "You humans talk of health as if it were a thing you own. Show me " + suggestion.Name + "; I want to understand what you keep, and what you lose.";
        }
        /// <summary>
        /// Counts how many of the two earlier vitals TwoHeartsBonuses reports as acquired. For
        /// example, health acquired and stamina not gives 1 and the middle line. Mana is not
        /// counted, so once both are held the mana line stays even after the ley line.
        /// </summary>
        private static string Reminder()
        {
            int taught = (TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Health) ? 1 : 0)
                       + (TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Stamina) ? 1 : 0);
            if (taught == 0) return "We walk the Chersonese together, and you show me how your people live. We have only just begun.";
            if (taught == 1) return "I have started to understand one of your vitals. There are others. Let us keep walking.";
            return "Health, stamina... One remains: mana. The Ley Line in the Conflux Chambers is where your people learn it.";
        }

        // The Light Mender's Lexicon can be given once.
        private static bool CanGiveLightMender()
        {
            // The event key makes the gift one-time, and the player must still carry the book.
            return !CovenantEvents.Has("altalix.immcov.lexicon.lightmender")
                && Lexicons.Has(Player, Lexicons.Kind.LightMender);
        }
        /// <summary>
        /// Runs as a dialogue action some time after the choice was shown, so it repeats the check.
        /// The event is recorded only if Take succeeds, so a failed take leaves choice 3 available
        /// later.
        /// </summary>
        private static void GiveLightMender()
        {
            if (!CanGiveLightMender()) return;
            if (!Lexicons.Take(Player, Lexicons.Kind.LightMender)) return;
            CovenantEvents.Add("altalix.immcov.lexicon.lightmender", 1);
        }

        // ------------------------------------------------------------------ on the road

        /// <summary>Burac, at Cierzo's gate, stops the Immaculate.</summary>
        public static DialogueTreeExt BuracAtTheGate()
        {
            // Choice 0 ends on a suggested destination, because WhereNext is given no back link
            // here. Choice 1 ends on Burac's retort. Neither returns to the choices.
            DialogueKit k = DialogueKit.NewTree("ImmCov_TwoHearts_Burac", Fi);
            MultipleChoiceNodeExt choices = k.Choices("Then we'll go elsewhere.", "He's with me.");
            k.Graph.ConnectNodes(choices, k.SayLater(WhereNext), 0);
            k.Graph.ConnectNodes(choices, k.SayAs(Burac, "And I'm with Cierzo. Move along."), 1);
            k.Start(k.Chain(
                k.SayAs(Burac, "Hold it. That's an Immaculate, [PlayerName]. It isn't crossing my gate."),
                k.Say("He is right to be afraid. Walls are what your people have instead of claws."),
                choices));
            return k.Graph;
        }

        /// <summary>Fi, when it is not yet time to leave the Chersonese.</summary>
        public static DialogueTreeExt NotYet()
        {
            // A single line with nothing after it.
            DialogueKit k = DialogueKit.NewTree("ImmCov_TwoHearts_NotYet", Fi);
            k.Start(k.Say("Not yet. We have not finished with this land."));
            return k.Graph;
        }

        /// <summary>
        /// The last node starts the fight through TwoHeartsWorld.ZephyrienFights, so the
        /// conversation ends as the fight begins.
        /// </summary>
        public static DialogueTreeExt ZephyrienChallenge()
        {
            DialogueKit k = DialogueKit.NewTree("ImmCov_TwoHearts_Zephyrien", Fi);
            k.Start(k.Chain(
                k.SayAs(Zephyrien, "A Scourge beast walking beside a human? Stand aside, I'll end it."),
                k.Say("Another one who knows what I am before he knows who I am."),
                k.Act("Q1 zephyrien fights", TwoHeartsWorld.ZephyrienFights)));
            return k.Graph;
        }

        /// <summary>
        /// Two lines with no action, for after that fight.
        /// </summary>
        public static DialogueTreeExt ZephyrienBeaten()
        {
            DialogueKit k = DialogueKit.NewTree("ImmCov_TwoHearts_ZephyrienBeaten", Fi);
            k.Start(k.Chain(
                k.SayAs(Zephyrien, "By Elatt's light... That thing fought to protect you, not to kill."),
                k.Say("I did. Rest, paladin. I will not finish what you started.")));
            return k.Graph;
        }
    }

    /// <summary>The Chersonese's places where Fi speaks: spots in the open, the small
    /// dungeons, and the Ley Line in the Conflux Chambers.</summary>
    internal static class TwoHeartsPlaces
    {
        /// <summary>
        /// Scene name of the Chersonese open world. TwoHeartsQuest.Chersonese holds the same
        /// string.
        /// </summary>
        public const string Outside = "ChersoneseNewTerrain";

        /// <summary>
        /// One scene holds several small dungeons, and At tells them apart by Slot.
        /// </summary>
        public const string SmallDungeons = "ChersoneseDungeonsSmall";

        /// <summary>The Conflux Chambers, where the Ley Line is.</summary>
        public const string Conflux = "Chersonese_Dungeon4_CommonPath";

        public const string HolyMissionPath = "Chersonese_Dungeon4_HolyMission";

        /// <summary>
        /// A place is matched one of two ways. If Slot is above zero it is matched by slot band;
        /// otherwise by Center and Radius. A null Vital means completing it grants nothing.
        /// </summary>
        public sealed class Place
        {
            public string Id;
            public string Name;
            public TwoHeartsBonuses.Vital? Vital;
            public string Scene;     // where it stands
            /// <summary>
            /// Zero selects the Center/Radius test in At.
            /// </summary>
            public int Slot;         // the small dungeons stand in the scene's 300 m slots
            public Vector3 Center;   // ...the others around a point
            public float Radius;
            /// <summary>
            /// Null means no presence check.
            /// </summary>
            public Func<bool> Present; // the NPC that speaks here is actually standing here
            /// <summary>
            /// Built from Id, so ids must be unique. Done, Complete and Register all use this key.
            /// </summary>
            public string Event { get { return "altalix.immcov.q1.place." + Id; } }
            public bool Done { get { return CovenantEvents.Has(Event); } }
        }
        /// <summary>
        /// Radius counts horizontal distance only. At separately allows up to 25 m of height
        /// difference from Center.
        /// </summary>
        public static readonly Place Wreck = new Place { Id = "wreck", Name = "the wrecked ship on the beach", Vital = TwoHeartsBonuses.Vital.Health, Scene = Outside, Center = new Vector3(1460.8f, 8f, 513.5f), Radius = 45f };
        /// <summary>
        /// Slots 1 to 8 select 300 m bands along x inside the SmallDungeons scene, as computed in
        /// At.
        /// </summary>
        public static readonly Place Prison = new Place { Id = "prison", Name = "the Bandits' Prison", Vital = TwoHeartsBonuses.Vital.Health, Scene = SmallDungeons, Slot = 2 };
        public static readonly Place Pirates = new Place { Id = "pirates", Name = "the Pirates' Hideout", Vital = TwoHeartsBonuses.Vital.Health, Scene = SmallDungeons, Slot = 3 };
        public static readonly Place Hyenas = new Place { Id = "hyenas", Name = "the Hyena Burrow", Vital = TwoHeartsBonuses.Vital.Stamina, Scene = SmallDungeons, Slot = 1 };
        public static readonly Place Starfish = new Place { Id = "starfish", Name = "the Starfish Cave", Vital = TwoHeartsBonuses.Vital.Stamina, Scene = SmallDungeons, Slot = 7 };
        public static readonly Place Trogs = new Place { Id = "trogs", Name = "the Trog Infiltration", Vital = TwoHeartsBonuses.Vital.Stamina, Scene = SmallDungeons, Slot = 6 };
        public static readonly Place Hermit = new Place { Id = "hermit", Name = "the Hermit's House", Vital = TwoHeartsBonuses.Vital.Stamina, Scene = SmallDungeons, Slot = 8 };
        /// <summary>
        /// Matches only while the trader object exists in the scene. Suggestion also never offers
        /// it, since the trader may be absent.
        /// </summary>
        public static readonly Place Caravan = new Place
        {
            Id = "caravan", Name = "the Soroborean caravanner near Cierzo", Vital = TwoHeartsBonuses.Vital.Stamina,
            Scene = Outside, Center = new Vector3(185.2f, 23.7f, 1411.9f), Radius = 15f,
            Present = () => GameObject.Find("HumanSNPC_CaravanTrader") != null
        };
        /// <summary>
        /// No Vital, so completing it grants nothing, and Suggestion never offers it.
        /// </summary>
        public static readonly Place Pylon = new Place
        {
            Id = "pylon", Name = "the Vigil Pylon", Scene = Outside,
            Center = new Vector3(1705.0f, 44.0f, 790.0f), Radius = 60f
        };
        /// <summary>
        /// Pending holds this place back until ReadyForLeyLine is true.
        /// </summary>
        public static readonly Place LeyLine = new Place { Id = "leyline", Name = "the Ley Line in the Conflux Chambers", Vital = TwoHeartsBonuses.Vital.Mana, Scene = Conflux, Center = new Vector3(-414.2f, -8.5f, -91.6f), Radius = 15f };

        /// <summary>Mana is the end of the road: the Ley Line opens once the
        /// first two vitals have been learnt.</summary>
        public static bool ReadyForLeyLine
        {
            // True only after TwoHeartsBonuses reports both health and stamina as acquired.
            get
            {
                return TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Health)
                    && TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Stamina);
            }
        }

        /// <summary>
        /// Order matters: At returns the first match, and Menu nests its branches in this order.
        /// </summary>
        public static readonly Place[] All;
        /// <summary>
        /// Runs after the static field initializers above it, so every entry is already
        /// constructed.
        /// </summary>
        static TwoHeartsPlaces()
        {
            All = new[] { Wreck, Prison, Pirates, Hyenas, Starfish, Trogs, Hermit, Caravan, Pylon, LeyLine };
        }

        /// <summary>
        /// Returns the first place in All that matches the scene and position, or null. Slot
        /// example: x = 1450 gives 1450 / 300 = 4.83, which rounds to 5, plus 1 gives slot 6
        /// (Trogs), provided |z| &lt; 200. Radius example at the Wreck: (1480, 10, 520) is about
        /// 20.3 m away horizontally, under 45, and 2 m off in height, under 25, so it matches.
        /// </summary>
        public static Place At(string scene, Vector3 pos)
        {
            foreach (Place p in All)
            {
                if (p.Scene != scene) continue;
                if (p.Slot > 0)
                {
                    // One slot per 300 m along x, kept to |z| < 200.
                    if (Mathf.RoundToInt(pos.x / 300f) + 1 != p.Slot) continue;
                    if (Mathf.Abs(pos.z) >= 200f) continue;
                }
                else
                {
                    Vector2 d = new Vector2(pos.x - p.Center.x, pos.z - p.Center.z);
                    if (d.magnitude > p.Radius) continue;
                    if (Mathf.Abs(pos.y - p.Center.y) > 25f) continue;
                }
                // The presence check runs only after the position has matched.
                if (p.Present != null && !p.Present()) continue;
                return p;
            }
            return null;
        }

        /// <summary>The place Fi would speak at from where the player stands right now.</summary>
        public static Place Pending()
        {
            Character c = CharacterManager.Instance?.GetFirstLocalCharacter();
            if (c == null) return null;
            Place p = At(SceneManagerHelper.ActiveSceneName, c.transform.position);
            if (p == null || p.Done) return null;
            // The Ley Line waits until health and stamina have been learnt.
            if (p == LeyLine && !ReadyForLeyLine) return null;
            return p;
        }

        /// <summary>One place the player can name to Fi right now: toward whichever vital is
        /// still wanting, so following this route always reaches new ground.</summary>
        public static Place Suggestion()
        {
            // Health and stamina first; then the Ley Line.
            TwoHeartsBonuses.Vital[] want = {
                TwoHeartsBonuses.Vital.Health, TwoHeartsBonuses.Vital.Stamina };
            foreach (TwoHeartsBonuses.Vital v in want)
            {
                if (TwoHeartsBonuses.Acquired(v)) continue;
                Place[] candidates = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(All,
                    delegate (Place p) { return p.Vital == v && !p.Done && p != Caravan; }));
                if (candidates.Length > 0) return candidates[UnityEngine.Random.Range(0, candidates.Length)];
            }
            return LeyLine;
        }

        /// <summary>
        /// Null or already-done places are ignored, so calling it twice grants once. The event is
        /// recorded before the vital is granted, and the journal is refreshed last so it sees both.
        /// </summary>
        public static void Complete(Place p)
        {
            if (p == null || p.Done) return;
            CovenantEvents.Add(p.Event, 1);
            if (p.Vital != null) TwoHeartsBonuses.Grant(p.Vital.Value);
            TwoHeartsQuest.Journal.Refresh();
        }

        /// <summary>Registers each place's quest event with SideLoader.</summary>
        public static void Register()
        {
            foreach (Place p in All)
                SideLoader.Managers.CustomQuests.CreateQuestEvent(p.Event, false, false, true, "IC_Q1_TwoHearts", "Q1_Place_" + p.Id, "Talked at " + p.Name);
        }
    }

    /// <summary>The quest's stages, in events: 1 offered, 2 travelling (Fi at
    /// your side), 3 Fi has sailed from the Ley Line, 4 done.</summary>
    internal static class TwoHeartsQuest
    {
        /// <summary>
        /// A stacked counter; Stage reads its count.
        /// </summary>
        private const string Stages = "altalix.immcov.q1.stage";
        private const string Failure = "altalix.immcov.q1.failed";
        private const string CompanionEvent = "altalix.immcov.q1.companion";
        /// <summary>
        /// Presence marks that Finish has run. CanFinish then stays false, and Update can close a
        /// failed quest.
        /// </summary>
        private const string Complete = "HbTd6ustoU-VhQeidJcAEw";

        /// <summary>
        /// Stage values rise in quest order, and the &gt;= tests below rely on that order.
        /// </summary>
        private const int Offered = 1;
        private const int Heading = 2;
        private const int AtTheLeyLine = 3;
        private const int Done = 4;

        // Where the party walks: the Chersonese open world.
        public const string Chersonese = "ChersoneseNewTerrain";
        /// <summary>
        /// Spawn index passed to RequestSwitchArea by Depart. Only scenes starting with "Hallowed"
        /// get 1.
        /// </summary>
        public const int SpawnFromMarsh = 1;        // arriving from the Hallowed Marsh
        public const int SpawnFromEnmerkar = 2;     // arriving from anywhere else
        /// <summary>
        /// Hours passed by Depart for scenes starting with "Hallowed" or "Emercar", or named
        /// "Berg". Every other scene outside the Chersonese gets FarHours.
        /// </summary>
        public const float NeighbourHours = 48f;    // Hallowed Marsh, Emercar & Berg
        public const float FarHours = 120f;         // anywhere further

        public static int Stage { get { return CovenantEvents.Stack(Stages); } }
        public static bool Failed { get { return CovenantEvents.Has(Failure); } }

        private const string LogOffered = "altalix.immcov.q1.offered";
        private const string LogTogether = "altalix.immcov.q1.together";
        private const string LogSailed = "altalix.immcov.q1.sailed";
        private const string LogLost = "altalix.immcov.q1.lost";
        private const string LogDone = "altalix.immcov.q1.done";
        /// <summary>
        /// Journal callback. An entry is written once its stage is reached, with a flag that
        /// becomes true once the stage has moved past it. Example: stage 2, not failed, writes
        /// Offered with true and Together with false. Failed at stage 2 writes Offered and Lost,
        /// and it completes as unsuccessful only after Finish has added the Complete event.
        /// </summary>
        static void Update(JournalQuest q)
        {
            int s = Stage;
            if (s >= Offered) q.Write(LogOffered, s >= Heading);
            if (s >= Heading && !Failed) q.Write(LogTogether, s >= AtTheLeyLine);
            if (Failed) q.Write(LogLost, true);
            if (s >= AtTheLeyLine && !Failed) q.Write(LogSailed, s >= Done);
            if (s >= Done || (Failed && CovenantEvents.Has(Complete)))
            {
                if (!Failed) q.Write(LogDone, true);
                q.Complete(!Failed);
            }
        }
        /// <summary>
        /// Update is the callback, and each Entry key matches a Write in Update.
        /// </summary>
        public static readonly JournalQuest Journal = new JournalQuest(
            Ids.Q1_TwoHearts,
            "Two Hearts",
            "The Immaculate wants to see the Chersonese beside you.",
            Update)
            .Entry(LogOffered, "The Immaculate wants to walk the Chersonese with me, to understand what humans call the vitals. It will pay our way.")
            .Entry(LogTogether, "We walk the Chersonese together. It will not leave this land with me before we are done; if it falls, I must tend to it.")
            .Entry(LogSailed, "The Immaculate left on one of the Fourth Watcher's boats. I should find it at one of its camps.")
            .Entry(LogLost, "I lost the Immaculate in the Chersonese. It went back to its camps, alone.")
            .Entry(LogDone, "Two hearts: one for the Scourge, one it chose.");

        /// <summary>
        /// Only one stage allows each action, and failure blocks departing and travelling.
        /// </summary>
        public static bool CanDepart { get { return Stage == Offered && !Failed; } }
        public static bool Travelling { get { return Stage == Heading && !Failed; } }
        /// <summary>
        /// Finish is allowed at stage 3, or after any failure once the party has departed, and only
        /// once.
        /// </summary>
        public static bool CanFinish { get { return (Stage == AtTheLeyLine || (Failed && Stage >= Heading)) && !CovenantEvents.Has(Complete); } }

        /// <summary>
        /// Sets the stage to Offered, hands the journal quest to the player, and refreshes it so
        /// the first entry shows.
        /// </summary>
        public static void Start()
        {
            CovenantEvents.RaiseTo(Stages, Offered);
            Journal.Give();
            Journal.Refresh();
        }

        /// <summary>
        /// Records the new stage and the companion event before any travel, so the state is set
        /// whichever path runs. Inside the Chersonese it leaves by the nearest exit with no time
        /// passing, or spawns the companion where it stands. From elsewhere it travels with a
        /// duration and spawn chosen by origin: "Berg" gives 48 h and spawn 2, "Hallowed…" gives 48
        /// h and spawn 1, and any other scene gives 120 h and spawn 2.
        /// </summary>
        public static void Depart()
        {
            if (!CanDepart) return;
            CovenantEvents.RaiseTo(Stages, Heading);
            CovenantEvents.Add(CompanionEvent, 1);
            Journal.Refresh();

            string from = SceneManagerHelper.ActiveSceneName;
            if (FiCompanion.IsChersonese(from))
            {
                // Already in the Chersonese, the player at a camp: step out through a
                // transition the area actually has.
                InteractionSwitchArea exit = NearestExitOutside();
                if (exit != null)
                {
                    Plugin.Log.LogMessage("[Q1] leaving the camp by its exit: " + Chersonese + " spawn " + exit.SpawnPoint + ", 0 h");
                    NetworkLevelLoader.Instance.RequestSwitchArea(0f, Chersonese, exit.SpawnPoint, 1.5f, false);
                    return;
                }
                // No transition to the open world was found here, so the companion simply appears.
                FiCompanion.Spawn(); // inside already: just come along
                return;
            }
            bool neighbour = from.StartsWith("Hallowed", StringComparison.Ordinal);
            float hours = neighbour || from.StartsWith("Emercar", StringComparison.Ordinal) || from == "Berg"
                ? NeighbourHours : FarHours;
            Plugin.Log.LogMessage("[Q1] travelling from " + from + " to " + Chersonese + ", " + hours + " h");
            NetworkLevelLoader.Instance.RequestSwitchArea(hours, Chersonese, neighbour ? SpawnFromMarsh : SpawnFromEnmerkar, 1.5f, false);
        }

        /// <summary>The transition into the Chersonese open world nearest the player.</summary>
        private static InteractionSwitchArea NearestExitOutside()
        {
            Character c = CharacterManager.Instance?.GetFirstLocalCharacter();
            if (c == null) return null;
            InteractionSwitchArea best = null;
            float bestDistance = float.MaxValue;
            foreach (InteractionSwitchArea transition in UnityEngine.Object.FindObjectsOfType<InteractionSwitchArea>())
            {
                Area area = AreaManager.Instance.GetArea(transition.Area);
                if (area == null || area.SceneName != Chersonese) continue;
                float distance = Vector3.Distance(transition.transform.position, c.transform.position);
                if (distance < bestDistance) { bestDistance = distance; best = transition; }
            }
            return best;
        }

        /// <summary>
        /// Only while travelling. It moves the stage to 3, removes the companion event and
        /// dismisses the companion, so it cannot repeat.
        /// </summary>
        public static void Sail()
        {
            if (!Travelling) return;
            CovenantEvents.RaiseTo(Stages, AtTheLeyLine);
            CovenantEvents.Remove(CompanionEvent);
            FiCompanion.Dismiss();
            Journal.Refresh();
        }

        /// <summary>
        /// Adds the Complete marker in both outcomes, so it runs once. Only an unfailed quest
        /// reaches Done and pays the reward. Lexicons.ReturnCorrupted runs either way, followed by
        /// the journal refresh.
        /// </summary>
        public static void Finish()
        {
            if (!CanFinish) return;
            CovenantEvents.Add(Complete, 1);
            if (!Failed)
            {
                CovenantEvents.RaiseTo(Stages, Done);
                Character c = CharacterManager.Instance?.GetFirstLocalCharacter();
                if (c != null)
                {
                    c.Inventory.ReceiveMoneyReward(Reward.Silver);
                    c.Inventory.ReceiveItemReward(Reward.LifePotion, Reward.Potions, false);
                }
            }
            Lexicons.ReturnCorrupted(CharacterManager.Instance?.GetFirstLocalCharacter());
            Journal.Refresh();
        }

        /// <summary>
        /// Silver is paid through ReceiveMoneyReward, and Potions copies of item LifePotion through
        /// ReceiveItemReward.
        /// </summary>
        public static class Reward
        {
            public const int Silver = 50;
            public const int LifePotion = 4300010;
            public const int Potions = 2;
        }
    }

}
