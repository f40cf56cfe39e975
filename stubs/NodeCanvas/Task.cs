// Stand-in for NodeCanvas: tasks, task lists and parameters (NodeCanvas.Framework); not the real library.
using System.Collections.Generic;
using System.Linq;
using NodeCanvas.Framework.Internal;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public class BBParameter<T>
    {
        /// <summary>
        /// Here value is a plain stored property even when name is set; in NodeCanvas a parameter
        /// bound by name to a blackboard variable reads and writes that variable.
        /// </summary>
        public T value { get; set; }
        public string name { get; set; }
    }

    public abstract class Task
    {
        TaskAgentParameter overrideAgent;
        public bool isActive { get; set; } = true;
        public Component agent { get; private set; }
        public IBlackboard blackboard { get; private set; }
        public virtual string info => GetType().Name;

        /// The agent is the override agent's object when one is bound, else the one given.
        protected void Set(Component agent, IBlackboard blackboard)
        {
            var o = overrideAgent?.value;
            this.agent = o ? o as Component ?? (o as GameObject)?.transform : agent;
            this.blackboard = blackboard;
        }

        internal virtual IEnumerable<Task> SubTasks() => Enumerable.Empty<Task>();
        internal virtual void CopyParts() { }
        internal Task Duplicate() { var t = (Task)MemberwiseClone(); t.CopyParts(); return t; }
    }

    /// Runs from OnExecute, and OnUpdate on each later tick, until EndAction.
    public abstract class ActionTask : Task
    {
        public Status status { get; internal set; } = Status.Resting;

        public Status ExecuteAction(Component agent, IBlackboard blackboard)
        {
            if (!isActive) return Status.Failure;
            if (status == Status.Running) { OnUpdate(); return status; }
            Set(agent, blackboard);
            status = Status.Running;
            OnExecute();
            if (status == Status.Running) OnUpdate();
            return status;
        }

        public void EndAction(bool success = true) { if (status == Status.Running) status = success ? Status.Success : Status.Failure; }
        public virtual void OnExecute() { }
        public virtual void OnUpdate() { }
    }

    public abstract class ConditionTask : Task
    {
        public bool invert { get; set; }

        public bool CheckCondition(Component agent, IBlackboard blackboard)
        {
            if (!isActive) return false;
            Set(agent, blackboard);
            return invert ? !OnCheck() : OnCheck();
        }

        public virtual bool OnCheck() => true;
    }

    public class ActionList : ActionTask
    {
        public enum ActionsExecutionMode { ActionsRunInSequence, ActionsRunInParallel }
        public ActionsExecutionMode executionMode;
        public List<ActionTask> actions = new();
        int current;

        public override void OnExecute() { current = 0; foreach (var a in actions) a.status = Status.Resting; }

        public override void OnUpdate()
        {
            var running = false;
            for (; current < actions.Count; current++)
            {
                var a = actions[current];
                if (!a.isActive) continue;
                var s = a.status is Status.Success or Status.Failure ? a.status : a.ExecuteAction(agent, blackboard);
                if (s == Status.Failure) { EndAction(false); return; }
                if (s != Status.Running) continue;
                if (executionMode == ActionsExecutionMode.ActionsRunInSequence) return;
                running = true;
            }
            if (executionMode == ActionsExecutionMode.ActionsRunInParallel) current = 0;
            if (!running) EndAction(true);
        }

        internal override IEnumerable<Task> SubTasks() => actions;
        internal override void CopyParts() => actions = actions.Select(a => (ActionTask)a.Duplicate()).ToList();
    }

    public class ConditionList : ConditionTask
    {
        public enum ConditionsCheckMode { AllTrueRequired, AnyTrueSuffice }
        public ConditionsCheckMode checkMode;
        public List<ConditionTask> conditions = new();

        /// A list inside a list is refused.
        public void AddCondition(ConditionTask condition)
        {
            if (condition is ConditionList) { Debug.LogWarning("A ConditionList cannot be added to a ConditionList."); return; }
            conditions.Add(condition);
        }

        public override bool OnCheck()
        {
            var passed = 0;
            foreach (var c in conditions)
            {
                if (!c.isActive) { passed++; continue; }
                if (c.CheckCondition(agent, blackboard)) { if (checkMode == ConditionsCheckMode.AnyTrueSuffice) return true; passed++; }
                else if (checkMode == ConditionsCheckMode.AllTrueRequired) return false;
            }
            return passed == conditions.Count;
        }

        internal override IEnumerable<Task> SubTasks() => conditions;
        internal override void CopyParts() => conditions = conditions.Select(c => (ConditionTask)c.Duplicate()).ToList();
    }
}

namespace NodeCanvas.Framework.Internal
{
    public class TaskAgentParameter : BBParameter<UnityEngine.Object> { }
}
