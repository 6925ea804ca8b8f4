/*
 * Turns the game's wall-traversal system into usable endpoints and, through ReadLinks, into
 * navigation links between paired endpoints. Read confirms the system's type by vtable, requires
 * it loaded and not suspended, then walks the entry vector, skipping any entry that is disabled,
 * hidden, unavailable or fails a read. Initialize must succeed first, since a zero vtable makes
 * every read return nothing. When connections are requested, ReadPairs maps each entry's id to its
 * index and position, so an endpoint's target id can supply its destination.
 */
using System.Numerics;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Core;

// Reads live wall-traversal endpoints from the system at FieldData +7680 and,
// for crossings, each endpoint's paired destination from the same entry table.
internal static class FieldWallTraversal
{
    private static readonly NativeMenuMemory Memory = new("FieldWallTraversal");
    private static nuint _vtable;
    /// <summary>
    /// The last map id and endpoint count logged; starting at (-1, -1) makes the first read log,
    /// and later reads log only on change.
    /// </summary>
    private static (int Map, int Count) _logged = (-1, -1);

    internal const int SystemOffset = 0x1E00;

    internal static bool Initialize()
    {
        _vtable = Resolver.Class(Resolver.Global("FieldLocatorWallAlongSystem"))?.Vftable ?? 0;
        return _vtable > 0;
    }

    /// <summary>
    /// Fail records the mismatch and yields false, so a wrong type is rejected.
    /// </summary>
    internal static bool IsSystem(nint system) =>
        _vtable != 0 && Memory.Read(system, 0, out nuint actual, "system.vtable") &&
        (actual == _vtable || Memory.Fail("system.type"));

    internal static void Read(nuint fieldData, List<Endpoint> into, bool connections = false)
    {
        using NativeMenuMemory.ReadSession snapshot = Memory.BeginReadScope();
        if (_vtable == 0) return;
        nint system = (nint)fieldData + SystemOffset;
        if (!IsSystem(system)) return;
        // A failed read of either state byte counts the same as not ready.
        if (!Memory.Read(system, 0x174, out byte loaded, "system.loaded") || loaded == 0) return;
        if (!Memory.Read(system, 0x175, out byte suspended, "system.suspended") || suspended != 0) return;
        // Entries are 0xF0 bytes each, capped at 4096; the record stride below must match this
        // size.
        if (!Memory.Vector(system, 0x110, 0xF0, 4096, out nint entries,
                out int count, "system.entries")) return;
        // The caller's list may already hold items, so only the additions are counted for the log.
        int before = into.Count;
        // Pairs are read only for link requests; a null map leaves every destination null.
        Dictionary<int, (int Index, Vector3 Position)?>? pairs = connections && count > 0 ?
            ReadPairs(entries, count) : null;
        for (int k = 0; k < count; k++)
        {
            nint record = entries + k * 0xF0;
            if (!Memory.Read(record, 0x50, out byte enabled, "endpoint.enabled") || enabled == 0) continue;
            if (!Memory.Pointer(record, 0, out nint endpointRecord, "endpoint.record") ||
                !Memory.Pointer(endpointRecord, 8, out nint character, "endpoint.character") ||
                !Memory.Read(character, 0x5C1, out byte visible, "endpoint.visible") || visible == 0) continue;
            if (!Memory.Pointer(endpointRecord, 0x18, out nint controlReference, "endpoint.controlReference") ||
                !Memory.Pointer(controlReference, 0, out nint control, "endpoint.control") ||
                !FieldDestructibles.ControlAvailable(control, "wallTraversal")) continue;
            if (!Memory.Pointer(endpointRecord, 0x48, out nint definition, "endpoint.definition") ||
                !Memory.Read(definition, 0x10, out float radius, "endpoint.radius")) continue;
            // A non-finite radius is reported as a read error, while a zero or negative radius is
            // skipped silently.
            if (!float.IsFinite(radius)) { Memory.Fail("endpoint.radiusFinite"); continue; }
            if (radius <= 0) continue;
            if (!Memory.Read(definition, 0x18, out float angle, "endpoint.objectAngle") ||
                !Memory.Read(definition, 0x1C, out float above, "endpoint.above") ||
                !Memory.Read(definition, 0x20, out float below, "endpoint.below") ||
                !Memory.Read(character, 0x650, out Vector3 position, "endpoint.position") ||
                !Memory.Read(character, 0x794, out float yaw, "endpoint.yaw")) continue;
            // Angle and vertical extents must be finite and non-negative; yaw may be negative but
            // must be finite.
            if (!float.IsFinite(angle) || angle < 0 || !float.IsFinite(above) || above < 0 ||
                !float.IsFinite(below) || below < 0 || !float.IsFinite(yaw) ||
                !float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
            { Memory.Fail("endpoint.geometry"); continue; }
            Vector3? destination = null;
            // A destination is set only when the target id maps to a single entry, since ambiguous
            // keys were nulled, and that entry is not this endpoint itself.
            if (pairs != null && Memory.Read(definition, 0x44, out int targetId, "endpoint.targetId") &&
                pairs.TryGetValue(targetId, out var target) && target != null && target.Value.Index != k)
                destination = target.Value.Position;
            into.Add(new((nuint)character, position, new(above, below, yaw, angle, radius), destination));
        }
        var current = (Id: CurrentMap.Id, Count: into.Count - before);
        if (_logged != current)
        {
            _logged = current;
            Logger.Debug("FieldWallTraversal",
                $"map {current.Id}: {current.Count} usable crossing endpoints");
        }
    }

    /// <summary>
    /// Maps id modulo a field integer to entry index and position. Any failed read or bad value
    /// abandons the whole map, and a key shared by two entries becomes null so neither serves as a
    /// destination.
    /// </summary>
    private static Dictionary<int, (int Index, Vector3 Position)?>? ReadPairs(
        nint entries, int count)
    {
        // A non-positive modulus is rejected, which also keeps the % below from dividing by zero.
        if (!GameFlagReader.TryFieldInteger(7, out var modulus) || modulus <= 0)
        { Memory.Fail("pairs.idModulus"); return null; }
        var pairs = new Dictionary<int, (int Index, Vector3 Position)?>();
        for (int k = 0; k < count; k++)
        {
            nint record = entries + k * 0xF0;
            if (!Memory.Pointer(record, 0, out nint table, "pairs.record") ||
                !Memory.Pointer(table, 0x40, out nint row, "pairs.row") ||
                !Memory.Read(row, 0, out int id, "pairs.id") ||
                !Memory.Read(record, 0x40, out Vector3 position, "pairs.position")) return null;
            if (id < 0 || !float.IsFinite(position.LengthSquared()))
            { Memory.Fail("pairs.geometry"); return null; }
            int key = id % modulus;
            // With modulus 1000, ids 2005 and 3005 both give key 5, so key 5 becomes null; a third
            // entry with that key also fails TryAdd and stays null.
            if (!pairs.TryAdd(key, (k, position)))
            { pairs[key] = null; Memory.Fail("pairs.ambiguousId"); }
        }
        return pairs;
    }

    internal readonly record struct Endpoint(
        nuint Character, System.Numerics.Vector3 Position,
        ExaminationZone Examination, System.Numerics.Vector3? Destination = null);

    /// <summary>
    /// Emits a link only when the destination lies more than 0.1 units away (squared distance above
    /// 0.01), so coincident pairs add nothing.
    /// </summary>
    internal static void ReadLinks(nuint fieldData, List<TraversalLink> into)
    {
        var endpoints = new List<Endpoint>();
        Read(fieldData, endpoints, true);
        foreach (var endpoint in endpoints)
            if (endpoint.Destination is { } destination &&
                Vector3.DistanceSquared(endpoint.Position, destination) > 0.01f)
                into.Add(new(new(endpoint.Position, endpoint.Examination.Radius, endpoint.Character,
                    endpoint.Examination, null), destination, null, 11, "NavSteelBeam", false, -2));
    }
}
