// Stand-in for NodeCanvas: the dialogue tree's nodes, with the game's Ext nodes (NodeCanvas.DialogueTrees); not the real library.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public abstract class DTNode : Node
    {
        string _actorName = "INSTIGATOR";
        public void SetActorName(string name) => _actorName = name;
        public override int maxOutConnections => 1;
        internal abstract void Run(DialogueTree tree);
    }

    public class StatementNodeExt : DTNode
    {
        public Statement statement { get; set; }
        internal override void Run(DialogueTree tree) { tree.Say(this); tree.ContinueFrom(this, 0); }
    }

    /// Offers, on entry, the choices whose condition holds (`offered`: their indices); choice i leads along link i.
    public class MultipleChoiceNodeExt : DTNode
    {
        public class Choice
        {
            public Choice(Statement statement) { this.statement = statement; }
            public Statement statement;
            public ConditionTask condition;
        }

        public List<Choice> availableChoices = new();
        public List<int> offered = new();
        public override int maxOutConnections => -1;

        /// A link beyond the choices brings a new choice at its port.
        public override void OnChildConnected(int index) { if (availableChoices.Count < outConnections.Count) availableChoices.Insert(index, new Choice(new Statement("..."))); }
        public override void OnChildDisconnected(int index) { if (availableChoices.Count > outConnections.Count && index < availableChoices.Count) availableChoices.RemoveAt(index); }

        internal override void Run(DialogueTree tree)
        {
            offered.Clear();
            for (var i = 0; i < availableChoices.Count; i++)
                if (availableChoices[i].condition is not { } c || c.CheckCondition(tree.agent, tree.blackboard)) offered.Add(i);
            if (outConnections.Count == 0 || offered.Count == 0) tree.Stop(false);
        }

        internal override IEnumerable<Task> GetTasks() => availableChoices.Select(c => (Task)c.condition);
        internal override void CopyParts()
        {
            availableChoices = availableChoices.Select(c => new Choice(c.statement) { condition = (ConditionTask)c.condition?.Duplicate() }).ToList();
            offered = new();
        }
    }

    public class ActionNode : DTNode, ITaskAssignable
    {
        public ActionTask action { get; set; }
        public Task task { get => action; set => action = (ActionTask)value; }

        internal override void Run(DialogueTree tree)
        {
            if (action == null) { tree.Stop(false); return; }
            action.status = Status.Resting;
            if (action.ExecuteAction(tree.agent, tree.blackboard) != Status.Running) Done(tree);
            else if ((tree.agent as MonoBehaviour ?? (tree.agent ? tree.agent.GetComponent<MonoBehaviour>() : null)) is { } runner) runner.StartCoroutine(Wait(tree));
        }

        IEnumerator Wait(DialogueTree tree)
        {
            while (tree.isRunning && tree.currentNode == this && action.status == Status.Running)
            {
                yield return null;
                if (action.status == Status.Running) action.ExecuteAction(tree.agent, tree.blackboard);
            }
            Done(tree);
        }

        void Done(DialogueTree tree)
        {
            if (action.status == Status.Success) tree.ContinueFrom(this, 0);
            else if (tree.isRunning && tree.currentNode == this) tree.Stop(false);
        }
    }

    /// Link 0 when the condition holds, link 1 when not.
    public class ConditionNode : DTNode, ITaskAssignable
    {
        public ConditionTask condition { get; set; }
        public Task task { get => condition; set => condition = (ConditionTask)value; }
        public override int maxOutConnections => 2;

        internal override void Run(DialogueTree tree)
        {
            if (condition == null || outConnections.Count == 0) tree.Stop(false);
            else tree.ContinueFrom(this, condition.CheckCondition(tree.agent, tree.blackboard) ? 0 : 1);
        }
    }

    public class FinishNode : DTNode
    {
        public override int maxOutConnections => 0;
        /// <summary>
        /// This stub always stops the tree as a success, whereas NodeCanvas's FinishNode stops it
        /// with its configurable finish state.
        /// </summary>
        internal override void Run(DialogueTree tree) => tree.Stop(true);
    }
}
