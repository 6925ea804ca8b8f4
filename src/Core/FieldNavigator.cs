/*
 * Guides the player toward a chosen destination with a repeating spatial beep that follows the
 * next corner of a computed route, and answers cached reachability questions about catalogue
 * targets. Start and RequestStop only set volatile fields. OnFieldFrameGameThread, which
 * Initialize registers with MovementGate, turns those fields into an active route: it builds a
 * path through the PathFinder, advances past waypoints, recomputes on a timer and publishes beep
 * state that TryGetBeep reads. Reachability answers are kept per origin and dropped when the map,
 * the control, ready or barrier epochs, the player's height or the collision context change. Every
 * path search is given the query context that GetPlayerQueryContext reads from player agent
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Navigates the original-game player toward a chosen target using the game's
/// own navigation mesh.
///
/// Route found  -> beep tone continuously tracks the next waypoint.
/// Route not found -> the failure is announced.
/// </summary>
internal sealed class FieldNavigator
{
    private const string Tag = "Navigate";

    /// <summary>
    /// The beep interval grows linearly with the distance to the target, from 0.15 s at distance 0
    /// to 1.5 s at 200 units or more.
    /// </summary>
    private const float BeepMinInterval = 0.15f;
    private const float BeepMaxInterval = 1.50f;
    private const float BeepMaxDistance = 200f;

    /// <summary>
    /// Arrival sphere radius for waypoints that carry no ArrivalRadius of their own.
    /// </summary>
    private const float WaypointArrivalDist = 1.5f;
    /// <summary>
    /// MaybeRecompute waits 180 frames between checks, or 30 when the target has moved more than 3
    /// units from where the route was planned. An unmoved target only triggers a recompute when the
    /// current waypoint is over 4 units away horizontally.
    /// </summary>
    private const int PathRecomputeFrames = 180;
    private const int TargetMovedRecomputeFrames = 30;
    private const float OffPathRecomputeDist = 4.0f;
    private const float TargetMoveRecomputeDist = 3.0f;
    /// <summary>
    /// Caps how many corners AdvanceWaypoints can skip in a single frame.
    /// </summary>
    private const int MaxAdvancePerFrame = 8;

    // Native player agent offsets.
    private const int AgentState = 0x334;
    /// <summary>
    /// GetPlayerQueryContext uses the state value at AgentState to pick its source: state 1 reads
    /// this field, states 3 to 5 read the next one, and state 2 takes the first entry of the
    /// collection found through AgentMultiCtx.
    /// </summary>
    private const int AgentCtxState1 = 0x340;
    private const int AgentCtxState345 = 0x348;
    private const int AgentMultiCtx = 0x308;
    private const int MultiCtxArray = 0x68;
    private const int MultiCtxCount = 0x70;
    /// <summary>
    /// Three consecutive floats (X, Y, Z) that TryGetPlayerPosition reads.
    /// </summary>
    private const int PlayerPosOffset = 0x650;

    /// <summary>
    /// Receives the reason string each time GetPlayerQueryContext rejects a context.
    /// </summary>
    private static readonly NativeMenuMemory QueryMemory = new("NavQuery", false);
    /// <summary>
    /// Makes the first resolved context get logged only once per process.
    /// </summary>
    private static bool _loggedContext;
    private readonly PathFinder _pathFinder;

    /// <summary>
    /// Assigned by Initialize after the frame callback is registered. It stays null until then,
    /// despite the null-forgiving initializer.
    /// </summary>
    public static FieldNavigator Instance { get; private set; } = null!;
    public bool IsNavigating => _navigating;
    /// <summary>Whether a crossing destination or the navigation mesh can
    /// provide guidance.</summary>
    internal bool IsAvailable => BeamCrossing.Current is not null
        || _pathFinder.IsNavMeshAvailable();

    private string _targetName = "";
    private int _targetCategory = -1;
    /// <summary>
    /// Set by BeginRoute and cleared by AnnounceRouteStart, so the "started" line is spoken once
    /// per route.
    /// </summary>
    private bool _announceStart;
    /// <summary>
    /// Ready epoch, control epoch and player character captured when a route succeeds. If any of
    /// them differs on a later frame, the route is paused and rebuilt.
    /// </summary>
    private int _routeReadyEpoch;
    private int _routeControlEpoch;
    private nuint _routePlayer;
    /// <summary>
    /// Written by Start, RequestStop and EndCrossing, and consumed on the game thread. Request is
    /// immutable, so one reference write hands over the whole request.
    /// </summary>
    private volatile Request? _pending;
    private volatile bool _stopRequested;
    /// <summary>
    /// Last pending request and reason that LogPendingWait logged, so the same wait is not logged
    /// every frame.
    /// </summary>
    private Request? _waitingRequest;
    private string? _waitingReason;
    private volatile bool _navigating;
    private nuint _targetCharacter;
    private string? _targetLocator;
    private int _targetMap;
    private NavigationTarget? _targetApproach;
    /// <summary>
    /// Reachability answers per target, valid only for the origin and epochs held in the _reach
    /// fields below.
    /// </summary>
    private readonly Dictionary<NavigationTarget, bool> _reachCache = new();
    /// <summary>
    /// Route stamps for positive answers, which let a topology change keep those answers when
    /// RefreshCatalogRoutes still confirms the route.
    /// </summary>
    private readonly Dictionary<NavigationTarget, FieldNavigationTopology.RouteStamp> _reachRoutes = new();
    private float _reachX, _reachY, _reachZ;
    private bool _reachValid;
    private int _reachMap, _reachControl, _reachReady, _reachTopology, _reachBarriers;
    private bool _reachOriginMoved;
    /// <summary>
    /// Collision-context snapshot that ObserveReachabilityContext compares against on each call.
    /// </summary>
    private (nint Root, nint Body, uint BodyFlags, uint Masks, nint Controller,
        nuint Active, nint Proxy, (uint Masks, int Priority, byte ContactDisabled)) _reachContext;
    /// <summary>
    /// Results for individual traversal legs, tagged with the topology epoch they were computed
    /// under.
    /// </summary>
    private readonly Dictionary<
        (Vector3 From, NavigationTarget Goal, bool Lift),
        (bool Success, int Topology, FieldNavigationTopology.RouteStamp? Stamp)> _traversalRoutes = new();
    /// <summary>
    /// Sequence number of the last time each leg consumed budget, so GetTraversalReachability tries
    /// the least recently attempted leg first.
    /// </summary>
    private readonly Dictionary<
        (Vector3 From, NavigationTarget Goal, bool Lift), long> _traversalAttempts = new();
    private float _targetX, _targetY, _targetZ;
    /// <summary>
    /// Target position used for the current route. MaybeRecompute measures how far the live target
    /// has drifted from it.
    /// </summary>
    private float _routePlannedX, _routePlannedY, _routePlannedZ;
    private List<Waypoint>? _path;
    private bool _paused;
    /// <summary>
    /// True when the current path came from the physical walkway route. Leaving the walkway then
    /// silences guidance.
    /// </summary>
    private bool _physicalRoute;
    private bool _lastComputedPhysical;
    private int _wpIndex;
    private long _traversalAttempt;
    private int _framesSinceRecompute;
    /// <summary>
    /// Tick count before which no route attempt is made. Set to 250 ms ahead when map 20905 lacks
    /// coverage.
    /// </summary>
    private long _initialRouteRetryAt;
    private bool _initialRouteWaiting;
    /// <summary>
    /// Set when a coverage pass used up its time, so the next PrepareCatalogReachability call skips
    /// coverage work.
    /// </summary>
    private bool _deferCoverage;
    private bool _beepActive;
    private float _beepX, _beepY, _beepZ;
    private float _beepInterval;

    private FieldNavigator(PathFinder pathFinder)
    {
        _pathFinder = pathFinder;
    }

    internal bool UsesSharedReachability => _pathFinder.UsesSharedReachability;

    internal bool HasPhysicalWalkwayRoute(Vector3 origin, NavigationTarget target)
        => _pathFinder.FindPhysicalWalkwayRoute(origin, target) != null;

    /// <summary>
    /// Does nothing unless debug logging is on. Otherwise it logs the audit and can also store a
    /// snapshot, both using the current player query context.
    /// </summary>
    internal void LogCatalogAudit(Vector3 origin, NavigationTarget target,
        bool capture = false)
    {
        if (!Logger.IsDebugEnabled) return;
        var context = GetPlayerQueryContext();
        _pathFinder.LogCatalogAudit(origin, target, context);
        if (capture)
            _pathFinder.CaptureCatalogSnapshot(origin, target, context);
    }

    /// <summary>
    /// Returns true and clears every reachability cache whenever any field of the collision context
    /// differs from the last call, or the PathFinder reports a catalogue collision change. A zero
    /// context produces the default snapshot, so losing the context also counts as a change.
    /// </summary>
    internal unsafe bool ObserveReachabilityContext()
    {
        var context = GetPlayerQueryContext();
        (nint, nint, uint, uint, nint, nuint, nint, (uint, int, byte)) snapshot = default;
        if (context != nint.Zero)
        {
            var map = *(nint*)(context + 8);
            var controller = *(nint*)(context + 16);
            var proxy = *(nint*)(map + 0xC8);
            // Proxy masks are read only when the proxy is readable and points back at the map.
            // Otherwise they are recorded as 0.
            var valid = SafeMemory.IsReadable(proxy, 12) && *(nint*)proxy == map;
            snapshot = (
                context, map, *(uint*)(map + 0xE8) & 4U, *(uint*)(context + 0x20),
                controller, (nuint)(controller != nint.Zero ? *(nint*)(controller + 8) : 0),
                proxy, (valid ? *(uint*)(proxy + 8) : 0U,
                    controller != nint.Zero ? *(int*)(controller + 16) : 0,
                    controller != nint.Zero ? *(byte*)(controller + 0x15) : (byte)0));
        }

        // Runs before the comparison so the PathFinder observes every context, including calls
        // that return false.
        bool catalogContextChanged = _pathFinder.ObserveCatalogCollisions(context);
        var current = snapshot;
        var previous = _reachContext;
        if (current.Item1 == previous.Item1 && current.Item2 == previous.Item2 &&
            current.Item3 == previous.Item3 && current.Item4 == previous.Item4 &&
            current.Item5 == previous.Item5 && current.Item6 == previous.Item6 &&
            current.Item7 == previous.Item7 && current.Item8.Item1 == previous.Item8.Item1 &&
            current.Item8.Item2 == previous.Item8.Item2 &&
            current.Item8.Item3 == previous.Item8.Item3 &&
            !catalogContextChanged) return false;

        _reachContext = snapshot;
        InvalidateReachability();
        Logger.Debug(Tag, $"catalog collision context changed: ctx=0x{context:X}, " +
            $"disabled={snapshot.Item3 != 0}, masks=0x{snapshot.Item4:X}, " +
            $"proxy=0x{snapshot.Item7:X}, proxyMasks=0x{snapshot.Item8.Item1:X}, " +
            $"priority={snapshot.Item8.Item2}, contactDisabled={snapshot.Item8.Item3}");
        return true;
    }

    /// <summary>
    /// Each call alternates in a cycle. If the previous coverage pass ran out of time, this call
    /// passes a callback that returns false, then clears the flag. Origin validation gets a budget
    /// of 2 only while time remains, which is exactly what its two connectivity searches need.
    /// </summary>
    internal void PrepareCatalogReachability(float px, float py, float pz,
        Func<bool> canContinue, double coverageBudgetMs = 2.0,
        IReadOnlyList<TraversalLink>? links = null)
    {
        bool deferred = _deferCoverage; _deferCoverage = false;
        _pathFinder.PrepareCatalogCoverage(new Vector3(px, py, pz),
            deferred ? () => false : canContinue, coverageBudgetMs, links);
        // Marks the next call to skip coverage if this pass ended with no time left.
        if (!deferred && !canContinue()) _deferCoverage = true;
        int budget = canContinue() ? 2 : 0;
        if (!ValidateReachOrigin(px, py, pz, ref budget)) return;
        _pathFinder.PrepareCatalogReachability(new Vector3(px, py, pz),
            GetPlayerQueryContext(),
            FieldElevators.IsStationaryStart(MovementGate.FieldSceneGlobal,
                new Vector3(px, py, pz)),
            canContinue);
    }

    internal void PrepareCatalogObstacles(nuint field)
    {
        if (_pathFinder.PrepareCatalogObstacles(field)) InvalidateReachability();
    }

    /// <summary>
    /// A budget of 3 covers the two origin connectivity searches plus one target search. An
    /// undecided (null) answer is reported as false.
    /// </summary>
    internal bool IsFullyReachableFrom(float px, float py, float pz,
        float x, float y, float z, float range = 1.5f, nuint character = 0,
        ExaminationZone? examination = null, TransitionZone? transition = null)
    {
        int budget = 3;
        return GetReachability(px, py, pz,
            new NavigationTarget(new Vector3(x, y, z), range, character, examination, transition),
            ref budget) ?? false;
    }

    /// <summary>
    /// Returns null without registering anything when no PathFinder is given. Instance is set only
    /// after the frame callback has been added.
    /// </summary>
    public static FieldNavigator? Initialize(PathFinder pathFinder)
    {
        if (pathFinder == null)
        {
            Logger.Log(Tag, "unavailable: navmesh query could not be bound");
            return null;
        }

        var instance = new FieldNavigator(pathFinder);
        MovementGate.AddFieldFrameCallback(instance.OnFieldFrameGameThread, 10);
        Instance = instance;
        Logger.Log(Tag, "installed (legacy native search and waypoint guidance)");
        return instance;
    }

    /// <summary>
    /// Only queues the request. The current map id is captured now, so a map change before the next
    /// frame makes BeginRoute discard it. Clearing the stop flag stops an earlier, not yet
    /// processed stop from cancelling this request.
    /// </summary>
    public void Start(int category, string name, float x, float y, float z,
        nuint character = 0, string? locator = null,
        NavigationTarget? approach = null)
    {
        _pending = new Request(category, name, x, y, z, character, locator,
            CurrentMap.Id, approach);
        _stopRequested = false;
    }

    /// <summary>
    /// The out values are copied even when the result is false. The result is true only while a
    /// route is active with a category of 0 or more.
    /// </summary>
    public bool TryGetFollowTarget(out int category, out string? name,
        out float x, out float y, out float z, out nuint character,
        out string? locator)
    {
        character = _targetCharacter;
        locator = _targetLocator;
        category = _targetCategory;
        name = _targetName;
        x = _targetX;
        y = _targetY;
        z = _targetZ;
        return _navigating && category >= 0;
    }

    /// <summary>Refreshes the identity behind an active navigation destination.</summary>
    public void UpdateTargetPosition(float x, float y, float z,
        nuint character = 0, string? locator = null,
        NavigationTarget? approach = null)
    {
        // Has no effect on a pending request. A new position raises the drift from the planned
        // target, which shortens MaybeRecompute's wait.
        if (!_navigating) return;
        _targetX = x;
        _targetY = y;
        _targetZ = z;
        _targetCharacter = character;
        _targetLocator = locator;
        _targetApproach = approach;
    }

    internal void NativeArrival(nuint character, string locator)
    {
        // Ignored while a stop or a new request is pending, or when the player is on a map other
        // than the target's.
        if (!_navigating || _stopRequested || _pending != null || _targetMap != CurrentMap.Id)
            return;
        // A nonzero character matching the target is enough. Otherwise the locator must be
        // non-empty and match the target locator exactly (ordinal comparison).
        if (character == 0 || character != _targetCharacter)
            if (string.IsNullOrEmpty(locator) ||
                !string.Equals(locator, _targetLocator, StringComparison.Ordinal)) return;

        // Name is captured before ClearRoute resets it to empty.
        string name = _targetName;
        ClearRoute();
        SpeechManager.Instance?.Speak(ModText.Format("NavArrived", name), interrupt: true);
        Logger.Debug(Tag, $"arrived at {name} (native result: character=0x{character:X}, locator={locator})");
    }

    /// <summary>
    /// Only flags the stop; the next field frame clears the route. Silent skips the "stopped"
    /// announcement but still logs.
    /// </summary>
    public void RequestStop(bool silent = false)
    {
        if (!_navigating && _pending == null) return;
        Logger.Debug(Tag, $"stop requested: target={_targetName}, pending={_pending?.Name}, silent={silent}");
        _pending = null;
        _stopRequested = true;
        if (!silent)
            SpeechManager.Instance?.Speak(ModText.Get("NavStopped"), interrupt: true);
    }

    /// <summary>A crossing ended while a route aimed at it is still pending
    /// or active: that destination is gone.</summary>
    internal void EndCrossing(string identity)
    {
        // Drops a queued request and an active route that both aim at the crossing that ended.
        if (_pending?.Locator == identity) _pending = null;
        if (_targetLocator == identity) ClearRoute();
    }

    /// <summary>
    /// Called on the game thread every field frame.
    /// </summary>
    private void OnFieldFrameGameThread(bool operated)
    {
        // Handled first, so a stopped route neither beeps nor advances in this frame.
        if (_stopRequested)
        {
            _stopRequested = false;
            ClearRoute();
        }

        if (!_navigating && _pending == null)
        {
            _beepActive = false;
            return;
        }

        // While blocked, _paused copies _navigating, so an active route is recomputed once control
        // returns. A pending request simply waits.
        if (!operated || !FieldReady.IsReady)
        {
            LogPendingWait(operated ? "field not ready" : "player control blocked");
            _paused = _navigating;
            _beepActive = false;
            return;
        }

        if (CurrentMap.Id == 0)
        {
            LogPendingWait("map identity unavailable");
            _paused = _navigating;
            _beepActive = false;
            return;
        }

        // Unlike the checks above, this one leaves _paused untouched.
        if (!TryGetPlayerPosition(out float px, out float py, out float pz))
        {
            LogPendingWait("player position unavailable");
            _beepActive = false;
            return;
        }

        // A request is consumed only after the field is ready, the map is known and the player
        // position is finite.
        var request = _pending;
        if (request != null)
        {
            _pending = null;
            _waitingRequest = null;
            _waitingReason = null;
            BeginRoute(request, px, py, pz);
        }

        if (!_navigating)
        {
            _beepActive = false;
            return;
        }

        // Full 3D distance to the target, taken before any crossing update, used to set the beep
        // rate.
        float dx = _targetX - px, dz = _targetZ - pz, dy = _targetY - py;
        float distToTarget = MathF.Sqrt(dx * dx + dy * dy + dz * dz);

        if (_targetMap != CurrentMap.Id)
        {
            ClearRoute();
            return;
        }

        // A crossing destination uses no path. The target follows the crossing's live position and
        // the beep points straight at it, with the distance recomputed from the updated position.
        if (BeamCrossing.IsDestination(_targetLocator))
        {
            var current = BeamCrossing.Current;
            if (current is null || current.Identity != _targetLocator) { ClearRoute(); return; }
            _targetX = current.Position.X;
            _targetY = current.Position.Y;
            _targetZ = current.Position.Z;
            _path = null;
            _physicalRoute = false;
            _paused = false;
            AnnounceRouteStart(px, pz);
            UpdateBeep(px, py, pz, Vector3.Distance(
                new Vector3(px, py, pz), current.Position));
            return;
        }
        // Any other crossing in progress suspends guidance without clearing the route.
        if (BeamCrossing.Current is not null) { _paused = true; _beepActive = false; return; }
        // Off the walkway, this branch returns every frame, so guidance stays silent until the
        // player is back on it. _paused then forces a recompute.
        if (_physicalRoute &&
            !_pathFinder.IsOnPhysicalWalkway(new Vector3(px, py, pz)))
        {
            _paused = true;
            _beepActive = false;
            return;
        }
        // Any change of ready epoch, control epoch or player character since planning forces a new
        // route below.
        if (_routeReadyEpoch != FieldReady.ReadyEpoch ||
            _routePlayer != MovementGate.PlayerCharacter ||
            _routeControlEpoch != MovementGate.ControlEpoch)
            _paused = true;

        if (_paused || _path == null)
        {
            if (!_pathFinder.IsNavMeshAvailable()) { _beepActive = false; return; }
            // A native shared-floor query is asynchronous.  Do not consume
            // the one-time announcement until the physical start requested
            // by that query has resolved.
            if (Environment.TickCount64 < _initialRouteRetryAt ||
                _pathFinder.IsPhysicalStartPending(
                    new Vector3(px, py, pz),
                    _targetApproach ?? new NavigationTarget(
                        new Vector3(_targetX, _targetY, _targetZ))))
            {
                // Logs once per waiting period. _initialRouteWaiting resets only when a route
                // succeeds or the route is reset.
                if (!_initialRouteWaiting)
                    Logger.Debug(Tag,
                        "route waiting for physical floor: " +
                        $"{_targetName}, player=({px:F2},{py:F2},{pz:F2})");
                _initialRouteWaiting = true;
                _beepActive = false;
                return;
            }

            // "Resumed" is logged only for a paused route whose start has already been announced.
            bool announceRecompute = _paused && !_announceStart;
            if (!RecomputeRoute(new Vector3(px, py, pz)))
            {
                var endpoint = _targetApproach
                    ?? new NavigationTarget(new Vector3(_targetX, _targetY, _targetZ));
                // On map 20905, a failed search toward an endpoint without full catalogue coverage
                // is retried after 250 ms rather than failing the route.
                if (CurrentMap.Id == 20905 &&
                    !_pathFinder.HasCompleteCatalogCoverage(endpoint))
                {
                    // A destination without complete catalogue coverage
                    // remains deferred; it is not a terminal search failure.
                    _initialRouteRetryAt = Environment.TickCount64 + 250;
                    _initialRouteWaiting = true;
                    _beepActive = false;
                    return;
                }
                FailRoute();
                return;
            }

            _initialRouteWaiting = false;
            _initialRouteRetryAt = 0;
            _paused = false;
            if (announceRecompute)
                Logger.Debug(Tag, $"navigation resumed: {_targetName}");
        }

        // A failed recompute may have cleared the route through FailRoute.
        if (!_navigating || _path == null) return;

        // Advances, then maybe recomputes. If a recompute replaced the path, _wpIndex was reset to
        // 0, so advancing again skips corners the player has already reached on the new path.
        AdvanceWaypoints(px, py, pz);
        var pathStarted = _path;
        MaybeRecompute(px, py, pz);
        if (!_navigating || _path == null) return;
        if (!ReferenceEquals(_path, pathStarted))
            AdvanceWaypoints(px, py, pz);
        AnnounceRouteStart(px, pz);
        UpdateBeep(px, py, pz, distToTarget);
    }

    /// <summary>
    /// Uses horizontal distance rounded to whole units. For example, dx 3 and dz 4 announce a
    /// distance of "5".
    /// </summary>
    private void AnnounceRouteStart(float px, float pz)
    {
        if (!_announceStart) return;
        _announceStart = false;
        float dx = _targetX - px, dz = _targetZ - pz;
        float d = MathF.Sqrt(dx * dx + dz * dz);
        SpeechManager.Instance?.Speak(
            ModText.Format("NavStarted", _targetName, d.ToString("F0")), interrupt: true);
    }

    /// <summary>
    /// Logs only when the pending request or the reason differs from the last pair logged.
    /// </summary>
    private void LogPendingWait(string reason)
    {
        var pending = _pending;
        if (pending == null || (ReferenceEquals(pending, _waitingRequest) &&
            reason == _waitingReason))
            return;
        _waitingRequest = pending;
        _waitingReason = reason;
        Logger.Debug(Tag, $"start waiting: {pending.Name}, {reason}");
    }

    /// <summary>
    /// A map mismatch clears any current route and drops the request. Otherwise all route state is
    /// reset with _path null, so the same frame runs a first route search.
    /// </summary>
    private void BeginRoute(Request request, float px, float py, float pz)
    {
        Logger.Debug(Tag,
            $"processing start: {request.Name}, player=({px:F3},{py:F3},{pz:F3}), " +
            $"target=({request.X:F3},{request.Y:F3},{request.Z:F3}), map={CurrentMap.Id}, " +
            $"ready={FieldReady.ReadyEpoch}, control={MovementGate.ControlEpoch}, " +
            $"catalogOrigin=({_reachX:F3},{_reachY:F3},{_reachZ:F3}), catalogValid={_reachValid}");

        if (request.Map != CurrentMap.Id)
        {
            ClearRoute();
            Logger.Debug(Tag, "discarded start: target map changed");
            return;
        }

        _targetCharacter = request.Character;
        _targetLocator = request.Locator;
        _targetMap = request.Map;
        _targetApproach = request.Approach;
        _targetName = request.Name;
        _targetCategory = request.Category;
        _targetX = request.X;
        _targetY = request.Y;
        _targetZ = request.Z;
        _routePlannedX = request.X;
        _routePlannedY = request.Y;
        _routePlannedZ = request.Z;
        _path = null;
        _physicalRoute = false;
        _paused = false;
        _wpIndex = 0;
        _framesSinceRecompute = 0;
        _initialRouteRetryAt = 0;
        _initialRouteWaiting = false;
        _navigating = true;
        _announceStart = true;
        _beepActive = false;
    }

    /// <summary>
    /// Target coordinates, map and approach are left as they are. BeginRoute overwrites them before
    /// they are used again.
    /// </summary>
    private void ClearRoute()
    {
        _navigating = false;
        _path = null;
        _physicalRoute = false;
        _paused = false;
        _wpIndex = 0;
        _framesSinceRecompute = 0;
        _initialRouteRetryAt = 0;
        _initialRouteWaiting = false;
        _beepActive = false;
        _targetName = "";
        _targetCategory = -1;
        _targetCharacter = 0;
        _targetLocator = null;
    }

    /// <summary>
    /// Advances _wpIndex past waypoints the player has reached or already passed.
    /// Forward progress: once we've reached/passed waypoint N, never revisit it.
    /// At most MaxAdvancePerFrame waypoints are advanced per frame.
    /// </summary>
    private void AdvanceWaypoints(float px, float py, float pz)
    {
        var path = _path;
        if (path == null) return;

        int advanced = 0;
        while (advanced++ < MaxAdvancePerFrame)
        {
            if (_wpIndex >= path.Count - 1) break;

            var wp = path[_wpIndex];
            var player = new Vector3(px, py, pz);
            var waypoint = new Vector3(wp.X, wp.Y, wp.Z);
            // A waypoint with its own radius counts as reached within that radius horizontally and
            // 0.5 units vertically. Otherwise a 3D sphere of 1.5 units is used.
            float tolerance = wp.ArrivalRadius > 0
                ? wp.ArrivalRadius : WaypointArrivalDist;
            bool IsNear(Vector3 point) => wp.ArrivalRadius > 0
                ? (MathF.Abs(player.Y - point.Y) <= 0.5f &&
                   Vector2.DistanceSquared(new Vector2(player.X, player.Z),
                       new Vector2(point.X, point.Z)) <
                   tolerance * tolerance)
                : Vector3.DistanceSquared(player, point) <
                    tolerance * tolerance;
            if (IsNear(waypoint))
            {
                _wpIndex++;
                Logger.Debug(Tag, $"corner {_wpIndex}/{path.Count}: reached");
                continue;
            }

            // Segment-crossing: advance once the player is past the waypoint
            // along the next segment and near that segment.
            var next = path[_wpIndex + 1];
            var segment = new Vector3(next.X, next.Y, next.Z) - waypoint;
            float segLen = segment.Length();
            // A zero-length segment gives no direction to project onto, so advancing stops.
            if (segLen <= 0.01f) break;

            // Projection is the distance along the segment, and projection / segLen is the clamped
            // fraction. Example: waypoint (0,0,0), next (10,0,0), player (3,0,0.1) gives
            // projection 3, projected point (3,0,0) at distance 0.1, so the corner is passed. A
            // projection of 0.3 or less never passes.
            float projection = Vector3.Dot(player - waypoint, segment) / segLen;
            var projected = waypoint + segment * Math.Clamp(projection / segLen, 0f, 1f);
            if (projection <= 0.3f || !IsNear(projected)) break;

            _wpIndex++;
            Logger.Debug(Tag, $"corner {_wpIndex}/{path.Count}: passed");
        }
    }

    /// <summary>
    /// On success, installs the path, resets the index and records the epochs, the player and the
    /// planned target. The frame counter resets even when the search fails, which leaves the old
    /// path in place.
    /// </summary>
    private bool RecomputeRoute(Vector3 player)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        var path = ComputePath(player.X, player.Y, player.Z,
            _targetX, _targetY, _targetZ, out bool partial, _targetApproach, diagnostics: true);
        _framesSinceRecompute = 0;

        if (path == null || path.Count <= 0)
        {
            Logger.Log(Tag,
                $"route search failed: {_targetName}, {player} -> " +
                $"({_targetX:F3},{_targetY:F3},{_targetZ:F3})");
            return false;
        }

        // On map 20905, a partial route is accepted only if the target has an approach zone that
        // contains the route's last point.
        if (CurrentMap.Id == 20905 && partial)
        {
            var endpoint = _targetApproach ?? new NavigationTarget(
                new Vector3(_targetX, _targetY, _targetZ));
            var end = path[^1];
            var guidanceEnd = new Vector3(end.X, end.Y, end.Z);
            if (!endpoint.HasApproach || !endpoint.CanApproach(guidanceEnd))
            {
                Logger.Debug(Tag,
                    $"incomplete bridge route ends before {_targetName}: " +
                    $"{guidanceEnd}");
                return false;
            }
        }

        _path = path;
        _physicalRoute = _lastComputedPhysical;
        _wpIndex = 0;
        _routeReadyEpoch = FieldReady.ReadyEpoch;
        _routeControlEpoch = MovementGate.ControlEpoch;
        _routePlayer = MovementGate.PlayerCharacter;
        _routePlannedX = _targetX;
        _routePlannedY = _targetY;
        _routePlannedZ = _targetZ;
        Logger.Debug(Tag,
            $"native route ready: {path.Count} points, " +
            $"{System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds:F2} ms, " +
            $"{player} -> ({_targetX:F2},{_targetY:F2},{_targetZ:F2}), " +
            $"{(partial ? "partial" : "complete")}, " +
            $"first=({path[0].X:F2},{path[0].Y:F2},{path[0].Z:F2}), " +
            $"end=({path[^1].X:F2},{path[^1].Y:F2},{path[^1].Z:F2})");
        return true;
    }

    /// <summary>
    /// Name is captured before ClearRoute resets it to empty.
    /// </summary>
    private void FailRoute()
    {
        var name = _targetName;
        ClearRoute();
        SpeechManager.Instance?.Speak(ModText.Format("NavNoRoute", name), interrupt: true);
    }

    /// <summary>
    /// Example: with the target unmoved, after 180 frames a current waypoint 3 units away skips the
    /// recompute, while one 6 units away triggers it. If the target has drifted 5 units, a
    /// recompute runs every 30 frames no matter where the player is.
    /// </summary>
    private void MaybeRecompute(float px, float py, float pz)
    {
        var path = _path;
        if (path == null || _wpIndex >= path.Count) return;

        float targetMoved = MathF.Sqrt(
            (_targetX - _routePlannedX) * (_targetX - _routePlannedX) +
            (_targetY - _routePlannedY) * (_targetY - _routePlannedY) +
            (_targetZ - _routePlannedZ) * (_targetZ - _routePlannedZ));
        // The planned target changes only when a recompute succeeds, so this stays true until one
        // does.
        bool movedTarget = targetMoved > TargetMoveRecomputeDist;

        if (++_framesSinceRecompute < (movedTarget
            ? TargetMovedRecomputeFrames : PathRecomputeFrames)) return;
        _framesSinceRecompute = 0;

        var next = path[_wpIndex];
        float dx = next.X - px, dz = next.Z - pz;
        if (!movedTarget &&
            MathF.Sqrt(dx * dx + dz * dz) <= OffPathRecomputeDist) return;  // on path - skip

        RecomputeRoute(new Vector3(px, py, pz));
    }

    // Beep update
    private void UpdateBeep(float px, float py, float pz, float distToTarget)
    {
        var path = _path;
        if (path != null && _wpIndex < path.Count)
        {
            var wp = path[_wpIndex];
            _beepX = wp.X; _beepY = wp.Y; _beepZ = wp.Z;
        }
        else
        {
            _beepX = _targetX; _beepY = _targetY; _beepZ = _targetZ;
        }

        float distanceFraction = MathF.Min(1f, distToTarget / BeepMaxDistance);
        _beepInterval = BeepMinInterval + distanceFraction * (BeepMaxInterval - BeepMinInterval);
        _beepActive = true;
    }

    /// <summary>
    /// Reports no beep while guidance is inactive. Otherwise it returns the last position and
    /// interval set by UpdateBeep.
    /// </summary>
    public bool TryGetBeep(out SpatialAudioEngine.SourceUpdate update, out float intervalSeconds)
    {
        if (!_beepActive) { update = default; intervalSeconds = 0; return false; }
        update = new SpatialAudioEngine.SourceUpdate(
            SpatialAudioEngine.SoundBeep, _beepX, _beepY, _beepZ, 1f);
        intervalSeconds = _beepInterval;
        return true;
    }

    /// <summary>
    /// Tries three sources in order. If the start already lies inside the approach, it returns a
    /// single waypoint at the start. Next it tries the physical walkway route with 0.25 radii. Last
    /// it runs the native FindPath and refines the result. Returns null when the nav mesh is
    /// unavailable, the search is empty, or refinement is rejected.
    /// </summary>
    private List<Waypoint>? ComputePath(float startX, float startY, float startZ,
        float targetX, float targetY, float targetZ,
        out bool partial, NavigationTarget? approach = null,
        bool diagnostics = false)
    {
        partial = false;
        _lastComputedPhysical = false;
        if (approach is { } target && target.CanApproach(
            new Vector3(startX, startY, startZ)))
            return [new Waypoint(startX, startY, startZ)];

        // A target with an approach first tries a route over the physical
        // walkway. Failing to build it is not proof that no route exists;
        // the native search follows.
        if (approach is { } structureGoal &&
            _pathFinder.FindPhysicalWalkwayRoute(new Vector3(startX, startY, startZ),
                structureGoal) is { Count: > 0 } structureRoute)
        {
            _lastComputedPhysical = true;
            Logger.Debug(Tag,
                $"physical walkway route ready: {structureRoute.Count} corners");
            return structureRoute.Select(point =>
                new Waypoint(point.X, point.Y, point.Z)
                { ArrivalRadius = 0.25f }).ToList();
        }

        if (!_pathFinder.IsNavMeshAvailable()) return null;

        nint queryContext = GetPlayerQueryContext();
        bool stationaryStart = FieldElevators.IsStationaryStart(
            MovementGate.FieldSceneGlobal, new Vector3(startX, startY, startZ));
        if (diagnostics)
            Logger.Debug(Tag, $"route start: stationaryElevator={stationaryStart}");
        var raw = _pathFinder.FindPath(startX, startY, startZ, targetX, targetY, targetZ,
            queryContext, approach, diagnostics, stationaryStart);
        if (raw == null || raw.Waypoints.Count == 0)
        {
            Logger.Debug(Tag, $"findPath returned no route");
            return null;
        }

        partial = raw.IsPartial;
        var native = raw.Waypoints.Select(wp => new Vector3(wp.X, wp.Y, wp.Z)).ToList();
        var refined = _pathFinder.RefineWalkwayGuidance(new Vector3(startX, startY, startZ), native);
        if (refined == null)
        {
            Logger.Log(Tag, "physical walkway could not provide a safe guidance route");
            return null;
        }
        // When refinement changed nothing, each native corner keeps its own radius, except corners
        // on the walkway, which get 0.25.
        if (refined.Count == native.Count && refined.SequenceEqual(native))
            return raw.Waypoints.Select((wp, i) => new Waypoint(wp.X, wp.Y, wp.Z)
            { ArrivalRadius = _pathFinder.IsOnPhysicalWalkway(native[i])
                ? 0.25f : raw.ArrivalRadius(i) }).ToList();
        Logger.Debug(Tag,
            $"physical walkway guidance: {native.Count} native corners -> {refined.Count} interior corners");
        // Native-corner arrival radii are kept by position.
        var originalRadii = new Dictionary<Vector3, float>();
        // TryAdd keeps the first radius for a repeated position. Refined points that match no
        // native corner fall back to 0.25.
        for (int i = 0; i < native.Count; i++) originalRadii.TryAdd(native[i], raw.ArrivalRadius(i));
        return refined.Select(point => new Waypoint(point.X, point.Y, point.Z)
        { ArrivalRadius = _pathFinder.IsOnPhysicalWalkway(point)
            ? 0.25f : originalRadii.TryGetValue(point, out float r) ? r : 0.25f })
            .ToList();
    }

    /// <summary>
    /// Clears the flag as well as the caches, so the next ValidateReachOrigin rebuilds its origin
    /// and epochs from scratch.
    /// </summary>
    internal void InvalidateReachability()
    {
        _reachCache.Clear();
        _reachRoutes.Clear();
        _traversalRoutes.Clear();
        _traversalAttempts.Clear();
        _reachValid = false;
        _pathFinder.ResetCatalogReachability();
    }

    /// <summary>
    /// Returns false only when the origin moved and either the budget is under 2 or reachability
    /// can't be checked. Callers then have no answer. A vertical change above 1.5 units, or a
    /// change of map or any epoch, discards everything.
    /// </summary>
    private bool ValidateReachOrigin(float px, float py, float pz, ref int budget)
    {
        bool stale =
            !_reachValid || _reachMap != CurrentMap.Id ||
            _reachControl != MovementGate.ControlEpoch ||
            _reachReady != FieldReady.ReadyEpoch ||
            _reachBarriers != FieldNavigationTopology.BarrierEpoch ||
            MathF.Abs(py - _reachY) > 1.5f;

        // A topology change keeps only positive answers whose recorded
        // route is still valid.
        if (!stale && _reachTopology != FieldNavigationTopology.Epoch)
        {
            int before = _reachCache.Count;
            var valid = _pathFinder.RefreshCatalogRoutes(
                new Vector3(px, py, pz), GetPlayerQueryContext(), _reachRoutes,
                _reachOriginMoved);
            // On a topology change, negative answers are always dropped. Positive ones survive
            // only if their route was revalidated.
            foreach (var target in _reachCache.Keys.ToArray())
                if (!_reachCache[target] || !valid.ContainsKey(target))
                { _reachCache.Remove(target); _reachRoutes.Remove(target); }
            foreach (var (target, stamp) in valid) _reachRoutes[target] = stamp;
            _pathFinder.ResetCatalogReachability(); _reachTopology = FieldNavigationTopology.Epoch;
            _reachOriginMoved = false;
            Logger.Debug(Tag,
                $"tile refresh retained {_reachCache.Count}/{before} catalogue answers");
        }

        // Movement over 0.5 units keeps the cache only if the old and new origins connect in both
        // directions. The new position becomes the origin either way.
        if (!stale &&
            Vector3.DistanceSquared(new Vector3(_reachX, _reachY, _reachZ),
                new Vector3(px, py, pz)) > 0.25f)
        {
            if (budget < 2) return false;
            nint context = GetPlayerQueryContext();
            // Requires a complete path whose last point lies within 0.5 units of the destination.
            bool Connects(float x, float y, float z, float tx, float ty, float tz)
            {
                var path = _pathFinder.FindAccessiblePath(x, y, z, tx, ty, tz, context);
                return path is { IsPartial: false, Waypoints.Count: > 0 } &&
                    Vector3.DistanceSquared(new Vector3(
                        path.Waypoints[^1].X, path.Waypoints[^1].Y,
                        path.Waypoints[^1].Z), new Vector3(tx, ty, tz)) <= 0.25f;
            }
            if (!_pathFinder.CanCheckReachability(context)) return false;
            budget -= 2;
            stale = !(Connects(_reachX, _reachY, _reachZ, px, py, pz) &&
                Connects(px, py, pz, _reachX, _reachY, _reachZ));
            _reachX = px; _reachY = py; _reachZ = pz;
            _reachOriginMoved = true;
        }

        // Rebuilds the origin at the player's position and stamps it with the current map and
        // epochs.
        if (stale)
        {
            _traversalRoutes.Clear(); _traversalAttempts.Clear();
            _reachCache.Clear(); _reachValid = true; _reachX = px; _reachY = py; _reachZ = pz;
            _reachRoutes.Clear(); _reachOriginMoved = false;
            _pathFinder.ResetCatalogReachability();
            _reachMap = CurrentMap.Id; _reachControl = MovementGate.ControlEpoch;
            _reachReady = FieldReady.ReadyEpoch;
            _reachTopology = FieldNavigationTopology.Epoch;
            _reachBarriers = FieldNavigationTopology.BarrierEpoch;
        }
        return true;
    }

    /// <summary>
    /// Null means undecided: no budget, no usable context, or a negative answer that is not yet
    /// conclusive. Each uncached target costs one budget unit on top of any origin check.
    /// </summary>
    internal bool? GetReachability(float px, float py, float pz,
        NavigationTarget target, ref int budget)
    {
        if (!ValidateReachOrigin(px, py, pz, ref budget)) return null;

        // An examination open from every angle does not depend on the object's yaw.
        var key = target;
        // For example, two examinations with ObjectAngle 360 and yaws 90 and 180 share one cache
        // entry.
        if (key.Examination is { } examination && examination.ObjectAngle >= 360f)
        {
            key = key with { Examination = examination with { ObjectYaw = 0f } };
        }
        // A cached false is retried while the target's catalogue coverage is still incomplete.
        if (_reachCache.TryGetValue(key, out bool cached) && !cached &&
            !_pathFinder.HasCompleteCatalogCoverage(target))
            _reachCache.Remove(key);

        if (!_reachCache.TryGetValue(key, out bool reachable))
        {
            if (budget <= 0) return null;
            nint context = GetPlayerQueryContext();
            if (!_pathFinder.CanCheckReachability(context)) return null;
            budget--;
            // The catalogue answer is used unless it is false for a stationary elevator target.
            // That case falls through to a direct search.
            if (_pathFinder.TryCatalogReachability(target, context, out bool? answer) &&
                !(answer == false &&
                    FieldElevators.IsStationaryTarget(
                        MovementGate.FieldSceneGlobal, target)))
            {
                if (answer == false &&
                    !_pathFinder.HasCompleteCatalogCoverage(target)) return null;
                if (answer.HasValue) CacheReachability(key, answer.Value);
                if (answer == true && _pathFinder.CatalogRouteStamp is { } shared)
                    _reachRoutes[key] = shared;
                return answer;
            }

            var path = _pathFinder.FindAccessiblePath(
                px, py, pz, target.Position.X, target.Position.Y, target.Position.Z,
                context, target,
                FieldElevators.IsStationaryStart(MovementGate.FieldSceneGlobal,
                    new Vector3(px, py, pz)));
            reachable = false;
            if (path is { Waypoints.Count: > 0 } route)
            {
                var end = route.Waypoints[^1];
                bool partial = route.IsPartial;
                var endpoint = new Vector3(end.X, end.Y, end.Z);
                // Approach targets accept partial paths only for examinations and need the
                // endpoint inside the approach. Other targets need a complete path ending within
                // Range.
                reachable = target.HasApproach
                    ? (!partial || target.Examination.HasValue) && target.CanApproach(endpoint)
                    : !partial && Vector3.Distance(endpoint, target.Position) <= target.Range;
                if (!reachable)
                    Logger.Debug(Tag,
                        $"catalog endpoint outside approach: target={target.Position}, end={endpoint}, partial={partial}");
            }
            // Native failure is conclusive only once the target has
            // complete catalogue coverage.
            if (!reachable && !_pathFinder.HasCompleteCatalogCoverage(target)) return null;
            CacheReachability(key, reachable);
            if (reachable && path?.RouteStamp is { } stamp) _reachRoutes[key] = stamp;
        }
        return reachable;
    }

    private void CacheReachability(NavigationTarget target, bool answer)
    {
        // At 4096 entries the cache and its route stamps are cleared entirely rather than trimmed.
        if (_reachCache.Count >= 4096) { _reachCache.Clear(); _reachRoutes.Clear(); }
        _reachCache[target] = answer;
    }

    /// <summary>
    /// Runs TraversalSearch repeatedly with a callback that answers legs only from caches and
    /// collects unanswered legs. Between runs it computes one new leg, the least recently
    /// attempted, so results accumulate until the search decides, the budget or time runs out, or
    /// every pending leg has been tried in this call.
    /// </summary>
    internal bool? GetTraversalReachability(Vector3 origin, NavigationTarget goal,
        IReadOnlyList<TraversalLink> links, ref int budget, Func<bool> canContinue,
        out TraversalLink? first)
    {
        var pending = new HashSet<(Vector3 From, NavigationTarget Goal, bool Lift)>();
        var attempted = new HashSet<(Vector3 From, NavigationTarget Goal, bool Lift)>();
        bool? result;

        while (true)
        {
            pending.Clear();
            result = TraversalSearch.Find(origin, goal, links, (from, target, lift) =>
            {
                var key = (from, target, lift);
                if (from == origin)
                {
                    // A zero budget means a leg from the origin inside the search is answered only
                    // from the cache.
                    int directBudget = 0;
                    var direct = GetReachability(from.X, from.Y, from.Z,
                        target, ref directBudget);
                    if (direct == null) pending.Add(key);
                    return direct;
                }

                nint context = GetPlayerQueryContext();
                if (!_pathFinder.CanCheckReachability(context)) return null;
                if (_traversalRoutes.TryGetValue(key, out var cached))
                {
                    if (cached.Topology == FieldNavigationTopology.Epoch)
                    {
                        // Failures are reused only when both ends are fully covered; otherwise the
                        // leg stays undecided.
                        if (cached.Success) return true;
                        // A cached failure is reused only once both ends
                        // have complete catalogue coverage.
                        bool covered =
                            _pathFinder.HasCompleteCatalogCoverage(target) &&
                            _pathFinder.HasCompleteCatalogCoverage(
                                new NavigationTarget(from));
                        return covered ? false : null;
                    }
                    // A success from an older epoch is kept if its stamp still validates under the
                    // current topology. Anything else is discarded and recomputed.
                    if (cached.Success && cached.Stamp is { } oldStamp)
                    {
                        var refreshed = _pathFinder.RefreshCatalogRoutes(from,
                            context, new Dictionary<NavigationTarget,
                                FieldNavigationTopology.RouteStamp>
                            { [target] = oldStamp }, false, lift);
                        if (refreshed.TryGetValue(target, out var stamp))
                        {
                            _traversalRoutes[key] = (true, FieldNavigationTopology.Epoch, stamp);
                            return true;
                        }
                    }
                    _traversalRoutes.Remove(key);
                }

                pending.Add(key);
                return null;
            }, out first);
            // `first` is whatever the last search run set.
            if (result != null || budget <= 0 || !canContinue()) break;

            var batch = pending.Where(key => !attempted.Contains(key))
                .OrderBy(key => _traversalAttempts.GetValueOrDefault(key))
                .Take(1).ToArray();
            if (batch.Length == 0) break;

            var item = batch[0];
            attempted.Add(item);
            int before = budget;
            // Origin legs go through GetReachability with the real budget, which fills _reachCache
            // for the next search run.
            if (item.From == origin)
            {
                GetReachability(origin.X, origin.Y, origin.Z, item.Goal, ref budget);
            }
            else
            {
                nint context = GetPlayerQueryContext();
                if (!_pathFinder.CanCheckReachability(context)) break;
                budget--;
                var stepped = _pathFinder.FindTraversalPath(item.From, item.Goal,
                    context, item.Lift);
                bool success = PathFinder.Reaches(stepped, item.Goal);
                if (_traversalRoutes.Count >= 4096) _traversalRoutes.Clear();
                _traversalRoutes[item] = (success,
                    FieldNavigationTopology.Epoch,
                    success ? stepped?.RouteStamp : null);
            }
            // Only legs that actually consumed budget get a new sequence number, so legs that
            // could not be checked keep their priority.
            if (budget < before)
            {
                if (_traversalAttempts.Count >= 4096) _traversalAttempts.Clear();
                _traversalAttempts[item] = ++_traversalAttempt;
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the active read scope or a fresh one, and checks each pointer against the scope before
    /// reading through it. Any failed check records a reason and returns zero, which reachability
    /// and path calls receive as the context.
    /// </summary>
    internal static unsafe nint GetPlayerQueryContext()
    {
        var scope = SafeMemory.CurrentReadScope ?? new NativeReadScope();
        nuint player = MovementGate.PlayerCharacter;
        if (player == 0 || !scope.Contains(player, 0x350)) return RejectQueryContext("player.storage");

        nint ctx = nint.Zero;
        int state = *(int*)(player + AgentState);
        switch (state)
        {
            case 1:
                ctx = *(nint*)(player + AgentCtxState1);
                break;
            case 3: case 4: case 5:
                ctx = *(nint*)(player + AgentCtxState345);
                break;
            // Takes the first entry of the collection and rejects an empty one.
            case 2:
                nint multi = *(nint*)(player + AgentMultiCtx);
                if (!scope.Contains((nuint)multi, MultiCtxCount + 4)) return RejectQueryContext("collection.storage");
                nint arr = *(nint*)(multi + MultiCtxArray);
                if (*(uint*)(multi + MultiCtxCount) == 0)
                    return RejectQueryContext("collection.empty");
                if (!scope.Contains((nuint)arr, 8)) return RejectQueryContext("collection.first");
                ctx = *(nint*)arr;
                break;
            default: return RejectQueryContext("player.state"); // unresolved mode
        }

        if (!scope.Contains((nuint)ctx, 0x24)) return RejectQueryContext("wrapper.storage");
        nint map = *(nint*)(ctx + 8);
        if (!scope.Contains((nuint)map, 0x110)) return RejectQueryContext("body.storage");
        // The map must point back at this context at offset 0x108.
        if (*(nint*)(map + 0x108) != ctx) return RejectQueryContext("body.wrapper");
        nint metadata = *(nint*)(ctx + 16);
        // Metadata is optional. When its second field is nonzero, its head and the head's root
        // must both be readable, and the head's flag byte must be set.
        if (metadata != nint.Zero)
        {
            if (!scope.Contains((nuint)metadata, 0x18)) return RejectQueryContext("metadata.storage");
            if (*(nint*)(metadata + 8) != 0)
            {
                nint head = *(nint*)metadata;
                if (!scope.Contains((nuint)head, 0x28) || *(byte*)(head + 25) == 0)
                    return RejectQueryContext("metadata.head");
                if (!scope.Contains((nuint)(*(nint*)(head + 8)), 0x28))
                    return RejectQueryContext("metadata.root");
            }
        }
        if (!_loggedContext && ctx != nint.Zero)
        {
            _loggedContext = true;
            Logger.Debug(Tag, $"player query context: state={state} ctx=0x{ctx:X16}");
        }
        return ctx;
    }

    private static nint RejectQueryContext(string reason)
    {
        QueryMemory.Fail(reason);
        return nint.Zero;
    }

    /// <summary>
    /// Outputs stay zero only when there is no player. A non-finite component returns false with
    /// the values already read.
    /// </summary>
    private static unsafe bool TryGetPlayerPosition(out float x, out float y, out float z)
    {
        x = y = z = 0;
        nuint player = MovementGate.PlayerCharacter;
        if (player == 0) return false;

        x = *(float*)(player + PlayerPosOffset);
        y = *(float*)(player + PlayerPosOffset + 4);
        z = *(float*)(player + PlayerPosOffset + 8);
        return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);
    }

    /// <summary>
    /// An ArrivalRadius of 0 makes AdvanceWaypoints use the 1.5-unit sphere.
    /// </summary>
    private readonly record struct Waypoint(float X, float Y, float Z)
    { internal float ArrivalRadius { get; init; } }
    /// <summary>
    /// Immutable snapshot of a Start call, including the map id taken at call time.
    /// </summary>
    private sealed class Request(int category, string name, float x, float y, float z,
        nuint character, string? locator, int map, NavigationTarget? approach)
    {
        public readonly int Category = category;
        public readonly string Name = name;
        public readonly float X = x;
        public readonly float Y = y;
        public readonly float Z = z;
        public readonly nuint Character = character;
        public readonly string? Locator = locator;
        public readonly int Map = map;
        public readonly NavigationTarget? Approach = approach;
    }
}
