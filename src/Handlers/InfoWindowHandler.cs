/*
 * Binds a message text source to the window and selection variants of the info window's
 * SetMessage, each found by the strings it contains. The handler speaks the captured message
 * whenever it differs from the last one announced while the window is shown.
 */
using System;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Speaks each new message shown in the common info message window.
/// </summary>
internal sealed class InfoWindowHandler : MenuHandler
{
    /// <summary>
    /// A nonzero byte at this offset means the window is hidden.
    /// </summary>
    private const int OFF_HIDDEN = 414;
    private readonly MessageTextSource _text = new("InfoWindow");
    private string? _announcedMessage;
    private bool _seenHidden;
    protected override string Name => "InfoWindow";
    protected override string ClassName => "UIInfoWindow";
    protected override void OnResolved(IReloadedHooks hooks, GameClass gameClass)
    {
        _text.Bind(hooks, "SetMessage(window)",
            Resolver.ByStrings("Info.SetMessageWindow", new[] { "info_message", "ui_msg_window20_base", "textName" }),
            MessageTextSource.Layout.Window);
        _text.Bind(hooks, "SetMessage(selection)",
            Resolver.ByStringsExcept("Info.SetMessageSelection",
                new[] { "info_message", "textMsg" }, new[] { "ui_msg_window20_base" }),
            MessageTextSource.Layout.Selection);
    }

    protected override bool IsActive(nint thisPtr)
    {
        bool hidden = ReadField<byte>(thisPtr, OFF_HIDDEN) != 0;
        if (hidden) _seenHidden = true;
        // The window counts as active only after it has been seen hidden once. A window already
        // showing when first observed is not announced until it has been hidden and shown again.
        return !hidden && _seenHidden;
    }
    /// <summary>
    /// Forgetting the last message on open lets the same text be spoken again when the window
    /// reopens.
    /// </summary>
    protected override void OnOpen(nint thisPtr) { _announcedMessage = null; AnnounceIfNew(); }
    protected override void OnTick(nint thisPtr) => AnnounceIfNew();
    /// <summary>
    /// A new instance must again be seen hidden before it can count as active.
    /// </summary>
    protected override void OnInstanceReset() { _announcedMessage = null; _seenHidden = false; }

    private void AnnounceIfNew()
    {
        // The message is not recorded while the rename screen is open, so it is still spoken after
        // that screen closes if it has not changed.
        if (RenameMenuHandler.ScreenOpen) return;
        string? message = _text.Message;
        if (message is null || message == _announcedMessage) return;
        _announcedMessage = message;
        AnnounceHeader(message);
    }

    public override void Dispose()
    {
        _text.Dispose();
        base.Dispose();
    }
}
