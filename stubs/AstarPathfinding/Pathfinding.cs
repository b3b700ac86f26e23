// Stand-in for the A* Pathfinding Project: AstarPath and Seeker hold their settings; with no graph scanned, a path goes straight from start to end.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public delegate void OnPathDelegate(Path p);

    public enum PathCompleteState
    {
        NotCalculated,
        Error,
        Complete,
        Partial,
    }

    /// <summary>Integer world position (millimetres), as the graphs store node positions.</summary>
    public struct Int3
    {
        public const int Precision = 1000;

        public int x;
        public int y;
        public int z;

        public Int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Int3(Vector3 position)
        {
            x = (int)Math.Round(position.x * Precision);
            y = (int)Math.Round(position.y * Precision);
            z = (int)Math.Round(position.z * Precision);
        }

        public static explicit operator Vector3(Int3 p)
        {
            return new Vector3(p.x / (float)Precision, p.y / (float)Precision, p.z / (float)Precision);
        }

        public static explicit operator Int3(Vector3 p)
        {
            return new Int3(p);
        }
    }

    public abstract class GraphNode
    {
        public Int3 position;
        public bool Walkable { get; set; } = true;
        public uint Tag { get; set; }
        public uint Penalty { get; set; }
        public uint Area { get; set; }
        public uint GraphIndex { get; set; }
        public int NodeIndex { get; set; }
        public bool Destroyed => false;

        public abstract bool ContainsConnection(GraphNode node);
        public abstract void AddConnection(GraphNode node, uint cost);
        public abstract void RemoveConnection(GraphNode node);
        public virtual void ClearConnections(bool alsoReverse) { }
        public abstract void GetConnections(Action<GraphNode> action);
    }

    public class GridNode : GraphNode
    {
        private readonly List<GraphNode> connections = new List<GraphNode>();

        public int XCoordinateInGrid { get; set; }
        public int ZCoordinateInGrid { get; set; }
        public bool HasConnectionsToAllEightNeighbours { get; set; }
        public bool EdgeNode { get; set; }

        public override bool ContainsConnection(GraphNode node) { return connections.Contains(node); }
        public override void AddConnection(GraphNode node, uint cost) { if (!connections.Contains(node)) connections.Add(node); }
        public override void RemoveConnection(GraphNode node) { connections.Remove(node); }
        public override void ClearConnections(bool alsoReverse) { connections.Clear(); }
        public void ClearCustomConnections(bool alsoReverse) { connections.Clear(); }
        public override void GetConnections(Action<GraphNode> action) { foreach (GraphNode n in connections.ToArray()) action(n); }
    }

    public abstract class NavGraph
    {
        public uint graphIndex;
        public string name;
        public bool drawGizmos;

        public abstract int CountNodes();
        public virtual void GetNodes(Action<GraphNode> action) { }

        /// <summary>The closest suitable node of this graph, however far.</summary>
        public NNInfo GetNearestForce(Vector3 position, NNConstraint constraint)
        {
            GraphNode best = null;
            float bestDistance = float.PositiveInfinity;
            GetNodes(node =>
            {
                if (constraint != null && !constraint.Suitable(node)) return;
                float d = ((Vector3)node.position - position).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = node;
                }
            });
            return new NNInfo(best, best != null ? (Vector3)best.position : position);
        }
    }

    public class GridGraph : NavGraph
    {
        public int width;
        public int depth;
        public float nodeSize = 1f;
        public Vector3 center;
        public GridNode[] nodes = new GridNode[0];

        public override int CountNodes() { return nodes.Length; }
        public override void GetNodes(Action<GraphNode> action) { foreach (GridNode n in nodes) if (n != null) action(n); }

        public GridNode GetNode(int x, int z)
        {
            int i = z * width + x;
            return x >= 0 && z >= 0 && x < width && z < depth && i < nodes.Length ? nodes[i] : null;
        }

        public void CalculateConnectionsForCellAndNeighbours(int x, int z) { }
        public void CalculateConnections(int x, int z) { }
    }

    public struct GraphMask
    {
        public int value;

        public GraphMask(int value)
        {
            this.value = value;
        }

        public static GraphMask everything => new GraphMask(-1);

        public static GraphMask FromGraph(NavGraph graph)
        {
            return graph == null ? new GraphMask(0) : new GraphMask(1 << (int)graph.graphIndex);
        }

        public static GraphMask FromGraphName(string graphName)
        {
            return everything;
        }

        public bool Contains(int graphIndex) { return (value >> graphIndex & 1) != 0; }

        public static implicit operator int(GraphMask mask) { return mask.value; }
        public static implicit operator GraphMask(int mask) { return new GraphMask(mask); }
        public static GraphMask operator |(GraphMask a, GraphMask b) { return new GraphMask(a.value | b.value); }
        public static GraphMask operator &(GraphMask a, GraphMask b) { return new GraphMask(a.value & b.value); }
    }

    public class NNConstraint
    {
        public GraphMask graphMask = -1;
        public bool constrainArea;
        public int area = -1;
        public bool constrainWalkability = true;
        public bool walkable = true;
        public bool distanceXZ;
        public bool constrainTags = true;
        public int tags = -1;
        public bool constrainDistance = true;

        public static NNConstraint Default => new NNConstraint();

        public static NNConstraint None => new NNConstraint
        {
            constrainWalkability = false,
            constrainArea = false,
            constrainTags = false,
            constrainDistance = false,
            graphMask = -1,
        };

        public virtual bool Suitable(GraphNode node)
        {
            if (node == null) return false;
            if (constrainWalkability && node.Walkable != walkable) return false;
            if (constrainTags && (tags >> (int)node.Tag & 1) == 0) return false;
            return true;
        }
    }

    public struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;

        public NNInfo(GraphNode node, Vector3 position)
        {
            this.node = node;
            this.position = position;
        }

        public static explicit operator Vector3(NNInfo info) { return info.position; }
        public static explicit operator GraphNode(NNInfo info) { return info.node; }
    }

    public class GraphUpdateObject
    {
        public Bounds bounds;
        public bool updatePhysics = true;
        public bool resetPenaltyOnPhysics = true;
        public bool updateErosion = true;
        public NNConstraint nnConstraint = NNConstraint.None;
        public int addPenalty;
        public bool modifyWalkability;
        public bool setWalkability;
        public bool modifyTag;
        public int setTag;
        public bool trackChangedNodes;
        public GraphUpdateShape shape;

        public GraphUpdateObject() { }

        public GraphUpdateObject(Bounds b)
        {
            bounds = b;
        }

        /// <summary>Applies the walkability and tag changes to a node.</summary>
        public virtual void Apply(GraphNode node)
        {
            if (nnConstraint != null && !nnConstraint.Suitable(node) && nnConstraint.constrainWalkability) return;
            node.Penalty = (uint)Math.Max(0, (int)node.Penalty + addPenalty);
            if (modifyWalkability) node.Walkable = setWalkability;
            if (modifyTag) node.Tag = (uint)setTag;
        }
    }

    /// <summary>An outline (points in world space) limiting a graph update inside its bounds.</summary>
    public class GraphUpdateShape
    {
        public Vector3[] points;
        public bool convex;
        public float minimumHeight;

        public GraphUpdateShape() { }

        public GraphUpdateShape(Vector3[] points, bool convex, Matrix4x4 matrix, float minimumHeight)
        {
            this.points = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++) this.points[i] = matrix.MultiplyPoint3x4(points[i]);
            this.convex = convex;
            this.minimumHeight = minimumHeight;
        }

        /// <summary>The box around the points, at least minimumHeight tall.</summary>
        public Bounds GetBounds()
        {
            if (points == null || points.Length == 0) return new Bounds();
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            Vector3 size = b.size;
            size.y = Mathf.Max(size.y, minimumHeight);
            b.size = size;
            return b;
        }
    }

    public struct AstarWorkItem
    {
        public Action init;
        public Func<bool, bool> update;

        public AstarWorkItem(Action init, Func<bool, bool> update = null)
        {
            this.init = init;
            this.update = update;
        }

        public AstarWorkItem(Func<bool, bool> update)
        {
            init = null;
            this.update = update;
        }
    }

    public class AstarData
    {
        public NavGraph[] graphs = new NavGraph[0];

        public GridGraph gridGraph
        {
            get
            {
                foreach (NavGraph g in graphs) if (g is GridGraph grid) return grid;
                return null;
            }
        }

        /// <summary>Serialized graphs are not read: the stand-in has no graph format, so no graph is added.</summary>
        public void DeserializeGraphs(byte[] bytes)
        {
            graphs = new NavGraph[0];
        }

        public void DeserializeGraphs()
        {
            graphs = new NavGraph[0];
        }
    }
}

namespace Pathfinding.Util
{
    /// <summary>A matrix from graph space to world space.</summary>
    public class GraphTransform
    {
        public readonly Matrix4x4 matrix;
        public readonly Matrix4x4 inverseMatrix;

        public GraphTransform(Matrix4x4 matrix)
        {
            this.matrix = matrix;
            inverseMatrix = matrix.inverse;
        }

        public static readonly GraphTransform identityTransform = new GraphTransform(Matrix4x4.identity);

        public Vector3 Transform(Vector3 point) { return matrix.MultiplyPoint3x4(point); }
        public Vector3 InverseTransform(Vector3 point) { return inverseMatrix.MultiplyPoint3x4(point); }
        public Vector3 TransformVector(Vector3 vector) { return matrix.MultiplyVector(vector); }
        public Vector3 InverseTransformVector(Vector3 vector) { return inverseMatrix.MultiplyVector(vector); }
    }
}
