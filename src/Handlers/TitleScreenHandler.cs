using System;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Title screen (UITitle). One focused element at a time: the "press
/// anything" prompt (state == 6) or, once the menu is enabled (flag in the
/// holder at 376), the selected list entry.
/// </summary>
internal sealed class TitleScreenHandler : NativeMenuHandler
{
    private const int OffState = 296;
    private const int StatePressAnything = 6;
    private const int OffButtons = 360;
    private const string TextPart = "textTitleButton";
    private const int OffMenuState = 376;
    private const int OffMenuEnabled = 140;
    private const int OffButtonList = 112;
    private const int MaxMenuButtons = 12;
    private const int OffButtonLabel = 12;

    protected override string ClassName => "UITitle";

    protected override Reading Capture(System.IntPtr menu)
    {
        // Announce nothing while the background is covered.
        if (MenuHandler.IsBackgroundCovered) return null;

        // Only state 6 is the press-anything prompt; any other state falls through to the
        // menu-entry path below.
        if (Memory.State(menu, OffState, out int state) && state == StatePressAnything)
        {
            if (!Memory.Pointer(menu, OffButtons, out System.IntPtr layout, "title.buttons")) return null;
            // An empty prompt text yields no reading, so nothing is announced until the layout's
            // text is filled in.
            string prompt = NativeMenuText.Read(Memory, layout, TextPart, false);
            return prompt.Length == 0
                ? null
                : new Reading("titlePrompt", "prompt", ModText.Get("StartupGameTitle"), prompt, "", "", "")
                {
                    IntroductionKey = "copyright",
                    Introduction = ModText.Get("StartupGameCopyright")
                };
        }

        // The menu entries are read only once the menu is enabled.
        if (
            !Memory.Pointer(menu, OffMenuState, out System.IntPtr holder, "title.holder") ||
            !Memory.Read(holder, OffMenuEnabled, out byte enabled, "title.enabled") ||
            enabled == 0 ||
            !Memory.Pointer(holder, OffButtonList, out System.IntPtr list, "title.list") ||
            !Memory.Cursor(list, out int selected, out int count, out System.IntPtr item, "title.cursor") ||
            (count is < 1 or > MaxMenuButtons) ||
            item == System.IntPtr.Zero) return null;

        // The label is read as a key of at most 64 bytes and turned into display text through
        // MenuText.Common, not read as display text itself.
        string key = SafeMemory.ReadCString(item + OffButtonLabel, 64);
        // An item whose label key is empty is logged as a failure, because the cursor already
        // passed its own checks.
        if (string.IsNullOrEmpty(key)) { Memory.Fail("title.labelKey"); return null; }
        string label = MenuText.Common(key);
        if (label.Length == 0) return null;

        // The selected index is the reading's identity, so moving the cursor produces a new
        // reading even when two entries share a label.
        return new Reading("titleMenu", selected.ToString(), "", Join(label, MenuText.Position(selected, count)), "", "", "");
    }
}
