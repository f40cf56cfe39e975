// Stand-in for NodeCanvas: dialogue trees, their controller and actors (NodeCanvas.DialogueTrees); not the real library.
using System;
using System.Runtime.CompilerServices;
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.DialogueTrees
{
    public interface IDialogueActor { Transform transform { get; } }

    /// Keeps the name it is given; nothing shows it here.
    public class DialogueActor : MonoBehaviour, IDialogueActor
    {
        string _name;
        public void SetName(string name) => _name = name;
    }

    public class Statement
    {
        public Statement(string text) { this.text = text; }
        public string text { get; set; }
        public string meta { get; set; }
    }

    /// Runs from its prime node. Lines go on at once (each is raised through OnSay); a menu waits
    /// for SelectOption; an action that is still running waits for its EndAction.
    public class DialogueTree : Graph
    {
        public static DialogueTree currentDialogue { get; private set; }
        /// Raised for each line as it is said.
        public static event Action<StatementNodeExt> OnSay;
        public DTNode currentNode { get; private set; }
        Action<bool> onFinish;
        bool entering, queued;

        public void StartGraph(Component agent, IBlackboard blackboard, Action<bool> callback = null)
        {
            if (isRunning) { onFinish += callback; return; }
            if (primeNode == null) { Debug.LogWarning($"Dialogue '{name}' has no start node."); return; }
            if (currentDialogue != null && currentDialogue != this) currentDialogue.Stop(false);
            this.agent = agent;
            this.blackboard = blackboard;
            onFinish = callback;
            isRunning = true;
            currentDialogue = this;
            Enter((DTNode)primeNode);
        }

        /// Goes on along the current node's link `index`; with no such link the dialogue ends.
        public void Continue(int index = 0)
        {
            if (!isRunning) return;
            if (index < 0 || index >= currentNode.outConnections.Count) Stop(true);
            else Enter((DTNode)currentNode.outConnections[index].targetNode);
        }

        /// The player's pick at the current menu, by the choice's index; false when that choice is not offered.
        public bool SelectOption(int index)
        {
            if (!isRunning || currentNode is not MultipleChoiceNodeExt m || !m.offered.Contains(index)) return false;
            Continue(index);
            return true;
        }

        public void Stop(bool success = true)
        {
            if (!isRunning) return;
            isRunning = false;
            currentNode = null;
            if (currentDialogue == this) currentDialogue = null;
            var done = onFinish;
            onFinish = null;
            done?.Invoke(success);
        }

        internal void Say(StatementNodeExt node) => OnSay?.Invoke(node);
        internal void ContinueFrom(DTNode node, int index) { if (isRunning && currentNode == node) Continue(index); }

        void Enter(DTNode node)
        {
            currentNode = node;
            if (entering) { queued = true; return; }
            entering = true;
            try { do { queued = false; currentNode.Run(this); } while (queued && isRunning); }
            finally { entering = false; }
        }
    }

    public class DialogueTreeExt : DialogueTree { }

    public class DialogueTreeController : GraphOwner<DialogueTree>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Graph GetInstance(Graph originalGraph) => base.GetInstance(originalGraph);

        /// Runs this owner's instance of its graph, with the instigator (else this controller) as the agent.
        public void StartDialogue(IDialogueActor instigator = null, Action<bool> callback = null)
        {
            graph = (DialogueTree)GetInstance(graph);
            if (graph != null) graph.StartGraph(instigator as Component ?? (Component)instigator?.transform ?? this, blackboard, callback);
        }
    }
}
