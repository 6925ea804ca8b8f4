/*
 * Extends a native six-entry category list with a seventh New entry, and draws that list itself
 * while it holds seven entries. Install hooks the native build, render, deselect and mouse
 * routines. The build detour lets the native list form, checks it, appends a 16-byte payload
 * carrying the new semantic id and raises the stored count to 7. The other detours test that count
 * on each call: at 6 they pass to the native code, and at 7 they validate the controller and
 * six-cell window, then update captions, selection and visibility themselves. Native reads run
 * inside a NativeMenuMemory read scope, and problems are reported through its Fail before the step
 * ends.
 */
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>Appends a native New entry to a six-cell category list and renders the cells of that list.</summary>
internal sealed class NativeCategoryList
{
    /// <summary>
    /// Signatures of the four native routines that are hooked; each receives the list's parts block
    /// first.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Build(nint parts);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Render(nint parts, nint transition);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Mouse(nint parts, int index);
    /// <summary>
    /// Native addresses to hook or compare against, plus callable native helpers for allocating,
    /// appending, animating, showing, labelling, playing sounds and moving the cursor.
    /// </summary>
    internal sealed record Bindings(
        nuint ComponentVtable, nuint PayloadVtable, nuint TransitionVtable, nuint Builder, nuint Renderer,
        nuint Deselect, nuint MouseCallback, Allocate Allocator, Append AppendEntry, Animation Animate,
        Visibility ModelVisible, Visibility TextVisible, Text SetText, Sound PlaySound, Move MoveCursor);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate nint Allocate(nuint size);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate void Append(nint transition, nint payload);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Animation(nint layout, ref uint group, ref int following);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Visibility(nint layout, ref uint node, byte visible);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void Text(nint layout, ref uint node, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate void Sound(int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate byte Move(nint transition, int delta);

    private readonly Bindings _native;
    private readonly Func<bool> _enabled;
    private readonly Func<int, string> _caption;
    private readonly Action<int>? _help;
    /// <summary>
    /// Byte offset inside an entry payload where the semantic id is read; RenderCells reads it
    /// there and the build step writes the new id to match.
    /// </summary>
    private readonly int _semanticOffset;
    /// <summary>
    /// Semantic id stored in the appended entry; its caption must be non-empty before anything is
    /// appended.
    /// </summary>
    private readonly int _newSemanticId;
    private readonly NativeMenuMemory _memory = new("NativeCategoryList", false);
    private readonly string _idleAnimation;
    private readonly string _selectedAnimation;
    private IHook<Build> _build = null!;
    private IHook<Render> _render = null!;
    private IHook<Render> _deselect = null!;
    private IHook<Mouse> _mouse = null!;

    internal NativeCategoryList(
        Bindings native, Func<bool> enabled, Func<int, string> caption,
        int semanticOffset, int newSemanticId, string idleAnimation, string selectedAnimation,
        Action<int>? help = null)
    {
        _native = native;
        _enabled = enabled;
        _caption = caption;
        _semanticOffset = semanticOffset;
        _newSemanticId = newSemanticId;
        _idleAnimation = idleAnimation;
        _selectedAnimation = selectedAnimation;
        _help = help;
    }

    internal void Install(IReloadedHooks hooks)
    {
        // The render, deselect and mouse hooks are created and enabled before the build hook, so
        // by the time a build can raise the count to 7 the detours that handle a seven-entry list
        // are already live.
        _render = hooks.CreateHook<Render>(RenderDetour, (long)_native.Renderer);
        _deselect = hooks.CreateHook<Render>(DeselectDetour, (long)_native.Deselect);
        _mouse = hooks.CreateHook<Mouse>(MouseDetour, (long)_native.MouseCallback);
        _build = hooks.CreateHook<Build>(BuildDetour, (long)_native.Builder);
        _render.Activate();
        _render.Enable();
        _deselect.Activate();
        _deselect.Enable();
        _mouse.Activate();
        _mouse.Enable();
        _build.Activate();
        _build.Enable();
    }

    internal void Disable()
    {
        // Disables in reverse order, build first, so no further list gains the seventh entry while
        // the other detours are still being turned off; the null-conditional calls cover a Disable
        // before Install.
        _build?.Disable();
        _mouse?.Disable();
        _deselect?.Disable();
        _render?.Disable();
    }

    private void BuildDetour(nint parts)
    {
        // The native builder runs first so the six native entries and cells exist before they are
        // checked; when the feature is off the list stays as built.
        _build.OriginalFunction(parts);
        if (!_enabled()) return;
        try
        {
            using var scope = _memory.BeginReadScope();
            // Only a list with exactly six entries, a valid window and the byte at transition+104
            // set to 1 is extended; a second build on an already extended list sees count 7 and
            // stops here.
            if (!Controller(parts, out var component, out var transition, out var count) || count != 6 ||
                !Window(transition, count, out _, out _, out _) ||
                !_memory.Read<byte>(transition, 104, out var ownsEntries, "category.ownsEntries") ||
                ownsEntries != 1) return;
            if (_caption(_newSemanticId).Length == 0)
            {
                _memory.Fail("category.newCaption");
                return;
            }
            // All six cells and their layouts must validate before the list is changed, so a
            // failure leaves the native six-entry list untouched.
            for (var slot = 0; slot < 6; slot++)
                if (!Cell(parts, slot, out _, out _)) return;
            var payload = _native.Allocator(16);
            if (payload == nint.Zero) { _memory.Fail("category.allocateEntry"); return; }
            // The payload holds the payload vtable at 0 and ints at 8 and 12: normally 6 and the
            // new id, but when the semantic id is read at offset 8 that field is overwritten with
            // the id as well.
            unsafe
            {
                *(nint*)payload = (nint)_native.PayloadVtable;
                *(int*)(payload + 8) = 6;
                *(int*)(payload + 12) = _newSemanticId;
                if (_semanticOffset == 8) *(int*)(payload + 8) = _newSemanticId;
            }
            _native.AppendEntry(transition, payload);
            // The list now holds seven entries; switch the component to that count and draw it.
            unsafe { *(int*)(component + 108) = 7; }
            // Drawn at once so the cells show captions from the extended list, with the count now
            // 7.
            RenderCells(parts, transition, component);
        }
        catch (Exception exception) { _memory.Fail($"category.build: {exception.Message}"); }
    }

    private void RenderDetour(nint parts, nint transition)
    {
        using var scope = _memory.BeginReadScope();
        if (!Controller(parts, out var component, out var current, out var count)) return;
        // A six-entry list is left to the native renderer; for seven entries the transition passed
        // in must be the one the component points to, or nothing is drawn.
        if (count != 7) { _render.OriginalFunction(parts, transition); return; }
        if (current != transition) { _memory.Fail("category.renderTransition"); return; }
        try { RenderCells(parts, transition, component); }
        catch (Exception exception) { _memory.Fail($"category.render: {exception.Message}"); }
    }

    private void DeselectDetour(nint parts, nint transition)
    {
        using var scope = _memory.BeginReadScope();
        // The second out value is the component's transition, which is compared with the argument
        // below.
        if (!Controller(parts, out _, out var component, out var count)) return;
        if (count != 7) { _deselect.OriginalFunction(parts, transition); return; }
        if (component != transition || !Window(transition, count, out _, out var first, out var selected)) return;
        // Converts the absolute selected index to a cell slot; first 1 and selected 6 give slot 5,
        // the last visible cell, whose selection is then cleared.
        var slot = selected - first;
        if (slot < 0 || slot >= 6) { _memory.Fail("category.deselectSlot"); return; }
        try { if (Cell(parts, slot, out var active, out var layout)) Select(active, layout, false); }
        catch (Exception exception) { _memory.Fail($"category.deselect: {exception.Message}"); }
    }

    private void MouseDetour(nint parts, int index)
    {
        // Exceptions stop here so none propagates back into the native caller of the hook.
        try { MouseMove(parts, index); }
        catch (Exception exception) { _memory.Fail($"category.mouse: {exception.Message}"); }
    }

    private void MouseMove(nint parts, int index)
    {
        using var scope = _memory.BeginReadScope();
        if (!Controller(parts, out var component, out var transition, out var count)) return;
        if (count != 7) { _mouse.OriginalFunction(parts, index); return; }
        // Only indices 0..5 address this six-cell window.
        if (index < 0 || index >= 6 ||
            !Window(transition, count, out _, out var first, out var selected)) return;
        // The index is relative to the window: with first 1, selected 2 and index 4 the target is
        // entry 5, and MoveCursor is asked to move by 3.
        var target = first + index;
        // Pointing at the entry that is already selected is handed to the native callback with the
        // absolute index.
        if (target == selected) { _mouse.OriginalFunction(parts, target); return; }
        // Redraw only after the native cursor move succeeded.
        if (_native.MoveCursor(transition, target - selected) != 0) RenderCells(parts, transition, component);
    }

    /// <summary>
    /// Gives the cell drawing the entry at an absolute list index, or false when that entry lies
    /// outside the six visible slots or the list fails validation.
    /// </summary>
    internal bool VisibleCell(nint parts, int absoluteIndex, out nint cell)
    {
        cell = nint.Zero;
        if (!Controller(parts, out _, out var transition, out var count) ||
            !Window(transition, count, out _, out var first, out _)) return false;
        var slot = absoluteIndex - first;
        return slot >= 0 && slot < 6 &&
            _memory.Pointer(parts, 32 + slot * 8, out cell,
            "category.visibleCell");
    }

    /// <summary>
    /// Follows parts+80 to the component, checks its vtable and that its owner field at 152 points
    /// back to parts, then follows component+24 to the transition and checks that vtable; the count
    /// comes from component+108, the field the build step sets to 7.
    /// </summary>
    private bool Controller(nint parts, out nint component, out nint transition, out int count)
    {
        component = transition = nint.Zero; count = 0;
        if (!_memory.Pointer(parts, 80, out component, "category.component") ||
            !_memory.Read<nuint>(component, 0, out var vtable, "category.componentType") ||
            vtable != _native.ComponentVtable && !_memory.Fail("category.componentTypeMismatch") ||
            !_memory.Read<nint>(component, 152, out var owner, "category.owner") ||
            owner != parts && !_memory.Fail("category.ownerMismatch") ||
            !_memory.Pointer(component, 24, out transition, "category.transition") ||
            !_memory.Read<nuint>(transition, 0, out var transitionVtable,
                "category.transitionType") || transitionVtable != _native.TransitionVtable &&
            !_memory.Fail("category.transitionTypeMismatch")) return false;
        return _memory.Read<int>(component, 108, out count, "category.count");
    }

    private bool Window(nint transition, int count, out nint entries, out int first, out int selected)
    {
        entries = nint.Zero; first = selected = -1;
        // Reads the entry vector at transition+8 with 16-byte elements, the first visible index at
        // 40, the selected index at 32 and the visible row count at 44.
        if (!(_memory.Vector(transition, 8, 16, 7, out entries, out var length, "category.entries") &&
            _memory.Read<int>(transition, 40, out first, "category.first") &&
            _memory.Read<int>(transition, 32, out selected, "category.selected") &&
            _memory.Read<int>(transition, 44, out var visible, "category.visible"))) return false;
        // Accepts only six visible rows over six or seven entries with the selection inside the
        // window; for seven entries first may be 0 or 1, so selection 6 needs first 1.
        return length == count && count is 6 or 7 && visible == 6 &&
            first >= 0 && first <= count - 6 &&
            selected >= first && selected < first + 6 ||
            _memory.Fail("category.windowBounds");
    }

    private bool Cell(nint parts, int slot, out nint cell, out nint layout)
    {
        layout = nint.Zero;
        // Cell pointers sit at parts+32 with an 8-byte stride; reading byte 39, the flag Show
        // writes, confirms the cell is readable, and the layout at cell+24 must validate a
        // textName node.
        return _memory.Pointer(parts, 32 + slot * 8, out cell,
                "category.cell") && _memory.Read<byte>(cell, 39, out _, "category.cellExtent") &&
            _memory.Pointer(cell, 24, out layout, "category.layout") &&
            NativeLayoutValidation.Check(_memory, layout, "textName");
    }

    private void RenderCells(nint parts, nint transition, nint component)
    {
        // The previous selection at transition+36 and the byte at component+8 decide below whether
        // help and sound follow a selection change.
        if (!Window(transition, 7, out var entries, out var first, out var selected) ||
            !_memory.Read<int>(transition, 36, out var previous,
                "category.previous") ||
            !_memory.Read<byte>(component, 8, out var stopped,
                "category.stopped")) return;
        var captions = new (nint Cell, nint Layout, string Text)[6];
        // All six captions are gathered before any cell is touched, so an unreadable entry, a
        // wrong payload type or an empty caption ends the redraw without a half-updated list.
        for (var slot = 0; slot < 6; slot++)
        {
            var entryIndex = first + slot;
            // Entries are 16 bytes apart, with the payload pointer in the second half of each.
            if (!_memory.Pointer(entries, entryIndex * 16 + 8,
                    out var payload, "category.payload") ||
                !_memory.Read<nuint>(payload, 0, out var type, "category.payloadType") ||
                type != _native.PayloadVtable ||
                !_memory.Read<int>(payload, _semanticOffset, out var semanticId, "category.semanticId") ||
                !Cell(parts, slot, out var cell, out var layout)) return;
            var caption = _caption(semanticId);
            if (caption.Length == 0) { _memory.Fail("category.missingCaption"); return; }
            captions[slot] = (cell, layout, caption);
        }
        // Each cell is cleared and hidden, relabelled, then selected if it holds the selected
        // entry and shown again; as Select acts only on a change, clearing first replays the
        // selected animation on every redraw.
        for (var slot = 0; slot < 6; slot++)
        {
            var (cell, layout, caption) = captions[slot];
            Select(cell, layout, false);
            Show(cell, layout, false);
            var node = NativeMenuText.NodeId("textName");
            _native.SetText(layout, ref node, caption);
            Select(cell, layout, selected == first + slot);
            Show(cell, layout, true);
        }
        // Help and the sound only follow a real selection change, and the sound is skipped while
        // the byte read from component+8 is nonzero.
        if (selected != previous)
        {
            _help?.Invoke(selected);
            if (stopped == 0) _native.PlaySound(100004);
        }
    }

    private unsafe void Select(nint cell, nint layout, bool selected)
    {
        // Byte 36 of the cell holds the selection state; a call with the current state does
        // nothing, and the animation runs only when byte 38 is nonzero.
        var state = (byte)(selected ? 1 : 0);
        if (*(byte*)(cell + 36) == state) return;
        *(byte*)(cell + 36) = state;
        if (*(byte*)(cell + 38) == 0) return;
        var id = NativeMenuText.NodeId(selected ? _selectedAnimation : _idleAnimation);
        var wrap = -1;
        _native.Animate(layout, ref id, ref wrap);
    }

    private unsafe void Show(nint cell, nint layout, bool visible)
    {
        // Byte 39 records visibility; the select-frame model is shown only for a visible cell
        // whose byte 37 is zero, while the caption text follows the visibility alone.
        var state = (byte)(visible ? 1 : 0);
        *(byte*)(cell + 39) = state;
        var cursor = NativeMenuText.NodeId("ui_digivice_option_catList_cell_selectFrame");
        _native.ModelVisible(layout, ref cursor, visible && *(byte*)(cell + 37) == 0 ? (byte)1 : (byte)0);
        var text = NativeMenuText.NodeId("textName");
        _native.TextVisible(layout, ref text, state);
    }
}
