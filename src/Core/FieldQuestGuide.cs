/*
 * Builds route destinations for the current main quest. Read takes the main quest id from game
 * data and finds its record in a native binary tree. It checks the record's kind and group count,
 * then resolves each group's guide definition in a second tree. Each guide's active and complete
 * flag rows are tested against a bitmap in the record. Only guides that are active and not
 * complete go to NativeQuestRoute.Read, which appends to the caller's list. With debug logging on,
 * the last quest and each guide's state are remembered, so only changes get logged.
 */
namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Reads the native record of the current main quest and routes every guide
/// group that is active but not yet complete.
/// </summary>
internal static class FieldQuestGuide
{

    internal static bool Initialize() =>
        NativeQuestRoute.Resolve(FieldMapMarkers.ObjectiveBinder);

    internal static void Read(nint map, List<Destination> into)
    {
        using var read = Memory.BeginReadScope();
        if (!GameFlagReader.GameData(out nint gameData) ||
            !Memory.Pointer(gameData, 80, out nint quests, "game.quests") ||
            !Memory.Read(quests, 152, out int main, "main.current"))
            return;
        // A negative id means no main quest is current, so nothing is routed.
        if (main < 0)
        {
            Memory.Fail("main.noCurrentQuest");
            return;
        }
        if (!Find(quests, 8, main, 28, out nint record) ||
            !Memory.Read(record, 40, out int kind, "main.kind") ||
            !Memory.Read(record, 48, out int guideOffset, "main.guideOffset") ||
            !Memory.Read(record, 532, out int count, "main.groups"))
            return;
        if (kind != 0)
        {
            Memory.Fail("main.kindMismatch");
            return;
        }
        // Counts from 0 to 10 are accepted, and zero groups routes nothing.
        if (count is < 0 or > 10)
        {
            Memory.Fail("main.groupBounds");
            return;
        }
        // A change of map, quest, guide offset or group count clears the remembered guide states,
        // so every guide logs again for the new quest.
        var state = (CurrentMap.Id, main, guideOffset, count);
        if (Logger.IsDebugEnabled && _lastQuest != state)
        {
            _lastQuest = state;
            GuideStates.Clear();
            Logger.Debug(
                "FieldQuestGuide",
                $"map={state.Id}, main={main}, guideOffset={guideOffset}, groups={count}");
        }
        // Groups start 32 bytes into the record and are 48 bytes apart, with the guide id 24 bytes
        // into each group; group 2's id is therefore at record + 32 + 24 + 96 = record + 152.
        nint groups = record + 32;
        for (int index = 0; index < count; index++)
        {
            if (!Memory.Read(groups, 24 + index * 48, out int guide, "main.guideId") ||
                !Find(quests, 176, guide, 32, out nint definition) ||
                !Memory.Pointer(definition, 40, out nint row, "guide.row") ||
                !Flags(groups, row, 12, out bool active) ||
                !Flags(groups, row, 32, out bool complete))
                continue;
            if (Logger.IsDebugEnabled)
            {
                if (!GuideStates.TryGetValue(guide, out var previous) ||
                    previous.Active != active || previous.Complete != complete)
                {
                    GuideStates[guide] = (active, complete);
                    Logger.Debug("FieldQuestGuide", $"guide={guide}, active={active}, complete={complete}");
                }
            }
            // Inactive guides and completed guides are skipped; only the remaining guides are
            // routed.
            if (!active || complete) continue;
            NativeQuestRoute.Read(map, gameData, definition + 40, guide, into);
        }
    }

    /// <summary>
    /// Checks up to five int flag indices in the row from the given offset, skipping -1 slots. Each
    /// other index from 0 to 255 picks word flag &gt;&gt; 5 and bit flag &amp; 31 of a bitmap 508
    /// bytes past the base. Here the base is the group start, so the bitmap is 540 bytes into the
    /// main record. For example, flag 70 tests bit 6 of the word at base + 516. A row holding only
    /// -1 yields true.
    /// </summary>
    private static bool Flags(nint record, nint row, int offset, out bool all)
    {
        all = true;
        for (int index = 0; index < 5; index++)
        {
            if (!Memory.Read(row, offset + index * 4, out int flag, "guide.flag")) return false;
            if (flag == -1) continue;
            if (flag is < 0 or > 255) return Memory.Fail("guide.flagBounds");
            if (!Memory.Read(record, 508 + (flag >> 5) * 4, out uint bits, "main.bitmap")) return false;
            all &= (bits & (1u << (flag & 31))) != 0;
        }
        return true;
    }

    /// <summary>
    /// Searches a native binary tree at manager + offset. The head node's byte at 25 must be 1, and
    /// the root pointer is at head + 8. A node whose byte at 25 is nonzero marks an absent key.
    /// Otherwise the search compares the int at keyOffset with id and moves to the child at 16 when
    /// the key is smaller, or the child at 0 when it is not. The search gives up after 64 levels.
    /// </summary>
    private static bool Find(nint manager, int offset, int id, int keyOffset, out nint found)
    {
        found = 0;
        if (id < 0 || !Memory.Pointer(manager, offset, out nint tree, "tree.head") ||
            !Memory.Read(tree, 25, out byte sentinel, "tree.sentinel") ||
            sentinel != 1 || !Memory.Pointer(tree, 8, out nint node, "tree.root")) return false;
        for (int depth = 0; depth < 64; depth++)
        {
            if (!Memory.Read(node, 25, out byte missing, "tree.nil")) return false;
            if (missing != 0) return Memory.Fail("tree.missing");
            if (!Memory.Read(node, keyOffset, out int key, "tree.key")) return false;
            if (key == id)
            {
                found = node;
                return true;
            }
            if (!Memory.Pointer(node, key < id ? 16 : 0, out node, "tree.branch")) return false;
        }
        return Memory.Fail("tree.depth");
    }

    private static readonly NativeMenuMemory Memory = new("FieldQuestGuide");
    private static readonly Dictionary<int, (bool Active, bool Complete)> GuideStates = [];
    private static (int Map, int Main, int Offset, int Count)? _lastQuest;

    internal readonly record struct Destination(
        string Locator, int Kind, int Radius, int Guide, int Ordinal,
        FieldMapMarkers.Objective? Resolved = null);
}
