/*
 * Hooks the native function that opens the story title logo and posts an announcement when the
 * logo object's fields show it has just opened. OpeningFunction finds a candidate by its strings
 * and accepts it only if the title class's virtual slot 2 references it. Install hooks that
 * address and stores the class vtable. Each hooked call runs the original first and then
 * CaptureOpening, which checks the object's vtable and state fields before posting.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class EventTitleHandler : IDisposable
{
    /// <summary>
    /// StdCall with a single pointer argument is the signature the hook is created with.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EnterDelegate(nint title);
    private readonly NativeMenuMemory _memory = new("EventTitle", false);
    private IHook<EnterDelegate> _enter;
    private nuint _vtable;

    internal static nuint OpeningFunction()
    {
        GameClass title = Resolver.Class(Resolver.Ui("UIEventTitleLogo"));
        nuint function = Resolver.ByStrings("eventTitle.open", "groupEnterTitle", "groupStayTitle");
        if (title is null || function == 0 || !GameImage.TryToRva(title.Virtual(2), out uint updateRva) || !GameImage.TryToRva(function, out uint rva)) return 0;
        // Finding the strings alone is not enough; the function must also be referenced from the
        // class's update slot, otherwise the hook is not installed.
        if (!GameImage.ReferencedFunctions(updateRva).Contains(rva))
        {
            Logger.Log("EventTitle", "opening callback ownership mismatch; disabled");
            return 0;
        }
        return function;
    }

    public bool Install(IReloadedHooks hooks)
    {
        nuint opening = OpeningFunction();
        GameClass title = Resolver.Class(Resolver.Ui("UIEventTitleLogo"));
        if (opening == 0 || title is null) return false;
        // _vtable stays 0 until this point, and CaptureOpening treats 0 as a mismatch.
        _vtable = title.Vftable;
        try
        {
            _enter = hooks.CreateHook<EnterDelegate>(new(Enter), (long)opening);
            _enter.Activate();
            _enter.Enable();
            Logger.Log("EventTitle", "Native story title opening bound");
            return true;
        }
        catch (Exception error)
        {
            // If Activate or Enable throws, any hook already created is disabled before Install
            // reports false.
            _enter?.Disable();
            Logger.Log("EventTitle", "Opening hook unavailable: " + error.Message);
            return false;
        }
    }

    private void Enter(nint title)
    {
        // The original runs first, so the fields read next already reflect the opening.
        _enter.OriginalFunction(title);
        CaptureOpening(title);
    }

    internal void CaptureOpening(nint title)
    {
        try
        {
            _memory.BeginCapture();
            using var scope = _memory.BeginReadScope();
            if (!_memory.Read(title, 0, out nuint type, "title.type")) return;
            // Only an object whose first field equals the stored vtable is read further.
            if (_vtable == 0 || type != _vtable)
            {
                _memory.Fail("title.typeMismatch");
                return;
            }
            if (!_memory.Read(title, 64, out int current, "title.currentState") || !_memory.Read(title, 68, out int next, "title.nextState") || !_memory.Read(title, 113, out byte opened, "title.open") || !_memory.Read(title, 114, out byte visible, "title.shown")) return;
            // The announcement is posted only when the current state is 2, the next state is 3 and
            // both flag bytes are 1.
            if (current != 2 || next != 3 || opened != 1 || visible != 1) return;
            NativeAnnouncements.Post(ModText.Get("StartupGameTitle"));
            Logger.Log("EventTitle", "Story title logo opened");
        }
        catch (Exception error)
        {
            // Exceptions are recorded through Fail rather than rethrown, so they do not escape
            // into the hooked native call.
            _memory.Fail("title.capture: " + error.Message);
        }
    }

    public void Dispose() => _enter?.Disable();
}
