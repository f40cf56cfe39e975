/*
 * Builds the talk tree for a rallied camp's NPC around one hub of choices, each shown or hidden by
 * a condition that asks CampQuests for the errand's state each time. Asking for an errand draws
 * one, or reuses the stored offer, and branches to the matching offer line. Accepting hands off to
 * CampQuests.Accept; turning in and the reminders depend on the active errand's kind and on
 * CanTurnIn. The willing camp adds the teaching, and every camp adds the stall choices and a shop.
 */
using System;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Rally;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;

namespace ImmaculateCovenant.Camp;

/// <summary>
/// A rallied camp's talk: the camp's line, then the errand, teaching, stall
/// and shop choices. Each choice's condition is the errand's state.
/// </summary>
internal static class CampTalk
{
    /// <summary>
    /// Ask, TurnIn, HuntersGone, Reminder, NetsReminder, GoWalk, WillBring, NotNow and WillDeal are
    /// the player's choices in Build; the rest are the NPC's replies.
    /// </summary>
    public const string Ask = "Do you need anything from me?";
    public const string Resting = "Not today. Come back tomorrow.";
    public const string TurnIn = "Here is what you asked for.";
    public const string HuntersGone = "The hunters are gone.";
    public const string Reminder = "What did you ask of me again?";
    public const string GoWalk = "Let's go.";
    public const string WillBring = "I'll bring it.";
    public const string NotNow = "Not now.";
    public const string Later = "Then another time.";
    public const string Thanks = "Good. Take this. Your kind need it more than I do.";
    public const string LeadOn = "Lead the way.";
    public const string WillWait = "I will wait. I am good at that.";
    public const string WillDeal = "I'll deal with them.";
    public const string NetsReminder = "Where were the hunters again?";
    public const string NetsThanks = "Then we sleep a little easier tonight. Take this.";

    /// <summary>
    /// A null dungeon name, when DungeonOf finds no entry, interpolates as an empty string.
    /// </summary>
    public static string WalkOffer(string dungeon) =>
        $"I have watched this land from a cave for too long. Walk with me to {dungeon}. I want to see it with my own eyes.";

    public static string NetsOffer(string place) =>
        $"Hunters are camped outside {place}. Nets, an empty jar, the smell of a contract. They are looking for us. Make them leave.";

    public static string FetchOffer(string item) =>
        $"The Scourge took my taste for most things, but not for everything. Bring me {item}.";

    /// <summary>The camp's greeting line, by rally kind.</summary>
    public static string CampLine(RallyCandidate c)
    {
        // The default arm covers every kind other than Willing and Wild, including the Butcher's
        // camp, which gets a greeting but no errand choices.
        return c.Kind switch
        {
            RallyKind.Willing => "My runes itch less among kin. Strange. I did not know they could.",
            RallyKind.Wild => "Quiet. Still quiet. I keep waiting for the noise to come back.",
            _ => "The pack sleeps here now. It is strange, to rest without a leash pulling at my neck.",
        };
    }

    /// <summary>
    /// Looked up only when the shop action runs, not when the tree is built.
    /// </summary>
    private static Character Npc(RallyCandidate c) => RallyCamp.Find(c);

    /// <summary>The tree for a rallied camp's NPC: greeting, errand options, the teaching, the stalls and the shop.</summary>
    public static DialogueTreeExt Build(RallyCandidate c)
    {
        DialogueKit kit = DialogueKit.NewTree($"ImmCov_Rallied_{c.Id}", c.Speaker);

        FinishNode farewell = kit.End();
        // Choice 0 is Farewell; every choice added later with AddChoice comes after it.
        MultipleChoiceNodeExt hub = kit.Choices("Farewell.");
        kit.Graph.ConnectNodes(hub, farewell, 0);

        MultipleChoiceNodeExt offeringWalk = kit.Choices(GoWalk, NotNow);
        // Accepting a walk ends the talk, because Accept begins the walk at once; fetch and nets
        // acceptances go back to the hub instead.
        kit.Graph.ConnectNodes(offeringWalk, kit.Lines(kit.Chain(
            kit.Act($"{c.Id}: walk accepted", () => CampQuests.Accept(c)),
            farewell), LeadOn), 0);
        // Declining leaves the offer event in place, so the next ask shows the same errand, since
        // Draw returns an existing offer.
        kit.Graph.ConnectNodes(offeringWalk, kit.Lines(hub, Later), 1);

        MultipleChoiceNodeExt offeringFetch = kit.Choices(WillBring, NotNow);
        kit.Graph.ConnectNodes(offeringFetch, kit.Lines(kit.Chain(
            kit.Act($"{c.Id}: fetch accepted", () => CampQuests.Accept(c)),
            hub), WillWait), 0);
        kit.Graph.ConnectNodes(offeringFetch, kit.Lines(hub, Later), 1);

        MultipleChoiceNodeExt offeringNets = kit.Choices(WillDeal, NotNow);
        kit.Graph.ConnectNodes(offeringNets, kit.Lines(kit.Chain(
            kit.Act($"{c.Id}: nets accepted", () => CampQuests.Accept(c)),
            hub), WillWait), 0);
        kit.Graph.ConnectNodes(offeringNets, kit.Lines(hub, Later), 1);

        // The offer reads out the drawn errand.
        Node offerNets = kit.SayLater(() => NetsOffer(CampQuests.DungeonOf(c, CampQuests.Offer(c))?.Name), offeringNets);
        Node offerWalk = kit.SayLater(() => WalkOffer(CampQuests.DungeonOf(c, CampQuests.Offer(c))?.Name), offeringWalk);
        Node offerFetch = kit.SayLater(() => FetchOffer(CampQuests.WantedOf(c, CampQuests.Offer(c))?.Text), offeringFetch);
        Node draw = kit.Chain(
            kit.Act($"{c.Id}: draw an errand", () =>
            {
                // Draw keeps an existing offer, so Current is what replaces a stored walk that can
                // no longer run: if another camp's walk is active, Current removes the walk offer
                // and Draw picks only Fetch or Nets.
                CampQuests.Draw(c);
                CampQuests.Current(c);
            }),
            kit.Branch($"{c.Id}: a walk", () => CampQuests.Offer(c).Kind == ErrandKind.Walk, offerWalk,
            kit.Branch($"{c.Id}: the nets", () => CampQuests.Offer(c).Kind == ErrandKind.Nets, offerNets, offerFetch)));
        // Both Ask entries share one text, and at most one shows: CanOffer needs the camp not
        // resting, while the resting entry needs it resting. With an errand active, neither shows.
        kit.AddChoice(hub, Ask, "errand", () => CampQuests.CanOffer(c), draw);
        kit.AddChoice(hub, Ask, "resting", () => CampQuests.Gives(c) && CampQuests.Active(c).IsNone && CampQuests.Resting(c),
            kit.Lines(hub, Resting));

        // For an active nets errand, CanTurnIn picks exactly one of this choice and the reminder
        // below.
        kit.AddChoice(hub, HuntersGone, "nets done", () =>
            CampQuests.Active(c).Kind == ErrandKind.Nets && CampQuests.CanTurnIn(c),
            kit.Chain(kit.Act($"{c.Id}: nets done", () => CampQuests.TurnIn(c)), kit.Lines(hub, NetsThanks)));
        kit.AddChoice(hub, NetsReminder, "nets reminder",
            () => CampQuests.Active(c).Kind == ErrandKind.Nets && !CampQuests.CanTurnIn(c),
            kit.SayLater(() => NetsOffer(CampQuests.DungeonOf(c, CampQuests.Active(c))?.Name), hub));

        // TurnIn consumes the wanted items before the thanks line is spoken.
        kit.AddChoice(hub, TurnIn, "turn in", () =>
            CampQuests.Active(c).Kind == ErrandKind.Fetch && CampQuests.CanTurnIn(c),
            kit.Chain(kit.Act($"{c.Id}: turn in", () => CampQuests.TurnIn(c)), kit.Lines(hub, Thanks)));
        kit.AddChoice(hub, Reminder, "reminder", () =>
            CampQuests.Active(c).Kind == ErrandKind.Fetch && !CampQuests.CanTurnIn(c),
            kit.SayLater(() => FetchOffer(CampQuests.WantedOf(c, CampQuests.Active(c))?.Text), hub));

        // The willing camp teaches the quieting rune.
        if (c.Kind == RallyKind.Willing)
        {
            // The condition reads the first local character, so the choice disappears once the
            // rune is known.
            kit.AddChoice(hub, "Teach me how to quiet the leash.", "teach",
                () => !QuietingRune.Known(CharacterManager.Instance.GetFirstLocalCharacter()), RallyDialogue.Teach(kit, hub));
        }

        // The stalls this camp offers.
        foreach (MerchantKind kind in CampMerchants.Kinds)
        {
            // One choice per merchant kind, listed only if this camp's Offered array contains that
            // kind.
            kit.AddChoice(hub, CampMerchants.Choice(kind), $"stall {kind}",
                () => Array.IndexOf(CampMerchants.Offered(c), kind) >= 0,
                kit.Chain(kit.Act($"{c.Id}: stall {kind}", () => CampMerchants.Choose(c, kind)),
                          kit.Lines(hub, CampMerchants.Accepted(kind))));
        }

        // Shown once the camp has a stall kind; opening the shop ends the talk.
        kit.AddChoice(hub, CampMerchants.ShowWares, "shop", () => CampMerchants.Kind(c) != null,
            kit.Chain(kit.Act($"{c.Id}: shop", () => CampMerchants.Open(Npc(c))), farewell));

        // The greeting line plays first, then falls through to the hub.
        kit.Start(kit.Lines(hub, CampLine(c)));
        return kit.Graph;
    }
}
