/*
 * Reads the shop screen for announcement and adds two further channels. A hook on a function found
 * by its strings reads each message widget after the game fills it, then posts the widget's name
 * and line. Capture runs a chain of memory checks before reading the selected row's name,
 * quantity, total price, detail and position. Capture also publishes the point balance into
 * _balance, which OnFrame speaks when the left stick button is newly pressed while the shop is
 * open.
 */
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class ShopHandler : NativeMenuHandler
{
    protected override string ClassName => "UIShopMenu";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void MessageDelegate(nint widget, nint key);

    private IHook<MessageDelegate>? _message;

    /// <summary>
    /// A separate reader used only inside the message hook, so its capture scope and failures stay
    /// apart from the Memory used by Capture.
    /// </summary>
    private readonly NativeMenuMemory _messageMemory = new("ShopMessage", false);

    /// <summary>
    /// Last frame's held state, used to detect a new press in OnFrame.
    /// </summary>
    private bool _previousL3;

    /// <summary>
    /// Zero means the function was not found; ResolveContent then returns false and installs no
    /// hook.
    /// </summary>
    internal static nuint MessageFunction() => Resolver.ByStrings("shop.message", "textName", "textLine", "No Text");

    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
    {
        var address = MessageFunction();
        if (address == 0) return false;
        _message = hooks.CreateHook<MessageDelegate>(Message, (long)Resolver.HookTarget(address));
        _message.Activate();
        _message.Enable();
        return true;
    }

    private void Message(nint widget, nint key)
    {
        // The original runs first so the widget's text is filled before it is read; exceptions
        // while reading are caught and passed to Fail.
        _message!.OriginalFunction(widget, key);
        try
        {
            using var scope = _messageMemory.BeginReadScope();
            _messageMemory.BeginCapture();
            // Returns without posting when the layout pointer can't be read, or when the line is
            // empty or the 'No Text' placeholder.
            if (!_messageMemory.Pointer(widget, 0x18, out var layout, "message.layout")) return;
            var line = NativeMenuText.Read(_messageMemory, layout, "textLine");
            if (line.Length == 0 || line == "No Text") return;
            NativeAnnouncements.Post(Join(NativeMenuText.Read(_messageMemory, layout, "textName"), line));
        }
        catch (Exception ex) { _messageMemory.Fail("message: " + ex.Message); }
    }

    protected override void ObserveScreens(nint menu)
    {
        if (Memory.Read<int>(menu, 0x64, out var nextState, "shop.nextState") && nextState is 8 or 9) CloseScreens(menu);
    }

    private const int OFF_MONEY_POINT = 0x28;

    /// <summary>
    /// Written in Capture and read in OnFrame through Volatile; it is reset at the start of each
    /// Capture, so a balance from an earlier pass isn't kept when the current one can't read it.
    /// </summary>
    private string _balance = "";

    protected override Reading? Capture(nint menu)
    {
        Volatile.Write(ref _balance, "");
        // Every condition must hold: background not covered, state 4, list ready with no pending
        // input, mode 0 or 1 equal to the selected tab, category 0..9, and a readable cursor.
        if (MenuHandler.IsBackgroundCovered ||
            !Memory.State(menu, 0x60, out var state) || state != 4 ||
            !Memory.Pointer(menu, 0x80, out var list, "shop.list") ||
            !Memory.Read<byte>(list, 0x1BD, out var ready, "shop.ready") || ready == 0 ||
            !Memory.Read<byte>(list, 0x1C0, out var input, "shop.inputPending") || input != 0 ||
            !Memory.Read<int>(list, 0xCC, out var mode, "shop.mode") || mode is < 0 or > 1 ||
            !Memory.Read<int>(menu, 0xC8, out var tab, "shop.tab") || mode != tab ||
            !Memory.Read<int>(list, 0x188, out var category, "shop.category") || category is < 0 or >= 10 ||
            !Memory.Pointer(list, 0x180, out var categories, "shop.categoryList") ||
            !Memory.Cursor(categories, out var cursor, out var count, out var selection, "shop.cursor"))
            return null;

        // The balance is optional; a failed read or negative points leaves _balance empty without
        // failing the capture.
        if (Memory.Pointer(menu, 0x78, out var money, "shop.money") &&
            Memory.Read<int>(money, OFF_MONEY_POINT, out var points, "shop.balance") && points >= 0)
            Volatile.Write(ref _balance, Currency(points));

        var modeTab = "";
        var categoryTab = "";
        // Mode tab cells form an 8-byte pointer array at 0x20, so mode 1 reads the pointer at
        // 0x28.
        if (Memory.Pointer(menu, 0x88, out var tabs, "shop.tabs") &&
            Memory.Pointer(tabs, 0x20 + mode * 8, out var modeCell, "shop.modeCell") &&
            Memory.Pointer(modeCell, 0x28, out var modeLayout, "shop.modeLayout"))
            modeTab = NativeMenuText.Read(Memory, modeLayout, "textTabNameSelect");
        if (Memory.Pointer(list, 0x28, out var categoryCell, "shop.categoryTab") &&
            Memory.Pointer(categoryCell, 0x18, out var categoryLayout, "shop.categoryLayout"))
            categoryTab = NativeMenuText.Read(Memory, categoryLayout, "textTabName");

        var itemTab = $"{mode}:{category}";
        var sort = NativeMenuText.Part(Memory, list, "textSort", 0x20);
        // An empty category still yields a Reading, so the tab names and sort text can be spoken.
        if (count == 0) return new("shop", "empty", "", "", itemTab, Join(modeTab, categoryTab), sort);
        // The row's cell is taken from the pool by row id and must be populated and hold the
        // selection's item id, which rejects a cell showing a different item; quantity must be
        // 0..999.
        if (selection == nint.Zero ||
            !Memory.Read<int>(selection, 0x8, out var rowId, "shop.rowId") ||
            !Memory.Read<int>(selection, 0xC, out var itemId, "shop.itemId") ||
            !Memory.Pointer(list, 0x150, out var pool, "shop.pool") ||
            !Memory.PooledCell(pool, rowId, 0xA, out var cell, "shop.cell") ||
            !Memory.Read<byte>(cell, 0xEE, out var populated, "shop.cellPopulated") || populated == 0 ||
            !Memory.Read<int>(cell, 0xF8, out var cellItem, "shop.cellItem") || cellItem != itemId ||
            !Memory.Read<int>(cell, 0x90, out var quantity, "shop.quantity") || quantity is < 0 or > 999 ||
            !Memory.Read<int>(cell, 0xFC, out var unitPrice, "shop.unitPrice") ||
            !Memory.Read<byte>(cell, 0xF2, out var priceUnavailable, "shop.priceUnavailable") ||
            !Memory.Pointer(cell, 0x18, out var cellLayout, "shop.cellLayout"))
            return null;

        var name = NativeMenuText.Read(Memory, cellLayout, "textName");
        if (name.Length == 0) return null;
        var detail = "";
        if (Memory.Pointer(list, 0x80, out var view, "shop.detail") &&
            Memory.Pointer(view, 0x18, out var detailLayout, "shop.detailLayout"))
            detail = NativeMenuText.Read(Memory, detailLayout, "textCellDetail");
        var currentQuantity = quantity.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Multiplied in 64 bits, e.g. 3 at 250 gives '750' plus the unit; empty when the price is
        // flagged unavailable or negative.
        var total = priceUnavailable == 0 && unitPrice >= 0 ? Currency((long)quantity * unitPrice) : "";
        // Quantity 0 is left out of the name text, while Adjustment always carries the quantity
        // and total.
        return new("shop", $"{rowId}:{itemId}:{cursor}", "",
            Join(MenuText.QuantityName(quantity > 0 ? currentQuantity : "", name), total, detail, MenuText.Position(cursor, count)),
            itemTab, Join(modeTab, categoryTab), sort)
        { Adjustment = Join(currentQuantity, total) };
    }

    private static string Currency(long amount)
    {
        var unit = MenuText.Common(112);
        // N0 uses current-culture grouping with no decimals; an empty unit message suppresses the
        // whole string.
        return unit.Length == 0 ? "" : amount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + unit;
    }

    public override void OnFrame()
    {
        base.OnFrame();
        // L3 is claimed for the shop on each frame while it is open, and the claim is released on
        // frames when it is closed.
        InputInjection.ClaimL3(InputInjection.L3Owner.Shop, IsOpen);
        var held = SDLController.IsAvailable && SDLController.IsButtonHeld(SDLController.BTN_LEFT_STICK);
        // Speaks only on the press edge: held now and not held last frame.
        if (IsOpen && held && !_previousL3)
        {
            var balance = Volatile.Read(ref _balance); // публикация в Capture, не в опросе
            if (balance.Length != 0) SpeechManager.Instance?.Speak(balance, interrupt: true);
        }
        _previousL3 = held;
    }

    public override void Dispose()
    {
        base.Dispose();
        _message?.Disable();
        // Releases the L3 claim at disposal, since OnFrame no longer runs to release it.
        InputInjection.ClaimL3(InputInjection.L3Owner.Shop, false);
    }
}
