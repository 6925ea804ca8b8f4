using System.Numerics;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Resolves the native quest-guide route: the time axis, the time eligibility
/// test, the Special and Theater route domains, the map formatter, the exit
/// chain and the destructors of the native string vectors it owns.
/// Resolution is all-or-nothing.
/// </summary>
internal static class NativeQuestRoute
{
    private static readonly NativeMenuMemory Memory = new("QuestRoute");
    private static nuint _axis, _world, _special, _requestTheater, _allowTheater;
    private static nuint _theater, _formatMap, _nextMap, _exits;
    private static nuint _destroyVector, _destroyString;
    private static bool _resolved;
    private static (int Row, nint Map)? _lastAxis;
    // Only a change of outcome for a guide is reported to the debug log.
    private static readonly Dictionary<int, (string Map, string Reason)> Outcomes = new();

    internal static bool Resolve(nuint binder)
    {
        // Cleared first so a failed or partial pass leaves the route unusable instead of keeping
        // addresses from an earlier pass.
        _resolved = false;
        if (!GameImage.TryToRva(binder, out var binderRva))
            return Memory.Fail("anchors.binder");
        var axisUsers = Resolver.FunctionsUsing("time_axis_define") ?? [];
        // The guide route is the one caller of the binder that directly calls a user of the
        // time-axis table; zero or several such callers fail resolution.
        var candidates = GameImage.FunctionsCalling(binderRva)
            .Where(fn => GameImage.DirectCallTargets(fn).Any(axisUsers.Contains)).ToArray();
        if (candidates.Length != 1) return Memory.Fail("anchors.guideRoute");
        var methodVa = GameImage.ToVa(candidates[0]);
        _axis = Resolver.CalleeUsing("quest time axis", methodVa, "time_axis_define");
        _special = Resolver.CalleeUsing("quest route domain", methodVa, "map_guide_route_define");
        _theater = Resolver.CalleeUsing("quest Theater route", methodVa, "guided_to_the_theater");
        // The eligibility test is the callee that itself calls a function
        // using the "Common" table.
        var commonUsers = Resolver.FunctionsUsing("Common") ?? [];
        _world = Resolver.UniqueCallee("quest time eligibility", methodVa, fn =>
            GameImage.DirectCallTargets(fn).Any(commonUsers.Contains));
        // The request and the allowance are told apart by the fields they
        // touch; the request never touches the allowance's first field.
        _requestTheater = Resolver.UniqueCallee("quest Theater request", methodVa, fn =>
            Has(fn, 0xa0, 0xa8, 0xb0) && !Has(fn, 0xc0) && GameImage.FunctionSize(fn) < 1024);
        _allowTheater = Resolver.UniqueCallee("quest Theater allowance", methodVa, fn =>
            Has(fn, 0xc0, 0xc1, 0xc8, 0xd0) && GameImage.FunctionSize(fn) < 1024);
        _formatMap = Resolver.UniqueCallee("quest map formatter", methodVa, fn =>
            Has(fn, 0x2710, 0x4e20) && GameImage.FunctionSize(fn) < 512);
        // The local exits are the leaf among the link_map users; the next map
        // is the link_map user that calls them.
        var links = Resolver.FunctionsUsing("link_map") ?? [];
        _exits = Resolver.UniqueCallee("quest local exits", methodVa, fn =>
            links.Contains(fn) && !GameImage.DirectCallTargets(fn).Any(links.Contains));
        // Depends on _exits having been resolved just before; it is turned back into an
        // image-relative address to match the call targets.
        _nextMap = Resolver.UniqueCallee("quest next map", methodVa, fn =>
            links.Contains(fn) && GameImage.DirectCallTargets(fn).Contains((uint)(_exits - GameImage.Base)));
        // The exact destructors of the native string vector and its strings.
        var vector = Resolver.Class(".?AV?$sort_list@V?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@$0A@@field_utility@@");
        // A missing class gives address 0, which leaves the destructor unresolved and so fails the
        // whole resolution.
        _destroyVector = Resolver.UniqueCallee("quest native string vector destructor", vector?.Virtual(0) ?? 0, fn =>
            Has(fn, 0x1000) && GameImage.FunctionSize(fn) < 256);
        // The string destructor is searched among the callees of the vector destructor, so it must
        // come after it.
        _destroyString = Resolver.UniqueCallee("quest native string destructor", _destroyVector, fn =>
            Has(fn, 0xf, 0x1000) && GameImage.FunctionSize(fn) < 256);
        // Every address must be non-zero; one miss makes the whole route unavailable.
        _resolved = new[] { _axis, _world, _special, _requestTheater, _allowTheater,
            _theater, _formatMap, _nextMap, _exits, _destroyVector, _destroyString }.All(fn => fn > 0);
        return _resolved || Memory.Fail("anchors.incomplete");
    }

    /// <summary>
    /// Routes one active guide group. The time axis picks the guide's time row; a row whose
    /// locator is on this map is the destination itself. Toward another map the guide goes
    /// through the theater when it requests it here, the map allows it and the target lies on the
    /// Theater route; otherwise a Special route names this map's exits, and failing that the
    /// exits toward the next map on the way do.
    /// </summary>
    internal static unsafe void Read(nint map, nint gameData, nint guideRow, int guide, List<FieldQuestGuide.Destination> into)
    {
        if (!_resolved) { Memory.Fail("anchors.unresolved"); return; }
        string current = CurrentMap.Name ?? "";
        // The one guide whose target lives in the map script is answered by the script alone.
        int start = into.Count;
        ReadScriptObjective(guide, into);
        if (into.Count != start || !ValidateGuide(guideRow)) return;
        int row = ((delegate* unmanaged<nint, nint, int>)_axis)(gameData, guideRow);
        // Only a change of time row on a map owner is logged.
        if (Logger.IsDebugEnabled && _lastAxis != (row, map))
        {
            _lastAxis = (row, map);
            Logger.Debug("QuestRoute", $"map={current}, time row={row}");
        }
        if (row is < 0 or > 15 || !Memory.Read(guideRow, 8 + row * 8, out nint time, "guide.timeRow") || time == 0)
        {
            Report(guide, current, "no time row");
            return;
        }
        if (((delegate* unmanaged<nint, nint, byte>)_world)(gameData, time) == 0)
        {
            Report(guide, current, "time row not eligible");
            return;
        }
        // A time row is the locator, an optional map, then the marker kind and radius.
        if (Name(time, 0) is not { } locator || !Memory.Read(time, 16, out int kind, "guide.kind") ||
            !Memory.Read(time, 20, out int radius, "guide.radius"))
        {
            Report(guide, current, "no locator");
            return;
        }
        string? target = Name(time, 8);
        if (target is null || target == current)
        {
            into.Add(new FieldQuestGuide.Destination(locator, kind, radius, guide, 0));
            Report(guide, current, "locator " + locator);
            return;
        }
        if (!MapName(target))
        {
            Report(guide, current, "unknown map " + target);
            return;
        }
        // The route functions take the game's own map names, so this map is named by its
        // formatter; a name it does not own is left alone rather than freed.
        byte* here = stackalloc byte[32];
        ((delegate* unmanaged<byte*, int, byte*>)_formatMap)(here, CurrentMap.Id);
        if (!OwnedString((nint)here)) { Memory.Fail("route.mapName"); return; }
        // The target is named in the same layout, in the inline buffer (its five characters fit),
        // and nothing of the game's owns it.
        byte* to = stackalloc byte[32];
        for (int i = 0; i < target.Length; i++) to[i] = (byte)target[i];
        *(long*)(to + 0x10) = target.Length;
        *(long*)(to + 0x18) = 15;
        if (((delegate* unmanaged<nint, byte*, byte>)_requestTheater)(guideRow, here) != 0 &&
            ((delegate* unmanaged<nint, byte*, byte>)_allowTheater)(guideRow, here) != 0 &&
            ((delegate* unmanaged<byte*, byte*, byte>)_theater)(here, to) != 0)
            Theaters(map, guide, current, into);
        else
        {
            byte* exits = stackalloc byte[24];
            ((delegate* unmanaged<byte*, byte*, byte*, byte*>)_special)(exits, here, to);
            // An empty Special route leaves the way to the next map.
            if (*(nint*)exits == 0)
            {
                byte* next = stackalloc byte[32];
                ((delegate* unmanaged<byte*, byte*, byte*, byte*>)_nextMap)(next, here, to);
                if (!OwnedString((nint)next)) Memory.Fail("route.nextMap");
                else
                {
                    ((delegate* unmanaged<byte*, byte*, byte*, byte*>)_exits)(exits, here, next);
                    ((delegate* unmanaged<byte*, void>)_destroyString)(next);
                }
            }
            Exits(exits, guide, current, target, into);
        }
        ((delegate* unmanaged<byte*, void>)_destroyString)(here);
    }

    /// <summary>Every theater of the map is a destination that is already resolved.</summary>
    private static void Theaters(nint map, int guide, string current, List<FieldQuestGuide.Destination> into)
    {
        var theaters = new List<FieldMapMarkers.Objective>();
        if (!FieldMapMarkers.ReadTheaterDestinations(map, theaters, out bool exists))
        {
            Report(guide, current, "theaters unreadable");
            return;
        }
        for (int i = 0; i < theaters.Count; i++)
            into.Add(new FieldQuestGuide.Destination(theaters[i].LocatorName, 0, 0, guide, i, theaters[i]));
        Report(guide, current, exists ? "theater route" : "no theater on this map");
    }

    /// <summary>Each exit name in the native string vector is a destination; the vector is then freed.</summary>
    private static unsafe void Exits(byte* exits, int guide, string current, string target, List<FieldQuestGuide.Destination> into)
    {
        // A vector that does not look owned is left alone rather than freed.
        if (!OwnedVector((nint)exits)) { Memory.Fail("route.exits"); return; }
        int ordinal = 0;
        for (nint entry = *(nint*)exits; entry < *(nint*)(exits + 8); entry += 32)
            if (Memory.StdString(entry) is { Length: > 0 } name)
                into.Add(new FieldQuestGuide.Destination(name, 0, 0, guide, ordinal++));
        ((delegate* unmanaged<byte*, void>)_destroyVector)(exits);
        Report(guide, current, ordinal == 0 ? "no exit toward " + target : "exits toward " + target);
    }
    private static bool Has(uint fn, params uint[] fields) => fields.All(f => GameImage.FunctionContainsDword(fn, f));

    /// <summary>
    /// One quest guide whose target exists only in the current map's script
    /// supplies its marker here: the single enemy_05 carrier on the field,
    /// while the quest is at the matching step and the main flag is cleared.
    /// </summary>
    private static void ReadScriptObjective(int guide, List<FieldQuestGuide.Destination> into)
    {
        // Only this one guide on this one map has its target in the script; any other pair, or a
        // failed pointer read, adds nothing.
        if (CurrentMap.Id != 20905 || guide != 440330 || !QuestFlagReader.QuestAtStep(440, 125, 126)
            || GameFlagReader.Check("FLAG_MAIN_22_455") != false
            || !Memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out var scene, "script.scene")
            || !Memory.Pointer(scene, 0xd28, out var field, "script.field")) return;
        var enemies = new List<FieldEntityAvailability.Entity>();
        FieldEntityAvailability.ReadEnemies((nuint)field, enemies, true, true);
        var matches = enemies.Where(e => e.Locator == "enemy_05").ToArray();
        // No carrier or more than one, or one without an examination zone, is reported and adds
        // nothing, since the marker would be ambiguous or unreachable.
        if (matches.Length != 1 || matches[0].Examination is not { } examination) {
            Report(guide, CurrentMap.Name, "script battery carrier unavailable");
            return;
        }
        var enemy = matches[0];
        var objective = new FieldMapMarkers.Objective(0, enemy.X, enemy.Y, enemy.Z, enemy.Locator,
            enemy.Character, 0) { Examination = examination };
        into.Add(new FieldQuestGuide.Destination(enemy.Locator, 0, 0, guide, 0, objective));
        Report(guide, CurrentMap.Name, "script battery carrier enemy_05");
    }

    private static void Report(int guide, string map, string reason)
    {
        // The requested marker is absent from most guide/map pairs and is not
        // an error, so the same outcome is not logged again.
        if (!Logger.IsDebugEnabled) return;
        // The comparison is per guide, so a new map or reason for the same guide is logged once
        // and then silenced again.
        if (Outcomes.TryGetValue(guide, out var previous) && previous == (map, reason)) return;
        Outcomes[guide] = (map, reason);
        Logger.Debug("QuestRoute", $"map={map}, guide={guide}: {reason}");
    }

    private static unsafe bool OwnedAllocation(nuint pointer, nuint bytes)
    {
        // Sizes of 0 or above 1 MiB are rejected before the readability probe, which also keeps
        // the int cast in range.
        if (bytes is 0 or > 0x100000 || !SafeMemory.IsReadable((nint)pointer, (int)bytes))
            return false;
        // Blocks under 4 KiB carry no header and only need to be readable.
        if (bytes < 0x1000) return true;
        if (pointer < 8 || !SafeMemory.IsReadable((nint)pointer - 8, 8)) return false;
        nuint block = *(nuint*)(pointer - 8);
        // Large blocks keep the original block address 8 bytes before the data; it must lie below
        // the data by at most 0x1F bytes of alignment padding, and be readable.
        return block <= pointer - 8 && pointer - 8 - block <= 0x1F
            && SafeMemory.IsReadable((nint)block, 8);
    }

    private static unsafe bool OwnedString(nint text)
    {
        // A standard string here is 32 bytes: data or inline buffer at 0, length at 0x10, capacity
        // at 0x18.
        if (!SafeMemory.IsReadable(text, 32)) return false;
        nint length = *(nint*)(text + 0x10);
        nuint capacity = (nuint)(*(nint*)(text + 0x18));
        // The length must not exceed the capacity, and both are capped near 1 MiB.
        if ((nuint)length > capacity || capacity > 0xFFFFF) return false;
        // A capacity above 15 means heap storage of capacity plus one byte for the terminator; 15
        // means the inline buffer.
        if (capacity > 15) return OwnedAllocation(*(nuint*)text, capacity + 1);
        return (nint)capacity == 15;
    }

    private static unsafe bool OwnedVector(nint vector)
    {
        nuint values = *(nuint*)vector, tail = *(nuint*)(vector + 8), capacity = *(nuint*)(vector + 0x10);
        // An empty vector has all three pointers null; a null start with any other pointer set is
        // rejected.
        if (values == 0) return tail == 0 && capacity == 0;
        // The used and reserved spans must be ordered and whole multiples of the 32-byte string
        // size, and the buffer must pass the allocation check.
        if (tail < values || capacity < tail || (tail - values) % 32 != 0 || (capacity - values) % 32 != 0
            || !OwnedAllocation(values, capacity - values)) return false;
        for (nuint entry = values; entry < tail; entry += 32)
            if (!OwnedString((nint)entry)) return false;
        return true;
    }

    private static unsafe bool ValidateGuide(nint guide)
    {
        if (!SafeMemory.IsReadable(guide, 0xd8)) return Memory.Fail("guide.wrapper");
        // Each time row holds a required name and an optional second string.
        for (int element = 8; element < 0x88; element += 8) {
            nint row = *(nint*)(guide + element);
            if (row == 0) continue;
            if (!SafeMemory.IsReadable(row, 24)) return Memory.Fail("guide.timeRow");
            for (int string_ = 0; string_ <= 8; string_ += 8) {
                nint text = *(nint*)(row + string_);
                // The first string of a row must be present; the second may be null, but when
                // present it must read as text within 128 bytes.
                if (string_ == 0 && text == 0 || text != 0 && Memory.CString(text, 128) == null) return Memory.Fail("guide.timeName");
            }
        }
        // Both map-rule vectors hold 32-byte records named by a standard string.
        foreach (int offset in new[] { 0xa8, 0xc8 }) {
            // Each vector holds at most 0x1000 records of 32 bytes; a bad vector fails the guide.
            if (!Memory.Vector(guide, offset, 32, 0x1000, out var records, out int count, "guide.mapRules")) return false;
            for (int rule = 0; rule < count; rule++)
                if (Memory.StdString(records + rule * 32) == null) return Memory.Fail("guide.mapRuleName");
        }
        return true;
    }

    private static string? Name(nint row, int offset)
    {
        if (!Memory.Read<nint>(row, offset, out var text, "guide.locator")) return null;
        string? value = text == 0 ? null : Memory.CString(text, 256);
        // Empty and missing text are both treated as no name.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Accepts exactly five characters: 'h', 'd' or 't' followed by four digits, so "d1234" passes
    /// and "d12a4" or "x1234" do not.
    /// </summary>
    private static bool MapName(string? name) => name is { Length: 5 } and [
        'h' or 'd' or 't', _, _, _, _] && name[1..].AsSpan().IndexOfAnyExceptInRange('0', '9') < 0;
}
