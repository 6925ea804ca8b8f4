/*
 * NativeAnnouncements is a static FIFO: hook code posts speech or silence requests to it, and the
 * frame loop drains it in order. BattleConsoleMenu tracks, for each menu instance, whether it is
 * accepting commands and its last automatic-setting byte. It announces changes to that setting and
 * builds a reading of the acting character, HP and available commands. BattleListMenu gives battle
 * list screens state-based closing and text reads that reject placeholder text. BattleSkillsMenu
 * uses it to find the one skill row whose cell index matches the cursor.
 */
using System.Collections.Generic;
using System;
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

using Reloaded.Hooks.Definitions;

// FIFO handoff from hook producers on the game thread to the frame loop.
internal sealed class NativeAnnouncements : IFrameHandler
{
    // An entry with an owner in the last slot is a silence request for that
    // owner's speech; it is applied in FIFO order with the announcements.
    private static readonly System.Collections.Concurrent.ConcurrentQueue<(string, bool, object?, object?)>
        Pending = new();

    /// <summary>
    /// Blank or whitespace text is dropped. A speech entry always has a null fourth item.
    /// </summary>
    public static void Post(string text, bool interrupt = false, object? owner = null)
    {
        if (!string.IsNullOrWhiteSpace(text))
            Pending.Enqueue((text, interrupt, owner, null));
    }

    /// <summary>
    /// An empty text with the owner in the fourth item marks a silence request. Because it shares
    /// the queue, speech posted before it is still spoken first.
    /// </summary>
    internal static void StopMenu(object owner) =>
        Pending.Enqueue(("", false, null, owner));

    public void OnFrame()
    {
        // The loop keeps dequeuing until the queue is empty, so entries added while it runs are
        // handled in the same frame.
        while (Pending.TryDequeue(out var pending))
        {
            if (pending.Item4 != null)
            {
                SpeechManager.Instance?.Silence(pending.Item4);
                Logger.Debug("NativeAnnouncements", "retired menu speech");
                continue;
            }
            SpeechManager.Instance?.Speak(pending.Item1, pending.Item2, pending.Item3);
            Logger.Debug("NativeAnnouncements", pending.Item1);
        }
    }

    /// <summary>
    /// Drops queued entries without speaking or silencing anything.
    /// </summary>
    public static void Clear() => Pending.Clear();
}

internal sealed class BattleConsoleMenu : NativeMenuHandler
{
    /// <summary>
    /// Maps each menu instance to the last automatic-setting byte seen. _commands holds the
    /// instances currently accepting commands.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, byte> _settings = new();
    private readonly System.Collections.Generic.HashSet<nint> _commands = new();
    private BattleSpeedHandler? _speed;

    protected override string ClassName => "UIBtl_Console";

    /// <summary>
    /// Returns true even when the speed handler is not created. Every use of _speed is
    /// null-conditional.
    /// </summary>
    protected override bool ResolveContent(IReloadedHooks hooks, GameClass gameClass)
    {
        _speed = BattleSpeedHandler.Initialize(hooks);
        return true;
    }

    /// <summary>
    /// Both Initialize and destroy clear the per-instance state, so a reused address starts fresh.
    /// </summary>
    protected override void OnInitialize(nint menu)
    {
        _settings.Remove(menu);
        _commands.Remove(menu);
        _speed?.Reset(menu);
    }

    protected override void OnDestroy(nint menu)
    {
        _settings.Remove(menu);
        _commands.Remove(menu);
        _speed?.Reset(menu);
    }

    public override void Dispose()
    {
        base.Dispose();
        _speed?.Dispose();
    }

    protected override void ObserveScreens(nint menu)
    {
        bool askingCommand = AcceptsCommands(menu);
        // HashSet.Add and Remove return true only on a change. BeginCommand and Ready therefore
        // run once on entering command state, and StopSpeech runs once on leaving it.
        if (askingCommand && _commands.Add(menu))
        {
            BattleMessages.BeginCommand();
            _speed?.Ready(menu);
        }
        else if (!askingCommand && _commands.Remove(menu))
        {
            StopSpeech();
        }

        // The setting is tracked only after an instance has accepted commands at least once, or
        // while it is accepting them.
        if (!_settings.ContainsKey(menu) && !askingCommand)
            return;

        if (!Memory.Pointer(menu, 112, out nint layout, "console.layout") ||
            !Memory.Read<byte>(layout, 68, out byte ready, "console.ready") ||
            ready == 0 ||
            !Memory.Read<byte>(menu, 543, out byte automatic, "console.auto"))
            return;
        // The automatic byte must be 0 or 1, because it selects between two texts.
        if (automatic > 1)
        {
            Memory.Fail("console.settingBounds");
            return;
        }
        // The first observation only records the value. A later change 0 → 1 speaks the setting
        // with Common(119), and 1 → 0 with Common(120).
        if (_settings.TryGetValue(menu, out byte previous) && previous != automatic)
        {
            string setting = NativeMenuText.Read(Memory, layout, "textKh03");
            if (setting.Length != 0)
                NativeAnnouncements.Post(Join(
                    setting,
                    MenuText.Common(automatic != 0 ? 119 : 120)));
        }
        _settings[menu] = automatic;
    }

    protected override Reading? Capture(nint menu)
    {
        if (MenuHandler.IsBackgroundCovered ||
            !AcceptsCommands(menu) ||
            !Memory.Read<byte>(menu, 540, out byte itemsGrey, "console.itemsGrey") ||
            !Memory.Read<byte>(menu, 542, out byte changeGrey, "console.changeGrey") ||
            !Memory.Read<byte>(menu, 548, out byte xArts, "console.xArts") ||
            !Memory.Read<byte>(menu, 550, out byte evolution, "console.evolution") ||
            !Memory.Read<byte>(menu, 551, out byte giantWeapon, "console.giantWeapon") ||
            !Memory.Read<byte>(menu, 552, out byte limit, "console.limit"))
            return null;

        if (!BattleRuntime.Actor(Memory, out nint actor, out string kh3, out int hp))
            return null;

        string current = Join(kh3, MenuText.Common(128) + " " + hp);
        var commands = new System.Collections.Generic.List<string>();
        // A nonzero limit suppresses the confirm, direction and L2 entries. A nonzero giantWeapon
        // suppresses the four direction entries. The grey flags drop left or down, and evolution
        // switches down from command 30 to 70.
        if (limit == 0)
            commands.Add(Button(TextProcessor.ConfirmButton, 60));
        if (limit == 0 && giantWeapon == 0)
        {
            commands.Add(Button(ModText.Get("BattleUp"), 10));
            commands.Add(Button(ModText.Get("BattleRight"), 20));
            if (itemsGrey == 0) commands.Add(Button(ModText.Get("BattleLeft"), 40));
            if (changeGrey == 0) commands.Add(Button(ModText.Get("BattleDown"), evolution != 0 ? 70 : 30));
        }
        if (limit == 0)
            commands.Add(TextProcessor.L2Button + " " + MenuText.Common(150130));
        if (xArts != 0)
            commands.Add(Button(TextProcessor.SquareButton, 50));
        // The Reading is keyed by the actor pointer and is marked QueueItem.
        return new Reading("console", actor.ToString(), "", Join(
            current,
            Join(commands.ToArray())), "", "", "")
        {
            QueueItem = true
        };
    }

    /// <summary>
    /// Both state and requested must each be 3, 5 or 6, and the input byte must be nonzero.
    /// </summary>
    private bool AcceptsCommands(nint menu) =>
        Memory.Read<int>(menu, 88, out int state, "console.state") &&
        state is 3 or 5 or 6 &&
        Memory.Read<int>(menu, 92, out int requested, "console.requested") &&
        requested is 3 or 5 or 6 &&
        Memory.Read<byte>(menu, 536, out byte input, "console.input") &&
        input != 0;

    private static string Button(string button, int command)
    {
        string name = BattleRuntime.Command(command);
        // A command with no name yields an empty string, so no bare button label is spoken.
        return name.Length == 0 ? "" : button + " " + name;
    }
}


internal abstract class BattleListMenu : NativeMenuHandler
{
    /// <summary>
    /// Subclasses supply the state field's offset. A state of 4 closes the screens.
    /// </summary>
    protected abstract int StateOffset { get; }

    protected override void ObserveScreens(nint menu)
    {
        if (Memory.State(menu, StateOffset, out int state) && state == 4)
            CloseScreens(menu);
    }

    /// <summary>
    /// A missing layout pointer gives an empty string. The placeholder texts "DummyText" and
    /// "Dummy" are reported as failures and also become empty.
    /// </summary>
    protected string Text(nint menu, int offset, string node)
    {
        if (!Memory.Pointer(menu, offset, out nint layout, node + ".layout"))
            return "";
        string text = NativeMenuText.Read(Memory, layout, node);
        if (text == "DummyText" || text == "Dummy")
        {
            Memory.Fail(node + ".notPopulated");
            return "";
        }
        return text;
    }

    protected string Title(nint menu, int offset)
    {
        string local = Text(menu, offset, "textTitleLocal");
        // The local title is preferred, and textTitle is the fallback when it is blank.
        return string.IsNullOrWhiteSpace(local)
            ? Text(menu, offset, "textTitle")
            : local;
    }
}
internal sealed class BattleSkillsMenu : BattleListMenu
{
    protected override string ClassName => "UIBtl_SkillMenu";
    protected override int StateOffset => 104;

    protected override Reading? Capture(nint menu)
    {
        if (MenuHandler.IsBackgroundCovered ||
            !Memory.State(menu, StateOffset, out int state) ||
            state != 3 ||
            !Memory.Read<byte>(menu, 120, out byte input, "skills.input") ||
            input == 0 ||
            !Memory.Read<int>(menu, 1972, out int cursor, "skills.cursor") ||
            !Memory.Vector(menu, 1632, 20, 8, out nint rows, out int count, "skills.rows"))
            return null;
        // Only cursor values 0 to 7 index a cell.
        if (cursor < 0 || cursor >= 8)
        {
            Memory.Fail("skills.cursorBounds");
            return null;
        }

        int row = -1;
        int value = 0;
        // Rows are 20 bytes apart, with the cell index at +16 and the id at +0. Exactly one row
        // must match. For example, cursor 1 matching row 1 takes its id from rows+20.
        for (int i = 0; i < count; i++)
        {
            if (!Memory.Read<int>(rows, i * 20 + 16, out int cellIndex,
                    "skills.cellIndex"))
                return null;
            if (cellIndex != cursor)
                continue;
            if (row != -1)
            {
                Memory.Fail("skills.ambiguousCursor");
                return null;
            }
            if (!Memory.Read<int>(rows, i * 20, out value, "skills.id"))
                return null;
            row = i;
        }
        if (row == -1)
        {
            Memory.Fail("skills.selectedRowMissing");
            return null;
        }

        // Cells sit inline in the menu, 184 bytes apart, so cursor 3 gives menu+712.
        nint cell = menu + 160 + cursor * 184;
        string name = NativeMenuText.Part(Memory, cell, "textName", 40, false);
        if (string.IsNullOrWhiteSpace(name) || name == "DummyText")
            return null;
        string level = NativeMenuText.Part(Memory, cell, "textNum", 40, false);
        if (!Memory.Read<int>(cell, 160, out int element, "skills.elementIcon"))
            return null;
        // Only element values 1 to 10 are named. Any other value gives an empty string.
        string elementName = element is >= 1 and <= 10
            ? MenuText.Table("element", element) : "";
        // Cursors 0 to 3 give mode 0 (textSub00), and 4 to 7 give mode 1 (textSub01).
        int mode = cursor / 4;
        return new Reading(
            "skills",
            row + ":" + value,
            Title(menu, 128),
            Join(name,
                elementName,
                Text(menu, 1664, "textCellDetail"),
                string.IsNullOrWhiteSpace(level)
                    ? "" : MenuText.Common(101) + " " + level,
                MenuText.Position(row, count)),
            mode.ToString(),
            Text(menu, 128, mode == 0 ? "textSub00" : "textSub01"),
            "");
    }
}
