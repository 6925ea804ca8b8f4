/*
 * Hooks the player's move routine, its unique caller and that caller's unique caller, to learn on
 * each field frame whether the move routine actually ran. The completed-field detour wraps the
 * player-update detour, which wraps the move detour. The move detour sets a pass flag, the
 * player-update detour publishes it to the ordered field-frame callbacks, and the completed-field
 * detour samples field state and runs the completed callbacks. Published flags carry a timestamp,
 * and a per-present ticker turns them into CanWalk and CanNavigate, treating stale data as no
 * control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using EVROTEC.Accessibility.Handlers;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

// Gates all modded spatial output on FieldControl::operatePlayerCharacterMove
// actually executing.
internal static class MovementGate
{
    private const string Tag = "MoveGate";
    /// <summary>
    /// Updates older than this count as stale. With the last update at tick 10000 and a present at
    /// 10260, the gap of 260 is not below 250, so both CanWalk and CanNavigate drop to false.
    /// </summary>
    internal const long StaleAfterMs = 250;
    private const string OperateMoveLocalClass =
        ".?AUcallback@?1??operatePlayerCharacterMove@FieldControl@@YA_NMPEAUPlayerOperateStatus@2@" +
        "PEAVFieldCharacterProtectorMonopolyMoveController@@PEAVFieldCharacterProtectorMonopolyMotionController@@" +
        "AEBVQuat@Aos@Simd@Vectormath@sce@@MPEAVFieldCameraSystem@@@Z@";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void FieldPlayerUpdateDelegate(nint walkController, float dt);

    private static IHook<FieldPlayerUpdateDelegate>? _updateHook;
    private static IHook<FieldPlayerUpdateDelegate>? _fieldUpdateHook;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ulong OperatePlayerMoveDelegate(
        float dt, nint operateStatus, nint moveController, nint motionController, nint rotation, float yaw, nint cameraSystem);

    private static IHook<OperatePlayerMoveDelegate>? _moveHook;

    /// <summary>
    /// The non-volatile pass flags are only touched inside the hook detours; the volatile flags and
    /// _lastUpdateMs carry results from the detours to OnFramePresented.
    /// </summary>
    private static bool _movedThisPass;
    private static bool _crossedThisPass;
    private static bool _inPlayerUpdate;
    private static volatile bool _movedOnLastUpdate;
    private static volatile bool _controlledOnLastUpdate;
    private static long _lastUpdateMs;
    private static nuint _fieldSceneGlobal;
    private static Action<bool>? _fieldFrame;
    private static Action<bool>? _completedFieldFrame;
    private static bool _playerUpdatedThisFrame;
    private static volatile bool _canWalk;
    private static volatile bool _canNavigate;
    private static volatile bool _available;
    private static bool _lastLogged;
    /// <summary>
    /// Bumped by NavigationContextChanged and whenever OnFramePresented sees control lost, so
    /// comparing two reads tells a reader that control or context changed in between.
    /// </summary>
    private static int _controlEpoch;
    private static int _gameThreadId;

    internal static bool InPlayerUpdate => _inPlayerUpdate;
    internal static int ControlEpoch => Volatile.Read(ref _controlEpoch);

    public static bool IsAvailable => _available;
    public static nuint PlayerCharacter => FieldPlayer.Character;
    public static nuint FieldSceneGlobal => _fieldSceneGlobal;
    internal static nuint PlayerUpdateFunction { get; private set; }
    public static int GameThreadId => Volatile.Read(ref _gameThreadId);

    private static readonly List<(int Order, Action<bool> Callback)> FieldCallbacks = new();

    /// <summary>
    /// Rebuilds the combined delegate, sorted by order, on every add. OrderBy is stable, so adding
    /// orders 10, 0 and 0 runs both order-0 callbacks in the order added and then the 10. A fresh
    /// delegate is assigned, so an Invoke already running keeps its old list.
    /// </summary>
    public static void AddFieldFrameCallback(Action<bool> callback, int order = 0)
    {
        FieldCallbacks.Add((order, GuardCallback(callback)));
        Action<bool>? combined = null;
        foreach (var entry in FieldCallbacks.OrderBy(c => c.Order))
            combined += entry.Callback;
        _fieldFrame = combined;
    }

    public static void AddCompletedFieldFrameCallback(Action<bool> callback) =>
        _completedFieldFrame += GuardCallback(callback);

    /// <summary>
    /// Each wrapper catches and logs its own exception, so one failing callback does not stop later
    /// ones in the combined delegate; each call is timed under its declaring type and method name.
    /// </summary>
    private static Action<bool> GuardCallback(Action<bool> callback)
    {
        var timing = new FieldUpdateTiming(callback.Method.DeclaringType?.Name + "." + callback.Method.Name);
        return (operated) =>
        {
            timing.Begin();
            try
            {
                callback(operated);
            }
            catch (Exception e)
            {
                Logger.Log(Tag, $"field-frame {callback.Method.DeclaringType?.Name}.{callback.Method.Name}: {e}");
            }
            finally
            {
                timing.End();
            }
        };
    }

    public static bool CanWalk => _canWalk;

    public static bool CanNavigate => _canNavigate;

    /// <summary>
    /// Only takes effect during the player update pass; PublishFieldFrame then counts the frame as
    /// controlled even if the move routine did not run.
    /// </summary>
    internal static void RecordCrossingInput()
    {
        if (_inPlayerUpdate) _crossedThisPass = true;
    }

    internal static void NavigationContextChanged() => Interlocked.Increment(ref _controlEpoch);

    public static bool Initialize(IReloadedHooks hooks, DX11Hook frameSource)
    {
        // Resolution climbs from the move routine to its unique caller and then to that caller's
        // unique caller; each step must resolve, or no hook is installed.
        nuint target = Resolver.LocalClassOwner("FieldControl::operatePlayerCharacterMove", OperateMoveLocalClass);
        if (target == 0)
        {
            Logger.Log(Tag, "unavailable: could not anchor operatePlayerCharacterMove");
            return false;
        }
        nuint updateTarget = Resolver.UniqueCaller("field player update", target);
        if (updateTarget == 0)
        {
            Logger.Log(Tag, "unavailable: could not anchor the field player update");
            return false;
        }
        nuint fieldUpdateTarget = Resolver.UniqueCaller("completed field update", updateTarget);
        if (fieldUpdateTarget == 0) return false;
        _fieldSceneGlobal = Resolver.GlobalLoadedBy("field scene global", updateTarget);
        PlayerUpdateFunction = updateTarget;

        // If any hook creation or activation throws, the hooks already created are disabled and
        // the gate reports unavailable.
        try
        {
            _moveHook = hooks.CreateHook<OperatePlayerMoveDelegate>(MoveDetour, (long)target);
            _updateHook = hooks.CreateHook<FieldPlayerUpdateDelegate>(UpdateDetour, (long)updateTarget);
            _fieldUpdateHook = hooks.CreateHook<FieldPlayerUpdateDelegate>(FieldUpdateDetour, (long)fieldUpdateTarget);
            _moveHook.Activate(); _updateHook.Activate(); _fieldUpdateHook.Activate();
            _moveHook.Enable(); _updateHook.Enable(); _fieldUpdateHook.Enable();
        }
        catch (Exception e)
        {
            Logger.Log(Tag, "unavailable: hook install failed: " + e.Message);
            SafeDisable(_moveHook);
            SafeDisable(_updateHook);
            SafeDisable(_fieldUpdateHook);
            _available = false;
            _canWalk = false;
            return false;
        }

        // Presented frames drive OnFramePresented; with a null frame source, CanWalk and
        // CanNavigate never become true.
        frameSource?.RegisterHandler(FrameTicker.Instance);
        _available = true;
        Logger.Log(Tag, $"installed: move=0x{target:X16} update=0x{updateTarget:X16} completed=0x{fieldUpdateTarget:X16}");
        return true;
    }

    private static void FieldUpdateDetour(nint controller, float dt)
    {
        // Cleared before calling the original, so only an inner player update during this call can
        // set it.
        _playerUpdatedThisFrame = false;
        _fieldUpdateHook!.OriginalFunction(controller, dt);
        if (!_available) return;
        // True only when the player update ran inside this call and reported control, meaning the
        // move routine ran or crossing input was recorded.
        bool moved = _playerUpdatedThisFrame && _controlledOnLastUpdate;
        try
        {
            FieldReady.Sample();
            FieldPlayer.Sample(moved);
            _completedFieldFrame?.Invoke(moved);
        }
        catch (Exception e)
        {
            Logger.Log(Tag, "completed field callback error: " + e.Message);
        }
        finally
        {
            if (_available)
            {
                // When no player update ran, both flags are cleared while the timestamp is still
                // refreshed, so the next present sees fresh data that reports no control.
                if (!_playerUpdatedThisFrame) { _controlledOnLastUpdate = _movedOnLastUpdate = false; }
                Volatile.Write(ref _lastUpdateMs, Environment.TickCount64);
            }
        }
    }

    private static void UpdateDetour(nint walkController, float dt)
    {
        Volatile.Write(ref _gameThreadId, Environment.CurrentManagedThreadId);
        _movedThisPass = false;
        _crossedThisPass = false;
        _inPlayerUpdate = true;
        try
        {
            _updateHook!.OriginalFunction(walkController, dt);
        }
        finally
        {
            // In a finally block, so the flag is cleared and the frame is still published even if
            // the original throws.
            _inPlayerUpdate = false;
            if (_available) PublishFieldFrame(_movedThisPass);
        }
    }

    private static void PublishFieldFrame(bool moved)
    {
        _playerUpdatedThisFrame = true;
        // Crossing input counts as control without movement; the crossing flag is consumed here so
        // it cannot carry into the next pass.
        bool controlled = moved || _crossedThisPass;
        _crossedThisPass = false;
        try { _fieldFrame?.Invoke(controlled); }
        catch (Exception e) { Logger.Log(Tag, "field-frame callback error: " + e.Message); }
        finally
        {
            if (_available)
            {
                // Stored only while still available, so a Dispose that runs during the callbacks
                // is not followed by leftover true flags.
                _movedOnLastUpdate = moved;
                _controlledOnLastUpdate = controlled;
                Volatile.Write(ref _lastUpdateMs, Environment.TickCount64);
            }
        }
    }

    private static ulong MoveDetour(float dt, nint operateStatus, nint moveController,
        nint motionController, nint rotation, float yaw, nint cameraSystem)
    {
        // Set before calling the original, so any entry into the move routine counts as movement
        // whatever it returns.
        _movedThisPass = true;
        return _moveHook!.OriginalFunction(dt, operateStatus, moveController, motionController, rotation, yaw, cameraSystem);
    }

    private static void OnFramePresented()
    {
        if (!_available)
        {
            _canWalk = false;
            _canNavigate = false;
            return;
        }
        bool fresh = Environment.TickCount64 - Volatile.Read(ref _lastUpdateMs) < StaleAfterMs;
        bool observedMoved = fresh && _movedOnLastUpdate;
        _canWalk = observedMoved;
        bool observedControlled = fresh && _controlledOnLastUpdate;
        _canNavigate = observedControlled;
        // Logs only on transitions and bumps the control epoch when control is lost; the message
        // separates a fresh update without control from an idle field.
        if (observedControlled != _lastLogged)
        {
            if (!observedControlled)
                Interlocked.Increment(ref _controlEpoch);
            _lastLogged = observedControlled;
            Logger.Debug(Tag, observedControlled
                ? "[GATE] player has control"
                : fresh ? "[GATE] control blocked (in-update)" : "[GATE] control released (field idle)");
        }
    }

    public static void Dispose()
    {
        // Flags are cleared and FieldPlayer is sampled as not moved before the hooks are disabled;
        // detours still entered afterwards skip publishing because _available is false.
        _available = false;
        _canWalk = false;
        _canNavigate = false;
        _movedOnLastUpdate = false;
        _controlledOnLastUpdate = false;
        _crossedThisPass = false;
        FieldPlayer.Sample(false);
        SafeDisable(_updateHook);
        SafeDisable(_fieldUpdateHook);
        SafeDisable(_moveHook);
    }

    /// <summary>
    /// Disables only a hook that is both activated and enabled, and logs rather than throws on
    /// failure.
    /// </summary>
    private static void SafeDisable<T>(IHook<T>? hook) where T : Delegate
    {
        if (hook == null) return;
        try
        {
            if (hook.IsHookActivated && hook.IsHookEnabled)
                hook.Disable();
        }
        catch (Exception e)
        {
            Logger.Log(Tag, "disable failed: " + e.Message);
        }
    }

    /// <summary>
    /// Adapts OnFramePresented to the frame source's handler interface through a single shared
    /// instance.
    /// </summary>
    private sealed class FrameTicker : IFrameHandler
    {
        public static readonly FrameTicker Instance = new();
        public void OnFrame() => OnFramePresented();
    }
}
