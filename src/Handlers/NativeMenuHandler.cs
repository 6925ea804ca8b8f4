/*
 * Hooks three virtual slots of one native menu class (initialize, update and destructor) and turns
 * what each update reads from the menu into speech once per frame. Initialize gives each menu
 * pointer a fresh lifetime number, Update captures a Reading and publishes it as the latest
 * Snapshot, and Destroy forgets the pointer before the native object is freed. OnFrame compares
 * that Snapshot with the last one it spoke to decide which of header, subheader, setting,
 * introduction and item to say, and whether each interrupts or queues. Retired pointers are queued
 * by the hooks and purged from announcement records on the frame side. Subclasses supply the class
 * name and Capture, and may observe or close screens.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Method hooks for commonly instantiated native menus. Native lifecycle,
/// not the frame pump, is the lower bound for menu-only work. A retired native
/// update can overlap an open on another thread, so each capture also proves
/// the current open instance does not identify as stopping.
/// </summary>
internal abstract class NativeMenuHandler : IFrameHandler
{
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Clearing _spoken makes the next frame treat context, section and selection as changed, so
    /// they are spoken again; the header stays silent if its announcement record already marked it
    /// spoken.
    /// </summary>
    public void RequestReannounce() => _spoken = null;

    /// <summary>
    /// Update only reads pointers present here. Because each Initialize takes a new number, a
    /// reused address gets a new lifetime and therefore new announcement keys.
    /// </summary>
    private readonly ConcurrentDictionary<nint, long> _lifetimes = new();
    private readonly ConcurrentDictionary<(nint Owner, string Screen), ScreenState> _screens = new();
    /// <summary>
    /// Only OnFrame touches this plain dictionary, so the hooks hand removals over through _retired
    /// instead of editing it.
    /// </summary>
    private readonly Dictionary<(nint Owner, long Lifetime, string Screen), Announcement> _announcements = [];
    private readonly ConcurrentQueue<nint> _retired = [];
    private IHook<InitDelegate> _init = null!;
    private IHook<UpdateDelegate> _update = null!;
    private IHook<DestroyDelegate> _destroy = null!;
    private long _nextLifetime;
    private nuint _vtable;
    private bool _installed;
    private Snapshot? _snapshot;
    private Snapshot? _spoken;
    /// <summary>
    /// Token passed with every utterance. An interrupt or StopSpeech replaces it, so later queued
    /// speech is grouped under the new token.
    /// </summary>
    private object _speechOwner = new();
    /// <summary>
    /// Set after a header, introduction or subheader is spoken, so the item that follows queues
    /// behind it instead of cutting it off.
    /// </summary>
    private bool _queueNextItem;
    protected readonly NativeMenuMemory Memory;

    protected NativeMenuHandler()
    {
        Memory = new NativeMenuMemory(GetType().Name, false);
    }

    protected abstract string ClassName { get; }
    protected abstract Reading? Capture(nint menu);
    protected virtual bool ResolveContent(IReloadedHooks hooks, GameClass cls) => true;
    protected virtual void OnInitialize(nint menu) { }
    protected virtual void OnDestroy(nint menu) { }
    protected virtual void OnFocusLost() { }
    protected virtual void ObserveScreens(nint menu) { }

    public bool Install(IReloadedHooks hooks)
    {
        try
        {
            var cls = Resolver.Class(Resolver.Ui(ClassName));
            if (cls is null) return false;
            // Slot 2 is hooked as initialize, slot 17 as update and slot 0 as the destructor; a
            // zero target for any of them disables the handler.
            var initTarget = Resolver.HookTarget(cls.Virtual(2));
            var updateTarget = Resolver.HookTarget(cls.Virtual(17));
            var destroyTarget = Resolver.HookTarget(cls.Virtual(0));
            if (initTarget == 0 || updateTarget == 0 || destroyTarget == 0 || !ResolveContent(hooks, cls))
            {
                // The hook fields are still null here, and Dispose only calls them through
                // null-conditional access.
                Dispose();
                Logger.Log(ClassName, "disabled: lifecycle or content anchor missing");
                return false;
            }
            _vtable = cls.Vftable;
            _init = hooks.CreateHook<InitDelegate>(Initialize, (long)initTarget);
            _update = hooks.CreateHook<UpdateDelegate>(Update, (long)updateTarget);
            _destroy = hooks.CreateHook<DestroyDelegate>(Destroy, (long)destroyTarget);
            // The destructor hook is enabled before initialize, so any lifetime that Initialize
            // records can already be removed by Destroy.
            _destroy.Activate();
            _destroy.Enable();
            _init.Activate();
            _init.Enable();
            _update.Activate();
            _update.Enable();
            // Set after all hooks are enabled; Update returns early until then and again after
            // Dispose.
            _installed = true;
            Logger.Debug(ClassName, "bound RTTI Initialize, Update, and scalar deleting destructor");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log(ClassName, $"installation failed: {ex.Message}");
            Dispose();
            return false;
        }
    }

    private void Initialize(nint menu)
    {
        // The native initialize runs first so the object is complete before its state is reset
        // here.
        _init.OriginalFunction(menu);
        try
        {
            // Overwrites any existing entry, so an open whose destructor was never seen still
            // starts a new lifetime.
            _lifetimes[menu] = Interlocked.Increment(ref _nextLifetime);
            // An explicit menu-open never trusts an update which belonged
            // to a prior native instance, even if the destructor was absent.
            Retire(menu);
            Memory.ResetDiagnostics();
            OnInitialize(menu);
            // Drops a snapshot from the previous instance at this address, so OnFrame cannot speak
            // it for the new one.
            if (Volatile.Read(ref _snapshot)?.Owner == menu) Volatile.Write(ref _snapshot, null);
        }
        catch (Exception ex) { Memory.Fail($"Initialize: {ex.Message}"); }
    }

    private void Update(nint menu, float seconds)
    {
        // The native update always runs, even when the handler is uninstalled or capture throws.
        _update.OriginalFunction(menu, seconds);
        if (!_installed) return;
        try
        {
            if (!_lifetimes.TryGetValue(menu, out var lifetime)) return;
            var reading = CaptureReading(menu);
            // A null reading replaces the snapshot only if this menu already owns it. OnFrame then
            // sees no reading and reports focus lost, while another menu's live snapshot is left
            // alone.
            if (reading is not null || Volatile.Read(ref _snapshot)?.Owner == menu)
                Volatile.Write(ref _snapshot, new(menu, lifetime, Stopwatch.GetTimestamp(), reading));
        }
        catch (Exception ex)
        {
            // A failed capture clears the snapshot, so the next frame reports the menu as closed.
            Volatile.Write(ref _snapshot, null);
            Memory.Fail($"Update: {ex.Message}");
        }
    }

    private nint Destroy(nint menu, uint flags)
    {
        try
        {
            // Clear before NativeMenuHolder is reset and UTF-16 buffers free.
            _lifetimes.TryRemove(menu, out _);
            Retire(menu);
            if (Volatile.Read(ref _snapshot)?.Owner == menu)
                Volatile.Write(ref _snapshot, null);
            OnDestroy(menu);
        }
        catch (Exception ex) { Memory.Fail($"Destroy: {ex.Message}"); }
        // Cleanup runs before the native destructor and even if it throws; the native result is
        // returned unchanged.
        return _destroy.OriginalFunction(menu, flags);
    }

    private void Retire(nint menu)
    {
        // Screen states are concurrent and go at once; announcement records wait for the frame
        // thread via _retired.
        foreach (var key in _screens.Keys.Where(k => k.Owner == menu).ToArray())
            _screens.TryRemove(key, out _);
        _retired.Enqueue(menu);
    }
    /// <summary>Starts one screen's fade after an explicit native close or user dismissal.</summary>
    protected void CloseScreen(nint menu, string screen)
    {
        // Opening only advances on the transition to closed. Example: Opening 0, close gives 1;
        // the next capture stamps 1, which no longer matches the announcement record's 0, so a new
        // record is made and its header is spoken again.
        if (_screens.TryGetValue((menu, screen), out var state) && !state.Closed)
        {
            state.Closed = true;
            state.Opening++;
        }
    }

    protected void CloseScreens(nint menu)
    {
        foreach (var screen in _screens.Keys.Where(k => k.Owner == menu).ToArray())
            CloseScreen(menu, screen.Screen);
    }

    private Reading? CaptureReading(nint menu)
    {
        // The read scope is disposed on every return path.
        using var read = Memory.BeginReadScope();
        Memory.BeginCapture();
        // Update pointer owners are spinlock-mutated. Capture the immutable
        // content tree only, never a changeable root or active-front slot.
        // A native exiting block can still be retained after At becomes false,
        // so never enter User Menu, DS_Menu, or a scroller cursor.
        if (!Memory.Read(menu, 0, out nuint vtable, "menu.vtable")) return null;
        // A different vtable means the object at this address is no longer the hooked class, so
        // nothing is read from it.
        if (vtable != _vtable)
        {
            Memory.Fail("menu.vtableMismatch");
            return null;
        }
        // DS_Menu's destructor is not reached by garbage collection. A retired
        // update must never read the recycled allocation behind the stale guard.
        if (!Memory.Read(menu, 12, out int stopped, "menu.stopped")) return null;
        // A nonzero value at offset 12 closes every screen of this menu and publishes no reading.
        if (stopped != 0)
        {
            CloseScreens(menu);
            return null;
        }
        // Runs before Capture so a subclass can close screens before the current one is stamped.
        ObserveScreens(menu);
        var reading = Capture(menu);
        if (reading is null) return null;
        // Freeze the index only after every member reread. One retired open's
        // fading holder may vanish while another native instance remains live.
        var screenKey = (menu, reading.Screen);
        var screen = _screens.GetOrAdd(screenKey, _ => new ScreenState());
        // Capturing a screen again marks it open, keeping the Opening counter it reached.
        screen.Closed = false;
        return reading with { Opening = screen.Opening };
    }

    public virtual void OnFrame()
    {
        // Removes announcement records of every pointer retired since the last frame.
        while (_retired.TryDequeue(out var owner))
            foreach (var key in _announcements.Keys.Where(k => k.Owner == owner).ToArray())
                _announcements.Remove(key);
        var snapshot = Volatile.Read(ref _snapshot);
        var r = snapshot?.Reading;
        // A snapshot older than one second counts as closed. Example: if updates stop, about one
        // second later focus is lost and all spoken state resets.
        if (!_installed || snapshot is null || r is null || Stopwatch.GetElapsedTime(snapshot.Time).TotalSeconds > 1)
        {
            if (IsOpen) OnFocusLost();
            IsOpen = false;
            _spoken = null;
            _queueNextItem = false;
            return;
        }
        var contextChanged = _spoken is null || _spoken.Owner != snapshot.Owner || _spoken.Lifetime != snapshot.Lifetime
            || _spoken.Reading?.Context != r.Context || _spoken.Reading?.Screen != r.Screen || _spoken.Reading?.Opening != r.Opening
            || _spoken.Reading?.IntroductionKey != r.IntroductionKey;
        var sectionChanged = contextChanged || _spoken?.Reading?.Section != r.Section;
        // A setting change only counts inside the same context; a context change speaks the header
        // instead.
        var settingChanged = !contextChanged && _spoken?.Reading?.Setting != r.Setting;
        var selectionChanged = sectionChanged || settingChanged || _spoken?.Reading?.Selection != r.Selection || _spoken?.Reading?.Item != r.Item;
        IsOpen = true;
        // Only a context change clears it, so a queue flag left over from an earlier frame can
        // still make the next item queue.
        if (contextChanged) _queueNextItem = false;

        var announcementKey = (snapshot.Owner, snapshot.Lifetime, r.Screen);
        // A missing record or a changed Opening starts a fresh record, so the header and the keyed
        // introduction are spoken again.
        if (!_announcements.TryGetValue(announcementKey, out var announcement) || announcement.Opening != r.Opening)
            _announcements[announcementKey] = announcement = new() { Opening = r.Opening };
        var header = announcement.HeaderSpoken ? "" : r.Header;
        // An empty IntroductionKey repeats the introduction on every context change; a non-empty
        // key is spoken once per announcement record.
        var automatic = r.AutomaticMessage is null && contextChanged
            && !string.IsNullOrWhiteSpace(r.Introduction)
            && (r.IntroductionKey.Length == 0 || announcement.IntroductionKey != r.IntroductionKey);
        var introductionBeforeSection = automatic && r.IntroductionBeforeSection;
        // Blank parts are dropped by Join. Example: header "Options", changed subheader "Audio"
        // and an unchanged setting give "Options, Audio". An AutomaticMessage suppresses all
        // three.
        var scoped = r.AutomaticMessage is null ? Join(header, sectionChanged && !introductionBeforeSection ? r.Subheader : "", settingChanged ? r.Setting : "") : "";
        if (!string.IsNullOrWhiteSpace(scoped))
        {
            Announce(scoped, interrupt: true);
            if (!string.IsNullOrWhiteSpace(header)) announcement.HeaderSpoken = true;
            _queueNextItem = true;
        }
        if (automatic)
        {
            Announce(r.Introduction, interrupt: !_queueNextItem);
            announcement.IntroductionKey = r.IntroductionKey;
            _queueNextItem = true;
        }
        if (introductionBeforeSection && sectionChanged && !string.IsNullOrWhiteSpace(r.Subheader))
        {
            Announce(r.Subheader, interrupt: false);
            _queueNextItem = true;
        }
        // When section, setting and selection are unchanged, the Adjustment text replaces the
        // item; it is only spoken if the Item text also changed.
        var adjustment = !sectionChanged && !settingChanged && _spoken?.Reading?.Selection == r.Selection && r.Adjustment.Length > 0;
        var text = r.AutomaticMessage ?? (adjustment ? r.Adjustment : r.Item);
        if (selectionChanged && !string.IsNullOrWhiteSpace(text))
        {
            // The item interrupts only when nothing is queued ahead of it, the reading does not
            // ask to queue, and it is not an AutomaticMessage.
            Announce(text, interrupt: !_queueNextItem && !r.QueueItem && r.AutomaticMessage is null);
            _queueNextItem = false;
        }
        _spoken = snapshot;
    }

    private void Announce(string text, bool interrupt)
    {
        // Queued text keeps the current token; an interrupt starts a new one.
        if (interrupt) Volatile.Write(ref _speechOwner, new());
        SpeechManager.Instance?.Speak(text, interrupt: interrupt, owner: Volatile.Read(ref _speechOwner));
        Logger.Debug(ClassName, $"[{(interrupt ? "INT" : "QUE")}] {text}");
    }

    /// <summary>
    /// The token is swapped atomically, so the old one goes to StopMenu and later speech carries
    /// the new one.
    /// </summary>
    protected void StopSpeech() => NativeAnnouncements.StopMenu(Interlocked.Exchange(ref _speechOwner, new()));

    protected static string Join(params string[] values) =>
        string.Join(", ", values.Where(s => !string.IsNullOrWhiteSpace(s)));

    public virtual void Dispose()
    {
        // Cleared before the hooks are disabled, so an update already running stops capturing.
        _installed = false;
        Volatile.Write(ref _snapshot, null);
        _update?.Disable();
        _init?.Disable();
        _destroy?.Disable();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void InitDelegate(nint menu);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UpdateDelegate(nint menu, float seconds);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint DestroyDelegate(nint menu, uint flags);

    /// <summary>
    /// Subclasses build readings from the menu's text; Screen, Opening and the optional properties
    /// default to empty, zero or null.
    /// </summary>
    protected sealed record Reading(
        string Context, string Selection, string Header, string Item,
        string Section = "", string Subheader = "", string Setting = "")
    {
        public string Screen { get; init; } = "";
        public long Opening { get; init; }
        public string IntroductionKey { get; init; } = "";
        /// <summary>One-shot panes may have no persistent selected motif.</summary>
        public string Introduction { get; init; } = "";
        public bool IntroductionBeforeSection { get; init; }
        public string Adjustment { get; init; } = "";
        public bool QueueItem { get; init; }
        public string? AutomaticMessage { get; init; }
    }

    /// <summary>
    /// Time is a Stopwatch timestamp that OnFrame ages against its one-second limit.
    /// </summary>
    private sealed record Snapshot(nint Owner, long Lifetime, long Time, Reading? Reading);

    private sealed class ScreenState
    {
        /// <summary>Distinguishes New Game's per-profile holders across fades.</summary>
        public long Opening;
        /// <summary>Capture the explicit close even if its holder completes and disappears within one frame.</summary>
        public bool Closed;
    }
    private sealed class Announcement
    {
        public long Opening;
        public bool HeaderSpoken;
        public string? IntroductionKey;
    }
}
