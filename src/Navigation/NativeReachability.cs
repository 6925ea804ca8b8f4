using System.Collections.Generic;
using System.Linq;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

/// <summary>
/// The polygons known to be reachable from one start polygon, each with the polygon it was
/// entered from, read from the node pools of searches that begin at that start.
/// </summary>
internal sealed class NativeReachability
{
    // dtNodePool keeps its node array at +0, its capacity at +24 and its node count at +32. Each
    // 40-byte dtNode keeps its parent as a one-based node index (0 = none) in the low 24 bits of
    // the word at +20, and its polygon reference at +24.
    const int PoolSize = 40, PoolCapacityOffset = 24, PoolCountOffset = 32;
    const int NodeSize = 40, NodeParentOffset = 20, NodeReferenceOffset = 24;
    const uint NodeParentMask = 0xFFFFFF;

    readonly Dictionary<ulong, ulong> _parents = new();
    ulong[]? _references;

    internal readonly ulong Start;

    internal NativeReachability(ulong startRef)
    {
        Start = startRef;
        _parents[startRef] = 0;
    }

    /// <summary>Every known polygon, sorted, as the goal searches expect.</summary>
    internal ulong[] References => _references ??= [.. _parents.Keys.Order()];

    /// <summary>True once a search ran out of polygons joined to the start: nothing else is reachable.</summary>
    internal bool Complete { get; private set; }

    internal int Count => _parents.Count;

    internal bool Contains(ulong reference) => _parents.ContainsKey(reference);

    /// <summary>
    /// The corridor from the start to a known polygon, goal first as route stamps keep it; empty
    /// for a polygon the survey does not hold.
    /// </summary>
    internal IReadOnlyList<ulong> PathTo(ulong reference)
    {
        var path = new List<ulong>();
        // The start's parent is 0, which ends the walk; the count bound stops a cycle.
        for (ulong at = reference; at != 0 && path.Count < _parents.Count
                 && _parents.TryGetValue(at, out var parent); at = parent)
            path.Add(at);
        return path;
    }

    /// <summary>Add every polygon a search from <see cref="Start"/> reached.</summary>
    internal void Extend(nint nodePool, bool exhausted)
    {
        var nodes = Nodes(nodePool);
        if (nodes.Count == 0) return;
        // A polygon keeps the first parent it was found with, so the paths already handed out
        // stay valid; every new parent is itself reached from the start, so no cycle forms.
        foreach (var (reference, parent) in nodes)
            if (reference != 0 && parent != 0) _parents.TryAdd(reference, parent);
        _references = null;
        if (exhausted) Complete = true;
    }

    /// <summary>The polygon of every node in a search's node pool, with its parent's polygon (0 for the start).</summary>
    internal static unsafe List<(ulong Reference, ulong Parent)> Nodes(nint nodePool)
    {
        var nodes = new List<(ulong Reference, ulong Parent)>();
        if (!SafeMemory.IsReadable(nodePool, PoolSize)) {
            Logger.Log("NavArea", $"node pool 0x{nodePool:X16} is not readable");
            return nodes;
        }
        nint first = *(nint*)nodePool;
        int count = *(int*)(nodePool + PoolCountOffset);
        if (count <= 0 || count > *(int*)(nodePool + PoolCapacityOffset)
            || !SafeMemory.IsReadable(first, count * NodeSize)) {
            Logger.Log("NavArea", $"node pool 0x{nodePool:X16} holds no readable nodes (count {count})");
            return nodes;
        }
        for (int i = 0; i < count; i++) {
            byte* node = (byte*)first + i * NodeSize;
            uint parent = *(uint*)(node + NodeParentOffset) & NodeParentMask;
            ulong from = parent == 0 || parent > count
                ? 0
                : *(ulong*)((byte*)first + (parent - 1) * NodeSize + NodeReferenceOffset);
            nodes.Add((*(ulong*)(node + NodeReferenceOffset), from));
        }
        return nodes;
    }
}
