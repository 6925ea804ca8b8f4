using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

// Captures the completed text from the game's text formatter without
// changing presentation. The finish function is resolved from the two
// substitution engines it calls, then hooked to read its returned text.
internal static class FormattedText
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint FinishDelegate(nint formatter);

    private static IHook<FinishDelegate>? _hook;
    private static bool _installed;

    /// <summary>
    /// Thread-static depth lets Begin and End nest per thread; only calls inside a Begin/End pair
    /// on the capturing thread are recorded.
    /// </summary>
    [ThreadStatic] private static int _captureDepth;
    [ThreadStatic] private static string? _captured;

    public static bool Available => _installed;

    public static bool Initialize(IReloadedHooks hooks)
    {
        nuint bracket = Resolver.ByStrings("TextSubstBracket",
            ["char_name", "field_name", "[c%d]", "[d%d]", "[m%d]", "[a%d]"]);
        nuint brace = Resolver.ByStrings("TextSubstBrace",
            ["char_name", "field_name", "{c%d}", "{d%d}", "{m%d}", "{a%d}"]);
        // The finish function is the sole caller of the bracket engine, and it must also call the
        // brace engine to be accepted.
        nuint finish = Resolver.UniqueCaller("FormattedText.Finish", bracket);
        if (finish == 0 || brace == 0)
        { Logger.Log("FormattedText", "unavailable: finish function not resolved"); return false; }
        if (!Resolver.Calls(finish, brace))
        {
            Logger.Log("FormattedText", "unavailable: candidate does not call both substitution engines");
            return false;
        }
        try
        {
            _hook = hooks.CreateHook<FinishDelegate>(FinishDetour, (long)finish);
            _hook.Activate();
            _hook.Enable();
        }
        catch (Exception ex)
        {
            Logger.Log("FormattedText", $"unavailable: hook at 0x{finish:X16} failed: {ex.Message}");
            try { _hook?.Disable(); } catch { }
            return false;
        }
        _installed = true;
        Logger.Log("FormattedText", $"finish hook installed at 0x{finish:X16}");
        return true;
    }

    public static void Begin()
    {
        _captureDepth++;
        // Begin discards earlier text so End returns only what this scope formatted; with nesting,
        // the innermost latest call wins.
        _captured = null;
    }

    // Returns the formatter's completed UTF-8 text. Null means the hook did
    // not run or the text is blank; the caller then keeps its own string.
    public static string? End()
    {
        if (_captureDepth > 0) _captureDepth--;
        var value = _captured;
        _captured = null;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static nint FinishDetour(nint formatter)
    {
        // The original always runs first and its result is returned unchanged, so capture never
        // alters what the game shows.
        nint result = _hook!.OriginalFunction(formatter);
        if (_captureDepth > 0 && result != 0)
        {
            // Read failures are swallowed so the detour never throws into the game.
            try { _captured = Marshal.PtrToStringUTF8(result); }
            catch { }
        }
        return result;
    }

    public static void Dispose()
    {
        _installed = false;
        try { _hook?.Disable(); } catch { }
    }
}
