// Stand-in for NodeCanvas: the components that own graphs (NodeCanvas.Framework); not the real library.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public abstract class GraphOwner : MonoBehaviour
    {
        static readonly ConditionalWeakTable<GraphOwner, Dictionary<Graph, Graph>> instances = new();

        public IBlackboard blackboard { get; set; }

        /// This owner's own copy of the graph, made once per original and bound to this owner.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Graph GetInstance(Graph originalGraph)
        {
            if (originalGraph == null) return null;
            var mine = instances.GetOrCreateValue(this);
            Graph instance;
            if (mine.ContainsValue(originalGraph)) instance = originalGraph;
            else if (!mine.TryGetValue(originalGraph, out instance)) mine[originalGraph] = instance = originalGraph.Clone();
            instance.agent = this;
            instance.blackboard = blackboard;
            return instance;
        }
    }

    public abstract class GraphOwner<T> : GraphOwner where T : Graph
    {
        T _graph;
        public T graph { get => _graph; set => _graph = value; }
    }
}
