/*
 * Drives the game's own yes/no and info dialogs by calling native functions whose addresses come
 * from the options menu's resolved call lists. Before touching native state, each entry point
 * walks the window manager's list through ValidateManager and gives up (false or zero) when any
 * dialog window looks malformed. ConfirmReset builds a caption request in stack memory, copies it
 * into a window descriptor and opens the yes/no dialog; ResetResult and CloseReset then poll and
 * close it. ShowResource fills an info-window request with a prefixed resource key between native
 * construct and destroy calls, and ErrorReady and CloseError follow it.
 */
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X86;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static EVROTEC.Accessibility.Core.NativeMenuMemory;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeOptionsDialogs
{
    private readonly Getter _manager;
    private readonly Copy _copy;
    private readonly Show _yesNo;
    private readonly Show _info;
    private readonly Result _result;
    private readonly Ready _ready;
    private readonly Action _closeYesNo;
    private readonly Action _closeInfo;
    private readonly NativeCategoryList.Build _infoConstruct;
    private readonly NativeCategoryList.Build _infoDestroy;
    private readonly NativeMenuMemory _memory = new(nameof(NativeOptionsDialogs));

    internal NativeOptionsDialogs(NativeOptionsAnchors.Menu menu)
    {
        _copy = NativeOptionsAnchors.Function<Copy>(menu.CategoryCalls[9]);
        _yesNo = NativeOptionsAnchors.Function<Show>(menu.CategoryCalls[11]);
        _result = NativeOptionsAnchors.Function<Result>(menu.DialogCalls[1]);
        _closeYesNo = NativeOptionsAnchors.Function<Action>(menu.DialogCalls[12]);
        _info = NativeOptionsAnchors.Function<Show>(menu.ItemCalls[50]);
        _infoConstruct = NativeOptionsAnchors.Function<NativeCategoryList.Build>(menu.ItemCalls[49]);
        _infoDestroy = NativeOptionsAnchors.Function<NativeCategoryList.Build>(menu.ItemCalls[51]);
        _ready = NativeOptionsAnchors.Function<Ready>(menu.InfoCalls[1]);
        _closeInfo = NativeOptionsAnchors.Function<Action>(menu.InfoCalls[4]);
        // The call list must resolve with three entries; otherwise construction throws, so no
        // instance exists with a half-resolved set of functions.
        nuint[] infoShowCalls = NativeOptionsAnchors.Calls(menu.ItemCalls[50], 3, "dialogs.infoShowCalls") ?? throw new InvalidOperationException("Native info window call graph changed");
        _manager = NativeOptionsAnchors.Function<Getter>(infoShowCalls[0]);
    }

    internal unsafe bool ConfirmReset(string caption)
    {
        if (!ValidateManager())
            return false;
        // All three buffers are on the stack and zeroed, so any field not written below is zero
        // when the native copy reads answer.
        byte* answer = stackalloc byte[112], window = stackalloc byte[112], text = stackalloc byte[32];
        new Span<byte>(answer, 112).Clear(); new Span<byte>(window, 112).Clear(); new Span<byte>(text, 32).Clear();
        // The terminator lets native code read the caption as a C string, and the counts below
        // exclude it: "Reset" gives 6 bytes, 5 at text+16 and Math.Max(16, 5) = 16 at text+24.
        byte[] title = Encoding.UTF8.GetBytes(caption + "\0");
        // Pinning keeps the caption at one address while text points into it and both native calls
        // run.
        fixed (byte* bytes = title)
        {
            *(nint*)text = (nint)bytes;
            *(nint*)(text + 16) = title.Length - 1;
            *(nint*)(text + 24) = Math.Max(16, title.Length - 1);
            *(int*)answer = 0x4E65;
            *(int*)(answer + 4) = -1;
            *(nint*)(answer + 8) = (nint)text;
            *(nint*)(answer + 16) = (nint)(text + 32);
            *(nint*)(answer + 24) = (nint)(text + 32);
            *(int*)(answer + 56) = 1;
            *(int*)(answer + 60) = 300231;
            *(nint*)(answer + 96) = 15;
            answer[108] = 1;
            // Offset 8 of answer holds text, and offsets 16 and 24 both hold the address just past
            // its 32 bytes; _copy then fills window from answer, and _yesNo opens the dialog from
            // window.
            _copy((nint)window, (nint)answer);
            _yesNo(0, (nint)window);
        }
        // True only means the dialog was requested; the player's choice is read later through
        // ResetResult.
        return true;
    }

    internal bool ShowError(string localizedMessage)
    {
        // Maps a localized message back to its key by comparing it with the current translation of
        // three keys; the first match wins, and any other text returns false without calling
        // native code.
        string? resource = new[] { "AccessSaveFailed", "AccessEngineUnavailable", "AccessVoiceUnavailable" }.FirstOrDefault(key => ModText.Get(key) == localizedMessage);
        return resource is not null && ShowResource(resource);
    }

    internal unsafe bool ShowResource(string resource)
    {
        if (!ValidateManager())
            return false;
        // The zeroed request goes through the native constructor before use, and the finally block
        // destroys it on every path, including the key-length exit.
        byte* request = stackalloc byte[200];
        new Span<byte>(request, 200).Clear();
        _infoConstruct((nint)request);
        try
        {
            // The key and its terminator must fit the 64 bytes at offset 4:
            // "AccessEngineUnavailable" gives 10 + 23 + 1 = 34 bytes.
            byte[] key = Encoding.ASCII.GetBytes("__evrotec_" + resource + "\0");
            if (key.Length > 64)
                return _memory.Fail("dialogs.keyLength");
            key.CopyTo(new Span<byte>(request + 4, 64));
            request[188] = 1;
            _info(0, (nint)request);
        }
        finally
        {
            _infoDestroy((nint)request);
        }
        return true;
    }

    /// <summary>
    /// ResetResult reports 0 when the window check fails, which DialogState treats as no answer
    /// yet.
    /// </summary>
    internal int ResetResult() => ValidateManager() ? _result() : 0;
    internal void CloseReset() { if (ValidateManager()) _closeYesNo(); }
    internal bool ErrorReady() => ValidateManager() && _ready() != 0;
    internal void CloseError() { if (ValidateManager()) _closeInfo(); }

    /// <summary>
    /// Reads the manager's window array as a vector at offset 0x50 of 8-byte entries bounded by
    /// 4096 and returns false on any unreadable field. Null entries, entries with flag bit 0 set
    /// and windows whose type is not 26 or 27 are skipped; an empty list passes.
    /// </summary>
    private bool ValidateManager()
    {
        using var read = _memory.BeginReadScope();
        nint record = _manager();
        if (!_memory.Vector(record, 0x50, 8, 4096, out nint array, out int count, "dialogs.windows"))
            return false;
        for (int index = 0; index < count; index++)
        {
            if (!_memory.Read(array, index * 8, out nint window, "dialogs.record"))
                return false;
            if (window == 0)
                continue;
            if (!_memory.Read(window, 8, out byte flags, "dialogs.flags") || !_memory.Read(window, 16, out int _, "dialogs.index"))
                return false;
            if ((flags & 1) != 0)
                continue;
            if (!_memory.Pointer(window, 0, out nint instance, "dialogs.window") || !_memory.Read(instance, 8, out int type, "dialogs.type"))
                return false;
            if (type is not (26 or 27))
                continue;
            // A type 27 window must be readable for 312 bytes and type 26 for 400, and vtable
            // slots 8, 96 and 104 must each point to executable code in the game image.
            if (!SafeMemory.IsReadable(instance, type == 27 ? 312 : 400) || !_memory.Pointer(instance, 0, out nint vftable, "dialogs.vtable"))
                return false;
            foreach (int offset in new[] { 8, 96, 104 })
            {
                if (!_memory.Read(vftable, offset, out nuint raw, "dialogs.virtual") || !GameImage.TryToRva(raw, out uint rva) || !GameImage.IsExecutable(rva))
                    return _memory.Fail("dialogs.virtualTarget");
            }
        }
        return true;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint Getter();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint Copy(nint destination, nint source);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Show(nint unused, nint request);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int Result();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate byte Ready();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Action();
}
