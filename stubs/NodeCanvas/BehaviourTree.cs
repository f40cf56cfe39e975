// Stand-in for NodeCanvas: behaviour trees as graphs of nodes with tasks (NodeCanvas.BehaviourTrees); not the real library.
using NodeCanvas.Framework;

namespace NodeCanvas.BehaviourTrees
{
    public class BehaviourTree : Graph { }
    public class BehaviourTreeOwner : GraphOwner<BehaviourTree> { }
    public abstract class BTNode : Node { }

    /// Takes its first child when the condition holds, its second when not.
    public class BinarySelector : BTNode, ITaskAssignable
    {
        public ConditionTask condition { get; set; }
        public Task task { get => condition; set => condition = (ConditionTask)value; }
        public override int maxOutConnections => 2;
    }

    public class ActionNode : BTNode, ITaskAssignable
    {
        public ActionTask action { get; set; }
        public Task task { get => action; set => action = (ActionTask)value; }
        public override int maxOutConnections => 0;
    }
}
