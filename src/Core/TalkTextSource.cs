using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Captions come from the game itself: the talk system asks its text
/// manager for each caption's template, and the finished text is taken
/// from <see cref="FormattedText"/>. The raw template stands in when
/// nothing finished was captured.
///
/// Capture is held as a small nesting level, so it is off outside
/// <see cref="Begin"/> and <see cref="End"/> and the common case pays
/// nothing.
///
/// The name is deliberately a separate memory: the speaker of a caption is
/// the manager's other lookup, and the template carries no name at all.
/// </summary>
internal static class TalkTextSource
{
    private static IHook<ResolveDelegate> _resolveHook;
    private static IHook<SpeakerDelegate> _speakerHook;
    private static bool _installed;

    /// <summary>
    /// Each capture field is per thread, so a lookup on another thread never lands in this thread's
    /// caption, and each thread starts at zero or null.
    /// </summary>
    [ThreadStatic]
    private static int _capturing;

    [ThreadStatic]
    private static int _insideSpeakerLookup;

    [ThreadStatic]
    private static string _template;

    [ThreadStatic]
    private static string _speaker;

    public static bool Available => _installed;

    public static bool Initialize(IReloadedHooks hooks)
    {
        // End takes its finished text from FormattedText, so without that capture there is nothing
        // to return beyond the raw template.
        if (!FormattedText.Available)
        {
            Logger.Log("TalkText", "unavailable: finished-text capture is not installed");
            return false;
        }

        // The speaker lookup is found by the speaker names it references;
        // the talk resolver is the function it calls that references the
        // DLC table format.
        var speakerLookup = Resolver.ByStrings(
            "TalkText.SpeakerName",
            "char_OPERATOR_M",
            "char_OPERATOR_F",
            "char_OPERATOR");

        var resolve = Resolver.CalleeUsing(
            "TalkText.Resolve",
            speakerLookup,
            "_dlc%02d");

        if (resolve == 0)
        {
            Logger.Log("TalkText", "unavailable: talk-text resolver not resolved");
            return false;
        }

        try
        {
            _resolveHook = hooks.CreateHook<ResolveDelegate>(ResolveDetour, (long)resolve);
            _resolveHook.Activate();
            _resolveHook.Enable();
        }
        catch (Exception exception)
        {
            Logger.Log(
                "TalkText",
                $"unavailable: resolver hook at 0x{resolve:X16} failed: {exception.Message}");
            // A failed resolver hook leaves _installed false, so Available reports the source as
            // off.
            TryDisable(_resolveHook);
            return false;
        }

        // A caption without its speaker is half a caption, so the name
        // lookup is captured alongside the template.
        try
        {
            _speakerHook = hooks.CreateHook<SpeakerDelegate>(SpeakerDetour, (long)speakerLookup);
            _speakerHook.Activate();
            _speakerHook.Enable();
        }
        catch (Exception exception)
        {
            Logger.Log(
                "TalkText",
                $"WARN: speaker-name hook failed: {exception.Message} — names will be missing");
            // A failed speaker hook does not fail Initialize: captions still arrive, with a null
            // Speaker.
            TryDisable(_speakerHook);
        }

        _installed = true;
        Logger.Log(
            "TalkText",
            $"resolver hook at 0x{resolve:X16}, speaker hook at 0x{speakerLookup:X16}");
        return true;
    }

    /// <summary>Best-effort removal: the game's text is not worth crashing for.</summary>
    private static void TryDisable(IHook hook)
    {
        try
        {
            hook?.Disable();
        }
        catch
        {
            // The hook could not be confirmed gone; nothing more that matters.
        }
    }

    /// <summary>
    /// Begins one capture: the template and speaker resolved until
    /// <see cref="End"/> are taken as this caption's.
    /// </summary>
    public static void Begin()
    {
        // Each Begin clears template and speaker, so a nested Begin drops whatever the outer
        // capture had gathered so far.
        _capturing++;
        _template = null;
        _speaker = null;
        FormattedText.Begin();
    }

    public static Line End()
    {
        // The floor at zero keeps an unmatched End from driving the level negative; it still
        // returns a Line.
        if (_capturing > 0)
        {
            _capturing--;
        }

        // Finished text wins; the raw template stands in when nothing
        // finished was captured.
        var resolved = FormattedText.End();
        // Text is null when neither the finished text nor the template was captured.
        var line = new Line(Speaker: _speaker, Text: resolved ?? _template);
        _template = null;
        _speaker = null;
        return line;
    }

    private static unsafe nint ResolveDetour(nint manager, nint key, nint param3)
    {
        // The original always runs first and its result is returned unchanged; capture only reads
        // it.
        var result = _resolveHook.OriginalFunction(manager, key, param3);

        // Outside a speaker lookup only: the name resolves through here too,
        // and it is not the caption.
        if (_capturing > 0 && _insideSpeakerLookup == 0 && result != 0)
        {
            try
            {
                // The template pointer sits 16 bytes into the result.
                if (!SafeMemory.IsReadable(result + 16, 8))
                {
                    return result;
                }

                var template = *(nint*)(result + 16);
                if (template != 0 && SafeMemory.IsReadable(template, 1))
                {
                    _template = Marshal.PtrToStringUTF8(template);
                }
            }
            catch
            {
                // A template that cannot be read is one no sighted listener
                // is reading either.
            }
        }

        return result;
    }

    /// <summary>
    /// Names the caption's speaker: the manager's lookup hands back the
    /// name, which is copied while a capture is open.
    /// </summary>
    private static unsafe nint SpeakerDetour(nint manager, nint key, nint param3)
    {
        // The counter wraps the original call because the name lookup resolves through
        // ResolveDetour, which must not take the name for the template. The finally keeps the
        // counter balanced if the call throws.
        _insideSpeakerLookup++;

        nint result;
        try
        {
            result = _speakerHook.OriginalFunction(manager, key, param3);
        }
        finally
        {
            _insideSpeakerLookup--;
        }

        // Only the first byte is checked; the string itself is read up to its terminator.
        if (_capturing > 0 && result != 0 && SafeMemory.IsReadable(result, 1))
        {
            try
            {
                // Copied now: the memory belongs to the game.
                _speaker = Marshal.PtrToStringUTF8(result);
            }
            catch
            {
                // The panel still shows the text; nothing else is load-bearing.
            }
        }

        return result;
    }

    public static void Dispose()
    {
        _installed = false;
        TryDisable(_resolveHook);
        TryDisable(_speakerHook);
    }

    /// <param name="Speaker">The name the panel shows.</param>
    /// <param name="Text">What the caption showed.</param>
    internal readonly record struct Line(string Speaker, string Text)
    {
        /// <summary>
        /// False for a null, empty or whitespace-only Text.
        /// </summary>
        public bool HasText => !string.IsNullOrWhiteSpace(Text);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint ResolveDelegate(nint manager, nint key, nint param3);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint SpeakerDelegate(nint manager, nint key, nint param3);
}
