using System;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// UYesNoWindow — the "Load this data?" / "Should I delete it?" / "Return to the
/// title screen?" confirm prompts.
///
/// Reports the question when the prompt becomes active and again whenever a new
/// message is set, followed by the options. The message text comes from the
/// window's SetMessage functions; Yes/No are looked up in the key help text:
/// "key_help_0011" / "key_help_0012".
/// </summary>
internal sealed class YesNoWindowHandler : MenuHandler
{
    private const int OFF_STATE = 0x60; // UWindow state
    private const int STATE_WAITING = 5;

    protected override string Name => "YesNo";
    protected override string ClassName => "UIYesNoWindow";

    protected override void OnResolved(IReloadedHooks hooks, GameClass gameClass)
    {
        // The two SetMessage variants are told apart by their strings: the window one refers to
        // "ui_msg_window20_base", and the selection one must not.
        _text.Bind(hooks, "SetMessage(window)", Resolver.ByStrings(
            "YesNo.SetMessageWindow", "yes_no_message", "ui_msg_window20_base", "textName"),
            MessageTextSource.Layout.Window);
        _text.Bind(hooks, "SetMessage(selection)", Resolver.ByStringsExcept(
            "YesNo.SetMessageSelection", new[] { "yes_no_message", "textMsg" },
            new[] { "ui_msg_window20_base" }),
            MessageTextSource.Layout.Selection);
    }

    /// <summary>
    /// Only the waiting state counts, so the prompt is not announced during its open or close
    /// animation.
    /// </summary>
    protected override bool IsActive(nint thisPtr)
        => ReadField<int>(thisPtr, OFF_STATE) == STATE_WAITING;

    protected override void OnOpen(nint thisPtr)
    {
        // The version is stored before announcing, so OnTick does not announce the same message
        // again on the next tick.
        _announcedVersion = _text.Version;
        Announce();
    }

    protected override void OnTick(nint thisPtr)
    {
        // Announces again once per new message.
        if (_text.Version == _announcedVersion) return;
        _announcedVersion = _text.Version;
        Announce();
    }

    /// <summary>
    /// -1 forces the next version seen on a new instance to count as unannounced.
    /// </summary>
    protected override void OnInstanceReset() => _announcedVersion = -1;

    private void Announce()
    {
        string? message = _text.Message;
        // With no captured message the options are still spoken, so the player can answer the
        // prompt.
        if (message != null) AnnounceHeader(message);
        // The options are announced after the question.
        AnnounceItem(Options());
        if (message == null)
            Logger.Log(Name, "dialog shown but no message captured");
    }

    private static string Options()
    {
        TextCapture? t = TextCapture.Instance;
        // English fallbacks are used when the text capture or the key help entries are not
        // available.
        string yes = t?.LookupText("key_help_text", "key_help_0011") ?? "Yes";
        string no = t?.LookupText("key_help_text", "key_help_0012") ?? "No";
        return $"{TextProcessor.ConfirmButton} {yes}, {TextProcessor.CancelButton} {no}";
    }

    public override void Dispose()
    {
        // The message source is disposed before the base class, since it holds its own hooks.
        _text.Dispose();
        base.Dispose();
    }

    private readonly MessageTextSource _text = new("YesNo");
    private int _announcedVersion = -1;
}
