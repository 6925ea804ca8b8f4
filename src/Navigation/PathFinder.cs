/*
 * Finds walking routes for the player over the game's Detour navigation mesh by calling native
 * Detour functions. Initialize locates those functions once, stores their addresses in static
 * fields, and returns an instance when every required address resolves. Route requests enter
 * through FindPath, FindAccessiblePath and FindTraversalPath and pass into FindRoute and
 * FindPathSliced. When a plain search falls short, they escalate to lift-landing planning or to
 * step searches, which cross a gap with one capsule step, recurse on the far side and join the
 * legs with JoinWalkingRoute. Native searches get a filter buffer from BuildFilter carrying the
 * player context and NavContainer. A background catalogue of coverage, reachable polygons and
 * route stamps is shared across calls and cleared by ResetCache or a mesh change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Navigation;

/// <summary>
/// Generates walkable paths through the game's Detour navigation mesh.
/// Compass directions use game world space: +Z = north, +X = east.
/// </summary>
internal sealed partial class PathFinder
{
    /// <summary>
    /// Log category for the general pathfinding messages; the catalogue, lift and step helpers log
    /// under their own categories such as NavArea, NavStep, NavContact and LiftPlan.
    /// </summary>
    private const string Tag = "PathFind";

    // Resolved function addresses
    static nuint _findNearestPolyAddr;
    /// <summary>
    /// Stays zero when the raycast does not resolve, because Initialize does not require it; the
    /// ready log then reports wall sonar as unavailable.
    /// </summary>
    static nuint _raycastAddr;
    static nuint _initSlicedAddr;
    static nuint _updateSlicedAddr;
    static nuint _finalizeSlicedAddr;
    static nuint _findStraightPathAddr;

    // Override filter vftable (CollisionQueryFilter).
    static nuint _overrideFilterVtable;

    // Game function: returns the navmesh query.
    static nuint _queryGetterAddr;
    // Game function: creates a per-thread query.
    static nuint _queryCreatorAddr;
 
    // Game state
    readonly nuint _fieldSceneGlobal;

    // Field data offsets
    const int FieldDataOffset = 0xd28;           // 3368

    const int NavContainerOffset = 168;          // 0xa8: global → NavContainer
    const int NavMeshOffset = 168;               // 0xa8: NavContainer → NavMesh

    // Filter
    const int FilterSize = 304;              // 0x130
    /// <summary>
    /// Filter buffers are sized at 320 bytes, while BuildFilter clears and fills only the first
    /// FilterSize (304) bytes; every stack filter buffer in this class uses this larger size.
    /// </summary>
    const int FilterAllocSize = 320;
    const ushort FilterIncludeFlags = 0xFFFF;

    // Our own node pool + open list, larger than the game's stock pool.
    const int OurMaxNodes = 32768;
    /// <summary>
    /// Hash buckets for the node pool: 8192 two-byte chain heads against 32768 nodes, so about four
    /// nodes share a bucket when the pool is full.
    /// </summary>
    const int OurHashSize = 8192;
    const int OurHeapCapacity = 32768;
    /// <summary>
    /// Byte sizes of the node-pool and open-list structs; IsPlausibleQuery checks that this many
    /// bytes are readable behind a query's pool and open-list pointers, and EnsureOurPoolsAllocated
    /// builds structs of exactly these sizes.
    /// </summary>
    const int PoolStructSize = 40;
    const int QueueStructSize = 16;

    // NavQueryData layout
    const int QueryStructSize = 112;
    /// <summary>dtNodePool* nodePool within NavQueryData.</summary>
    const int NavQueryNodePoolOffset = 0x60;     // 96.
    /// <summary>dtNodeQueue* openList within NavQueryData.</summary>
    const int NavQueryOpenListOffset = 0x68;     // 104.

    // Our lazily-allocated pool structure instances + buffers.
    // The pool & open-list structs and the node buffers are leaked at
    // process exit (benign — process terminates).
    static nint _ourNodePool;
    /// <summary>
    /// Native addresses of the replacement pool struct, open-list struct and their four backing
    /// arrays, assigned by EnsureOurPoolsAllocated.
    /// </summary>
    static nint _ourOpenList;
    static nint _ourNodesBuf;
    static nint _ourFirstBuf;
    static nint _ourNextBuf;
    static nint _ourHeapBuf;
    /// <summary>
    /// Once either the ready flag or the failure flag is set, EnsureOurPoolsAllocated returns at
    /// once without allocating again.
    /// </summary>
    static bool _ourPoolsReady;
    static bool _ourPoolAllocFailed;
    static bool _loggedOurPoolsReady;
    static bool _loggedOurPoolsBypass;

    /// <summary>
    /// Passed with the two TLS constants to Resolver.CalleeForwardingTo when the query accessor is
    /// located; the same two constants are the dword keys used to find the thread-map helper.
    /// </summary>
    const int MaxAccessorBytes = 0x40;
    const uint TlsInitFlag = 0x198;
    const uint TlsMapSlot = 0x330;

    // Suppresses the "navmesh unavailable" reason line on repeat retries.
    static string? _lastUnavailableReason;

    /// <summary>
    /// Retry interval for the per-thread query creator.
    /// </summary>
    const int QueryCreateRetryMs = 2000;

    // One-shot diagnostics.
    static bool _loggedNavPointers;
    /// <summary>
    /// Instance flags that hold each message to a single line; ResetCache rearms the availability
    /// message so it appears once per scene.
    /// </summary>
    bool _debugLoggedAvailability;
    bool _debugLoggedRaycast;

    // Detour status flags (DT_SUCCESS family)
    const uint DT_FAILURE      = 0x80000000u;
    /// <summary>
    /// Bit masks for a native Detour status word; DescribeStatus tests five of these six.
    /// </summary>
    const uint DT_SUCCESS      = 0x40000000u;
    const uint DT_IN_PROGRESS  = 0x20000000u;
    const uint DT_PARTIAL_RESULT = 0x00000040u;
    const uint DT_BUFFER_TOO_SMALL = 0x00000010u;
    const uint DT_OUT_OF_NODES = 0x00000020u;

    // Per-tick / per-repeat iteration caps to guard against runaway loops.
    const int MaxIterPerLoop = 10000;
    const int MaxUpdateLoops = 20;

    // Output buffer sizes for SetSlicedFindState.
    const int MaxPolys = 1024;
    const int MaxCorners = 256;

    // Off-mesh filter buffer — lazily allocated, leaked at process exit.
    static nint _slicedFilterBuf;

    const int RaycastOutputSize = 64;

    // Shared catalogue reachability state.
    NativeReachability? _catalogArea;
    /// <summary>
    /// Records which navmesh _catalogArea was built on; a different mesh resets the catalogue in
    /// PrepareCatalogReachability and makes TryCatalogReachability return without an answer.
    /// </summary>
    nint _catalogMesh;
    bool _catalogPrepared;
    /// <summary>
    /// Set for an elevator start or an origin that cannot snap; while set, UsesSharedReachability
    /// is false until ResetCatalogReachability clears it.
    /// </summary>
    bool _catalogFallback;
    /// <summary>
    /// Snapped navmesh point of the catalogue start, used as the origin of step routes in
    /// CompleteCatalogAnswer; the next field is a 0 to 0.5 height of that surface above the
    /// player's feet, added to approach checks.
    /// </summary>
    Vector3 _catalogOrigin;
    float _catalogSurfaceAboveFeet;
    (nint Container, nint Context, bool Valid) _catalogCollisionIdentity;
    /// <summary>
    /// Tick time before which RefreshCatalogRoutes suppresses its next diagnostic, giving at most
    /// one line per second.
    /// </summary>
    long _catalogProofLogAt;

    /// <summary>
    /// A start time far in the past, also restored by ResetCache; half of long.MinValue rather than
    /// the minimum itself, so subtracting it from a current tick count stays within long range.
    /// </summary>
    static long _lastQueryCreateAttemptMs = long.MinValue / 2;

    /// <summary>
    /// Initialize PathFinder — resolves all native anchors.
    /// </summary>
    public static PathFinder? Initialize(nuint fieldSceneGlobal)
    {
        // Stores each resolved address in a static field, so all PathFinder instances share them.
        // An instance is returned only when every required address and both native helper types
        // resolve; the raycast and the per-thread query creator may be missing.
        Logger.Log(Tag, "resolving Detour anchors...");

        // A zero global returns null before any resolution work, leaving previously stored
        // addresses untouched.
        if (fieldSceneGlobal == 0) {
            Logger.Log(Tag, "unavailable: no field-scene global");
            return null;
        }

        // ---- 1. Widely shared callees — resolve each once up front -------
        nuint findNearest  = Resolver.ByAssertLine("findPath",               "DigiDetourNavMeshQuery.cpp", 1191);
        nuint initSliced   = Resolver.ByAssertLine("initSlicedFindPath",     "DigiDetourNavMeshQuery.cpp", 1418);
        nuint finalizeSld  = Resolver.ByAssertLine("finalizeSlicedFindPath", "DigiDetourNavMeshQuery.cpp", 1690);
        nuint findStraight = Resolver.ByAssertLine("findStraightPath",       "DigiDetourNavMeshQuery.cpp", 1935);
        // The raycast address is optional: it is stored even when zero and takes no part in the
        // gate below.
        nuint raycast      = Resolver.ByAssertLine("navmesh raycast",        "DigiDetourNavMeshQuery.cpp", 2543);

        // The partial finalizer is not stored; it serves only as the closing bound for locating
        // updateSlicedFindPath inside the crowd wrapper.
        nuint finalizePartial = Resolver.ByAssertLine("finalizeSlicedFindPathPartial", "DigiDetourNavMeshQuery.cpp", 1779);

        // ---- 2. updateSlicedFindPath: the crowd wrapper's call between
        //         initSlicedFindPath and finalizeSlicedFindPathPartial.
        nuint crowdWrapper = Resolver.ByStrings("crowd sliced path",
            "tgt + n <= maxAgents", "navquery", "filter", "m_path");
        // Taken as the callee the crowd wrapper invokes between the initSliced and finalizePartial
        // calls.
        nuint updateSliced = Resolver.CallBetween("updateSlicedFindPath", crowdWrapper,
            initSliced, finalizePartial);

        // ---- 3. findNearestPoly, through its dtFindNearestPolyQuery owner ---
        nuint pathCorridor = Resolver.ByAssertLine("path corridor",
            "DigiDetourPathCorridor.cpp", 513);
        // findNearestPoly is chosen among the path corridor function's callees by its reference to
        // the dtFindNearestPolyQuery type descriptor.
        nuint findNearestPoly = Resolver.CalleeReferencing("findNearestPoly",
            pathCorridor, ".?AVdtFindNearestPolyQuery@Digi@@");

        // ---- 4. The findPath wrapper and the query accessor ----------------
        nuint findPathWrapper = Resolver.UniqueCaller("findPath wrapper", findNearest);
        // The single caller of the address labelled findPath is accepted as the findPath wrapper
        // only if it also calls findStraightPath; otherwise it is zeroed, which alone fails the
        // gate.
        if (findPathWrapper != 0 && !Resolver.Calls(findPathWrapper, findStraight)) {
            Logger.Log(Tag, "findPath wrapper rejected: it does not call findStraightPath");
            findPathWrapper = 0;
        }

        // The override filter vftable comes from the CollisionQueryFilter class.
        nuint overrideFilter = 0;
        // The vftable that BuildFilter writes at offset 0 of every filter comes from this class;
        // without it the gate fails.
        var overrideClass = Resolver.Class(".?AVCollisionQueryFilter@DigiRecastnavigation@@");
        if (overrideClass is not null) {
            overrideFilter = overrideClass.Vftable;
        } else {
            Logger.Log(Tag, "override filter class did not resolve");
        }

        // The query accessor is reached from the enemy AI's virtual slot 4.
        nuint queryGetter = 0;
        // The accessor is found in two hops: from the enemy AI class's virtual slot 4 to a callee
        // that reaches the findPath wrapper, then to a forwarding callee of that owner checked
        // against MaxAccessorBytes and the two TLS constants.
        var enemyAnchor = Resolver.Class(".?AVSmallestUnitAIReturnToPlacement@FieldSymbolEnemy@@");
        if (enemyAnchor is null) {
            Logger.Log(Tag, "enemy-AI anchor class did not resolve — no query accessor");
        } else {
            nuint getterOwner = Resolver.CalleeReaching("nav accessor owner",
                enemyAnchor.Virtual(4), findPathWrapper);
            queryGetter = Resolver.CalleeForwardingTo("query accessor",
                getterOwner, MaxAccessorBytes, TlsMapSlot, TlsInitFlag);
        }

        // ---- 5. Per-thread TLS query helpers -------------------------------
        nuint mapHelper =
            Resolver.ByStringAndDwords("nav thread-map helper",
                "list too long", TlsMapSlot, TlsInitFlag);
        // Optional: a zero here does not fail the gate and only changes the ready log.
        nuint queryCreator = Resolver.UniqueCaller("per-thread query creator", mapHelper);

        // ---- 6. All-or-nothing gate ---------------------------------------
        if (initSliced == 0 || updateSliced == 0 || finalizeSld == 0 ||
            findStraight == 0 || findNearestPoly == 0 || findPathWrapper == 0 ||
            overrideFilter == 0 || queryGetter == 0 ||
            !NativePlayerFilter.Resolve() || !NativeNavigationCoverage.Resolve()) {
            // Reached when any address is zero or a helper fails to resolve. Because || stops at
            // the first true operand, the two Resolve calls run only after every address check has
            // passed, and a false from the first skips the second.
            Logger.Log(Tag, "unavailable: one or more required Detour anchors did not resolve");
            return null;
        }

        // Statics are written only after the gate passes, so a failed attempt never leaves a mix
        // of old and new addresses.
        _initSlicedAddr = initSliced;
        _updateSlicedAddr = updateSliced;
        _finalizeSlicedAddr = finalizeSld;
        _findStraightPathAddr = findStraight;
        _findNearestPolyAddr = findNearestPoly;
        _overrideFilterVtable = overrideFilter;
        _queryGetterAddr = queryGetter;
        _queryCreatorAddr = queryCreator;
        _raycastAddr = raycast;

        Logger.Log(Tag, $"ready: initSliced=0x{initSliced:X16} update=0x{updateSliced:X16} "
            + $"finalize=0x{finalizeSld:X16} straight=0x{findStraight:X16}");
        Logger.Log(Tag, $"       nearestPoly=0x{findNearestPoly:X16} queryGetter=0x{queryGetter:X16} "
            + $"filterVft=0x{overrideFilter:X16}");
        if (raycast == 0)
            Logger.Log(Tag, "       no navmesh raycast (wall sonar unavailable)");
        if (queryCreator == 0)
            Logger.Log(Tag, "       no per-thread query creator — navigation only works if this thread already has a navmesh query");

        return new PathFinder(fieldSceneGlobal);
    }

    /// <summary>Log only the first occurrence of each unavailable reason per session.</summary>
    static (nint Container, nint Mesh, nint Query) Unavailable(string reason)
    {
        // Compares against the most recent reason only: a repeated reason is logged once, but two
        // reasons that alternate are each logged again. ResetCache clears the memory. Every path
        // returns the default tuple, all three pointers zero.
        if (_lastUnavailableReason != reason) {
            _lastUnavailableReason = reason;
            Logger.Log(Tag, $"navmesh unavailable: {reason}");
        }
        return default;
    }

    /// <summary>Validation of a navmesh parsed from the NavContainer.</summary>
    static bool IsPlausibleNavMesh(nint navMesh)
    {
        // Reads the 0x50-byte header only after confirming it is readable: the int at +0x40 is the
        // mask and the pointer at +0x48 is the tile table.
        if (!SafeMemory.IsReadable(navMesh, 0x50)) return false;
        unsafe {
            // +0x40 is the tile-table mask; masks are power-of-2-minus-1.
            int mask = *(int*)((byte*)navMesh + 0x40);
            nint meshData = *(nint*)((byte*)navMesh + 0x48);
            // The mask must be non-negative, below 0x100000 and one less than a power of two: 0xFF
            // passes since 0x100 & 0xFF is 0, while 0xFE fails since 0xFF & 0xFE is 0xFE. The
            // upper bound also keeps (mask + 1) * 8 within int range.
            bool maskOk = mask >= 0 && mask < 0x100000 && ((mask + 1) & mask) == 0;
            if (!maskOk) {
                Logger.Log(Tag, $"0x{navMesh:X16} is not a navmesh: tile-table mask reads 0x{mask:X}");
                return false;
            }
            // The table is checked as mask + 1 eight-byte slots, so a mask of 0xFF needs 256 * 8 =
            // 2048 readable bytes.
            if (!SafeMemory.IsReadable(meshData, (mask + 1) * 8)) {
                Logger.Log(Tag,
                    $"0x{navMesh:X16} is not a navmesh: its tile table is not readable");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Validate the NavQuery against the expected navmesh.
    /// </summary>
    static bool IsPlausibleQuery(nint query, nint expectedNavMesh)
    {
        // A query is accepted only if its first pointer is the expected navmesh, its pool and
        // open-list pointers lead to readable structs, and the pool's node limit at +0x18 lies in
        // 1..0x10000. The replacement pool writes OurMaxNodes (32768) there, inside that range.
        if (query == nint.Zero || !SafeMemory.IsReadable(query, QueryStructSize)) return false;
        unsafe {
            nint queryMesh = *(nint*)query;
            if (queryMesh != expectedNavMesh) {
                Logger.Log(Tag,
                    $"query 0x{query:X16} belongs to navmesh 0x{queryMesh:X16}, "
                    + $"but this field's navmesh is 0x{expectedNavMesh:X16} — refusing it");
                return false;
            }

            nint pool  = *(nint*)((byte*)query + NavQueryNodePoolOffset);
            nint open  = *(nint*)((byte*)query + NavQueryOpenListOffset);
            if (!SafeMemory.IsReadable(pool, PoolStructSize)) return false;
            if (!SafeMemory.IsReadable(open, QueueStructSize)) return false;

            int maxNodes = *(int*)((byte*)pool + 0x18);
            if (maxNodes <= 0 || maxNodes > 0x10000) return false;
            return true;
        }
    }

    /// <summary>Per-scene cache invalidate. Query creation is rate-limited separately.</summary>
    public void ResetCache()
    {
        // Clears per-scene state: the catalogue, the one-shot navigation and availability logs,
        // the repeated-reason filter and the query-creation timer. Resolved native addresses and
        // the larger pools stay in place.
        ResetCatalogReachability();
        _loggedNavPointers = false;
        _debugLoggedAvailability = false;
        _lastUnavailableReason = null;
        _lastQueryCreateAttemptMs = long.MinValue / 2;
    }

    /// <summary>Is the game's navmesh query accessible?</summary>
    public bool IsNavMeshAvailable()
    {
        // Needs both a navmesh and a query from GetNavPointers; the container is not checked. The
        // message appears on the first available result after construction or ResetCache.
        var (_, mesh, query) = GetNavPointers();
        bool available = mesh != nint.Zero && query != nint.Zero;
        if (!_debugLoggedAvailability && available) {
            _debugLoggedAvailability = true;
            Logger.Log(Tag, "navmesh available");
        }
        return available;
    }

    /// <summary>
    /// Find a walkable path from start to end.
    /// </summary>
    public PathResult? FindPath(
        float startX, float startY, float startZ,
        float endX, float endY, float endZ,
        nint playerCtx = 0,
        NavigationTarget? approach = null,
        bool diagnostics = false,
        bool elevatorStart = false)
    {
        // A stationary lift target is tried as an accessible route first.
        if (approach is { } liftTarget && FieldElevators.IsStationaryTarget(
                MovementGate.FieldSceneGlobal, liftTarget)) {
            // Tried first for a stationary lift target: FindAccessiblePath searches with
            // allowDestructibles true and can plan a lift landing, and its result is kept only
            // when Reaches accepts its end.
            var direct = FindAccessiblePath(startX, startY, startZ, endX, endY,
                                            endZ, playerCtx, liftTarget,
                                            elevatorStart);
            if (Reaches(direct, liftTarget)) return direct;
        }

        // When no approach is given, success is judged against a point target built at the end
        // position.
        var path = FindRoute(startX, startY, startZ, endX, endY, endZ, playerCtx,
                              approach, diagnostics, elevatorStart);
        var effectiveApproach = approach ?? new NavigationTarget(
            new Vector3(endX, endY, endZ));
        // The step search runs only with a player context and only when the plain route misses; a
        // null from it keeps the plain route, so the caller still gets the partial or empty
        // result.
        if (playerCtx != nint.Zero && !Reaches(path, effectiveApproach)) {
            var native = FindStepRoute(
                new Vector3(startX, startY, startZ), effectiveApproach, playerCtx,
                allowDestructibles: false);
            path = native ?? path;
        }
        return path;
    }

    internal bool CanCheckReachability(nint playerCtx)
        => playerCtx != nint.Zero && IsNavMeshAvailable();

    internal PathResult? FindAccessiblePath(
        float startX, float startY, float startZ,
        float endX, float endY, float endZ, nint playerCtx,
        NavigationTarget? approach = null, bool elevatorStart = false)
    {
        // Escalates in three stages: FindRoute with allowDestructibles true, then a lift approach
        // for stationary lift targets, then a step route. Each of the first two is returned only
        // if Reaches accepts it.
        if (playerCtx == nint.Zero) return null;

        var normal = FindRoute(startX, startY, startZ, endX, endY, endZ,
                               playerCtx, approach, diagnostics: false,
                               elevatorStart: elevatorStart,
                               allowDestructibles: true);
        var effectiveApproach = approach ?? new NavigationTarget(new Vector3(endX, endY, endZ));
        if (Reaches(normal, effectiveApproach)) return normal;

        // Native stationary lifts get a direct test for a landing route.
        if (FieldElevators.IsStationaryTarget(
                MovementGate.FieldSceneGlobal, effectiveApproach)) {
            var future = FindLiftApproach(
                new Vector3(startX, startY, startZ), effectiveApproach, playerCtx,
                elevatorStart);
            if (Reaches(future, effectiveApproach)) return future;
        }

        // The step route is returned whenever it is non-null, reached or not; only a null falls
        // back to the first FindRoute result, even when that falls short.
        var onward = FindStepRoute(new Vector3(startX, startY, startZ),
                                   effectiveApproach, playerCtx);
        return onward ?? normal;
    }

    /// <summary>
    /// Judges only the last waypoint. Without an approach zone the route must be complete and end
    /// within target.Range, e.g. an end 0.4 from the position with Range 0.5 passes. With an
    /// approach zone, CanApproach must accept the end, and a partial route is allowed only when the
    /// target has an Examination zone. Null or empty routes fail.
    /// </summary>
    internal static bool Reaches(PathResult? route, NavigationTarget target)
    {
        if (route?.Waypoints is not null && route.Waypoints.Count > 0) {
            var endpoint = route.Waypoints[^1];
            var end = new Vector3(endpoint.X, endpoint.Y, endpoint.Z);
            if (!target.HasApproach)
                return !route.IsPartial
                       && Vector3.Distance(end, target.Position) <= target.Range;
            return (!route.IsPartial || target.Examination is not null)
                   && target.CanApproach(end);
        }
        return false;
    }

    /// <summary>
    /// Route back from the target to find its lift landing, walk from the origin
    /// to that landing, then finish at the target.
    /// </summary>
    PathResult? FindLiftApproach(Vector3 origin, NavigationTarget target,
                                 nint context, bool elevatorStart)
    {
        // Searches from the destination back to the origin with elevatorStart true, so the reverse
        // route's stamp records the lift Landing and its polygons. Without a complete reverse
        // route, a landing and at least one polygon, no approach is offered.
        var destination = target.Position;
        var originPoint = new NavigationTarget(origin);
        var future = FindRoute(destination.X, destination.Y, destination.Z,
                               origin.X, origin.Y, origin.Z, context,
                               originPoint, diagnostics:false,
                               elevatorStart:true, allowDestructibles:true);
        if (!Reaches(future, originPoint)
            || future!.RouteStamp is not { } stamp
            || stamp.Landing is not { } landing
            || stamp.Polygons.Length == 0)
            return null;

        // The forward route must end within 0.1 of the landing, and landingEnd sets its goal to
        // the reverse stamp's last polygon at the landing point.
        var landingPoint = new NavigationTarget(landing, 0.1f);
        var landingRoute = FindRoute(origin.X, origin.Y, origin.Z,
                                     landing.X, landing.Y, landing.Z, context,
                                     landingPoint, diagnostics:false,
                                     elevatorStart:elevatorStart, allowDestructibles:true,
                                     landingEnd:new LandingStart(
                                       stamp.Mesh, stamp.Polygons[^1], landing));
        if (!Reaches(landingRoute, landingPoint))
            return null;
        // The destination is appended as one straight waypoint from the landing; e.g. landing
        // (0,0,0) and destination (3,0,4) give DistanceFromPrevious 5. The stamp adds LiftLanding,
        // which RefreshCatalogRoutes later uses to aim its goal at the landing.
        var prelanding = landingRoute!.Waypoints.ToList();
        prelanding.Add(new PathWaypoint {
            X = destination.X,
            Y = destination.Y,
            Z = destination.Z,
            DistanceFromPrevious = Vector3.Distance(landing, destination),
            Direction = Compass.Direction(
                destination.X - landing.X,
                destination.Z - landing.Z)
        });
        return new PathResult(prelanding)
        {
            RouteStamp = landingRoute.RouteStamp is { } landed
                ? landed with { LiftLanding = landing }
                : null
        };
    }

    PathResult? FindRoute(
        float startX, float startY, float startZ,
        float endX, float endY, float endZ,
        nint playerCtx, NavigationTarget? approach,
        bool diagnostics, bool elevatorStart, bool allowDestructibles = false,
        LandingStart? landingEnd = null)
    {
        // A result is usable when it has waypoints and is complete or, if partial, ends where the
        // approach target's CanApproach accepts. Unlike Reaches, a complete route is usable
        // wherever it ends.
        bool Usable(PathResult? route)
            => route is { Waypoints.Count: > 0 }
               && (!route.IsPartial
                   || approach is { } target
                      && target.CanApproach(new Vector3(
                               route.Waypoints[^1].X,
                               route.Waypoints[^1].Y,
                               route.Waypoints[^1].Z)));
        // Landing recovery state exists only for elevator starts, and the same instance is passed
        // to the first attempt and every retry.
        var recovery = elevatorStart
                      ? new LandingRecovery()
                      : null;
        var path = FindPathSliced(startX, startY, startZ,
                                  endX, endY, endZ,
                                  playerCtx, approach,
                                  diagnostics, recovery,
                                  null, out var recovered,
                                  allowDestructibles, landingEnd);
        if (Usable(path)) return path;
        // Each retry feeds back the recovered value from the previous attempt, and the loop
        // continues while FindPathSliced supplies one. If no attempt is usable, the first
        // attempt's result is returned, not the last retry's.
        while (recovered != null) {
            var retry = FindPathSliced(startX, startY, startZ,
                                       endX, endY, endZ,
                                       playerCtx, approach,
                                       diagnostics, recovery,
                                       recovered, out recovered,
                                       allowDestructibles, landingEnd);
            if (Usable(retry)) return retry;
        }
        return path;
    }

    // ================================================================
    // Dynamic object filter for detour queries
    // ================================================================

    /// <summary>
    /// Build a game-compatible CollisionQueryFilter buffer with a custom
    /// context pointer (usually the player) and NavContainer.
    /// </summary>
    static unsafe void BuildFilter(byte* filter, nint playerCtx, nint navContainer)
    {
        // Zero entire buffer
        for (int i = 0; i < FilterSize; i++)
            filter[i] = 0;

        // Vftable at offset 0 — the override filter vftable.
        *(nint*)(filter + 0) = (nint)_overrideFilterVtable;

        // After 304 bytes are cleared and the override vftable is stored at +0, 64 floats of 1.0
        // fill +8 up to +264 (8 + 64 * 4). Then come the include flags at +264, the context
        // pointer at +272, an int set to -1 at +280 and the NavContainer at +288. Callers pass
        // buffers of FilterAllocSize, 16 bytes more than are cleared.
        float* extents = (float*)(filter + 8);
        for (int i = 0; i < 64; i++)
            extents[i] = 1.0f;

        *(ushort*)(filter + 264) = FilterIncludeFlags;
        *(nint*)(filter + 272) = playerCtx;
        *(int*)(filter + 280) = -1;
        *(nint*)(filter + 288) = navContainer;  // NavContainer at +0x120
    }

    /// <summary>Lazily allocate a filter buffer for SetSlicedFindState.</summary>
    static nint EnsureSlicedFilterBuffer()
    {
        // Returns the cached buffer once allocated. A failed allocation is logged and leaves zero
        // with no failure flag, so each later call tries again and callers must treat zero as no
        // buffer.
        if (_slicedFilterBuf != nint.Zero) return _slicedFilterBuf;
        try {
            _slicedFilterBuf = Marshal.AllocHGlobal(FilterAllocSize);
        } catch (Exception ex) {
            Logger.Log(Tag, $"filter buffer allocation failed: {ex.Message}");
        }
        return _slicedFilterBuf;
    }

    /// <summary>Lazily allocate our larger node pool + open list.</summary>
    static unsafe bool EnsureOurPoolsAllocated()
    {
        // Failure is remembered, so later calls return false at once and, as the log says, the
        // game's stock pool is used instead.
        if (_ourPoolsReady) return true;
        if (_ourPoolAllocFailed) return false;

        try {
            // For the defaults: 32768 nodes * 40 bytes = 1,310,720 bytes of nodes, 8192 * 2 =
            // 16,384 bytes of hash heads, 32768 * 2 = 65,536 bytes of next links, and 8 * 32769 =
            // 262,152 bytes of heap, which holds capacity + 1 pointer slots.
            int nodeSize = 40;
            int nodesBufBytes = OurMaxNodes * nodeSize;
            int firstBytes = OurHashSize * 2;
            int nextBytes  = OurMaxNodes * 2;
            int heapBytes  = 8 * (OurHeapCapacity + 1);

            _ourNodesBuf = Marshal.AllocHGlobal(nodesBufBytes);
            _ourFirstBuf = Marshal.AllocHGlobal(firstBytes);
            _ourNextBuf  = Marshal.AllocHGlobal(nextBytes);
            _ourHeapBuf  = Marshal.AllocHGlobal(heapBytes);
            _ourNodePool = Marshal.AllocHGlobal(PoolStructSize);
            _ourOpenList = Marshal.AllocHGlobal(QueueStructSize);

            // Filling the two-byte index arrays with 0xFF makes every entry 0xFFFF, Detour's null
            // node index, so every hash chain starts empty; the nodes and heap start zeroed.
            new Span<byte>((void*)_ourFirstBuf, firstBytes).Fill(0xFF);
            new Span<byte>((void*)_ourNextBuf,  nextBytes).Fill(0xFF);
            new Span<byte>((void*)_ourNodesBuf, nodesBufBytes).Clear();
            new Span<byte>((void*)_ourHeapBuf,  heapBytes).Clear();

            // ---- PoolStructSize-byte pool struct: mNodes at +0, + mFirst, + mNext ----
            byte* p = (byte*)_ourNodePool;
            // Pool layout: node array at +0, hash heads at +8, next links at +16, max nodes at +24
            // (the +0x18 field that IsPlausibleQuery range-checks), hash size at +28, and a zero
            // int at +32.
            new Span<byte>((void*)p, PoolStructSize).Clear();
            *(nint*)(p + 0)  = _ourNodesBuf;
            *(nint*)(p + 8)  = _ourFirstBuf;
            *(nint*)(p + QueueStructSize) = _ourNextBuf;
            *(int*)(p + 24) = OurMaxNodes;
            *(int*)(p + 28) = OurHashSize;
            *(int*)(p + 32) = 0;

            // ---- 16-byte open-list struct: mHeap + mCapacity + mSize ----
            byte* q = (byte*)_ourOpenList;
            // Open-list layout: heap pointer at +0, capacity at +8 and a size of zero at +12, so
            // the list starts empty.
            new Span<byte>((void*)q, QueueStructSize).Clear();
            *(nint*)(q + 0) = _ourHeapBuf;
            *(int*)(q + 8)  = OurHeapCapacity;
            *(int*)(q + 12) = 0;

            // Set only after both structs are filled, so an exception part-way through never
            // reports ready.
            _ourPoolsReady = true;
            if (!_loggedOurPoolsReady) {
                _loggedOurPoolsReady = true;
                Logger.Log(Tag,
                    $"Larger pools ready: nodePool=0x{_ourNodePool:X16} maxNodes={OurMaxNodes} "
                    + $"hashSize={OurHashSize}; openList=0x{_ourOpenList:X16} capacity={OurHeapCapacity}");
            }
            return true;
        } catch (Exception ex) {
            Logger.Log(Tag, $"Pool alloc failed: {ex.Message} — will use game's stock pool");
            _ourPoolAllocFailed = true;
            return false;
        }
    }

    // ---- Debugging helpers ----
    static string DescribeStatus(uint status)
    {
        // Builds a bracketed, pipe-joined label with a leading space for appending to log lines;
        // e.g. 0x40000040 gives [SUCCESS|PARTIAL], and a status with none of the tested bits gives
        // an empty string.
        var parts = new List<string>();
        if ((status & DT_FAILURE) != 0)       parts.Add("FAILURE");
        if ((status & DT_SUCCESS) != 0)       parts.Add("SUCCESS");
        if ((status & DT_IN_PROGRESS) != 0)   parts.Add("IN_PROGRESS");
        if ((status & DT_PARTIAL_RESULT) != 0) parts.Add("PARTIAL");
        if ((status & DT_OUT_OF_NODES) != 0)  parts.Add("OUT_OF_NODES");
        return parts.Count > 0 ? $" [{string.Join("|", parts)}]" : "";
    }

    // ================================================================
    // Poly ref resolution
    // ================================================================

    /// <summary>
    /// Resolve poly ref with retry at progressively larger search extents.
    /// </summary>
    ulong ResolveStartPolyRef(nint navMeshQuery, nint navContainer,
                               float x, float y, float z,
                               out float snapDist, out float snapX, out float snapY, out float snapZ,
                               bool diagnostics = false)
    {
        // Three passes, and the first that qualifies wins. A tight search (0.5 horizontal, 2
        // vertical) is accepted within 0.8 horizontally. A same-floor search (4, 0.5) is accepted
        // within 4 horizontally and 0.5 in height. A tall projection (1.5, 12) is accepted
        // whenever it finds a polygon.
        ulong polyRef = ResolvePolyRef(navMeshQuery, navContainer, x, y, z,
                                        0.5f, 2f, out snapDist, out snapX, out snapY, out snapZ);
        if (diagnostics)
            Logger.Debug(Tag, $"start snap tight: ref=0x{polyRef:X}, surface=({snapX:F3},{snapY:F3},{snapZ:F3}), horizontal={snapDist:F3}");
        // A tight hit farther than 0.8 horizontally is discarded; e.g. a polygon found 1.1 away
        // falls through to the landing pass.
        if (polyRef != 0 && snapDist <= 0.8f) {
            return polyRef;
        }

        // Prefer a nearby same-floor landing before a larger fallback projection.
        var landingRef = ResolvePolyRef(navMeshQuery, navContainer, x, y, z,
                                        4f, 0.5f, out var landingHorizontal,
                                        out var landingX, out var landingY,
                                        out var landingZ);
        if (diagnostics)
            Logger.Debug(Tag, $"start snap landing: ref=0x{landingRef:X}, surface=({landingX:F3},{landingY:F3},{landingZ:F3}), horizontal={landingHorizontal:F3}");
        // The landing's surface height must be within 0.5 of y; e.g. y 10.0 with a landing at 9.6
        // passes.
        if (landingRef != 0 && landingHorizontal <= 4f
            && MathF.Abs(landingY - y) <= 0.5f) {
            Logger.Debug(Tag, $"[SNAP] off-mesh start ({x:F2},{y:F2},{z:F2}) -> same-floor landing ({landingX:F2},{landingY:F2},{landingZ:F2})");
            snapDist = landingHorizontal;
            snapX = landingX; snapY = landingY; snapZ = landingZ;
            return landingRef;
        }

        // Fallback: wider vertical search for positions above/below the mesh.
        var projectionRef = ResolvePolyRef(navMeshQuery, navContainer, x, y, z,
                                           1.5f, 12f, out var wideDist,
                                           out var wideX, out var wideY, out var wideZ);
        if (diagnostics)
            Logger.Debug(Tag, $"start snap projection: ref=0x{projectionRef:X}, surface=({wideX:F3},{wideY:F3},{wideZ:F3}), horizontal={wideDist:F3}");
        // When every pass fails the method returns 0, and the out values still hold the tight
        // pass's results because the later passes wrote only to locals.
        if (projectionRef != 0) {
            Logger.Debug(Tag, $"[SNAP] start off-mesh at ({x:F1},{y:F1},{z:F1}) — projected onto navmesh below ({wideDist:F2}m XZ)");
            snapDist = wideDist;
            snapX = wideX; snapY = wideY; snapZ = wideZ;
            return projectionRef;
        }

        return 0;
    }

    /// <summary>
    /// Outputs start as the input point, so a missing query returns false with the point unchanged;
    /// otherwise the outputs come from ResolvePolyRef and the result says whether a polygon was
    /// found.
    /// </summary>
    public bool SnapToNavmesh(float x, float y, float z, float halfXZ, float halfY,
                              out float sx, out float sy, out float sz)
    {
        sx = x; sy = y; sz = z;
        var (container, _, query) = GetNavPointers();
        if (query == nint.Zero) return false;
        return ResolvePolyRef(query, container, x, y, z, halfXZ, halfY, out _, out sx, out sy, out sz) != 0;
    }

    // ================================================================
    // Compass math — game world space, +Z = north, +X = east
    // ================================================================

    static readonly string[] CompassDirs =
        ["north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest"];

    /// <summary>
    /// Atan2(dx, dz) gives the bearing clockwise from +Z (north) toward +X (east), and adding 22.5
    /// centres each 45-degree sector on its direction. E.g. dx=1, dz=1 gives 45, (45+22.5)/45 =
    /// 1.5, sector 1, northeast; dx=-1, dz=0 gives -90, then 270, sector 6, west; 350 gives 8.27,
    /// and % 8 wraps it to north.
    /// </summary>
    static string GetCompassDirection(float dx, float dz)
    {
        float angleDeg = MathF.Atan2(dx, dz) * (180f / MathF.PI);
        if (angleDeg < 0) angleDeg += 360f;
        // 8 compass sectors, 45 deg each
        int sector = (int)((angleDeg + 22.5f) / 45f) % 8;
        return CompassDirs[sector];
    }

    /// <summary>
    /// Walkway guidance, walkway tests, routes and edge raycasts go to the NativeFieldFloors
    /// instance, which PrepareCatalogCoverage updates with the current NavContainer.
    /// </summary>
    internal List<Vector3>? RefineWalkwayGuidance(Vector3 origin,
                                                   IReadOnlyList<Vector3> points)
        => _fieldFloors.RefineGuidance(origin, points);

    internal bool IsOnPhysicalWalkway(Vector3 point) => _fieldFloors.IsOnWalkway(point);

    internal List<Vector3>? FindPhysicalWalkwayRoute(
        Vector3 origin, NavigationTarget target)
        => _fieldFloors.Route(origin, target);
    internal bool IsPhysicalStartPending(Vector3 origin, NavigationTarget target)
    {
        // Only the map with this id is considered. It is pending while floors are preparing, not
        // pending off a walkway or when a walkway route exists, pending when pointers are missing,
        // and otherwise pending only if the origin cannot snap and coverage around the target is
        // incomplete.
        if (CurrentMap.Id != 20905) return false;
        if (_fieldFloors.IsPreparing) return true;
        if (!_fieldFloors.IsOnWalkway(origin)) return false;
        if (_fieldFloors.Route(origin, target) != null) return false;
        var (container, _, query) = GetNavPointers();
        if (container == nint.Zero || query == nint.Zero) return true;
        return ResolveStartPolyRef(query, container, origin.X, origin.Y, origin.Z,
                                   out _, out _, out _, out _) == 0
               && !_coverage.RequireComplete(target.Position);
    }

    internal (float X, float Z, float Distance)? RaycastPhysicalWalkwayEdge(
        Vector3 origin, Vector2 direction, float range)
        => _fieldFloors.RaycastEdge(origin, direction, range);

    /// <summary>Whether existing detailed geometry covers the target neighbourhood.</summary>
    internal bool HasCompleteCatalogCoverage(NavigationTarget target)
        => _coverage.RequireComplete(target.Position);

    /// <summary>True when proactive announcements can reuse the shared catalogue.</summary>
    internal bool UsesSharedReachability
    {
        get
        {
            // True once PrepareCatalogReachability has run without the catalogue falling back.
            return _catalogPrepared && !_catalogFallback;
        }
    }

    /// <summary>
    /// Stamp of the last goal TryCatalogReachability proved reachable; cleared at the start of
    /// every TryCatalogReachability call and by ResetCatalogReachability.
    /// </summary>
    internal FieldNavigationTopology.RouteStamp? CatalogRouteStamp { get; private set; }
    internal nint CatalogMeshIdentity => GetNavPointers().Mesh;

    /// <summary>Find a path to a traversal target, falling back to a future lift landing.</summary>
    internal PathFinder.PathResult? FindTraversalPath(
        Vector3 origin, NavigationTarget target, nint context, bool lift)
    {
        var (container, _, query) = GetNavPointers();

        // Future-lift planning needs the player filter, so a missing container, query or context
        // gives no route.
        if (container == nint.Zero || query == nint.Zero || context == nint.Zero) return null;

        // The origin counts as on the navmesh when a same-floor snap (4 horizontal, 0.5 vertical)
        // finds a polygon within 0.5 in height and 4 horizontally (squared distance 16); e.g. a
        // surface 3 away and 0.2 lower qualifies. An off-mesh origin goes straight to future-lift
        // planning when lift is set.
        if (ResolvePolyRef(query, container, origin.X, origin.Y, origin.Z,
                           4f, 0.5f, out _, out var lx, out var ly,
                           out var lz) == 0
            || MathF.Abs(ly - origin.Y) > 0.5f
            || Vector2.DistanceSquared(new Vector2(lx, lz),
                new Vector2(origin.X, origin.Z)) > 16f) {
            return lift ? FindFutureLiftPath(origin, target, context) : null;
        }
        var attached = FindAccessiblePath(
            origin.X, origin.Y, origin.Z, target.Position.X, target.Position.Y,
            target.Position.Z, context, target, lift);
        // For a lift request, an attached route that falls short is replaced by a future-lift
        // route when one is found, and kept otherwise.
        if (!lift || Reaches(attached, target)) return attached;
        return FindFutureLiftPath(origin, target, context) ?? attached;
    }

    unsafe PathFinder.PathResult? FindFutureLiftPath(
        Vector3 origin, NavigationTarget target, nint context)
    {
        // Plans a route that starts on a lift at its future parking position. Each candidate
        // landing polygon near the origin is mapped into the platform's ride pose, checked for a
        // route onward to the target, then checked for a boarding walk across the platform. A
        // failing candidate is excluded and the next nearest is tried.
        if (!FieldElevators.TryFuturePlatform(MovementGate.FieldSceneGlobal,
                                              origin, out var elevator, out var platform))
            return null;
        var (container, mesh, query) = GetNavPointers();
        var current = new Vector3(elevator.X, elevator.Y, elevator.Z);
        var rotation = (Quaternion)elevator.RideRotation!;
        var displayedFoot = platform.At(current, origin, rotation);
        // Horizontal search extents cover the platform footprint displayed at the origin, using
        // the larger absolute offset of either bound per axis; e.g. bounds from -2 to 3 in X give
        // 3. The vertical extent is fixed at 0.5.
        var naturalRadius = Vector3.Max(Vector3.Abs(displayedFoot.Minimum - origin),
                                        Vector3.Abs(displayedFoot.Maximum - origin));
        naturalRadius.Y = 0.5f;
        byte* buf = stackalloc byte[FilterAllocSize];
        BuildFilter(buf, context, container);
        // One LandingRecovery is both the excluded-landing set and the iteration budget;
        // FindStepRoute copies its remaining iterations back into it. The loop therefore stops
        // after 256 attempts or when RemainingIterations reaches zero.
        var excluded = new LandingRecovery { CaptureOnly = true };
        for (int attempt = 0; attempt < 256
                           && excluded.RemainingIterations > 0; attempt++) {
            ulong futureRef;
            Vector3 landing;
            // The player filter is opened only around each nearest-polygon search and disposed
            // before routing; an invalid filter ends planning with no route.
            using (var playerFilter = NativePlayerFilter.Open(buf, false, true)) {
                if (playerFilter is { Valid: false })
                    { Invalid("player filter unavailable");
                    return null; }
                if (!NativeReachableGoal.Nearest(
                        [.. excluded.Excluded.Order()], true, _findNearestPolyAddr,
                        query, buf, origin, naturalRadius, out futureRef,
                        out landing)) {
                    Invalid("future landings exhausted");
                    return null;
                }
            }
            // Convert the landing point into the lift's parking body.
            var rideLocal = Vector3.Transform(
                landing - origin,
                Quaternion.Inverse(rotation)) + current;
            // The landing's offset from the origin is rotated back out of the ride rotation and
            // added to the elevator's current centre; e.g. with no rotation, a landing 1 east of
            // the origin maps to 1 east of the centre. A landing the platform cannot support there
            // is excluded.
            if (!platform.Supports(rideLocal, rideLocal)) {
                excluded.Excluded.Add(futureRef);
                continue;
            }
            // The onward route starts from the landing polygon through LandingStart, so the walk
            // is judged from the platform rather than from the origin.
            var coveredPlatformRoute = FindPathSliced(
                origin.X, origin.Y, origin.Z, target.Position.X,
                target.Position.Y, target.Position.Z, context, target,
                false, excluded,
                new LandingStart(mesh, futureRef, landing),
                out _, true, null);
            if (!Reaches(coveredPlatformRoute, target)) {
                var stepRoute = FindStepRoute(
                    origin, target, context,
                    new LandingStart(mesh, futureRef, landing), excluded);
                coveredPlatformRoute = stepRoute ?? coveredPlatformRoute;
            }
            // Fallbacks run in order, each only while the target is still unreached: a step route
            // from the same landing, then, for stationary lift targets, a lift approach from the
            // landing.
            if (!Reaches(coveredPlatformRoute, target)
                && FieldElevators.IsStationaryTarget(
                       MovementGate.FieldSceneGlobal, target)) {
                coveredPlatformRoute = FindLiftApproach(
                    landing, target, context, false);
            }
            if (!Reaches(coveredPlatformRoute, target)
                || coveredPlatformRoute!.RouteStamp is not { } coveredStamp) {
                excluded.Excluded.Add(futureRef); continue;
            }

            // Horizontal outward direction of the landing in the ride frame; a landing within
            // about 0.01 of the origin (squared length under 0.0001) has no direction and is
            // excluded.
            var outward = Vector3.Transform(
                landing - origin, Quaternion.Inverse(rotation));
            outward.Y = 0f;
            if (outward.LengthSquared() < 0.0001f) {
                excluded.Excluded.Add(futureRef); continue;
            }

            // The boarding probe lies along that direction 0.5 inside the elevator radius, e.g.
            // radius 2 puts it 1.5 from the centre, and a radius under 0.5 puts it at the centre.
            // The snapped boarding point must also fall inside the elevator's examination zone.
            var boardingProbe = current + Vector3.Normalize(outward) * System.Math.Max(
                0f, elevator.Radius - 0.5f);
            Vector3 boarding;
            using (var playerFilter = NativePlayerFilter.Open(
                    buf, false, true)) {
                if (playerFilter is { Valid: false }) {
                    return null;
                }
                if (!NativeReachableGoal.Nearest(
                        [], true, _findNearestPolyAddr, query,
                        buf, boardingProbe,
                        new Vector3(elevator.Radius, 0.5f, elevator.Radius),
                        out _, out boarding)
                    || elevator.Examination?.Contains(boarding, current)
                        is not true) {
                    excluded.Excluded.Add(futureRef); continue;
                }
            }
            // The walk from boarding to the ride position is searched as a lift start, with a 0.5
            // examination zone around rideLocal as the target.
            var liftTarget = new NavigationTarget(
                rideLocal, 0.5f, 0, new ExaminationZone(
                    0.5f, 0.5f, 0f, 360f, 0.5f));
            var boardingRoute = FindAccessiblePath(boarding.X, boarding.Y,
                boarding.Z, rideLocal.X, rideLocal.Y, rideLocal.Z, context, liftTarget,
                elevatorStart:true);
            if (boardingRoute?.Waypoints is not { Count:>0 }
                || boardingRoute.RouteStamp is null) {
                excluded.Excluded.Add(futureRef); continue;
            }
            // Each segment of the boarding route, starting at the boarding point, and the final
            // step to rideLocal must be supported by the platform, and that final step must not be
            // obstructed.
            var previous = boarding;
            var walked = true;
            foreach (var point in boardingRoute.Waypoints) {
                var next = new Vector3(point.X, point.Y, point.Z);
                if (!platform.Supports(previous, next))
                    { walked = false; break; }
                previous = next;
            }
            if (!walked || !platform.Supports(previous, rideLocal)
                || platform.Obstructs(previous, rideLocal)) {
                excluded.Excluded.Add(futureRef);
                continue;
            }
            // Success is logged through the same deduplicated diagnostics as failures, with the
            // locator and poses as detail.
            Invalid("verified physical platform",
                $"{elevator.Locator}, boarding={boarding}, landing={landing}, rotation={rotation}");
            // The waypoints are those of the onward route from the landing; the boarding walk is
            // carried only in the route stamp.
            return new PathResult(
                coveredPlatformRoute.Waypoints, coveredPlatformRoute.IsPartial)
            {
                RouteStamp = PrependBoardingApproach(coveredStamp)
            };

            FieldNavigationTopology.RouteStamp PrependBoardingApproach(
                FieldNavigationTopology.RouteStamp stamp)
            {
                // Attaches the lift origin, landing and platform leg to the stamp. When the stamp
                // begins with walking legs, it recurses into the first leg's route, so the
                // platform data sits on the route walked first.
                if (stamp.Steps is not { Length:>0 }) {
                    return stamp with {
                        LiftOrigin = origin, Landing = landing,
                        Platform = new(current, boarding,
                                       new NavigationTarget(previous, 0.1f),
                                       boardingRoute!.RouteStamp!)
                    };
                }
                var steps = stamp.Steps.ToArray();
                steps[0] = steps[0] with {
                    Route = PrependBoardingApproach(steps[0].Route)
                };
                return stamp with { Steps = steps };
            }
        }
        Invalid("future landing search budget exhausted");
        return null;

        void Invalid(string reason, string detail = "")
        {
            // Diagnostics are deduplicated by ready epoch, origin and reason, and the set is
            // emptied once it holds 256 entries.
            if (_liftDiagnostics.Count >= 256) _liftDiagnostics.Clear();
            if (_liftDiagnostics.Add((FieldReady.ReadyEpoch, origin, reason)))
                Logger.Debug("LiftPlan",
                    $"{origin}: {reason} {detail}");
        }
    }

    internal bool PrepareCatalogObstacles(nuint field)
    {
        // Needs an active SafeMemory read scope, which receives the passable wrapper set: the
        // captured destructible collisions plus the automatic door barriers read into it. Returns
        // true only when the set differs from the previous call's.
        var read = SafeMemory.CurrentReadScope;
        if (read == null) return false;

        var passable = NativeDestructibleCollisions.Capture(
            field, GetNavPointers().Container);
        FieldTransitions.ReadAutomaticDoorBarriers(field, passable);
        read.PassableWrappers = passable;
        bool changed = !_catalogPassable.SetEquals(passable);
        _catalogPassable = passable;
        if (changed) {
            Logger.Debug("NavContact", $"catalogue passable collision set changed: {passable.Count} wrappers");
        }
        return changed;
    }

    /// <summary>Observe the player-search state that the catalogue captures.</summary>
    internal unsafe bool ObserveCatalogCollisions(nint context)
    {
        // An invalid filter counts as an empty blocking list, so a change in validity alone also
        // notifies the topology.
        var (container, _, _) = GetNavPointers();
        byte* buffer = stackalloc byte[FilterAllocSize];
        BuildFilter(buffer, context, container);
        using var playerFilter = NativePlayerFilter.Open(
            buffer, false, true);
        var valid = playerFilter is { Valid: true };
        var identity = (container, context, valid);
        var blocking = valid ? playerFilter!.BlockingIds : [];
        // Nothing changes when container, context, validity and the blocking-id sequence all match
        // the last observation; any difference notifies the topology.
        if (identity == _catalogCollisionIdentity
            && _catalogBlockingIds.AsSpan().SequenceEqual(blocking)) return false;
        _catalogCollisionIdentity = identity;
        _catalogBlockingIds = blocking;
        FieldNavigationTopology.CollisionChanged();
        Logger.Debug("NavContact",
            $"catalogue collision state changed: valid={valid}, blocking={blocking.Length}");
        return true;
    }

    /// <summary>Complete route-only refresh in the background catalogue.</summary>
    unsafe internal Dictionary<NavigationTarget, FieldNavigationTopology.RouteStamp>
        RefreshCatalogRoutes(
        Vector3 origin, nint context,
        IReadOnlyDictionary<NavigationTarget, FieldNavigationTopology.RouteStamp> routes,
        bool originMoved, bool certifiedLiftOrigin = false)
    {
        // Revalidates cached route stamps from a new origin without a full search and returns only
        // the stamps still proven; targets left out of the result need a new search. Platform legs
        // and walking legs are refreshed by recursing from each leg's own start.
        var refreshed = new Dictionary<NavigationTarget, FieldNavigationTopology.RouteStamp>();
        var (container, mesh, query) = GetNavPointers();
        if (container == nint.Zero || mesh == nint.Zero || query == nint.Zero
            || context == nint.Zero) return refreshed;

        // Two filters are built: buf carries the player context for start resolution and route
        // proof, and cleanSearch has a zero context for exact reprojections onto stored polygons.
        byte* buf = stackalloc byte[FilterAllocSize];
        BuildFilter(buf, context, container);
        using var playerFilter = NativePlayerFilter.Open(buf, false, true);
        if (playerFilter is { Valid: false }) return refreshed;
        var start = ResolveStartPolyRef(query, container, origin.X, origin.Y, origin.Z,
                                        out _, out _, out _, out _);
        var proof = new NativeRouteProof(mesh, buf);
        byte* cleanSearch = stackalloc byte[FilterAllocSize];
        BuildFilter(cleanSearch, nint.Zero, container);
        foreach (var (target, stamp) in routes) {
            // A stamp from another mesh or from an older barrier epoch is dropped outright.
            if (stamp.Mesh != mesh
                || stamp.Barriers != FieldNavigationTopology.BarrierEpoch) continue;
            var platformLeg = stamp.Platform;
            // A platform leg survives only when it is not itself nested, a future platform exists
            // at the origin and its centre equals the recorded one. Its route is then refreshed
            // from the leg's own origin with certifiedLiftOrigin set.
            if (platformLeg != null) {
                if (platformLeg.Route.Platform != null
                    || !FieldElevators.TryFuturePlatform(MovementGate.FieldSceneGlobal,
                                                         origin, out var elevator,
                                                         out _)
                    || new Vector3(elevator.X, elevator.Y, elevator.Z)
                        != platformLeg.Centre) continue;
                var refreshedLeg = RefreshCatalogRoutes(
                    platformLeg.Origin, context,
                    new Dictionary<NavigationTarget, FieldNavigationTopology.RouteStamp>
                    { [platformLeg.Target] = platformLeg.Route },
                    false, true);
                if (!refreshedLeg.TryGetValue(platformLeg.Target, out var refreshed2))
                    continue;
                platformLeg = platformLeg with {Route = refreshed2 };
            }

            // Starts as the snapped origin; walking legs and lift origins replace it with a stored
            // polygon reprojected exactly, and zero means there is no usable start.
            ulong polygon = start;
            FieldNavigationTopology.WalkingLeg[]? walkingLegs = stamp.Steps;
            if (walkingLegs is { Length: > 0 }) {
                // At most 8 walking legs. Each must still pass its native step or passage check
                // and refresh from the previous leg's exit, and only the first leg inherits the
                // lift-origin certificate. A nested leg or any failure leaves fewer refreshed
                // legs, and the target is dropped.
                if (walkingLegs.Length > 8) continue;
                using var step = NativeStep.Open();
                if (step == null) continue;
                var refreshedLegs = new List<FieldNavigationTopology.WalkingLeg>();
                var previous = origin;
                foreach (var leg in walkingLegs) {
                    if (leg.Route.Steps != null) break;
                    if (!(leg.Passage
                                      ? step.CanCrossPassage(leg.Target.Position, leg.Exit)
                                      : step.CanCross(leg.Target.Position, leg.Exit)))
                        break;
                    var part = RefreshCatalogRoutes(
                        previous, context,
                        new Dictionary<NavigationTarget,
                            FieldNavigationTopology.RouteStamp>
                        {
                            [leg.Target] = leg.Route
                        }, originMoved,
                        certifiedLiftOrigin && refreshedLegs.Count == 0);
                    if (!part.TryGetValue(leg.Target, out var refreshedLegRoute)) break;
                    refreshedLegs.Add(leg with { Route = refreshedLegRoute });
                    previous = leg.Exit;
                }
                if (refreshedLegs.Count != walkingLegs.Length || stamp.Polygons.Length == 0)
                    continue;
                // After the last exit, the stamp's final polygon must reproject onto that exit
                // within 0.01 (squared 0.0001) using 0.01-wide extents; the reprojected polygon
                // becomes the proof start.
                var endpoint = new[] { stamp.Polygons[^1] };
                if (!NativeReachableGoal.Nearest(endpoint, false, _findNearestPolyAddr, query,
                        cleanSearch, previous, new Vector3(.01f, 0.5f, .01f),
                        out polygon, out var roundedEnd)
                    || Vector3.DistanceSquared(roundedEnd, previous) > 0.0001f) continue;
                walkingLegs = [.. refreshedLegs];
            }

            // A route from a lift origin needs the player within 0.5 of it (squared 0.25), a
            // certified or stationary start, and an exact reprojection of the landing onto the
            // last stored polygon; any miss is logged and the target dropped.
            if (stamp.LiftOrigin is { } liftOrigin) {
                if (!(stamp.Landing is { } certainLanding
                      && stamp.Polygons.Length != 0
                      && Vector3.DistanceSquared(origin, liftOrigin) <= 0.25f
                      && (certifiedLiftOrigin || FieldElevators.IsStationaryStart(
                               MovementGate.FieldSceneGlobal, origin))
                      && NativeReachableGoal.Nearest(
                                                 [stamp.Polygons[^1]], false,
                                                 _findNearestPolyAddr, query, cleanSearch,
                                                 certainLanding,
                                                 new Vector3(.01f, 0.5f, .01f),
                                                 out polygon, out var roundedLanding)
                      && Vector3.DistanceSquared(roundedLanding, certainLanding) <= 0.0001f))
                    { Invalid(target, "stationary lift landing changed"); continue; }
            }
            if (polygon == 0) continue;
            // The goal is the lift landing when one was recorded, else the target. A terminal
            // trigger step moves it to the step's start, provided the target still has a
            // transition, no lift landing, an approachable end and a native step that still
            // crosses.
            var lifted = stamp.LiftLanding is { } liftLanding
                ? new NavigationTarget(liftLanding, 0.1f)
                : target;
            if (stamp.Terminal is { } terminal) {
                using (var landingStep = NativeStep.Open()) {
                    if (target.Transition == null || stamp.LiftLanding != null
                        || !target.CanApproach(terminal.To)
                        || landingStep?.CanCross(terminal.From, terminal.To) != true)
                    { Invalid(target, "terminal trigger approach changed"); continue; }
                    lifted = new NavigationTarget(terminal.From, 0.1f);
                }
            }

            if (stamp.LiftLanding != null
                    && !FieldElevators.IsStationaryTarget(
                           MovementGate.FieldSceneGlobal, target))
                { Invalid(target, "destination lift changed"); continue; }
            // An unchanged origin with a current stamp skips the proof and keeps the stamp with
            // the refreshed legs.
            if (!originMoved && stamp.IsCurrent) { refreshed.Add(target, stamp with { Steps = walkingLegs }); continue; }
            // Otherwise the stored polygons are proved from the start polygon. The goal must then
            // project onto the first goal reference inside its approach zone or range, and the
            // newly captured route keeps the old stamp's lift, platform, step and terminal data.
            if (!proof.Validate(stamp.Polygons, polygon, out var goalReferences))
                { Invalid(target, proof.Failure); continue; }
            if (!NativeReachableGoal.Nearest(
                    [goalReferences[0]], false, _findNearestPolyAddr, query,
                    cleanSearch, lifted.Position, NativeReachableGoal.Extents(lifted),
                    out _, out var projected)
                || !(lifted.HasApproach
                         ? lifted.CanApproach(projected)
                         : Vector3.Distance(projected, lifted.Position) <= lifted.Range))
                { Invalid(target, "destination projection outside approach"); continue; }
            var captured = FieldNavigationTopology.CaptureRoute(mesh, goalReferences);
            if (captured != null) refreshed.Add(target, captured with {
                LiftOrigin = stamp.LiftOrigin, Landing = stamp.Landing,
                LiftLanding = stamp.LiftLanding, Platform = platformLeg,
                Steps = walkingLegs, Terminal = stamp.Terminal
            });
        }
        return refreshed;

        void Invalid(NavigationTarget target, string reason)
        {
            // Logs at most once per 1000 ms of tick time, across all targets and calls.
            long now = Environment.TickCount64;
            if (now < _catalogProofLogAt) return;
            _catalogProofLogAt = now + 1000;
            Logger.Debug("NavArea",
                $"route refresh needs search: target={target.Position}, {reason}, "
                + $"start=0x{start:X}, startFiltered={proof.StartIsFiltered(start)}");
        }
    }

    /// <summary>Log route audit in the background catalogue.</summary>
    unsafe internal void LogCatalogAudit(
        Vector3 origin, NavigationTarget target, nint context)
    {
        // Debug-only audit of the same route, first with the player filter and allowDestructibles,
        // then with no context and no destructibles. The query's first 112 bytes, which end
        // exactly after the open-list pointer at 0x68, are saved first and restored in finally,
        // even if a search throws.
        if (!Logger.IsDebugEnabled) return;
        var (_, _, query) = GetNavPointers();
        if (query == nint.Zero || context == nint.Zero) return;
        var copy = new Span<byte>((void*)query, QueryStructSize);
        byte* before = stackalloc byte[QueryStructSize];
        copy.CopyTo(new Span<byte>(before, QueryStructSize));
        long started = Stopwatch.GetTimestamp();
        try {
            var native = FindRoute(
                origin.X, origin.Y, origin.Z, target.Position.X,
                target.Position.Y, target.Position.Z, context, target,
                diagnostics:true, elevatorStart:false, allowDestructibles:true);
            var unfiltered = FindRoute(
                origin.X, origin.Y, origin.Z, target.Position.X,
                target.Position.Y, target.Position.Z, nint.Zero, target,
                diagnostics:true, elevatorStart:false, allowDestructibles:false);
            const string category = "NavAudit";
            Logger.Debug(category,
                $"fresh catalogue route: {Describe(native)}; without registered collisions: {Describe(unfiltered)}; "
                + $"shared={_catalogArea?.Count}, complete={_catalogArea?.Complete}, "
                + $"elapsed={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F2} ms");
        } finally {
            new ReadOnlySpan<byte>(before, QueryStructSize).CopyTo(copy);
        }
    }

    /// <summary>Write the current native graph and route evidence off-thread.</summary>
    unsafe internal void CaptureCatalogSnapshot(
        Vector3 origin, NavigationTarget target, nint context)
    {
        // Writes at most four snapshots per PathFinder instance, since ResetCache does not reset
        // the count. It needs debug logging, a mod directory and a context. Tiles are copied on
        // the calling thread; only serialization runs on a worker task.
        if (!Logger.IsDebugEnabled) return;
        var directory = Logger.ModDirectory;
        if (directory == null || context == nint.Zero
            || _capturedCatalogs >= 4) return;
        long started = Stopwatch.GetTimestamp();

        var (container, mesh, _) = GetNavPointers();
        if (container == nint.Zero || mesh == nint.Zero) return;
        byte* buffer = stackalloc byte[FilterAllocSize];
        BuildFilter(buffer, context, container);
        using var playerFilter = NativePlayerFilter.Open(buffer, false, true);
        if (playerFilter is not { Valid: true }) {
            Logger.Debug("NavSnapshot", "capture rejected: player filter");
            return;
        }
        var capture = NativeNavigationSnapshot.Read(
            mesh, origin, target, playerFilter.BlockingIds);
        if (capture == null) return;
        using (var step = NativeStep.Open()) {
            capture = capture with {
                Player = step?.Describe(),
                Platforms = FieldElevators.CapturePlatforms(MovementGate.FieldSceneGlobal)
            };
        }
        _capturedCatalogs++;
        // A timestamp plus a fresh GUID names the file, and FileMode.CreateNew refuses to
        // overwrite an existing one; write errors are only logged.
        var path = Path.Combine(directory,
            $"nav-catalog-{capture.Map}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json.gz");
        Logger.Debug("NavSnapshot",
            $"copied {capture.Tiles.Length} live tiles in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F2} ms; writing {path}");
        Task.Run(() => {
            try {
                // IncludeFields makes System.Text.Json serialize public fields as well as
                // properties.
                using (var file = new FileStream(
                           path, FileMode.CreateNew, FileAccess.Write,
                           FileShare.Read))
                using (var compression = new GZipStream(
                           file, CompressionLevel.Fastest))
                    JsonSerializer.Serialize(compression, capture,
                        new JsonSerializerOptions { IncludeFields = true });
                Logger.Debug("NavSnapshot", "saved catalogue evidence: " + path);
            } catch (Exception error) {
                Logger.Debug("NavSnapshot",
                    "write failed: " + path + ": " + error.Message);
            }
        });
    }

    internal void ResetCatalogReachability()
    {
        // Returns the shared catalogue to unprepared, so UsesSharedReachability stays false until
        // PrepareCatalogReachability runs again.
        _catalogArea = null; _catalogMesh = nint.Zero;
        _catalogPrepared = _catalogFallback = false;
        _catalogSurfaceAboveFeet = 0f;
        _catalogRejectedApproaches.Clear();
        CatalogRouteStamp = null;
    }

    internal void PrepareCatalogCoverage(
    Vector3 origin, Func<bool> canContinue, double budgetMs,
    IReadOnlyList<TraversalLink>? links = null)
    {
        // Coverage is first updated with a callback that always answers false, then advanced
        // within budgetMs, then updated again with the caller's canContinue. A missing container
        // or mesh stops after the first update.
        var (container, mesh, _) = GetNavPointers();
        if (container != nint.Zero && mesh != nint.Zero)
            _fieldFloors.Update(container);
        _coverage.Update(container, mesh, origin, () => false);
        if (container == nint.Zero || mesh == nint.Zero) return;

        _coverage.Advance(canContinue, budgetMs);
        // Lift coverage is remembered per ready epoch and mesh.
        var identity = (FieldReady.ReadyEpoch, mesh);
        // Remembered lift coverage is discarded whenever the ready epoch or the mesh changes.
        if (_liftCoverageIdentity != identity) {
            _liftCoverage.Clear(); _liftCoverageIdentity = identity;
        }
        if (links != null) foreach (var link in links) {
            if (!canContinue()) break;
            // A lift link is remembered once both the platform's current region and the platform
            // placed at the exit pose are covered. Links whose platform and exit match the
            // remembered pair are skipped, and the memory is cleared at 256 entries.
            if (!link.Lift || link.Entry.Character == 0) continue;
            var lift = FieldLiftPlatform.Read(link.Entry.Character);
            if (lift == null
                || _liftCoverage.TryGetValue(link.Entry.Character, out var old)
                   && old.Platform == lift && old.Exit == link.Exit
                || !_coverage.RequireRegion(lift.Minimum, lift.Maximum)
                || !FieldElevators.TryFuturePlatform(MovementGate.FieldSceneGlobal,
                                                     link.Exit, out var elevator,
                                                     out _)
                || elevator.RideRotation is not { } rotation) continue;
            var covered = lift.At(link.Entry.Position, link.Exit, rotation);
            if (!_coverage.RequireRegion(covered.Minimum, covered.Maximum)) continue;
            if (_liftCoverage.Count >= 256) _liftCoverage.Clear();
            _liftCoverage[link.Entry.Character] = (lift, link.Exit);
        }
        _coverage.Update(container, mesh, origin, canContinue);
    }

    internal unsafe void PrepareCatalogReachability(
        Vector3 origin, nint context, bool elevator,
        Func<bool> canContinue)
    {
        var (container, mesh, query) = GetNavPointers();
        // Marks the catalogue prepared before any check, so an early return still enables the
        // shared path unless _catalogFallback is set; an elevator start sets the fallback.
        _catalogPrepared = true;
        if (elevator) { _catalogFallback = true; return; }
        if (_catalogFallback || context == nint.Zero || !canContinue()) return;
        if (container == nint.Zero || mesh == nint.Zero || query == nint.Zero) return;
        // A mesh change resets the catalogue, which clears _catalogPrepared, so the flag is set
        // again just after.
        if (_catalogMesh != nint.Zero && _catalogMesh != mesh)
            ResetCatalogReachability();
        _catalogPrepared = true;
        _catalogMesh = mesh;
        // The reachable area is built once per mesh from the snapped start polygon; a start that
        // cannot snap switches to the fallback.
        if (_catalogArea != null) return;

        var start = ResolveStartPolyRef(query, container, origin.X, origin.Y, origin.Z,
                                        out _, out var x, out var y, out var z);
        if (start == 0) { _catalogFallback = true; return; }
        _catalogArea = new NativeReachability(start);
        _catalogOrigin = new Vector3(x, y, z);
        // The surface counts as above the feet only within 0.25 horizontally and between 0 and 0.5
        // higher; e.g. feet at 10.0 with a surface at 10.3 straight below give 0.3, while 10.6 or
        // a 0.3 horizontal offset give 0.
        var above = y - origin.Y;
        _catalogSurfaceAboveFeet = Vector2.Distance(
                new Vector2(x, z), new Vector2(origin.X, origin.Z)) <= 0.25f
            && float.IsFinite(above) && above > 0f && above <= 0.5f ? above : 0f;
    }

    // Answer against shared reachable polygons instead of rerunning Detour A*.
    internal unsafe bool TryCatalogReachability(
        NavigationTarget target, nint context, out bool? answer)
    {
        // Returns false when the shared catalogue is not in use or cannot classify a polygon. It
        // returns true with answer still null when pointers, context or filter are missing, or
        // when an approach projection was just rejected.
        answer = null;
        CatalogRouteStamp = null;
        if (!UsesSharedReachability) return false;
        if (_catalogArea == null || context == nint.Zero) return true;

        var (container, mesh, query) = GetNavPointers();
        if (query == nint.Zero || mesh == nint.Zero || mesh != _catalogMesh)
            return true;
        byte* buffer = stackalloc byte[FilterAllocSize];
        BuildFilter(buffer, context, container);
        using var playerFilter = NativePlayerFilter.Open(buffer, false, true);
        if (playerFilter is { Valid: false }) return true;
        var point = target.Position;
        // The target snaps with 2 horizontal and 4 vertical half extents, then with 8 and 10 when
        // nothing is found.
        var targetRef = ResolvePolyRef(query, container, point.X, point.Y, point.Z,
                                   2f, 4f, out _, out var x, out var y, out var z);
        if (targetRef == 0)
            targetRef = ResolvePolyRef(query, container, point.X, point.Y, point.Z,
                                   8f, 10f, out _, out x, out y, out z);
        var landing = NativeReachableGoal.Extents(target);
        // For examination targets the vertical landing extent grows by the catalogue surface
        // offset, the same offset PointReaches passes to CanApproachFromSurface.
        if (target.Examination != null) landing.Y += _catalogSurfaceAboveFeet;

        if (targetRef != 0) {
            var snapped = new Vector3(x, y, z);
            // This overload takes a polygon and a point; a null from it ends the call with false
            // and no answer.
            var known = Reaches(targetRef, snapped);
            if (known == null) return false;
            if (known.Value && PointReaches(snapped)) {
                MemoizeGoal(targetRef);
                answer = true; return true;
            }
        }

        // Fallbacks in order: a known-reachable polygon inside the landing extents, a step route
        // when the area is complete, then the nearest polygon outside the known references and
        // this target's rejected projections.
        if (FindLandingGoal()) { answer = true; return true; }
        if (_catalogArea.Complete) { answer = CompleteCatalogAnswer(); return true; }

        _catalogRejectedApproaches.TryGetValue(target, out var deniedGoals);
        // Approach projections already rejected for this target are skipped.
        var found = NativeReachableGoal.Nearest(
            deniedGoals == null ? _catalogArea.References
                : [.. _catalogArea.References.Concat(deniedGoals).Distinct().Order()],
            true, _findNearestPolyAddr, query, buffer, point, landing,
            out var projectedGoal, out var approach);
        if (!found) { answer = CompleteCatalogAnswer(); _catalogRejectedApproaches.Remove(target); return true; }
        // A projection outside the approach zone is remembered for this target and the call ends
        // without an answer, so the next probe moves to another polygon; the table is emptied at
        // 4096 targets.
        if (!PointReaches(approach)) {
            if (deniedGoals == null) {
                if (_catalogRejectedApproaches.Count >= 4096) _catalogRejectedApproaches.Clear();
                _catalogRejectedApproaches[target] = deniedGoals = [];
            }
            deniedGoals.Add(projectedGoal);
            return true;
        }
        var decision = Reaches(projectedGoal, approach);
        if (decision == null) return false;
        // A positive decision is memoised as the route stamp; a negative one still tries the
        // landing goal and the complete-catalogue step route before answering false.
        answer = decision.Value || FindLandingGoal() || CompleteCatalogAnswer();
        if (decision.Value) MemoizeGoal(projectedGoal);
        _catalogRejectedApproaches.Remove(target);
        return true;

        bool PointReaches(Vector3 candidate)
        {
            if (!target.HasApproach)
                return Vector3.Distance(candidate, point) <= target.Range;
            return target.CanApproachFromSurface(candidate, _catalogSurfaceAboveFeet);
        }

        void MemoizeGoal(ulong reference)
            => CatalogRouteStamp = FieldNavigationTopology.CaptureRoute(
                mesh, _catalogArea!.PathTo(reference));

        bool FindLandingGoal()
        {
            if (!NativeReachableGoal.Nearest(
                    _catalogArea!.References, false, _findNearestPolyAddr, query,
                    buffer, point, landing,
                    out var landingGoal, out var projectedLanding) || !PointReaches(projectedLanding))
                return false;
            MemoizeGoal(landingGoal); return true;
        }

        bool CompleteCatalogAnswer()
        {
            // Searches a step route from the catalogue's snapped origin; success also records its
            // stamp.
            var route = FindStepRoute(_catalogOrigin, target, context);
            if (!Reaches(route, target)) return false;
            CatalogRouteStamp = route!.RouteStamp;
            return true;
        }
    }

    /// <summary>Resume an outside body's exact route through one wall opening.</summary>
    private unsafe PathResult? FindStepRoute(
        Vector3 origin, NavigationTarget target, nint context,
        LandingStart? start = null, LandingRecovery? budget = null,
        bool allowDestructibles = true)
    {
        // Opens one NativeStep gate for the whole search and runs FindStepCorridor on a fresh
        // budget: the caller's remaining iterations or 200,000, with 32 steps, capture-only and
        // keeping partial results. Remaining iterations are copied back into the caller's budget.
        if (context == nint.Zero) return null;
        using var gate = NativeStep.Open();
        if (gate == null) return null;
        var effort = new LandingRecovery {
            CaptureOnly = true, KeepPartial = true,
            RemainingIterations = budget?.RemainingIterations ?? 200_000
        };
        var result = FindStepCorridor(
            origin, target, context, start, gate, effort, 0, allowDestructibles);
        if (budget != null) budget.RemainingIterations = effort.RemainingIterations;
        return result;
    }

    private unsafe PathResult? FindStepCorridor(
        Vector3 origin, NavigationTarget target, nint context,
        LandingStart? start, NativeStep step, LandingRecovery search, int depth,
        bool allowDestructibles)
    {
        // Recursion stops at depth 8, one level per crossing. Exclusions are cleared per level, so
        // after a failed ordinary search they hold only that search's captured polygons, which
        // then serve as the reached set; without them, waypoints or a stamp there is nothing to
        // extend.
        if (depth >= 8 || search.RemainingIterations <= 0 || search.RemainingSteps <= 0)
            return null;
        search.Excluded.Clear();
        var destination = target.Position;
        var ordinary = FindPathSliced(
            origin.X, origin.Y, origin.Z, destination.X, destination.Y, destination.Z,
            context, target, false, search, start, out var recovered,
            allowDestructibles, null);
        if (Reaches(ordinary, target)) return ordinary;
        if (ordinary?.Waypoints is not { Count:>0 } || ordinary.RouteStamp == null
            || search.Excluded.Count == 0) return null;

        var excludedReferences = search.Excluded.Order().ToArray();
        var excluded = new HashSet<ulong>(excludedReferences);
        var reachedEnd = ordinary.Waypoints[^1];
        var surface = new Vector3(reachedEnd.X, reachedEnd.Y, reachedEnd.Z);
        // A transition target whose zone centre, at the reached surface height, is approachable
        // gets one step test from the route end to the approach path's last point, recorded as the
        // stamp's Terminal.
        if (target.Transition is { } transition) {
            var zoneCentre = new Vector3(transition.Centre.X, surface.Y, transition.Centre.Z);
            if (target.CanApproach(zoneCentre)) {
                var zoneApproach = target.ApproachPath(surface, [zoneCentre]);
                var opening = zoneApproach[^1];
                search.RemainingSteps--;
                if (step.CanCross(surface, opening)) {
                    var stepWaypoints = ordinary.Waypoints.ToList();
                    stepWaypoints.Add(new PathWaypoint {
                        X = opening.X, Y = opening.Y, Z = opening.Z,
                        DistanceFromPrevious = Vector3.Distance(surface, opening),
                        Direction = Compass.Direction(opening.X - surface.X, opening.Z - surface.Z)
                    });
                    Logger.Debug("NavStep", $"verified native trigger approach: {surface} -> {opening}");
                    return new PathResult(stepWaypoints)
                    {
                        RouteStamp = ordinary.RouteStamp with {
                            Terminal = new(surface, opening)
                        }
                    };
                }
            }
        }
        var (container, mesh, query) = GetNavPointers();
        byte* buffer = stackalloc byte[FilterAllocSize];
        BuildFilter(buffer, context, container);
        using var playerFilter = NativePlayerFilter.Open(buffer, false,
                                                                        allowDestructibles);
        if (playerFilter is not { Valid: true }) return null;
        // Openings in lift collisions are tried before the generic blocking spans below.
        var passage = FindPassageRoute(origin, target, context, start, step, search,
                                        depth, excludedReferences, mesh, query, buffer,
                                        playerFilter, allowDestructibles);
        if (passage != null) return passage;
        // Up to 64 spans. The nearest polygon outside the reached and tried set, within 4
        // horizontally and step height vertically, is the blocked side, and adding it to the set
        // makes the next span find another.
        for (int span = 0; span < 64 && search.RemainingSteps > 0; span++) {
            if (!NativeReachableGoal.Nearest(
                    [.. excluded.Order()], true, _findNearestPolyAddr, query,
                    buffer, surface,
                    new Vector3(4f, step.StepHeight, 4f),
                    out var blockingSpan, out var blocked)) break;
            excluded.Add(blockingSpan);
            // Locate both solid surfaces in the direction of the last advance,
            // then test one capsule step between them.
            if (!NativeReachableGoal.Nearest(excludedReferences, false,
                        _findNearestPolyAddr, query, buffer, blocked,
                        new Vector3(1f, step.StepHeight, 1f),
                        out _, out var before))
                continue;
            // Facing runs horizontally from the reached surface to the blocked one. Both sides are
            // re-snapped one capsule radius back and forward, and they must lie within 1
            // horizontally before the native step test.
            var facing = blocked - before;
            facing.Y = 0f;
            if (facing.LengthSquared() < 0.000001f) continue;
            facing = Vector3.Normalize(facing);
            if (!NativeReachableGoal.Nearest(excludedReferences, false,
                    _findNearestPolyAddr, query, buffer,
                    before - facing * step.Radius,
                    new Vector3(1f, step.StepHeight, 1f),
                    out var lastBefore, out var firstBefore)) continue;
            if (!NativeReachableGoal.Nearest(excludedReferences, true,
                    _findNearestPolyAddr, query, buffer,
                    blocked + facing * step.Radius,
                    new Vector3(1f, step.StepHeight, 1f),
                    out var afterSpan, out var after)) continue;
            if (Vector2.Distance(new Vector2(firstBefore.X, firstBefore.Z),
                                 new Vector2(after.X, after.Z)) > 1f) continue;
            // Each step test uses one unit of the step budget, whether it crosses or not.
            search.RemainingSteps--;
            if (!step.CanCross(firstBefore, after)) continue;
            var opening = firstBefore;
            var indoorOpening = new NavigationTarget(opening, 0.1f);
            // The outside leg must end exactly on the reached polygon at the opening; the far side
            // is solved recursively from the landing point, and the two are joined.
            var exterior = FindPathSliced(origin.X, origin.Y, origin.Z,
                                        opening.X, opening.Y, opening.Z, context,
                                        indoorOpening, false, search, start,
                                        out recovered, allowDestructibles,
                                        new(mesh, lastBefore, opening));
            if (!Reaches(exterior, indoorOpening)
                || exterior!.RouteStamp == null) continue;
            var inside = FindStepCorridor(after, target, context,
                                          new(mesh, afterSpan, after), step,
                                          search, depth + 1, allowDestructibles);
            if (!Reaches(inside, target) || inside!.RouteStamp == null) continue;
            return JoinWalkingRoute(origin, indoorOpening, exterior, inside, after);
        }
        return null;
    }

    static PathResult JoinWalkingRoute(
        Vector3 origin, NavigationTarget end, PathResult prefix, PathResult onward,
        Vector3 to, float clearance = 0)
    {
        // The onward stamp's lift origin and landing are cleared, on its first nested leg when it
        // has walking legs, since that part now begins at the connection point.
        var near = prefix.RouteStamp!;
        var far = onward.RouteStamp!;
        var nearSide = end.Position;
        if (far.Steps is { Length:>0 }) {
            var nested = far.Steps.ToArray();
            nested[0] = nested[0] with {
                Route = nested[0].Route with { LiftOrigin = null, Landing = null }
            };
            far = far with { Steps = nested };
        } else far = far with { LiftOrigin = null, Landing = null };
        var waypoints = prefix.Waypoints.ToList();
        // With a passage clearance, the prefix's last waypoint and the connection waypoint take it
        // as ArrivalRadius, and the new WalkingLeg is flagged as a passage; zero clearance marks a
        // plain step.
        if (clearance > 0 && waypoints.Count > 0)
            waypoints[^1] = waypoints[^1] with { ArrivalRadius = clearance };
        // The connection waypoint runs from the opening on the near side to the far landing point.
        waypoints.Add(new PathWaypoint { X = to.X, Y = to.Y, Z = to.Z,
            DistanceFromPrevious = Vector3.Distance(nearSide, to),
            Direction = Compass.Direction(to.X - nearSide.X,
                                          to.Z - nearSide.Z),
            ArrivalRadius = clearance });
        waypoints.AddRange(onward.Waypoints);
        Logger.Debug("NavStep", $"verified native capsule connection: {nearSide} -> {to}");
        // Partial status comes from the onward route, and the new leg is placed ahead of any legs
        // the onward stamp already carried.
        return new PathResult(waypoints, onward.IsPartial)
        {
            RouteStamp = far with {
                Steps = [new FieldNavigationTopology.WalkingLeg(
                             origin, end, near, to, clearance > 0),
                         .. (far.Steps ?? [])]
            }
        };
    }

    unsafe PathResult? FindPassageRoute(
        Vector3 origin, NavigationTarget target, nint context, LandingStart? start,
        NativeStep step, LandingRecovery search, int depth,
        ulong[] reached, nint mesh, nint query, byte* filter,
        NativePlayerFilter playerFilter, bool allowDestructibles)
    {
        // Looks for lift-collision openings among the player filter's blocking wrappers, tries
        // each opening in both directions and returns the first joined route through one.
        foreach (var wrapper in playerFilter.BlockingWrappers) {
            var lift = FieldLiftPlatform.ReadCollision((nint)wrapper);
            if (lift == null) continue;
            foreach (var (outer, inner, width) in lift.Openings(step.Radius)) {
                bool[] sides = [false, true];
                foreach (var reverse in sides) {
                    if (search.RemainingSteps <= 0 || search.RemainingIterations <= 0)
                        return null;
                    var outside = reverse ? inner : outer;
                    var inside = reverse ? outer : inner;
                    var span = new Vector3(step.Radius, step.StepHeight + .25f, step.Radius);
                    // The outside point must snap onto reached polygons and the inside point onto
                    // unreached ones, both within one radius horizontally and step height plus
                    // 0.25 vertically.
                    if (!NativeReachableGoal.Nearest(
                            reached, false, _findNearestPolyAddr, query, filter,
                            outside, span, out var outsideReference, out var qualifyingOutside)
                        || !NativeReachableGoal.Nearest(
                            reached, true, _findNearestPolyAddr, query, filter,
                            inside, span, out var insideReference, out var qualifyingInside))
                        continue;
                    // The cross product with up gives the horizontal perpendicular to the
                    // crossing. The usable width is the opening width minus the larger sideways
                    // drift of either snapped point; e.g. width 1.2 with drifts 0.1 and 0.3 leaves
                    // 0.9, and under 0.05 the opening is skipped.
                    var qualifyingFacing = Vector3.Normalize(inside - outside);
                    qualifyingFacing = Vector3.Cross(qualifyingFacing, Vector3.UnitY);
                    var qualifyingWidth = width - Math.Max(
                        MathF.Abs(Vector3.Dot(qualifyingOutside - outside,
                                              qualifyingFacing)),
                        MathF.Abs(Vector3.Dot(qualifyingInside - inside,
                                              qualifyingFacing)));
                    if (qualifyingWidth < .05f) continue;
                    search.RemainingSteps--;
                    if (!step.CanCrossPassage(qualifyingOutside, qualifyingInside)) continue;
                    var indoor = new NavigationTarget(qualifyingOutside, .1f);
                    var exterior = FindPathSliced(
                        origin.X, origin.Y, origin.Z,
                        qualifyingOutside.X, qualifyingOutside.Y,
                        qualifyingOutside.Z, context, indoor, false, search,
                        start, out var recovered, allowDestructibles,
                        new(mesh, outsideReference, qualifyingOutside));
                    if (!Reaches(exterior, indoor) || exterior!.RouteStamp == null) continue;
                    var interior = FindStepCorridor(
                        qualifyingInside, target, context,
                        new(mesh, insideReference, qualifyingInside), step,
                        search, depth + 1, allowDestructibles);
                    if (!Reaches(interior, target) || interior!.RouteStamp == null) continue;
                    // The usable width becomes the join clearance and the arrival radius at the
                    // opening.
                    return JoinWalkingRoute(origin, indoor, exterior, interior,
                                            qualifyingInside, Math.Max(0f, qualifyingWidth));
                }
            }
        }
        return null;
    }

    internal sealed class PathResult
    {
        /// <summary>
        /// Keeps the caller's list itself, not a copy. DistanceFromPrevious is summed once in the
        /// constructor, e.g. 0, 3 and 4 give TotalDistance 7, so later changes to the list do not
        /// update it.
        /// </summary>
        public readonly List<PathWaypoint> Waypoints;
        public readonly bool IsPartial;
        public readonly float TotalDistance;
        internal float ArrivalRadius(int index) => Waypoints[index].ArrivalRadius;
        internal FieldNavigationTopology.RouteStamp? RouteStamp { get; init; }
        public PathResult(List<PathWaypoint> waypoints, bool isPartial = false)
        {
            Waypoints = waypoints;
            IsPartial = isPartial;
            TotalDistance = 0;
            foreach (PathWaypoint point in waypoints) TotalDistance += point.DistanceFromPrevious;
        }
    }

    /// <summary>
    /// A fixed route endpoint: the mesh, the polygon reference and the point on it, used both as a
    /// search start and as a landingEnd goal.
    /// </summary>
    sealed record LandingStart(
        nint Mesh, ulong Reference, Vector3 Position);

    /// <summary>
    /// Carries exclusions and budgets through a search: Excluded gathers polygon references,
    /// RemainingIterations and RemainingSteps count down, and CaptureOnly and KeepPartial are flags
    /// handed to the search.
    /// </summary>
    sealed class LandingRecovery
    {
        internal readonly HashSet<ulong> Excluded = [];
        internal bool CaptureOnly, KeepPartial;
        internal int RemainingIterations = 200_000, RemainingSteps = 32;
    }

    /// <summary>
    /// One route point. Direction holds a compass word from Compass.Direction, and passage joins
    /// set ArrivalRadius.
    /// </summary>
    internal struct PathWaypoint
    {
        public float X;
        public float Y;
        public float Z;
        public float ArrivalRadius;
        public float DistanceFromPrevious;
        public string Direction;
    }

    /// <summary>
    /// Counts snapshots written by CaptureCatalogSnapshot; the epoch-and-mesh pair next to it
    /// guards _liftCoverage.
    /// </summary>
    int _capturedCatalogs;
    (int Epoch, nint Mesh) _liftCoverageIdentity;
    readonly NativeNavigationCoverage _coverage = new();
    readonly NativeFieldFloors _fieldFloors = new();
    /// <summary>
    /// Last observed passable set and blocking ids, compared by PrepareCatalogObstacles and
    /// ObserveCatalogCollisions to report changes.
    /// </summary>
    HashSet<nuint> _catalogPassable = [];
    int[] _catalogBlockingIds = [];
    readonly HashSet<(int Era, Vector3 Origin, string Reason)> _liftDiagnostics = [];
    readonly Dictionary<nuint, (FieldLiftPlatform Platform, Vector3 Exit)> _liftCoverage = [];
    // Approach projections rejected per target, skipped on the next probe.
    readonly Dictionary<NavigationTarget, HashSet<ulong>> _catalogRejectedApproaches = [];

    /// <summary>
    /// Private, so instances come from Initialize after the address gate passes.
    /// </summary>
    private PathFinder(nuint fieldSceneGlobal) { _fieldSceneGlobal = fieldSceneGlobal; }

    /// <summary>Log a debug-only line under this component's tag.</summary>
    internal static void Trace(string message) => Logger.Debug(Tag, message);

    internal static string Describe(PathResult? path)
    {
        // Summary for log lines: none when there are no waypoints, else the partial flag and the
        // last point to three decimals.
        if (path?.Waypoints is not { Count: > 0 }) return "none";
        var last = path.Waypoints[^1];
        return $"partial={path.IsPartial}, end=({last.X:F3},{last.Y:F3},{last.Z:F3})";
    }
}
