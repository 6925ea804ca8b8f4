/*
 * Reads breakable and examinable field objects out of the running game's memory and returns them
 * as positioned Destructible values. Initialize resolves two system vtables, the game-data global
 * and the flag-database global, and every reader does nothing until these are set. Read walks the
 * gimmick system at fieldData+0x18E0 and the locator system at +0x1B70 and filters each entry by
 * its enable byte, radii and geometry. ReadObject then checks visibility, control state and the
 * saved break flag before it produces a position. Inside BeginCapture, per-thread dictionaries
 * memoize whole reads, single objects and name tables until the scope is disposed.
 */
using System.Numerics;

namespace EVROTEC.Accessibility.Core;

internal static class FieldDestructibles
{
    /// <summary>
    /// Holds the object's position, its character and record addresses, the radius that qualified
    /// it, Locator set for entries from the locator system, and optional zone geometry.
    /// CaptureObject leaves Radius and Examination at their defaults, and ReadSystem fills them
    /// with a with expression.
    /// </summary>
    internal readonly record struct Destructible(float X, float Y, float Z, nuint Character = 0, float Radius = 0,
        nuint Record = 0, bool Locator = false, ExaminationZone? Examination = null);

    /// <summary>
    /// Record address of a named gimmick paired with its character position, matched against
    /// Destructible.Record by ReadObjective.
    /// </summary>
    internal readonly record struct NamedGimmick(nuint Record, Vector3 Position);

    private static readonly NativeMenuMemory Memory = new("FieldDestructibles");
    private static nuint _gimmickVtable, _locatorVtable, _gameDataSlot, _tableSlot;
    /// <summary>
    /// The capture caches are thread-static and null outside a CaptureScope, so without a scope
    /// every call reads memory afresh. The key holds every Read option because each combination
    /// filters differently.
    /// </summary>
    [ThreadStatic] private static Dictionary<(nuint FieldData, bool ExaminationOnly, bool WithApproach,
            bool IncludeAttackable, bool AllowRoomEntry), Destructible[]>? _capture;
    [ThreadStatic] private static Dictionary<(nint Record, bool Locator), Destructible?>? _objects;
    [ThreadStatic] private static Dictionary<nuint, Dictionary<string, NamedGimmick?>>? _gimmicks;
    /// <summary>
    /// These only throttle the debug log and detect map changes. Unlike the caches, they are shared
    /// across threads.
    /// </summary>
    private static int _lastMap = -1, _lastCount = -1;
    /// <summary>
    /// Flag ids keyed by system kind and break-flag name. A name that is absent from its table is
    /// cached as -1, and Read clears the whole map whenever the map id changes.
    /// </summary>
    private static readonly Dictionary<(bool Locator, string Name), int> FlagIds = new();

    internal static IDisposable BeginCapture() => new CaptureScope();

    internal static Dictionary<string, NamedGimmick?>? ReadNamedGimmicks(nuint fieldData)
    {
        // A cached null is returned as well, so a failed table read is not retried within the same
        // capture.
        if (_gimmicks is not null && _gimmicks.TryGetValue(fieldData, out var cached)) return cached;
        using var read = Memory.BeginReadScope();
        var loaded = ReadNamedGimmicksCore(fieldData);
        if (_gimmicks is not null) _gimmicks[fieldData] = loaded;
        return loaded;
    }

    private static Dictionary<string, NamedGimmick?>? ReadNamedGimmicksCore(nuint fieldData)
    {
        var system = (nint)fieldData + 0x18E0;
        // The vtable comparison confirms that the memory at this offset is the expected system
        // before its entry vector is walked.
        if (_gimmickVtable == 0 || !Memory.Read<nuint>(system, 0, out nuint vtable, "names.system")) return null;
        if (vtable != _gimmickVtable)
        {
            Memory.Fail("names.type");
            return null;
        }
        if (!Memory.Vector(system, 0x160, 8, 0x1000, out nint entries, out int count, "names.entries")) return null;
        var names = new Dictionary<string, NamedGimmick?>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            // A broken pointer anywhere in this chain discards the whole table rather than
            // returning part of it, while a null name pointer or an empty name only skips that
            // entry.
            if (!Memory.Pointer(entries, i * 8, out nint wrapper, "names.wrapper")
                || !Memory.Pointer(wrapper, 0, out nint record, "names.record")
                || !Memory.Pointer(record, 8, out nint row, "names.row")
                || !Memory.Read<nint>(row, 0x18, out nint namePointer, "names.namePointer")) return null;
            if (namePointer == 0) continue;
            var name = Memory.CString(namePointer, 256);
            if (name is null)
            {
                Memory.Fail("names.name");
                return null;
            }
            if (name.Length == 0) continue;
            // An entry whose character or position can't be read stays in the table with a null
            // value, so ReadObjective can tell a known but unusable name from an unknown one.
            NamedGimmick? gimmick = null;
            if (Memory.Pointer(record, 0x10, out nint character, "names.character")
                && Memory.Read<Vector3>(character, 0x650, out Vector3 position, "names.position"))
            {
                if (float.IsFinite(position.LengthSquared())) gimmick = new NamedGimmick((nuint)record, position);
                else Memory.Fail("names.nonfinite");
            }
            // Duplicate names become null: with two records sharing a name, neither wins, and any
            // further TryAdd failure for that name keeps it null.
            if (!names.TryAdd(name, gimmick))
            {
                names[name] = null;
                Memory.Fail("names.ambiguous");
            }
        }
        return names;
    }

    /// <summary>
    /// Returns null when the gimmick vtable is unresolved or the name is not in the table. Returns
    /// false when the table is unreadable, the name is ambiguous or lacks a position, or no current
    /// object carries the record. Returns true with target set when a match is found.
    /// </summary>
    internal static bool? ReadObjective(nuint fieldData, string name, out Destructible target)
    {
        target = default;
        if (_gimmickVtable == 0) return null;
        var names = ReadNamedGimmicks(fieldData);
        if (names is null) return false;
        if (!names.TryGetValue(name, out var named)) return null;
        if (named is not { } expected) return false;
        var objects = new List<Destructible>();
        // Attackable objects with approach geometry are searched first, and examinable ones are
        // read only if none carries the expected record. Locator entries are excluded because the
        // name table comes from the gimmick system.
        Read(fieldData, objects, withApproach: true);
        foreach (var candidate in objects)
            if (!candidate.Locator && candidate.Record == expected.Record)
            {
                target = candidate;
                return true;
            }
        objects.Clear();
        ReadExaminable(fieldData, objects);
        foreach (var candidate in objects)
            if (!candidate.Locator && candidate.Record == expected.Record)
            {
                target = candidate;
                return true;
            }
        return false;
    }

    public static bool Initialize()
    {
        _gimmickVtable = Resolver.Class(".?AVSystem@FieldNewGimmick@@")?.Vftable ?? 0;
        _locatorVtable = Resolver.Class(Resolver.Global("FieldLocatorGimmickSystem"))?.Vftable ?? 0;
        _gameDataSlot = Resolver.GlobalLoadedBy("destructible game data", Resolver.Class(Resolver.Global("CGameData"))?.Ctor ?? 0);
        var flags = Resolver.ByStrings("field destruction flag lookup", "field_gimmick_break_flag",
            "field_locator_gim_break_flag", "field_symbol_enemy_defeat_flag");
        // Takes the first call target inside the function located by those strings as the
        // flag-table getter, and the global that getter loads becomes _tableSlot.
        var flagTable = Resolver.CallTarget("field flag table getter", flags, 0);
        _tableSlot = Resolver.GlobalLoadedBy("field flag database", flagTable);
        // Every reader checks these same four values and returns nothing until all of them have
        // been resolved.
        return _gimmickVtable != 0 && _locatorVtable != 0 && _gameDataSlot != 0 && _tableSlot > 0;
    }

    /// <summary>
    /// Lists attackable objects with no examination filter. withApproach adds a full-circle attack
    /// zone to each one.
    /// </summary>
    public static void Read(nuint fieldData, List<Destructible> into, bool withApproach = false) =>
        Read(fieldData, into, false, withApproach, false, false);

    /// <summary>
    /// Lists examinable objects with approach geometry, skipping anything that has an attack radius
    /// but admitting disabled room-entry gimmicks.
    /// </summary>
    public static void ReadObjects(nuint fieldData, List<Destructible> into) =>
        Read(fieldData, into, true, true, false, true);

    /// <summary>
    /// Lists examinable objects with approach geometry, attackable ones included, without room
    /// entries.
    /// </summary>
    public static void ReadExaminable(nuint fieldData, List<Destructible> into) =>
        Read(fieldData, into, true, true, true);

    private static void Read(nuint fieldData, List<Destructible> into, bool examinationOnly,
        bool withApproach, bool includeAttackable = false, bool allowRoomEntry = false)
    {
        var key = (fieldData, examinationOnly, withApproach, includeAttackable, allowRoomEntry);
        // The cache is checked before the read scope opens, so a hit touches no game memory.
        if (_capture is not null && _capture.TryGetValue(key, out var cached))
        {
            into.AddRange(cached);
            return;
        }
        using var read = Memory.BeginReadScope();
        if (_gimmickVtable == 0 || _locatorVtable == 0 || _gameDataSlot == 0 || _tableSlot == 0) return;
        var map = CurrentMap.Id;
        // On a map change, diagnostics reset and cached flag ids are dropped, so the new map's
        // lookups start fresh.
        if (map != _lastMap)
        {
            Memory.ResetDiagnostics();
            FlagIds.Clear();
        }
        var before = into.Count;
        ReadSystem((nint)fieldData + 0x18E0, false, _gimmickVtable, into, examinationOnly,
            withApproach, includeAttackable, allowRoomEntry);
        ReadSystem((nint)fieldData + 0x1B70, true, _locatorVtable, into, examinationOnly,
            withApproach, includeAttackable, allowRoomEntry);
        var count = into.Count - before;
        // Logs only attackable reads, and only when the map or the count changed. For example, two
        // reads of 12 objects on the same map log once.
        if (!examinationOnly && (map != _lastMap || count != _lastCount)) Logger.Debug("FieldDestructibles",
            $"map {map}: {count} field-attackable objects");
        // _lastMap updates on every read, so an examination read right after a map change
        // suppresses that map's first attackable log unless the count also differs.
        _lastMap = map;
        if (!examinationOnly) _lastCount = count;
        // Caches a copy of only the entries this call appended, so a caller passing a non-empty
        // list doesn't put its earlier items into the cache.
        if (_capture is not null) _capture[key] = into.GetRange(before, count).ToArray();
    }

    private static void ReadSystem(nint system, bool locator, nuint expected, List<Destructible> into,
        bool examinationOnly, bool withApproach, bool includeAttackable, bool allowRoomEntry)
    {
        var kind = locator ? "locator" : "gimmick";
        // Disabled entries are considered only for gimmicks (not locators) on map 21301, and only
        // when the caller asked for room entries.
        allowRoomEntry &= !locator && CurrentMap.Id == 21301;
        if (!Memory.Read<nuint>(system, 0, out nuint vtable, kind + ".vtable")) return;
        if (vtable != expected)
        {
            Memory.Fail(kind + ".type");
            return;
        }
        if (!Memory.Vector(system, locator ? 0x170 : 0x160, 8, 0x1000,
                out nint entries, out int count, kind + ".entries")) return;
        for (var i = 0; i < count; i++)
        {
            if (!Memory.Pointer(entries, i * 8, out nint wrapper, kind + ".wrapper")) continue;
            if (!Memory.Read<byte>(wrapper, 0x10, out byte enabled, kind + ".enabled")) continue;
            if (enabled == 0 && !allowRoomEntry) continue;
            if (!Memory.Read<float>(wrapper, 0x24, out float radius, kind + ".radius")) continue;
            if (!float.IsFinite(radius))
            {
                Memory.Fail(kind + ".radiusFinite");
                continue;
            }
            // In examination mode, anything with a positive attack radius is skipped unless
            // attackable entries are included. The radius is then replaced by the check radius at
            // 0x18, so Radius in the result is the examination radius.
            if (examinationOnly && (!includeAttackable && radius > 0
                    || !Memory.Read<float>(wrapper, 0x18, out radius, kind + ".checkRadius"))) continue;
            if (examinationOnly && !float.IsFinite(radius))
            {
                Memory.Fail(kind + ".checkRadiusFinite");
                continue;
            }
            if (radius <= 0 || !Memory.Pointer(wrapper, 0, out nint record, kind + ".record")) continue;
            // A disabled entry that reaches this point survives only if the room-access logic
            // reports a pending entry for its record.
            if (enabled == 0 && !FieldRoomAccess.PendingEntry(record, locator)) continue;
            // The snapshot goes through the per-capture object cache, so a record seen by several
            // Read variants is validated once.
            if (ReadObject(record, locator, kind) is not { } snapshot) continue;
            var character = (nint)snapshot.Character;
            ExaminationZone? geometry = null;
            // Attack geometry covers 0 to 360 degrees around the object, with the height bands
            // above and below and the attack radius.
            if (withApproach && !examinationOnly)
            {
                if (!Memory.Read<float>(wrapper, 0x28, out float attackBelow, kind + ".attackBelow")
                    || !Memory.Read<float>(wrapper, 0x2C, out float attackAbove, kind + ".attackAbove")) continue;
                if (!float.IsFinite(attackAbove) || attackAbove < 0 || !float.IsFinite(attackBelow) || attackBelow < 0)
                {
                    Memory.Fail(kind + ".attackGeometry");
                    continue;
                }
                geometry = new(attackAbove, attackBelow, 0, 360, radius);
            }
            else if (withApproach)
            {
                // When the activation radius is zero, the object is still returned but with no
                // zone.
                if (!Memory.Read<float>(wrapper, 0x18, out float activationRadius, kind + ".approachRadius")
                    || !float.IsFinite(activationRadius)) continue;
                if (activationRadius > 0)
                {
                    // Locator and gimmick rows sit at different record offsets and keep their
                    // angles at different row offsets.
                    if (!Memory.Pointer(record, locator ? 0x10 : 8, out nint row, kind + ".checkRow")) continue;
                    if (!Memory.Read<float>(row, locator ? 0x14 : 0xB0, out float playerAngle, kind + ".playerAngle")) continue;
                    if (!Memory.Read<float>(row, locator ? 0x18 : 0xB4, out float objectAngle, kind + ".objectAngle")
                        || !Memory.Read<float>(wrapper, 0x1C, out float above, kind + ".checkAbove")
                        || !Memory.Read<float>(wrapper, 0x20, out float below, kind + ".checkBelow")
                        || !Memory.Read<float>(character, 0x794, out float yaw, kind + ".checkYaw")) continue;
                    if (!float.IsFinite(playerAngle) || !float.IsFinite(objectAngle) || !float.IsFinite(above)
                        || !float.IsFinite(below) || !float.IsFinite(yaw) || playerAngle < 0 || objectAngle < 0
                        || above < 0 || below < 0)
                    {
                        Memory.Fail(kind + ".checkGeometry");
                        continue;
                    }
                    geometry = new(above, below, yaw, objectAngle, activationRadius);
                }
            }
            // Keeps the cached snapshot's position, character and record while attaching this
            // entry's radius and zone.
            into.Add(snapshot with { Radius = radius, Examination = geometry });
        }
    }

    private static Destructible? ReadObject(nint record, bool locator, string field)
    {
        var key = (record, locator);
        // Null results are cached too, so an invisible, unavailable or broken object is not
        // re-read within a capture.
        if (_objects is not null && _objects.TryGetValue(key, out var cached)) return cached;
        var captured = CaptureObject(record, locator, field);
        if (_objects is not null) _objects[key] = captured;
        return captured;
    }

    private static Destructible? CaptureObject(nint record, bool locator, string field)
    {
        if (!Memory.Pointer(record, locator ? 0x18 : 0x10, out nint character, field + ".character")) return null;
        if (!Memory.Read<byte>(character, 0x5C1, out byte visible, field + ".visible") || visible == 0) return null;
        // Control must be available and the break flag unset before the position is read.
        if (!Memory.Pointer(record, locator ? 0x28 : 0x20, out nint controlReference, field + ".controlReference")
            || !Memory.Pointer(controlReference, 0, out nint control, field + ".control")
            || !ControlAvailable(control, field) || !NotBroken(record, locator, field)) return null;
        if (!Memory.Read<float>(character, 0x650, out float x, field + ".x")
            || !Memory.Read<float>(character, 0x654, out float y, field + ".y")
            || !Memory.Read<float>(character, 0x658, out float z, field + ".z")) return null;
        if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
        {
            Memory.Fail(field + ".positionFinite");
            return null;
        }
        return new Destructible(x, y, z, (nuint)character, Record: (nuint)record, Locator: locator);
    }

    internal static bool ControlAvailable(nint control, string field)
    {
        // Mode 2 rejects outright. Any mode other than 3 also requires the pointer at 0x208 to be
        // zero.
        if (!Memory.Read<int>(control, 0x284, out int mode, field + ".controlMode") || mode == 2) return false;
        if (mode != 3 && (!Memory.Read<nint>(control, 0x208, out nint pending, field + ".pendingControl")
                || pending != 0)) return false;
        if (!Memory.Pointer(control, 0x48, out nint controlled, field + ".controlCharacter")
            || !Memory.Pointer(controlled, 0x598, out nint state, field + ".stateObject")
            || !Memory.Read<int>(state, 0x30, out int code, field + ".state")) return false;
        // A nonzero code is rejected when code minus 2 has no bits left after clearing bit 1,
        // which happens only for codes 2 and 4. Code 4 gives 2 & ~2 = 0 and fails, while code 3
        // gives 1 & ~2 = 1 and passes.
        if (code != 0) return (code - 2 & ~2) != 0;
        // State code 0 is accepted only when the value at 0x20 is finite and positive.
        return Memory.Read<float>(state, 0x20, out float hp, field + ".stateValue")
            && float.IsFinite(hp) && hp > 0;
    }

    private static bool NotBroken(nint record, bool locator, string field)
    {
        if (!Memory.Pointer(record, locator ? 0x10 : 8, out nint row, field + ".breakRow")
            || !Memory.Read<nint>(row, locator ? 0x78 : 0x110, out nint namePointer, field + ".breakName")) return false;
        // A row without a break-flag name has no flag to check, so the object counts as not
        // broken.
        if (namePointer == 0) return true;
        var name = Memory.CString(namePointer, 256);
        if (name is null) return Memory.Fail(field + ".breakNameString");
        if (!FlagIds.TryGetValue((locator, name), out int id))
        {
            // A failed lookup is not cached and is retried on the next read. A lookup that finds
            // no row caches -1.
            if (!TryFlagId(locator, name, out id)) return false;
            FlagIds.Add((locator, name), id);
        }
        // An id of -1 from a missing row counts as not broken.
        if (id < 0) return true;
        if (id >= 0x7D00) return Memory.Fail(field + ".breakIdRange");
        // Tests bit id of an array of 32-bit words, and locator flags start 0x1F40 bytes further
        // in. For example, gimmick id 37 reads the word at byte offset 4 and tests bit 5.
        if (!Memory.Pointer((nint)_gameDataSlot, 0, out nint gameData, "gameData.singleton")
            || !Memory.Pointer(gameData, 0x48, out nint save, "gameData.saveData")
            || !Memory.Pointer(save, 0x40, out nint flags, "gameData.breakFlags")
            || !Memory.Read<uint>(flags, (locator ? 0x1F40 : 0) + (id >> 5) * 4,
                out uint word, field + ".breakWord")) return false;
        return ((int)word & 1 << (id & 0x1F)) == 0;
    }

    private static bool TryFlagId(bool locator, string name, out int id)
    {
        id = -1;
        var table = locator ? "field_locator_gim_break_flag" : "field_gimmick_break_flag";
        if (!Memory.Pointer((nint)_tableSlot, 0, out nint database, "database.singleton")
            || !Memory.Pointer(database, 0x128, out nint head, "database.head")
            || !Memory.Pointer(head, 8, out nint node, "database.root")) return false;
        // Walks an ordered tree with the left child at 0, the right child at 0x10, a sentinel byte
        // at 0x19, the key string at 0x20 and the value at 0x40. Depth is capped at 64 so a cyclic
        // or overly deep structure ends the walk.
        for (var depth = 0; depth < 64; depth++)
        {
            if (!Memory.Read<byte>(node, 0x19, out byte nil, "database.nil")) return false;
            if (nil != 0) return Memory.Fail("database.missingTable." + table);
            var key = Memory.StdString(node + 0x20);
            if (key is null) return Memory.Fail("database.key");
            // The search goes left when the table name sorts before the node key ordinally and
            // right otherwise.
            var order = string.CompareOrdinal(table, key);
            if (order == 0) return FindFlagRow(node + 0x40, name, out id);
            if (!Memory.Pointer(node, order < 0 ? 0 : 0x10, out node, "database.branch")) return false;
        }
        return Memory.Fail("database.depth");
    }

    private static bool FindFlagRow(nint table, string name, out int id)
    {
        id = -1;
        if (!Memory.Vector(table, 0x18, 8, 0x7D00, out nint rows, out int count, "flags.rows")) return false;
        var low = 0;
        var high = count;
        // Binary search over rows sorted by name, each row holding a name pointer at 0 and an int
        // id at 8. For example, with 7 rows it probes index 3, then narrows to 0–2 or 4–6.
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (!Memory.Pointer(rows, middle * 8, out nint row, "flags.row")
                || !Memory.Pointer(row, 0, out nint namePointer, "flags.name")) return false;
            var current = Memory.CString(namePointer, 256);
            if (current is null) return Memory.Fail("flags.nameString");
            var order = string.CompareOrdinal(name, current);
            if (order == 0) return Memory.Read<int>(row, 8, out id, "flags.id");
            if (order < 0) high = middle;
            else low = middle + 1;
        }
        // A name that is not found still returns true with id -1, unlike a read failure, which
        // returns false.
        return true;
    }

    /// <summary>
    /// Nested scopes stack: each one saves the caches that were active, starts empty ones, and
    /// restores the saved ones on Dispose. Field initializers run before the constructor body, so
    /// the outer caches are saved before they are replaced. Dispose must run on the creating thread
    /// because the fields are thread-static.
    /// </summary>
    private sealed class CaptureScope : IDisposable
    {
        private readonly Dictionary<(nuint FieldData, bool ExaminationOnly, bool WithApproach, bool IncludeAttackable,
                bool AllowRoomEntry), Destructible[]>? _previous = _capture;
        private readonly Dictionary<(nint Record, bool Locator), Destructible?>? _previousObjects = _objects;
        private readonly Dictionary<nuint, Dictionary<string, NamedGimmick?>>? _previousGimmicks = _gimmicks;

        internal CaptureScope()
        {
            _capture = new();
            _objects = new();
            _gimmicks = new();
        }

        public void Dispose()
        {
            _capture = _previous;
            _objects = _previousObjects;
            _gimmicks = _previousGimmicks;
        }
    }
}
