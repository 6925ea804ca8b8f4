using System.Text;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Data;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Speaks the selected target when cursoring around the battle target picker
/// (item / skill / wheel Attack submenu).
///
/// Announcement shape depends on which side the target belongs to:
///   * Enemy   → "Target, &lt;name&gt;, [level], HP percent [, weak/resist [N%]], [type]"
///   * Ally    → "Target, ally &lt;name&gt;, [level], HP X of Y, SP X of Y, [type]"
/// Optional "&lt;N&gt; of &lt;M&gt;" side-position suffix on both.
///
/// Effectiveness marker ("weak" / "resist") appears ONLY on enemy entries.
///
/// Side IDs:
///   0x01 = Ally Party (deployed)
///   0x02 = Enemy
///   0x03 = Guest Ally
///
/// Address chain:
///   scene = *scenePtr
///   f240 = *(scene+240)
///   f8   = *(scene+248)
///   if ((*(f240+56)->+64) != 6) hide
///   bctx = *(f8-216+1056)
///   ts   = bctx + 126080
///     ts[1632] = focus_idx
///     ts[1384 + slot*8] = pool[0..30]
///     ts[1664] / ts[1672] = enemy / ally cursor mirrors
/// </summary>
internal sealed class BattleTargetHandler : IFrameHandler, IDisposable
{
    private const string HandlerName = "BattleTarget";

    // =====================================================================
    // Sibling handlers — the wheel's target-focus, skill picker target,
    // and item picker target all get announcements.
    // =====================================================================
    private readonly BattleSkillHandler _skill;
    private readonly BattleCommandHandler _wheel;
    private readonly BattleItemHandler _item;

    // ---------------------------------------------------------------------
    // Signatures
    // ---------------------------------------------------------------------
    private const string SIG_SCENE_GETTER =
        "48 8B 05 ?? ?? ?? ?? C3 CC CC CC CC CC CC CC CC 48 8D 81 28 FF FF FF C3";
    private const string SIG_AOE_SETUP =
        "4D 85 C0 0F 84 59 01 00 00 53 55 56 57 41 56 41 57 " +
        "48 81 EC 58 05 00 00 48 8B 05 59 A6 16 01 48 33 C4 48 89 84 24 40 05 00 00 49 8B E9 " +
        "4D 8B F0 44 8B FA 48 8B F1";

    // .udata effectiveness widget — two hooks:
    //   * Entry hook on the .udata widget mount (FUN_148649f70).
    //   * Renderer hook on FUN_148654c30.
    private const string SIG_UDATA_RENDER_ENTRY =
        "48 89 5C 24 18 55 56 57 48 83 EC 20 80 B9 C5 01 00 00 01";
    private const string SIG_UDATA_RENDERER =
        "40 53 57 48 83 EC 28 " +
        "48 89 CB 88 91 D6 01 00 00 48 8B 49 30 0F B6 FA";

    // Picker tick — address is located and logged.
    private const string SIG_PICKER_TICK =
        "40 53 56 57 48 83 EC 30 48 8D 99 D0 0F 00 00 48 8B F1 48 8D 7B 60";

    // Hook handles
    private IHook<AoeSetupDelegate> _aoeHook;
    private IHook<UdataRenderEntryDelegate> _udataRenderEntryHook;
    private IHook<UdataRendererDelegate> _udataRendererHook;

    // The picker pointer is derived from either .udata hook (widget+0x48 - 0x10)
    // and validated against the first widget's backlink on every read.
    private nint _pickerTickAddr = nint.Zero;
    private volatile nint _cachedPicker = nint.Zero;
    private bool _wasInBattle;

    // get-status at FUN_140ac9940 — used to read HP/SP/level for units.
    private const string SIG_GET_STATUS =
        "40 53 48 83 EC 20 33 DB 83 FA 15 0F 87 ?? ?? 00 00 " +
        "48 63 C2 4C 8D 05 ?? ?? ?? FF";
    private GetStatusDelegate _getStatus;
    private const int STATUS_LEVEL  = 0;
    private const int STATUS_HP_CUR = 1;
    private const int STATUS_HP_MAX = 2;
    private const int STATUS_SP_CUR = 3;
    private const int STATUS_SP_MAX = 4;
    private const int STATUS_STRUCT_OFFSET = 224;

    // Status struct sits at entity + StatusStructOffset; pass that pointer
    // together with one of the Stat* type constants.
    public const int StatLevel        = 0;
    public const int StatHpCur        = 1;
    public const int StatHpMax        = 2;
    public const int StatSpCur        = 3;
    public const int StatSpMax        = 4;
    public const int StatusStructOffset = 224;

    // =====================================================================
    // Battle memory layout
    // =====================================================================
    /// Pointer to the global scene struct (RIP-relative in getter).
    private nint _globalScenePtr;

    // ts (battle target state) byte offsets — slot scheme, focus index, side
    // mirrors.
    private const int TS_OFF_POOL_BASE     = 1384;   // 0x568, 31 × 8 bytes
    private const int TS_OFF_INDEX         = 1632;   // 0x660, focus index
    private const int TS_OFF_CURSOR_ENEMY  = 1664;   // enemy mirror
    private const int TS_OFF_CURSOR_ALLY   = 1672;   // ally mirror

    private const int POOL_SLOTS           = 31;

    // Chain: scene[+248] → substruct[+(-216)] → bctx[+1056] → ts at +126080.
    private const int SCENE_OFF_F8         = 248;
    private const int SUBSTRUCT_OFFSET     = -216;
    private const int SUBSTRUCT_OFF_BCTX   = 1056;
    private const int BATTLE_CTX_OFF_TS    = 126080;

    // Entity offsets
    private const int ENTITY_OFF_DIGIMON_ID = 224;
    private const int ENTITY_OFF_SIDE       = 236;

    // Side IDs: 1 = ally party, 2 = enemy, 3 = guest ally.
    private const int SIDE_ALLY_PARTY = 1;
    private const int SIDE_ENEMY      = 2;
    private const int SIDE_GUEST_ALLY = 3;

    // ---------------------------------------------------------------------
    // State
    // ---------------------------------------------------------------------
    private int _lastIdx = -1;
    private nint _lastEntity = nint.Zero;
    private string _lastAoeName;
    private string _lastEffText = "";

    /// <summary>Latest observed damage multiplier. -1 = not known; reset when
    /// the target gate closes and when the focus moves to another entity.</summary>
    public static volatile int LatestMultiplier = -1;

    /// <summary>Per-widget multiplier cache, keyed by .udata widget pointer.
    /// Filled from the render-entry hook and looked up by the cursor's widget
    /// when an enemy is announced.</summary>
    private readonly System.Collections.Generic.Dictionary<nint, int> _multByWidget
        = new System.Collections.Generic.Dictionary<nint, int>();

    /// <summary>True while a target picker (skill state 8, item state 7, or
    /// the wheel Attack submenu) is open. Updated each frame.</summary>
    private bool _wasTargetOpen;

    private bool _wasWheelInSubmenu;
    private bool _wasSkillPickerShown;
    private bool _wasItemPickerShown;

    /// <summary>Cross-handler accessor — true while any target picker
    /// (skill / item / wheel Attack submenu) is open.</summary>
    public static volatile bool IsAnyTargetPickerOpen;

    /// <summary>Set by the .udata render-entry hook. Cleared on gate open and
    /// whenever the focused entity changes; the announce waits for it.</summary>
    public static volatile bool _renderEventFiredSinceTransition;

    /// <summary>Set when a focus change is observed and we still need to
    /// announce once a render event has fired. Cleared after the speak.</summary>
    private bool _announcePending;

    private long _renderEntryFireCount;   //  .udata-entry hook fire count
    private long _rendererFireCount;      //  .udata renderer fire count
    private long _rendererFireLastLog;

    /// <summary>One-shot re-announce flag, set by RequestReannounce.</summary>
    private bool _forceReannounceFromMenuClose;

    // =====================================================================
    // Construction + hook wiring
    // =====================================================================

    public static BattleTargetHandler Initialize(BattleSkillHandler skill,
        BattleCommandHandler wheel, BattleItemHandler item,
        IReloadedHooks hooks)
    {
        if (skill == null) return null;
        var h = new BattleTargetHandler(skill, wheel, item);
        return h.InstallHooks(hooks) ? h : null;
    }

    private BattleTargetHandler(BattleSkillHandler skill,
        BattleCommandHandler wheel, BattleItemHandler item)
    {
        _skill = skill;
        _wheel = wheel;
        _item = item;
    }

    private bool InstallHooks(IReloadedHooks hooks)
    {
        // 1) scene getter → read its RIP-relative global
        nuint getterAddr = SigScanHelper.FindPattern("BattleTarget_sceneGetter", SIG_SCENE_GETTER);
        if ((nint)getterAddr == nint.Zero)
        {
            Logger.Log(HandlerName, "FAILED: scene-getter signature not found");
            return false;
        }
        int disp = Marshal.ReadInt32((nint)getterAddr, 3);
        // The getter begins with a RIP-relative mov (48 8B 05 disp32), so the 32-bit displacement
        // sits at byte 3 and is relative to the end of that 7-byte instruction. Example: getter at
        // 0x1000 with disp 0x20 gives 0x1000 + 7 + 0x20 = 0x1027.
        _globalScenePtr = (nint)getterAddr + 7 + disp;
        Logger.Log(HandlerName, $"Scene global at 0x{(long)_globalScenePtr:X16} (getter at 0x{(long)(nint)getterAddr:X16})");

        // 2) AoE-setup hook (FUN_1409f7040)
        nuint aoeAddr = SigScanHelper.FindPattern("BattleTarget_aoeSetup", SIG_AOE_SETUP);
        if ((nint)aoeAddr == nint.Zero)
        {
            Logger.Log(HandlerName, "WARNING: AoE-setup signature not found");
        }
        else
        {
            _aoeHook = hooks.CreateHook<AoeSetupDelegate>(AoeSetupDetour, (long)aoeAddr);
            _aoeHook.Activate();
            _aoeHook.Enable();
            Logger.Log(HandlerName, $"AoE-setup hook at 0x{(nint)aoeAddr:X16} (FUN_1409f7040)");
        }

        // 3) get-status for HP/SP/level reads
        nuint getStatusAddr = SigScanHelper.FindPattern("BattleTarget_getStatus", SIG_GET_STATUS);
        if ((nint)getStatusAddr == nint.Zero)
        {
            Logger.Log(HandlerName, "WARNING: get-status signature not found — HP/level will be omitted");
        }
        else
        {
            _getStatus = Marshal.GetDelegateForFunctionPointer<GetStatusDelegate>((nint)getStatusAddr);
            Logger.Log(HandlerName, $"GetStatus at 0x{(nint)getStatusAddr:X16} (FUN_140ac9940)");
        }

        // 4) picker tick (FUN_1405dd580) — address recorded only.
        nuint pickerAddr = SigScanHelper.FindPattern("BattleTarget_pickerTick", SIG_PICKER_TICK);
        if ((nint)pickerAddr == nint.Zero)
        {
            Logger.Log(HandlerName, "WARNING: picker-tick signature not found — effectiveness will be omitted");
        }
        else
        {
            _pickerTickAddr = (nint)pickerAddr;
            Logger.Log(HandlerName, $"Picker tick at 0x{(nint)pickerAddr:X16} (FUN_1405dd580)");
        }

        // 5) .udata render-entry and renderer hooks
        nuint entryAddr = SigScanHelper.FindPattern("BattleTarget_udataRenderEntry", SIG_UDATA_RENDER_ENTRY);
        if ((nint)entryAddr == nint.Zero)
        {
            Logger.Log(HandlerName, "WARNING: .udata render-entry signature not found — effectiveness event missing");
        }
        else
        {
            _udataRenderEntryHook = hooks.CreateHook<UdataRenderEntryDelegate>(
                UdataRenderEntryDetour, (long)entryAddr);
            _udataRenderEntryHook.Activate();
            _udataRenderEntryHook.Enable();
            Logger.Log(HandlerName, $".udata render-entry hook at 0x{(nint)entryAddr:X16} (FUN_148649f70)");
        }

        nuint rendAddr = SigScanHelper.FindPattern("BattleTarget_udataRenderer", SIG_UDATA_RENDERER);
        if ((nint)rendAddr == nint.Zero)
        {
            Logger.Log(HandlerName, "WARNING: .udata renderer signature not found");
        }
        else
        {
            _udataRendererHook = hooks.CreateHook<UdataRendererDelegate>(
                UdataRendererDetour, (long)rendAddr);
            _udataRendererHook.Activate();
            _udataRendererHook.Enable();
            Logger.Log(HandlerName, $".udata renderer hook at 0x{(nint)rendAddr:X16} (FUN_148654c30)");
        }

        return true;
    }

    /// <summary>Detour — fires on .udata widget mount. Marks that a render
    /// event happened, caches LatestMultiplier for this widget, and updates
    /// _cachedPicker from (widget+0x48 - 0x10).
    ///
    /// Logs every 64th fire (and any visibilityByte != 0).</summary>
    private void UdataRenderEntryDetour(nint widget, byte visibilityByte)
    {
        // The original runs first, so the game's widget state is updated before it is read here
        // and the mount happens even if the code below throws.
        _udataRenderEntryHook.OriginalFunction(widget, visibilityByte);

        if (widget == nint.Zero) return;

        // Opens the announce gate in OnFrame; a focus change clears this and speech waits until
        // the next mount.
        _renderEventFiredSinceTransition = true;
        // Snapshot once, because the static can be reset from OnFrame between the check and the
        // store.
        int captured = LatestMultiplier;
        // Only positive values are cached; -1 means unknown, and 0 would never pass the 1..999
        // range check later.
        if (captured > 0)
            lock (_multByWidget) _multByWidget[widget] = captured;

        long n = Interlocked.Increment(ref _renderEntryFireCount);
        // The low six bits are zero on every 64th fire, so logging is throttled unless the widget
        // mounts visibly.
        if ((n & 0x3F) == 0 || visibilityByte != 0)
        {
            try
            {
                nint pickerDerived = Marshal.ReadIntPtr(widget, 0x048) - 0x10;
                int  mult  = Marshal.ReadInt32 (widget, 0x1CC);
                byte sel   = Marshal.ReadByte  (widget, 0x1D6);
                byte disc  = Marshal.ReadByte  (widget, 0x1D9);
                Logger.Debug(HandlerName,
                    $"render-entry #{n} widget=0x{(long)widget:X16} vis={visibilityByte} " +
                    $"picker=0x{(long)pickerDerived:X16} +0x1cc={mult} +0x1d6={sel} +0x1d9={disc} " +
                    $"capturedMult={captured}");
            }
            catch { }
        }

        // Opportunistic picker cache update.
        try
        {
            nint firstFrame = Marshal.ReadIntPtr(widget, 0x0048);
            if (firstFrame == nint.Zero) return;
            // The widget's +0x48 points 0x10 bytes into the picker; subtracting gives the picker
            // base, which ValidatePicker checks against the same backlink later.
            nint np = firstFrame - 0x10;
            if (np != _cachedPicker) _cachedPicker = np;
        }
        catch { }
    }

    /// <summary>Detour — .udata renderer (FUN_148654c30). Updates the cached
    /// picker pointer. Logs on flag != 0 and otherwise at most once per 60 fires.</summary>
    private void UdataRendererDetour(nint widget, byte flag)
    {
        _udataRendererHook.OriginalFunction(widget, flag);

        if (widget == nint.Zero) return;
        long n = Interlocked.Increment(ref _rendererFireCount);
        // Logs at most once every 60 fires while idle; a non-zero flag always logs and restarts
        // the count.
        bool loud = (flag != 0) || ((n - _rendererFireLastLog) >= 60);
        if (loud)
            _rendererFireLastLog = n;
        try
        {
            nint firstFrame = Marshal.ReadIntPtr(widget, 0x0048);
            if (firstFrame == nint.Zero) return;
            nint picker = firstFrame - 0x10;
            if (loud)
            {
                int mul  = Marshal.ReadInt32 (widget, 0x1CC);
                byte vis = Marshal.ReadByte  (widget, 0x150);
                byte sel = Marshal.ReadByte  (widget, 0x1D6);
                byte disc = Marshal.ReadByte (widget, 0x1D9);
                string tag = flag != 0 ? "**SHOW**" : "(idle)";
                Logger.Debug(HandlerName,
                    $"udata renderer #{n} {tag} widget=0x{(long)widget:X16} flag={flag} " +
                    $"picker=0x{(long)picker:X16} +0x1cc={mul} +0x150={vis} +0x1d6={sel} +0x1d9={disc}");
            }
            if (picker != _cachedPicker)
            {
                Logger.Debug(HandlerName, $"derived picker 0x{(long)picker:X16} from widget 0x{(long)widget:X16}");
                _cachedPicker = picker;
            }
        }
        catch (Exception ex)
        {
            if (loud)
                Logger.Debug(HandlerName, $"udata renderer detour error: {ex.Message}");
        }
    }

    /// <summary>Read the picker's widget pointer at +0xED0[cursor].
    /// Returns nint.Zero when picker invalid or cursor out of bounds.</summary>
    private unsafe nint GetCursorWidget(int cursor)
    {
        // Rejects cursors outside the 31-slot widget table before any pointer arithmetic.
        if (cursor < 0 || cursor >= POOL_SLOTS) return nint.Zero;
        nint p = ValidatePicker();
        if (p == nint.Zero) return nint.Zero;
        try
        {
            byte* pp = (byte*)p;
            // The widget table at picker+0xED0 uses the same slot index as the ts pool, 8 bytes
            // per entry. Example: cursor 3 reads picker+0xED0+24.
            return *(nint*)(pp + 0x0ED0 + cursor * 8);
        }
        catch { return nint.Zero; }
    }

    /// <summary>
    /// Returns the cached picker only if its first widget still points back at picker+0x10;
    /// otherwise returns zero, so a picker freed or replaced after the cache was filled is not
    /// read.
    /// </summary>
    private nint ValidatePicker()
    {
        nint p = _cachedPicker;
        if (p == nint.Zero) return nint.Zero;
        try
        {
            nint bd = Marshal.ReadIntPtr(p, 0x0ED0);
            if (bd == nint.Zero) return nint.Zero;
            nint ff = Marshal.ReadIntPtr(bd, 0x48);
            return (ff == p + 0x10) ? p : nint.Zero;
        }
        catch { return nint.Zero; }
    }

    /// <summary>Walk the chain from static scene pointer to the target state struct.
    ///   *scenePtr (sceneObj)
    ///   → sceneObj[+240] (f240 container)
    ///   → f240[+56]      (binding)
    ///   → binding[+64] == 6  (target binding)
    ///   → sceneObj[+248] (f8 substruct)
    ///   → f8[-216+1056]  (battle_ctx_ptr)
    ///   → batCtx[+126080] (ts)
    /// </summary>
    private unsafe nint ComputeTargetState()
    {
        if (_globalScenePtr == nint.Zero) return nint.Zero;
        try
        {
            nint sceneObj = *(nint*)_globalScenePtr;
            if (sceneObj == nint.Zero) return nint.Zero;

            nint f240 = *(nint*)(sceneObj + 240);
            if (f240 == nint.Zero) return nint.Zero;

            nint binding = *(nint*)(f240 + 56);
            if (binding == nint.Zero) return nint.Zero;

            // Only valid if bindingID at +64 == 6 (target).
            int bindingID = *(int*)(binding + 64);
            // Any other binding value means the scene is not in target selection, so every caller
            // treats that as "not in battle".
            if (bindingID != 6) return nint.Zero;

            nint cs = *(nint*)(sceneObj + SCENE_OFF_F8);
            if (cs == nint.Zero) return nint.Zero;
            // Both offsets are applied to the same base, so the read lands at cs + 840 (-216 +
            // 1056).
            nint bctx = *(nint*)(cs + SUBSTRUCT_OFFSET + SUBSTRUCT_OFF_BCTX);
            if (bctx == nint.Zero) return nint.Zero;

            return bctx + BATTLE_CTX_OFF_TS;
        }
        catch
        {
            return nint.Zero;
        }
    }

    /// <summary>Public accessor for the current battle_target_state pointer. Returns nint.Zero
    /// when not currently in target mode.</summary>
    public nint GetTargetStateOrZero()
    {
        return ComputeTargetState();
    }

    /// <summary>Public hook for other handlers to force a fresh speak on the
    /// next OnFrame tick.</summary>
    public void RequestReannounce()
    {
        _forceReannounceFromMenuClose = true;
    }

    /// <summary>Read a single value (level / HP / SP) from a status struct.
    /// Call with one of the Stat* type constants. Returns 0 when get-status
    /// is unavailable or the call fails.
    /// </summary>
    public ulong GetStat(nint statusPtr, int statType)
    {
        // Returns 0 both when the function was not found and on failure, so callers cannot tell a
        // real 0 from "unavailable".
        try { return _getStatus != null ? _getStatus(statusPtr, statType) : 0; }
        catch { return 0; }
    }

    // ---------------------------------------------------------------------
    // Core per-frame polling. Returns silently when no target picker is open,
    // when not in battle, or when no focused entity can be resolved.
    // ---------------------------------------------------------------------
    public unsafe void OnFrame()
    {
        // === Screen-state tracking ====================================================
        // The announce only fires while a target picker is open:
        //   * skill-target picker (BattleSkillHandler)
        //   * item-target picker (BattleItemHandler)
        //   * the wheel's Attack submenu, unless the effective press was a
        //     direction (0..4) or an action was already announced this cycle.
        bool wheelAttackSubmenu = (_wheel != null && _wheel.IsPostConfirm);
        bool skillPickerShown   = _skill.IsScreenActive   && _skill.IsTargetScreenOpen;
        bool itemPickerShown    = (_item != null)      && _item.IsTargetScreenOpen;

        int  ePB                 = _wheel?.EffectivePressedThisCycle ?? -1;
        // A wheel press of 0..4 suppresses the Attack submenu gate, and so does an action already
        // spoken this cycle.
        bool epbIsStateFourDir   = (ePB >= 0 && ePB <= 4);
        bool actionAnnounced     = BattleTurnHandler.ActionAnnouncedThisWheelCycle;

        bool newWheelAttackPicker =
            wheelAttackSubmenu &&
            !epbIsStateFourDir &&
            !actionAnnounced;

        bool wheelExitedSubmenu    = !wheelAttackSubmenu && _wasWheelInSubmenu;
        bool skillPickerJustOpened = skillPickerShown && !_wasSkillPickerShown;
        bool itemPickerJustOpened  = itemPickerShown && !_wasItemPickerShown;

        // Reset latched cursor state on wheel exit so the next sub-menu
        // open re-announces.
        if (wheelExitedSubmenu)
        {
            // Clearing _lastEntity makes the next focus read count as the first read, so the
            // current target is spoken again and its multiplier kept.
            _lastIdx = -1; _lastEntity = nint.Zero; _lastAoeName = null;
            Logger.Log(HandlerName, $"reset (wheel exited sub-menu, wheel state {_wheel?.CurrentState ?? -1})");
        }

        // Skill/item target opens reset latches so the same target
        // re-announces after a close/reopen.
        if (skillPickerJustOpened)
        {
            _lastIdx = -1; _lastEntity = nint.Zero; _lastAoeName = null;
            Logger.Log(HandlerName, "reset (skill picker just opened, skill state 8)");
        }
        if (itemPickerJustOpened)
        {
            _lastIdx = -1; _lastEntity = nint.Zero; _lastAoeName = null;
            Logger.Log(HandlerName, "reset (item picker just opened, item state 7)");
        }

        bool newTargetOpen = skillPickerShown || itemPickerShown || newWheelAttackPicker;
        if (newTargetOpen != _wasTargetOpen)
        {
            bool skillClosed = !newTargetOpen && _wasSkillPickerShown;
            bool itemClosed  = !newTargetOpen && _wasItemPickerShown;
            // A close with neither skill nor item picker shown last frame is attributed to the
            // wheel.
            bool wheelClosed = !newTargetOpen && !_wasSkillPickerShown && !_wasItemPickerShown;
            string via = newTargetOpen
                ? (skillPickerShown ? "skill state 8"
                    : itemPickerShown ? "item state 7"
                    : newWheelAttackPicker ? $"wheel state 4 (Attack, dir={ePB})"
                    : "unknown")
                : (skillClosed ? "skill close"
                    : itemClosed ? "item close"
                    : wheelClosed ? (actionAnnounced ? "wheel: action announced" : "wheel: state changed")
                    : "unknown");
            Logger.Log(HandlerName,
                $"target gate {(newTargetOpen ? "OPEN" : "CLOSE")} (via {via}; " +
                $"wheel={_wheel?.CurrentState ?? -1} skill={_skill.CurrentState} " +
                $"item={_item?.CurrentState ?? -2} dir={ePB})");

            if (newTargetOpen)
            {
                // On opening, any pending announce is dropped and a fresh render event is
                // required, so stale widget data from before the open is not spoken.
                _announcePending = false;
                _renderEventFiredSinceTransition = false;
            }
            else
            {
                // On close the multiplier becomes unknown. Only skill and item closes cut speech;
                // a wheel close leaves the action announcement playing.
                LatestMultiplier = -1;
                if (skillClosed || itemClosed)
                    SpeechManager.Instance?.Silence();
            }
        }
        // The previous-frame flags must be stored before the early return below, or the open and
        // close edges would be missed next frame.
        _wasTargetOpen = newTargetOpen;

        // Publish the computed gate as a static for cross-handler consumers.
        IsAnyTargetPickerOpen = newTargetOpen;

        _wasWheelInSubmenu = wheelAttackSubmenu;
        _wasSkillPickerShown = skillPickerShown;
        _wasItemPickerShown = itemPickerShown;

        if (!newTargetOpen)
            return;

        nint ts = ComputeTargetState();
        bool inBattle = (ts != nint.Zero);

        // Invalidate the per-widget cache when leaving battle.
        if (inBattle != _wasInBattle)
        {
            if (!inBattle && _multByWidget.Count > 0)
            {
                // Widget pointers are only meaningful within one battle, so the cache is dropped
                // on leaving.
                lock (_multByWidget) _multByWidget.Clear();
                Logger.Debug(HandlerName, "cleared per-widget multiplier cache (left battle)");
            }
            _wasInBattle = inBattle;
        }

        if (ts == nint.Zero) return;

        try
        {
            byte* t = (byte*)ts;
            int idx = *(int*)(t + TS_OFF_INDEX);

            nint poolEnt = ReadPoolAt(ts, idx);
            if (poolEnt == nint.Zero)
            {
                // Pool slot empty — fall back to whichever side mirror is
                // non-zero (ally first).
                nint enemyMirror = *(nint*)(t + TS_OFF_CURSOR_ENEMY);
                nint allyMirror  = *(nint*)(t + TS_OFF_CURSOR_ALLY);
                // The ally mirror is tried before the enemy mirror when both are set.
                poolEnt = allyMirror != nint.Zero ? allyMirror : enemyMirror;
            }
            if (poolEnt == nint.Zero) { Logger.Log(HandlerName, $"poll idx={idx} (no entity in pool or mirrors)"); return; }

            int id    = *(int*)((byte*)poolEnt + ENTITY_OFF_DIGIMON_ID);
            int side  = *(int*)((byte*)poolEnt + ENTITY_OFF_SIDE);

            bool friendly = (side == SIDE_ALLY_PARTY || side == SIDE_GUEST_ALLY);

            // Focus-entity change: arm _announcePending and wait for the next
            // .udata render event. On the first read after gate-open
            // (_lastEntity == nint.Zero) the multiplier is kept.
            if (poolEnt != _lastEntity)
            {
                // On the first read after a reset, the multiplier captured just before the focus
                // settled belongs to this target, so it is kept; on later moves it belongs to the
                // old target.
                bool wasFirstRead = (_lastEntity == nint.Zero);
                _announcePending = true;
                _renderEventFiredSinceTransition = false;
                if (!wasFirstRead)
                {
                    LatestMultiplier = -1;
                }
                _lastEntity = poolEnt;
                _lastIdx    = idx;
            }

            // One-shot re-read requested by another handler.
            if (_forceReannounceFromMenuClose)
            {
                _forceReannounceFromMenuClose = false;
                _announcePending = true;
                // This also marks the render event as seen, so a forced re-announce speaks on this
                // frame without waiting for a widget mount.
                _renderEventFiredSinceTransition = true;
            }

            // Only speak after a render event has fired since the focus moved.
            if (!_announcePending) return;
            if (!_renderEventFiredSinceTransition) return;
            // Clearing here makes each focus change speak at most once.
            _announcePending = false;

            // Effectiveness marker is enemy-only.
            string effectivenessText = friendly ? "" : BuildEffectivenessText(idx);
            _lastEffText = effectivenessText;

            // Multiplier: per-widget cache first, then LatestMultiplier. Enemy-only.
            int mulForRender = -1;
            if (!friendly)
            {
                nint cursorWidget = GetCursorWidget(idx);
                // The per-widget value is preferred because LatestMultiplier may come from
                // whichever widget mounted last, not the one under the cursor.
                lock (_multByWidget)
                {
                    if (cursorWidget != nint.Zero && _multByWidget.TryGetValue(cursorWidget, out int wm))
                        mulForRender = wm;
                    else if (LatestMultiplier > 0)
                        mulForRender = LatestMultiplier;
                }
            }

            if (!string.IsNullOrEmpty(effectivenessText))
            {
                // A percentage is appended only when a weak or resist marker exists and the value
                // is 1..999.
                if (mulForRender >= 1 && mulForRender <= 999)
                {
                    effectivenessText = $"{effectivenessText} {mulForRender}%";
                }
            }

            string name = ResolveDigimonName(id);

            // Position among the entities on the same side — for "N of M".
            var (curIdx, totalSide) = CountSideAlive(ts, idx, side);

            // Prefix friendly speech with "ally ".
            string allyPrefix = (side == SIDE_ALLY_PARTY || side == SIDE_GUEST_ALLY) ? "ally " : "";
            bool hasGetStatus = (_getStatus != null);

            var sb = new StringBuilder();
            sb.Append("Target, ").Append(allyPrefix).Append(name);

            if (hasGetStatus)
            {
                nint statusPtr = poolEnt + StatusStructOffset;
                int level  = (int)_getStatus(statusPtr, StatLevel);
                int hpCur  = (int)_getStatus(statusPtr, StatHpCur);
                int hpMax  = (int)_getStatus(statusPtr, StatHpMax);
                    // Levels outside 1..199 are treated as unread or garbage and left out.
                    if (level > 0 && level < 200)
                        sb.Append(", Level ").Append(level);
                if (friendly)
                {
                    // Ally: HP + SP.
                    int spCur  = (int)_getStatus(statusPtr, StatSpCur);
                    int spMax  = (int)_getStatus(statusPtr, StatSpMax);
                    sb.Append(", HP ").Append(hpCur).Append(" of ").Append(hpMax);
                    sb.Append(", SP ").Append(spCur).Append(" of ").Append(spMax);
                }
                else if (hpMax > 0)
                {
                    // Enemy: HP percentage, no SP.
                    int pct = (int)((hpCur * 100L) / hpMax);
                    sb.Append(", ").Append(pct).Append('%');
                }
            }

            if (!string.IsNullOrEmpty(effectivenessText))
                sb.Append(", ").Append(effectivenessText);

            string speciesText = BuildSpeciesParts(id);
            if (!string.IsNullOrEmpty(speciesText))
                sb.Append(", ").Append(speciesText);

            // A position is added only when the focused unit was found on this side; curIdx is
            // 0-based, so slot 0 speaks "1 of M".
            if (curIdx >= 0)
                sb.Append(", ").Append(curIdx + 1).Append(" of ").Append(totalSide);

            string text = sb.ToString();
            Logger.Log(HandlerName,
                $"poll ts=0x{(long)ts:X} idx={idx} entity=0x{(long)poolEnt:X} " +
                $"id={id} side={side} pos={curIdx+1}/{totalSide} → \"{text}\"");
            Speak(text);
        }
        catch (Exception ex)
        {
            Logger.Log(HandlerName, $"Poll error: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------------
    // Helper: read pool[idx] entity at ts[+1384 + idx*8].
    // ---------------------------------------------------------------------
    private unsafe nint ReadPoolAt(nint targetState, int idx)
    {
        // Out-of-range indexes read as empty, so the mirror fallback in OnFrame is used.
        if (idx < 0 || idx >= POOL_SLOTS) return nint.Zero;
        byte* t = (byte*)targetState;
        return *(nint*)(t + TS_OFF_POOL_BASE + idx * 8);
    }

    /// <summary>Count the pool entries on the given side and find the
    /// position of slot idx among them. Returns (positionOfIdx, totalOnSide).
    /// </summary>
    private unsafe (int curIdx, int total) CountSideAlive(nint targetState, int idx, int currentSide)
    {
        int sideCnt = 0;
        int curSideIdx = -1;
        byte* ts = (byte*)targetState;
        for (int i = 0; i < POOL_SLOTS; i++)
        {
            // Empty slots are skipped and do not count, so M is the number of filled same-side
            // slots, not 31.
            nint e = *(nint*)(ts + TS_OFF_POOL_BASE + i * 8);
            if (e == nint.Zero) continue;
            int side = *(int*)((byte*)e + ENTITY_OFF_SIDE);
            if (side != currentSide) continue; // same-side only
            // If idx is empty or on another side, the position stays -1 (unknown).
            if (i == idx) curSideIdx = sideCnt;
            sideCnt++;
        }
        return (curSideIdx, sideCnt);
    }

    // =====================================================================
    // AoE-setup hook (FUN_1409f7040)
    // Reads nameStr as UTF-8 and speaks it; back-to-back same names are
    // deduped.
    // =====================================================================
    private void AoeSetupDetour(
        nint battleCtx,
        int groupId,
        nint entity,
        nint nameStr)
    {
        _aoeHook.OriginalFunction(battleCtx, groupId, entity, nameStr);

        if (nameStr == nint.Zero) return;
        try
        {
            string name = Marshal.PtrToStringUTF8(nameStr);
            if (string.IsNullOrEmpty(name)) return;
            // Only back-to-back repeats are dropped. The field is reset to null when the pickers
            // open or the wheel exits, so the same name is spoken again after a reopen.
            if (name == _lastAoeName) return; // dedupe back-to-back same-target writes

            _lastAoeName = name;
            // Clearing _lastEntity makes OnFrame treat the current focus as new on the next poll,
            // so the full description follows this short AoE announcement.
            _lastEntity = nint.Zero; _lastIdx = -1; // force next poll to re-trigger
            Logger.Log(HandlerName,
                $"aoe-setup ctx=0x{(long)battleCtx:X} group={groupId} entity=0x{(long)entity:X} name=\"{name}\"");
            Speak("Target, " + name);
        }
        catch (Exception ex)
        {
            Logger.Log(HandlerName, $"AoeSetup error: {ex.Message}");
        }
    }

    /// <summary>Effectiveness marker from the cursor's damage widget
    /// (picker+0xED0[cursor]). The marker is shown only when +0x150 == 0,
    /// +0x1d9 == 0, +0x1d6 != 0 and +0x1cc != 0; +0x1cc 1 = "weak",
    /// 2 = "resist".</summary>
    private unsafe string BuildEffectivenessText(int cursor)
    {
        if (cursor < 0 || cursor >= POOL_SLOTS) return "";
        nint picker = ValidatePicker();
        if (picker == nint.Zero)
        {
            Logger.Debug(HandlerName, $"effectiveness: no valid picker (cached=0x{(long)_cachedPicker:X16})");
            return "";
        }
        try
        {
            byte* pp = (byte*)picker;
            nint cursorWidget = *(nint*)(pp + 0x0ED0 + cursor * 8);
            if (cursorWidget == nint.Zero) { Logger.Debug(HandlerName, $"effectiveness: picker=0x{(long)picker:X16} widget[{cursor}] is null"); return ""; }

            byte vis  = ((byte*)cursorWidget)[0x150];
            byte sel  = ((byte*)cursorWidget)[0x1D6];
            byte disc = ((byte*)cursorWidget)[0x1D9];
            int  mul  = *(int*)((byte*)cursorWidget + 0x1CC);

            // All four widget bytes must agree; a non-zero mul with any other byte failing still
            // gives no marker.
            bool shown = (vis == 0 && disc == 0 && sel != 0 && mul != 0);
            Logger.Debug(HandlerName,
                $"effectiveness: picker=0x{(long)picker:X16} widget[{cursor}]=0x{(long)cursorWidget:X16} " +
                $"+0x1cc={mul} +0x150={vis} +0x1d6={sel} +0x1d9={disc} → shown={shown}");
            if (!shown) return "";
            // Values other than 1 and 2 give no marker, so the 1..999 percentage in OnFrame is
            // never added for them.
            return mul switch { 1 => "weak", 2 => "resist", _ => "" };
        }
        catch (Exception ex) { Logger.Debug(HandlerName, $"BuildEffectivenessText error: {ex.Message}"); return ""; }
    }

    private static string BuildSpeciesParts(int digimonId)
    {
        DigimonStatusData.Row row = DigimonStatusData.Get(digimonId);
        TextCapture capture = TextCapture.Instance;
        if (row == null || capture == null) return "";
        string type = capture.LookupTextById("digimon_type", row.TypeIndex) ?? "";
        if (!string.IsNullOrWhiteSpace(type))
            return type.Trim();
        return "";
    }

    private static string ResolveDigimonName(int digimonId)
    {
        DigimonStatusData.Row row = DigimonStatusData.Get(digimonId);
        TextCapture capture = TextCapture.Instance;
        if (row != null && capture != null)
        {
            string name = capture.LookupText("char_name", row.CharNameKey);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }
        // Falls back to the numeric id when the status row or text table has no usable name, so
        // the target still gets a spoken label.
        return $"id {digimonId}";
    }

    private void Speak(string text)
    {
        // The second argument is passed as true on every call, including AoE names.
        SpeechManager.Instance?.Speak(text, true, null);
        Logger.Log(HandlerName, "[INT] " + text);
    }

    public void Dispose()
    {
        _udataRenderEntryHook?.Disable();
        _udataRendererHook?.Disable();
        _aoeHook?.Disable();
        Logger.Log(HandlerName, "Disposed");
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void AoeSetupDelegate(nint battleCtx, int groupId, nint entity, nint nameStr);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ulong GetStatusDelegate(nint unitStatusPtr, int statusType);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UdataRenderEntryDelegate(nint widget, byte visibilityByte);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UdataRendererDelegate(nint widget, byte flag);
}
