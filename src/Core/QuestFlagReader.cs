/*
 * Reads quest progress bits and objective completion straight from native game memory through the
 * NativeMenuMemory instance. Initialize must succeed first, because it resolves the CGameData
 * vtable and the static slot that holds the singleton; until then _vtable is zero and every read
 * fails. TryRead and FindNode walk the same binary search tree layout, with keys compared at a
 * given offset and the +0x10 branch taken when the node key is smaller. TryMainObjectives combines
 * the quest tree with the guide tree at +0xB0 to test each objective's flags, and QuestAtStep
 * combines two TryRead calls into a step window.
 */
namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Focused, read-only view of native CGameData quest bit sets: singleton +0x50 -> +8 tree header,
/// +0x19 nil byte.  The sentinel byte and each node's nil byte are verified; a corrupted byte or the
/// 256-step tree bound returns a miss instead of following game memory into an unbounded loop.
/// </summary>
internal static class QuestFlagReader
{
    /// <summary>
    /// Address of the static slot, not the object itself; each read dereferences it again to reach
    /// the current singleton.
    /// </summary>
    private static nint _singletonPtr;
    private static nuint _vtable;

    /// <summary>
    /// Succeeds only when both the vtable and the singleton slot have been resolved.
    /// </summary>
    public static bool Initialize()
    {
        var g = Resolver.Class(Resolver.Global("CGameData"));
        _vtable = g?.Vftable ?? UIntPtr.Zero;
        _singletonPtr = g == null ? 0 : (nint)Resolver.GlobalLoadedBy("Quest CGameData singleton", g.Ctor);
        return _vtable != UIntPtr.Zero && _singletonPtr != IntPtr.Zero;
    }

    internal static nint SingletonStaticPtr => _singletonPtr;

    // Quest nodes form a binary tree keyed by quest id at node+0x1C; flags 0..255 live in the
    // words at node+0x21C+(flag>>5)*4 as 1u << (flag&31).
    internal static bool TryRead(int questId, int flagId, out bool set)
    {
        set = false;
        // Flags 0 to 255 fill eight 32-bit words, so anything outside that range could read past
        // the bitmap.
        if (flagId is < 0 or > 255 || _vtable == UIntPtr.Zero) return false;
        if (!Memory.Pointer(_singletonPtr, 0, out var manager, "singleton")
            || !Memory.Read(manager, 0, out UIntPtr typeWord, "singleton.type")) return false;
        // Reading is refused unless the object's first word equals the CGameData vtable found in
        // Initialize.
        if (typeWord != _vtable) return Memory.Fail("singleton.wrongType");
        if (!Memory.Pointer(manager, 0x50, out var tree, "gameData.quests")
            || !Memory.Pointer(tree, 8, out var header, "quests.mainTree")
            || !Memory.Read(header, 0x19, out byte sentinel, "quests.sentinel")) return false;
        if (sentinel != 1) return Memory.Fail("quests.invalidSentinel");
        if (!Memory.Pointer(header, 8, out var node, "quests.root")) return false;
        for (int guard = 0; guard < 256; ++guard)
        {
            if (!Memory.Read(node, 0x19, out byte nodeNil, "quest.nil")) return false;
            // A nil node ends the search: reaching the header itself means the quest is absent,
            // which returns true with set false, while any other nil node fails.
            if (nodeNil != 0) return node == header || Memory.Fail("quest.foreignSentinel");
            if (!Memory.Read(node, 0x1c, out int key, "quest.key")) return false;
            if (key == questId)
            {
                // For flagId 40 the word sits at 0x21C + (40 >> 5) * 4 = 0x220, and the bit is 1
                // << 8.
                if (!Memory.Read(node, 0x21c + (flagId >> 5) * 4, out uint word, "quest.flags")) return false;
                set = (word & 1u << (flagId & 31)) != 0;
                return true;
            }
            if (!Memory.Pointer(node, key < questId ? 0x10 : 0x00, out node, "quest.branch"))
                return false;
        }
        return Memory.Fail("quest.treeDepth");
    }

    /// <summary>
    /// Read failures and absent quests both count as unset here.
    /// </summary>
    public static bool CheckMainFlag(int questId, int flagId) => TryRead(questId, flagId, out bool set) && set;

    // An objective is complete when each of its guide's five flags is unused (-1) or set.
    internal static bool TryMainObjectives(int questId, out bool[] completed)
    {
        completed = Array.Empty<bool>();
        using var scope = Memory.BeginReadScope();
        if (_vtable == UIntPtr.Zero
            || !Memory.Pointer(_singletonPtr, 0, out var manager, "objectives.singleton")
            || !Memory.Read(manager, 0, out UIntPtr typeWord, "objectives.type") || typeWord != _vtable
            || !Memory.Pointer(manager, 0x50, out var tree, "objectives.manager")
            || !FindNode(tree, 8, questId, 0x1c, out var quest)
            || !Memory.Read(quest, 0x214, out int count, "objectives.count") || count is < 0 or > 10) return false;
        completed = new bool[count];
        for (int i = 0; i < count; ++i)
        {
            // Objective records are 0x30 bytes apart starting at +0x38; each names a guide that is
            // looked up in the tree at +0xB0, keyed at +0x20.
            if (!Memory.Read(quest, 0x38 + i * 0x30, out int target, "objectives.guideId")
                || !FindNode(tree, 0xb0, target, 0x20, out var guide)
                || !Memory.Pointer(guide, 0x28, out var sequence, "objectives.guide")) return false;
            bool done = true;
            for (int j = 0; j < 5; ++j)
            {
                if (!Memory.Read(sequence, 0x20 + j * 4, out int flag, "objectives.flag")) return false;
                if (flag == -1) continue;
                // Any value other than -1 must be a real flag index, or the whole read fails.
                if (flag is < 0 or > 255) return Memory.Fail("objectives.flagBounds");
                // The bits are taken from the quest's own bitmap, with the same word and bit
                // layout as TryRead.
                if (!Memory.Read(quest, 0x21c + (flag >> 5) * 4, out uint word, "objectives.bitmap")) return false;
                done &= (word & 1u << (flag & 31)) != 0;
            }
            // A guide whose five entries are all -1 counts as done.
            completed[i] = done;
        }
        return true;
    }

    private static bool FindNode(nint manager, int offset, int id, int keyOffset, out nint found)
    {
        found = IntPtr.Zero;
        if (!Memory.Pointer(manager, offset, out var header, "objectives.tree")
            || !Memory.Read(header, 0x19, out byte sentinel, "objectives.sentinel") || sentinel != 1
            || !Memory.Pointer(header, 8, out var node, "objectives.root")) return false;
        for (int guard = 0; guard < 256; ++guard)
        {
            if (!Memory.Read(node, 0x19, out byte nodeNil, "objectives.nil")) return false;
            // Unlike TryRead, reaching a nil node here is treated as failure, even at the header.
            if (nodeNil != 0) return Memory.Fail("objectives.missing");
            if (!Memory.Read(node, keyOffset, out int key, "objectives.key")) return false;
            if (key == id) { found = node; return true; }
            if (!Memory.Pointer(node, key < id ? 0x10 : 0x00, out node, "objectives.branch")) return false;
        }
        return Memory.Fail("objectives.treeDepth");
    }

    public static bool QuestAtStep(int questId, int currentFlag, int nextFlag)
    {
        // If the current flag cannot be read, at stays false and the step does not match.
        TryRead(questId, currentFlag, out bool at);
        // QuestAtStep(80, 10, 11) is true only while flag 10 is set and flag 11 reads as clear;
        // failing to read the next flag also gives false.
        return at && TryRead(questId, nextFlag, out bool advanced) && !advanced;
    }

    private static readonly NativeMenuMemory Memory = new("QuestFlag", false);
}
