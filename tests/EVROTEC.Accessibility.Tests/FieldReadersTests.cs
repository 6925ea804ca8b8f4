using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using EVROTEC.Accessibility.Core;
using Xunit;
using static EVROTEC.Accessibility.Tests.Native;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Main-quest objectives as the field map lists them: the quest record and its guide laid out in
/// unmanaged memory at the offsets FieldQuestGuide reads, routed by NativeQuestRoute and looked up
/// among the field map's records through NativeFieldReference. The game's route functions and the
/// references' virtual getters are stood in for by the functions below. Also the story's time
/// axis, which the theater return asks about.
/// </summary>
public sealed unsafe class FieldReadersTests : IDisposable
{
    private const nuint GameType = 0x4000, MapType = 0x5000;
    private readonly Native _native = new();
    private readonly nint _owner, _timeRow, _npcs;
    private readonly nuint _referenceType;
    private static bool _theaterRequested;
    private static int _freed;

    public FieldReadersTests()
    {
        Logger.Settings.SpeakOnlyWhenFocused = false;
        _theaterRequested = false;
        _freed = 0;
        Static(typeof(CurrentMap), "_id", 20201);
        // The game data singleton with its quest manager: main quest 1 in the first tree, its one
        // guide group (guide 7, active, not complete) in the second.
        nint slot = Block(8), game = Block(0x60), quests = Block(0xC0), record = Block(0x240);
        nint definition = Block(0x120), flags = Block(0x40);
        Set(slot, 0, game);
        Set(game, 0, GameType);
        Static(typeof(GameFlagReader), "_gameSlot", (nuint)slot);
        Static(typeof(GameFlagReader), "_gameType", GameType);
        Set(game, 80, quests);
        Set(quests, 152, 1);
        Set(quests, 8, Head(record));
        Set(record, 28, 1);
        Set(record, 532, 1);
        Set(record, 32 + 24, 7);
        Set(quests, 176, Head(definition));
        Set(definition, 32, 7);
        Set(definition, 40, flags);
        // Active: five empty flags; complete: flag 0, which the group's bitmap leaves clear.
        for (int i = 0; i < 5; i++) Set(flags, 12 + i * 4, -1);
        for (int i = 1; i < 5; i++) Set(flags, 32 + i * 4, -1);
        // The guide's time row 0 (the one the stand-in axis picks).
        _timeRow = Block(24);
        Set(definition, 48, _timeRow);
        foreach (var (name, value) in new (string, nuint)[]
        {
            ("_axis", (nuint)(delegate* unmanaged<nint, nint, int>)&Axis),
            ("_world", (nuint)(delegate* unmanaged<nint, nint, byte>)&Eligible),
            ("_formatMap", (nuint)(delegate* unmanaged<byte*, int, byte*>)&FormatMap),
            ("_requestTheater", (nuint)(delegate* unmanaged<nint, byte*, byte>)&TheaterWanted),
            ("_allowTheater", (nuint)(delegate* unmanaged<nint, byte*, byte>)&TheaterWanted),
            ("_theater", (nuint)(delegate* unmanaged<byte*, byte*, byte>)&TheaterRoute),
            ("_special", (nuint)(delegate* unmanaged<byte*, byte*, byte*, byte*>)&Special),
            ("_nextMap", (nuint)(delegate* unmanaged<byte*, byte*, byte*, byte*>)&NextMap),
            ("_exits", (nuint)(delegate* unmanaged<byte*, byte*, byte*, byte*>)&Exits),
            ("_destroyVector", (nuint)(delegate* unmanaged<byte*, void>)&Free),
            ("_destroyString", (nuint)(delegate* unmanaged<byte*, void>)&Free),
        })
            Static(typeof(NativeQuestRoute), name, value);
        Static(typeof(NativeQuestRoute), "_resolved", true);
        // The live field map, with an empty theater tree; the NPC family is filled per test.
        _owner = Block(0x880);
        Set(_owner, 0, MapType);
        Static(typeof(FieldMapMarkers), "_fieldMap", _owner);
        Static(typeof(FieldMapMarkers), "_expectedVftable", MapType);
        Set(_owner, 0x800, Head(0));
        _npcs = _owner + 0x788;
        // An NPC reference class whose getters are slots 1, 6 and 28, as Resolve requires.
        nint vftable = Block(29 * 8);
        Set(vftable, 1 * 8, (nint)(delegate* unmanaged<nint, Vector3*, Vector3*>)&Position);
        Set(vftable, 6 * 8, (nint)(delegate* unmanaged<nint, nuint>)&Character);
        Set(vftable, 28 * 8, (nint)(delegate* unmanaged<nint, int>)&Icon);
        _referenceType = (nuint)vftable;
        object types = Field(typeof(NativeFieldReference), "Types").GetValue(null)!;
        Type info = types.GetType().GetGenericArguments()[1];
        types.GetType().GetMethod("Add")!.Invoke(types,
            [_referenceType, Activator.CreateInstance(info, Enum.ToObject(info.GetGenericArguments()[0], 0), null)]);
    }

    [Fact]
    public void GuideLocatorOnThisMapIsTheReferencedNpc()
    {
        Row("npc_0001", null, kind: 3, radius: 2);
        Npcs(Npc("npc_0001", new(1, 2, 3), 0x5150, FieldIcons.Talk));
        List<FieldMapMarkers.Objective> objectives = [];

        FieldMapMarkers.ReadObjectives(objectives);

        Assert.Equal(new[] { new FieldMapMarkers.Objective(3, 1, 2, 3, "npc_0001", 0x5150, 2) }, objectives);
    }

    [Fact]
    public void GuideToAnotherMapLeadsToTheExitsTowardTheNextMap()
    {
        Row("npc_0001", "d0301", kind: 3, radius: 2);
        Npcs(Npc("npc_0001", new(1, 2, 3), 0x5150, FieldIcons.Talk), Npc("change_0002", new(4, 0, 6), 0, FieldIcons.Door));
        List<FieldMapMarkers.Objective> objectives = [];

        FieldMapMarkers.ReadObjectives(objectives);

        Assert.Equal(new[] { new FieldMapMarkers.Objective(0, 4, 0, 6, "change_0002") }, objectives);
        // This map's name, the next map's name and the exit vector are handed back to the game.
        Assert.Equal(3, _freed);
    }

    [Fact]
    public void TheaterRouteListsTheMapsTheatersAndStopsOnAnUnknownReference()
    {
        _theaterRequested = true;
        Row("npc_0001", "d0301", kind: 3, radius: 2);
        nint talk = Npc("npc_0001", new(1, 2, 3), 0x5150, FieldIcons.Talk), theater = Npc("theater_0001", new(8, 0, 8), 0, FieldIcons.Theater);
        Npcs(talk, theater);
        List<FieldMapMarkers.Objective> objectives = [];

        FieldMapMarkers.ReadObjectives(objectives);

        Assert.Equal(new[] { new FieldMapMarkers.Objective(0, 8, 0, 8, "theater_0001") }, objectives);
        // A reference of a kind that was not resolved leaves the theaters undecided.
        Set(*(nint*)talk, 0, (nuint)0x6000);
        objectives.Clear();
        FieldMapMarkers.ReadObjectives(objectives);
        Assert.Empty(objectives);
    }

    [Fact]
    public void TheTimeAxisCountsAsReachedAtTheTargetsStepAndPastItInItsGroupOnly()
    {
        // The time_axis_define rows, sorted by name: one step short, the target, one step past it,
        // and a later step of another group.
        nint story = String("story"), other = String("other");
        (string Name, nint Group, int Step)[] rows =
            [("P2028_daft_340", story, 340), ("P2028_daft_350", story, 350), ("P2028_daft_360", story, 360), ("P3000_other_360", other, 360)];
        nint table = Block(0x60), slot = Block(8), database = Block(0x130), data = Block(0x240);
        _native.StdString(table + 32, "time_axis_define");
        _native.Vector(table, 88, rows.Select(row =>
        {
            nint entry = Block(24);
            Set(entry, 0, String(row.Name));
            Set(entry, 8, row.Group);
            Set(entry, 16, row.Step);
            return entry;
        }).ToArray());
        Set(database, 0x128, Head(table));
        Set(slot, 0, database);
        Static(typeof(GameFlagReader), "_databaseSlot", (nuint)slot);

        bool? Reached(string current)
        {
            Marshal.Copy(Encoding.UTF8.GetBytes(current + "\0"), 0, data + 0x1FC, current.Length + 1);
            return GameFlagReader.CheckTimeAxis(data, "P2028_daft_350");
        }

        Assert.Equal([false, true, true, false], rows.Select(row => Reached(row.Name)));
    }

    public void Dispose()
    {
        foreach (var name in (string[])["_axis", "_world", "_formatMap", "_requestTheater", "_allowTheater", "_theater",
                     "_special", "_nextMap", "_exits", "_destroyVector", "_destroyString"])
            Static(typeof(NativeQuestRoute), name, (nuint)0);
        Static(typeof(NativeQuestRoute), "_resolved", false);
        Static(typeof(FieldMapMarkers), "_fieldMap", (nint)0);
        Static(typeof(FieldMapMarkers), "_expectedVftable", (nuint)0);
        Static(typeof(GameFlagReader), "_gameSlot", (nuint)0);
        Static(typeof(GameFlagReader), "_gameType", (nuint)0);
        Static(typeof(GameFlagReader), "_databaseSlot", (nuint)0);
        Static(typeof(CurrentMap), "_id", 0);
        var types = Field(typeof(NativeFieldReference), "Types").GetValue(null)!;
        types.GetType().GetMethod("Clear")!.Invoke(types, null);
        _native.Dispose();
    }

    // The guide's current time row and the time eligibility.
    [UnmanagedCallersOnly] private static int Axis(nint game, nint guide) => 0;
    [UnmanagedCallersOnly] private static byte Eligible(nint game, nint row) => 1;
    [UnmanagedCallersOnly] private static byte TheaterWanted(nint guide, byte* map) => (byte)(_theaterRequested ? 1 : 0);
    [UnmanagedCallersOnly] private static byte TheaterRoute(byte* map, byte* target) => (byte)(Name(map).Length == 5 && Name(target).Length == 5 ? 1 : 0);

    [UnmanagedCallersOnly]
    private static byte* FormatMap(byte* result, int map)
    {
        int bank = map / 10000;
        Inline(result, $"{" td"[bank]}{map % 10000:D4}");
        return result;
    }

    // No Special route; the next map is the target itself, reached through change_0002.
    [UnmanagedCallersOnly]
    private static byte* Special(byte* result, byte* map, byte* target)
    {
        new Span<byte>(result, 24).Clear();
        return result;
    }

    [UnmanagedCallersOnly]
    private static byte* NextMap(byte* result, byte* map, byte* target)
    {
        Inline(result, Name(target));
        return result;
    }

    [UnmanagedCallersOnly]
    private static byte* Exits(byte* result, byte* map, byte* next)
    {
        byte* names = (byte*)NativeMemory.AllocZeroed(32);
        Inline(names, "change_0002");
        *(nint*)result = (nint)names;
        // A route between two names it cannot read has no exit.
        *(nint*)(result + 8) = *(nint*)(result + 16) = (nint)names + (Name(map).Length == 5 && Name(next).Length == 5 ? 32 : 0);
        return result;
    }

    [UnmanagedCallersOnly]
    private static void Free(byte* owned)
    {
        _freed++;
        // A map name is inline (its length at 0x10 fits the buffer); a vector's storage, whose end
        // pointer sits there, was allocated by Exits.
        if (*(ulong*)(owned + 0x10) > 15) NativeMemory.Free(*(void**)owned);
    }

    // The references' getters read what Npc laid out beside the record pointer.
    [UnmanagedCallersOnly] private static Vector3* Position(nint reference, Vector3* result) { *result = *(Vector3*)(reference + 32); return result; }
    [UnmanagedCallersOnly] private static nuint Character(nint reference) => *(nuint*)(reference + 48);
    [UnmanagedCallersOnly] private static int Icon(nint reference) => *(int*)(reference + 56);

    /// <summary>A map name as the route functions read it: the game's standard string, inline (length at 0x10, capacity 15 at 0x18).</summary>
    private static string Name(byte* text) =>
        *(long*)(text + 0x18) == 15 && *(ulong*)(text + 0x10) <= 15 ? Encoding.UTF8.GetString(text, (int)*(long*)(text + 0x10)) : "";

    private static void Inline(byte* text, string value)
    {
        new Span<byte>(text, 32).Clear();
        Encoding.UTF8.GetBytes(value, new Span<byte>(text, 15));
        *(long*)(text + 0x10) = value.Length;
        *(long*)(text + 0x18) = 15;
    }

    private void Row(string locator, string? map, int kind, int radius)
    {
        Set(_timeRow, 0, String(locator));
        Set(_timeRow, 8, map is null ? 0 : String(map));
        Set(_timeRow, 16, kind);
        Set(_timeRow, 20, radius);
    }

    /// <summary>A 40-byte NPC family record: live weak reference, name row, active flag.</summary>
    private nint Npc(string name, Vector3 position, nuint character, int icon)
    {
        nint entry = Block(40), reference = Block(64), lifetime = Block(8), row = Block(16);
        Set(entry, 0, reference);
        Set(entry, 16, lifetime);
        Set(lifetime, 0, (short)1);
        Set(entry, 24, row);
        Set(row, 8, String(name));
        Set<byte>(entry, 32, 1);
        Set(reference, 0, _referenceType);
        Set(reference, 32, position);
        Set(reference, 48, character);
        Set(reference, 56, icon);
        return entry;
    }

    private void Npcs(params nint[] entries)
    {
        nint array = Block(entries.Length * 40);
        for (int i = 0; i < entries.Length; i++) Buffer.MemoryCopy((void*)entries[i], (void*)(array + i * 40), 40, 40);
        Set(_npcs, 0, array);
        Set(_npcs, 8, array + entries.Length * 40);
    }

    /// <summary>A tree head (sentinel byte set) whose root is node, or itself for an empty tree.</summary>
    private nint Head(nint node)
    {
        nint head = Block(32);
        Set<byte>(head, 25, 1);
        Set(head, 8, node == 0 ? head : node);
        return head;
    }

    private nint Block(int size) => _native.Block(size);

    private nint String(string text) => _native.String(text);

    private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;

}
