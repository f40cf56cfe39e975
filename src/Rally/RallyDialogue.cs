/*
 * Builds a dialogue tree for each rally candidate from the candidate's kind and state: roaming
 * closed ones get idle lines, Willing ones rally at once and can teach the Quieting Rune, and the
 * others face a shuffled menu of arguments. Answer turns each argument into its outcome: rage for
 * the Elatt line, a refusal for a losing argument, or a Branch that rallies the candidate if the
 * argument matches Winner. Because Branch conditions run when reached, a Wild candidate's winning
 * argument is drawn the first time the player offers Kin or Training, not when the tree is built.
 */
using System.Linq;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using ImmaculateCovenant.Dialogue;

namespace ImmaculateCovenant.Rally;

/// <summary>
/// One dialogue per candidate, built from the registry. The argument outcome is a
/// question-time Branch (the tree is already on screen when the argument is made).
/// </summary>
internal static class RallyDialogue
{
	/// <summary>
	/// The strings below are the texts passed to kit.Lines and kit.Choices in the builders.
	/// </summary>
	public const string Opening = "Some of your kind are gathering. Immaculates who want to be free of the leash — together.";
	public const string Wary = "Together. Humans say that word, and then they bring nets.";
	public const string DoneTalking = "We are done talking, human.";
	public const string Willing = "I have carried runes so that my kin might choose. If others choose with me, I will not stand apart. Tell the reader in the caves to expect me.";
	public const string ButcherSuccess = "Hah. You held me off without drawing blood. Fine. Come and teach me that trick, little one.";
	public const string Rage = "That name... it burns behind my eyes. Run, human. RUN.";
	public const string QuietPreamble = "...It is quiet. Why is it quiet?";
	public const string ButcherOpening = "What sort of game is this, human?";
	public const string TeachAsk = "Teach me how to quiet the leash.";
	public const string Teaching = "Give me your hand. ...There. This does not command. It only asks the leash to be still, for a while. What they do with the silence is theirs.";
	public const string LeaveMe = "Leave me, human...";

	/// <summary>Which argument this one finds convincing. A Wild one draws his once, at random,
	/// and keeps it.</summary>
	public static RallyArgument Winner(RallyCandidate c) => c.Kind switch
	{
		RallyKind.Wild => WildWinner(c),
		RallyKind.Butcher => RallyArgument.Training,
		_ => RallyArgument.Kin,
	};

	/// <summary>
	/// The draw is kept as the stack of the candidate's key event, so it survives between
	/// conversations. For example, Random.value 0.73 is not below 0.5, so the stack is raised to 2
	/// and Training wins from then on. A stack of 1 means Kin.
	/// </summary>
	private static RallyArgument WildWinner(RallyCandidate c)
	{
		if (CovenantEvents.Stack(c.KeyEvent) == 0)
			CovenantEvents.RaiseTo(c.KeyEvent, UnityEngine.Random.value < 0.5f ? 1 : 2);
		return CovenantEvents.Stack(c.KeyEvent) == 2 ? RallyArgument.Training : RallyArgument.Kin;
	}

	/// <summary>
	/// Order matters: choice i of an argument menu is connected to the answer for Arguments[i].
	/// Elatt has no Fails text because Answer never reads it for that argument.
	/// </summary>
	public static readonly (RallyArgument Id, string Text, string Fails)[] Arguments =
	[
		(RallyArgument.Kin, "Come with those who want what you want. That is all we are: kin, bound by a shared aim.", "Kin? My kin are the ones who kill beside me. You offer me strangers."),
		(RallyArgument.Training, "Come when you find the time and we will fight together, learning from each other, becoming stronger.", "Fight beside a human, for sport? I have no use for games."),
		(RallyArgument.Protection, "Join us and you'll be safe. No more hunters, no more Wolfgang contracts.", "There is no such thing as safety. I will keep my own claws."),
		(RallyArgument.Cure, "We can free you. A mage's runes could quiet the Scourge in you for good.", "Free me? You mean change me, so I fit better in your hands. A leash with runes carved on it is still a leash."),
		(RallyArgument.Elatt, "Elatt's faithful hunt your kind. Stand with us against them.", null),
	];

	/// <summary>
	/// Only Kin and Training can win, so Protection and Cure always lead to a refusal.
	/// </summary>
	public static readonly System.Collections.Generic.Dictionary<RallyArgument, string> Success = new()
	{
		[RallyArgument.Kin] = "Kin... yes. A pack that hunts for something other than his light. I did not know such a pack could exist. Show me where it sleeps.",
		[RallyArgument.Training] = "You held me without breaking me. Yes. Teach me that, and I will teach you what I know of claws.",
	};

	/// <summary>An immaculate with nothing left reduces to a few idle lines; a Willing one also
	/// offers the Quieting Rune, which anyone can be taught once.</summary>
	public static DialogueTreeExt Build(RallyCandidate c)
	{
		var kit = DialogueKit.NewTree("ImmCov_Rally_" + c.Id, c.ActorKey ?? "Horror_Immaculate");
		var done = kit.End();
		// The same node serves the opening refusal branch and the end of every lost argument.
		var refusedForGood = kit.Lines(done, DoneTalking);

		// A roaming candidate who is rallied, refused or dead only says these two lines and then
		// ends.
		if (c.Roaming && c.Closed)
		{
			kit.Start(kit.Lines(done, QuietPreamble, LeaveMe));
			return kit.Graph;
		}

		Node outcome;
		if (c.Kind == RallyKind.Willing)
		{
			// The Willing line is spoken first, then the rally runs, then the tree ends.
			outcome = kit.Lines(kit.Chain(kit.Act($"rally {c.Id}", () => RallyActions.Rally(c)), done), Willing);
		}
		else
		{
			var args = kit.Choices(Arguments.Select(a => a.Text).ToArray());
			for (var i = 0; i < Arguments.Length; i++)
				kit.Graph.ConnectNodes(args, Answer(kit, c, Arguments[i].Id, Arguments[i].Fails, refusedForGood, done), i);
			// The Wary line comes first, then the arguments are reshuffled, so each viewing shows
			// a new order.
			outcome = kit.Lines(kit.Chain(kit.Act($"shuffle the arguments", () => Shuffle(args)), args), Wary);
		}

		MultipleChoiceNodeExt menu;
		if (c.Kind == RallyKind.Willing)
		{
			menu = kit.Choices(Opening, TeachAsk, "Farewell.");
			kit.Graph.ConnectNodes(menu, outcome, 0);
			kit.Graph.ConnectNodes(menu, Teach(kit, menu), 1);
			kit.Graph.ConnectNodes(menu, done, 2);
			// Index 1 must stay the TeachAsk choice, or the condition hides the wrong option.
			TeachCondition(menu, 1);
		}
		else
		{
			menu = kit.Choices(Opening, "Farewell.");
			kit.Graph.ConnectNodes(menu, outcome, 0);
			kit.Graph.ConnectNodes(menu, done, 1);
		}

		// Only Wild candidates open with the quiet line before the menu.
		var openingNode = c.Kind == RallyKind.Wild ? kit.Lines(menu, QuietPreamble) : menu;
		// Checked when the tree starts, so a refusal made earlier sends the player straight to
		// DoneTalking.
		kit.Start(kit.Branch($"{c.Id} refused", () => c.Refused, refusedForGood, openingNode));
		return kit.Graph;
	}

	/// <summary>Teaching leads back to the menu. The offer sits behind a condition, so it is gone
	/// once the rune is known.</summary>
	public static Node Teach(DialogueKit kit, Node back) => kit.Chain(
		kit.Act("teach the Quieting Rune", () => QuietingRune.Teach(CharacterManager.Instance.GetFirstLocalCharacter())),
		kit.Lines(back, Teaching));

	public static void TeachCondition(MultipleChoiceNodeExt menu, int index) =>
		menu.availableChoices[index].condition = new DelegateCondition
		{
			Label = "Quieting Rune not known",
			Check = () => !QuietingRune.Known(CharacterManager.Instance.GetFirstLocalCharacter()),
		};

	/// <summary>The Butcher's trial: the same arguments, opened by his own line.</summary>
	public static DialogueTreeExt BuildButcher(RallyCandidate c)
	{
		// The Butcher's trial starts straight at his opening line. refusedForGood is reached only
		// after a lost argument.
		var kit = DialogueKit.NewTree("ImmCov_Rally_" + c.Id + "_trial", c.Speaker);
		var done = kit.End();
		var refusedForGood = kit.Lines(done, DoneTalking);
		var args = kit.Choices(Arguments.Select(a => a.Text).ToArray());
		for (var i = 0; i < Arguments.Length; i++)
			kit.Graph.ConnectNodes(args, Answer(kit, c, Arguments[i].Id, Arguments[i].Fails, refusedForGood, done), i);
		kit.Start(kit.Lines(kit.Chain(
			kit.Act("shuffle the arguments", () => Shuffle(args)), args),
			ButcherOpening));
		return kit.Graph;
	}

	/// <summary>
	/// Returns the node that choosing argument arg leads to for candidate c.
	/// </summary>
	private static Node Answer(DialogueKit kit, RallyCandidate c, RallyArgument arg, string? fails,
		Node refusedForGood, Node end)
	{
		// Elatt always ends the talk after the Rage line. The Butcher is marked as refused, and
		// anyone else is marked hostile.
		var fatal = arg == RallyArgument.Elatt;
		if (fatal)
			return c.Kind == RallyKind.Butcher
				? kit.Lines(kit.Chain(kit.Act($"{c.Id} refuses", () => RallyActions.Refuse(c)), end), Rage)
				: kit.Lines(kit.Chain(kit.Act($"{c.Id} enraged", () => RallyActions.Enrage(c)), end), Rage);

		// The null-forgiving operator holds here because Elatt, the only entry without Fails text,
		// returned above.
		var fail = kit.Lines(kit.Chain(kit.Act($"{c.Id} refuses", () => RallyActions.Refuse(c)), refusedForGood), fails!);
		if (!Success.TryGetValue(arg, out var text))
			return fail;

		if (arg == RallyArgument.Training && c.Kind == RallyKind.Butcher)
			text = ButcherSuccess;
		var win = kit.Lines(kit.Chain(kit.Act($"rally {c.Id}", () => RallyActions.Rally(c)), end), text);
		// For example, a Wild candidate whose key stack is 2 who is offered Kin takes the fail
		// path: Kin's Fails line, the refusal, then DoneTalking.
		return kit.Branch($"{c.Id}: {arg} wins", () => Winner(c) == arg, win, fail);
	}

	/// <summary>Shuffles the argument lines. It moves the connections with the lines, so the
	/// menu cannot desync.</summary>
	internal static void Shuffle(MultipleChoiceNodeExt menu)
	{
		// This is a Fisher–Yates shuffle. Range with ints excludes its maximum, so i + 1 lets an
		// entry stay in place. It assumes choices and connections share count and order.
		var lines = menu.availableChoices;
		var links = menu.outConnections;
		for (var i = lines.Count - 1; i > 0; i--)
		{
			var j = UnityEngine.Random.Range(0, i + 1);
			(lines[i], lines[j]) = (lines[j], lines[i]);
			(links[i], links[j]) = (links[j], links[i]);
		}
	}
}
