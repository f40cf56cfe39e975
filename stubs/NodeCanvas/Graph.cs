// Stand-in for NodeCanvas: graphs, nodes and connections (NodeCanvas.Framework); not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public interface IBlackboard { }
    public interface ITaskAssignable { Task task { get; set; } }
    /// <summary>
    /// NodeCanvas's Status also has Optional and Error values, which this stub leaves out.
    /// </summary>
    public enum Status { Failure = 0, Success = 1, Running = 2, Resting = 3 }

    public class Connection
    {
        public Connection(Node sourceNode, Node targetNode) { this.sourceNode = sourceNode; this.targetNode = targetNode; }
        public Node sourceNode { get; }
        public Node targetNode { get; }
    }

    public abstract class Node
    {
        public Graph graph { get; internal set; }
        public List<Connection> inConnections { get; private set; } = new();
        public List<Connection> outConnections { get; private set; } = new();
        public virtual int maxInConnections => -1;
        public virtual int maxOutConnections => -1;
        public virtual void OnChildConnected(int connectionIndex) { }
        public virtual void OnChildDisconnected(int connectionIndex) { }
        internal virtual IEnumerable<Task> GetTasks() => this is ITaskAssignable { task: { } t } ? new[] { t } : Enumerable.Empty<Task>();
        internal virtual void CopyParts() { }

        internal Node Duplicate(Graph owner)
        {
            var n = (Node)MemberwiseClone();
            n.graph = owner; n.inConnections = new(); n.outConnections = new();
            if (n is ITaskAssignable { task: { } t } a) a.task = t.Duplicate();
            n.CopyParts();
            return n;
        }
    }

    public abstract class Graph : ScriptableObject
    {
        public List<Node> allNodes { get; set; } = new();
        public Node primeNode { get; set; }
        public Component agent { get; set; }
        public IBlackboard blackboard { get; set; }
        public bool isRunning { get; protected set; }

        public T AddNode<T>() where T : Node => (T)AddNode(typeof(T));
        public Node AddNode(Type nodeType)
        {
            var n = (Node)Activator.CreateInstance(nodeType);
            n.graph = this;
            allNodes.Add(n);
            primeNode ??= n;
            return n;
        }

        /// Inserts the link at sourceIndex (-1: after the others); null when either node takes no more links.
        public Connection ConnectNodes(Node sourceNode, Node targetNode, int sourceIndex = -1, int targetIndex = -1)
        {
            if (sourceNode == targetNode
                || sourceNode.maxOutConnections != -1 && sourceNode.outConnections.Count >= sourceNode.maxOutConnections
                || targetNode == primeNode && targetNode.maxInConnections == 1
                || targetNode.maxInConnections != -1 && targetNode.inConnections.Count >= targetNode.maxInConnections) return null;
            if (sourceIndex == -1) sourceIndex = sourceNode.outConnections.Count;
            if (targetIndex == -1) targetIndex = targetNode.inConnections.Count;
            var c = new Connection(sourceNode, targetNode);
            sourceNode.outConnections.Insert(sourceIndex, c);
            targetNode.inConnections.Insert(targetIndex, c);
            sourceNode.OnChildConnected(sourceIndex);
            return c;
        }

        /// <summary>
        /// This stub ignores recordUndo; in NodeCanvas it only decides whether the removal is
        /// recorded for editor undo.
        /// </summary>
        public void RemoveConnection(Connection connection, bool recordUndo = true)
        {
            var i = connection.sourceNode.outConnections.IndexOf(connection);
            if (i < 0) return;
            connection.sourceNode.outConnections.RemoveAt(i);
            connection.targetNode.inConnections.Remove(connection);
            connection.sourceNode.OnChildDisconnected(i);
        }

        /// The tasks of every node (and of every menu choice), with the members of action and condition lists.
        public List<T> GetAllTasksOfType<T>() where T : Task
        {
            var all = new List<Task>();
            void Collect(Task t) { all.Add(t); foreach (var s in t.SubTasks()) Collect(s); }
            foreach (var n in allNodes) foreach (var t in n.GetTasks().Where(t => t != null)) Collect(t);
            return all.OfType<T>().ToList();
        }

        /// A copy that runs on its own: nodes, links and tasks are copied; the name stays.
        internal Graph Clone()
        {
            var g = (Graph)CreateInstance(GetType());
            g.name = name; g.agent = agent; g.blackboard = blackboard;
            var map = allNodes.ToDictionary(n => n, n => n.Duplicate(g));
            foreach (var n in allNodes)
            {
                g.allNodes.Add(map[n]);
                foreach (var c in n.outConnections)
                {
                    var d = new Connection(map[n], map[c.targetNode]);
                    map[n].outConnections.Add(d);
                    map[c.targetNode].inConnections.Add(d);
                }
            }
            g.primeNode = primeNode != null && map.TryGetValue(primeNode, out var p) ? p : null;
            return g;
        }
    }
}
