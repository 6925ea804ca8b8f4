/*
 * Reports the open tutorial page. When the state field at OffScreenState holds the open value and
 * the presentation byte is nonzero, Capture reads the current page and the page count, checks
 * them, and takes the title, category and body text from the layout. ObserveScreens reads the same
 * state field on its own and closes the screens once it holds the close value. Any failed read, or
 * a missing title or body, returns null, so half-built screens produce no reading.
 */
using System;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Open tutorial (UITutorial): reads its title, category, body text and the
/// current page position.
/// </summary>
internal sealed class TutorialDetailHandler : NativeMenuHandler
{
    private const int OffScreenState = 88;
    private const int ScreenStateClose = 2;
    private const int ScreenStateOpen = 6;
    private const int OffPresentationOpen = 776;
    private const int OffCurrentPage = 780;
    private const int OffPageCount = 784;
    private const int OffLayout = 144;
    /// <summary>
    /// A page count outside 1..10 is treated as a bad read, not as a real tutorial.
    /// </summary>
    private const int MaxTutorialPages = 10;

    protected override string ClassName => "UITutorial";

    protected override void ObserveScreens(System.IntPtr menu)
    {
        if (Memory.Read(menu, OffScreenState, out int screenState, "tutorial.screenState") &&
            screenState == ScreenStateClose)
        {
            CloseScreens(menu);
        }
    }

    protected override Reading Capture(System.IntPtr menu)
    {
        if (!Memory.State(menu, OffScreenState, out int state) ||
            state != ScreenStateOpen ||
            !Memory.Read(menu, OffPresentationOpen, out byte open, "tutorial.open") ||
            open == 0 ||
            !Memory.Read(menu, OffCurrentPage, out int page, "tutorial.page") ||
            !Memory.Read(menu, OffPageCount, out int count, "tutorial.pages") ||
            !Memory.Pointer(menu, OffLayout, out System.IntPtr layout, "tutorial.layout"))
        {
            return null;
        }

        // Pages are zero-based, so a count of 3 allows pages 0 to 2; an out-of-range value is
        // logged through Memory.Fail before returning null.
        if (count is < 1 or > MaxTutorialPages ||
            page < 0 || page >= count)
        {
            Memory.Fail("tutorial.pageBounds");
            return null;
        }

        string title = NativeMenuText.Read(Memory, layout, "textTitle", false);
        string category = NativeMenuText.Read(Memory, layout, "textCategory", false);
        string body = NativeMenuText.Read(Memory, layout, "textBody", false);
        // Category may be empty, but title and body are required.
        if (title.Length == 0 || body.Length == 0) return null;

        // Only tutorials with more than one page get a page label, shown one-based: page 0 of 3
        // formats with 1 and 3. A single page leaves pageText empty.
        string pageText = count > 1 ? ModText.Format("TutorialPage", page + 1, count) : "";
        return new Reading(
            title,
            page.ToString(),
            title,
            Join(pageText, body),
            category,
            category,
            "");
    }
}
