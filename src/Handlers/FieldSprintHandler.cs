/*
 * Hooks the game's action-state reader, found as the Options menu's second category call, and
 * intercepts action 14 while the player is updating. With persistent sprint off, the native value
 * passes through; each operated field frame, OnFieldFrame queues an on or off change whenever the
 * observed held state flips, and OnFrame speaks the queued changes. With persistent sprint on,
 * OnFrame claims L3 and flips a toggle on each new press of controller button 7, and ReadAction
 * returns that toggle instead of the native value. ReadAction and OnFieldFrame share the per-frame
 * flags, and OnFieldFrame hands changes to OnFrame through the queue.
 */
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Handlers;

internal sealed unsafe class FieldSprintHandler : IFrameHandler, IDisposable
{
    private IHook<ActionState>? _actionHook;
    /// <summary>
    /// Carries on-off changes from OnFieldFrame to OnFrame, which drains the queue each frame.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<bool> _announcements = new();
    private bool _observed;
    private bool _active;
    private bool _previous;
    private bool _previousL3;
    /// <summary>
    /// Written by OnFrame and read inside the hooked ReadAction, so it is volatile.
    /// </summary>
    private volatile bool _toggleOn;

    internal static unsafe FieldSprintHandler? Initialize(IReloadedHooks hooks)
    {
        var ui = Resolver.Class(Resolver.Ui("UIOptionMenu"));
        var options = NativeOptionsAnchors.ResolveItems();
        var menu = ui is not null && options is not null ? NativeOptionsAnchors.ResolveMenu(ui, options) : null;
        // Returns null with no hook when the Options menu, its items or the second category call
        // cannot be resolved.
        if (menu is null || (nint)menu.CategoryCalls[1] == 0) return null;
        var handler = new FieldSprintHandler();
        handler._actionHook = hooks.CreateHook<ActionState>(handler.ReadAction, (long)menu.CategoryCalls[1]);
        handler._actionHook.Activate();
        handler._actionHook.Enable();
        MovementGate.AddFieldFrameCallback(handler.OnFieldFrame);
        Logger.Log("Sprint", "native action 14 observer bound through Options input call graph");
        return handler;
    }

    private byte ReadAction(nint controller, int action)
    {
        // Do not reimplement the original wrapper's path selection.
        // Corrective input must replace the action read by the original reader.
        var original = _actionHook!.OriginalFunction(controller, action);
        // Any other action, or action 14 read outside the player update, gets the native result
        // unchanged.
        if (action != 14 || !MovementGate.InPlayerUpdate) return original;
        // With persistent sprint on, the toggle replaces whatever the native reader returned.
        byte held = Logger.Settings.PersistentSprint ? (byte)(_toggleOn ? 1 : 0) : original;
        _observed = true;
        // ORed so that one held read anywhere in the frame marks the frame active until
        // OnFieldFrame clears it.
        _active |= held != 0;
        return held;
    }

    private void OnFieldFrame(bool operated)
    {
        // An unoperated frame, or persistent sprint being on, resets the history, so the next
        // operated frame compares against not sprinting.
        if (!operated || Logger.Settings.PersistentSprint) { _previous = _observed = _active = false; return; }
        bool active = _observed && _active;
        // Only transitions are queued: frames off, on, on, off queue true and then false.
        if (active != _previous)
            _announcements.Enqueue(active);
        _previous = active;
        _observed = _active = false;
    }

    public void OnFrame()
    {
        bool claimed = Logger.Settings.PersistentSprint
                       && MovementGate.CanWalk
                       && SDLController.IsAvailable
                       && !InputInjection.StripAllControllerInputs;
        InputInjection.ClaimL3(InputInjection.L3Owner.Sprint, claimed);
        // Button 7 is read only while L3 is claimed for sprint.
        bool held = claimed && SDLController.IsButtonHeld(7);
        if (!Logger.Settings.PersistentSprint)
        {
            _toggleOn = false;
        }
        else if (held && !_previousL3)
        {
            // Acts only on the rising edge, so holding L3 across several frames toggles once.
            _toggleOn = !_toggleOn;
            SpeechManager.Instance?.Speak(ModText.Get(_toggleOn ? "SprintOn" : "SprintOff"), true);
        }
        _previousL3 = held;
        while (_announcements.TryDequeue(out bool active))
        {
            // Queued changes are discarded unspoken once persistent sprint is on, because the
            // toggle announces its own state.
            if (!Logger.Settings.PersistentSprint) SpeechManager.Instance?.Speak(ModText.Get(active ? "SprintOn" : "SprintOff"), true);
        }
    }

    public void Dispose()
    {
        // Releases the L3 claim so the button stops being held back for sprint.
        InputInjection.ClaimL3(InputInjection.L3Owner.Sprint, false);
        _actionHook?.Disable();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate byte ActionState(nint controller, int action);
}
