/*
 * Replaces one native options category's list with rows from a managed AccessibilitySettingsMenu,
 * and leaves every other category on the original native code. Each of the four hooks first reads
 * the category int at offset 552 of the parts object and falls through to the original function
 * unless it equals 6. Build opens the model's root page and calls Rebuild. Rebuild writes fresh
 * row descriptors and a value vector into native memory, creates or reuses the component at offset
 * 376, and hands the descriptors to a native installer. Render and Commit then work on that state,
 * writing captions after native drawing and sending edited values back into the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeOptionsItems
{
    /// <summary>
    /// Checked reads, read scopes and failure reports all go through this helper. Fail yields a
    /// bool, so it can end a bool method or sit inside the validation chains below.
    /// </summary>
    private readonly NativeMenuMemory _memory = new("NativeOptionsItems", false);
    private readonly NativeOptionsAnchors.Items _anchors;
    private readonly NativeOptionsAnchors.Drawing _drawing;
    /// <summary>
    /// Maps a parts pointer to its managed menu. Build, Render and Commit stop when it returns
    /// null.
    /// </summary>
    private readonly Func<nint, AccessibilitySettingsMenu?> _model;
    /// <summary>
    /// Receives parts and the non-empty error text that SetValue reports in Commit.
    /// </summary>
    private readonly Action<nint, string> _error;
    private readonly NativeCategoryList.Allocate _allocate;
    private readonly Free _free;
    private readonly Resize _resize;
    private readonly PartAction _baseConstructor;
    private readonly PartAction _initialize;
    private readonly ScrollVisibility _scrollVisibility;
    private readonly InstallEntries _install;
    private readonly NativeCategoryList.Render _deselect;
    private readonly ScrollRange _scrollRange;
    private readonly ScrollSize _scrollSize;
    private readonly TransformMode _transformMode;
    private readonly TransformValue _transformValue;
    private readonly NativeCategoryList.Text _text;
    private readonly NativeCategoryList.Move _move;
    private readonly SetNumber _setNumber;
    private readonly SetNumber _setCell;
    private IHook<CellRange>? _rangeHook;
    private IHook<ValueCommit>? _commitHook;
    private IHook<NativeCategoryList.Render>? _renderHook;
    private IHook<NativeCategoryList.Build>? _buildHook;
    /// <summary>
    /// Per-thread depth counter, raised only while the original renderer runs for the custom
    /// category. InitializeRange uses it to tell custom cells from native ones, and it is a counter
    /// so nested entries unwind correctly.
    /// </summary>
    [ThreadStatic] private static int _renderingCustom;

    /// <summary>
    /// Resolves every native function once from the anchor tables. The same SetNumber signature is
    /// bound to two different input calls, for the control at parts+448 and for a pooled cell.
    /// </summary>
    internal NativeOptionsItems(NativeOptionsAnchors.Items anchors, NativeOptionsAnchors.Drawing drawing,
        Func<nint, AccessibilitySettingsMenu?> model, Action<nint, string> error)
    {
        _anchors = anchors; _drawing = drawing; _model = model; _error = error;
        nuint[] calls = anchors.BuildCalls;
        _allocate = NativeOptionsAnchors.Function<NativeCategoryList.Allocate>(drawing.Allocate);
        _free = NativeOptionsAnchors.Function<Free>(calls[18]);
        _resize = NativeOptionsAnchors.Function<Resize>(calls[3]);
        _baseConstructor = NativeOptionsAnchors.Function<PartAction>(calls[23]);
        _initialize = NativeOptionsAnchors.Function<PartAction>(calls[24]);
        _install = NativeOptionsAnchors.Function<InstallEntries>(calls[31]);
        _deselect = NativeOptionsAnchors.Function<NativeCategoryList.Render>(calls[33]);
        _scrollVisibility = NativeOptionsAnchors.Function<ScrollVisibility>(calls[34]);
        _scrollRange = NativeOptionsAnchors.Function<ScrollRange>(calls[19]);
        _scrollSize = NativeOptionsAnchors.Function<ScrollSize>(calls[20]);
        _transformMode = NativeOptionsAnchors.Function<TransformMode>(calls[21]);
        _transformValue = NativeOptionsAnchors.Function<TransformValue>(calls[22]);
        _text = NativeOptionsAnchors.Function<NativeCategoryList.Text>(drawing.SetText);
        _move = NativeOptionsAnchors.Function<NativeCategoryList.Move>(drawing.Move);
        _setNumber = NativeOptionsAnchors.Function<SetNumber>(anchors.InputCalls[6]);
        _setCell = NativeOptionsAnchors.Function<SetNumber>(anchors.InputCalls[10]);
    }

    /// <summary>
    /// All four hooks are created before any is activated, so an exception from CreateHook leaves
    /// none of them active.
    /// </summary>
    internal void Install(IReloadedHooks hooks)
    {
        _rangeHook = hooks.CreateHook<CellRange>(InitializeRange, (long)_anchors.RenderCalls[31]);
        _commitHook = hooks.CreateHook<ValueCommit>(Commit, (long)_anchors.InputCalls[15]);
        _renderHook = hooks.CreateHook<NativeCategoryList.Render>(Render, (long)_anchors.Renderer);
        _buildHook = hooks.CreateHook<NativeCategoryList.Build>(Build, (long)_anchors.Builder);
        _rangeHook.Activate(); _rangeHook.Enable(); _commitHook.Activate(); _commitHook.Enable();
        _renderHook.Activate(); _renderHook.Enable(); _buildHook.Activate(); _buildHook.Enable();
    }

    /// <summary>
    /// Disables in the reverse order of installation, and does nothing for hooks never created.
    /// </summary>
    internal void Disable()
    {
        _buildHook?.Disable(); _renderHook?.Disable(); _commitHook?.Disable(); _rangeHook?.Disable();
    }

    /// <summary>
    /// A failed read counts as not custom, so the original native function runs.
    /// </summary>
    private bool Custom(nint parts) =>
        _memory.Read(parts, 552, out int category, "items.category") && category == 6;

    /// <summary>
    /// For the custom category the original builder is never called. Exceptions are reported rather
    /// than rethrown, which keeps them out of the native caller.
    /// </summary>
    private void Build(nint parts)
    {
        if (!Custom(parts)) { _buildHook!.OriginalFunction(parts); return; }
        try
        {
            AccessibilitySettingsMenu? model = _model(parts);
            if (model is null) { _memory.Fail("items.modelMissing"); return; }
            model.Open(AccessibilitySettingsMenu.Page.Root);
            Rebuild(parts, model);
        }
        catch (Exception ex) { _memory.Fail("items.build: " + ex.Message); }
    }

    /// <summary>
    /// Refuses row counts outside 1..128 because descriptors live in a stack buffer. Returns true
    /// only after the native list has been installed, and selectedId, when it is found, puts the
    /// cursor back on that row.
    /// </summary>
    internal unsafe bool Rebuild(nint parts, AccessibilitySettingsMenu model, string? selectedId = null)
    {
        using var scope = _memory.BeginReadScope();
        if (!Custom(parts) || model.Rows.Count is < 1 or > 128 ||
            !ValidateParts(parts, out nint layout, out nint collision, out CollisionEnable enableCollision))
            return false;
        // Zeroing lets the finally block tell which slots hold allocations.
        nint* descriptors = stackalloc nint[model.Rows.Count];
        new Span<nint>(descriptors, model.Rows.Count).Clear();
        // Stays false until just before _install. Until then, any early return or exception frees
        // every descriptor allocated so far.
        bool ownership = false;
        try
        {
            for (int i = 0; i < model.Rows.Count; i++)
            {
                AccessibilitySettingsMenu.Row row = model.Rows[i];
                // Each 32-byte descriptor holds the Payload anchor at 0 and the row index at 8. It
                // then holds 2 for Info rows at 12, and 1 for Toggle, 256 for Number or 0 at 16.
                // Last come 7 at 20 and the row maximum at 28. For example, a Number row at index
                // 3 with Maximum 10 gets 3, 0, 256, 7, 10.
                nint descriptor = _allocate(32);
                if (descriptor == 0) return _memory.Fail("items.allocateDescriptor");
                descriptors[i] = descriptor;
                new Span<byte>((void*)descriptor, 32).Clear();
                *(nint*)descriptor = (nint)_anchors.Payload;
                *(int*)(descriptor + 8) = i;
                *(int*)(descriptor + 12) = row.Type == AccessibilitySettingsMenu.Kind.Info ? 2 : 0;
                *(int*)(descriptor + 16) = row.Type == AccessibilitySettingsMenu.Kind.Toggle ? 1
                    : row.Type == AccessibilitySettingsMenu.Kind.Number ? 256 : 0;
                *(int*)(descriptor + 20) = 7;
                *(int*)(descriptor + 28) = row.Maximum;
            }
            // The value vector is begin 528, end 536 and capacity end 544, and setting end to
            // begin empties it. Five rows need 20 bytes, so 16 bytes of capacity triggers _resize.
            // Begin is read again afterwards because the storage may have moved.
            nint values = *(nint*)(parts + 528), capacity = *(nint*)(parts + 544);
            *(nint*)(parts + 536) = values;
            if ((long)capacity - (long)values < model.Rows.Count * 4)
            {
                int zero = 0;
                _resize(parts + 528, (nuint)model.Rows.Count, ref zero);
                values = *(nint*)(parts + 528);
            }
            for (int i = 0; i < model.Rows.Count; i++) *(int*)(values + i * 4) = model.Rows[i].Value;
            *(nint*)(parts + 536) = values + model.Rows.Count * 4;
            // Marks every pooled record free before the list is repopulated.
            ResetPools(parts);
            *(int*)(parts + 596) = -1;
            SetText(layout, "textIndex", model.Caption);
            // The scroll object at offset 408 gets the row count with 14 visible rows, which
            // matches the 14 pooled cells that ValidateParts requires. Its first float then
            // positions the scroll-bar node.
            _scrollRange(parts + 408, model.Rows.Count, 14, 0, 100);
            _scrollSize(parts + 408, 100, 200);
            uint scrollBase = NativeMenuText.NodeId("ui_digivice_option_list_scrBase");
            uint scrollBar = NativeMenuText.NodeId("ui_digivice_option_list_scrBar");
            _transformMode(layout, ref scrollBase, 2, 1);
            _transformMode(layout, ref scrollBar, 2, 1);
            _transformValue(layout, ref scrollBar, *(float*)(parts + 408));

            // The component is built only once, then reused on later rebuilds. Its type tag at 0
            // and its owner at 152 are exactly what Controller checks later. Afterwards its range
            // at 120..128 is emptied and its three callback slots are repointed.
            nint auxiliary = *(nint*)(parts + 376);
            if (auxiliary == 0)
            {
                auxiliary = _allocate(192);
                if (auxiliary == 0) return _memory.Fail("items.allocateComponent");
                new Span<byte>((void*)auxiliary, 192).Clear();
                _baseConstructor(auxiliary);
                *(nint*)auxiliary = (nint)_anchors.Component;
                *(int*)(auxiliary + 32) = 1;
                *(int*)(auxiliary + 36) = 14;
                *(nint*)(auxiliary + 152) = parts;
                _initialize(auxiliary);
                *(nint*)(parts + 376) = auxiliary;
            }
            *(nint*)(auxiliary + 128) = *(nint*)(auxiliary + 120);
            *(nint*)(auxiliary + 160) = (nint)_anchors.Renderer;
            *(nint*)(auxiliary + 168) = (nint)_anchors.BuildCalls[33];
            *(nint*)(auxiliary + 176) = (nint)_anchors.Renderer;
            // A begin/end/capacity-end triple over the descriptor array, in the form _install
            // reads.
            nint* bounds = stackalloc nint[3];
            bounds[0] = (nint)descriptors;
            nint* end = bounds + 1, storageEnd = bounds + 2;
            *storageEnd = *end = (nint)(descriptors + model.Rows.Count);
            // Set before the call, so the finally block leaves the descriptors alone even if
            // _install throws.
            ownership = true;
            _install(auxiliary, (nint)bounds, 1);
            // This is the same transition pointer that Controller validates and Render compares
            // against.
            nint entries = *(nint*)(auxiliary + 24);
            // An id that is no longer present gives -1 and clamps to row 0. Only a nonzero
            // selection moves the entries, stores the index at offset 36 and redraws through the
            // Render hook method.
            int selected = selectedId is null ? 0 : Math.Max(0, model.IndexOf(selectedId));
            if (selected != 0)
            {
                _move(entries, selected);
                *(int*)(entries + 36) = selected;
                Render(parts, entries);
            }
            // When the component's byte at offset 8 is set, the function bound as _deselect runs
            // on the entries.
            if (*(byte*)(auxiliary + 8) != 0) _deselect(parts, entries);
            // Collision slots are numbered from 1. With 5 rows, slots 1–5 are enabled and slots
            // 6–14 are disabled.
            for (int i = 0; i < 14; i++)
                enableCollision(collision, i + 1, (byte)(i < model.Rows.Count ? 1 : 0));
            _scrollVisibility(parts, *(byte*)(parts + 665));
            return true;
        }
        catch (Exception ex) { return _memory.Fail("items.rebuild: " + ex.Message); }
        finally
        {
            // Runs only when ownership never passed to the native component.
            if (!ownership)
                for (int i = 0; i < model.Rows.Count; i++)
                    if (descriptors[i] != 0) _free(descriptors[i]);
        }
    }

    /// <summary>
    /// During custom rendering, a cell of type 256 (the Number flag written into descriptors) is
    /// set up as type 0 with minimum 1. Every other call passes through unchanged.
    /// </summary>
    private void InitializeRange(nint cell, int type, int current, int minimum, int maximum)
    {
        if (_renderingCustom > 0 && type == 256) { type = 0; minimum = 1; }
        _rangeHook!.OriginalFunction(cell, type, current, minimum, maximum);
    }

    /// <summary>
    /// For the custom category nothing is drawn unless the model exists, the parts validate, and
    /// the transition passed in is the component's own. Captions then overwrite the text that
    /// native drawing produced.
    /// </summary>
    private void Render(nint parts, nint transition)
    {
        if (!Custom(parts)) { _renderHook!.OriginalFunction(parts, transition); return; }
        using var scope = _memory.BeginReadScope();
        AccessibilitySettingsMenu? model = _model(parts);
        if (model is null || !ValidateParts(parts, out _, out _, out _) ||
            !Controller(parts, out _, out nint expected) || expected != transition) return;
        try
        {
            // The finally block restores the counter even if the original throws, so later native
            // renders are not treated as custom.
            _renderingCustom++;
            try { _renderHook!.OriginalFunction(parts, transition); }
            finally { _renderingCustom--; }
            Captions(parts, model);
        }
        catch (Exception ex) { _memory.Fail("items.render: " + ex.Message); }
    }

    /// <summary>
    /// Walks the pools at 384 and 392 and fills every used record's cell with its row caption, plus
    /// the option text for Choice rows. In pool 384, cells whose byte at 160 is set are skipped.
    /// Any failed read ends the whole pass, and an out-of-range row id is reported.
    /// </summary>
    internal unsafe void Captions(nint parts, AccessibilitySettingsMenu model)
    {
        foreach (int offset in new[] { 384, 392 })
        {
            nint pool = *(nint*)(parts + offset);
            if (!_memory.Vector(pool, 8, 8, 14, out nint records, out int count, "items.captionPool")) return;
            for (int i = 0; i < count; i++)
            {
                if (!_memory.Pointer(records, i * 8, out nint record, "items.captionRecord") ||
                    !_memory.Read(record, 4, out byte used, "items.captionUsed")) return;
                if (used == 0) continue;
                if (!_memory.Pointer(record, 8, out nint cell, "items.captionCell")) return;
                if (offset == 384)
                {
                    if (!_memory.Read(cell, 160, out byte empty, "items.captionEmpty")) return;
                    if (empty != 0) continue;
                }
                if (!_memory.Read(record, 0, out int row, "items.captionId")) return;
                if (row < 0 || row >= model.Rows.Count) { _memory.Fail("items.captionIdBounds"); return; }
                if (!_memory.Pointer(cell, 40, out nint layout, "items.captionLayout")) return;
                AccessibilitySettingsMenu.Row current = model.Rows[row];
                SetText(layout, "textName", current.Caption);
                if (current.Type == AccessibilitySettingsMenu.Kind.Choice)
                {
                    if (!NativeLayoutValidation.Check(_memory, layout, "textOption")) return;
                    SetText(layout, "textOption", current.DisplayValue);
                }
            }
        }
    }

    /// <summary>
    /// Commit accepts only an in-range index, a valid controller, and a value vector whose count
    /// equals the row count.
    /// </summary>
    private unsafe void Commit(nint parts, int index, int value)
    {
        if (!Custom(parts)) { _commitHook!.OriginalFunction(parts, index, value); return; }
        using var scope = _memory.BeginReadScope();
        AccessibilitySettingsMenu? model = _model(parts);
        if (model is null || index < 0 || index >= model.Rows.Count ||
            !Controller(parts, out _, out _) ||
            !_memory.Vector(parts, 528, 4, 128, out nint values, out int count, "items.commitValues") ||
            count != model.Rows.Count) return;
        try
        {
            IReadOnlyList<AccessibilitySettingsMenu.Row> rows = model.Rows;
            string id = rows[index].Id;
            model.SetValue(id, value, out string error);
            // The list rows, read before SetValue, is compared element by element with model.Rows
            // after it on (Id, Type, Maximum). Any difference rebuilds the list and keeps the
            // edited row selected. Otherwise only this row is updated in place.
            if (!rows.Select(r => (r.Id, r.Type, r.Maximum)).SequenceEqual(
                model.Rows.Select(r => (r.Id, r.Type, r.Maximum))))
                Rebuild(parts, model, id);
            else
            {
                // The model's stored value may differ from the committed one. If the user commits
                // 12 and the model holds 10, the native slot, the control at 448 and the pooled
                // cell at this index are all set to 10.
                int current = model.Rows[index].Value;
                *(int*)(values + index * 4) = current;
                if (current != value)
                {
                    _setNumber(parts + 448, current);
                    if (_memory.Pointer(parts, 384, out nint pool, "items.restorePool") &&
                        _memory.PooledCell(pool, index, 14, out nint restored, "items.restoreCell"))
                        _setCell(restored, current);
                }
                Captions(parts, model);
            }
            // The error is passed on only after the list reflects the model.
            if (error.Length != 0) _error(parts, error);
        }
        catch (Exception ex) { _memory.Fail("items.commit: " + ex.Message); }
    }

    /// <summary>
    /// transition is cleared first so it is assigned even when an early check fails. The chain
    /// requires the component's Component tag, an owner field pointing back to parts, and a
    /// transition with the Controller tag. It also needs an entries vector of 16-byte elements, at
    /// most 256.
    /// </summary>
    private bool Controller(nint parts, out nint component, out nint transition)
    {
        transition = 0;
        return _memory.Pointer(parts, 376, out component, "items.component") &&
               _memory.Read(component, 0, out nuint componentType, "items.componentType") &&
               (componentType == _anchors.Component || _memory.Fail("items.componentTypeMismatch")) &&
               _memory.Read(component, 152, out nint owner, "items.owner") &&
               (owner == parts || _memory.Fail("items.ownerMismatch")) &&
               _memory.Pointer(component, 24, out transition, "items.transition") &&
               _memory.Read(transition, 0, out nuint transitionType, "items.transitionType") &&
               (transitionType == _drawing.Controller || _memory.Fail("items.transitionTypeMismatch")) &&
               _memory.Vector(transition, 8, 16, 256, out _, out _, "items.entries");
    }

    /// <summary>
    /// The values check requires a capacity end at least begin plus count*4, at most 1024 bytes, a
    /// multiple of 4, and readable. Begin 0x1000 with 5 values passes with end 0x1014 and fails
    /// with 0x1013.
    /// </summary>
    private bool ValidateParts(nint parts, out nint layout, out nint collision, out CollisionEnable enable)
    {
        collision = layout = 0; enable = null!;
        if (!_memory.Read(parts, 688, out nint extent, "items.extent") ||
            !_memory.Pointer(parts, 24, out layout, "items.layout") ||
            !NativeLayoutValidation.Check(_memory, layout, "textIndex") ||
            !_memory.Vector(parts, 528, 4, 256, out nint values, out int count, "items.values") ||
            !_memory.Read(parts, 544, out nint valuesEnd, "items.valuesCapacity") ||
            valuesEnd < values + count * 4L || valuesEnd - values > 1024 || (valuesEnd - values) % 4 != 0 ||
            (valuesEnd != values && !SafeMemory.IsReadable(values, (int)(valuesEnd - values))))
            return _memory.Fail("items.valuesCapacityBounds");
        // Each pool must hold exactly 14 records. Their cells must be exactly the 14 cells in
        // parts' own array at ownedArray, and Remove makes a cell that appears twice fail.
        foreach ((int offset, int ownedArray, int ownedStride) in new[] {
            (384, 32, 304),
            (392, 144, 200),
            (400, 264, 264) })
        {
            if (!_memory.Pointer(parts, offset, out nint pool, "items.pool") ||
                !_memory.Vector(pool, 8, 8, 14, out nint records, out int cellCount, "items.poolRecords") || cellCount != 14)
                return _memory.Fail("items.poolCount");
            var owned = new HashSet<nint>();
            for (int i = 0; i < 14; i++)
            {
                if (!_memory.Pointer(parts, ownedArray + i * 8, out nint cell, "items.ownedCell") ||
                    !SafeMemory.IsReadable(cell, ownedStride) ||
                    !_memory.Pointer(cell, 40, out nint cellLayout, "items.cellLayout") ||
                    !NativeLayoutValidation.Check(_memory, cellLayout, "textName")) return false;
                owned.Add(cell);
            }
            for (int i = 0; i < 14; i++)
            {
                if (!_memory.Pointer(records, i * 8, out nint record, "items.poolRecord") ||
                    !_memory.Pointer(record, 8, out nint cell, "items.poolCell") || !owned.Remove(cell))
                    return _memory.Fail("items.poolOwnership");
            }
        }
        // A zero component is accepted because Rebuild creates it. A nonzero one must pass
        // Controller and carry an input-mapping vector of 12-byte elements at 120.
        if (!_memory.Read(parts, 376, out nint auxiliary, "items.optionalComponent")) return false;
        if (auxiliary != 0 && (!Controller(parts, out _, out _) ||
            !_memory.Vector(auxiliary, 120, 12, 256, out _, out _, "items.inputMappings"))) return false;
        // The collision object's method at vtable slot 40 must resolve inside the executable game
        // image before it is bound as a delegate.
        if (!_memory.Pointer(parts, 680, out collision, "items.collision") ||
            !_memory.Pointer(collision, 0, out nint vtable, "items.collisionVtable") ||
            !_memory.Read(vtable, 40, out nuint pointer, "items.collisionEnable") ||
            !GameImage.TryToRva(pointer, out uint rva) || !GameImage.IsExecutable(rva)) return false;
        enable = NativeOptionsAnchors.Function<CollisionEnable>(pointer);
        return true;
    }
    /// <summary>
    /// Dereferences without checks, so it relies on ValidateParts having passed earlier in the same
    /// Rebuild.
    /// </summary>
    private unsafe void ResetPools(nint parts)
    {
        foreach (int pool in new[] { 384, 392, 400 })
        {
            nint records = *(nint*)(*(nint*)(parts + pool) + 8);
            for (int i = 0; i < 14; i++)
            {
                nint record = *(nint*)(records + i * 8);
                *(int*)record = -1; *(sbyte*)(record + 4) = 0;
            }
        }
    }

    /// <summary>
    /// The node name is converted to its id by NodeId before the native text call.
    /// </summary>
    private void SetText(nint layout, string node, string value)
    {
        uint id = NativeMenuText.NodeId(node);
        _text(layout, ref id, value);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CellRange(nint cell, int type, int current, int minimum, int maximum);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CollisionEnable(nint collision, int row, byte enabled);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Free(nint allocation);
    /// <summary>
    /// Rebuild passes the begin/end/capacity triple and 1 as the owns byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void InstallEntries(nint component, nint vector, byte owns);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void PartAction(nint parts);
    /// <summary>
    /// Rebuild passes the vector at parts+528, the row count and a fill of 0.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Resize(nint vector, nuint count, ref int fill);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void ScrollRange(nint scroll, int count, int visible, int minimum, int maximum);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void ScrollSize(nint scroll, int height, int travel);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void ScrollVisibility(nint parts, byte visible);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetNumber(nint control, int value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void TransformMode(nint layout, ref uint node, int mode, byte enabled);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void TransformValue(nint layout, ref uint node, float value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void ValueCommit(nint parts, int row, int value);
}
