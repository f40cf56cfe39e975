using System;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace ImmaculateCovenant.Dialogue;

// Helpers for writing dialogue graphs in code.
//
// A graph is a NodeCanvas.DialogueTrees.DialogueTree (a ScriptableObject).
// A selected menu option (a statement) leads to the node connected after it;
// quest steps run from an ActionNode attached after the statement.

// ---- Custom actions and conditions (use NodeCanvas.Tasks / NodeCanvas.Framework) ----

/// Runs a C# delegate when the node is reached.
/// By default it runs only on the host or offline, not on a non-master client.
internal class DelegateAction : ActionTask
{
    public Action Run;
    public string Label;
    public bool HostOnly = true;

    public override string info => Label ?? "C# action";

    public override void OnExecute()
    {
        try
        {
            // Offline, isNonMasterClientInRoom is false, so the delegate runs. Only a non-master
            // client in a room skips it while HostOnly is set.
            if (!HostOnly || !PhotonNetwork.isNonMasterClientInRoom) Run?.Invoke();
        }
        catch (Exception e) { Plugin.Log.LogError($"Action '{Label}' threw: {e}"); }
        // EndAction runs even when the delegate throws, so the dialogue always moves past this
        // node.
        EndAction(true);
    }
}

/// Evaluates a C# delegate for a menu option's availability or a branch check.
internal class DelegateCondition : ConditionTask
{
    public Func<bool> Check;
    public string Label;
    public override string info => Label ?? "C# condition";
    public override bool OnCheck()
    {
        // A missing delegate or an exception counts as false, which hides the option or takes the
        // 'no' path.
        try { return Check != null && Check(); }
        catch (Exception e) { Plugin.Log.LogError($"Condition '{Label}' threw: {e}"); return false; }
    }
}

// ---- DSL ----

internal sealed class DialogueKit
{
    public readonly DialogueTreeExt Graph;
    public readonly string Actor;

    public DialogueKit(DialogueTree graph, string fallbackActor)
    {
        Graph = (DialogueTreeExt)graph;
        // Take the actor from the nodes the game already authored in this
        // graph, so his lines stay exactly as they were written.
        Actor = graph.allNodes.OfType<StatementNodeExt>()
                     .Select(n => Traverse.Create(n).Field<string>("_actorName").Value)
                     .Where(a => !string.IsNullOrEmpty(a) && a != "Instigator")
                     .FirstOrDefault()
                 ?? fallbackActor;
    }

    public static DialogueKit NewTree(string name, string actor)
    {
        var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
        graph.name = name;
        return new DialogueKit(graph, actor);
    }

    /// Mark the node the dialogue enters at when someone speaks to him.
    public DialogueKit Start(Node first) { Graph.primeNode = first; return this; }

    /// A spoken line by the given actor.
    public StatementNodeExt SayAs(string actor, string text)
    {
        var n = Graph.AddNode<StatementNodeExt>();
        n.statement = new Statement(text);
        n.SetActorName(actor);
        return n;
    }

    /// A line whose text is decided when the player reaches it. The returned
    /// action node sets the text, then leads to the line and on to 'back'.
    public Node SayLater(Func<string> text, Node back = null, string actor = null)
    {
        var line = actor == null ? Say("...") : SayAs(actor, "...");
        // The lambda captures this line and builds its text anew each time the node runs, so the
        // text reflects the state at that moment.
        var fill = Act("text", () => line.statement = new Statement(text()));
        // clients set the text too
        ((DelegateAction)fill.action).HostOnly = false;
        Graph.ConnectNodes(fill, line);
        if (back != null) Graph.ConnectNodes(line, back);
        return fill;
    }

    /// Route by a predicate after a preceding node: branch(label, check, yes, no).
    public Node Branch(string label, Func<bool> check, Node yes, Node no)
    {
        var c = If(label, check);
        // Connection order matters: the first link is the 'yes' path and the second is the 'no'
        // path.
        Graph.ConnectNodes(c, yes);
        Graph.ConnectNodes(c, no);
        return c;
    }

    /// A bare node that ends the dialogue when reached.
    public FinishNode End() => Graph.AddNode<FinishNode>();

    /// A spoken line by the graph's own actor.
    public StatementNodeExt Say(string text)
    {
        var n = Graph.AddNode<StatementNodeExt>();
        n.statement = new Statement(text);
        n.SetActorName(Actor);
        return n;
    }

    /// A thought of the player's own, with an empty actor name.
    public StatementNodeExt Think(string text)
    {
        var n = Graph.AddNode<StatementNodeExt>();
        n.statement = new Statement(text);
        n.SetActorName("");
        return n;
    }

    /// A multiple-choice menu with one option per text (connections added by callers).
    public MultipleChoiceNodeExt Choices(params string[] texts)
    {
        var n = Graph.AddNode<MultipleChoiceNodeExt>();
        foreach (var t in texts)
            n.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(t)));
        return n;
    }

    /// A node that runs a quest step when dialogue reaches it.
    public ActionNode Act(string label, Action run)
    {
        var n = Graph.AddNode<ActionNode>();
        n.action = new DelegateAction { Label = label, Run = run };
        return n;
    }

    /// A node that branches on a C# check (ConditionNode).
    public ConditionNode If(string label, Func<bool> check)
    {
        var n = Graph.AddNode<ConditionNode>();
        n.condition = new DelegateCondition { Label = label, Check = check };
        return n;
    }

    /// Connect nodes in order, returning the first.
    public Node Chain(params Node[] nodes)
    {
        // Links the nodes pairwise in order. A single node is returned unconnected, and an empty
        // array throws at nodes[0].
        for (int i = 1; i < nodes.Length; i++) Graph.ConnectNodes(nodes[i - 1], nodes[i]);
        return nodes[0];
    }

    /// Say a list of lines, then continue to 'then' (or stop if null).
    public Node Lines(Node then, params string[] texts)
    {
        // Every line is spoken by the graph's own actor. With no texts, the result is simply
        // 'then'.
        var seq = texts.Select(t => (Node)Say(t)).ToList();
        if (then != null) seq.Add(then);
        return Chain(seq.ToArray());
    }

    /// Add a menu choice that routes to 'target' when its condition holds.
    public void AddChoice(MultipleChoiceNodeExt menu, string text, string label, Func<bool> condition, Node target)
    {
        int idx = Math.Max(0, menu.availableChoices.Count - 1);
        Graph.ConnectNodes(menu, target, idx);
        var c = menu.availableChoices[idx];
        c.statement = new Statement(text);
        c.condition = new DelegateCondition { Label = label, Check = condition };
    }

    /// Find an existing menu by the meta key of one of its statements (stable in the
    /// vanilla graph, unlike index positions) or by the visible text.
    public MultipleChoiceNodeExt FindMenu(string metaKey, string text)
        => Graph.allNodes.OfType<MultipleChoiceNodeExt>()
            .FirstOrDefault(n => n.availableChoices.Any(c =>
                c.statement != null && (c.statement.meta == metaKey || c.statement.text == text)));
}
