/*
 * Hooks virtual slot 17 of the battle system-message window class and, after each original update,
 * reads the window to speak new messages. CaptureNotice filters by vtable, by the state and
 * requested pair, by layout readiness and by message kind. It builds the text, with an actor
 * prefix for kinds 33 and 34 or joined with the name text otherwise, and posts only when a
 * window's kind and text change. BeginCommand clears a static flag, so the next action message
 * interrupts speech and later ones queue.
 */
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class BattleMessages : IDisposable
{
    private readonly EVROTEC.Accessibility.Core.NativeMenuMemory _memory = new("BattleMessages");
    private IHook<UpdateDelegate>? _update;
    private nuint _vtable;
    /// <summary>
    /// Static, so one command start is shared by all instances; set by the first kind 33 or 34
    /// message.
    /// </summary>
    private static bool _actionStarted;
    private string _lastText = "";
    private int _lastKind;
    private nint _lastWindow;
    /// <summary>
    /// Last posted kind and text for each window; removing an entry lets the same message be spoken
    /// again when it reappears.
    /// </summary>
    private readonly Dictionary<nint, (int Kind, string Text)> _visible = [];
    internal static void BeginCommand() => _actionStarted = false;
    public bool Install(IReloadedHooks hooks)
    {
        var window = EVROTEC.Accessibility.Core.Resolver.Class(EVROTEC.Accessibility.Core.Resolver.Ui("UIBtl_SysWin"));
        if (window is null) return false;
        nuint target = EVROTEC.Accessibility.Core.Resolver.HookTarget(window.Virtual(17));
        if (target == 0) return false;
        _vtable = window.Vftable;
        _update = hooks.CreateHook<UpdateDelegate>(Updated, (long)target).Activate();
        _update.Enable();
        return true;
    }

    private void Updated(nint window, float seconds)
    {
        _update!.OriginalFunction(window, seconds);
        CaptureNotice(window);
    }

    internal void CaptureNotice(nint window)
    {
        try
        {
            _memory.BeginCapture();
            if (!_memory.Read(window, 0, out nuint vtable, "message.vtable") || vtable != _vtable) return;
            if (!_memory.Read(window, 96, out int state, "message.state")
                || !_memory.Read(window, 100, out int requested, "message.requested")) return;
            // Posting needs state 4, 6 or 7 together with requested 4. An entry is dropped only
            // when the state is outside 4, 6 or 7 and requested is not 6 or 7, so a window still
            // showing a message keeps its entry.
            if (state is not (4 or 6 or 7) || requested != 4)
            {
                if (state is not (4 or 6 or 7) && requested is not (6 or 7))
                    _visible.Remove(window);
                return;
            }
            if (!_memory.Pointer(window, 168, out nint layout, "message.layout")
                || !_memory.Read(layout, 68, out byte ready, "message.ready")
                || ready == 0
                || !_memory.Read(window, 114, out byte empty, "message.empty")
                || !_memory.Read(window, 124, out int kind, "message.kind")) return;
            if (empty != 0 || kind is < 17 or > 39)
            {
                _visible.Remove(window);
                return;
            }
            // Kinds 20 to 25 and 37 are dropped along with their stored entry.
            if (kind is >= 20 and <= 25 or 37) { _visible.Remove(window); return; }
            string text = EVROTEC.Accessibility.Core.NativeMenuText.Read(_memory, layout, "textBtlSysMsg", false);
            if (string.IsNullOrWhiteSpace(text)) return;
            if (kind is 33 or 34)
            {
                string? actor = EVROTEC.Accessibility.Core.SafeMemory.ReadStdString(window + 136);
                if (actor is null) { _memory.Fail("message.actorName"); return; }
                // The actor is prefixed only when it is non-empty and not already in the text.
                if (actor.Length != 0 && !text.Contains(actor, StringComparison.Ordinal))
                    text = EVROTEC.Accessibility.Core.ModText.Format("BattleAction", actor, text);
            }
            else
            {
                string typedName = EVROTEC.Accessibility.Core.NativeMenuText.Read(_memory, layout, "textBtlName", false);
                text = EVROTEC.Accessibility.Core.MenuText.Join(text, typedName);
            }
            var visible = (kind, text);
            if (_visible.TryGetValue(window, out var previous) && previous == visible) return;
            _visible[window] = visible;
            // A kind 35 message with the same text on the same window right after kind 33 is not
            // spoken, but it still updates the last-message fields.
            bool duplicateEnd = window == _lastWindow && kind == 35
                && _lastKind == 33 && text == _lastText;
            _lastWindow = window;
            _lastKind = kind;
            _lastText = text;
            if (duplicateEnd) return;
            // Only the first action message since BeginCommand interrupts speech.
            bool interrupt = kind is 33 or 34 && !_actionStarted;
            if (kind is 33 or 34) _actionStarted = true;
            NativeAnnouncements.Post(text, interrupt);
        }
        catch (Exception exception) { _memory.Fail($"message.capture: {exception.Message}"); }
    }

    public void Dispose() { _update?.Disable(); _visible.Clear(); }

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void UpdateDelegate(nint window, float seconds);
}
