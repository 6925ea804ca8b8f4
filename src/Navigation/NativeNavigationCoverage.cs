using System.Numerics;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

/// Tracks native Recast navigation tile coverage and records destinations and regions whose floor cells are required.
internal sealed class NativeNavigationCoverage
{
    private static nuint _queueCell, _tileAt, _rebuild;
    private readonly HashSet<(int X, int Z)> _checked = new(), _pending = new(), _goals = new();
    private readonly List<Approach> _approaches = [];
    private readonly PriorityQueue<(int X, int Z), (int GoalRank, float GoalDistance, long Order)> _builds = new();
    private readonly Dictionary<(int X, int Z), (int GoalRank, float GoalDistance, long Order)> _buildPriorities = new();
    private (nint AllGeometry, nint MergedMesh, int GeometryIdentity) _identity;
    private (int MinX, int MinZ, int MaxX, int MaxZ)? _bounds;
    private IEnumerator<(int X, int Z)>? _backgroundCells;
    private long _buildOrder;
    private Vector3 _grid;
    private Vector3 _origin;
    private Vector2 _size;
    private static readonly NativeMenuMemory Memory = new("NavCoverage", false);
    private bool _wholeGeometry, _requested, _valid, _building, _reportedComplete;
    private int _submitted, _buildPasses;
    private long _lastProgress;

    /// Resolves the native cell-build, tile-lookup and rebuild functions from an assertion line and callee signatures.
    internal static (nuint QueueCell, nuint TileAt, nuint Rebuild) ResolveFunctions()
    {
        nuint Rebuild = Resolver.ByAssertLine("native navigation rebuild", "digi_recastnavigation.cpp", 3045);
        nuint Merge = Resolver.UniqueCallee("native navigation source merge", Rebuild, static i =>
            GameImage.FunctionContainsDword(i, 0x1D0) && GameImage.FunctionContainsDword(i, 0x178) &&
            GameImage.FunctionContainsDword(i, 0x164));
        nuint QueueCell = Resolver.UniqueCallee("native navigation cell build", Merge, static i =>
            GameImage.FunctionContainsDword(i, 0x188) && GameImage.FunctionContainsDword(i, 0x2C0) &&
            GameImage.FunctionContainsDword(i, 0x1D8));
        nuint TileAt = Resolver.UniqueCallee("navigation tile at grid coordinate", Rebuild, static i =>
            GameImage.FunctionContainsDword(i, 0x8DA6B343) && GameImage.FunctionContainsDword(i, 0x27E9C7BF) &&
            !GameImage.FunctionContainsDword(i, 0x80000008) &&
            !GameImage.FunctionContainsDword(i, 0x444E4156));
        return (QueueCell, TileAt, Rebuild);
    }

    /// Resolves and stores the native functions; true when all of them were found.
    internal static bool Resolve()
    {
        (_queueCell, _tileAt, _rebuild) = ResolveFunctions();
        // Resolve only reports success when all three native functions were found.
        return _queueCell != 0 && _tileAt != 0 && _rebuild > 0;
    }

    /// Requests native coverage for a destination; true once coverage is complete.
    internal bool RequireComplete(Vector3 destination)
    {
        if (!_requested)
            Logger.Debug("NavCoverage", $"native floor coverage required for {destination}");
        _requested = true;
        const int maxGoals = 4096;
        // A destination counts as a new goal only while whole-geometry coverage is missing or a
        // build is running. Goals are deduplicated by grid cell and capped at 4096, so repeated
        // calls for the same cell add no extra approach.
        if ((!_wholeGeometry || _building) && _size.X > 0 && _size.Y > 0 && Finite(destination) && _goals.Count < maxGoals &&
            _goals.Add(((int)MathF.Floor((destination.X - _grid.X) / _size.X),
                (int)MathF.Floor((destination.Z - _grid.Z) / _size.Y))))
        {
            _approaches.Add(new(destination));
            Logger.Debug("NavCoverage", $"approach requested: target={destination}");
        }
        // Coverage is complete only when the data is valid, the whole geometry is covered, no
        // approaches remain and no build is running.
        bool complete = _valid && _wholeGeometry && _approaches.Count == 0 && !_building;
        // Completion is logged once per instance, not on every call.
        if (complete && !_reportedComplete)
        {
            _reportedComplete = true;
            Logger.Debug("NavCoverage", $"native floor coverage complete: {_submitted} missing cells requested");
        }
        return complete;
    }

    /// Requests native coverage for the cells overlapping a padded region, clamped to the known bounds.
    internal bool RequireRegion(Vector3 minimum, Vector3 maximum)
    {
        // Without known bounds or a positive cell size, no region can be mapped, so this returns
        // false without recording a failure.
        if (_bounds is not { } b || _size.X <= 0 || _size.Y <= 0) return false;
        // The box is padded by one cell size on each side in X and Z. Y is left unchanged.
        var padding = new Vector3(_size.X, 0, _size.Y);
        if (!TryBounds(minimum - padding, maximum + padding, _grid, _size, out var region)) return Memory.Fail("platform.bounds");
        // Intersect with the known bounds.
        region = (Math.Max(region.MinX, b.MinX), Math.Max(region.MinZ, b.MinZ), Math.Min(region.MaxX, b.MaxX),
            Math.Min(region.MaxZ, b.MaxZ));
        // A region that lies fully outside the known bounds is empty after intersection.
        if (region.MinX > region.MaxX || region.MinZ > region.MaxZ) return false;
        // The region is limited to 4096 cells, for example 64 by 64. The product is computed in
        // long so large spans cannot overflow.
        if ((long)(region.MaxX - region.MinX + 1) * (region.MaxZ - region.MinZ + 1) > 4096 ||
            _approaches.Count >= 4096) return Memory.Fail("platform.regionLimit");
        // An identical region that is already pending is treated as success, with no second
        // approach added.
        if (_approaches.Any(a => a.Region is { } old && old.MinX == region.MinX && old.MinZ == region.MinZ &&
            old.MaxX == region.MaxX && old.MaxZ == region.MaxZ)) return true;
        _requested = true;
        // The approach destination is the centre of the unpadded box.
        _approaches.Add(new((minimum + maximum) * .5f) { Region = region });
        Logger.Debug("NavCoverage", $"platform floor requested: {region}");
        return true;
    }

    /// Keeps the game's lazily built tiles complete where coverage was required: records the mesh's
    /// tile grid and the geometry's bounds, then checks the requested goals' cells before the whole
    /// geometry in rings around the player, scheduling each cell that has no tile and is not queued.
    internal unsafe void Update(nint navContainer, nint mesh, Vector3 origin, Func<bool> canContinue)
    {
        _origin = origin;
        if (navContainer == 0 || mesh == 0) { _valid = false; return; }
        var identity = (navContainer, mesh, FieldReady.ReadyEpoch);
        if (identity != _identity)
        {
            // Another container, mesh or field load drops everything known about the old one.
            _identity = identity;
            _checked.Clear(); _pending.Clear(); _goals.Clear(); _approaches.Clear();
            _builds.Clear(); _buildPriorities.Clear();
            _bounds = null; _backgroundCells = null; _size = default;
            _wholeGeometry = _requested = _building = _reportedComplete = false;
            _submitted = _buildPasses = 0;
        }
        _valid = ValidateSources(navContainer) && ValidateBuild(navContainer);
        if (!_valid) return;
        if (_bounds == null)
        {
            // Cells are the mesh's tiles: its origin at +36, tile width and depth at +48 and +52.
            // The bounds enclose the merged source vertices, which ValidateSources found readable.
            if (!Memory.Read(mesh, 36, out _grid, "mesh.origin") ||
                !Memory.Read(mesh, 48, out float width, "mesh.tileWidth") ||
                !Memory.Read(mesh, 52, out float depth, "mesh.tileDepth") ||
                !Memory.Read(navContainer, 352, out int count, "source.vertexCount") ||
                !Memory.Pointer(navContainer, 360, out nint buffer, "source.vertices")) { _valid = false; return; }
            var vertices = new ReadOnlySpan<Vector3>((void*)buffer, count);
            Vector3 minimum = vertices[0], maximum = vertices[0];
            foreach (var vertex in vertices) { minimum = Vector3.Min(minimum, vertex); maximum = Vector3.Max(maximum, vertex); }
            _size = new(width, depth);
            if (!TryBounds(minimum, maximum, _grid, _size, out var bounds))
            {
                _valid = Memory.Fail("geometry.bounds");
                return;
            }
            _bounds = bounds;
        }
        // Nothing is built until a caller has required coverage.
        if (_requested) Schedule(_bounds.Value, Cell(origin), canContinue);
        _building = _builds.Count > 0 || _pending.Count > 0;
    }

    /// Submits scheduled cells to the native build queue, best priority first, within the budget,
    /// then runs a native rebuild pass while any submitted cell is still outstanding.
    internal unsafe void Advance(Func<bool> canContinue, double budgetMs)
    {
        if (!_valid) return;
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        int submitted = 0;
        while (canContinue() && System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds < budgetMs &&
            _builds.TryDequeue(out var cell, out var priority))
        {
            // A cell scheduled again with a better priority leaves a stale entry behind.
            if (!_buildPriorities.TryGetValue(cell, out var best) || best != priority) continue;
            _buildPriorities.Remove(cell);
            if (_checked.Contains(cell) || _pending.Contains(cell)) continue;
            // Queue keys hold X in the low 32 bits and Z in the high 32 bits.
            ((delegate* unmanaged<nint, long, void>)_queueCell)(_identity.AllGeometry, (uint)cell.X | (long)cell.Z << 32);
            _pending.Add(cell);
            submitted++;
        }
        if (submitted > 0)
        {
            _submitted += submitted;
            _lastProgress = Environment.TickCount64;
            Logger.Debug("NavCoverage", $"{submitted} missing cells queued, {_builds.Count} waiting");
        }
        if (_pending.Count > 0)
        {
            ((delegate* unmanaged<nint, void>)_rebuild)(_identity.AllGeometry);
            _buildPasses++;
            Collect();
        }
        _building = _builds.Count > 0 || _pending.Count > 0;
    }

    private (int X, int Z) Cell(Vector3 point) =>
        ((int)MathF.Floor((point.X - _grid.X) / _size.X), (int)MathF.Floor((point.Z - _grid.Z) / _size.Y));

    private void Schedule((int MinX, int MinZ, int MaxX, int MaxZ) bounds, (int X, int Z) player, Func<bool> canContinue)
    {
        if (!Collect()) return;
        // Goals rank in request order: a destination's corridor from the player, or a region's
        // cells in rings around its centre.
        for (int rank = 0; rank < _approaches.Count; rank++)
        {
            var approach = _approaches[rank];
            if (approach.Expanded) continue;
            var goal = Cell(approach.Destination);
            approach.Cells ??= (approach.Region is { } region ? Cells(region, goal.X, goal.Z)
                : PriorityCells(bounds, player.X, player.Z, goal.X, goal.Z)).GetEnumerator();
            while (true)
            {
                if (!canContinue()) return;
                if (!approach.Cells.MoveNext()) { approach.Expanded = true; break; }
                if (!Check(approach.Cells.Current, rank, goal)) return;
            }
        }
        // Finished approaches leave once nothing scheduled is outstanding.
        if (_builds.Count == 0 && _pending.Count == 0) _approaches.RemoveAll(approach => approach.Expanded);
        if (_wholeGeometry) return;
        // The rest of the geometry ranks last, nearest the player first.
        _backgroundCells ??= Cells(bounds, player.X, player.Z).GetEnumerator();
        while (true)
        {
            if (!canContinue()) return;
            if (!_backgroundCells.MoveNext()) break;
            if (!Check(_backgroundCells.Current, int.MaxValue, player)) return;
        }
        _wholeGeometry = _builds.Count == 0 && _pending.Count == 0;
    }

    /// False when the native queue could not be read.
    private unsafe bool Check((int X, int Z) cell, int rank, (int X, int Z) goal)
    {
        if (_checked.Contains(cell) || _pending.Contains(cell)) return true;
        if (((delegate* unmanaged<nint, int, int, int, nint>)_tileAt)(_identity.MergedMesh, cell.X, cell.Z, 0) != 0)
        {
            _checked.Add(cell);
            return true;
        }
        if (!Queued(cell, out bool queued)) return false;
        // A cell the game queued itself is only waited for.
        if (queued)
        {
            if (_pending.Count == 0) _lastProgress = Environment.TickCount64;
            _pending.Add(cell);
            return true;
        }
        float dx = cell.X - goal.X, dz = cell.Z - goal.Z;
        var priority = (rank, MathF.Sqrt(dx * dx + dz * dz), _buildOrder++);
        // A cell already scheduled keeps the better of its two priorities.
        if (_buildPriorities.TryGetValue(cell, out var old) && old.CompareTo(priority) <= 0) return true;
        _buildPriorities[cell] = priority;
        _builds.Enqueue(cell, priority);
        return true;
    }

    /// Whether either native build vector holds the cell; false when one could not be read.
    private bool Queued((int X, int Z) cell, out bool queued)
    {
        queued = false;
        foreach (int offset in new[] { 416, 480 })
        {
            if (!Memory.Vector(_identity.AllGeometry, offset, 8, 1048576, out nint begin, out int count,
                    $"vector.{offset:X}") || !TryQueued(begin, count, cell, out queued)) return false;
            if (queued) return true;
        }
        return true;
    }

    /// Moves outstanding cells that have left the native queue, built with or without a tile, to
    /// the checked set; false when the queue could not be read.
    private bool Collect()
    {
        foreach (var cell in _pending.ToArray())
        {
            if (!Queued(cell, out bool queued)) return false;
            if (queued) continue;
            _pending.Remove(cell);
            _checked.Add(cell);
            _lastProgress = Environment.TickCount64;
        }
        // Cells stuck for 10 s are given up, so a required coverage never waits on them forever.
        if (_pending.Count > 0 && Environment.TickCount64 - _lastProgress > 10000)
        {
            Memory.Fail("build.stalled");
            _checked.UnionWith(_pending);
            _pending.Clear();
        }
        return true;
    }

    /// Validates the vertex, triangle and chunk-tree arrays of a native source container.
    private static bool ValidateSources(nint container)
    {
        // Vertices and triangles are each checked as 12-byte records. Counts are limited to 2^20,
        // so the byte sizes stay within int.
        if (!Memory.Read(container, 352, out int vertices, "source.vertexCount") ||
            vertices <= 0 || vertices > 1048576 ||
            !Memory.Read(container, 356, out int triangles, "source.triangleCount") ||
            triangles <= 0 || triangles > 1048576 ||
            !Memory.Pointer(container, 360, out nint vertexBuffer, "source.vertices") ||
            !Memory.Pointer(container, 368, out nint triangleBuffer, "source.triangles") ||
            !SafeMemory.IsReadable(vertexBuffer, vertices * 12) || !SafeMemory.IsReadable(triangleBuffer, triangles * 12))
            return Memory.Fail("source.geometryStorage");
        if (!Memory.Pointer(container, 376, out nint tree, "source.tree") ||
            !Memory.Pointer(tree, 0, out nint nodes, "source.tree.nodes") ||
            !Memory.Read(tree, 8, out int nodeCount, "source.tree.nodeCount") || nodeCount <= 0 || nodeCount > 1048576 ||
            !Memory.Pointer(tree, 16, out nint indices, "source.tree.indices") ||
            !Memory.Read(tree, 24, out int treeTriangles, "source.tree.triangleCount") || treeTriangles != triangles ||
            !Memory.Read(tree, 28, out int chunkSize, "source.tree.chunkSize") || chunkSize <= 0 || chunkSize > triangles ||
            !Memory.Pointer(container, 384, out nint scratch, "source.scratch") ||
            !SafeMemory.IsReadable(nodes, nodeCount * 24) || !SafeMemory.IsReadable(indices, triangles * 12) ||
            !SafeMemory.IsReadable(scratch, chunkSize))
            return Memory.Fail("source.treeStorage");
        return true;
    }

    /// Converts a world-space box into grid cell bounds; false for invalid or oversized input.
    internal static bool TryBounds(Vector3 min, Vector3 max, Vector3 grid, Vector2 size,
        out (int MinX, int MinZ, int MaxX, int MaxZ) bounds)
    {
        bounds = default;
        if (!Finite(min) || !Finite(max) || !Finite(grid) || min.X > max.X || min.Y > max.Y || min.Z > max.Z ||
            !float.IsFinite(size.X) || !float.IsFinite(size.Y) || size.X <= 0 || size.Y <= 0) return false;
        // Floor is applied in double so negative offsets round towards minus infinity. For
        // example, -0.5 over a size of 1 gives cell -1.
        double minX = Math.Floor((min.X - grid.X) / size.X), maxX = Math.Floor((max.X - grid.X) / size.X);
        double minZ = Math.Floor((min.Z - grid.Z) / size.Y), maxZ = Math.Floor((max.Z - grid.Z) / size.Y);
        const int maximum = 1 << 20;
        // The coordinates and the cell count are each limited to 2^20, which keeps the int casts
        // below in range.
        if (minX < -maximum || minZ < -maximum || maxX > maximum || maxZ > maximum ||
            (maxX - minX + 1) * (maxZ - minZ + 1) > maximum) return false;
        bounds = ((int)minX, (int)minZ, (int)maxX, (int)maxZ);
        return true;
    }

    private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);

    /// Yields the cells along the line from start to goal, widened by padding, without diagonal gaps.
    internal static IEnumerable<(int X, int Z)> PriorityCells((int MinX, int MinZ, int MaxX, int MaxZ) b,
        int x, int z, int gx, int gz, int padding = 1)
    {
        int steps = Math.Max(Math.Abs(gx - x), Math.Abs(gz - z));
        HashSet<(int, int)> emitted = new();
        for (int radius = 0; radius <= padding; radius++)
        {
            for (int i = 0; i <= steps; i++)
            {
                // With steps = 0 (start equals goal) the division is skipped and only the start
                // cell is used.
                int cx = steps == 0 ? x : x + (int)Math.Round((gx - x) * (double)i / steps);
                int cz = steps == 0 ? z : z + (int)Math.Round((gz - z) * (double)i / steps);
                // Corner filling runs only on the first pass. Later passes widen each line cell
                // into a square of side 2*radius+1, so they already join diagonal steps.
                if (radius == 0 && i > 0)
                {
                    int px = x + (int)Math.Round((gx - x) * (double)(i - 1) / steps);
                    int pz = z + (int)Math.Round((gz - z) * (double)(i - 1) / steps);
                    // When the line moves in X and Z in one step, both corner cells are emitted so
                    // the chain of cells stays 4-connected. For example, going from (0,0) to (1,1)
                    // also yields (0,1) and (1,0).
                    if (px != cx && pz != cz)
                    {
                        // Corner cells are checked against the bounds, as the padded cells below.
                        if (px >= b.MinX && px <= b.MaxX && cz >= b.MinZ && cz <= b.MaxZ &&
                            emitted.Add((px, cz))) yield return (px, cz);
                        if (cx >= b.MinX && cx <= b.MaxX && pz >= b.MinZ && pz <= b.MaxZ &&
                            emitted.Add((cx, pz))) yield return (cx, pz);
                    }
                }
                for (int dx = -radius; dx <= radius; dx++)
                    for (int dz = -radius; dz <= radius; dz++)
                        if ((cx + dx) >= b.MinX && (cx + dx) <= b.MaxX && (cz + dz) >= b.MinZ &&
                            (cz + dz) <= b.MaxZ && emitted.Add((cx + dx, cz + dz))) yield return (cx + dx, cz + dz);
            }
        }
    }

    /// Binary search over the native queue's ordered cell keys.
    private static bool TryQueued(nint begin, int count, (int X, int Z) cell, out bool queued)
    {
        queued = false;
        int min = 0, max = count;
        while (min < max)
        {
            int midpoint = min + ((max - min) >> 1);
            // Keys are 8 bytes apart. False means the read failed and queued is not meaningful;
            // true with queued false means the search finished without finding the cell.
            if (!Memory.Read(begin, midpoint * 8, out long key, "build.queue.key")) return false;
            int order = cell.X.CompareTo((int)key);
            // Each queue key is a 64-bit value with the cell X in the low 32 bits and Z in the
            // high 32 bits; the search compares X first, then Z, so it only works if the native
            // keys are sorted in that order.
            if (order == 0) order = cell.Z.CompareTo((int)(key >> 32));
            if (order == 0) { queued = true; return true; }
            if (order < 0) max = midpoint; else min = midpoint + 1;
        }
        return true;
    }

    /// Yields the cells in square rings around a centre, within bounds.
    internal static IEnumerable<(int X,int Z)> Cells((int MinX,int MinZ,int MaxX,int MaxZ) b,int x,int z)
    {
        // The ring radius grows until it reaches the farthest bound edge, so every in-bounds cell
        // is produced exactly once, nearest rings first.
        for(int r=0;r<=Math.Max(Math.Max(x-b.MinX,b.MaxX-x),Math.Max(z-b.MinZ,b.MaxZ-z));r++)
        {
            for(int i=Math.Max(b.MinX,x-r);i<=Math.Min(b.MaxX,x+r);i++)
            {
                // The top and bottom rows cover the full ring width. At r = 0 the second yield is
                // skipped so the centre is not produced twice.
                if(z-r>=b.MinZ)yield return (i,z-r); if(r!=0&&z+r<=b.MaxZ)yield return (i,z+r);
            }
            // The side columns leave out the corner rows, which the loop above already produced.
            for(int i=Math.Max(b.MinZ,z-r+1);i<=Math.Min(b.MaxZ,z+r-1);i++)
            {
                if(x-r>=b.MinX)yield return (x-r,i); if(r!=0&&x+r<=b.MaxX)yield return (x+r,i);
            }
        }
    }

    /// <summary>
    /// Checks the shape of the native build containers before any of their memory is used.
    /// </summary>
    private static bool ValidateBuild(nint container)
    {
        foreach (int offset in new[] { 416, 480 })
        {
            if (!Memory.Vector(container, offset, 8, 1048576, out nint first, out int count,
                    $"vector.{offset:X}") || !Memory.Read(container, offset + 16, out nint capacity,
                    $"vector.{offset:X}.capacity")) return false;
            long span = (long)capacity - (long)first;
            // The reserved span from the first element to the capacity end must hold the element
            // count, be at most 8 MiB, and be a whole number of 8-byte slots.
            if (span < count * 8L || span > 8388608 || span % 8 != 0 || (span > 0 && !SafeMemory.IsReadable(first, (int)span)))
                return Memory.Fail($"vector.{offset:X}.storage");
        }
        foreach (int treeOffset in new[] { 392, 704 })
        {
            if (!Memory.Pointer(container, treeOffset, out nint head, $"tree.{treeOffset:X}.head") ||
                !Memory.Read(head, 25, out byte nil, $"tree.{treeOffset:X}.sentinel") || nil != 1 ||
                !Memory.Read(container, treeOffset + 8, out nuint count, $"tree.{treeOffset:X}.count") ||
                count > 1048576) return Memory.Fail($"tree.{treeOffset:X}.shape");
        }
        return true;
    }

    private sealed class Approach
    {
        internal readonly Vector3 Destination;
        internal (int MinX, int MinZ, int MaxX, int MaxZ)? Region;
        internal IEnumerator<(int X, int Z)>? Cells;
        internal bool Expanded;
        internal bool WaitingForSlot;

        public Approach(Vector3 destination) => Destination = destination;
    }
}
