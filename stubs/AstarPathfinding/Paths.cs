// Stand-in for the A* Pathfinding Project: paths, the Seeker that completes them a frame later, the AstarPath singleton and the path modifiers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pathfinding
{
    public abstract class Path
    {
        public OnPathDelegate callback;
        public List<Vector3> vectorPath = new List<Vector3>();
        public List<GraphNode> path = new List<GraphNode>();
        public NNConstraint nnConstraint = NNConstraint.Default;
        public int[] tagPenalties = new int[32];
        public int enabledTags = -1;
        public GraphMask graphMask = -1;
        public PathCompleteState CompleteState { get; internal set; }
        public bool error => CompleteState == PathCompleteState.Error;
        public string errorLog { get; internal set; } = string.Empty;
        public float duration { get; internal set; }

        public bool IsDone() { return CompleteState != PathCompleteState.NotCalculated; }
        public void Claim(object o) { }
        public void Release(object o, bool silent = false) { }
        public void BlockUntilCalculated() { if (!IsDone()) Calculate(); }

        /// <summary>No graph blocks anything: the path is the straight line between its ends.</summary>
        internal abstract void Calculate();

        public float GetTotalLength()
        {
            float length = 0f;
            for (int i = 1; i < vectorPath.Count; i++) length += Vector3.Distance(vectorPath[i - 1], vectorPath[i]);
            return length;
        }
    }

    public class ABPath : Path
    {
        public Vector3 startPoint;
        public Vector3 endPoint;
        public Vector3 originalStartPoint;
        public Vector3 originalEndPoint;
        public GraphNode startNode;
        public GraphNode endNode;
        public bool calculatePartial;

        public static ABPath Construct(Vector3 start, Vector3 end, OnPathDelegate callback = null)
        {
            return new ABPath { startPoint = start, endPoint = end, originalStartPoint = start, originalEndPoint = end, callback = callback };
        }

        internal override void Calculate()
        {
            vectorPath = new List<Vector3> { startPoint, endPoint };
            CompleteState = PathCompleteState.Complete;
        }
    }

    /// <summary>A path that wanders: straight on in a direction, as far as its length.</summary>
    public class RandomPath : ABPath
    {
        public int searchLength;
        public int spread = 5000;
        public Vector3 aim;
        public float aimStrength;

        public static RandomPath Construct(Vector3 start, int length, OnPathDelegate callback = null)
        {
            return new RandomPath { startPoint = start, originalStartPoint = start, searchLength = length, callback = callback };
        }

        internal override void Calculate()
        {
            Vector3 direction = aim != Vector3.zero ? (aim - startPoint).normalized : UnityEngine.Random.insideUnitSphere;
            direction.y = 0f;
            if (direction == Vector3.zero) direction = Vector3.forward;
            endPoint = startPoint + direction.normalized * (searchLength / (float)Int3.Precision);
            base.Calculate();
        }
    }

    /// <summary>A path away from a point, as far as its length.</summary>
    public class FleePath : RandomPath
    {
        public static FleePath Construct(Vector3 start, Vector3 avoid, int searchLength, OnPathDelegate callback = null)
        {
            var p = new FleePath { startPoint = start, originalStartPoint = start, searchLength = searchLength, callback = callback };
            p.aim = start + (start - avoid);
            p.aimStrength = 1f;
            return p;
        }
    }

    /// <summary>Runs path requests for its object; a request completes at the next frame, and its callback is called then.</summary>
    public class Seeker : MonoBehaviour
    {
        public bool detailedGizmos;
        public int[] tagPenalties = new int[32];
        public int traversableTags = -1;
        public GraphMask graphMask = GraphMask.everything;
        public OnPathDelegate pathCallback;
        public OnPathDelegate preProcessPath;
        public OnPathDelegate postProcessPath;

        private Path pending;
        private OnPathDelegate pendingCallback;
        private Path last;

        public Path GetCurrentPath() { return pending ?? last; }

        public bool IsDone() { return pending == null; }

        public Path StartPath(Vector3 start, Vector3 end) { return StartPath(start, end, null); }

        public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback)
        {
            return StartPath(ABPath.Construct(start, end), callback);
        }

        public Path StartPath(Vector3 start, Vector3 end, OnPathDelegate callback, GraphMask graphMask)
        {
            return StartPath(ABPath.Construct(start, end), callback, graphMask);
        }

        public Path StartPath(Path p, OnPathDelegate callback = null)
        {
            return StartPath(p, callback, graphMask);
        }

        public Path StartPath(Path p, OnPathDelegate callback, GraphMask graphMask)
        {
            CancelCurrentPathRequest();
            p.graphMask = graphMask;
            p.tagPenalties = tagPenalties;
            p.enabledTags = traversableTags;
            pending = p;
            pendingCallback = callback;
            return p;
        }

        public void CancelCurrentPathRequest(bool pool = true)
        {
            if (pending != null && !pending.IsDone())
            {
                pending.CompleteState = PathCompleteState.Error;
                pending.errorLog = "Canceled path because a new one was requested";
            }
            pending = null;
            pendingCallback = null;
        }

        private void Update()
        {
            if (pending == null) return;
            Path p = pending;
            OnPathDelegate callback = pendingCallback;
            pending = null;
            pendingCallback = null;
            p.Calculate();
            preProcessPath?.Invoke(p);
            foreach (MonoModifier modifier in GetComponents<MonoModifier>())
            {
                if (modifier.enabled) modifier.Apply(p);
            }
            postProcessPath?.Invoke(p);
            last = p;
            p.callback?.Invoke(p);
            callback?.Invoke(p);
            pathCallback?.Invoke(p);
        }
    }

    public abstract class MonoModifier : MonoBehaviour
    {
        public abstract int Order { get; }
        public abstract void Apply(Path path);
    }

    /// <summary>Smooths a path; a straight path stays as it is.</summary>
    public class SimpleSmoothModifier : MonoModifier
    {
        public enum SmoothType { Simple, Bezier, OffsetSimple, CurvedNonuniform }

        public SmoothType smoothType = SmoothType.Simple;
        public int subdivisions = 2;
        public int iterations = 2;
        public float strength = 0.5f;
        public bool uniformLength = true;
        public float maxSegmentLength = 2f;
        public float bezierTangentLength = 0.4f;
        public float offset = 0.2f;
        public float factor = 0.1f;

        public override int Order => 50;

        public override void Apply(Path path) { }
    }

    /// <summary>The A* singleton: holds the graphs (none here) and runs the work items it is given at once.</summary>
    public interface IWorkItemContext
    {
        void QueueFloodFill();
    }

    public class AstarPath : MonoBehaviour
    {
        public static AstarPath active;

        public AstarData data = new AstarData();
        public bool scanOnStartup = true;
        public bool showNavGraphs;
        public bool showUnwalkableNodes;

        public NavGraph[] graphs => data.graphs;
        public bool isScanning { get; private set; }
        public bool IsAnyGraphUpdateQueued => false;
        public bool IsAnyWorkItemInProgress => false;
        public static bool isEditor => false;

        private void Awake()
        {
            active = this;
        }

        private void OnDestroy()
        {
            if (active == this) active = null;
        }

        public void Scan() { }
        public void Scan(NavGraph graphToScan) { }
        public void FlushGraphUpdates() { }
        public void FlushWorkItems() { }

        /// <summary>No search ever runs here, so a work item runs at once.</summary>
        public void AddWorkItem(System.Action<IWorkItemContext> item)
        {
            item?.Invoke(new WorkItemContext());
        }

        private sealed class WorkItemContext : IWorkItemContext
        {
            public void QueueFloodFill() { }
        }

        public void UpdateGraphs(GraphUpdateObject ob)
        {
            foreach (NavGraph graph in data.graphs)
            {
                graph.GetNodes(node =>
                {
                    if (ob.bounds.Contains((Vector3)node.position)) ob.Apply(node);
                });
            }
        }

        public void UpdateGraphs(Bounds bounds)
        {
            UpdateGraphs(new GraphUpdateObject(bounds));
        }

        public void AddWorkItem(AstarWorkItem item)
        {
            item.init?.Invoke();
            if (item.update != null)
            {
                while (!item.update(true)) { }
            }
        }

        public void AddWorkItem(Action callback)
        {
            callback?.Invoke();
        }

        public NNInfo GetNearest(Vector3 position)
        {
            return GetNearest(position, NNConstraint.Default);
        }

        /// <summary>The closest suitable node of the graphs; with no graph, no node and the position itself.</summary>
        public NNInfo GetNearest(Vector3 position, NNConstraint constraint)
        {
            GraphNode best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (NavGraph graph in data.graphs)
            {
                graph.GetNodes(node =>
                {
                    if (constraint != null && !constraint.Suitable(node)) return;
                    float d = ((Vector3)node.position - position).sqrMagnitude;
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = node;
                    }
                });
            }
            return new NNInfo(best, best != null ? (Vector3)best.position : position);
        }

        public static void StartPath(Path p, bool pushToFront = false)
        {
            p.Calculate();
            p.callback?.Invoke(p);
        }
    }
}
