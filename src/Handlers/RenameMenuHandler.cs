/*
 * Speaks the rename screen: the name field with button hints once the screen is interactive, and
 * each character typed or deleted while the player edits. A hook on a resolved getter stores the
 * manager pointer in the static _manager. AnnounceTyping polls that pointer every tick by reading
 * the std::string at OFF_MANAGER_TEXT. OnTick reads the menu's state field and speaks the name
 * only in STATE_INTERACTIVE, again when it changes or the screen returns to that state. OnClose
 * records the last confirm flag so callers can read it once through ConsumeClosedByConfirm.
 */
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class RenameMenuHandler : MenuHandler
{
    private const int OFF_STATE = 0x58;
    private const int OFF_NAME = 0x198;
    private const int OFF_CONFIRMED = 0x1F8;

    /// <summary>
    /// IsActive treats states from STATE_FIRST_ON_SCREEN inclusive to STATE_LIMIT exclusive (2
    /// through 8) as the screen being up; only STATE_INTERACTIVE (3) produces name announcements.
    /// </summary>
    private const uint STATE_FIRST_ON_SCREEN = 2;
    private const uint STATE_LIMIT = 9;
    private const uint STATE_INTERACTIVE = 3;

    /// <summary>
    /// Set from _confirmed in OnClose and cleared by ConsumeClosedByConfirm, so one close by
    /// confirm is reported to a single reader.
    /// </summary>
    private static bool _closedByConfirm;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint GetManagerDelegate();

    /// <summary>
    /// Hooks the address resolved from RenameManager's Ctor entry; the detour treats it as a
    /// parameterless function that returns the manager pointer.
    /// </summary>
    private IHook<GetManagerDelegate>? _managerCtorHook;

    /// <summary>std::string по смещению +144 — собранный ввод игрока.</summary>
    private const int OFF_MANAGER_TEXT = 0x90;

    /// <summary>
    /// Static and volatile: written by the detour, read in AnnounceTyping, and zeroed only in
    /// Dispose.
    /// </summary>
    private static volatile nint _manager;
    private string? _lastName;
    private string? _lastTyped;
    private bool _openAnnounced;
    private bool _confirmed;
    /// <summary>
    /// Starts at 0, so the first tick seen in STATE_INTERACTIVE counts as a return to it.
    /// </summary>
    private uint _lastState;

    protected override string Name => "Rename";
    protected override string ClassName => "UIRenameMenu";

    public static bool ScreenOpen { get; private set; }

    /// <summary>
    /// Был ли экран закрыт подтверждением; флаг сбрасывается при чтении.
    /// </summary>
    public static bool ConsumeClosedByConfirm()
    {
        var r = _closedByConfirm;
        _closedByConfirm = false;
        return r;
    }

    protected override void OnResolved(IReloadedHooks hooks, GameClass gameClass)
    {
        // If the class or its hook target can't be resolved, ctor is 0 and no hook is installed;
        // _manager then stays zero and AnnounceTyping returns at once.
        var manager = Resolver.Class(Resolver.Global("RenameManager"));
        var ctor    = manager == null ? 0U : Resolver.HookTarget(manager.Ctor);
        if (ctor == 0)
        {
            Logger.Log(Name, "WARN: RenameManager not resolved — typing will only be read on confirm");
            return;
        }
        try
        {
            // Activate installs the detour and Enable turns it on; on an exception the hook is
            // disabled if it was created, and the handler keeps running without typing echo.
            _managerCtorHook = hooks.CreateHook<GetManagerDelegate>(GetManagerDetour, (long)ctor);
            _managerCtorHook.Activate();
            _managerCtorHook.Enable();
            Logger.Log(Name, $"RenameManager getter hook at 0x{ctor:X16}");
        }
        catch (Exception ex)
        {
            Logger.Log(Name, "WARN: RenameManager getter hook failed: " + ex.Message);
            try { _managerCtorHook?.Disable(); } catch { }
        }
    }

    private nint GetManagerDetour()
    {
        // Calls the real function first and returns its result unchanged; only a non-zero pointer
        // that differs from the cached one is stored and logged, so repeated calls log once.
        var result = _managerCtorHook!.OriginalFunction();
        if (result != nint.Zero && result != _manager)
        {
            _manager = result;
            Logger.Log(Name, $"RenameManager at 0x{result:X16}");
        }
        return result;
    }

    protected override bool IsActive(nint thisPtr)
    {
        var state = ReadField<uint>(thisPtr, OFF_STATE);
        return state >= STATE_FIRST_ON_SCREEN && state < STATE_LIMIT;
    }

    protected override void OnOpen(nint thisPtr)
    {
        // Resets the per-screen announcement state but not _lastTyped, which OnClose clears.
        ScreenOpen    = true;
        _lastName     = null;
        _lastState    = 0;
        _openAnnounced = false;
    }

    protected override void OnTick(nint thisPtr)
    {
        // Typing is polled before the state check, so edits are echoed even outside
        // STATE_INTERACTIVE.
        AnnounceTyping();

        // Refreshed every tick so OnClose sees the last value read before the screen closed.
        _confirmed = ReadField<int>(thisPtr, OFF_CONFIRMED) != 0;
        var state  = ReadField<uint>(thisPtr, OFF_STATE);
        var interactive = state == STATE_INTERACTIVE;
        // True only on the first interactive tick after another state, e.g. 4 then 3, which forces
        // the name and buttons to be spoken again even if the name is unchanged.
        var returned    = state == STATE_INTERACTIVE && _lastState != STATE_INTERACTIVE;
        _lastState = state;

        // Имя и подсказки — снимок экрана; во время переходов он не существует.
        if (!interactive) return;

        // A null read skips this tick; it is retried next frame.
        var name = SafeMemory.ReadStdString(thisPtr + OFF_NAME);
        if (name == null) return;

        // The first interactive tick speaks the screen label as a header, then the name ('no text'
        // if empty) with button hints, and stores the name as the baseline.
        if (!_openAnnounced)
        {
            _openAnnounced = true;
            _lastName      = name;

            var label = TextCapture.Instance?.LookupText("info_message", "info_message_playername");
            if (!string.IsNullOrWhiteSpace(label)) AnnounceHeader(label);

            AnnounceItem((name.Length == 0 ? EmptyField : name) + ". " + Buttons());
            return;
        }

        // Later ticks speak only when the name differs from the last spoken one or the screen just
        // returned to interactive.
        if (!returned && name == _lastName) return;

        _lastName = name;
        AnnounceItem((name.Length == 0 ? EmptyField : name) + ". " + Buttons());
    }

    private void AnnounceTyping()
    {
        // Copied to a local so the zero check and the read use the same pointer even if the detour
        // replaces it meanwhile.
        var manager = _manager;
        if (manager == nint.Zero) return;
        var typed = SafeMemory.ReadStdString(manager + OFF_MANAGER_TEXT);
        if (typed == null) return;

        // The first successful read only sets the baseline, so text already present is not spoken.
        if (_lastTyped == null)
        {
            _lastTyped = typed;
            return;
        }
        if (typed == _lastTyped) return;

        var previous = _lastTyped;
        _lastTyped   = typed;

        // Only single-character edits are spoken. Clearing non-empty text says 'no text', so
        // deleting the last character says that rather than the character. One appended character
        // speaks it ('Ab' to 'Abc' says 'c'). One removed trailing character speaks the removed
        // one ('Abc' to 'Ab' says 'c'). Other changes update the baseline silently.
        if (typed.Length == 0 && previous.Length != 0)
        {
            Speak(EmptyField);
            return;
        }

        if (typed.Length == previous.Length + 1 && typed.StartsWith(previous, StringComparison.Ordinal))
        {
            Speak(typed[previous.Length..]);
            return;
        }
        if (typed.Length == previous.Length - 1 && previous.StartsWith(typed, StringComparison.Ordinal))
            Speak(previous[typed.Length..]);
    }

    protected override void OnClose()
    {
        ScreenOpen           = false;
        // Captures the confirm flag before clearing it; ConsumeClosedByConfirm then reports it
        // once.
        _closedByConfirm     = _confirmed;
        _confirmed           = false;

        _lastState     = 0;
        _lastName      = null;
        _lastTyped     = null;
        _openAnnounced = false;
    }

    /// <summary>
    /// An instance reset is handled as a close, so ScreenOpen is cleared and the confirm flag is
    /// recorded.
    /// </summary>
    protected override void OnInstanceReset() => OnClose();

    public override void Dispose()
    {
        // Errors from Disable are ignored so disposal continues; the static _manager is cleared
        // because it would otherwise outlive this handler.
        try { _managerCtorHook?.Disable(); } catch { }
        _manager = nint.Zero;
        base.Dispose();
    }

    private void Speak(string text)
    {
        // interrupt: true cuts off speech in progress, so fast typing doesn't queue up.
        SpeechManager.Instance?.Speak(text, interrupt: true);
        Logger.Debug(Name, text);
    }

    private const string EmptyField = "no text";

    /// <summary>
    /// Each hint falls back to an English default when there is no text capture or the lookup
    /// yields null; the order is square, triangle, confirm, cancel.
    /// </summary>
    private static string Buttons()
    {
        var capture = TextCapture.Instance;
        var enter   = capture?.LookupText("key_help_text", "key_help_0058") ?? "Enter Name";
        var back    = capture?.LookupText("key_help_text", "key_help_0059") ?? "Restore Default";
        var confirm = capture?.LookupText("key_help_text", "key_help_0001") ?? "Confirm";
        var cancel  = capture?.LookupText("key_help_text", "key_help_0002") ?? "Back";

        return $"{TextProcessor.SquareButton} {enter}, {TextProcessor.TriangleButton} {back}, " +
               $"{TextProcessor.ConfirmButton} {confirm}, {TextProcessor.CancelButton} {cancel}";
    }
}
