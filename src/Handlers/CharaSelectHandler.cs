/*
 * Hooks two native functions found by byte-pattern scan: a setup routine whose argument is kept as
 * the character-select object, and an input routine whose return value of 0 or 1 is taken as the
 * focused card. The detours only record state and build text, which they hand to OnFrame through
 * the volatile _pendingSpeech. OnFrame speaks that text and polls the captured object, dropping it
 * once its close flag is set or its memory is no longer live. An outside request through
 * InvalidateOnResume is turned by OnFrame into a flag that the next input call acts on by reading
 * the stored selection field.
 */
using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

// Subsystem offsets:
//   +0x7C: current selection index
//   +0xC:  close flag (0=active, nonzero=closing)
internal sealed class CharaSelectHandler : IFrameHandler, IDisposable
{
    private const string HandlerName = "CharaSelect";

    private IHook<CharaSetupDelegate>? _hookSetup;
    private IHook<GetAvatarInputDelegate>? _hookGetInput;

    /// <summary>
    /// Indexed by card number; every caller passes only 0 or 1, so the lookup stays in range.
    /// </summary>
    private static readonly string[] AgentIds = ["14732541", "14732542"];

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CharaSetupDelegate(nint thisPtr);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetAvatarInputDelegate();

    private const string SIG_CHARA_SETUP =
        "40 55 53 57 48 8D 6C 24 B9 48 81 EC C0 00 00 00 48 8B 05 51 94 4F 01 48 33 C4 48 89 45 37 48 8B F9";
    private const string SIG_GET_AVATAR_INPUT =
        "48 83 EC 38 E8 D7 4B FE FF 45 33 C9 C7 44 24 20 00 00 00 00 48 8B C8 45 33 C0 41 8D 51 33";

    /// <summary>
    /// Written by GetInputDetour and cleared by OnFrame once spoken; a newer text written before
    /// OnFrame runs replaces the older one.
    /// </summary>
    private volatile string? _pendingSpeech;
    private nint _subsystem;
    /// <summary>
    /// -1 means unknown, so the next input of 0 or 1 always differs from it and is announced.
    /// </summary>
    private int _lastSelection = -1;
    private const int OFF_CLOSE_FLAG = 0xC;
    private const int OFF_CURRENT_SELECTION = 0x7C;

    /// <summary>
    /// Set by other code; OnFrame consumes it and passes the work to the next GetInputDetour call
    /// via _needsReannounce.
    /// </summary>
    internal volatile bool InvalidateOnResume;
    private bool _needsReannounce;
    private bool _closeLogged;

    public static CharaSelectHandler? Initialize(IReloadedHooks hooks)
    {
        var handler = new CharaSelectHandler();
        if (!handler.Install(hooks)) return null;
        return handler;
    }

    /// <summary>
    /// The two hooks are installed independently, so the handler is kept when at least one pattern
    /// is found and dropped only when both are missing.
    /// </summary>
    private bool Install(IReloadedHooks hooks)
    {
        bool anyHooked = false;

        nuint setupAddr = SigScanHelper.FindPattern("CharaSelect_setup", SIG_CHARA_SETUP);
        if (setupAddr != 0)
        {
            _hookSetup = hooks.CreateHook<CharaSetupDelegate>(SetupDetour, (long)setupAddr);
            _hookSetup.Activate(); _hookSetup.Enable();
            Logger.Log(HandlerName, $"Setup hook at 0x{setupAddr:X}");
            anyHooked = true;
        }
        else Logger.Log(HandlerName, "WARNING: setup sig not found");

        nuint getInputAddr = SigScanHelper.FindPattern("CharaSelect_getInput", SIG_GET_AVATAR_INPUT);
        if (getInputAddr != 0)
        {
            _hookGetInput = hooks.CreateHook<GetAvatarInputDelegate>(GetInputDetour, (long)getInputAddr);
            _hookGetInput.Activate(); _hookGetInput.Enable();
            Logger.Log(HandlerName, $"GetInput hook at 0x{getInputAddr:X}");
            anyHooked = true;
        }
        else Logger.Log(HandlerName, "WARNING: getInput sig not found");

        return anyHooked;
    }

    private void SetupDetour(nint thisPtr)
    {
        // The original runs first so the object is fully set up before its pointer is stored; the
        // selection is then reset so the first input on this visit is announced.
        _hookSetup!.OriginalFunction(thisPtr);
        _subsystem = thisPtr;
        _lastSelection = -1;
        _closeLogged = false;
        Logger.Log(HandlerName, $"Setup captured subsystem=0x{thisPtr:X16}");

        string? intro = TextCapture.Instance?.LookupText("common_message", "ui_playerselect_0010");
        if (!string.IsNullOrEmpty(intro))
        {
            SpeechManager.Instance?.Speak(intro, interrupt: true);
            Logger.Log(HandlerName, "[INT] " + intro);
        }
    }

    private int GetInputDetour()
    {
        int result = _hookGetInput!.OriginalFunction();

        // Seeds _lastSelection from field +0x7C, so if the input result below equals it the card
        // is not announced twice; if the result differs, that announcement replaces this one.
        if (_needsReannounce)
        {
            _needsReannounce = false;
            int sel = ReadCurrentSelection();
            if (sel >= 0)
            {
                _lastSelection = sel;
                _pendingSpeech = BuildCharacterSpeech(sel);
                Logger.Log(HandlerName, $"Re-entry: card {sel} focused (native +0x7C)");
            }
            else
            {
                _lastSelection = -1;
                Logger.Log(HandlerName, "Re-entry: selection unknown, reset");
            }
        }

        // Return values other than 0 or 1 are ignored and leave _lastSelection unchanged.
        if (result is 0 or 1 && result != _lastSelection)
        {
            _lastSelection = result;
            _pendingSpeech = BuildCharacterSpeech(result);
            Logger.Log(HandlerName, $"Input: {result} → {_pendingSpeech}");
        }

        return result;
    }

    private static string BuildCharacterSpeech(int charIndex)
    {
        var tc = TextCapture.Instance;
        string charName = charIndex == 0 ? "char_MALE_AGENT" : "char_FEMALE_AGENT";
        string? name = tc?.LookupText("char_name", charName);
        string? message = tc?.LookupText("common_message", "ui_playerselect_0020");
        string? composed;
        // Falls back from name plus message, to the name alone, to a literal "Male" or "Female"
        // when lookups are empty.
        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(message))
            composed = $"{name} {message}";
        else if (!string.IsNullOrEmpty(name)) composed = name;
        else composed = charIndex == 0 ? "Male" : "Female";

        // For charIndex 1 this uses the second Agent ID and ends with "2 of 2".
        return $"ADAMAS Identification Card, Agent ID {AgentIds[charIndex]}, Name {composed}, {charIndex + 1} of 2";
    }

    private int ReadCurrentSelection()
    {
        // Returns -1 when no object is captured, the read throws, or the stored value is outside
        // 0..1.
        if (_subsystem == 0) return -1;
        try
        {
            int idx = System.Runtime.InteropServices.Marshal.ReadInt32(_subsystem + OFF_CURRENT_SELECTION);
            if (idx == 0 || idx == 1) return idx;
        }
        catch { }
        return -1;
    }

    public void OnFrame()
    {
        if (InvalidateOnResume)
        {
            InvalidateOnResume = false;
            _needsReannounce = true;
            Logger.Log(HandlerName, "Invalidated — deferred to next GetInput");
        }

        string? pending = _pendingSpeech;
        if (pending != null)
        {
            _pendingSpeech = null;
            SpeechManager.Instance?.Speak(pending, interrupt: true);
        }

        nint sub = _subsystem;
        if (sub == 0) return;

        // A dead object is forgotten together with the selection and log state, so the next setup
        // starts fresh.
        if (!SafeMemory.IsLiveObject(sub))
        {
            Logger.Log(HandlerName, $"Subsystem unreadable, clearing (was 0x{sub:X16})");
            _subsystem = 0;
            _lastSelection = -1;
            _closeLogged = false;
            return;
        }

        try
        {
            // A nonzero close flag drops the object; after that OnFrame returns at the zero check,
            // and _closeLogged is reset only by SetupDetour or the unreadable path.
            int closeFlag = System.Runtime.InteropServices.Marshal.ReadInt32(sub + OFF_CLOSE_FLAG);
            if (closeFlag != 0)
            {
                if (!_closeLogged)
                {
                    Logger.Log(HandlerName, $"Close detected via +0xC={closeFlag}, clearing subsystem=0x{sub:X16}");
                    _closeLogged = true;
                }
                _subsystem = 0;
                _lastSelection = -1;
            }
        }
        catch { }
    }

    /// <summary>
    /// The hooks are disabled but kept.
    /// </summary>
    public void Dispose()
    {
        _hookSetup?.Disable();
        _hookGetInput?.Disable();
        Logger.Log(HandlerName, "Disposed");
    }
}
