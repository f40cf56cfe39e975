// Stand-in for NodeCanvas: behaviour trees as graphs of nodes with tasks (NodeCanvas.BehaviourTrees); not the real library.
using NodeCanvas.Framework;
using UnityEngine;

namespace NodeCanvas.BehaviourTrees
{
    /// Ticked from its prime node by its owner.
    public class BehaviourTree : Graph
    {
        public Status Tick(Component agent, IBlackboard blackboard) => primeNode is BTNode n ? n.Execute(agent, blackboard) : Status.Failure;
    }

    /// Runs its own instance of the tree, made when it starts, one tick a frame.
    public class BehaviourTreeOwner : GraphOwner<BehaviourTree>
    {
        void Start() { if (graph != null) graph = (BehaviourTree)GetInstance(graph); }
        void Update() { if (graph != null) graph.Tick(this, blackboard); }
    }

    public abstract class BTNode : Node
    {
        public virtual Status Execute(Component agent, IBlackboard blackboard) => Status.Success;
    }

    /// Takes its first child when the condition holds, its second when not.
    public class BinarySelector : BTNode, ITaskAssignable
    {
        public ConditionTask condition { get; set; }
        public Task task { get => condition; set => condition = (ConditionTask)value; }
        public override int maxOutConnections => 2;

        public override Status Execute(Component agent, IBlackboard blackboard)
        {
            int i = condition == null || condition.CheckCondition(agent, blackboard) ? 0 : 1;
            return i < outConnections.Count ? ((BTNode)outConnections[i].targetNode).Execute(agent, blackboard) : Status.Failure;
        }
    }

    public class ActionNode : BTNode, ITaskAssignable
    {
        public ActionTask action { get; set; }
        public Task task { get => action; set => action = (ActionTask)value; }
        public override int maxOutConnections => 0;

        public override Status Execute(Component agent, IBlackboard blackboard) => action == null ? Status.Success : action.ExecuteAction(agent, blackboard);
    }
}
