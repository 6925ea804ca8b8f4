using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

// The native half of PathFinder: the game's own Detour functions, called at the addresses
// Initialize resolved. Each is a dtNavMeshQuery member, so the query goes first (this in rcx).
internal sealed partial class PathFinder
{
    // Landing recovery looks for the next start polygon as far sideways as the same-floor start
    // snap (4 m) and no further up or down (0.5 m): a resting lift sits level with its floor.
    static readonly Vector3 LandingExtents = new(4f, 0.5f, 4f);

    /// <summary>
    /// The nav container, its navmesh and this thread's navmesh query, or zeros with the reason
    /// logged once.
    /// </summary>
    unsafe (nint Container, nint Mesh, nint Query) GetNavPointers()
    {
        nint global = (nint)_fieldSceneGlobal;
        if (!SafeMemory.IsReadable(global, 8)) return Unavailable("field scene global unreadable");
        nint scene = *(nint*)global;
        if (scene == nint.Zero || !SafeMemory.IsReadable(scene + FieldDataOffset, 8))
            return Unavailable("no field scene");
        nint field = *(nint*)(scene + FieldDataOffset);
        if (field == nint.Zero || !SafeMemory.IsReadable(field + NavContainerOffset, 8))
            return Unavailable("no field data");
        nint container = *(nint*)(field + NavContainerOffset);
        if (container == nint.Zero || !SafeMemory.IsReadable(container + NavMeshOffset, 8))
            return Unavailable("no nav container");
        nint mesh = *(nint*)(container + NavMeshOffset);
        if (!IsPlausibleNavMesh(mesh)) return Unavailable("no plausible navmesh");

        var getQuery = (delegate* unmanaged<nint, nint>)_queryGetterAddr;
        nint query = getQuery(container);
        // A thread without a query gets one from the game's creator; attempts are spaced by
        // QueryCreateRetryMs so a creator that keeps failing is not called every frame.
        if (query == nint.Zero && _queryCreatorAddr != 0) {
            long now = Environment.TickCount64;
            if (now - _lastQueryCreateAttemptMs >= QueryCreateRetryMs) {
                _lastQueryCreateAttemptMs = now;
                ((delegate* unmanaged<nint, nint>)_queryCreatorAddr)(container);
                query = getQuery(container);
                Logger.Log(Tag, query == nint.Zero
                    ? "per-thread query creation failed"
                    : $"created this thread's navmesh query 0x{query:X16}");
            }
        }
        if (query == nint.Zero) return Unavailable("this thread has no navmesh query");
        if (!IsPlausibleQuery(query, mesh)) return Unavailable("navmesh query is not plausible");

        if (!_loggedNavPointers) {
            _loggedNavPointers = true;
            Logger.Log(Tag, $"navmesh: container=0x{container:X16} mesh=0x{mesh:X16} query=0x{query:X16}");
        }
        return (container, mesh, query);
    }

    /// <summary>
    /// The polygon nearest to a point within ±halfXZ sideways and ±halfY vertically, with the
    /// nearest point on it and its horizontal distance; 0 when none.
    /// </summary>
    unsafe ulong ResolvePolyRef(nint query, nint navContainer,
                                float x, float y, float z, float halfXZ, float halfY,
                                out float horizontal, out float sx, out float sy, out float sz)
    {
        sx = x; sy = y; sz = z;
        horizontal = float.MaxValue;
        byte* filter = stackalloc byte[FilterAllocSize];
        BuildFilter(filter, nint.Zero, navContainer);
        if (!NativeReachableGoal.Nearest([], true, _findNearestPolyAddr, query, filter,
                new Vector3(x, y, z), new Vector3(halfXZ, halfY, halfXZ),
                out var reference, out var point))
            return 0;
        sx = point.X; sy = point.Y; sz = point.Z;
        horizontal = Vector2.Distance(new Vector2(x, z), new Vector2(sx, sz));
        return reference;
    }

    /// <summary>
    /// One sliced search from start to end through the game's Detour query, turned into
    /// waypoints along the straight path.
    /// </summary>
    unsafe PathResult? FindPathSliced(
        float sx, float sy, float sz, float ex, float ey, float ez,
        nint playerCtx, NavigationTarget? approach, bool diagnostics,
        LandingRecovery? recovery, LandingStart? start, out LandingStart? recovered,
        bool allowDestructibles, LandingStart? landingEnd)
    {
        recovered = null;
        var (container, mesh, query) = GetNavPointers();
        if (query == nint.Zero) return null;
        // A landing found on another mesh names no polygon of this one.
        if (start != null && start.Mesh != mesh || landingEnd != null && landingEnd.Mesh != mesh)
            return null;
        // The sliced query keeps the filter pointer between calls, so the filter lives in the
        // lasting buffer rather than on the stack.
        byte* filter = (byte*)EnsureSlicedFilterBuffer();
        if (filter == null) return null;
        BuildFilter(filter, playerCtx, container);
        // Without a player context there is no view: the search runs without registered collisions.
        using var playerFilter = NativePlayerFilter.Open(filter, false, allowDestructibles);
        if (playerFilter is { Valid: false }) return null;

        ulong startRef;
        Vector3 from;
        if (start != null) {
            startRef = start.Reference;
            from = start.Position;
        } else {
            startRef = ResolveStartPolyRef(query, container, sx, sy, sz,
                                           out _, out var fx, out var fy, out var fz, diagnostics);
            from = new Vector3(fx, fy, fz);
        }

        ulong endRef = 0;
        Vector3 to = new(ex, ey, ez);
        if (landingEnd != null) {
            endRef = landingEnd.Reference;
            to = landingEnd.Position;
        } else {
            // The goal snaps first inside the box its approach allows, then as any target does:
            // 2 m by 4 m, then 8 m by 10 m.
            Vector3[] boxes = approach is { } goal
                ? [NativeReachableGoal.Extents(goal), new(2f, 4f, 2f), new(8f, 10f, 8f)]
                : [new(2f, 4f, 2f), new(8f, 10f, 8f)];
            foreach (var box in boxes) {
                if (!NativeReachableGoal.Nearest([], true, _findNearestPolyAddr, query, filter,
                        new Vector3(ex, ey, ez), box, out endRef, out var snapped)) continue;
                to = snapped;
                break;
            }
        }
        if (startRef == 0 || endRef == 0) {
            if (diagnostics)
                Logger.Debug(Tag, $"no route: start=0x{startRef:X}, end=0x{endRef:X} (off the navmesh)");
            return null;
        }

        ulong* path = stackalloc ulong[MaxPolys];
        uint status = SearchSliced(query, filter, startRef, endRef, from, to, path,
                                   out int count, recovery, out var nodePool, out _);
        if ((status & DT_FAILURE) != 0 || count == 0) {
            Logger.Debug(Tag, $"sliced search failed: start=0x{startRef:X}, end=0x{endRef:X}{DescribeStatus(status)}");
            return null;
        }
        bool partial = (status & DT_PARTIAL_RESULT) != 0;

        if (recovery != null) {
            // A capture records every polygon the search reached; a landing recovery that fell
            // short sets them all aside, since any start among them ends the same way, and offers
            // the nearest other polygon as the next start. Its own start is set aside too, so
            // each retry moves on even when the node pool cannot be read.
            if (recovery.CaptureOnly || partial)
                foreach (var (reached, _) in NativeReachability.Nodes(nodePool))
                    recovery.Excluded.Add(reached);
            if (!recovery.CaptureOnly && partial) recovery.Excluded.Add(startRef);
            if (!recovery.CaptureOnly && partial && recovery.RemainingIterations > 0
                && NativeReachableGoal.Nearest([.. recovery.Excluded.Order()], true,
                       _findNearestPolyAddr, query, filter, new Vector3(sx, sy, sz),
                       LandingExtents, out var next, out var landing))
                recovered = new LandingStart(mesh, next, landing);
        }

        float* a = stackalloc float[3] { from.X, from.Y, from.Z };
        float* b = stackalloc float[3] { to.X, to.Y, to.Z };
        float* corners = stackalloc float[MaxCorners * 3];
        byte* cornerFlags = stackalloc byte[MaxCorners];
        ulong* cornerRefs = stackalloc ulong[MaxCorners];
        int cornerCount = 0;
        // findStraightPath(startPos, endPos, path, pathSize, straightPath, straightPathFlags,
        // straightPathRefs, straightPathCount, maxStraightPath, options).
        var straight = (delegate* unmanaged<nint, float*, float*, ulong*, int, float*, byte*, ulong*, int*, int, int, uint>)
            _findStraightPathAddr;
        uint straightStatus = straight(query, a, b, path, count, corners, cornerFlags, cornerRefs,
                                       &cornerCount, MaxCorners, 0);
        if ((straightStatus & DT_FAILURE) != 0 || cornerCount <= 0) {
            Logger.Debug(Tag, $"straight path failed: {count} polygons{DescribeStatus(straightStatus)}");
            return null;
        }

        // The first leg runs from the requested start, which a landing may lie beside.
        var waypoints = new List<PathWaypoint>(cornerCount);
        var previous = new Vector3(sx, sy, sz);
        for (int i = 0; i < cornerCount; i++) {
            var corner = new Vector3(corners[i * 3], corners[i * 3 + 1], corners[i * 3 + 2]);
            waypoints.Add(new PathWaypoint {
                X = corner.X, Y = corner.Y, Z = corner.Z,
                DistanceFromPrevious = Vector3.Distance(previous, corner),
                Direction = GetCompassDirection(corner.X - previous.X, corner.Z - previous.Z)
            });
            previous = corner;
        }

        // Route stamps keep the corridor goal first: the route proof walks from the player's
        // polygon towards index 0.
        var corridor = new ulong[count];
        for (int i = 0; i < count; i++) corridor[i] = path[count - 1 - i];
        var stamp = FieldNavigationTopology.CaptureRoute(mesh, corridor);
        // A route from a lift records the origin on the lift and the landing it starts from.
        if (stamp != null && recovery is { CaptureOnly: false })
            stamp = stamp with { LiftOrigin = new Vector3(sx, sy, sz), Landing = from };
        if (diagnostics)
            Logger.Debug(Tag, $"route: start=0x{startRef:X}, end=0x{endRef:X}, {count} polygons, "
                + $"{cornerCount} corners{DescribeStatus(status)}");
        return new PathResult(waypoints, partial) { RouteStamp = stamp };
    }

    /// <summary>
    /// Run one sliced A* search in our larger node pool. Returns the finalize status, with the
    /// corridor start first in <paramref name="path"/>, the node pool the search used, and
    /// whether it finished before the iteration caps.
    /// </summary>
    unsafe uint SearchSliced(nint query, byte* filter, ulong startRef, ulong endRef,
                             Vector3 from, Vector3 to, ulong* path, out int count,
                             LandingRecovery? budget, out nint nodePool, out bool finished)
    {
        count = 0;
        finished = false;
        float* a = stackalloc float[3] { from.X, from.Y, from.Z };
        float* b = stackalloc float[3] { to.X, to.Y, to.Z };
        nint* poolSlot = (nint*)(query + NavQueryNodePoolOffset);
        nint* openSlot = (nint*)(query + NavQueryOpenListOffset);
        nint stockPool = *poolSlot, stockOpen = *openSlot;
        bool ours = EnsureOurPoolsAllocated();
        if (!ours && !_loggedOurPoolsBypass) {
            _loggedOurPoolsBypass = true;
            Logger.Log(Tag, "searching in the game's stock node pool");
        }
        // The game's pools are put back afterwards, so its own searches never see ours.
        if (ours) { *poolSlot = _ourNodePool; *openSlot = _ourOpenList; }
        nodePool = *poolSlot;
        try {
            var init = (delegate* unmanaged<nint, ulong, ulong, float*, float*, byte*, uint, uint>)_initSlicedAddr;
            var update = (delegate* unmanaged<nint, int, int*, uint>)_updateSlicedAddr;
            var finalize = (delegate* unmanaged<nint, ulong*, int*, int, uint>)_finalizeSlicedAddr;

            uint status = init(query, startRef, endRef, a, b, filter, 0);
            if ((status & DT_FAILURE) != 0) return status;
            // At most MaxUpdateLoops slices of MaxIterPerLoop iterations, fewer once a shared
            // budget runs out; finalize then returns the best partial corridor so far.
            for (int loop = 0; loop < MaxUpdateLoops && (status & DT_IN_PROGRESS) != 0; loop++) {
                int allowed = Math.Min(MaxIterPerLoop, budget?.RemainingIterations ?? MaxIterPerLoop);
                if (allowed <= 0) break;
                int done = 0;
                status = update(query, allowed, &done);
                if (budget != null) budget.RemainingIterations -= done;
            }
            if ((status & DT_FAILURE) != 0) return status;
            finished = (status & DT_IN_PROGRESS) == 0;

            int n = 0;
            status = finalize(query, path, &n, MaxPolys);
            count = n;
            return status;
        } finally {
            if (ours) { *poolSlot = stockPool; *openSlot = stockOpen; }
        }
    }

    /// <summary>
    /// Whether the catalogue's start reaches a polygon: true when the survey holds it or a search
    /// gets there, false once the survey is complete without it, null while neither can tell.
    /// </summary>
    unsafe bool? Reaches(ulong reference, Vector3 point)
    {
        var area = _catalogArea;
        if (area == null || reference == 0) return null;
        if (area.Contains(reference)) return true;
        if (area.Complete) return false;

        // The search runs under the player's collision view the catalogue observed.
        var (container, mesh, query) = GetNavPointers();
        var (_, context, valid) = _catalogCollisionIdentity;
        if (query == nint.Zero || mesh != _catalogMesh || context == nint.Zero || !valid)
            return null;
        byte* buffer = (byte*)EnsureSlicedFilterBuffer();
        if (buffer == null) return null;
        BuildFilter(buffer, context, container);
        using var playerFilter = NativePlayerFilter.Open(buffer, false, true);
        if (playerFilter is { Valid: false }) return null;

        ulong* path = stackalloc ulong[MaxPolys];
        uint status = SearchSliced(query, buffer, area.Start, reference, _catalogOrigin, point,
                                   path, out int count, null, out var nodePool, out bool finished);
        if ((status & DT_FAILURE) != 0 || count == 0) {
            Logger.Debug(Tag, $"survey search failed: goal=0x{reference:X}{DescribeStatus(status)}");
            return null;
        }
        bool partial = (status & DT_PARTIAL_RESULT) != 0;
        // A search that finished short of its goal without running out of nodes emptied its open
        // list: it visited every polygon joined to the start.
        area.Extend(nodePool, finished && partial && (status & DT_OUT_OF_NODES) == 0);
        if (!partial) return true;
        return area.Complete ? false : null;
    }

    /// <summary>
    /// The navmesh raycast from the player's polygon along (dx, dz): distance, X and Z of the
    /// first wall within range, or null when the ray reaches its end.
    /// </summary>
    internal unsafe (float Distance, float X, float Z)? Raycast(
        float px, float py, float pz, float dx, float dz, float range)
    {
        if (_raycastAddr == 0) return null;
        var (container, _, query) = GetNavPointers();
        if (query == nint.Zero) return null;
        ulong start = ResolvePolyRef(query, container, px, py, pz, 0.5f, 2f,
                                     out _, out var sx, out var sy, out var sz);
        if (start == 0) return null;
        byte* filter = stackalloc byte[FilterAllocSize];
        BuildFilter(filter, nint.Zero, container);
        float* from = stackalloc float[3] { sx, sy, sz };
        float* to = stackalloc float[3] { sx + dx * range, sy, sz + dz * range };
        // dtRaycastHit: t at +0 (FLT_MAX when nothing is hit), the hit normal, edge index, and a
        // visited-polygon buffer left null.
        byte* hit = stackalloc byte[RaycastOutputSize];
        new Span<byte>(hit, RaycastOutputSize).Clear();
        // raycast(startRef, startPos, endPos, filter, options, hit, prevRef).
        var raycast = (delegate* unmanaged<nint, ulong, float*, float*, byte*, uint, byte*, ulong, uint>)
            _raycastAddr;
        uint status = raycast(query, start, from, to, filter, 0, hit, 0);
        float t = *(float*)hit;
        if (!_debugLoggedRaycast) {
            _debugLoggedRaycast = true;
            Logger.Log(Tag, $"first navmesh raycast: t={t}{DescribeStatus(status)}");
        }
        // t is the hit's fraction of the segment; above 1 the ray met no wall.
        if ((status & DT_FAILURE) != 0 || !(t <= 1f)) return null;
        return (t * range, sx + dx * range * t, sz + dz * range * t);
    }
}
