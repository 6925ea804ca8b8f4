/*
 * Voices the game's name entry screen. Install finds a native setup function by byte pattern and
 * hooks it. The detour runs the original and then hands the subsystem pointer to OnFrame through a
 * volatile field. OnFrame adopts that pointer and polls the state word at 0x5C each frame: it
 * announces the heading, current name and button help when the state becomes 3, tracks the typed
 * text in state 4, and stops at state 7. Any exception during polling deactivates the handler
 * until the next setup call.
 */
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class RenameHandler : IFrameHandler, IDisposable
{
    private const string HandlerName = "Rename";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetupDelegate(IntPtr subsystem, IntPtr param2);

    /// <summary>
    /// Null until Install succeeds; SetupDetour dereferences it because the detour can only run
    /// after the hook was created.
    /// </summary>
    private IHook<SetupDelegate>? _setupHook;

    /// <summary>
    /// Offsets into the subsystem for the state word, the stored first name and the current text.
    /// The three constants after them describe the layout of a string object itself.
    /// </summary>
    private const int OFF_STATE       =  0x5C;
    private const int OFF_FIRST_NAME  = 0x198;
    private const int OFF_CURRENT_TEXT = 0x1D8;
    private const int STR_LENGTH      =  0x10;
    private const int STR_CAPACITY    =  0x18;
    private const int STR_SSO_MAX     =  0x0F;

    // 48 89 5C 24 18 55 56 57 41 54 41 55 41 56 41 57 48 8D 6C 24 D9 48 81 EC E0 00 00 00 48 8B 05 ?? ?? ?? ?? 48 33 C4 48 89 45 17 48 8B F2 48 89 54 24 20 4C 8B E9
    private const string SIG_SETUP = "48 89 5C 24 18 55 56 57 41 54 41 55 41 56 41 57 48 8D 6C 24 D9 48 81 EC E0 00 00 00 48 8B 05 ?? ?? ?? ?? 48 33 C4 48 89 45 17 48 8B F2 48 89 54 24 20 4C 8B E9";

    /// <summary>
    /// Written by the detour and consumed by OnFrame; volatile makes the detour's write visible to
    /// the polling code. The fields after it are touched only by OnFrame and the helpers it calls.
    /// </summary>
    private volatile IntPtr _pendingSubsystem;
    private IntPtr _subsystem;
    private bool _active;
    private string _lastText = "";
    /// <summary>
    /// -1 matches no state, so the first state polled after an open counts as a change and is
    /// logged and acted on.
    /// </summary>
    private int _lastState = -1;

    /// <summary>
    /// Returns null when the pattern is not found, so callers get either a hooked instance or
    /// nothing.
    /// </summary>
    public static RenameHandler? Initialize(IReloadedHooks hooks)
    {
        var instance = new RenameHandler();
        if (!instance.Install(hooks))
            return null;
        return instance;
    }

    private bool Install(IReloadedHooks hooks)
    {
        nuint setupAddr = SigScanHelper.FindPattern("Rename_setup", SIG_SETUP, 0);
        if (setupAddr == 0)
        {
            Logger.Log(HandlerName, "FAILED: setup sig not found");
            return false;
        }

        // The hook is activated and then enabled; Dispose only disables it.
        _setupHook = hooks.CreateHook<SetupDelegate>(SetupDetour, (long)setupAddr);
        _setupHook.Activate();
        _setupHook.Enable();
        Logger.Log(HandlerName, $"Setup hook at 0x{setupAddr:X}");
        return true;
    }

    /// <summary>
    /// The original runs first, so the subsystem has been set up before OnFrame starts reading it.
    /// </summary>
    private void SetupDetour(IntPtr subsystem, IntPtr param2)
    {
        _setupHook!.OriginalFunction(subsystem, param2);
        _pendingSubsystem = subsystem;
        Logger.Log(HandlerName, $"Setup fired — subsystem=0x{subsystem:X}");
    }

    public void OnFrame()
    {
        // The volatile field is read once and then cleared, so each setup call opens the screen
        // once and resets the text and state trackers.
        IntPtr pending = _pendingSubsystem;
        if (pending != IntPtr.Zero)
        {
            _pendingSubsystem = IntPtr.Zero;
            _subsystem = pending;
            _active = true;
            _lastText = "";
            _lastState = -1;
            Logger.Log(HandlerName, "Rename OPENED");
        }

        if (!_active || _subsystem == IntPtr.Zero) return;

        try
        {
            int state = Marshal.ReadInt32(_subsystem + OFF_STATE);

            // State 7 ends tracking and calls InvalidateCharaSelect on the program, provided its
            // reference still resolves.
            if (state == 7)
            {
                _active = false;
                _lastText = "";
                _lastState = -1;
                Logger.Log(HandlerName, "Rename CLOSED");

                if (Program.Instance is { } selfRef && selfRef.TryGetTarget(out var program))
                    program.InvalidateCharaSelect();
                return;
            }

            if (state != _lastState)
            {
                Logger.Log(HandlerName, $"State: {_lastState} -> {state}");

                if (state == 3)
                    AnnounceNameScreen();

                // Entering state 4 clears the last text, so the first text read there is spoken
                // whole.
                if (state == 4)
                    _lastText = "";

                _lastState = state;
            }

            if (state == 4)
                TrackTextChanges();
        }
        catch (Exception ex)
        {
            // Any read failure ends tracking, and only a new setup call turns it back on.
            Logger.Log(HandlerName, "OnFrame error: " + ex.Message);
            _active = false;
        }
    }

    private void AnnounceNameScreen()
    {
        var tc = TextCapture.Instance;
        var sm = SpeechManager.Instance;
        if (tc == null || sm == null) return;

        // The heading falls back in order: the current info_message entry with format codes
        // stripped, then two fixed keys. If none is found, no heading is spoken.
        string? heading = null;

        var entry = tc.FindCurrentByTable("info_message");
        if (entry.HasValue)
            heading = TextCapture.StripFormatCodes(entry.Value.Text);

        if (string.IsNullOrEmpty(heading))
            heading = tc.LookupText("info_message", "info_message_playername");

        if (string.IsNullOrEmpty(heading))
            heading = tc.LookupText("info_message", "info_message_playername_option");

        if (!string.IsNullOrEmpty(heading))
        {
            sm.Speak(heading, interrupt: true);
            Logger.Log(HandlerName, "Header: " + heading);
        }

        string currentName = ReadStdString(_subsystem + OFF_FIRST_NAME);
        currentName = StripControlChars(currentName).Trim();
        if (!string.IsNullOrEmpty(currentName))
        {
            // The name and button help are queued behind the heading, which interrupts.
            sm.Speak(currentName, interrupt: false);
            Logger.Log(HandlerName, "Name: " + currentName);
        }

        // Each label falls back to an English default when the lookup returns null.
        string enter = tc.LookupText("key_help_text", "key_help_0058") ?? "Enter Name";
        string restore = tc.LookupText("key_help_text", "key_help_0059") ?? "Restore Default";
        string confirm = tc.LookupText("key_help_text", "key_help_0001") ?? "Confirm";
        string back = tc.LookupText("key_help_text", "key_help_0002") ?? "Back";
        string buttonLine =
            $"{TextProcessor.SquareButton} {enter}, " +
            $"{TextProcessor.TriangleButton} {restore}, " +
            $"{TextProcessor.ConfirmButton} {confirm}, " +
            $"{TextProcessor.CancelButton} {back}";
        sm.Speak(buttonLine, interrupt: false);
        Logger.Log(HandlerName, "Buttons: " + buttonLine);
    }

    /// <summary>
    /// Compares texts with whitespace-only treated as empty and speaks only the difference. Going
    /// from "Ab" to "Abc" says "c", and going from "Abc" to "Ab" also says "c", the removed part.
    /// Clearing the field says "no text", and any other edit speaks the whole new text.
    /// </summary>
    private void TrackTextChanges()
    {
        string rawText = StripControlChars(ReadStdString(_subsystem + OFF_CURRENT_TEXT));

        string? current = string.IsNullOrWhiteSpace(rawText) ? null : rawText;
        string? last = string.IsNullOrWhiteSpace(_lastText) ? null : _lastText;

        if (current == last)
        {
            // The raw text is stored even when nothing is spoken, so whitespace-only changes still
            // update the baseline.
            _lastText = rawText;
            return;
        }

        Logger.Log(HandlerName, $"Text: \"{_lastText}\" -> \"{rawText}\"");

        if (current == null)
        {
            SpeechManager.Instance?.Speak("no text", interrupt: true);
        }
        else if (last == null)
        {
            SpeechManager.Instance?.Speak(current, interrupt: true);
        }
        else if (current.Length > last.Length && current.StartsWith(last))
        {
            SpeechManager.Instance?.Speak(current[last.Length..], interrupt: true);
        }
        else if (current.Length < last.Length && last.StartsWith(current))
        {
            SpeechManager.Instance?.Speak(last[current.Length..], interrupt: true);
        }
        else
        {
            SpeechManager.Instance?.Speak(current.Length > 0 ? current : "no text", interrupt: true);
        }

        _lastText = rawText;
    }

    /// <summary>
    /// Removes characters below U+0020. When none are present, the input string is returned without
    /// building a new one.
    /// </summary>
    private static string StripControlChars(string s)
    {
        if (s.Length == 0) return s;
        bool hasCtrl = false;
        foreach (char c in s)
        {
            if (c < ' ') { hasCtrl = true; break; }
        }
        if (!hasCtrl) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c >= ' ') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads a string object with its length at +0x10 and capacity at +0x18. A capacity of 15 or
    /// less means the bytes sit inline at the object's address; otherwise the first field points to
    /// them. For example, length 5 with capacity 15 reads 5 bytes at addr. A length that is zero,
    /// negative or above 1000 returns "" before any buffer is touched, and bytes decode as UTF-8.
    /// </summary>
    private static string ReadStdString(IntPtr addr)
    {
        long length = Marshal.ReadInt64(addr + STR_LENGTH);
        if (length <= 0 || length > 1000) return "";

        long capacity = Marshal.ReadInt64(addr + STR_CAPACITY);
        IntPtr data = capacity <= STR_SSO_MAX
            ? addr
            : Marshal.ReadIntPtr(addr);

        if (data == IntPtr.Zero) return "";

        byte[] bytes = new byte[length];
        Marshal.Copy(data, bytes, 0, (int)length);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Only the hook is disabled; the tracking fields are left as they are.
    /// </summary>
    public void Dispose()
    {
        _setupHook?.Disable();
        Logger.Log(HandlerName, "Disposed");
    }
}
