/*
 * Finds transition collisions on the current field map by scanning the map's two collision
 * registries. Each scan filters in one of four modes: map-change names, active story events,
 * crawlspace exits, or one exact objective locator. Each enabled, owned, unflagged collision
 * becomes a Transition with its position and body pointer. It also gets an oriented box zone when
 * the shape passes strict geometry checks, and null otherwise. ReadObjective requires exactly one
 * match that has a zone, and ReadRoomExit and ReadAutomaticDoorBarriers build on it. Initialize
 * must resolve the map vtable first; until then Read returns nothing. Static fields remember the
 * last map, count and event list so debug logs are written only on change.
 */
using System.Numerics;

namespace EVROTEC.Accessibility.Core;

internal static class FieldTransitions
{
    internal readonly record struct Transition(
        string Locator, float X, float Y, float Z, TransitionZone? Zone = null, nuint Body = 0);

    private static readonly NativeMenuMemory Memory = new("FieldTransitions");
    private static nuint _mapVtable;
    /// <summary>
    /// Logging state shared by every call; -1 means nothing has been logged yet.
    /// </summary>
    private static int _lastMap = -1, _lastCount = -1, _lastEventMap = -1;
    private static string _lastEvents = "";

    public static bool Initialize()
    {
        _mapVtable = Resolver.Class(Resolver.Global("CFieldMap"))?.Vftable ?? 0;
        return _mapVtable > 0;
    }

    public static void Read(nuint fieldData, List<Transition> into) => Read(fieldData, into, false);
    public static void ReadEvents(nuint fieldData, List<Transition> into) => Read(fieldData, into, true);

    /// <summary>
    /// Only locators starting with evt_ are searched, and the result counts only when exactly one
    /// collision matches and it has a box; otherwise target stays default and the method returns
    /// false.
    /// </summary>
    internal static bool ReadObjective(nuint fieldData, string locator, out Transition target)
    {
        target = default;
        if (locator?.StartsWith("evt_", StringComparison.Ordinal) != true) return false;
        List<Transition> matches = [];
        Read(fieldData, matches, false, false, locator);
        if (matches.Count != 1 || matches[0].Zone == null) return false;
        target = matches[0];
        return true;
    }

    internal static void ReadCrawlspaceExits(nuint fieldData, List<Transition> into)
    {
        // Both false and null from InCrawlspace skip the scan.
        if (FieldScriptTraversal.InCrawlspace == true) Read(fieldData, into, false, true);
    }

    internal static bool ReadRoomExit(nuint fieldData, out string door, out Transition exit)
    {
        door = null!;
        exit = default;
        // door is set only on success; on false it is left null.
        if (FieldRoomAccess.AutomaticExit() is not { } room || !ReadObjective(fieldData, room.Trigger, out exit))
            return false;
        door = room.Door;
        return true;
    }

    /// <summary>
    /// Adds the pointer stored at the wall body's offset 264, the same field ReadRegistry requires
    /// to equal the entry's wrapper. This happens only if the room trigger is found and exactly one
    /// wall collision with a box exists.
    /// </summary>
    internal static void ReadAutomaticDoorBarriers(nuint fieldData, HashSet<nuint> into)
    {
        if (FieldRoomAccess.AutomaticExit() is not { } room ||
            !ReadObjective(fieldData, room.Trigger, out _)) return;
        List<Transition> walls = [];
        Read(fieldData, walls, false, false, room.Wall);
        if (walls.Count != 1 || walls[0].Zone == null) return;
        using NativeMenuMemory.ReadSession session = Memory.BeginReadScope();
        if (Memory.Pointer((nint)walls[0].Body, 264,
                out nint barrierOwner, "door.barrierOwner"))
            into.Add((nuint)barrierOwner);
    }

    private static void Read(
        nuint fieldData, List<Transition> into, bool events, bool crawlspaces = false,
        string? objective = null)
    {
        using var session = Memory.BeginReadScope();
        if (_mapVtable == 0) return;
        int currentMap = CurrentMap.Id;
        // A map change clears diagnostics and forces _lastCount to -1, so the next map-change scan
        // logs even if its count is unchanged.
        if (currentMap != _lastMap)
        {
            Memory.ResetDiagnostics();
            _lastMap = currentMap;
            _lastCount = -1;
        }
        // The list may already hold items, so only entries appended by this call are counted.
        int accepted = into.Count;

        if (Memory.Pointer((nint)fieldData, 4688, out nint map, "fieldData.map") &&
            Memory.Read(map, 0, out nuint mapVftable, "map.vtable"))
        {
            if (mapVftable != _mapVtable)
            {
                Memory.Fail("map.type");
                return;
            }
            // Shared across both registries, so a collision listed in both is added once.
            HashSet<nint> collisions = [];
            ReadRegistry(
                map, 464,
                "map.collisions", collisions, into, events, crawlspaces, objective);
            ReadRegistry(
                map, 512,
                "map.linkCollisions", collisions, into, events, crawlspaces, objective);
        }

        int count = into.Count - accepted;
        // Objective and crawlspace scans return before any logging, so they never alter the
        // remembered log state.
        if (crawlspaces || objective != null) return;
        if (events)
        {
            // Event lists are logged only with debug enabled and only when the map or the joined
            // locator list changes; returning here keeps event state apart from the map-change
            // count.
            if (!Logger.IsDebugEnabled) return;
            string description = string.Join(", ", into.Skip(accepted).Select(t => t.Locator));
            if (currentMap != _lastEventMap || description != _lastEvents)
                Logger.Debug("FieldEvents", $"map {currentMap}: {count} active story collisions [{description}]");
            _lastEventMap = currentMap;
            _lastEvents = description;
            return;
        }
        // _lastMap was already updated above on a map change, so in practice a new count,
        // including the -1 reset, triggers this log.
        if (currentMap != _lastMap || count != _lastCount)
            Logger.Debug("FieldTransitions", $"map {currentMap}: {count} enabled map-change collisions");
        _lastMap = currentMap; _lastCount = count;
    }

    private static void ReadRegistry(
        nint map, int offset, string field, HashSet<nint> seen, List<Transition> into,
        bool events, bool crawlspaces, string? objective)
    {
        // Registry entries are 32 bytes apart, and 65536 is the ceiling passed for the entry
        // count.
        if (!Memory.Vector(map, offset, 32,
            65536, out nint entries, out int count, field)) return;
        for (int i = 0; i < count; i++)
        {
            if (!Memory.Pointer(
                    entries, i * 32, out nint entry, field + ".entry") ||
                !Memory.Read(entry, 48, out byte enabled, field + ".enabled") ||
                enabled == 0 ||
                !Memory.Pointer(entry, 0, out nint wrapper, field + ".wrapper") ||
                !Memory.Pointer(wrapper, 24, out nint nameText,
                    field + ".name")) continue;
            // The name is read with a 128-byte limit.
            string? name = Memory.CString(nameText, 128);
            // Mode precedence is objective, then crawlspaces, then events, then map change; for
            // example, an objective of "evt_9000" keeps only that exact name whatever the other
            // flags say.
            if ((objective != null
                    ? name != objective
                    : crawlspaces
                        ? !FieldScriptTraversal.IsCrawlspaceExit(CurrentMap.Id, name!)
                        : events ? !FieldEvents.IsActive(name!) : !IsMapChange(name!)) ||
                !Memory.Pointer(wrapper, 8, out nint collision, field + ".collision") ||
                !Memory.Read(collision, 264, out nint owner, field + ".owner"))
                continue;
            // The collision's back pointer at offset 264 must lead to the wrapper it was reached
            // through; a mismatch gets a failure label and is skipped.
            if (owner != wrapper)
            {
                Memory.Fail(field + ".ownership");
                continue;
            }
            // Collisions with flag bit 4 set are skipped, and seen.Add drops a collision already
            // taken from the other registry.
            if (!Memory.Read(collision, 232, out uint flags, field + ".flags") ||
                (flags & 4u) != 0 ||
                !seen.Add(collision) ||
                !Memory.Read(collision, 64, out float x, field + ".x") ||
                !Memory.Read(collision, 68, out float y, field + ".y") ||
                !Memory.Read(collision, 72, out float z, field + ".z")) continue;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
            {
                Memory.Fail(field + ".position");
                continue;
            }
            // The zone is null when ReadBox rejects the shape; the transition is still added, but
            // ReadObjective will refuse it.
            into.Add(new(name!, x, y, z, ReadBox(collision, new(x, y, z)), (nuint)collision));
        }
    }

    /// <summary>
    /// Builds an oriented box only for shape kind 2. The 88 box bytes are confirmed readable before
    /// they are read directly through raw pointers.
    /// </summary>
    private static unsafe TransitionZone? ReadBox(nint collision, Vector3 centre)
    {
        if (!Memory.Pointer(collision, 224,
                out nint reference, "exit.shapeReference") ||
            !Memory.Pointer(reference, 16,
                out nint shape, "exit.shapeWrapper") ||
            !Memory.Read(shape, 8,
                out int kind, "exit.shapeKind")) return null;
        if (kind != 2)
        {
            Memory.Fail("exit.unsupportedShape");
            return null;
        }
        if (!Memory.Pointer(shape, 16,
                out nint value, "exit.box") ||
            !SafeMemory.IsReadable(value, 88) ||
            !Memory.Read(collision, 208,
                out nint bodyShape, "exit.bodyShape")) return null;
        byte* box = (byte*)value;
        // Cross-checks that the collision's body shape is this box, that the box points back to
        // the shape wrapper, and that the int at offset 8 is 0.
        if (bodyShape != value || *(nint*)(box + 16) != shape ||
            *(int*)(box + 8) != 0)
        {
            Memory.Fail("exit.boxOwnership");
            return null;
        }
        // All 16 bytes at offsets 72–87 must be zero, or the box is rejected.
        for (int i = 0; i < 16; i++)
        {
            if (box[72 + i] != 0)
            {
                Memory.Fail("exit.boxOverride");
                return null;
            }
        }
        // The half extents are the vector at offset 48 with the scalar at offset 64 added to each
        // component; for example, (1, 2, 0.5) and 0.1 give (1.1, 2.1, 0.6).
        Vector3 half = *(Vector3*)(
            box + 48) + new Vector3(*(float*)(box + 64));
        if (!Memory.Read(collision, 16, out Vector3 x, "exit.basisX") ||
            !Memory.Read(collision, 32, out Vector3 y, "exit.basisY") ||
            !Memory.Read(collision, 48, out Vector3 z, "exit.basisZ")) return null;
        // Rejects non-positive extents, a squared length above 1,000,000 (length over 1000), and
        // any basis axis that is not unit length or not orthogonal within 0.001.
        if (!float.IsFinite(half.LengthSquared()) || half.X <= 0 || half.Y <= 0 || half.Z <= 0 ||
            half.LengthSquared() > 1_000_000 || !Unit(x) || !Unit(y) || !Unit(z) ||
            MathF.Abs(Vector3.Dot(x, y)) > 0.001f || MathF.Abs(Vector3.Dot(x, z)) > 0.001f ||
            MathF.Abs(Vector3.Dot(y, z)) > 0.001f)
        {
            Memory.Fail("exit.boxGeometry");
            return null;
        }
        // The basis is passed transposed: each vector gathers one component from all three axes.
        return new(centre, half, new(x.X, y.X, z.X), new(x.Y, y.Y, z.Y), new(x.Z, y.Z, z.Z));
    }

    /// <summary>
    /// Accepts a squared length within 0.001 of 1.
    /// </summary>
    private static bool Unit(Vector3 v) => float.IsFinite(v.LengthSquared()) &&
        MathF.Abs(v.LengthSquared() - 1) < 0.001f;

    internal static void ReadBreakableBarriers(
        nuint fieldData, IEnumerable<string> attackableLocators, List<nuint> into)
    {
        using NativeMenuMemory.ReadSession session = Memory.BeginReadScope();
        // Applies only on map 21001 and only when gim_0004 is among the attackable locators.
        if (CurrentMap.Id != 21001 || !attackableLocators.Contains("gim_0004")) return;
        // Only the first registry is scanned, and the map must still have the resolved vtable.
        if (!Memory.Pointer((nint)fieldData, 4688, out nint map, "barrier.map") ||
            !Memory.Read(map, 0, out nuint mapType, "barrier.mapType") || mapType != _mapVtable ||
            !Memory.Vector(map, 464,
                32, 65536,
                out nint entries, out int count, "barrier.registry")) return;
        for (int i = 0; i < count; i++)
        {
            // Keeps an enabled collision named exactly cliff_cl_0001 that passes the same
            // ownership and flag-bit-4 tests as ReadRegistry, and adds its body pointer.
            if (!Memory.Pointer(entries, i * 32, out nint entry, "barrier.entry") ||
                !Memory.Read(entry, 48, out byte enabled, "barrier.enabled") ||
                enabled == 0 ||
                !Memory.Pointer(entry, 0, out nint wrapper, "barrier.wrapper") ||
                !Memory.Pointer(wrapper, 24, out nint nameText, "barrier.name") ||
                Memory.CString(nameText, 128) != "cliff_cl_0001" ||
                !Memory.Pointer(wrapper, 8, out nint body, "barrier.body") ||
                !Memory.Read(body, 264, out nint owner, "barrier.owner") ||
                owner != wrapper ||
                !Memory.Read(body, 232, out uint bodyFlags, "barrier.flags") ||
                (bodyFlags & 4u) != 0) continue;
            into.Add((nuint)body);
        }
    }

    /// <summary>
    /// Traced with "col_d0607_start_01_0": the prefix letter is "d", the first '_' after it is at
    /// index 9, the last '_' is at index 18, and "0607" parses to 607. The name is accepted only if
    /// PrefixBase("d") is also non-zero.
    /// </summary>
    internal static bool IsMapChange(string name) =>
        name?.StartsWith("col_", StringComparison.Ordinal) == true && name.Length >= 9 &&
        CurrentMap.PrefixBase(name[4..5]) != 0 &&
        name.IndexOf('_', 5) is var n and > 5 &&
        name.LastIndexOf('_') is var l && l > n + 1 && l < name.Length - 1 &&
        int.TryParse(name.AsSpan(5, n - 5), out int map) && map > 0;

    /// <summary>
    /// Only these two exact names count.
    /// </summary>
    internal static bool HasScriptDestination(string name) =>
        name is "col_d0607_start_01_0" or "col_d0608_start_01_0";
}
