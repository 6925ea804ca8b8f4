/*
 * Adds an extra category, id 6, to the game's native options menu by hooking four native state
 * handlers and passing control to the original handler whenever the extension's own session state
 * does not apply. Create resolves every anchor and function, installs the hooks, and returns null
 * when anything is missing. Initialize and Destroy keep one Session per live menu, bound to the
 * items pointer at 0x110, and each hook re-checks the menu layout through Validate or Context
 * before using raw offsets. Handlers move the menu by writing its state at 0xE4, and the reset and
 * error dialogs set session flags that DialogState and InfoState pick up, ending in Restore.
 */
using Reloaded.Hooks.Definitions;
using Reloaded.Hooks.Definitions.X86;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static EVROTEC.Accessibility.Core.NativeMenuMemory;

namespace EVROTEC.Accessibility.Core;

internal sealed class NativeOptionsExtension
{
    /// <summary>
    /// Instances join this static list before Install runs, so the Disable in Create's catch has an
    /// entry to remove.
    /// </summary>
    private static readonly List<NativeOptionsExtension> Installed = new();

    internal static NativeOptionsExtension? Create(IReloadedHooks hooks, GameClass gameClass)
    {
        if (TextCapture.Instance?.NativeStringsAvailable != true)
            return null;
        var categoryData = NativeOptionsAnchors.ResolveCategory(false);
        var categoryControl = NativeOptionsAnchors.ResolveCategory(false);
        var drawing = categoryControl is null ? null : NativeOptionsAnchors.ResolveDrawing(categoryControl);
        var items = NativeOptionsAnchors.ResolveItems();
        var menu = items is null ? null : NativeOptionsAnchors.ResolveMenu(gameClass, items);
        var input = Resolver.Class(Resolver.Global("CController"));
        if (categoryData is null || drawing is null || items is null || menu is null || input is null)
            return null;
        var extension = new NativeOptionsExtension(gameClass.Vftable, input.Vftable, categoryData, drawing, items, menu);
        Installed.Add(extension);
        try
        {
            extension.Install(hooks);
        }
        catch
        {
            // A failed install is undone before rethrowing; no session exists yet, so Disable's
            // live-menu check does not throw here.
            extension.Disable();
            throw;
        }
        return extension;
    }

    private readonly NativeCategoryList _categories;
    private readonly NativeOptionsItems _items;
    private readonly NativeOptionsDialogs _dialogs;
    private readonly NativeOptionsAnchors.Menu _anchors;
    private readonly NativeOptionsAnchors.Category _categoryAnchors;
    private readonly NativeOptionsAnchors.Items _itemAnchors;
    private readonly nuint _menuType, _inputType;
    private readonly Getter _input, _hintManager;
    private readonly Pressed _pressed;
    private readonly BackButton _backButton;
    private readonly NativeCategoryList.Build _categoryActive, _categoryInactive, _clearItemState;
    private readonly Focus _itemFocus;
    private readonly SetCategory _setCategory;
    private readonly Hints _hints;
    private readonly NativeCategoryList.Sound _sound;
    private readonly NativeMenuMemory _memory = new(nameof(NativeOptionsExtension));
    private readonly Dictionary<nint, Session> _sessions = new();
    private readonly List<IHook<NativeCategoryList.Build>> _states = new();
    private readonly NativeCategoryFocus _categoryFocus = new();
    private bool _enabled;
    internal bool HasLiveMenus => _sessions.Count != 0;

    private NativeOptionsExtension(nuint menuType, nuint inputType, NativeOptionsAnchors.Category category, NativeOptionsAnchors.Drawing drawing, NativeOptionsAnchors.Items items, NativeOptionsAnchors.Menu menu)
    {
        _menuType = menuType; _inputType = inputType; _anchors = menu; _categoryAnchors = category; _itemAnchors = items;
        // Labels: id 6 is the mod's own title, ids 0 to 5 come from common menu text keyed 10850 +
        // id (id 2 reads "10852"), and any other id is empty.
        _categories = new(NativeOptionsAnchors.Bind(category, drawing), () => _enabled, id => id == 6 ? ModText.Get("AccessTitle") : id is >= 0 and < 6 ? MenuText.Common((10850 + id).ToString()) : "", 8, 6, "groupStayCell0", "groupChangeCell1");
        // Items calls back into ModelFor to find a page model and into Error to queue a message
        // for the menu that owns an items pointer.
        _items = new(items, drawing, ModelFor, Error);
        _dialogs = new(menu);
        _input = NativeOptionsAnchors.Function<Getter>(menu.CategoryCalls[0]); _pressed = NativeOptionsAnchors.Function<Pressed>(menu.CategoryCalls[1]); _hintManager = NativeOptionsAnchors.Function<Getter>(menu.CategoryCalls[2]); _backButton = NativeOptionsAnchors.Function<BackButton>(menu.CategoryCalls[3]);
        _categoryInactive = NativeOptionsAnchors.Function<NativeCategoryList.Build>(menu.CategoryCalls[5]); _categoryActive = NativeOptionsAnchors.Function<NativeCategoryList.Build>(menu.ItemCalls[12]);
        _setCategory = NativeOptionsAnchors.Function<SetCategory>(menu.CategoryCalls[13]); _sound = NativeOptionsAnchors.Function<NativeCategoryList.Sound>(drawing.Sound); _itemFocus = NativeOptionsAnchors.Function<Focus>(menu.CategoryCalls[15]);
        _clearItemState = NativeOptionsAnchors.Function<NativeCategoryList.Build>(menu.ItemCalls[3]); _hints = NativeOptionsAnchors.Function<Hints>(menu.ItemCalls[14]);
    }

    private void Install(IReloadedHooks hooks)
    {
        _items.Install(hooks);
        _categoryFocus.Install(hooks, _itemAnchors.RenderCalls[39], [(_anchors.CategoryCalls[5], _categoryAnchors.Component), (_anchors.ItemCalls[12], _categoryAnchors.Component)]);
        Hook(hooks, _anchors.CategoryState, CategoryState);
        Hook(hooks, _anchors.ItemState, ItemState);
        Hook(hooks, _anchors.DialogState, DialogState);
        Hook(hooks, _anchors.InfoState, InfoState);
        _enabled = true;
        _categories.Install(hooks);
        Logger.Log("NativeOptions", "Native accessibility category and settings bound");
    }

    /// <summary>
    /// A reopened menu pointer gets a fresh session; if the items pointer cannot be read, none is
    /// kept, and CategoryState and ItemState then return without calling the original handler for
    /// that menu.
    /// </summary>
    internal void Initialize(nint menu)
    {
        _sessions.Remove(menu);
        if (_memory.Pointer(menu, 0x110, out nint items, "options.initializeItems"))
            _sessions[menu] = new(items);
    }

    internal void Destroy(nint menu) => _sessions.Remove(menu);

    /// <summary>
    /// Throws while any session is live, so Destroy must run for every open menu first.
    /// </summary>
    internal void Disable()
    {
        if (HasLiveMenus)
            throw new InvalidOperationException("Close Options before unloading its native extension");
        _enabled = false;
        _categories.Disable();
        foreach (var state in _states)
            state.Disable();
        _categoryFocus.Disable();
        _items.Disable();
        Installed.Remove(this);
    }

    /// <summary>
    /// Returns a model only while a fresh Validate of the session's menu still reads the same items
    /// pointer; otherwise null.
    /// </summary>
    private AccessibilitySettingsMenu? ModelFor(nint items)
    {
        foreach ((nint menu, var session) in _sessions)
            if (session.Items == items && Validate(menu, out _, out nint currentItems) && currentItems == items)
                return session.Model;
        return null;
    }

    /// <summary>
    /// Queues the message on the first session with these items, and ItemState shows it on its next
    /// call; without an owner the message is dropped and reported.
    /// </summary>
    private void Error(nint items, string message)
    {
        foreach (var session in _sessions.Values)
            if (session.Items == items)
            {
                session.PendingError = message;
                return;
            }
        _memory.Fail("options.errorOwnerMissing");
    }

    /// <summary>
    /// Checks the menu chain before raw offsets are used: menu vftable, 0x290 readable bytes,
    /// categories at 0x108, its component at 0x50 with the expected vftable and an owner at 0x98
    /// equal to categories, a readable cursor, and 0x2B8 readable bytes at the items pointer from
    /// 0x110.
    /// </summary>
    private bool Validate(nint menu, out nint categories, out nint items)
    {
        items = categories = 0;
        if (!_memory.Read(menu, 0, out nuint type, "options.type") || type != _menuType && !_memory.Fail("options.typeMismatch"))
            return false;
        if (!SafeMemory.IsReadable(menu, 0x290) && !_memory.Fail("options.extent"))
            return false;
        if (!_memory.Pointer(menu, 0x108, out categories, "options.categories") || !_memory.Pointer(categories, 0x50, out nint component, "options.component") || !_memory.Read(component, 0, out nuint componentType, "options.componentType") || componentType != _categoryAnchors.Component && !_memory.Fail("options.componentTypeMismatch"))
            return false;
        if (!_memory.Read(component, 0x98, out nint owner, "options.categoryOwner") || owner != categories && !_memory.Fail("options.categoryOwnerMismatch"))
            return false;
        if (!_memory.Cursor(component, out _, out _, out _, "options.categoryCursor") || !_memory.Pointer(menu, 0x110, out items, "options.items"))
            return false;
        return SafeMemory.IsReadable(items, 0x2B8) || _memory.Fail("options.itemsExtent");
    }

    /// <summary>
    /// Adds a check that the menu's session is bound to the same items pointer, then reads the
    /// category id at offset 8 of the cursor; ids outside 0 to 6 fail, and custom is true only for
    /// 6.
    /// </summary>
    private bool Context(nint menu, out Session session, out nint categories, out nint items, out bool custom)
    {
        custom = false; session = null!;
        if (!Validate(menu, out categories, out items))
            return false;
        if (!_sessions.TryGetValue(menu, out session!) || session.Items != items)
            return _memory.Fail("options.sessionOwnerMismatch");
        if (!_memory.Pointer(categories, 0x50, out nint component, "options.customComponent") || !_memory.Cursor(component, out _, out _, out nint cursor, "options.customCursor") || !_memory.Read(cursor, 8, out int id, "options.customId"))
            return false;
        if (id is < 0 or > 6)
            return _memory.Fail("options.categoryBounds");
        custom = id == 6;
        return true;
    }

    /// <summary>
    /// The input object must carry the controller vftable and 24 readable bytes at offset 416
    /// before the native pressed test runs.
    /// </summary>
    private bool IsPressed(int id)
    {
        nint input = _input();
        if (!_memory.Read(input, 0, out nuint type, "options.inputType") || type != _inputType || !SafeMemory.IsReadable(input + 416, 24))
            return _memory.Fail("options.inputBits");
        return _pressed(input, id) != 0;
    }

    /// <summary>
    /// On the custom category, id 4 or the hint back button leaves through the original handler.
    /// Otherwise ready needs the ints at items+0x228 and menu+0x240 to be 6, the byte at
    /// items+0x29C to be zero, and the value at 0x218 to exceed the one at 0x210.
    /// </summary>
    private unsafe void CategoryState(nint menu, NativeCategoryList.Build original)
    {
        if (!Context(menu, out var session, out nint categories, out nint items, out bool custom))
            return;
        if (!custom)
        {
            original(menu);
            return;
        }
        if (IsPressed(4) || _backButton(_hintManager()) != 0)
        {
            original(menu);
            return;
        }
        bool ready = *(int*)(items + 0x228) == 6 && *(int*)(menu + 0x240) == 6 && *(byte*)(items + 0x29C) == 0 && *(nint*)(items + 0x218) > *(nint*)(items + 0x210);
        // Ids 2, 159 or 5 enter the items only when ready: categories go inactive, a sound plays,
        // items gain focus and the state becomes 6. Id 13 opens the reset prompt returning to
        // state 4; with no press, _setCategory reselects category 6.
        if (IsPressed(2) || IsPressed(159) || IsPressed(5))
        {
            if (ready)
            {
                _categoryInactive(categories);
                _sound(0x186A5);
                _itemFocus(items, 1);
                *(int*)(menu + 0xE4) = 6;
            }
        }
        else if (ready && IsPressed(13))
            Reset(menu, session, categories, items, 4);
        else
            _setCategory(items, 6);
        *(int*)(menu + 0x240) = 6;
    }

    private unsafe void ItemState(nint menu, NativeCategoryList.Build original)
    {
        if (!Context(menu, out var session, out nint categories, out nint items, out bool custom))
            return;
        if (!custom)
        {
            original(menu);
            return;
        }
        // The queued error is cleared before it is shown with return state 6, so a message
        // ShowError cannot map is dropped rather than retried.
        if (session.PendingError.Length != 0)
        {
            string error = session.PendingError;
            session.PendingError = "";
            ShowError(menu, session, categories, items, error, 6);
            return;
        }
        // Id 4 steps back a page in the model; on the first page it unfocuses and clears the
        // items, reactivates categories, restores the hints and sets state 4.
        if (IsPressed(4))
        {
            if (session.Model.Back() is { } previousPage)
            {
                if (_items.Rebuild(items, session.Model, previousPage))
                    _sound(0x186A6);
            }
            else
            {
                _itemFocus(items, 0);
                _clearItemState(items);
                _categoryActive(categories);
                _hints(_hintManager(), 0x209);
                _sound(0x186A6);
                *(int*)(menu + 0xE4) = 4;
            }
            return;
        }
        if (IsPressed(2) || IsPressed(5))
        {
            // The row comes from the cursor of the component at items+0x178; a row outside the
            // model's list is ignored, and the sound plays only when Enter and Rebuild both
            // succeed.
            if (!_memory.Pointer(items, 0x178, out nint component, "options.enterComponent") || !_memory.Cursor(component, out int row, out _, out _, "options.enterCursor") || row < 0 || row >= session.Model.Rows.Count)
                return;
            if (session.Model.Enter(session.Model.Rows[row].Id) && _items.Rebuild(items, session.Model, null))
                _sound(0x186A5);
        }
        else if (IsPressed(13))
            Reset(menu, session, categories, items, 6);
    }

    /// <summary>
    /// Nothing changes if the prompt cannot open; otherwise the side being left is dimmed,
    /// returnState is saved for Restore, and ResetDialog makes DialogState handle the answer.
    /// </summary>
    private unsafe void Reset(nint menu, Session session, nint categories, nint items, int returnState)
    {
        if (!_dialogs.ConfirmReset(ModText.Get("AccessTitle")))
            return;
        if (returnState == 4)
            _categoryInactive(categories);
        else
            _itemFocus(items, 0);
        session.ResetDialog = true;
        session.ReturnState = returnState;
        *(int*)(menu + 0xE4) = 14;
    }

    /// <summary>
    /// Results 1, 2 and 3 close the dialog; any other value, such as 0 when the window check fails,
    /// waits for a later call. Only 1 resets the model and rebuilds the items, and a reset error
    /// opens the info dialog instead of Restore.
    /// </summary>
    private void DialogState(nint menu, NativeCategoryList.Build original)
    {
        if (!_sessions.TryGetValue(menu, out Session? session) || !session.ResetDialog)
        {
            original(menu);
            return;
        }
        if (!Validate(menu, out nint categories, out nint items))
            return;
        int result = _dialogs.ResetResult();
        if (result is 1 or 2 or 3)
            _dialogs.CloseReset();
        else
            return;
        session.ResetDialog = false;
        string error = "";
        if (result == 1)
        {
            session.Model.Reset(out error);
            _items.Rebuild(items, session.Model, null);
        }
        if (error.Length != 0 && ShowError(menu, session, categories, items, error, session.ReturnState))
            return;
        Restore(menu, session, categories, items);
    }

    /// <summary>
    /// Returns false with state unchanged when the message has no known key or the dialog cannot
    /// open; on success it dims the side being left and sets state 0x12.
    /// </summary>
    private unsafe bool ShowError(nint menu, Session session, nint categories, nint items, string message, int returnState)
    {
        if (!_dialogs.ShowError(message))
            return false;
        if (returnState == 4)
            _categoryInactive(categories);
        else
            _itemFocus(items, 0);
        session.ReturnState = returnState;
        session.ErrorDialog = true;
        *(int*)(menu + 0xE4) = 0x12;
        return true;
    }

    /// <summary>
    /// Waits until the info dialog reports ready and id 43 is pressed, then closes it and restores
    /// the saved state.
    /// </summary>
    private void InfoState(nint menu, NativeCategoryList.Build original)
    {
        if (!_sessions.TryGetValue(menu, out Session? session) || !session.ErrorDialog)
        {
            original(menu);
            return;
        }
        if (!Validate(menu, out nint categories, out nint items) || !_dialogs.ErrorReady() || !IsPressed(43))
            return;
        _dialogs.CloseError();
        session.ErrorDialog = false;
        Restore(menu, session, categories, items);
    }

    private unsafe void Restore(nint menu, Session session, nint categories, nint items)
    {
        // State 4 reactivates the category list; any other saved state refocuses the items before
        // the state is written back.
        if (session.ReturnState == 4)
            _categoryActive(categories);
        else
            _itemFocus(items, 1);
        *(int*)(menu + 0xE4) = session.ReturnState;
    }

    /// <summary>
    /// Per-menu state: the bound items pointer, pending dialog flags, return state, and a settings
    /// model created fresh from the logger's settings.
    /// </summary>
    private sealed class Session
    {
        internal readonly nint Items;
        internal int ReturnState;
        internal bool ResetDialog, ErrorDialog;
        internal string PendingError = "";
        internal readonly AccessibilitySettingsMenu Model;

        public Session(nint items)
        {
            Items = items;
            Model = new(Logger.Settings, new AccessibilitySettingsMenu.PrismSpeech());
        }
    }

    /// <summary>
    /// Each call runs under a read scope with the original function, and any exception is reported
    /// through Fail instead of reaching native code. The hook is assigned before it is enabled and
    /// joins _states so Disable covers it.
    /// </summary>
    private void Hook(IReloadedHooks hooks, nuint address, Action<nint, NativeCategoryList.Build> callback)
    {
        IHook<NativeCategoryList.Build>? hook = null;
        hook = hooks.CreateHook<NativeCategoryList.Build>((owner) =>
        {
            try
            {
                using var read = _memory.BeginReadScope();
                callback(owner, hook!.OriginalFunction);
            }
            catch (Exception exception)
            {
                _memory.Fail("options.state: " + exception.Message);
            }
        }, (long)address);
        _states.Add(hook);
        hook!.Activate();
        hook.Enable();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate nint Getter();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate byte Pressed(nint input, [MarshalAs(UnmanagedType.I4)] int id);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate byte BackButton(nint hints);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Focus(nint parts, byte active);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void SetCategory(nint items, int category);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void Hints(nint hints, uint mask);
}
