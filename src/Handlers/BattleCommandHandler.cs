using System;
using System.Linq;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Tracks the battle command wheel's state for the target handler: the console state, whether a
/// command was confirmed into the Attack sub-menu, and the direction pressed this command cycle.
/// </summary>
internal sealed class BattleCommandHandler : TickHandler {
    // Console state and requested state, as the live console menu reads them.
    private const int OFF_STATE = 88;
    private const int OFF_REQUESTED = 92;
    private const int STATE_POST_CONFIRM = 4;
    private string _signature = "";
    /// <summary>
    /// Volatile because the target handler reads the state from outside the tick.
    /// </summary>
    private volatile int _currentState = -1;
    private int? _pressed;

    protected override string HandlerName => "BattleCommand";
    protected override string TickSignature => _signature;

    public int CurrentState => _currentState;
    public bool IsPostConfirm => _currentState == STATE_POST_CONFIRM;
    /// <summary>D-pad direction (0 up, 1 down, 2 left, 3 right) first held this cycle, or null.</summary>
    public int? EffectivePressedThisCycle => _pressed;

    public new bool Install(Reloaded.Hooks.Definitions.IReloadedHooks hooks) {
        // No byte signature of the wheel's tick is recorded. The tick is the console's update
        // (vtable slot 17, the slot the live console menu hooks), so its own first bytes are the
        // pattern.
        nuint update = Resolver.HookTarget(Resolver.Class(Resolver.Ui("UIBtl_Console"))?.Virtual(17) ?? 0);
        if (update == 0 || !SafeMemory.IsReadable((nint)update, 24)) {
            Logger.Log(HandlerName, "FAILED: console update not found");
            return false;
        }
        _signature = string.Join(" ", Enumerable.Range(0, 24).Select(i => Marshal.ReadByte((nint)update, i).ToString("X2")));
        return base.Install(hooks);
    }

    protected override void OnFrameInner(nint thisPtr, nint param2) {
        int state = ReadField<int>(thisPtr, OFF_STATE);
        // A transition still pending is not a state yet.
        if (state != ReadField<int>(thisPtr, OFF_REQUESTED)) return;
        // Each return to the command prompt (state 3) starts a new cycle.
        if (state == 3 && _currentState != 3) _pressed = null;
        if (state is 3 or 5 or 6 && _pressed == null && InputInjection.LatestDpadBits != 0)
            _pressed = System.Numerics.BitOperations.TrailingZeroCount(InputInjection.LatestDpadBits);
        if (state != _currentState) Logger.Log(HandlerName, $"state {_currentState} -> {state} pressed={_pressed}");
        _currentState = state;
    }

    protected override void OnScreenClosed() {
        _currentState = -1;
        _pressed = null;
    }
}
