/*
 * Builds two NodeCanvas dialogue pieces with DialogueKit. The first is the Immaculate's quest
 * options, added to an existing camp menu. The second is a standalone tree for the nervous man met
 * outside Dead Roots. Each option and branch reads its condition from an AnotherLeashQuest
 * property, and each Act node calls an AnotherLeashQuest method, so the dialogues only steer the
 * quest state and never hold it. Nodes are created backwards: a node is made after the node it
 * leads to, because Lines, SayLater and Branch take that next node as an argument.
 */
using ImmaculateCovenant.Dialogue;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// Another Leash's speech: the Immaculate's offer and its report, and Kevin's
    /// menu.
    /// </summary>
    internal static class AnotherLeashDialogue
    {
        /// <summary>
        /// Speaker name passed to NewTree when the nervous man's tree is built; AnotherLeashWorld
        /// declares the same literal for PlayFrom.
        /// </summary>
        private const string KevinName = "Nervous Man";

        // ----- The Immaculate's, from the camp -------------------------------

        /// <summary>
        /// The Immaculate's options at the camp: the offer, the reminder and the report.
        /// </summary>
        public static void InjectCamp(DialogueKit kit, NodeCanvas.DialogueTrees.MultipleChoiceNodeExt menu)
        {
            // Answer 0 starts the quest with tracking and answer 1 starts it without. Both reach
            // Offer, which does nothing unless CanOffer still holds when the Act runs.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt offer = kit.Choices(
                "I could track them.",
                "Stay safe. I'll keep my eyes open.");
            kit.Graph.ConnectNodes(offer, kit.Chain(
                kit.Act("Q2 offer (track)", () => AnotherLeashQuest.Offer(true)),
                kit.Lines(menu,
                    "They left by the old roots, west of the pilgrims' camp, where the trees burrow underground. If you go, go quietly.")), 0);
            kit.Graph.ConnectNodes(offer, kit.Chain(
                kit.Act("Q2 offer (wait)", () => AnotherLeashQuest.Offer(false)),
                kit.Lines(menu, "Then I will see you at the next fire.")), 1);

            // Shown only while CanOffer holds. The Immaculate's two lines lead into the offer
            // choice above, so both offer answers pass through this story first.
            kit.AddChoice(menu, "You look troubled.", "Q2 can be offered", () => AnotherLeashQuest.CanOffer,
                kit.Lines(offer,
                    "Humans came for me in the marsh. Not hunters. They carried nets, not spears, and one of them held an empty jar like a priest holds a cup.",
                    "I got away. I will stay near the places I know until they lose interest. I am not asking for help. I am telling you, so that you know."));

            // The line is passed as a lambda, so the clue count is read through SayLater rather
            // than fixed when the tree is built. Reminder already requires fewer than three clues,
            // so the second text covers one or two.
            kit.AddChoice(menu, "Remind me where we stand.", "Q2 reminder", () => AnotherLeashQuest.Reminder,
                kit.SayLater(() => AnotherLeashQuest.Clues == 0
                    ? "I am keeping to my camps. If you went to the old roots, tell me what you found."
                    : "You found a few of their papers in the old roots. Not enough to know what they want. Go back, and look for more.",
                    menu));

            // Built once and reached from two entries: the direct finish option below, and answer
            // 1 of the early shortcut.
            Node report = Report(kit, menu);
            // CanFinishEarly requires !CanFinish, so at most one of the two identically worded
            // options appears.
            kit.AddChoice(menu, "About the jar-carriers...", "Q2 can finish", () => AnotherLeashQuest.CanFinish, report);

            // The shortcut: having the clues is enough to report.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt early = kit.Choices(
                "I'll go back to Dead Roots and look for more.",
                "This is what I found.");
            // Answer 0 returns to the menu with the quest still on, so the player can go back for
            // the remaining clues.
            kit.Graph.ConnectNodes(early, kit.Lines(menu,
                "Then go quietly. Whatever else they wrote down, I would like to know it too."), 0);
            kit.Graph.ConnectNodes(early, report, 1);
            kit.AddChoice(menu, "About the jar-carriers...", "Q2 can finish early", () => AnotherLeashQuest.CanFinishEarly,
                kit.Lines(early, "You found their camp. Did you learn all there is to learn there, or will you go back?"));
        }

        /// <summary>
        /// Builds the report as a chain of branches and returns its entry node. The order is: the
        /// nervous man met or how the Purifier ended, then the blood and Levant facts (on the Kevin
        /// path only), then the Purifier's outcome, the pack, the doctrine, and finally the skill
        /// choice or a skill-less finish. Example: Kevin not met and Purifier failed gives the
        /// quiet lines, then settled, skipping both fact branches and their rewards.
        /// </summary>
        private static Node Report(DialogueKit kit, Node menu)
        {
            // The answer index picks the skill id handed to Finish; Finish still forces it to 0
            // with fewer than three clues.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt finish = kit.Choices(
                "Teach me to give my weapon the rot.",
                "Teach me to keep the Scourge in balance.");

            kit.Graph.ConnectNodes(finish, kit.Chain(
                kit.Act("Q2 finish (infuse decay)", () => AnotherLeashQuest.Finish(Ids.Q2_InfuseDecay)),
                kit.Lines(menu,
                    "Hold out your blade. ...There. It will drink a little of what is in you, and give it back to whatever you strike.",
                    "Do not feed it too often. The Scourge is generous the way a flood is generous.")), 0);
            kit.Graph.ConnectNodes(finish, kit.Chain(
                kit.Act("Q2 finish (balance)", () => AnotherLeashQuest.Finish(Ids.Q2_ImmaculateBalance)),
                kit.Lines(menu,
                    "Breathe out, slowly, as if you were cooling soup. ...Yes. That is the rot leaving. What it burnt will grow back.",
                    "My kind do it without thinking. You will have to think. That is not a weakness.")), 1);

            // Under three notes the Immaculate listens and gives its thanks, and neither skill.
            Node choose = kit.Branch("Q2 three notes found", () => AnotherLeashQuest.EnoughClues,
                kit.Lines(finish,
                    "You came back to tell me, when you could have walked on. Let me give you something of mine: there are two things I can teach you. Choose."),
                kit.Chain(
                    kit.Act("Q2 finish (no skill)", () => AnotherLeashQuest.Finish(0)),
                    kit.Lines(menu,
                        "You came back to tell me. That is already more than I asked. The rest, we will never know.")));

            // Every route through the report reaches these lines, whatever the earlier branches
            // chose.
            Node doctrine = kit.Lines(choose,
                "I know what they found, even if they do not. My blood is the Scourge's blood. And the Scourge was made for one purpose: to kill the one you call Elatt. Put it into someone who carries a spark of him, and it will remember what it was made for.",
                "To me that is as plain as hunger. To you, I think, it is invisible. You do not feel the leash pulling toward his light. That is why they needed so many prisoners to understand it.");

            // Both outcomes end in the doctrine; the kill only adds one line before it.
            Node requested = kit.Branch("Q2 the pack was killed", () => AnotherLeashQuest.KilledThePack,
                kit.Lines(doctrine,
                    "And the two in his pack... you killed them. They were leashed twice, by the Scourge and by him. I hope it was quick."),
                doctrine);
            // RecipientLine returns null unless the Purifier succeeded, so it is only reached
            // behind the same PurifierSucceeded test.
            Node settled = kit.Branch("Q2 purifier solved", () => AnotherLeashQuest.PurifierSucceeded,
                kit.SayLater(AnotherLeashQuest.RecipientLine, requested), requested);

            // A one-answer choice lets the player state the fact before the reward Act fires.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt toLevant = kit.Choices("He's going back to Levant.");
            kit.Graph.ConnectNodes(toLevant, kit.Chain(
                kit.Act("Q2 levant reward", AnotherLeashQuest.GiveLevantReward),
                kit.Lines(settled,
                    "Levant. The desert city. Then that is where the jar is going. Take these: where he goes, the sun bites.")));
            // Without the Levant fact, the Immaculate says the desert line itself and no reward is
            // given.
            Node levant = kit.Branch("Q2 fact levant", () => AnotherLeashQuest.FactLevant,
                toLevant,
                kit.Lines(settled, "They spoke of the desert, of going home. Whatever that one carries, it is going south."));

            // Same pattern as Levant: the silver is paid only when FactBlood was learned from the
            // nervous man.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt toBlood = kit.Choices("It's your blood they want. Immaculate blood.");
            kit.Graph.ConnectNodes(toBlood, kit.Chain(
                kit.Act("Q2 blood reward", AnotherLeashQuest.GiveBloodReward),
                kit.Lines(levant,
                    "Yes. I felt the needle more than I saw it. My blood, by the jar. Take this silver: you will need it more than I do.")));
            Node blood = kit.Branch("Q2 fact blood", () => AnotherLeashQuest.FactBlood,
                toBlood,
                kit.Lines(levant, "They want my blood. I saw them fill the jars, one after another."));

            // Reached only when KevinMet; this is the only route that passes through the blood and
            // Levant branches.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt metKevin = kit.Choices(
                "I met one of them. Thin, nervous, holding a jar like it was gold.");
            kit.Graph.ConnectNodes(metKevin, kit.Lines(blood,
                "Yes. That one kept to the back, and kept apologising to the net."));

            // Used when the nervous man was not met and the Purifier has not failed, whether it is
            // still running or has succeeded.
            Node followed = kit.Lines(settled,
                "I saw them again, the jar-carriers, leaving the marsh. I followed them a while. They spoke of the desert, of going home.");
            // Used when the nervous man was not met and the Purifier ended without success.
            Node quiet = kit.Lines(settled,
                "Enough time has passed. The marsh is quiet again. Whatever they wanted, they have stopped wanting it here.");

            // KevinMet is tested first, so having met him overrides the Purifier's outcome in
            // choosing the opening lines.
            return kit.Branch("Q2 kevin met", () => AnotherLeashQuest.KevinMet,
                metKevin,
                kit.Branch("Q2 purifier failed", () => AnotherLeashQuest.PurifierFailed,
                    quiet,
                    followed));
        }

        // ----- Kevin's own menu ----------------------------------------------

        private static bool askedJar;
        /// <summary>
        /// Both flags are reset each time Kevin() builds a tree and set by the Act under ask's
        /// answers 0 and 1. Those answers' conditions read them, so each question can be asked once
        /// per encounter.
        /// </summary>
        private static bool askedWhere;

        /// <summary>
        /// Built fresh per encounter: the two asking branches remember whether the
        /// player has already asked.
        /// </summary>
        public static DialogueTreeExt Kevin()
        {
            // Must run before the tree is played; a flag left true from an earlier encounter would
            // hide that question from the start.
            askedJar = askedWhere = false;
            DialogueKit tree = DialogueKit.NewTree("ImmCov_AnotherLeash_Kevin", KevinName);

            // The indices 0, 1 and 2 of these texts are relied on below, both by ConnectNodes and
            // by availableChoices[0] and [1]. Reordering them would attach the wrong branches and
            // conditions.
            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt ask = tree.Choices(
                "What's in the jar?",
                "Where are you headed?",
                "Get out of here before I change my mind.");

            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt answer = tree.Choices(
                "Soup doesn't hiss.",
                "Must be good soup.");
            // Only the challenging answer reveals the blood fact. Both answers loop back to ask,
            // where the jar question is now hidden.
            tree.Graph.ConnectNodes(answer, tree.Chain(
                tree.Say("...Fine. Blood. From one of the tall ones, the Immaculates. The boss pays for it by the jar."),
                tree.Act("Q2 learn blood", AnotherLeashQuest.LearnBlood), ask), 0);
            tree.Graph.ConnectNodes(answer, tree.Lines(ask, "The best."), 1);

            // askedJar is set as soon as the question is picked, before the answer. Even the "Must
            // be good soup" reply therefore uses the question up, and its fact is lost for this
            // encounter.
            tree.Graph.ConnectNodes(ask, tree.Chain(
                tree.Act("Q2 asked jar", () => { askedJar = true; }),
                tree.Lines(answer, "Soup.")), 0);

            NodeCanvas.DialogueTrees.MultipleChoiceNodeExt reply = tree.Choices(
                "(Bluff) The boss sent me to make sure you get home safe.",
                "Away isn't a place.");
            // Only the bluff records the Levant fact for the report; the other reply returns to
            // ask with nothing learned.
            tree.Graph.ConnectNodes(reply, tree.Chain(
                tree.Say("Home? Ha. The desert's no home. But Levant's where I owe money, and where someone's waiting for me. This jar pays for both."),
                tree.Act("Q2 learn levant", AnotherLeashQuest.LearnLevant), ask), 0);
            tree.Graph.ConnectNodes(reply, tree.Lines(ask, "It is if you run fast enough."), 1);

            tree.Graph.ConnectNodes(ask, tree.Chain(
                tree.Act("Q2 asked where", () => { askedWhere = true; }),
                tree.Lines(reply, "Away.")), 1);

            // The leave option has no condition, so ask always offers a way out, even after both
            // questions are used.
            tree.Graph.ConnectNodes(ask, tree.Lines(tree.End(), "Already gone."), 2);

            // Conditions are attached after the branches are wired; they hide ask's answers 0 and
            // 1 once their flag is true.
            ask.availableChoices[0].condition = new DelegateCondition
            {
                Label = "Q2 jar not asked",
                Check = () => !askedJar
            };
            ask.availableChoices[1].condition = new DelegateCondition
            {
                Label = "Q2 destination not asked",
                Check = () => !askedWhere
            };

            // MeetKevin runs first, so merely starting the talk marks him met. That opens the
            // Kevin path of the report and makes KevinCanAppear false for later departures.
            tree.Start(tree.Chain(
                tree.Act("Q2 kevin met", AnotherLeashQuest.MeetKevin),
                tree.Say("Whoa-- easy! I'm not with them. Well. Not anymore. Today's my last day."),
                ask));
            // Returns the graph rather than the kit; AnotherLeashWorld passes it to
            // CompanionTalk.PlayFrom.
            return tree.Graph;
        }
    }
}
