/*
 * Watches the character-select object captured by a single setup hook and announces the focused
 * card by polling it each frame. A frame counts only while the screen is in the foreground, judged
 * from the object's state and prompt fields and from MenuHandler.IsBackgroundCovered; leaving the
 * foreground resets the per-visit state. On each visit the intro line is spoken once and the first
 * card is queued behind it. After RenameMenuHandler reports a close by confirm, announcements stay
 * off until the screen leaves the foreground.
 */
using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

// Character select: two cards (index 0 male, index 1 female) read from the subsystem
// captured by the Setup hook and announced on selection change.
internal sealed class CharacterSelectHandler : IFrameHandler, IDisposable
{
    private const string Name = "CharaSelect";

    private IHook<SetupDelegate> _setupHook = null!;

    private const int OffState = 0x48;       // 3 or 4 while the cards are in the foreground
    private const int OffPromptShown = 0x80; // nonzero once Setup has run
    private const int OffSelection = 0x7C;   // focused card index
    private const int CharacterCount = 2;
    /// <summary>
    /// Sentinel that matches no field value likely to be read, so the first valid selection on a
    /// visit is always announced.
    /// </summary>
    private const int SelectionUnknown = int.MinValue;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SetupDelegate(nint thisPtr);

    /// <summary>
    /// Written by SetupDetour and read by OnFrame.
    /// </summary>
    private volatile nint _obj;
    private int _lastSelection = SelectionUnknown;
    private bool _headerAnnounced;
    private bool _queueNextCard;
    private bool _suppressUntilCovered;

    public static CharacterSelectHandler? Initialize(IReloadedHooks hooks)
    {
        var handler = new CharacterSelectHandler();
        return handler.Install(hooks) ? handler : null;
    }

    private bool Install(IReloadedHooks hooks)
    {
        nuint setup = Resolver.ByStrings("CharaSelect.Setup",
            "ui_title_charaSelect_L", "textCharaNameM", "textCharaNameF");
        // An unresolved address fails installation without creating any hook.
        if (setup == 0)
        {
            Logger.Log(Name, "FAILED: character select setup not resolved");
            return false;
        }

        try
        {
            _setupHook = hooks.CreateHook<SetupDelegate>(SetupDetour, (long)setup);
            _setupHook.Activate();
            _setupHook.Enable();
        }
        catch (Exception error)
        {
            Logger.Log(Name, $"FAILED: setup hook at 0x{setup:X16}: {error.Message}");
            // Disables a hook that was created but failed to activate or enable.
            try { _setupHook?.Disable(); } catch { }
            return false;
        }

        Logger.Log(Name, $"Setup hook at 0x{setup:X16}");
        return true;
    }

    private void SetupDetour(nint thisPtr)
    {
        _setupHook.OriginalFunction(thisPtr);
        // A null argument keeps the previously captured object.
        if (thisPtr != 0) _obj = thisPtr;
    }

    public void OnFrame()
    {
        nint obj = _obj;
        // The readable span of OffPromptShown + 1 bytes, 0x81, also covers the state field at 0x48
        // and the four-byte selection at 0x7C through 0x7F.
        if (obj == 0 || !SafeMemory.IsReadable(obj, OffPromptShown + 1))
        {
            return;
        }
        if (!IsInForeground(obj))
        {
            // Resetting here makes a return to the foreground speak the header and focused card
            // again and lifts the rename suppression.
            _lastSelection = SelectionUnknown;
            _headerAnnounced = false;
            _suppressUntilCovered = false;
            return;
        }

        if (RenameMenuHandler.ConsumeClosedByConfirm()) _suppressUntilCovered = true;
        if (_suppressUntilCovered) return;

        // Intro line once per visit, queued ahead of the focused card. Retries per
        // frame until the localisation resolves.
        if (!_headerAnnounced)
        {
            string? header =
                TextCapture.Instance?.LookupText("common_message", "ui_playerselect_0010");
            if (!string.IsNullOrWhiteSpace(header))
            {
                _headerAnnounced = true;
                SpeechManager.Instance?.Speak(header, interrupt: true);
                _queueNextCard = true;
                Logger.Debug(Name, header);
            }
        }

        // Out-of-range values are still recorded, so a move from 0 to -1 and back to 0 announces
        // card 0 again.
        int selection = ReadField<int>(obj, OffSelection);
        if (selection < 0 || selection >= CharacterCount)
        {
            _lastSelection = selection;
            return;
        }
        if (selection == _lastSelection) return;

        _lastSelection = selection;
        // The card that follows the header is spoken without interrupting, so the header is not
        // cut off; later cards interrupt.
        Announce(selection, _queueNextCard);
        _queueNextCard = false;
    }

    private static bool IsInForeground(nint obj)
    {
        if (MenuHandler.IsBackgroundCovered) return false;

        int state = ReadField<int>(obj, OffState);
        // Foreground requires a state of 3 or 4 and a nonzero prompt byte.
        if (state is not (3 or 4) || ReadField<byte>(obj, OffPromptShown) == 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unchecked pointer read; OnFrame calls it only after its readability check on the object.
    /// </summary>
    private static unsafe T ReadField<T>(nint basePtr, int offset) where T : unmanaged
    {
        return *(T*)((byte*)basePtr + offset);
    }

    private static readonly string[] AgentIds = ["14732541", "14732542"];

    private static void Announce(int selection, bool queueBehindHeader)
    {
        var tc = TextCapture.Instance;

        string? name = tc?.LookupText("char_name",
            selection == 0 ? "char_MALE_AGENT" : "char_FEMALE_AGENT");
        string? message = tc?.LookupText("common_message", "ui_playerselect_0020");
        string gender = !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(message)
            ? $"{name} {message}"
            : (!string.IsNullOrWhiteSpace(name) ? name : (selection == 0 ? "Male" : "Female"));
        string announcement = $"ADAMAS Identification Card, Agent ID {AgentIds[selection]}, " +
                              $"Name {gender}, {selection + 1} of {CharacterCount}";
        SpeechManager.Instance?.Speak(announcement, interrupt: !queueBehindHeader);
        Logger.Debug(Name, announcement);
    }

    public void Dispose()
    {
        try { _setupHook?.Disable(); } catch { }
        // A zero object makes OnFrame return at once.
        _obj = 0;
    }
}
