/*
 * Two layers of input suppression are switched together here. InputProcessorGate hooks the game's
 * input processor, found through Resolver, and its detour skips the original while Suppress is
 * set. InputSuppression.Set flips that flag and InputInjection.StripAllControllerInputs at once,
 * so the game does no input processing and the raw XInput packets also read as all zero. Dispose
 * releases both before it disables the hook.
 */
using System;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Full-screen input suppression, done at the game's own input processor:
/// while Suppress is set, the processor is skipped entirely.
/// </summary>
internal static class InputProcessorGate
{
    private const string Tag = "InputProc";
    public static volatile bool Suppress;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ProcessDelegate(nint context);

    private static IHook<ProcessDelegate>? _hook;
    private static bool _hooked;

    public static bool Hooked => _hooked;

    public static bool Initialize(IReloadedHooks hooks)
    {
        var processor = Resolver.InputProcessor("input processor");
        // A zero address means the resolver found nothing, so no hook is created, Hooked stays
        // false and InputSuppression.Ready reports false.
        if (processor == 0)
        {
            Logger.Log(Tag, "unavailable: input processor not resolved");
            return false;
        }
        try
        {
            _hook = hooks.CreateHook<ProcessDelegate>(ProcessDetour, (long)processor);
            _hook.Activate();
            _hook.Enable();
            _hooked = true;
            Logger.Log(Tag, $"installed: processor=0x{processor:X16}");
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(Tag, "unavailable: processor hook failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Skip the game's input processor while suppressed; otherwise run it unchanged.
    /// </summary>
    private static void ProcessDetour(nint context)
    {
        // Returning early means the game processes no input for that call, and the context is left
        // as it was.
        if (Suppress)
            return;
        _hook!.OriginalFunction(context);
    }

    public static void Dispose()
    {
        // The flag is cleared first, so if Disable throws, the still-active detour goes back to
        // calling the original processor.
        Suppress = false;
        try
        {
            // The pattern is false when _hook is null, for example after a failed Initialize, so a
            // hook that was never installed is not touched.
            if (_hook is { IsHookActivated: true, IsHookEnabled: true })
                _hook.Disable();
        }
        catch (Exception e)
        {
            Logger.Log(Tag, "disable failed: " + e.Message);
        }
    }
}



internal static class InputSuppression
{
    private const string Tag = "InputSuppress";

    public static void Initialize(IReloadedHooks hooks)
    {
        bool inputProcessor = InputProcessorGate.Initialize(hooks);
        Logger.Log(Tag, $"initialized: inputProcessor={inputProcessor}");
    }

    public static bool Ready => InputProcessorGate.Hooked;

    public static void Set(bool on)
    {
        // The processor gate alone does nothing when the hook is missing, and then the zeroed
        // XInput packets still keep controller input out.
        InputProcessorGate.Suppress = on;
        InputInjection.StripAllControllerInputs = on;
    }

    public static void Dispose()
    {
        Set(false);
        InputProcessorGate.Dispose();
    }
}
