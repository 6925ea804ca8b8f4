/*
 * Runs a spoken menu of nearby destinations in fourteen fixed categories, each item read as name,
 * compass direction, distance and its place in the list. The game-thread callback registered by
 * Initialize reads native field memory after each completed field frame. It builds a per-category
 * catalogue within a time budget, drops entries the navigator cannot reach, and publishes an
 * immutable Snapshot through a volatile field. OnFrame turns controller edges into queued actions
 * and handles them only while that snapshot is current and available. Starting an item closes the
 * menu and hands its target, or the traversal link leading to it, to the navigator, whose target
 * later frames keep updated.
 */
using System.Numerics;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Data;
using EVROTEC.Accessibility.Generated;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Navigate to Nearby overlay (R3 to open), listing nearby destinations by
/// category with straight-line guidance (distance + compass, relative to the
/// player). Destinations the route network cannot reach are left out.
/// </summary>
internal sealed class FieldNavMenuHandler : IFrameHandler
{
    /// <summary>
    /// Log tag for this handler's messages; the hidden-destination audit line uses its own tag
    /// instead.
    /// </summary>
    private const string Tag = "FieldNav";

    /// <summary>
    /// Byte offsets into native structures; the pointers read through them are compared with zero
    /// before they are followed.
    /// </summary>
    private const int FieldDataOffset = 0xD28;   // field scene -> field data
    private const int NpcSystem = 0x1330;        // multi_living_obj_system
    /// <summary>
    /// Begin and end pointers of the NPC record vector; their byte difference divided by the
    /// pointer size gives the record count.
    /// </summary>
    private const int VecBegin138 = 0x138;       // record* array, first elem
    private const int VecEnd140 = 0x140;         // end
    /// <summary>
    /// A definition is used only when its first int equals this value.
    /// </summary>
    private const int RecordValid = 2;           // definition->valid
    private const int NpcRecordChar = 0x28;      // npc record +40 -> chr
    private const int NpcRecordRow = 0x8;        // npc record +8 -> npc row
    private const int CharPosX = 0x650;          // character.position_x = 1616
    private const int CharVisible = 0x5C1;
    /// <summary>
    /// Offset of the model id string that ResolveName reads to name NPCs and enemies.
    /// </summary>
    private const int CharModelId = 232;         // character model id (std::string)
    /// <summary>
    /// Upper bound on the NPC record count accepted from native memory, and the size at which the
    /// reachability observation and attempt collections are emptied.
    /// </summary>
    private const int SaneCountCap = 4096;

    // Fixed category order; every category always has a header.
    private const int EntityCategoryCount = 14;
    /// <summary>
    /// Indices into EntityCategoryNames and into every per-category array. Categories 0 to 4 (NPCs,
    /// Doors, Transitions, Treasures, Enemies) appear as literals in EnumerateCategory and
    /// FollowNavigationTarget.
    /// </summary>
    private const int ShopCategory = 12;
    private const int DigiCoOpCategory = 13;
    private const int DestructibleCategory = 5;
    private const int ObjectCategory = 6;
    private const int ElevatorCategory = 7;
    private const int ObjectiveCategory = 8;
    private const int EventCategory = 9;
    private const int FastTravelCategory = 10;
    private const int TraversalCategory = 11;

    /// <summary>
    /// Text keys for category headers, indexed by category. CategoryDisplayName never looks up the
    /// last key, using the facility caption instead, but every key still labels the capture timing
    /// marks.
    /// </summary>
    private static readonly string[] EntityCategoryNames =
    {
        "NavNpcs",          // NPCs
        "NavDoors",         // Doors
        "NavTransitions",   // Transitions
        "NavTreasures",     // Treasures
        "NavEnemies",       // Enemies
        "NavDestructibles", // Destructibles
        "NavObjects",       // Objects
        "NavElevators",     // Elevators
        "NavMainQuest",     // Main Quest
        "NavEvents",        // Events
        "NavFastTravel",    // Fast Travel
        "NavTraversal",     // Ladders
        "NavShops",         // Shops and facilities
        "DigiCoOp",         // label is taken from the facility caption
    };

    /// <summary>
    /// One listed destination: spoken name, horizontal distance and direction from the player,
    /// world position, and the approach data that Target turns into a NavigationTarget. As a record
    /// struct it compares by value over every member, so the same object captured after the player
    /// moved differs in Dist and counts as changed.
    /// </summary>
    private readonly record struct NavEntry(string Name, float Dist, string Dir,
        float X, float Y, float Z, float Range = 1.5f, nuint Character = 0,
        ExaminationZone? Examination = null, string? LocatorName = null,
        TransitionZone? Transition = null)
    {
        /// <summary>
        /// Set by FilterUnreachable when the route found begins at a traversal link; navigation
        /// then starts at that link's entry instead of the destination.
        /// </summary>
        internal TraversalLink? Stage { get; init; }
        /// <summary>
        /// Marks an objective listed before its reachability is known; StartNavigationPrepared
        /// keeps a queued Start waiting while this is set.
        /// </summary>
        internal bool PendingRoute { get; init; }
    }

    /// <summary>
    /// Immutable result of one preparation pass, read by the input side without locking; a new
    /// instance replaces it through _snap instead of being modified.
    /// </summary>
    private sealed class Snapshot
    {
        // A snapshot belongs to one map, readiness, control and topology epoch.
        private readonly int _map = CurrentMap.Id;
        /// <summary>
        /// Field initializers run during construction on the game thread, so these epochs record
        /// the state the snapshot was built under, while the control epoch is passed in by the
        /// caller.
        /// </summary>
        private readonly int _ready = FieldReady.ReadyEpoch;
        private readonly int _topology = FieldNavigationTopology.Epoch;

        public Snapshot(NavEntry[][] cats, bool pending, bool available, int controlEpoch)
        {
            Cats = cats;
            Pending = pending;
            Available = available;
            ControlEpoch = controlEpoch;
        }

        /// <summary>
        /// Compares the recorded epochs with the live ones on every read, so a map, readiness,
        /// control or topology change makes the snapshot stale until the next pass publishes
        /// another.
        /// </summary>
        public bool IsCurrent => ControlEpoch == MovementGate.ControlEpoch
            && _map == CurrentMap.Id && _ready == FieldReady.ReadyEpoch
            && _topology == FieldNavigationTopology.Epoch;
        /// <summary>
        /// One array per category, nearest first. The snapshot published when the navigator is
        /// unavailable has no categories at all, which ListFor treats as every category being
        /// empty.
        /// </summary>
        public readonly NavEntry[][] Cats;
        /// <summary>
        /// True while capture or reachability work remains, so an empty or partial list may still
        /// grow.
        /// </summary>
        public readonly bool Pending;
        /// <summary>
        /// False when the navigator cannot answer route queries; the menu then speaks the
        /// routes-unavailable notice.
        /// </summary>
        public readonly bool Available;
        public readonly int ControlEpoch;
    }

    /// <summary>
    /// Address of the global holding the field scene pointer; it is dereferenced on every pass
    /// because the scene it points to can change.
    /// </summary>
    private readonly nuint _fieldGlobal;
    private readonly string _modDir;
    /// <summary>
    /// Written only by the game-thread callback and read by the input side; volatile so each read
    /// sees the latest published snapshot.
    /// </summary>
    private volatile Snapshot? _snap;
    /// <summary>
    /// Menu state on the input side; input suppression is reasserted every frame while this is
    /// true.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Becomes true once any non-pending destination exists in the current catalogue, and selects
    /// which limits FieldPreparationBudget hands out.
    /// </summary>
    private bool _catalogHasDestination;
    private volatile bool _auditRequested;           // copied to the game thread at R3
    private volatile bool _snapshotRequested;        // exactly one complete state, even when unchanged
    /// <summary>
    /// The state the audit last logged; an identical state is skipped unless the one complete
    /// snapshot requested at opening is still owed.
    /// </summary>
    private (int Map, int ReadyEpoch, int ControlEpoch, bool? Crawlspace,
        System.Numerics.Vector3 Player, NavigationTarget Target, bool Pending)? _lastAudit;

    // Close gesture: press then release the same button while open (R3 toggles;
    // B like any other overlay).
    private bool _r3CloseArmed;
    /// <summary>
    /// Close flags are set only by presses seen while open, so the press that opened the menu
    /// cannot close it when released.
    /// </summary>
    private bool _bCloseArmed;

    // Each press queues one action; categories wrap, items clamp.
    private bool _aStartArmed;
    private int _category;                    // 0 NPCs, 1 Doors, 2 Transitions; wraps
    /// <summary>
    /// Index into the current category's list; MoveCursorPrepared re-derives it from _selected
    /// before each move.
    /// </summary>
    private int _cursor;
    private NavEntry? _selected;              // identity, so a resort keeps the target
    /// <summary>
    /// Set when the menu opens and cleared once a first list is spoken; until then only close and
    /// stop are acted on.
    /// </summary>
    private bool _needOpenAnnounce;
    /// <summary>
    /// Keeps the routes-unavailable notice to one utterance per opening.
    /// </summary>
    private bool _queryUnavailableAnnounced;
    /// <summary>
    /// Actions wait here, oldest first, until a current available snapshot lets ProcessPendingInput
    /// handle them; Open and Close empty it.
    /// </summary>
    private readonly Queue<MenuAction> _pendingInput = new();
    private enum MenuAction
    {
        PreviousCategory,
        NextCategory,
        PreviousItem,
        NextItem,
        Start,
    }
    /// <summary>
    /// Limits the route-preparing notice to once per queued Start; QueueInput clears it for each
    /// new Start.
    /// </summary>
    private bool _pendingStartAnnounced;
    /// <summary>
    /// Button states from the previous input frame, compared with the current ones to find press
    /// and release edges.
    /// </summary>
    private bool _prevR3, _prevB, _prevA, _prevUp, _prevDown, _prevLeft, _prevRight, _prevStop;
    /// <summary>
    /// Opening time, used only to log how long the first list took.
    /// </summary>
    private long _openedMs;

    // Catalogue cache
    private nuint _catalogField;
    /// <summary>
    /// Unfiltered per-category entries for the current field; null means the next pass starts a new
    /// catalogue.
    /// </summary>
    private NavEntry[][]? _catalog;
    /// <summary>
    /// Map, control epoch and readiness epoch the catalogue was built for, together with
    /// _catalogField; any mismatch with the live values starts a new catalogue.
    /// </summary>
    private int _catalogMap;
    private int _catalogControlEpoch;
    private int _catalogReadyEpoch;
    /// <summary>
    /// Crawlspace state the catalogue was built under; a change discards the catalogue and the
    /// navigator's reachability, and while true traversal exits are prepared first.
    /// </summary>
    private bool? _catalogCrawlspace;
    /// <summary>
    /// Start time, update count and accumulated capture and filter times, used only in debug lines
    /// about preparation progress.
    /// </summary>
    private long _catalogStartedMs;
    private bool _catalogReportedComplete;
    private int _catalogUpdates;
    private double _catalogCaptureMs;
    private double _catalogFilterMs;
    private readonly FieldUpdateTiming _catalogTiming = new("navigation catalog");
    /// <summary>
    /// Schedules which categories are re-enumerated on each pass within the time limit; built with
    /// the category count and the objective category index.
    /// </summary>
    private readonly FieldCatalogRefresh _catalogRefresh = new(EntityCategoryCount, ObjectiveCategory);
    /// <summary>
    /// When true the next pass skips capture and spends its time on reachability; it alternates
    /// while reachability stays pending.
    /// </summary>
    private bool _prepareRoutesFirst;
    /// <summary>
    /// Reads native memory with success results for locators, rows and player height; its Fail call
    /// records objectives whose script targets produced nothing.
    /// </summary>
    private readonly NativeMenuMemory _identityMemory = new("FieldNav", false);
    /// <summary>
    /// Supplies the per-pass time limits for capture and for route queries and is told how long
    /// each pass took.
    /// </summary>
    private readonly FieldPreparationBudget _preparationBudget = new();
    /// <summary>
    /// Incremented when a new catalogue starts and whenever a category's entries change; compared
    /// with _filteredVersion to decide whether filtering must run again.
    /// </summary>
    private long _catalogVersion;
    /// <summary>
    /// Player position and topology epoch the current snapshot was filtered for; an exact match
    /// with a settled snapshot skips the filter pass.
    /// </summary>
    private (float X, float Y, float Z) _filteredPosition;
    private int _filteredTopology;
    /// <summary>
    /// Category the user is viewing, written on the input side and read on the game thread to
    /// prioritise preparation; -1 while the menu is closed.
    /// </summary>
    private volatile int _requestedCategory = -1;
    /// <summary>
    /// Last logged error text, so a repeating exception is logged only once.
    /// </summary>
    private string? _catalogError;
    /// <summary>
    /// Earliest tick for the next progress line; progress is logged at most once every 2000 ms.
    /// </summary>
    private long _nextProgressLog;
    /// <summary>
    /// Increasing counter stamped into _reachAttempts whenever a target spends a query, which gives
    /// least-recently-tried ordering.
    /// </summary>
    private long _reachAttempt;
    /// <summary>
    /// Header for the co-op category, refreshed from the caption of icon 15 whenever category 0 is
    /// captured; empty until then.
    /// </summary>
    private string _digiCoOpTitle = "";
    /// <summary>
    /// Resolved names keyed both by NPC table keys and by model ids; only non-empty results are
    /// stored, so misses are retried.
    /// </summary>
    private readonly Dictionary<string, string> _nameCache = new();
    /// <summary>
    /// Room names by destination id; only found names are stored.
    /// </summary>
    private readonly Dictionary<int, string> _placeNameCache = new();
    /// <summary>
    /// Transition names by locator; only found names are stored.
    /// </summary>
    private readonly Dictionary<string, string> _transitionNameCache = new();
    /// <summary>
    /// Debug-only memory of each objective's last target and reachability, so the log shows changes
    /// only; cleared on a map change.
    /// </summary>
    private readonly Dictionary<string, NavigationTarget> _objectiveBindings = new();
    private readonly Dictionary<string, bool?> _objectiveReachability = new();
    private int _objectiveMap = -1;
    /// <summary>
    /// Catalogue version the current snapshot was filtered from; -1 before any filter pass.
    /// </summary>
    private long _filteredVersion = -1;
    /// <summary>
    /// Last attempt stamp per target; targets never tried read as 0 and sort first.
    /// </summary>
    private readonly Dictionary<NavigationTarget, long> _reachAttempts = new();
    /// <summary>
    /// Targets that got a definite true or false in this catalogue; a finished capture is repeated
    /// only once every listed target is in here.
    /// </summary>
    private readonly HashSet<NavigationTarget> _reachObserved = new();
    /// <summary>
    /// Elevator, ladder, wall and scripted links, re-read before every filter pass and offered to
    /// the navigator as route stages.
    /// </summary>
    private readonly List<TraversalLink> _traversalLinks = new();
    /// <summary>
    /// Reused buffers, each cleared before it is refilled.
    /// </summary>
    private readonly List<FieldRumorNpcs.Npc> _rumorNpcs = new();
    private readonly List<FieldMapMarkers.Objective> _npcObjectives = new();
    private readonly List<FieldEntityAvailability.Entity> _fieldEntities = new();

    /// <summary>
    /// Only Initialize constructs the handler, after it has checked the field-scene global.
    /// </summary>
    private FieldNavMenuHandler(nuint fieldGlobal, string modDir)
    {
        _fieldGlobal = fieldGlobal;
        _modDir = modDir;
    }

    /// <summary>
    /// Returns null, registering nothing, when the movement gate has no field-scene global.
    /// Otherwise the field-frame callback that builds every snapshot is registered before the
    /// handler is returned.
    /// </summary>
    public static FieldNavMenuHandler? Initialize(string modDir)
    {
        nuint fieldGlobal = MovementGate.FieldSceneGlobal;
        if (fieldGlobal == 0)
        {
            Logger.Log(Tag, "unavailable: field-scene global not resolved (movement gate)");
            return null;
        }
        else
        {
            FieldNavMenuHandler handler = new(fieldGlobal, modDir);
            MovementGate.AddCompletedFieldFrameCallback(handler.OnFieldFrameGameThread);
            Logger.Debug(Tag, $"installed: fieldGlobal=0x{fieldGlobal:X16}");
            return handler;
        }
    }

    // Input and speech only; lists come from the prepared snapshot.
    public void OnFrame()
    {
        // The controller is updated first so every button read below sees this frame's state.
        SDLController.Update();
        if (_open)
        {
            // Suppression is reasserted each frame while the menu is open.
            InputSuppression.Set(true);
            // Losing the ability to navigate closes the menu with a spoken notice.
            if (!MovementGate.CanNavigate)
            {
                Close(silent: false);
                return;
            }
            ProcessOpenInput();
        }
        else if (SDLController.IsAvailable && MovementGate.CanNavigate && InputSuppression.Ready)
        {
            // Opening needs an R3 press edge. Because the final branch clears _prevR3 while
            // opening is impossible, an R3 still held when opening becomes possible counts as a
            // fresh press.
            bool r3 = SDLController.IsButtonHeld(SDLController.BTN_RIGHT_STICK);
            if (r3 && !_prevR3)
            {
                Open();
            }
            _prevR3 = r3;
        }
        else
        {
            _prevR3 = false;
        }
    }

    /// <summary>
    /// Resets the view to the first category with nothing selected, requests one audit and one
    /// complete snapshot log, treats every button as already held, and speaks the title before
    /// trying to announce the first list.
    /// </summary>
    private void Open()
    {
        _open = true;
        _auditRequested = true;
        _snapshotRequested = true;
        _openedMs = Environment.TickCount64;
        _category = 0;
        // Tells the game thread which category to prepare first.
        _requestedCategory = _category;
        _cursor = 0;
        _selected = null;
        _pendingInput.Clear();
        _pendingStartAnnounced = false;
        _needOpenAnnounce = true;
        _queryUnavailableAnnounced = false;
        _prevR3 = true; // that press is the gesture, not a nav input
        // Buttons held at opening must be released and pressed again before they act.
        _prevB = _prevA = _prevUp = _prevDown = _prevLeft = _prevRight = _prevStop = true;
        // Disarmed, so a release without a press seen while open does nothing.
        _r3CloseArmed = _bCloseArmed = _aStartArmed = false;
        InputSuppression.Set(true);
        SpeechManager.Instance?.Speak(ModText.Get("NavTitle"), interrupt: true);
        Logger.Debug(Tag, "opened");
        AnnouncePreparedList();
    }

    /// <summary>
    /// Does nothing when already closed. Otherwise it stops category prioritising, drops queued
    /// actions and lifts input suppression, speaking a notice unless silent.
    /// </summary>
    private void Close(bool silent = false)
    {
        if (_open)
        {
            _open = false;
            _requestedCategory = -1;
            _needOpenAnnounce = false;
            _pendingInput.Clear();
            _pendingStartAnnounced = false;
            InputSuppression.Set(false);
            if (!silent)
            {
                SpeechManager.Instance?.Speak(ModText.Get("NavClosed"), interrupt: true);
            }
            Logger.Debug(Tag, "closed");
        }
    }

    /// <summary>
    /// Finds press and release edges for every menu button, then handles them in priority order:
    /// close, stop, the first announcement, queued actions, Start on A release, and at most one
    /// category or item move per frame.
    /// </summary>
    private void ProcessOpenInput()
    {
        var r3 = SDLController.IsButtonHeld(SDLController.BTN_RIGHT_STICK);
        var b = SDLController.IsButtonHeld(SDLController.BTN_EAST);
        var a = SDLController.IsButtonHeld(SDLController.BTN_SOUTH);
        var up = SDLController.IsButtonHeld(SDLController.BTN_DPAD_UP);
        var down = SDLController.IsButtonHeld(SDLController.BTN_DPAD_DOWN);
        var left = SDLController.IsButtonHeld(SDLController.BTN_DPAD_LEFT);
        var right = SDLController.IsButtonHeld(SDLController.BTN_DPAD_RIGHT);
        var stop = SDLController.IsButtonHeld(SDLController.BTN_WEST);
        // A press edge is held now but not last frame; a release edge is the reverse.
        var r3Down = r3 && !_prevR3;
        var bDown = b && !_prevB;
        var aDown = a && !_prevA;
        var r3Up = !r3 && _prevR3;
        var bUp = !b && _prevB;
        var aUp = !a && _prevA;
        var upDown = up && !_prevUp;
        var downDown = down && !_prevDown;
        var leftDown = left && !_prevLeft;
        var rightDown = right && !_prevRight;
        var stopDown = stop && !_prevStop;
        // Previous states are saved before any early return, so each edge is seen in exactly one
        // frame.
        _prevR3 = r3; _prevB = b; _prevA = a;
        _prevUp = up; _prevDown = down; _prevLeft = left; _prevRight = right; _prevStop = stop;

        if (r3Down) { _r3CloseArmed = true; }
        if (bDown) { _bCloseArmed = true; }
        // Closing acts on release of an armed button. Example: the R3 press that opened the menu
        // is released while _r3CloseArmed is false, so the menu stays open; a second R3 press arms
        // it and that release closes.
        if ((r3Up && _r3CloseArmed) || (bUp && _bCloseArmed))
        {
            Close();
            return;
        }
        // The west button stops a running navigation without closing the menu, even before the
        // first list is announced.
        if (stopDown && (FieldNavigator.Instance?.IsNavigating ?? false))
        {
            FieldNavigator.Instance!.RequestStop(silent: false);
            return;
        }

        if (_needOpenAnnounce)
        {
            // Until the first list is announced only close/stop are handled.
            AnnouncePreparedList();
            return;
        }

        // Queued actions get another try every frame because a newer snapshot may now allow them;
        // handling Start can close the menu, hence the check that follows.
        ProcessPendingInput();
        if (!_open) { return; }

        if (aDown) { _aStartArmed = true; }
        // Start fires on A release, and only after an A press seen while open.
        if (aUp && _aStartArmed)
        {
            _aStartArmed = false;
            StartNavigation();
            return;
        }

        // Only one direction is queued per frame; left beats right, which beats up, which beats
        // down.
        if (leftDown)             { ChangeCategory(-1); return; }
        if (rightDown)            { ChangeCategory(1); return; }
        if (upDown)               { MoveCursor(-1); return; }
        if (downDown)             { MoveCursor(1); return; }
    }

    // Reads the shared snapshot, so it never waits on the game thread. A stale
    // previous-map snapshot is never announced.
    private void AnnouncePreparedList()
    {
        // One read of the volatile field, so every check below sees the same snapshot.
        Snapshot? s = _snap;
        if (s == null || !s.IsCurrent) { return; }
        // With no navigator the notice is spoken once and the first list is not awaited further.
        if (!s.Available)
        {
            if (!_queryUnavailableAnnounced)
            {
                SpeechManager.Instance?.Speak(ModText.Get("NavRoutesUnavailable"), interrupt: false);
            }
            _queryUnavailableAnnounced = true;
            return;
        }
        // Announce as soon as any destination is listed; an empty result only
        // once preparation has finished.
        if (!s.Cats.Any(c => c.Length > 0) && s.Pending) { return; }
        _needOpenAnnounce = false;
        // The first spoken category is the first non-empty one, or NPCs when every category is
        // empty.
        _category = FirstNonEmptyCategory(s);
        _cursor = 0;
        Logger.Debug(Tag, $"first list after {Environment.TickCount64 - _openedMs} ms, " +
            $"{s.Cats.Sum(c => c.Length)} destinations, pending={s.Pending}");
        AnnounceCategory(s, false);
    }

    private void StartNavigation()
    {
        QueueInput(MenuAction.Start);
    }

    /// <summary>
    /// Only the sign of the delta matters; it picks the queued action.
    /// </summary>
    private void ChangeCategory(int delta) { QueueInput(delta < 0 ? MenuAction.PreviousCategory : MenuAction.NextCategory); }
    private void MoveCursor(int delta) { QueueInput(delta < 0 ? MenuAction.PreviousItem : MenuAction.NextItem); }

    /// <summary>
    /// Enqueues the action and immediately tries the queue; a new Start may speak its
    /// route-preparing notice again.
    /// </summary>
    private void QueueInput(MenuAction action)
    {
        if (action == MenuAction.Start)
        {
            _pendingStartAnnounced = false;
        }
        _pendingInput.Enqueue(action);
        ProcessPendingInput();
    }

    // Inputs are handled in FIFO order; an action that cannot be handled yet
    // stays queued until the snapshot allows it.
    private void ProcessPendingInput()
    {
        if (_pendingInput.Count == 0) { return; }
        Snapshot? s = _snap;
        // Without a current snapshot whose navigator is available the queue simply waits.
        if (s == null || !s.IsCurrent || !s.Available) { return; }
        bool dispatched;
        // Only the oldest action is tried per call, so a waiting action holds back the ones behind
        // it and order is kept.
        switch (_pendingInput.Peek())
        {
            case MenuAction.PreviousCategory: dispatched = ChangeCategoryPrepared(s, -1); break;
            case MenuAction.NextCategory: dispatched = ChangeCategoryPrepared(s, 1); break;
            case MenuAction.PreviousItem: dispatched = MoveCursorPrepared(s, -1); break;
            case MenuAction.NextItem: dispatched = MoveCursorPrepared(s, 1); break;
            default: dispatched = StartNavigationPrepared(s); break;
        }
        // An action is removed only once handled. Handling Start can close the menu, which empties
        // the queue, so the count is checked before removing.
        if (dispatched && _pendingInput.Count != 0)
        {
            _pendingInput.Dequeue();
        }
    }

    /// <summary>
    /// Returns false to keep Start queued and true to consume it. It waits while any menu button is
    /// held, revalidates the selection against this snapshot, then closes the menu and passes the
    /// navigator either the destination or the traversal link its route begins with.
    /// </summary>
    private bool StartNavigationPrepared(Snapshot s)
    {
        // Wait until every overlay control is released before starting.
        if (SDLController.IsButtonHeld(SDLController.BTN_SOUTH)
            || SDLController.IsButtonHeld(SDLController.BTN_EAST)
            || SDLController.IsButtonHeld(SDLController.BTN_WEST)
            || SDLController.IsButtonHeld(SDLController.BTN_RIGHT_STICK)
            || SDLController.IsButtonHeld(SDLController.BTN_DPAD_UP)
            || SDLController.IsButtonHeld(SDLController.BTN_DPAD_DOWN)
            || SDLController.IsButtonHeld(SDLController.BTN_DPAD_LEFT)
            || SDLController.IsButtonHeld(SDLController.BTN_DPAD_RIGHT))
        {
            return false;
        }
        // With no selection Start waits while the list may still fill; once settled it reports
        // that nothing is selected.
        if (_selected is not { } sel)
        {
            if (s.Pending) { return false; }
            SpeechManager.Instance?.Speak(ModText.Get("NavNothingSelected"), interrupt: true);
            return true;
        }
        // The selection is refound by identity because a later snapshot may have reordered or
        // rebuilt it.
        NavEntry[] list = ListFor(s, _category);
        int idx = FindEntry(list, sel);
        if (idx < 0)
        {
            // A pending snapshot may still list the selection; keep A queued.
            if (s.Pending) { return false; }
            _selected = null;
            SpeechManager.Instance?.Speak(ModText.Get("NavTargetUnavailable"), interrupt: true);
            return true;
        }
        // The refound copy carries this snapshot's stage and pending state, not the ones from when
        // it was announced.
        sel = list[idx];
        if (sel.PendingRoute)
        {
            // Reachability is not known yet; keep A queued.
            if (!_pendingStartAnnounced)
            {
                SpeechManager.Instance?.Speak(
                    ModText.Get("NavRoutePreparing"),
                    interrupt: true);
                _pendingStartAnnounced = true;
            }
            return false;
        }
        FieldNavigator? nav = FieldNavigator.Instance;
        if (nav == null)
        {
            SpeechManager.Instance?.Speak(ModText.Get("NavRoutesUnavailable"), interrupt: true);
            Logger.Log(Tag, "start refused: navigator not installed");
            return true;
        }
        // A staged route starts at its traversal link.
        int priorityCategory = sel.Stage?.Category ?? _category;
        NavigationTarget target = sel.Stage?.Entry ?? Target(sel);
        string? locator = sel.Stage is { } stage ? stage.Locator : sel.LocatorName;
        Vector3 pos = target.Position;
        // The menu closes silently, lifting input suppression, before the navigator starts.
        Close(silent: true);
        nav.Start(priorityCategory, sel.Name, pos.X, pos.Y, pos.Z, target.Character, locator, target);
        Logger.Debug(Tag, $"navigation requested: {sel.Name} (cat {priorityCategory}) " +
            $"at ({pos.X:F1},{pos.Y:F1},{pos.Z:F1}), locator={locator}, goal={sel.LocatorName}");
        return true;
    }

    /// <summary>
    /// Walks from the current category in the given direction, wrapping, and stops at the first
    /// non-empty one; the loop never lands on the current category. Example with 14 categories:
    /// from 13 moving right the first candidate is (13 + 1) mod 14 = 0; from 0 moving left it is
    /// ((0 - 1) mod 14 + 14) mod 14 = 13.
    /// </summary>
    private bool ChangeCategoryPrepared(Snapshot s, int delta)
    {
        for (int n = CategoryCount, step = 1; step < n; step++)
        {
            // Adding n before the second modulo turns C#'s negative remainder for leftward steps
            // into a valid index.
            int cat = (((_category + delta * step) % n) + n) % n;
            if (ListFor(s, cat).Length > 0)
            {
                _category = cat;
                _cursor = 0;
                AnnounceCategory(s, true);
                return true;
            }
        }
        // With no other non-empty category the move waits while pending; once settled it repeats
        // the current item or reports that nothing is nearby.
        if (s.Pending) { return false; }
        if (CurrentList(s).Length > 0)
        {
            AnnounceItem(CurrentList(s), _cursor, true);
            return true;
        }
        _selected = null;
        SpeechManager.Instance?.Speak(ModText.Get("NavNothingNearby"), interrupt: true);
        return true;
    }

    /// <summary>
    /// Moves one item and clamps at both ends. Example: B was selected at index 1 and the next
    /// snapshot lists B, A, C; B is found at 0 and Down selects A. If B has vanished from A, C with
    /// the cursor at 1, Down steps back to 0 and then to 1, speaking C, the item after B; Up goes
    /// from 1 to 0, speaking A.
    /// </summary>
    private bool MoveCursorPrepared(Snapshot s, int delta)
    {
        NavEntry[] list = CurrentList(s);
        if (list.Length == 0)
        {
            // A pending snapshot may later fill this category; keep input
            // until then (or until it settles empty)
            if (s.Pending) { return false; }
            _selected = null;
            SpeechManager.Instance?.Speak(
                ModText.Format("NavNoCategoryNearby", CategoryDisplayName(_category)), interrupt: true);
            return true;
        }
        // The cursor identifies an item, not a slot. Refind the selected entry
        // (the snapshot may have resorted) and move from its current place.
        if (_selected is { } sel)
        {
            int found = FindEntry(list, sel);
            if (found >= 0)
            {
                _cursor = found;
            }
            else if (delta > 0)
            {
                // The selected item is gone; continue from the same slot.
                _cursor--;
            }
        }
        // At either end the clamp repeats the same item.
        _cursor = Math.Clamp(_cursor + delta, 0, list.Length - 1);
        AnnounceItem(list, _cursor, true);
        return true;
    }

    // Identity compare: native character handles where present, else the
    // locator, else name and coordinates.
    private static int FindEntry(NavEntry[] list, NavEntry target) =>
        Array.FindIndex(list, e => target.Character != 0 ? e.Character == target.Character
            : !string.IsNullOrEmpty(target.LocatorName) ? e.LocatorName == target.LocatorName
            : e.Name == target.Name && e.X == target.X && e.Y == target.Y && e.Z == target.Z);

    /// <summary>
    /// Speaks the header, then the empty-category notice or the item at the clamped cursor, and
    /// records the viewed category so the game thread prepares it first. The header interrupts only
    /// for a user's category change, so the first list queues behind the title.
    /// </summary>
    private void AnnounceCategory(Snapshot s, bool interruptHeader)
    {
        _requestedCategory = _category;
        SpeechManager.Instance?.Speak(CategoryDisplayName(_category), interrupt: interruptHeader);
        NavEntry[] list = CurrentList(s);
        if (list.Length == 0)
        {
            _selected = null;
            SpeechManager.Instance?.Speak(ModText.Format("NavNoCategoryNearby", CategoryDisplayName(_category)),
                interrupt: false);
            return;
        }
        _cursor = Math.Clamp(_cursor, 0, list.Length - 1);
        AnnounceItem(list, _cursor, false);
    }

    /// <summary>
    /// Out-of-range indices are ignored. Distance is rounded to whole meters and the position is
    /// 1-based; an entry 12.6 units away, second of five, ends in "13 meters, 2 of 5".
    /// </summary>
    private void AnnounceItem(NavEntry[] list, int index, bool interrupt)
    {
        if (index < 0 || index >= list.Length) { return; }
        NavEntry e = list[index];
        _selected = e; // remember identity for resort across snapshots
        // "Name, direction, dist meters, N of M" - one utterance
        string line = $"{e.Name}, {e.Dir}, {e.Dist:F0} meters, {index + 1} of {list.Length}";
        SpeechManager.Instance?.Speak(line, interrupt);
    }
    private int CategoryCount => EntityCategoryCount;

    /// <summary>
    /// The co-op index uses the caption last read from the icon table, which is empty until
    /// category 0 has been captured once.
    /// </summary>
    private string CategoryDisplayName(int displayCategory) =>
        displayCategory == DigiCoOpCategory ? _digiCoOpTitle : ModText.Get(EntityCategoryNames[displayCategory]);

    /// <summary>
    /// Missing or out-of-range categories read as empty, which covers the zero-category snapshot.
    /// </summary>
    private NavEntry[] ListFor(Snapshot? s, int displayCategory)
    {
        int c = displayCategory;
        return s != null && c >= 0 && c < s.Cats.Length ? s.Cats[c] : Array.Empty<NavEntry>();
    }

    private NavEntry[] CurrentList(Snapshot s) => ListFor(s, _category);

    /// <summary>
    /// Falls back to the first category when every list is empty.
    /// </summary>
    private int FirstNonEmptyCategory(Snapshot s)
    {
        for (int c = 0; c < CategoryCount; c++)
        {
            if (ListFor(s, c).Length > 0) { return c; }
        }
        return 0;
    }

    // Field work runs on the game thread right after the field scene operates,
    // inside a safe read session. A failed scan discards only the catalogue.
    private unsafe void OnFieldFrameGameThread(bool operated)
    {
        // Zero means no preparation started this frame, which keeps the finally block from billing
        // the budget.
        long preparationStarted = 0;
        // Without an operated, ready field on a non-zero map there is nothing to list, and the
        // published snapshot is withdrawn.
        if (!operated || !FieldReady.IsReady || CurrentMap.Id == 0)
        {
            _snap = null;
            return;
        }
        // Both scopes stay open for every native read in this pass, including those inside the
        // enumerators, and end on every return path.
        using (SafeMemory.ReadSession session = SafeMemory.BeginReadScope())
        using (FieldDestructibles.BeginCapture())
        {
            // This snapshot has Available false, so the menu speaks its routes-unavailable notice
            // instead of waiting.
            if (FieldNavigator.Instance?.IsAvailable != true)
            {
                _snap = new Snapshot(Array.Empty<NavEntry[]>(), false, false, MovementGate.ControlEpoch);
                return;
            }
            // Pointer chain from the global to the field scene, then to field data at
            // FieldDataOffset; a zero at either step withdraws the snapshot.
            nuint fieldSceneGlobal = (nuint)Unsafe.Read<nint>((void*)_fieldGlobal);
            if (fieldSceneGlobal == 0) { _snap = null; return; }
            nuint fieldData = (nuint)Unsafe.Read<nint>((void*)((nint)fieldSceneGlobal + FieldDataOffset));
            if (fieldData == 0) { _snap = null; return; }
            FieldNavigator? navigator = FieldNavigator.Instance;
            bool navigating = navigator?.IsNavigating ?? false;
            nuint player = MovementGate.PlayerCharacter;
            if (player == 0) { _snap = null; return; }
            // The player position is three consecutive floats; a non-finite value withdraws the
            // snapshot because every distance is measured from it.
            float px = *(float*)(player + CharPosX);
            float py = *(float*)(player + CharPosX + 4);
            float pz = *(float*)(player + CharPosX + 8);
            if (!float.IsFinite(px) || !float.IsFinite(py) || !float.IsFinite(pz))
            {
                _snap = null;
                return;
            }
            try
            {
                navigator?.PrepareCatalogObstacles(fieldData);
                // When this returns true the current snapshot is withdrawn, but the pass continues
                // and may publish a new one.
                if (navigator?.ObserveReachabilityContext() == true)
                {
                    _snap = null;
                }
                bool? crawlspace = FieldScriptTraversal.InCrawlspace;
                if (crawlspace == null) { _snap = null; return; }
                // Entering or leaving a crawlspace discards both the catalogue and the navigator's
                // reachability so both are rebuilt for the new state.
                if (_catalogCrawlspace != crawlspace)
                {
                    _catalogCrawlspace = crawlspace;
                    _catalog = null;
                    _snap = null;
                    navigator?.InvalidateReachability();
                    Logger.Debug(Tag, $"crawlspace={crawlspace.Value}, map={CurrentMap.Id}");
                }
                // While a beam crossing is active only its far end is listed, in the traversal
                // category; the catalogue is dropped so a full capture starts once the crossing
                // ends.
                BeamCrossing.Destination? crossing = BeamCrossing.Current;
                if (crossing is not null)
                {
                    _catalog = null;
                    NavEntry[][] refreshed = new NavEntry[CategoryCount][];
                    for (int i = 0; i < refreshed.Length; i++) { refreshed[i] = Array.Empty<NavEntry>(); }
                    Vector3 crossingPosition = crossing.Position;
                    (float distance, string direction, float x, float y, float z) =
                        GeometryAt(crossingPosition.X, crossingPosition.Y, crossingPosition.Z, px, pz, out bool ok);
                    if (ok)
                    {
                        refreshed[TraversalCategory] = new[]
                        {
                            new NavEntry(ModText.Get("NavSteelBeamEnd"), distance, direction,
                                crossingPosition.X, crossingPosition.Y, crossingPosition.Z,
                                LocatorName: crossing.Identity)
                        };
                    }
                    // Published with Pending false, so an empty list is announced at once when the
                    // end position is not finite.
                    _snap = new Snapshot(refreshed, false, true, MovementGate.ControlEpoch);
                    return;
                }
                // Timing starts here, so only catalogue, filter and audit work count against the
                // preparation budget.
                preparationStarted = Stopwatch.GetTimestamp();
                // Field, map, control or readiness changes invalidate the catalogue.
                if (_catalog == null || _catalogField != fieldData
                    || _catalogMap != CurrentMap.Id
                    || _catalogControlEpoch != MovementGate.ControlEpoch
                    || _catalogReadyEpoch != FieldReady.ReadyEpoch)
                {
                    // The budget restarts for a new field, map or readiness epoch, but not for a
                    // control change alone.
                    if (_catalogField != fieldData || _catalogMap != CurrentMap.Id
                        || _catalogReadyEpoch != FieldReady.ReadyEpoch)
                    {
                        _preparationBudget.Reset();
                    }
                    _catalog = null;
                    _catalogRefresh.Reset();
                    _prepareRoutesFirst = false;
                    _catalogHasDestination = false;
                    _reachAttempts.Clear();
                    _reachAttempt = 0;
                    _reachObserved.Clear();
                    // The version bump forces a filter pass even if the new catalogue turns out
                    // identical to the old one.
                    _catalogVersion++;
                    _catalogStartedMs = Environment.TickCount64;
                    _catalogReportedComplete = false;
                    _catalogUpdates = 0;
                    _catalogCaptureMs = _catalogFilterMs = 0;
                    _catalogField = fieldData;
                    _catalogMap = CurrentMap.Id;
                    _catalogControlEpoch = MovementGate.ControlEpoch;
                    _catalogReadyEpoch = FieldReady.ReadyEpoch;
                }
                // Item1 is this pass's time limit for capture and filtering, chosen by whether a
                // usable destination exists yet.
                double preparationLimit = _preparationBudget.Get(_catalogHasDestination).Item1;
                Func<bool> canContinue = () =>
                    Stopwatch.GetElapsedTime(preparationStarted).TotalMilliseconds < preparationLimit;
                // While a finished capture still waits for reachability, capture
                // again only once every listed target has been observed.
                bool capture = !_catalogRefresh.HasCompleted || _snap?.Pending != true
                    || _catalog?.All(c => c.All(
                        entry => _reachObserved.Contains(Target(entry)))) == true;
                long captureStarted = Stopwatch.GetTimestamp();
                // Capture runs while the refresh has not completed or the snapshot is settled;
                // once complete but pending, it waits until every catalogue target has a definite
                // answer. Example: 10 targets with 7 answered means no capture this pass.
                // Separately, while reachability is pending, every other pass skips capture.
                NavEntry[][]? changed = _prepareRoutesFirst || !capture
                    ? null
                    : BuildCatalog(fieldData, px, pz, canContinue, Environment.TickCount64);
                // Counted even when capture was skipped, so updates means passes, not captures.
                _catalogUpdates++;
                _catalogCaptureMs += Stopwatch.GetElapsedTime(captureStarted).TotalMilliseconds;
                // Following reuses this pass's captures; its time is added to the start timestamp
                // so it is not billed against the preparation limit.
                if (navigating)
                {
                    long followStarted = Stopwatch.GetTimestamp();
                    FollowNavigationTarget(navigator!, fieldData, px, pz, changed);
                    preparationStarted += Stopwatch.GetTimestamp() - followStarted;
                }
                // Until a capture has created a catalogue there is nothing to filter or publish.
                if (_catalog == null) { return; }
                // The audit runs only against a snapshot filtered from this exact catalogue
                // version and position, and only while time remains.
                if (_auditRequested && _snap is { IsCurrent: true } audited
                    && _filteredVersion == _catalogVersion
                    && _filteredPosition is var (fx, fy, fz) && fx == px && fy == py && fz == pz
                    && canContinue())
                {
                    // A pending snapshot keeps the audit request alive for a later pass.
                    _auditRequested = audited.Pending;
                    LogHiddenDestination(audited, navigator, new Vector3(px, py, pz));
                }
                // A settled snapshot built from this version, position and topology is still
                // valid, so filtering is skipped.
                if (_snap is { Pending: false } && _filteredVersion == _catalogVersion
                    && _filteredPosition is var (sx, sy, sz) && sx == px && sy == py && sz == pz
                    && _filteredTopology == FieldNavigationTopology.Epoch)
                {
                    return;
                }
                // Only the outer array is cloned; FilterUnreachable replaces its inner arrays, so
                // the cached catalogue keeps every unfiltered entry.
                NavEntry[][] merged = (NavEntry[][])_catalog.Clone();
                long filterStarted = Stopwatch.GetTimestamp();
                // Links are re-read before each filter pass so route stages reflect the current
                // field.
                _traversalLinks.Clear();
                FieldElevators.ReadLinks(fieldData, _traversalLinks);
                FieldLadders.ReadLinks(fieldData, _traversalLinks);
                FieldWallTraversal.ReadLinks(fieldData, _traversalLinks);
                FieldScriptTraversal.ReadLinks(fieldData, _traversalLinks);
                bool reachabilityPending = FilterUnreachable(merged, px, py, pz, canContinue);
                // Logged once per catalogue, when the first non-pending destination appears.
                if (!_catalogHasDestination)
                {
                    if (merged.Any(category => category.Any(entry => !entry.PendingRoute)))
                    {
                        _catalogHasDestination = true;
                        Logger.Debug(Tag, $"first usable destinations prepared in " +
                            $"{Environment.TickCount64 - _catalogStartedMs} ms, " +
                            $"updates={_catalogUpdates}, count={merged.Sum(category => category.Length)}");
                    }
                }
                _catalogFilterMs += Stopwatch.GetElapsedTime(filterStarted).TotalMilliseconds;
                // Alternates while reachability is pending: a pending result after a capture pass
                // sets the flag, and the next pass, which skipped capture, clears it again.
                _prepareRoutesFirst = !_prepareRoutesFirst && reachabilityPending;
                _filteredVersion = _catalogVersion;
                _filteredPosition = (px, py, pz);
                _filteredTopology = FieldNavigationTopology.Epoch;
                // Pending stays true until both capture and every reachability answer are
                // complete.
                _snap = new Snapshot(merged, reachabilityPending || !_catalogRefresh.HasCompleted, navigator != null,
                    _catalogControlEpoch);
                // Clearing the last error lets the same message be logged again if it recurs after
                // a good pass.
                _catalogError = null;
                if (_snap.Pending && Environment.TickCount64 >= _nextProgressLog)
                {
                    _nextProgressLog = Environment.TickCount64 + 2000;
                    Logger.Debug(Tag, $"list preparing: {merged.Sum(c => c.Length)}/{_catalog.Sum(c => c.Length)}, " +
                        $"capturePending={_catalogRefresh.Pending}, updates={_catalogUpdates}, " +
                        $"topology={FieldNavigationTopology.Epoch}, " +
                        $"capture={_catalogCaptureMs:F2} ms, filtering={_catalogFilterMs:F2} ms");
                }
                if (!_snap.Pending && !_catalogReportedComplete)
                {
                    _catalogReportedComplete = true;
                    Logger.Debug(Tag, $"list prepared in {Environment.TickCount64 - _catalogStartedMs} ms, " +
                        $"{merged.Sum(c => c.Length)} of {_catalog.Sum(c => c.Length)} destinations, " +
                        $"map={CurrentMap.Id}, player=({px:F2},{py:F2},{pz:F2}), crawlspace={crawlspace.Value}, " +
                        $"updates={_catalogUpdates}, " +
                        $"capture={_catalogCaptureMs:F2} ms, filtering={_catalogFilterMs:F2} ms");
                }
            }
            catch (Exception ex)
            {
                // A failed scan ends this catalogue, not the game thread
                _snap = null;
                // Type and message together decide whether an error counts as new.
                string message = $"{ex.GetType().Name}: {ex.Message}";
                if (_catalogError != message) // log each distinct error once
                {
                    _catalogError = message;
                    Logger.Log(Tag, $"enumerate error: {message}");
                }
            }
            finally
            {
                // Only passes that started preparation report their elapsed time, paired with the
                // current destination state.
                if (preparationStarted != 0)
                {
                    _preparationBudget.Finish(Stopwatch.GetElapsedTime(preparationStarted).TotalMilliseconds,
                        _catalogHasDestination);
                }
            }
        }
    }

    /// <summary>
    /// Keeps a running navigation pointed at its target as the target moves or is rebuilt. It
    /// matches entries of the followed category by locator, else character handle, else name,
    /// updates the navigator with the best match, and stops navigation when certain targets
    /// disappear.
    /// </summary>
    private void FollowNavigationTarget(FieldNavigator navigator, nuint fieldData,
        float px, float pz, NavEntry[][]? alreadyEnumerated)
    {
        if (!navigator.TryGetFollowTarget(
            out int category,
            out string name,
            out float x,
            out float y,
            out float z,
            out nuint expectedCharacter,
            out string? expectedLocator))
        {
            return;
        }
        // Out-of-range categories are ignored. A null slot in this pass's captures means the
        // category was not captured this pass, so it is enumerated directly.
        if (category < 0 || category >= EntityCategoryNames.Length)
        {
            return;
        }
        // Reuse this frame's enumeration when the category was already captured
        NavEntry[] entries = alreadyEnumerated?[category]
            ?? EnumerateCategory(category, fieldData, px, pz);
        // Identified targets match by locator or character; otherwise by name
        // within a short radius.
        bool identifiedTarget = !string.IsNullOrEmpty(expectedLocator) || expectedCharacter > 0;
        // Name matches must lie within 10 units (squared distance 100) of the last known position;
        // identified matches may be anywhere but must be unique.
        float bestDistanceSq = identifiedTarget ? float.PositiveInfinity : 100f;
        int matchingCandidates = 0;
        bool found = false;
        float bestX = 0, bestY = 0, bestZ = 0;
        nuint bestCharacter = 0;
        string? bestLocator = null;
        NavigationTarget? bestTarget = null;
        foreach (var entry in entries)
        {
            if (!string.IsNullOrEmpty(expectedLocator)
                ? entry.LocatorName != expectedLocator
                : expectedCharacter > 0
                    ? entry.Character != expectedCharacter
                    : !string.Equals(entry.Name, name, StringComparison.Ordinal))
            {
                continue;
            }
            // Two entries with the same locator or character make the identity ambiguous, and the
            // target is left unchanged.
            if (identifiedTarget && ++matchingCandidates > 1)
            {
                Logger.Debug(Tag, $"follow target identity is ambiguous: category={category}, " +
                    $"locator={expectedLocator}, character=0x{expectedCharacter:X}");
                return;
            }
            float dx = entry.X - x;
            float dy = entry.Y - y;
            float dz = entry.Z - z;
            // Uses full 3D distance, unlike the horizontal listing distance. Example: an entry 6
            // units east and 8 units higher gives 36 + 64 = 100, still inside the name radius.
            float distanceSq = dx * dx + dy * dy + dz * dz;
            // The nearest name match wins; an entry at the same distance as the current best
            // replaces it.
            if (distanceSq > bestDistanceSq)
            {
                continue;
            }
            bestDistanceSq = distanceSq;
            bestX = entry.X;
            bestY = entry.Y;
            bestZ = entry.Z;
            bestCharacter = entry.Character;
            bestLocator = entry.LocatorName;
            bestTarget = Target(entry);
            found = true;
        }
        if (found)
        {
            // Identified targets more than 10 units from their last position are logged as
            // relocated.
            if (identifiedTarget && bestDistanceSq > 100f)
            {
                Logger.Debug(Tag, $"follow target relocated: {name}, locator={bestLocator}, " +
                    $"({x:F2},{y:F2},{z:F2}) -> ({bestX:F2},{bestY:F2},{bestZ:F2})");
            }
            navigator.UpdateTargetPosition(bestX, bestY, bestZ, bestCharacter, bestLocator, bestTarget);
            return;
        }
        // A vanished treasure, enemy or destructible stops navigation; so does
        // a quest marker that was replaced by others.
        if (category is 3 or 4 or DestructibleCategory
            || category == ObjectiveCategory && entries.Length > 0)
        {
            // Treasures (3), enemies (4) and destructibles stop navigation when no match remains;
            // an objective stops only when other markers are listed, so an empty objective list
            // leaves navigation running.
            navigator.RequestStop(silent: true);
        }
    }

    /// <summary>
    /// Runs the refresh scheduler within the time limit, starting from PreparationCategory, and
    /// replaces each captured category in the cached catalogue. The returned array holds only this
    /// pass's captures, with null for categories not reached, which FollowNavigationTarget relies
    /// on.
    /// </summary>
    private NavEntry[][] BuildCatalog(nuint fieldData, float px, float pz,
        Func<bool> canContinue, long now)
    {
        // A new catalogue starts with empty arrays so filtering can run before every category has
        // been captured.
        if (_catalog == null)
        {
            _catalog = new NavEntry[CategoryCount][];
            for (int i = 0; i < _catalog.Length; i++) { _catalog[i] = Array.Empty<NavEntry>(); }
        }
        _catalogTiming.Begin();
        NavEntry[][] refreshed = new NavEntry[CategoryCount][];
        _catalogRefresh.Run(now, canContinue, category =>
        {
            // The co-op category is labelled with the facility caption.
            if (category == 0)
            {
                // The co-op header caption is refreshed together with the NPC category.
                _digiCoOpTitle = FieldIcons.Caption(15);
            }
            // Objectives match scripted markers against the catalogue's other categories, so their
            // result depends on what has been captured so far.
            NavEntry[] next = category == ObjectiveCategory
                ? EnumerateObjective(fieldData, px, pz, _catalog)
                : EnumerateCategory(category, fieldData, px, pz);
            // Record-struct equality compares every field, including distance, so player movement
            // alone counts as a change.
            if (!_catalog[category].SequenceEqual(next)) { _catalogVersion++; }
            _catalog[category] = next;
            refreshed[category] = _catalog[category];
            _catalogTiming.Mark(EntityCategoryNames[category]);
        }, PreparationCategory);
        _catalogTiming.End();
        return refreshed;
    }

    // While crawling, traversal exits are prepared first; otherwise the
    // category the user is viewing.
    private int PreparationCategory =>
        _catalogCrawlspace == true ? TraversalCategory : _requestedCategory;

    /// <summary>
    /// Debug-only audit. It finds catalogue entries the filter removed, prefers objectives and then
    /// the nearest, logs it with kept and total counts per category, and asks the navigator to log
    /// its own view of that target. Identical states are not logged twice.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "The audit is diagnostic and must not break navigation")]
    private void LogHiddenDestination(Snapshot snapshot, FieldNavigator? navigator, Vector3 origin)
    {
        if (!Logger.IsDebugEnabled)
        {
            return;
        }
        if (_catalog == null || navigator == null || !snapshot.IsCurrent)
        {
            return;
        }
        // An entry is hidden when no kept entry in its category yields an equal navigation target.
        var hidden = _catalog
            .SelectMany((entries, category) => entries
                .Where(entry => !snapshot.Cats[category].Any(kept => Target(kept) == Target(entry)))
                .Select(entry => (category, entry)))
            .OrderBy(item => item.category == ObjectiveCategory ? 0 : 1)
            .ThenBy(item => item.entry.Dist)
            .ToArray();
        if (hidden.Length == 0) { return; }
        var (category, entry) = hidden[0];
        NavigationTarget target = Target(entry);
        // Here visible means the snapshot has settled with every category empty.
        bool visible = !snapshot.Pending && snapshot.Cats.All(c => c.Length == 0);
        var state = (CurrentMap.Id, FieldReady.ReadyEpoch, MovementGate.ControlEpoch,
            _catalogCrawlspace, origin, target, visible);
        // The complete snapshot requested at opening is logged for an objective or a fully empty
        // list even if the state repeats, and the request is then used up.
        bool freshRequest = _snapshotRequested && (category == ObjectiveCategory || visible);
        if (_lastAudit is { } last && last == state && !freshRequest) { return; }
        if (freshRequest) { _snapshotRequested = false; }
        _lastAudit = state;
        // Each item reads category:kept/total, for example 8:0/2 when both objective entries were
        // removed.
        string[] counts = _catalog.Select((entries, index) =>
            $"{index}:{snapshot.Cats[index].Length}/{entries.Length}").ToArray();
        Logger.Debug("NavAudit", $"hidden={entry.Name}, category={category}, locator={entry.LocatorName}, " +
            $"map={CurrentMap.Id}, player={origin}, target={target}, crawlspace={_catalogCrawlspace}, " +
            $"pending={snapshot.Pending}; categories=" + string.Join(", ", counts));
        navigator.LogCatalogAudit(origin, target, freshRequest);
    }

    /// <summary>
    /// Dispatches a category index to its enumerator; unknown indices give an empty list. Objects
    /// and fast-travel points share one enumerator with opposite filters, as do shops and the co-op
    /// category.
    /// </summary>
    private NavEntry[] EnumerateCategory(int category, nuint fieldData, float px, float pz) => category switch
    {
        0 => EnumerateNpcs(fieldData, px, pz),
        1 => EnumerateDoors(fieldData, px, pz),
        2 => EnumerateTransitions(fieldData, px, pz),
        3 => EnumerateTreasure(fieldData, px, pz),
        4 => EnumerateEnemies(fieldData, px, pz),
        DestructibleCategory => EnumerateDestructibles(fieldData, px, pz),
        ObjectCategory => EnumerateObjects(fieldData, px, pz, false),
        ElevatorCategory => EnumerateElevators(fieldData, px, pz),
        ObjectiveCategory => EnumerateObjective(fieldData, px, pz, _catalog),
        EventCategory => EnumerateEvents(fieldData, px, pz),
        FastTravelCategory => EnumerateObjects(fieldData, px, pz, true),
        TraversalCategory => EnumerateTraversal(fieldData, px, pz),
        ShopCategory or DigiCoOpCategory => EnumerateFacilities(category, fieldData, px, pz),
        _ => Array.Empty<NavEntry>(),
    };

    // Ladders, steel beams, scripted traversal links and crawlspace exits.
    private NavEntry[] EnumerateTraversal(nuint fieldData, float px, float pz)
    {
        // Ladders are read relative to the player's height; if that read fails the whole traversal
        // category is empty for this capture.
        if (!_identityMemory.Read((nint)MovementGate.PlayerCharacter, CharPosX + 4,
            out float playerY, "ladder.playerY")) { return Array.Empty<NavEntry>(); }
        List<FieldLadders.Endpoint> ladders = new();
        FieldLadders.Read(fieldData, playerY, ladders);
        List<NavEntry> list = new(ladders.Count);
        foreach (var ladder in ladders)
        {
            Vector3 position = ladder.Position;
            var (distance, direction, x, y, z) = GeometryAt(
                position.X, position.Y, position.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            // Ladders carry their examination zone and identity, so the zone radius is the
            // approach range.
            list.Add(new NavEntry(ModText.Get(ladder.Down ? "NavLadderDown" : "NavLadderUp"), distance, direction,
                position.X, position.Y, position.Z, ladder.Examination.Radius,
                Examination: ladder.Examination, LocatorName: ladder.Identity));
        }
        List<FieldWallTraversal.Endpoint> beams = new();
        FieldWallTraversal.Read(fieldData, beams, connections: false);
        // Beam numbers follow the index in the read list, including beams skipped below.
        for (int i = 0; i < beams.Count; i++)
        {
            var beam = beams[i];
            Vector3 position = beam.Position;
            var (distance, direction, x, y, z) = GeometryAt(
                position.X, position.Y, position.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            list.Add(new NavEntry(ModText.Format("NavNumberedName", ModText.Get("NavSteelBeam"), i + 1), distance, direction,
                position.X, position.Y, position.Z, beam.Examination.Radius,
                Character: beam.Character, Examination: beam.Examination));
        }

        List<FieldDestructibles.Destructible> scriptedLinks = new();
        FieldDestructibles.ReadObjects(fieldData, scriptedLinks);
        int scriptedIndex = 0;
        foreach (var link in scriptedLinks)
        {
            string entityType = FieldEntities.Name(link.Record);
            // Only objects FieldScriptTraversal accepts are listed, named from their entity type
            // and numbered among those listed; an empty name skips the object.
            if (!FieldScriptTraversal.IsTraversal(link, entityType)) { continue; }
            string name = FieldScriptTraversal.Name(entityType);
            var (distance, direction, x, y, z) = GeometryAt(
                link.X, link.Y, link.Z, px, pz, out bool ok);
            if (!ok || name.Length == 0) { continue; }
            list.Add(new NavEntry(ModText.Format("NavNumberedName", name, ++scriptedIndex),
                distance, direction, x, y, z, link.Radius,
                Character: link.Character, Examination: link.Examination, LocatorName: entityType));
        }

        List<FieldTransitions.Transition> exits = new();
        FieldTransitions.ReadCrawlspaceExits(fieldData, exits);
        int exitIndex = 0;
        foreach (var exit in exits)
        {
            // Exits without a transition zone are skipped because the zone supplies the approach
            // range.
            if (exit.Zone is not { } transitionZone) { continue; }
            var (distance, direction, x, y, z) = GeometryAt(
                exit.X, exit.Y, exit.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            list.Add(new NavEntry(ModText.Format("NavNumberedName", ModText.Get("NavCrawlspaceExit"), ++exitIndex),
                distance, direction, x, y, z,
                transitionZone.Range, LocatorName: exit.Locator, Transition: transitionZone));
        }
        return SortTrim(list);
    }

    private NavEntry[] EnumerateDestructibles(nuint fieldData, float px, float pz)
    {
        List<FieldDestructibles.Destructible> items = new();
        // Destructibles are read again here, separately from the object read used for other
        // categories.
        FieldDestructibles.Read(fieldData, items, true);
        List<NavEntry> list = new(items.Count);
        foreach (var d in items)
        {
            if (FieldDoors.IsDoor(d)) { continue; } // the Doors category owns these
            var (dist, dir, x, y, z) = GeometryAt(d.X, d.Y, d.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            // The number counts entries kept so far, so skipped doors and non-finite positions
            // leave no gaps; the entity type becomes the locator.
            list.Add(new NavEntry(NumberedName("NavDestructible", list.Count + 1), dist, dir, x, y, z, d.Radius, d.Character,
                d.Examination, FieldEntities.Name(d.Record)));
        }
        return SortTrim(list);
    }

    // Objects that no other category owns; fast-travel points are listed
    // separately.
    private NavEntry[] EnumerateObjects(nuint fieldData, float px, float pz, bool fastTravel = false)
    {
        List<FieldDestructibles.Destructible> items = new();
        FieldDestructibles.ReadObjects(fieldData, items);
        List<NavEntry> list = new(items.Count);
        foreach (var d in items)
        {
            string entityType = FieldEntities.Name(d.Record);
            // Only locator objects carry a locator, so the rest test as not fast travel.
            string? locator = d.Locator ? entityType : null;
            // An object is listed only when its fast-travel status matches the request and no
            // elevator, scripted traversal, door or facility icon claims it.
            if (IsFastTravelLocator(locator) != fastTravel
                || FieldElevators.IsPart(d, entityType)
                || FieldScriptTraversal.IsTraversal(d, locator)
                || FieldDoors.IsDoor(d)
                || FacilityCategory(FieldIcons.ForObject(d)) != 0)
            {
                continue;
            }
            var (dist, dir, x, y, z) = GeometryAt(d.X, d.Y, d.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            string name = fastTravel
                ? NumberedName("NavFastTravel", list.Count + 1)
                : ObjectName(entityType, FieldIcons.ForObject(d));
            list.Add(new NavEntry(name, dist, dir, x, y, z, d.Radius, d.Character, d.Examination, entityType));
        }
        return SortTrim(list);
    }

    // Fast-travel points use locators of the form map_NNNN.
    internal static bool IsFastTravelLocator(string? locator) =>
        locator is { Length: 8 } && locator.StartsWith("map_", StringComparison.Ordinal)
        && locator.AsSpan(4).IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Chooses a spoken name by precedence: two fixed map and locator cases, the icon caption, a
    /// number parsed from a gim_ locator, then the plain object word. Example with no caption:
    /// gim_0012 becomes the numbered name with 12, while gim_0000 fails the n &gt; 0 test and gives
    /// the plain word.
    /// </summary>
    internal static string ObjectName(string? locator, int icon = -2)
    {
        if (CurrentMap.Id == 21101 && locator == "gim_0001")
        {
            return ModText.Get("NavControlPanel");
        }
        if (CurrentMap.Id == 20501 && locator == "access_rokomon01")
        {
            // Falls through to the caption when the table has no entry.
            string locomon = MenuText.Table("char_name", "char_LOCOMON");
            if (locomon.Length > 0)
            {
                return locomon;
            }
        }
        // The icon caption names the object where there is one.
        string caption = FieldIcons.Caption(icon);
        if (caption.Length > 0) { return caption; }
        // Unnamed object indices fall back to "Object N" (1-based)
        if (locator?.StartsWith("gim_", StringComparison.OrdinalIgnoreCase) == true
            && int.TryParse(locator.AsSpan(4), out int n) && n > 0)
        {
            return NumberedName("NavObject", n);
        }
        return ModText.Get("NavObject");
    }

    /// <summary>
    /// Formats a key's word with a number through the shared numbered-name pattern.
    /// </summary>
    private static string NumberedName(string key, int index) =>
        ModText.Format("NavNumberedName", ModText.Get(key), index);

    // Elevator controls, named by direction when known.
    private NavEntry[] EnumerateElevators(nuint fieldData, float px, float pz)
    {
        List<FieldElevators.Elevator> items = new();
        FieldElevators.Read(fieldData, items);
        List<NavEntry> list = new();
        foreach (var e in items)
        {
            var (dist, dir, x, y, z) = GeometryAt(e.X, e.Y, e.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            // Down is nullable: true or false choose the down or up wording, null the plain
            // elevator word.
            string name = ModText.Get(e.Down is { } down ? (down ? "NavElevatorDown" : "NavElevatorUp") : "NavElevator");
            list.Add(new NavEntry(name, dist, dir, x, y, z, e.Radius, e.Character, e.Examination, e.Locator));
        }
        return SortTrim(list);
    }

    // Main-quest markers. Scripted markers are resolved to the matching
    // destination of another category where one exists.
    private NavEntry[] EnumerateObjective(nuint fieldData, float px, float pz, NavEntry[][]? catalog)
    {
        List<NavEntry> walkTargets = new();
        // The debug binding memory resets on a map change, and only while debug logging is on.
        if (Logger.IsDebugEnabled && _objectiveMap != CurrentMap.Id)
        {
            _objectiveBindings.Clear();
            _objectiveReachability.Clear();
            _objectiveMap = CurrentMap.Id;
        }
        List<FieldMapMarkers.Objective> objectives = new();
        FieldMapMarkers.ReadObjectives(objectives);
        (string Locator, NavigationTarget Target)[]? scriptTargets = catalog?
            .Where((_, category) => category != ObjectiveCategory && _ is not null)
            .SelectMany(category => category)
            .Select(entry => (entry.LocatorName!, Target(entry)))
            .ToArray();
        // Each marker expands to its script targets, or its own locator when it has none, followed
        // by any return targets; each candidate is resolved separately.
        foreach (var marker in objectives)
        {
            string[]? scripts = ObjectiveApproach.ScriptTargets(marker.Kind, marker.LocatorName);
            string[] returns = ObjectiveApproach.ReturnTargets(marker.Kind, marker.LocatorName);
            int before = walkTargets.Count;
            foreach (string? locator in (scripts ?? new[] { marker.LocatorName })
                .Concat(returns))
            {
                // Script and return candidates must resolve to a matched destination or an event
                // exit, or they are dropped.
                bool mustResolve = scripts is not null || returns.Contains(locator);
                var e = new NavEntry(ModText.Get("NavObjective"), 0, "", marker.X, marker.Y, marker.Z,
                    marker.Radius > 0 ? marker.Radius : 1.5f, marker.Character, null, locator);
                // A marker with its own character keeps its own coordinates even when a matched
                // destination supplies the approach data.
                bool stored = !mustResolve && marker.Character > 0;
                // Resolution order: the marker's own examination zone, its own transition, a
                // matched destination from another category (tried for zero-radius markers and
                // required candidates), an event exit found by locator, else the marker position
                // as it stands.
                if (!mustResolve && marker.Examination is { } zone)
                {
                    e = e with { Range = zone.Radius, Examination = zone };
                }
                else if (!mustResolve && marker.Transition is { } transition)
                {
                    e = e with { Range = transition.Range, Transition = transition };
                }
                else if ((marker.Radius == 0 || mustResolve)
                    && ObjectiveApproach.TryMatch(locator, scriptTargets!, out var stage))
                {
                    // A marker with its own character keeps its position.
                    e = e with
                    {
                        X = stored ? marker.X : stage.Position.X,
                        Y = stored ? marker.Y : stage.Position.Y,
                        Z = stored ? marker.Z : stage.Position.Z,
                        Range = stage.Range,
                        Character = stage.Character,
                        Examination = stage.Examination,
                        Transition = stage.Transition
                    };
                }
                else if (locator?.StartsWith("evt_", StringComparison.Ordinal) == true)
                {
                    // An event locator with no readable exit is skipped.
                    if (!FieldTransitions.ReadObjective(fieldData, locator, out var objectiveExit))
                    {
                        continue;
                    }
                    e = e with { X = objectiveExit.X, Y = objectiveExit.Y, Z = objectiveExit.Z,
                                 Range = objectiveExit.Zone!.Value.Range, Transition = objectiveExit.Zone };
                }
                else if (mustResolve)
                {
                    continue;
                }
                // Only distance and direction are taken; the entry keeps its resolved position.
                var (dist, dir, _, _, _) = GeometryAt(e.X, e.Y, e.Z, px, pz, out bool ok);
                if (ok)
                {
                    e = e with { Dist = dist, Dir = dir };
                    // Markers without a locator are keyed by their kind in the debug binding log.
                    string bindingKey = locator ?? $"marker:{marker.Kind}";
                    if (Logger.IsDebugEnabled
                        && (!_objectiveBindings.TryGetValue(bindingKey, out var old) || old != Target(e)))
                    {
                        // Report only a changed binding, not every preparation tick.
                        _objectiveBindings[bindingKey] = Target(e);
                        _objectiveReachability.Remove(bindingKey);
                        Logger.Debug(Tag, $"objective marker={marker.LocatorName ?? "stored"}, " +
                            $"target={bindingKey}, position=({e.X:F3},{e.Y:F3},{e.Z:F3}), " +
                            $"character=0x{e.Character:X}, range={e.Range}, examination={e.Examination}, " +
                            $"transition={e.Transition}");
                    }
                    walkTargets.Add(e);
                }
            }
            // A scripted marker that produced no candidate at all is recorded as a failed identity
            // read, keyed by map, marker and targets.
            if (scripts is not null && walkTargets.Count == before)
            {
                _identityMemory.Fail($"objective.scriptTargetsUnavailable.{CurrentMap.Id}.{marker.LocatorName}.{string.Join(",", scripts)}");
            }
        }
        // Distinct drops candidates that resolved to identical entries, such as two script targets
        // matched to the same destination.
        return SortTrim(walkTargets.Distinct().ToList());
    }

    /// <summary>
    /// Event transitions, numbered by distance order.
    /// </summary>
    private NavEntry[] EnumerateEvents(nuint fieldData, float px, float pz)
    {
        List<NavEntry> list = new List<NavEntry>();
        List<FieldTransitions.Transition> found = new();
        FieldTransitions.ReadEvents(fieldData, found);
        foreach (var t in found)
        {
            var (dist, dir, x, y, z) = GeometryAt(t.X, t.Y, t.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            // Events without a zone use a 1.5 unit range, the NavEntry default.
            list.Add(new NavEntry(NumberedName("NavEvent", list.Count + 1), dist, dir, x, y, z,
                Range: t.Zone?.Range ?? 1.5f, LocatorName: t.Locator, Transition: t.Zone));
        }
        return SortTrim(list);
    }

    // Map transitions, named by their destination where it can be resolved,
    // else "Exit".
    private NavEntry[] EnumerateTransitions(nuint fieldData, float px, float pz)
    {
        List<NavEntry> list = new List<NavEntry>();
        List<FieldTransitions.Transition> found = new();
        FieldTransitions.Read(fieldData, found);
        foreach (var t in found)
        {
            var (dist, dir, x, y, z) = GeometryAt(t.X, t.Y, t.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            list.Add(new NavEntry(ResolveTransitionName(t.Locator), dist, dir, x, y, z,
                Range: t.Zone?.Range ?? 1.5f, LocatorName: t.Locator, Transition: t.Zone));
        }
        return SortTrim(list);
    }

    private string ResolveTransitionName(string? locatorName)
    {
        // Only found names are cached per locator; without one the fallback is returned and the
        // text is retried while text capture fills in.
        if (_transitionNameCache.TryGetValue(locatorName!, out string? cached))
        {
            return cached;
        }
        string? name = ResolveTransitionNameUncached(locatorName);
        if (name == null) { return ModText.Get("NavExit"); }
        _transitionNameCache[locatorName!] = name;
        return name;
    }

    /// <summary>
    /// Example with a made-up locator abcdE12_x: the underscore after index 5 is at 7, the prefix
    /// is E and the number 12, so the lookup key is the map's base for E plus 12. A script
    /// destination, a non-positive number, a missing base or blank text yields null.
    /// </summary>
    private string? ResolveTransitionNameUncached(string? locatorName)
    {
        // The prefix letter is the fifth character. The number runs from the sixth character up to
        // the next underscore, and that underscore must come after at least one digit.
        // The locator's prefix letter and number index the field name table.
        if (locatorName != null && locatorName.Length > 5
            && !FieldTransitions.HasScriptDestination(locatorName)
            && locatorName.IndexOf('_', 5) is > 5 and var end)
        {
            string pref = locatorName.Substring(4, 1);
            if (int.TryParse(locatorName.AsSpan(5, end - 5), out int idx) && idx > 0)
            {
                // Maps without a base for this prefix stay "Exit".
                int idxBase = CurrentMap.PrefixBase(pref);
                if (idxBase > 0)
                {
                    string? text = TextCapture.Instance?.LookupText("field_name",
                        (idxBase + idx).ToString());
                    if (!string.IsNullOrWhiteSpace(text) && text != " ")
                    {
                        return text;
                    }
                }
            }
        }
        return null;
    }

    // Examinable doors, named by their destination or icon caption, plus the
    // room exit when one exists.
    private NavEntry[] EnumerateDoors(nuint fieldData, float px, float pz)
    {
        List<FieldDestructibles.Destructible> found = new();
        FieldDestructibles.ReadExaminable(fieldData, found);
        List<NavEntry> list = new List<NavEntry>();
        // The room exit, when present, comes from the transitions, not from an examinable object.
        bool hasRoomTarget = FieldTransitions.ReadRoomExit(fieldData,
            out string roomExitLocator, out var roomExit);
        foreach (var d in found)
        {
            string entityType = FieldEntities.Name(d.Record);
            // The examinable object whose entity type is the room exit locator is skipped, because
            // the exit is added once below from its transition.
            if (hasRoomTarget && !d.Locator && entityType == roomExitLocator) { continue; }
            // Only objects with a door destination are listed; the destination value chooses the
            // name.
            if (!FieldDoors.Destination(d, out int value)) { continue; }
            var (dist, dir, x, y, z) = GeometryAt(d.X, d.Y, d.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            int icon = FieldIcons.ForObject(d);
            // Icons 16, 31, 32 and 48 use their own caption; a positive destination uses the room
            // name; otherwise icon 50 or a same-map gate uses the caption of icon 50, and anything
            // else becomes the exit word.
            bool shutter = icon is 16 or (>= 31 and <= 32) or 48;
            string name = shutter
                ? FieldIcons.Caption(icon)
                : value > 0
                    ? ResolveDoorName(value)
                    : icon == 50 || FieldDoors.SameMapGate(d.Locator, entityType)
                        ? FieldIcons.Caption(50)
                        : ResolveDoorName(value);
            // A door whose name resolved to empty text is left out.
            if (name.Length == 0) { continue; }
            list.Add(new NavEntry(name, dist, dir, x, y, z,
                d.Radius, d.Character, d.Examination, entityType));
        }
        // The room exit is named by the caption of icon 50 and omitted when that caption is empty.
        if (hasRoomTarget)
        {
            var (dist, dir, x, y, z) = GeometryAt(
                roomExit.X, roomExit.Y, roomExit.Z, px, pz, out bool ok);
            string name = FieldIcons.Caption(50);
            if (ok && name.Length > 0)
            {
                list.Add(new NavEntry(name, dist, dir, x, y, z,
                    roomExit.Zone!.Value.Range, LocatorName: roomExit.Locator,
                    Transition: roomExit.Zone));
            }
        }
        return SortTrim(list);
    }

    // Room names from the field name table; only found names are cached.
    private string ResolveDoorName(int destination)
    {
        if (destination <= 0) { return ModText.Get("NavExit"); }
        if (_placeNameCache.TryGetValue(destination, out string? cached))
        {
            return cached;
        }
        // Empty table text is returned but not cached, so the door is skipped now and retried on a
        // later capture.
        string name = MenuText.Table("field_name", destination.ToString());
        if (name.Length > 0)
        {
            _placeNameCache[destination] = name;
        }
        return name;
    }

    /// <summary>
    /// Lists NPCs from the record vector whose icon maps to no facility, plus rumor NPCs, sorted
    /// together by distance.
    /// </summary>
    private NavEntry[] EnumerateNpcs(nuint fieldData, float px, float pz)
    {
        List<NavEntry> list = new List<NavEntry>();
        EnumerateRegularNpcs(fieldData, px, pz, list);
        _rumorNpcs.Clear();
        FieldRumorNpcs.Read(fieldData, _rumorNpcs, true);
        foreach (var rumorNpc in _rumorNpcs)
        {
            var (dist, dir, x, y, z) = GeometryAt(
                rumorNpc.X, rumorNpc.Y, rumorNpc.Z, px, pz, out bool ok);
            if (!ok) { continue; }
            // Rumor NPCs are named through their model's key; without real text they get the
            // generic NPC word.
            string? name = rumorNpc.Model is not null
                && ChrToCharKey.Entries.TryGetValue(rumorNpc.Model, out string? key)
                    ? TextCapture.Instance?.LookupText("char_name", key)
                    : null;
            list.Add(new NavEntry(
                IsRealName(name) ? name! : ModText.Get("NavNpc"),
                dist, dir, x, y, z, Character: rumorNpc.Character, LocatorName: rumorNpc.Locator));
        }
        return SortTrim(list);
    }

    // Shop icons go to Shops, icon 15 to the co-op category, everything else
    // to NPCs.
    private static int FacilityCategory(int icon) =>
        FieldIcons.IsShop(icon) ? ShopCategory : icon == 15 ? DigiCoOpCategory : 0;

    /// <summary>
    /// Lists one facility category from two sources: NPCs whose locator icon maps to it and
    /// examinable counters whose object icon maps to it, named by the icon caption.
    /// </summary>
    private NavEntry[] EnumerateFacilities(int category, nuint fieldData, float px, float pz)
    {
        List<NavEntry> list = new List<NavEntry>();
        EnumerateRegularNpcs(fieldData, px, pz, list, category);
        List<FieldDestructibles.Destructible> counters = new();
        FieldDestructibles.ReadExaminable(fieldData, counters);
        foreach (var counter in counters)
        {
            int icon = FieldIcons.ForObject(counter);
            if (FacilityCategory(icon) != category) { continue; }
            string name = FieldIcons.Caption(icon);
            var (dist, dir, x, y, z) = GeometryAt(
                counter.X, counter.Y, counter.Z, px, pz, out bool ok);
            if (ok && name.Length > 0)
            {
                list.Add(new NavEntry(name, dist, dir, x, y, z,
                    counter.Radius, counter.Character, counter.Examination,
                    FieldEntities.Name(counter.Record)));
            }
        }
        return SortTrim(list);
    }

    /// <summary>
    /// Walks the native NPC record vector and appends each valid, included NPC whose locator icon
    /// maps to the requested category. Example: begin and end 0x60 bytes apart hold 96 / 8 = 12
    /// record pointers; a count above SaneCountCap abandons the whole scan.
    /// </summary>
    private unsafe void EnumerateRegularNpcs(
        nuint fieldData, float px, float pz, List<NavEntry> list, int category = 0)
    {
        // Objective markers are read first because IncludeNpc takes them into account.
        _npcObjectives.Clear();
        FieldMapMarkers.ReadObjectives(_npcObjectives);
        nint arrayLocationPointer = (nint)fieldData + NpcSystem;
        nuint begin = (nuint)Unsafe.Read<nint>((void*)(arrayLocationPointer + VecBegin138));
        nuint end = (nuint)Unsafe.Read<nint>((void*)(arrayLocationPointer + VecEnd140));
        // A null or inverted range means an empty vector.
        if (begin == 0 || end <= begin) { return; }
        long count = (long)(ulong)(end - begin) / sizeof(nuint);
        if (count <= 0 || count > SaneCountCap) { return; }
        for (long i = 0; i < count; i++)
        {
            nuint recordPointer = (nuint)Unsafe.Read<nint>((void*)(begin + (nuint)(i * sizeof(nuint))));
            if (recordPointer == 0) { continue; }
            nuint definition = (nuint)Unsafe.Read<nint>((void*)recordPointer);
            if (definition == 0) { continue; }
            if (Unsafe.Read<int>((void*)definition) != RecordValid) { continue; } // record->valid
            nuint chr = (nuint)Unsafe.Read<nint>((void*)(definition + NpcRecordChar));
            if (chr == 0) { continue; }
            // NPCs the icon filter rejects are skipped before any distance or name work.
            if (!FieldIcons.IncludeNpc(definition, chr, _npcObjectives)) { continue; }
            int locatorIcon = FieldIcons.ForNpcRecord(definition);
            if (FacilityCategory(locatorIcon) != category) { continue; }
            var (dist, dir, x, y, z) = Geometry(chr, px, pz, out bool ok);
            if (!ok) { continue; }
            string? locator = null;
            // npc record +8 -> row, row +8 -> locator string
            if (_identityMemory.Pointer((nint)definition, NpcRecordRow, out nint npcRow, "npc.identityRow")
                && _identityMemory.Pointer(npcRow, 8, out nint tagPointer, "npc.locator"))
            {
                locator = SafeMemory.ReadCString(tagPointer, 256);
            }
            // Facilities and interaction NPCs need an approach zone; without
            // one they are skipped.
            bool requireApproach = category != 0 || ObjectiveApproach.IsInteractionNpc(locator);
            ExaminationZone? approach = FieldApproach.Npc(recordPointer, chr, requireApproach);
            if (requireApproach && approach is null) { continue; }
            // Shop entries are named by the shop icon caption; NPC and co-op entries by the name
            // tables or model.
            string name = category == ShopCategory
                ? FieldIcons.Caption(locatorIcon)
                : ResolveNpcName(definition, chr);
            if (name.Length == 0) { continue; }
            list.Add(new NavEntry(name, dist, dir, x, y, z, Character: chr,
                Examination: approach, LocatorName: locator));
        }
    }

    /// <summary>
    /// The record argument is the definition pointer from EnumerateRegularNpcs. It reads the row id
    /// through NpcRecordRow and tries the NPC name table, caching by key; a zero row pointer,
    /// unknown row or missing text falls back to the model-based ResolveName.
    /// </summary>
    private unsafe string ResolveNpcName(nuint record, nuint chr)
    {
        // NPC name table by row id first, then the character model.
        nuint npc = (nuint)Unsafe.Read<nint>((void*)(record + NpcRecordRow));
        if (npc != 0)
        {
            int row = Unsafe.Read<int>((void*)npc);
            if (row > 0 && NpcNameTable.Entries.TryGetValue(row, out string? key))
            {
                if (_nameCache.TryGetValue(key, out string? cached))
                {
                    return cached;
                }
                string? text = TextCapture.Instance?.LookupText("char_name", key);
                if (IsRealName(text))
                {
                    _nameCache[key] = text!;
                    return text!;
                }
            }
        }
        return ResolveName(chr, 0);
    }

    /// <summary>
    /// Treasures are numbered among those listed and carry no locator, so FindEntry identifies them
    /// by character handle when they have one.
    /// </summary>
    private NavEntry[] EnumerateTreasure(nuint fieldData, float px, float pz)
    {
        List<NavEntry> list = new List<NavEntry>();
        _fieldEntities.Clear();
        FieldEntityAvailability.ReadTreasures(fieldData, _fieldEntities, true);
        // The shared buffer is cleared before each read because the enemy enumerator refills it
        // too.
        foreach (var borrowed in _fieldEntities)
        {
            var (dist, dir, x, y, z) = GeometryAt(borrowed.X, borrowed.Y, borrowed.Z, px, pz, out bool ok);
            if (ok) { list.Add(new NavEntry(NumberedName("NavTreasure", list.Count + 1), dist, dir, x, y, z,
                Character: borrowed.Character, Examination: borrowed.Examination)); }
        }
        return SortTrim(list);
    }

    /// <summary>
    /// Enemies take the enemy naming path of ResolveName, category 2, and keep their locator.
    /// </summary>
    private NavEntry[] EnumerateEnemies(nuint fieldData, float px, float pz)
    {
        List<NavEntry> list = new List<NavEntry>();
        _fieldEntities.Clear();
        FieldEntityAvailability.ReadEnemies(fieldData, _fieldEntities, true, true);
        foreach (var borrowed in _fieldEntities)
        {
            var (dist, dir, x, y, z) = GeometryAt(borrowed.X, borrowed.Y, borrowed.Z, px, pz, out bool ok);
            if (ok) { list.Add(new NavEntry(ResolveName(borrowed.Character, 2),
                dist, dir, x, y, z, Character: borrowed.Character,
                Examination: borrowed.Examination, LocatorName: borrowed.Locator)); }
        }
        return SortTrim(list);
    }

    private void AddCharEntry(List<NavEntry> list, nuint chr, float px, float pz,
        int category)
    {
        var (dist, dir, x, y, z) = Geometry(chr, px, pz, out bool ok);
        if (!ok) { return; }
        list.Add(new NavEntry(ResolveName(chr, category), dist, dir, x, y, z, Character: chr));
    }

    /// <summary>
    /// Reads a character's position from the three floats at CharPosX and measures it like any
    /// other point.
    /// </summary>
    private unsafe (float Distance, string Direction, float X, float Y, float Z) Geometry(
        nuint chr, float px, float pz, out bool ok)
    {
        float ex = *(float*)(chr + CharPosX);
        float ey = *(float*)(chr + CharPosX + 4);
        float ez = *(float*)(chr + CharPosX + 8);
        return GeometryAt(ex, ey, ez, px, pz, out ok);
    }

    /// <summary>
    /// Returns horizontal distance and compass direction from the player plus the position itself;
    /// height is ignored. Example: a point 3 units along x and 4 along z from the player is 5 units
    /// away at any height. Any non-finite coordinate returns ok false and callers skip the point.
    /// </summary>
    private (float Distance, string Direction, float X, float Y, float Z) GeometryAt(
        float ex, float ey, float ez, float px, float pz, out bool ok)
    {
        if (!float.IsFinite(ex) || !float.IsFinite(ey) || !float.IsFinite(ez))
        {
            ok = false;
            return (0, "", 0, 0, 0);
        }
        float dx = ex - px;
        float dz = ez - pz;
        ok = true;
        return (MathF.Sqrt(dx * dx + dz * dz), Compass(dx, dz), ex, ey, ez);
    }

    // Remove targets which the current route network cannot reach. Targets
    // tried least recently, in the preferred category and nearest come first;
    // work stops at the preparation deadline and continues on later frames.
    private bool FilterUnreachable(NavEntry[][] cats, float px, float py, float pz,
        Func<bool> canContinue)
    {
        FieldNavigator? navigator = FieldNavigator.Instance;
        // The navigator gets its own time limit, Item2, and the traversal links before any query.
        navigator?.PrepareCatalogReachability(px, py, pz, canContinue,
            _preparationBudget.Get(_catalogHasDestination).Item2, _traversalLinks);
        // queryBudget is the number of reachability queries allowed this pass. A decrease marks a
        // target as attempted.
        int queryBudget = navigator?.UsesSharedReachability == true ? 128 : 2;
        bool pending = false;
        int priority = PreparationCategory;
        var targets = new List<(int Category, NavEntry Entry)>();
        for (int category = 0; category < cats.Length; category++)
        {
            foreach (var entry in cats[category]) { targets.Add((category, entry)); }
        }
        // Order: least recently attempted first (never attempted counts as 0), then the viewed
        // category, then nearest. Example: an NPC stamped 5 sorts after a never-tried door even
        // when the NPC is closer.
        targets.Sort((a, b) =>
        {
            int history = _reachAttempts.GetValueOrDefault(Target(a.Entry))
                .CompareTo(_reachAttempts.GetValueOrDefault(Target(b.Entry)));
            if (history != 0) { return history; }
            int fresh = (a.Category == priority ? 0 : 1).CompareTo(b.Category == priority ? 0 : 1);
            return fresh == 0 ? a.Entry.Dist.CompareTo(b.Entry.Dist) : fresh;
        });
        var output = new List<NavEntry>[cats.Length];
        for (int i = 0; i < output.Length; i++) { output[i] = new(); }
        foreach ((int category, var entry) in targets)
        {
            NavEntry item = entry;
            // Past the deadline the budget drops to zero, so later targets start no new queries
            // this pass.
            if (!canContinue()) { queryBudget = 0; }
            NavigationTarget target = Target(item);
            int before = queryBudget;
            // Objectives with a direct walkway route count as reachable without spending a query.
            bool? reachable = category == ObjectiveCategory && navigator is not null
                && navigator.HasPhysicalWalkwayRoute(new Vector3(px, py, pz), target)
                ? true : navigator?.GetReachability(px, py, pz, target, ref queryBudget);
            // A link route is tried only when the direct answer is not a definite yes.
            if (!reachable.GetValueOrDefault() && navigator is not null && _traversalLinks.Count > 0)
            {
                // Try a route through a traversal link (ladder, lift, beam).
                bool? viaLink = navigator.GetTraversalReachability(
                    new Vector3(px, py, pz), target, _traversalLinks, ref queryBudget,
                    canContinue, out TraversalLink? link);
                // The link result replaces the direct one when the link succeeds or the direct
                // answer was a definite no; a direct unknown with a failed link stays unknown.
                if (viaLink == true || reachable == false)
                {
                    reachable = viaLink;
                }
                // A staged entry is spoken as its own name, a comma, and the link's name.
                if (reachable == true && link is { } stage)
                {
                    // Name the link the route starts with.
                    item = item with { Stage = stage, Name = item.Name + ", " + stage.Name };
                }
            }
            if (reachable is not null)
            {
                // Both collections are emptied once they reach SaneCountCap entries.
                if (_reachObserved.Count >= SaneCountCap) { _reachObserved.Clear(); }
                _reachObserved.Add(target);
            }
            // Only targets that actually spent a query are stamped, moving them behind untried
            // targets on the next pass.
            if (queryBudget < before)
            {
                if (_reachAttempts.Count >= SaneCountCap) { _reachAttempts.Clear(); }
                _reachAttempts[target] = ++_reachAttempt;
            }
            if (Logger.IsDebugEnabled && category == ObjectiveCategory)
            {
                string bindingKey = item.LocatorName ?? item.Name;
                if (!_objectiveReachability.TryGetValue(bindingKey, out bool? previous) || previous != reachable)
                {
                    _objectiveReachability[bindingKey] = reachable;
                    Logger.Debug(Tag, $"objective reachability={reachable?.ToString() ?? "pending"}, " +
                        $"locator={bindingKey}, " +
                        $"target=({item.X:F2},{item.Y:F2},{item.Z:F2}), player=({px:F2},{py:F2},{pz:F2}), " +
                        $"nextAction={item.Stage?.Locator ?? "walk"}, topology={FieldNavigationTopology.Epoch}");
                }
            }
            if (reachable is null) { pending = true; }
            if (reachable == true)
            {
                // A staged entry's distance and direction point to the link's entry, where
                // navigation will start.
                Vector3 position = item.Stage?.Entry.Position ?? new Vector3(item.X, item.Y, item.Z);
                var (distance, direction, _, _, _) = GeometryAt(
                    position.X, position.Y, position.Z, px, pz, out _);
                output[category].Add(item with { Dist = distance, Dir = direction });
            }
            else if (reachable is null && category == ObjectiveCategory && CurrentMap.Id == 20905)
            {
                // Listed while its route is still being prepared.
                output[category].Add(item with { PendingRoute = true });
            }
        }
        // Unreachable entries are gone; each category is re-sorted because distances were
        // recalculated.
        for (int category = 0; category < cats.Length; category++)
        {
            cats[category] = SortTrim(output[category]);
        }
        // True when at least one target still has no answer.
        return pending;
    }

    /// <summary>
    /// List.Sort is not stable, so entries at equal distance may swap between snapshots; selection
    /// survives because it is tracked by identity.
    /// </summary>
    private static NavEntry[] SortTrim(List<NavEntry> list)
    {
        // Nearest first.
        list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        return list.ToArray();
    }

    // Names from the character model string. Only found names are cached per
    // model, so missing text is retried while text capture fills in.
    private string ResolveName(nuint chr, int category)
    {
        // Category 2 selects enemy wording and the enemy lookup; any other value the NPC path.
        string fallback = ModText.Get(category == 2 ? "NavEnemy" : "NavNpc");
        // An empty model string gives the generic word without touching the cache.
        string model = SafeMemory.ReadStdString((nint)chr + CharModelId);
        if (string.IsNullOrEmpty(model)) { return fallback; }
        // This cache is shared with NPC row keys.
        if (_nameCache.TryGetValue(model, out string? cached)) { return cached; }
        string resolved = category == 2 ? ResolveEnemyName(model) : ResolveNpcName(model);
        // Empty results are not cached, so the lookup is retried on the next capture.
        if (string.IsNullOrEmpty(resolved)) { return fallback; }
        _nameCache[model] = resolved;
        return resolved;
    }

    // Direct model lookup, then the model name table, then the status data's
    // name key.
    private static string ResolveNpcName(string modelId)
    {
        // Tried in order: the model id as a text key, the model table's key, then the status
        // data's key.
        string? direct = TextCapture.Instance?.LookupText("char_name", modelId);
        if (IsRealName(direct)) { return direct!; }
        if (ModelNameTable.Entries.TryGetValue(modelId, out string? key))
        {
            string? mapped = TextCapture.Instance?.LookupText("char_name", key);
            if (IsRealName(mapped)) { return mapped!; }
        }
        // Status table text is returned even when empty, and ResolveName then uses the generic
        // word.
        string? statusKey = DigimonStatusData.NameKeyForModel(modelId);
        if (statusKey != null)
        {
            return MenuText.Table("char_name", statusKey);
        }
        return "";
    }

    /// <summary>
    /// Tries models beginning with char_ directly, then the first chr token through the
    /// model-to-key table; returns empty when neither yields real text.
    /// </summary>
    private static string ResolveEnemyName(string model)
    {
        if (model.StartsWith("char_"))
        {
            string? translated = TextCapture.Instance?.LookupText("char_name", model);
            if (IsRealName(translated)) { return translated!; }
        }
        string? id = ExtractChrToken(model);
        if (id != null && ChrToCharKey.Entries.TryGetValue(id, out string? key))
        {
            string? translated = TextCapture.Instance?.LookupText("char_name", key);
            if (IsRealName(translated)) { return translated!; }
        }
        return "";
    }

    // "No Text" is the game's placeholder for a missing row.
    private static bool IsRealName(string? s) => !string.IsNullOrWhiteSpace(s) && s != "No Text";

    // chrNNNNN... -> chr + digits
    private static string? ExtractChrToken(string s)
    {
        // Tries each occurrence of chr in turn and returns the first followed by digits. Example:
        // chrx_chr7 skips the first chr, which has no digits, and returns chr7.
        for (int i = s.IndexOf("chr", StringComparison.Ordinal);
             i >= 0;
             i = s.IndexOf("chr", i + 1, StringComparison.Ordinal))
        {
            int j = i + 3;
            int start = j;
            for (; j < s.Length && char.IsDigit(s[j]); j++) { }
            if (j > start) { return "chr" + s.Substring(start, j - start); }
        }
        return null;
    }

    /// <summary>
    /// Passes only the x and z offsets, so height plays no part in direction.
    /// </summary>
    private static string Compass(float dx, float dz) => Core.Compass.Direction(dx, dz);

    /// <summary>
    /// Builds the navigator's target from position, range, character, examination and transition;
    /// name, distance, direction, locator and stage are left out, so they never affect the attempt
    /// history or observation set keyed by target.
    /// </summary>
    private static NavigationTarget Target(NavEntry e) =>
        new(new Vector3(e.X, e.Y, e.Z), e.Range, e.Character, e.Examination, e.Transition);
}
