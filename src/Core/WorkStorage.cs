namespace EVROTEC.Accessibility.Core;

/// <summary>
/// The game's persistent work array: 100 ints reached through the quest-flag
/// manager's state object, which holds a pointer to them 56 bytes in. Every
/// load is chased fresh from the singleton — nothing cached survives a slot
/// swap.
/// </summary>
internal static class WorkStorage
{
    private const string Tag = nameof(WorkStorage);

    /// <summary>Offset of the work array pointer inside the state object.</summary>
    private const int WORK_SUBOBJ_OFFSET = 56;

    /// <summary>Stride between the array's 100 ints.</summary>
    private const int WORK_INT_STRIDE = 4;

    /// <summary>Number of ints in the array.</summary>
    private const int WORK_SLOT_COUNT = 100;

    /// <summary>Slot: Hazama's actor object exists.</summary>
    public const int SlotHazamaCreatedAddress = 5;

    /// <summary>Slot: Hazama's current locator id.</summary>
    public const int SlotHazamaLocator = 6;

    /// <summary>
    /// One int from the live work array. Returns 0 on any unreadable element
    /// — the game writes these slots itself, so 0 is a real value, never an
    /// error sentinel; the reader treats every read as advisory.
    /// </summary>
    public static unsafe int GetInt(int slot)
    {
        // An out-of-range slot returns 0, the same value as an unreadable one.
        if (slot < 0 || slot >= WORK_SLOT_COUNT) return 0;

        // The quest-flag reader owns the manager singleton.
        var holder = QuestFlagReader.SingletonStaticPtr;
        if (holder == 0) return 0;
        try
        {
            // The chain is holder to state object, then the array pointer 56 bytes in, then slot ×
            // 4. For example, slot 6 is read 24 bytes into the array.
            var state = *(byte**)holder;
            if (state == null) return 0;
            var data = *(byte**)(state + WORK_SUBOBJ_OFFSET);
            if (data == null) return 0;
            // The whole chain is read again on every call; nothing from an earlier read is reused.
            return *(int*)(data + slot * WORK_INT_STRIDE);
        }
        catch { return 0; }
    }

    /// <summary>
    /// The work-array slot a Lua map id's trigger test reads: the map id
    /// offset by 10000, or 0 for a map id that is not positive.
    /// </summary>
    public static int LuaMapIdToFieldName(int luaMapId)
        => luaMapId <= 0 ? 0 : luaMapId + 10000;
}
