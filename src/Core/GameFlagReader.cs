/*
 * Answers flag, field-integer and time-axis queries by reading game memory. Initialize resolves
 * the game-data singleton slot and type, plus the flag database slot found through a
 * string-anchored getter; queries fail until those resolve. Flags are bits in an array reached
 * from the game data. Named flags and time axes are found by binary search in database tables, and
 * the tables themselves by walking the database's ordered tree of table names. Name-to-id results
 * are cached for as long as the database pointer stays the same.
 */
namespace EVROTEC.Accessibility.Core;

// Reads named game flags, field integers and time-axis state from the
// game's data singleton and its flag database tables.
internal static class GameFlagReader
{
    private static readonly NativeMenuMemory Memory = new("GameFlag");
    private static nuint _gameSlot, _gameType, _databaseSlot;
    private static nint _databaseIdentity;
    /// <summary>
    /// Flag name to id cache, valid only for the database instance held in _databaseIdentity.
    /// </summary>
    private static readonly Dictionary<string, int> Ids = new(StringComparer.Ordinal);

    internal static bool Initialize()
    {
        var game = Resolver.Class(Resolver.Global("CGameData"));
        _gameType = game?.Vftable ?? 0;
        _gameSlot = Resolver.GlobalLoadedBy("door game data", game?.Ctor ?? 0);
        nuint anchor = Resolver.ByStrings("door flag table anchor",
            ["field_gimmick_break_flag", "field_locator_gim_break_flag",
             "field_symbol_enemy_defeat_flag"]);
        nuint getter = Resolver.CallTarget("door data table getter", anchor, 0);
        _databaseSlot = Resolver.GlobalLoadedBy("door flag database", getter);
        // On this unsigned slot, > 0 is the same test as nonzero.
        return _gameSlot != 0 && _gameType != 0 && _databaseSlot > 0;
    }

    /// <summary>
    /// Succeeds only when the singleton reads and its first word equals the resolved vtable, so a
    /// replaced object of another type is rejected.
    /// </summary>
    internal static bool GameData(out nint game)
    {
        game = 0;
        if (_gameType == 0 || _gameSlot == 0) return Memory.Fail("game.unresolved");
        return Memory.Pointer((nint)_gameSlot, 0, out game, "game.singleton") &&
               Memory.Read(game, 0, out nuint actualType, "game.type") &&
               (actualType == _gameType || Memory.Fail("game.wrongType"));
    }

    internal static bool? Check(string name)
    {
        using var snapshot = Memory.BeginReadScope();
        if (!TryId(name, out int id) || !GameData(out nint game) ||
            !Memory.Pointer(game, 8, out nint flags, "game.flags") ||
            !Memory.Read(flags, (id >> 5) * 4, out uint word, "flag.word"))
            return null;
        // Each 32-bit word holds 32 flags: id 70 reads the word at byte offset (70 >> 5) * 4 = 8
        // and tests bit 70 & 31 = 6.
        return ((int)word & (1 << (id & 31))) != 0;
    }

    internal static bool? Check(int id)
    {
        // Unlike the named overload, an out-of-range id returns false rather than null, and no
        // read scope is opened here.
        if (id is < 0 or >= 30048) return false;
        if (!GameData(out nint game) || !Memory.Pointer(game, 8, out nint flags, "game.flags") ||
            !Memory.Read(flags, (id >> 5) * 4, out uint word, "flag.word")) return null;
        return ((int)word & (1 << (id & 31))) != 0;
    }

    private static bool TryId(string name, out int id)
    {
        id = -1;
        if (!Memory.Pointer((nint)_databaseSlot, 0, out nint database, "database.singleton"))
            return false;
        // A different database pointer may map names to different ids, so the cache is dropped
        // before lookup.
        if (database != _databaseIdentity)
        {
            Ids.Clear();
            _databaseIdentity = database;
        }
        if (Ids.TryGetValue(name, out id)) return true;
        if (!TryRow(database, "Flag_List", name, out nint row) ||
            !Memory.Read(row, 8, out id, "flags.id"))
            return false;
        // Ids outside 0 to 30047 are rejected and not cached, so the row is read again on the next
        // call.
        if (id is < 0 or >= 30048) return Memory.Fail("flags.idBounds");
        Ids.Add(name, id);
        return true;
    }

    internal static bool? CheckTimeAxis(nint data, string target)
    {
        using var snapshot = Memory.BeginReadScope();
        // The current axis name is a C string of at most 64 bytes at data + 0x1FC.
        string? current = Memory.CString(data + 0x1FC, 64);
        if (current == null) { Memory.Fail("axis.currentName"); return null; }
        // Each time_axis_define row holds a group name pointer at offset 8 and a step at offset
        // 16.
        if (!Memory.Pointer((nint)_databaseSlot, 0, out nint database, "axis.database") ||
            !TryRow(database, "time_axis_define", current, out nint currentRow) ||
            !TryRow(database, "time_axis_define", target, out nint targetRow) ||
            !Memory.Pointer(currentRow, 8, out nint group, "axis.group") ||
            !Memory.Pointer(targetRow, 8, out nint targetGroup, "axis.boundaryGroup") ||
            !Memory.Read(currentRow, 16, out int step, "axis.step") ||
            !Memory.Read(targetRow, 16, out int targetStep, "axis.boundaryStep"))
            return null;
        string? currentGroup = Memory.CString(group, 64), targetName = Memory.CString(targetGroup, 64);
        if (currentGroup == null || targetName == null)
        { Memory.Fail("axis.groupString"); return null; }
        // The target is a boundary: it is reached in the same group at its step or any later one;
        // earlier steps and other groups give false.
        return currentGroup == targetName && step >= targetStep;
    }

    /// <summary>
    /// Binary search over a table's row pointers, which requires rows sorted by name in ordinal
    /// order; for rows A, M, Z and name M, lo = 0 and hi = 3 give a first probe at index 1, which
    /// matches.
    /// </summary>
    private static bool TryRow(nint database, string table, string name, out nint result)
    {
        result = 0;
        if (!TryRows(database, table, out nint entries, out int count)) return false;
        int lo = 0, hi = count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (!Memory.Pointer(entries, mid * 8, out nint row, "flags.row") ||
                !Memory.Pointer(row, 0, out nint namePointer, "flags.name"))
                return false;
            string? key = Memory.CString(namePointer, 256);
            // An unreadable key ends the search, since the direction to move is unknown.
            if (key == null) return Memory.Fail("flags.nameString");
            int comparison = string.CompareOrdinal(name, key);
            if (comparison == 0) { result = row; return true; }
            if (comparison < 0) hi = mid;
            else lo = mid + 1;
        }
        // The name is part of the failure label, so each absent name is reported separately.
        return Memory.Fail("flags.missing." + name);
    }

    /// <summary>
    /// The same binary search over field_int rows, keyed by the integer at row offset 0, with the
    /// value at offset 4; a missing id fails and leaves value 0.
    /// </summary>
    internal static bool TryFieldInteger(int id, out int value)
    {
        value = 0;
        using var snapshot = Memory.BeginReadScope();
        if (!Memory.Pointer((nint)_databaseSlot, 0, out nint database, "integer.database") ||
            !TryRows(database, "field_int", out nint entries, out int count)) return false;
        int lo = 0, hi = count;
        while (lo < hi)
        {
            int middle = lo + (hi - lo) / 2;
            if (!Memory.Pointer(entries, middle * 8, out nint row, "integer.row") ||
                !Memory.Read(row, 0, out int key, "integer.key")) return false;
            if (key == id) return Memory.Read(row, 4, out value, "integer.value");
            if (key > id) hi = middle;
            else lo = middle + 1;
        }
        return Memory.Fail("integer.missing." + id);
    }

    /// <summary>
    /// Walks an ordered tree of table names. A nonzero byte 25 marks the nil node, the key string
    /// sits at node + 32, and the next node is read at offset 0 for smaller names or 16 for larger
    /// ones.
    /// </summary>
    private static bool TryRows(nint database, string table, out nint entries, out int count)
    {
        entries = 0; count = 0;
        if (!Memory.Pointer(database, 0x128, out nint set, "database.head") ||
            !Memory.Pointer(set, 8, out nint node, "database.root")) return false;
        // If neither a match nor a nil node appears within 64 steps, the walk ends as a failure
        // instead of looping.
        for (int depth = 0; depth < 64; ++depth)
        {
            if (!Memory.Read(node, 25, out byte isNil, "database.nil")) return false;
            if (isNil != 0) return Memory.Fail("database.missing." + table);
            string? key = Memory.StdString(node + 32);
            if (key == null) return Memory.Fail("database.key");
            int comparison = string.CompareOrdinal(table, key);
            // The matched node's rows are read at node + 64 + 24 as 8-byte row pointers, capped at
            // 30048.
            if (comparison == 0) return Memory.Vector(node + 64, 24, 8, 30048,
                out entries, out count, "flags.rows");
            if (!Memory.Pointer(node, comparison < 0 ? 0 : 16, out node, "database.branch")) return false;
        }
        return Memory.Fail("database.depth");
    }
}
