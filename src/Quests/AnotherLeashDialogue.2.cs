using ImmaculateCovenant.Dialogue;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// Q2's dialogue: the offer, the reminder and the report at Ostwick's group menu, and the
    /// jar-carrier met after leaving Dead Roots.
    /// </summary>
    internal static class AnotherLeashDialogue
    {
        private const string Kevin_ = AnotherLeashWorld.KevinName;
        /// <summary>
        /// Shared by every built Kevin tree and reset each time one is built, so only one tree may
        /// be live at a time.
        /// </summary>
        private static bool askedJar, askedWhere;

        /// <summary>Injected at Ostwick's group menu when Q2 is between stages.</summary>
        public static void InjectCamp(DialogueKit kit, MultipleChoiceNodeExt menu)
        {
            // Choice 0 accepts with tracking and choice 1 accepts without it; both call Offer, so
            // the quest starts either way.
            var yn = kit.Choices("I could track them.", "Stay safe. I'll keep my eyes open.");
            kit.Graph.ConnectNodes(yn, kit.Chain(
                kit.Act("Q2 offer (track)", () => AnotherLeashQuest.Offer(true)),
                kit.Lines(menu, "They left by the old roots, west of the pilgrims' camp, where the trees burrow underground. If you go, go quietly.")), 0);
            kit.Graph.ConnectNodes(yn, kit.Chain(
                kit.Act("Q2 offer (wait)", () => AnotherLeashQuest.Offer(false)),
                kit.Lines(menu, "Then I will see you at the next fire.")), 1);

            // Each menu choice appears only while its condition holds. The offer, the reminder and
            // the report never show together, because they need Stage below 1, Active without
            // CanFinish, and CanFinish.
            kit.AddChoice(menu, "You look troubled.", "Q2 can be offered",
                () => AnotherLeashQuest.CanOffer,
                kit.Lines(yn,
                    "Humans came for me in the marsh. Not hunters. They carried nets, not spears, and one of them held an empty jar like a priest holds a cup.",
                    "I got away. I will stay near the places I know until they lose interest. I am not asking for help. I am telling you, so that you know."));

            kit.AddChoice(menu, "Remind me where we stand.", "Q2 reminder",
                () => AnotherLeashQuest.Reminder,
                kit.Lines(menu, "I am keeping to my camps. If you went to the old roots, tell me what you found."));

            kit.AddChoice(menu, "About the jar-carriers...", "Q2 can finish",
                () => AnotherLeashQuest.CanFinish,
                Report(kit, menu));
        }

        /// <summary>The report: what the player found out, the rewards for each fact, and the
        /// lesson once enough clues were found.</summary>
        private static Node Report(DialogueKit kit, Node menu)
        {
            // The report is built from its last node back to its first, because each Lines call
            // needs the node it leads to. Read it from the bottom up.
            var teach = kit.Choices(
                "Teach me to give my weapon the rot.",
                "Teach me to keep the Scourge in balance.");

            // The ids passed to Finish are the skill ids. -71112 is the one AnotherLeashSkills
            // blocks without enough corruption.
            kit.Graph.ConnectNodes(teach, kit.Chain(
                kit.Act("Q2 finish (infuse decay)", () => AnotherLeashQuest.Finish(-71110)),
                kit.Lines(menu,
                    "Hold out your blade. ...There. It will drink a little of what is in you, and give it back to whatever you strike.",
                    "Do not feed it too often. The Scourge is generous the way a flood is generous.")), 0);

            kit.Graph.ConnectNodes(teach, kit.Chain(
                kit.Act("Q2 finish (balance)", () => AnotherLeashQuest.Finish(-71112)),
                kit.Lines(menu,
                    "Breathe out, slowly, as if you were cooling soup. ...Yes. That is the rot leaving. What it burnt will grow back.",
                    "My kind do it without thinking. You will have to think. That is not a weakness.")), 1);

            // Without three clues Finish(0) ends the quest with no skill. Finish also forces the
            // skill to 0 in that case, so both paths agree.
            var head = kit.Branch(
                "Q2 three notes found", () => AnotherLeashQuest.EnoughClues,
                kit.Lines(teach,
                    "You came back to tell me, when you could have walked on. Let me give you something of mine: there are two things I can teach you. Choose."),
                kit.Chain(
                    kit.Act("Q2 finish (no skill)", () => AnotherLeashQuest.Finish(0)),
                    kit.Lines(menu, "You came back to tell me. That is already more than I asked. The rest, we will never know.")));

            var plan = kit.Lines(head,
                "I know what they found, even if they do not. My blood is the Scourge's blood. And the Scourge was made for one purpose: to kill the one you call Elatt. Put it into someone who carries a spark of him, and it will remember what it was made for.",
                "To me that is as plain as hunger. To you, I think, it is invisible. You do not feel the leash pulling toward his light. That is why they needed so many prisoners to understand it.");

            var who = kit.Branch("Q2 the pack was killed", () => AnotherLeashQuest.KilledThePack,
                kit.Lines(plan, "And the two in his pack... you killed them. They were leashed twice, by the Scourge and by him. I hope it was quick."),
                plan);

            // RecipientLine returns null unless the Purifier succeeded, and this branch only takes
            // the SayLater node in that case.
            var fair = kit.Branch("Q2 purifier solved", () => AnotherLeashQuest.PurifierSucceeded,
                kit.SayLater(AnotherLeashQuest.RecipientLine, who, null),
                who);

            var levant = kit.Choices("He's going back to Levant.");
            kit.Graph.ConnectNodes(levant, kit.Chain(
                kit.Act("Q2 levant reward", AnotherLeashQuest.GiveLevantReward),
                kit.Lines(fair, "Levant. The desert city. Then that is where the jar is going. Take these: where he goes, the sun bites.")));
            // The Levant reward is offered only if Kevin told the player. Otherwise Ostwick
            // guesses the south himself and gives nothing.
            var whoFact = kit.Branch("Q2 fact levant", () => AnotherLeashQuest.FactLevant, levant,
                kit.Lines(fair, "They spoke of the desert, of going home. Whatever that one carries, it is going south."));

            var blood = kit.Choices("It's your blood they want. Immaculate blood.");
            kit.Graph.ConnectNodes(blood, kit.Chain(
                kit.Act("Q2 blood reward", AnotherLeashQuest.GiveBloodReward),
                kit.Lines(whoFact, "Yes. I felt the needle more than I saw it. My blood, by the jar. Take this silver: you will need it more than I do.")));
            // The blood reward is gated the same way, on the fact learnt from Kevin.
            var bloodFact = kit.Branch("Q2 fact blood", () => AnotherLeashQuest.FactBlood, blood,
                kit.Lines(whoFact, "They want my blood. I saw them fill the jars, one after another."));

            var met = kit.Choices("I met one of them. Thin, nervous, holding a jar like it was gold.");
            kit.Graph.ConnectNodes(met, kit.Lines(bloodFact, "Yes. That one kept to the back, and kept apologising to the net."));

            var saw = kit.Lines(fair,
                "I saw them again, the jar-carriers, leaving the marsh. I followed them a while. They spoke of the desert, of going home.");
            var quiet = kit.Lines(fair,
                "Enough time has passed. The marsh is quiet again. Whatever they wanted, they have stopped wanting it here.");

            // Entry point of the report. If Kevin was met, it goes through the facts. If not, a
            // failed Purifier gives the quiet marsh, and otherwise Ostwick's own sighting.
            var outcome = kit.Branch("Q2 kevin met", () => AnotherLeashQuest.KevinMet,
                met,
                kit.Branch("Q2 purifier failed", () => AnotherLeashQuest.PurifierFailed,
                    quiet,
                    saw));

            return outcome;
        }

        public static DialogueTreeExt Kevin()
        {
            // A fresh tree starts with both questions available again.
            askedJar = askedWhere = false;
            var k = DialogueKit.NewTree("ImmCov_AnotherLeash_Kevin", Kevin_);

            var ask = k.Choices("What's in the jar?", "Where are you headed?", "Get out of here before I change my mind.");

            var soup = k.Choices("Soup doesn't hiss.", "Must be good soup.");
            k.Graph.ConnectNodes(soup, k.Chain(
                k.Say("...Fine. Blood. From one of the tall ones, the Immaculates. The boss pays for it by the jar."),
                k.Act("Q2 learn blood", AnotherLeashQuest.LearnBlood), ask), 0);
            // Choice 1 dodges the question: it returns to the menu without LearnBlood, so the
            // blood fact is lost for this tree.
            k.Graph.ConnectNodes(soup, k.Lines(ask, "The best."), 1);

            k.Graph.ConnectNodes(ask, k.Chain(
                k.Act("Q2 asked jar", () => askedJar = true),
                k.Lines(soup, "Soup.")), 0);

            var levant = k.Choices("(Bluff) The boss sent me to make sure you get home safe.", "Away isn't a place.");
            k.Graph.ConnectNodes(levant, k.Chain(
                k.Say("Home? Ha. The desert's no home. But Levant's where I owe money, and where someone's waiting for me. This jar pays for both."),
                k.Act("Q2 learn levant", AnotherLeashQuest.LearnLevant), ask), 0);
            // Only the bluff, choice 0, calls LearnLevant.
            k.Graph.ConnectNodes(levant, k.Lines(ask, "It is if you run fast enough."), 1);

            k.Graph.ConnectNodes(ask, k.Chain(
                k.Act("Q2 asked where", () => askedWhere = true),
                k.Lines(levant, "Away.")), 1);

            // Choice 2 ends the talk with no fact learnt.
            k.Graph.ConnectNodes(ask, k.Lines(k.End(), "Already gone."), 2);

            // A man does not tell a stranger the same thing twice: each question is gone once asked.
            ask.availableChoices[0].condition = new DelegateCondition { Label = "Q2 jar not asked", Check = () => !askedJar };
            ask.availableChoices[1].condition = new DelegateCondition { Label = "Q2 destination not asked", Check = () => !askedWhere };

            // MeetKevin runs before his first line, so leaving at once still counts him as met and
            // stops him from reappearing.
            k.Start(k.Chain(
                k.Act("Q2 kevin met", AnotherLeashQuest.MeetKevin),
                k.Say("Whoa-- easy! I'm not with them. Well. Not anymore. Today's my last day."),
                ask));
            return (DialogueTreeExt)k.Graph;
        }
    }
}
