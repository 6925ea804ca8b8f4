/*
 * Speaks adventure dialog and narration lines by hooking the native routines that set each line.
 * Each detour brackets the original call with TalkTextSource Begin and End to collect the text and
 * speaker produced during that call, then speaks them as "speaker: text". A separate destructor
 * hook and the static subtitle pointer let IsDialogActive tell whether a subtitle object is still
 * live and showing. Install needs TalkTextSource to initialize and at least one of the two line
 * hooks to succeed.
 */
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>Adventure dialog and narration lines, spoken with their speakers.</summary>
internal sealed class DialogHandler : IDisposable
{
    private const string Name = "Dialog";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void SubtitleLineDelegate(nint talkObj);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void NarrationLineDelegate(nint talkObj, nint request, nint speaker);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint DtorDelegate(nint thisPtr, uint flags);

    private IHook<SubtitleLineDelegate>? _subtitleHook;
    private IHook<NarrationLineDelegate>? _narrationHook;
    private IHook<DtorDelegate>? _subtitleDtorHook;

    private const int OffVoiceFlag = 0xB4;
    private const int OffSpeakerString = 0x108;
    private const int OffNamePlateShown = 0x14E;
    private const int OffState = 0x48;

    /// <summary>
    /// The most recent subtitle object seen by the line hook; it is cleared when that object is
    /// destroyed or the handler is disposed.
    /// </summary>
    private static volatile nint _subtitleObj;
    /// <summary>
    /// Expected vtable of the subtitle class; it stays zero when the class is unresolved, which
    /// makes IsDialogActive always return false.
    /// </summary>
    private static nuint _subtitleVftable;

    /// <summary>True while the engine shows a dialog talk (state != 0); false once hidden or the object is reset.</summary>
    public static unsafe bool IsDialogActive
    {
        get
        {
            // Read once into a local because the volatile field can be cleared by the destructor
            // hook during the check.
            var obj = _subtitleObj;
            if (obj == nint.Zero || _subtitleVftable == 0) return false;
            if (!SafeMemory.IsReadable(obj, OffState + 4)) return false;
            // The object's first pointer must still be the subtitle vtable, which rejects memory
            // that now holds something else.
            if (*(nint*)obj != (nint)_subtitleVftable) return false;
            return *(uint*)((byte*)obj + OffState) != 0;
        }
    }

    /// <summary>
    /// Returns null, with everything already released, when no line hook could be installed.
    /// </summary>
    public static DialogHandler? Initialize(IReloadedHooks hooks)
    {
        var h = new DialogHandler();
        if (h.Install(hooks))
            return h;
        h.Dispose();
        return null;
    }

    private bool Install(IReloadedHooks hooks)
    {
        if (!TalkTextSource.Initialize(hooks))
        {
            Logger.Log(Name, "FAILED: dialog text capture unavailable");
            return false;
        }
        // Each builder's address is located from its set of strings; zero means it was not found.
        var subtitleAddr = Resolver.ByStrings(
            "Subtitle.SetLine",
            "textSubtitle",
            "textMsgName",
            "ui_msg_name",
            "No Text");
        var narrationAddr = Resolver.ByStrings(
            "Narration.SetLine",
            "ui_msg_narration_center_pos",
            "ui_msg_narration_top_pos");

        // A failure of the destructor hook only logs a warning and does not stop Install.
        var subtitleClass = Resolver.Class(Resolver.Ui("UITalkSubtitle"));
        if (subtitleClass != null)
        {
            _subtitleVftable = subtitleClass.Vftable;
            var dtorTarget = Resolver.HookTarget(subtitleClass.Virtual(0));
            if (dtorTarget != 0)
            {
                try
                {
                    _subtitleDtorHook = hooks.CreateHook<DtorDelegate>(SubtitleDtorDetour, (long)dtorTarget);
                    _subtitleDtorHook.Activate();
                    _subtitleDtorHook.Enable();
                }
                catch (Exception ex)
                {
                    Logger.Log(Name, $"WARN: subtitle dtor hook skipped: {ex.Message}");
                    try { _subtitleDtorHook?.Disable(); }
                    catch { }
                }
            }
        }
        else
        {
            Logger.Log(Name, "WARN: UITalkSubtitle class unresolved — dialog-active reporting disabled");
        }

        // Install succeeds if either line hook is live.
        var any = false;
        if (subtitleAddr != 0)
        {
            try
            {
                _subtitleHook = hooks.CreateHook<SubtitleLineDelegate>(SubtitleDetour, (long)subtitleAddr);
                _subtitleHook.Activate();
                _subtitleHook.Enable();
                Logger.Log(Name, $"Subtitle line hook at 0x{subtitleAddr:X16}");
                any = true;
            }
            catch (Exception ex)
            {
                Logger.Log(Name, $"FAILED: subtitle hook at 0x{subtitleAddr:X16}: {ex.Message}");
                try { _subtitleHook?.Disable(); }
                catch { }
            }
        }
        else
        {
            Logger.Log(Name, "WARNING: subtitle line builder not resolved — character dialog will be silent");
        }

        if (narrationAddr != 0)
        {
            try
            {
                _narrationHook = hooks.CreateHook<NarrationLineDelegate>(NarrationDetour, (long)narrationAddr);
                _narrationHook.Activate();
                _narrationHook.Enable();
                Logger.Log(Name, $"Narration line hook at 0x{narrationAddr:X16}");
                any = true;
            }
            catch (Exception ex)
            {
                Logger.Log(Name, $"FAILED: narration hook at 0x{narrationAddr:X16}: {ex.Message}");
                try { _narrationHook?.Disable(); }
                catch { }
            }
        }
        else
        {
            Logger.Log(Name, "WARNING: narration line builder not resolved — narration will be silent");
        }

        return any;
    }

    private void SubtitleDetour(nint talkObj)
    {
        _subtitleObj = talkObj;
        var voiced = false;
        string? dialogSpeaker = null;
        try
        {
            // Voice flag and speaker are read before the original call; a failed read leaves them
            // unvoiced and null.
            voiced = ReadField<byte>(talkObj, OffVoiceFlag) != 0;
            dialogSpeaker = SafeMemory.ReadStdString(talkObj + OffSpeakerString, null);
        }
        catch { }

        // Begin and End bracket the original call, and End sits in finally so capture is closed
        // even when the original throws.
        TalkTextSource.Begin();
        try
        {
            _subtitleHook!.OriginalFunction(talkObj);
        }
        finally
        {
            var line = TalkTextSource.End();
            var nameVisible = false;
            try
            {
                // The name plate flag is read after the original call, once that call has set up
                // the line.
                nameVisible = ReadField<byte>(talkObj, OffNamePlateShown) != 0;
            }
            catch { }
            // A non-empty speaker string on the object is preferred over the captured speaker, and
            // either is dropped when no name plate is shown.
            var speaker = string.IsNullOrEmpty(dialogSpeaker) ? line.Speaker : dialogSpeaker;
            Announce(nameVisible ? speaker : null, line.Text, voiced);
        }
    }

    private nint SubtitleDtorDetour(nint thisPtr, uint flags)
    {
        if (thisPtr == _subtitleObj)
            _subtitleObj = nint.Zero;
        return _subtitleDtorHook!.OriginalFunction(thisPtr, flags);
    }

    private void NarrationDetour(nint talkObj, nint request, nint speaker)
    {
        string? narSpeaker = null;
        try
        {
            // A null speaker pointer leaves the captured speaker to be used instead.
            if (speaker != nint.Zero)
                narSpeaker = Marshal.PtrToStringUTF8(speaker);
        }
        catch { }

        TalkTextSource.Begin();
        try
        {
            _narrationHook!.OriginalFunction(talkObj, request, speaker);
        }
        finally
        {
            var line = TalkTextSource.End();
            // Narration is always treated as unvoiced, so the voiced-line setting never suppresses
            // it.
            Announce(narSpeaker ?? line.Speaker, line.Text, voiced: false);
        }
    }

    private static void Announce(string? speaker, string? text, bool voiced)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        // Voiced lines are spoken only when the VoicedSubtitleSpeech setting allows it; otherwise
        // they are only logged.
        if (voiced && !Logger.Settings.VoicedSubtitleSpeech)
        {
            Logger.Debug(Name, $"voiced line suppressed: {text}");
            return;
        }

        // A blank speaker gives the bare text; otherwise the result is, for example, "Name:
        // Hello".
        var line = string.IsNullOrWhiteSpace(speaker) ? text : speaker + ": " + text;
        SpeechManager.Instance?.Speak(line, true, null);
        Logger.Debug(Name, $"[{(voiced ? "voiced" : "text")}] {line}");
    }

    /// <summary>
    /// Reads with no readability check, so callers wrap it in try.
    /// </summary>
    private static unsafe T ReadField<T>(nint basePtr, int offset) where T : unmanaged
        => *(T*)((byte*)basePtr + offset);

    public void Dispose()
    {
        // Each disable has its own try, so one failure does not leave the other hooks active.
        try { _subtitleHook?.Disable(); }
        catch { }
        try { _narrationHook?.Disable(); }
        catch { }
        try { _subtitleDtorHook?.Disable(); }
        catch { }
        // Clearing the static state makes IsDialogActive return false after disposal.
        _subtitleObj = nint.Zero;
        _subtitleVftable = 0;
        TalkTextSource.Dispose();
    }
}
