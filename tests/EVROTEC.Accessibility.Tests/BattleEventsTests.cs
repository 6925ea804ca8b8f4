using System.Reflection;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Battle messages, effects and the L3 review, each through its own capture or detour, on the
/// battle units and windows BattleMenuTests lays out.
/// </summary>
public sealed class BattleEventsTests : IDisposable
{
    /// <summary>
    /// Each value is written both into a handler's vtable field and into the first word of the
    /// block that handler should accept.
    /// </summary>
    private const ulong WindowVtable = 0x7300, EffectVtable = 0x7400, TurnListVtable = 0x7500;
    private readonly Native _n = new();
    private readonly Heard _heard = new();

    public BattleEventsTests() => BattleMenuTests.Runtime(_n);

    /// <summary>
    /// Restore runs first so the statics stop pointing at blocks before the allocator frees them.
    /// </summary>
    public void Dispose()
    {
        BattleMenuTests.Restore();
        _heard.Dispose();
        _n.Dispose();
    }

    /// <summary>What was said since the last call, once the frame handed posted speech on.</summary>
    private string[] Said()
    {
        // The heard log keeps growing across calls, so slicing from the previous count drops
        // earlier lines: with 2 lines before and 5 after, the last 3 are returned.
        int before = _said;
        // Posted speech reaches the heard log only when an announcements frame passes it on.
        new NativeAnnouncements().OnFrame();
        string[] lines = _heard.Lines();
        _said = lines.Length;
        return lines[before..];
    }

    private int _said;

    /// <summary>
    /// Every unit made here is level 12 with HP 80 of 100 and SP 20 of 30, whatever its name and
    /// side.
    /// </summary>
    private nint Unit(string name, int side) => BattleMenuTests.Unit(_n, name, side, 12, 80, 100, 20, 30);

    // ----- system messages ----------------------------------------------------------------------

    private string[] Show(BattleMessages messages, nint window, int kind, string text, string name = "")
    {
        // The kind goes at 124 and a layout holding the message and name texts at 168;
        // CaptureNotice then reads the window as the game left it.
        Native.Set(window, 124, kind);
        Native.Set(window, 168, _n.Layout(("textBtlSysMsg", text), ("textBtlName", name)));
        messages.CaptureNotice(window);
        return Said();
    }

    private (BattleMessages, nint) Window()
    {
        var messages = new BattleMessages();
        // The window's words at 96 and 100 are both 4, and the actor name at 136 is "Testmon",
        // which is prefixed to messages not already starting with it.
        Native.Member(messages, "_vtable", (nuint)WindowVtable);
        nint window = _n.Block(176);
        Native.Set(window, 0, WindowVtable);
        Native.Set(window, 96, 4);
        Native.Set(window, 100, 4);
        _n.StdString(window + 136, "Testmon");
        return (messages, window);
    }

    [Fact]
    public void ActionMessageIsSpokenWithItsActorsName()
    {
        var (messages, window) = Window();
        Assert.Equal(["Testmon: uses Fire Claw"], Show(messages, window, 33, "uses Fire Claw"));
    }

    [Fact]
    public void MessagesRepeatNothingAndOnlyTheFirstActionAfterACommandInterrupts()
    {
        var (messages, window) = Window();
        // The first action message after this BeginCommand is heard without a stop line.
        BattleMessages.BeginCommand();
        Assert.Equal(["Testmon uses Fire Claw"], Show(messages, window, 33, "Testmon uses Fire Claw"));

        Assert.Empty(Show(messages, window, 33, "Testmon uses Fire Claw")); // still showing
        Assert.Empty(Show(messages, window, 35, "Testmon uses Fire Claw")); // the end repeating the action
        Assert.Empty(Show(messages, window, 21, "Turn 2")); // a kind never spoken
        // Kind 34 gets the actor prefix as 33 does, while kind 30 joins the message text and the
        // name field with a comma.
        Assert.Equal(["Testmon: guards"], Show(messages, window, 34, "guards"));
        Assert.Equal(["Found, Potion"], Show(messages, window, 30, "Found", "Potion"));

        // After a second BeginCommand the action is preceded by "[stop]", cutting speech still
        // queued.
        BattleMessages.BeginCommand();
        Assert.Equal(["[stop]", "Testmon: uses Slash"], Show(messages, window, 33, "uses Slash"));
    }

    // ----- effects ------------------------------------------------------------------------------

    private (BattleEffects, nint Effect) Effects()
    {
        var effects = new BattleEffects();
        // Both vtables must match, or the handler would not take the test's unit and effect
        // blocks.
        Native.Member(effects, "_unitVtable", (nuint)BattleMenuTests.UnitVtable);
        Native.Member(effects, "_effectVtable", (nuint)EffectVtable);
        nint effect = _n.Block(40);
        Native.Set(effect, 0, EffectVtable);
        return (effects, effect);
    }

    [Fact]
    public void EffectSpeaksHpDamageAndSpRecoveryMeasuredAroundTheGamesApply()
    {
        var (effects, effect) = Effects();
        nint unit = Unit("Testmon", 1);
        // The callback plays the game's apply: HP at 232 + 24 goes from 80 to 55 and SP at 232 +
        // 32 from 20 to 25, so the readings around it give 25 damage and 5 recovered.
        effects.CaptureApplication(unit + 232, effect, 1, () => { Native.Set(unit, 232 + 24, 55); Native.Set(unit, 232 + 32, 25); });

        Assert.Equal(["Testmon takes 25 HP damage", "Testmon recovers 5 SP"], Said());
    }

    [Fact]
    public void EffectIsMeasuredOnlyOnItsCommittingUnprocessedCall()
    {
        var (effects, effect) = Effects();
        nint unit = Unit("Testmon", 1);
        int applied = 0;
        // Each call lowers HP further, so any measured call would have a change to speak.
        void Apply() { applied++; Native.Set(unit, 232 + 24, 80 - applied); }

        // Neither call is spoken: the first passes 0, the second passes 1 only after the byte at
        // 36 is set, yet both still reach the apply.
        effects.CaptureApplication(unit + 232, effect, 0, Apply);
        Native.Set(effect, 36, (byte)1);
        effects.CaptureApplication(unit + 232, effect, 1, Apply);

        Assert.Equal(2, applied);
        Assert.Empty(Said());
    }

    [Fact]
    public void CriticalIsSpokenForKindOneUnlessTheGameQueuedItsOwn()
    {
        var (effects, _) = Effects();
        // The two hit records differ only in the kind at 8: 1 for the critical, 2 for the other.
        nint unit = Unit("Testmon", 2), critical = _n.Block(16), other = _n.Block(16);
        Native.Set(critical, 8, 1);
        Native.Set(other, 8, 2);
        bool queues = false;
        Native.Function(effects, "_number", new Action<nint, nint>((u, _) => { if (queues) Native.Set(u, 38504, 1L); }));

        Native.Call(effects, "Number", unit, critical);
        Native.Call(effects, "Number", unit, other);
        queues = true;
        Native.Call(effects, "Number", unit, critical);

        // Only the first call is heard: kind 2 says nothing, and the third finds the queue word
        // set by the original it called.
        Assert.Equal(["Testmon, critical hit"], Said());
    }

    [Fact]
    public void NoticeIsSpokenUnlessItIsAStatusNoticeOnAnAlly()
    {
        var (effects, _) = Effects();
        nint ally = Unit("Testmon", 1), enemy = Unit("Foe", 2);
        Native.Function(effects, "_notice", new Action<nint, int>((_, _) => { }));

        // Notice 1 on the ally and notice 5 on the enemy are spoken with their captions; notice 5
        // on the ally is dropped.
        Native.Call(effects, "Notice", ally, 1);
        Native.Call(effects, "Notice", ally, 5);
        Native.Call(effects, "Notice", enemy, 5);

        Assert.Equal(["Testmon, Guard broken", "Foe, Stunned"], Said());
    }

    // ----- review ------------------------------------------------------------------------------

    private static readonly bool[] Buttons = (bool[])typeof(SDLController)
        .GetField("_buttonState", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Buttons is the controller's private state array read by reflection; Press writes into it in
    /// place of a polled pad.
    /// </summary>
    private static void Press(params int[] buttons)
    {
        // Clears first so only the listed buttons read as held on the next frame.
        Array.Clear(Buttons);
        foreach (int button in buttons) Buttons[button] = true;
    }

    [Fact]
    public void ReviewOpensOnL3OverAnOpenMenuAndReadsAlliesThenTurns()
    {
        // The turn list in its ready state, one record (an enemy, group 1) for the one present
        // action; the context's ally roster holding one active ally.
        nint context = _n.Block(128_000), roster = _n.Block(400), list = _n.Block(1400), ally = Unit("Testmon", 1);
        // The context getter returns the test's block; the ally roster pointer sits at 272 and its
        // first member at roster + 280.
        Native.Function(typeof(BattleRuntime), "_context", new Func<nint>(() => context));
        Native.Set(context, 272, roster);
        Native.Set(roster, 280, ally);
        Native.Set(ally, 248, 1);
        nint action = _n.Block(1320), record = _n.Block(72);
        Native.Set(action, 0, (byte)1);
        Native.Set(action, 8, 1);
        Native.Set(action, 20, 2);
        Native.Set(record, 0, 1);
        Native.Set(record, 44, 1);
        _n.StdString(record + 8, "Foe");
        // Actions and records are each a begin and end pointer pair over one element, one
        // 1320-byte action and one 72-byte record, giving "1 of 1".
        Native.Set(context, 123800, action);
        Native.Set(context, 123808, action + 1320);
        Native.Set(list, 0, TurnListVtable);
        Native.Set(list, 296, 2);
        Native.Set(list, 1352, record);
        Native.Set(list, 1360, record + 72);

        var console = new BattleConsoleMenu();
        // The console reads as open, the state the review needs before L3 opens it.
        Native.Member(console, "<IsOpen>k__BackingField", true);
        // The non-public constructor takes the turn list vtable and the menus it may open over.
        var review = (BattleReviewMenu)Activator.CreateInstance(typeof(BattleReviewMenu), BindingFlags.NonPublic | BindingFlags.Instance,
            null, [(nuint)TurnListVtable, new NativeMenuHandler[] { console }], null)!;
        Native.Function(review, "_update", new Action<nint, float>((_, _) => { }));
        Native.Function(review, "_destroy", new Func<nint, uint, nint>((_, _) => 0));
        // Marks the controller as initialized with a gamepad and the input gate as hooked, so
        // OnFrame reads the button array and may set Suppress.
        Native.Static(typeof(SDLController), "_initialized", true);
        Native.Static(typeof(SDLController), "_gamepad", (nint)1);
        Native.Static(typeof(InputProcessorGate), "_hooked", true);
        try
        {
            // The game's update on the list lets the handler capture it before the review opens.
            Native.Call(review, "UpdateTurnList", list, 0f);
            // L3 opens the review on the allies page and suppresses game input; after Right, then
            // East, then a frame with nothing held, input is no longer suppressed.
            Press(SDLController.BTN_LEFT_STICK);
            review.OnFrame();
            Assert.True(InputProcessorGate.Suppress);
            Press(SDLController.BTN_DPAD_RIGHT);
            review.OnFrame();
            Press(SDLController.BTN_EAST);
            review.OnFrame();
            Press();
            review.OnFrame();

            Assert.False(InputProcessorGate.Suppress);
            // The hints line follows the allies page; moving to the turn order stops it before
            // that page is read.
            Assert.Equal(["Allies", "Testmon, Lv 12, HP 80 of 100, SP 20 of 30, 1 of 1", ModText.Get("BattleReviewHints"),
                "[stop]", "Turn order", "Foe, 1 of 1"], Said());
        }
        finally
        {
            // Clears the buttons and the statics even on failure, since they are process-wide and
            // the next test reads them.
            Press();
            review.Dispose();
            Native.Static(typeof(SDLController), "_initialized", false);
            Native.Static(typeof(SDLController), "_gamepad", (nint)0);
            Native.Static(typeof(InputProcessorGate), "_hooked", false);
        }
    }
}
