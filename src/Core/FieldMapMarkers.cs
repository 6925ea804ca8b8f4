/*
 * Reads landmark and quest objective positions out of the game's live field-map object and the
 * structures around it, using bounds-checked reads through one NativeMenuMemory instance.
 * Initialize resolves the map class, finds the objective binder function and hooks the map's init
 * and destructor virtuals, so _fieldMap always names the current owner. Read and ReadObjectives
 * first confirm that owner by its vftable and then walk its record vectors, a name-condition tree
 * and weak references. ReadObjectives also tries event transitions, live NPCs, breakables and the
 * native locator, and caches its result per owner inside the current read scope.
 */
using EVROTEC.Accessibility.Navigation;
using Reloaded.Hooks.Definitions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

/// <summary>Owner of the game's authored field-map records, plus live objective endpoints.</summary>
internal static class FieldMapMarkers
{
    private const string Tag = "MapMarkers";
    /// <summary>
    /// Set only after the original init returns, and cleared only when the destructor receives this
    /// same pointer.
    /// </summary>
    private static nint _fieldMap;
    /// <summary>
    /// Compared in Owner against the first word of the tracked object; zero when the class did not
    /// resolve.
    /// </summary>
    private static nuint _expectedVftable;
    /// <summary>
    /// Zero when the class did not resolve, which makes LookupNpc return null so the live NPC
    /// search is skipped.
    /// </summary>
    private static nuint _npcVftable;
    /// <summary>
    /// Last debug summary that was written, so an unchanged summary is not logged again on every
    /// read.
    /// </summary>
    private static string _lastObjectives;
    private static IHook<InitDelegate> _initHook;
    private static IHook<DtorDelegate> _dtorHook;
    private static readonly NativeMenuMemory Memory = new("MapMarkers", false);
    /// <summary>
    /// Virtual address of the single matching function found by ResolveObjectives, or 0 when
    /// resolution fails.
    /// </summary>
    internal static nuint ObjectiveBinder { get; private set; }

    internal readonly record struct Marker(string Name, float X, float Y, float Z);

    /// <summary>Position plus objective character; Character is 0 for a static landmark.</summary>
    internal readonly record struct Objective(
        int Kind,
        float X,
        float Y,
        float Z,
        string LocatorName = null,
        nuint Character = 0,
        int Radius = 0)
    {
        /// <summary>
        /// Transition is filled only for event prerequisite objectives; Examination comes from NPC,
        /// breakable or lookup results.
        /// </summary>
        internal TransitionZone? Transition { get; init; }
        internal ExaminationZone? Examination { get; init; }
    }

    /// <summary>
    /// Searches breadth-first from the registered "MinimapMarkerOn" callback, following direct
    /// calls and tail jumps. A function qualifies when it holds both dwords 0x788 and 0x810 and
    /// references a leaf function (no calls or tail jumps) holding 0x788 and 0x790.
    /// </summary>
    internal static bool ResolveObjectives()
    {
        // Reset first so a failed resolution leaves 0 rather than a stale address.
        ObjectiveBinder = 0;
        _npcVftable = Resolver.Class(".?AVSystem@FieldNpc@@")?.Vftable ?? 0;
        if (!GameImage.TryToRva(Resolver.RegisteredCallback("MinimapMarkerOn"), out var seed))
            return false;

        // Depth 0 scans the seed and depth 3 scans functions three calls away; callees gathered
        // during depth 3 are never scanned.
        var frontier = new HashSet<uint> { seed };
        var visited = new HashSet<uint>();
        var lookup = new HashSet<uint>();
        for (var depth = 0; depth <= 3; depth++)
        {
            var next = new HashSet<uint>();
            foreach (var function in frontier)
            {
                // Skips functions already scanned, which also stops cycles and functions reachable
                // along several paths.
                if (!visited.Add(function))
                    continue;
                if (GameImage.FunctionContainsDword(function, 0x788) &&
                    GameImage.FunctionContainsDword(function, 0x810) &&
                    GameImage.ReferencedFunctions(function).Any(callback =>
                        GameImage.FunctionContainsDword(callback, 0x788) && GameImage.FunctionContainsDword(callback, 0x790) &&
                        GameImage.DirectCallTargets(callback).Count == 0 && GameImage.TailJumpTargets(callback).Count == 0))
                {
                    lookup.Add(function);
                }
                // Callees are queued even from a matching function, so the search keeps going past
                // a match.
                foreach (var target in GameImage.DirectCallTargets(function).Concat(GameImage.TailJumpTargets(function)))
                    next.Add(target);
            }
            frontier = next;
        }
        // Require exactly one structurally matching caller.
        if (lookup.Count != 1)
            return Memory.Fail("objective.lookupAnchor");
        ObjectiveBinder = GameImage.ToVa(lookup.Single());
        // Both resolvers run before the results are combined, so the second runs even when the
        // first fails; the result is true only if both succeed.
        var reference = NativeFieldReference.Resolve();
        var map = NativeMapLocator.Resolve(ObjectiveBinder);
        return reference && map;
    }

    /// <summary>Hooks the field map's init and destructor to track the live owner.</summary>
    public static bool Initialize(IReloadedHooks hooks)
    {
        var map = Resolver.Class(Resolver.Ui("UIFieldMap"));
        _expectedVftable = map?.Vftable ?? 0;
        // Slot 2 is hooked as init and slot 0 as the destructor; a missing class gives 0 for both,
        // which fails the check below.
        var initialize = Resolver.HookTarget(map?.Virtual(2) ?? 0);
        var destruct = Resolver.HookTarget(map?.Virtual(0) ?? 0);
        if (initialize == 0 || destruct == 0)
            return Memory.Fail("lifetime.anchors");
        // Its result is ignored, so objective resolution failing does not stop the lifetime hooks
        // from being installed.
        ResolveObjectives();
        FieldQuestGuide.Initialize();
        try
        {
            _initHook = hooks.CreateHook<InitDelegate>(Initialized, (long)initialize);
            _dtorHook = hooks.CreateHook<DtorDelegate>(Destroyed, (long)destruct);
            // The destructor hook is enabled before the init hook; in the other order, a map built
            // and then freed between the two steps would leave _fieldMap pointing at freed memory.
            _dtorHook.Activate();
            _dtorHook.Enable();
            _initHook.Activate();
            _initHook.Enable();
        }
        catch (Exception e)
        {
            // Any exception while creating or enabling either hook is logged, and Initialize
            // reports failure.
            Logger.Log(Tag, "lifetime hooks unavailable: " + e.Message);
            return false;
        }
        return true;
    }

    private static void Initialized(nint owner)
    {
        // The original runs first, so the owner is published only once it has been initialized.
        _initHook.OriginalFunction(owner);
        _fieldMap = owner;
    }

    private static nint Destroyed(nint owner, uint flags)
    {
        // Only the tracked instance clears the field, so destroying some other map object leaves
        // the current owner in place.
        if (_fieldMap == owner)
            _fieldMap = 0;
        return _dtorHook.OriginalFunction(owner, flags);
    }

    /// <summary>Live field-map owner, verified by its vftable.</summary>
    private static bool Owner(out nint owner)
    {
        // A missing owner or an unreadable first word gives false; a vftable mismatch is reported
        // through Memory.Fail, whose result becomes the answer.
        owner = _fieldMap;
        return owner != 0 && Memory.Read<nuint>(owner, 0, out var type, "owner.type") &&
            (type == _expectedVftable || Memory.Fail("owner.typeMismatch"));
    }

    public static void Read(List<Marker> into)
    {
        using var epoch = Memory.BeginReadScope();
        // Reads the vector at owner+0x810, with 128-byte entries and at most 4096 of them; entry i
        // starts at buffer+i*128, so i=3 starts at +384.
        if (!Owner(out var owner) || !Memory.Vector(owner, 0x810, 128, 4096,
                out var buffer, out var count, "static.entries"))
        {
            return;
        }
        for (var i = 0; i < count; i++)
        {
            var entry = buffer + i * 128;
            var name = Memory.StdString(entry + 40);
            // The std::string name at +40 must start with "col_"; a null name compares as not true
            // and is skipped.
            if (name?.StartsWith("col_", StringComparison.Ordinal) != true || !StaticAvailable(owner, entry, name))
                continue;
            // The position comes from the entry's live NPC when its weak reference is alive, or
            // otherwise from the vector at +80.
            if (StaticPosition(entry, out var position, out _))
                into.Add(new Marker(name, position.X, position.Y, position.Z));
        }
    }

    public static void ReadObjectives(List<Objective> into)
    {
        using var epoch = Memory.BeginReadScope();
        if (!Owner(out var owner))
            return;

        var session = SafeMemory.CurrentReadScope;
        // Within one read scope, a second call for the same owner reuses the published array
        // instead of reading memory again.
        if (session?.MainQuest is { Item1: var published, Item2: var objectives } && published == owner)
        {
            into.AddRange(objectives);
            return;
        }

        var destinations = new List<FieldQuestGuide.Destination>();
        FieldQuestGuide.Read(owner, destinations);
        // The list may already hold items, so start marks where this call's objectives begin for
        // the cache and the summary count.
        var start = into.Count;
        foreach (var destination in destinations)
        {
            if (destination.Resolved is { } resolved)
            {
                into.Add(resolved);
                continue;
            }
            // ObjectiveApproach decides first; otherwise any locator beginning "evt_" is itself
            // the prerequisite.
            var prerequisite = ObjectiveApproach.BeforeLookup(destination) ??
                (destination.Locator.StartsWith("evt_", StringComparison.Ordinal) ? destination.Locator : null);
            if (prerequisite != null)
            {
                // An empty prerequisite is reported as a failure and the destination is skipped.
                if (prerequisite.Length == 0)
                {
                    Memory.Fail("objective.prerequisiteState");
                    continue;
                }
                // Follows FieldSceneGlobal to the scene, then scene+3368 to the active field that
                // holds the transitions.
                if (!Memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0, out var scene, "objective.scene") ||
                    !Memory.Pointer(scene, 3368, out var activeField, "objective.field") ||
                    !FieldTransitions.ReadObjective((nuint)activeField, prerequisite, out var transition))
                {
                    Memory.Fail("objective.eventTrigger");
                    continue;
                }
                into.Add(new Objective(0, transition.X, transition.Y, transition.Z, prerequisite) { Transition = transition.Zone });
                continue;
            }
            // AreaNpc may replace the locator with a unique NPC name; Lookup then runs in unique
            // mode, and the radius is kept only when the locator was not replaced.
            var unique = AreaNpc(destination);
            var locator = unique ?? destination.Locator;
            if (Lookup(owner, locator, out var point, out var character, out var examination, unique != null))
                into.Add(new Objective(destination.Kind, point.X, point.Y, point.Z, locator, character,
                    locator == destination.Locator ? destination.Radius : 0) { Examination = examination });
        }
        // The cache is written even when nothing was found, so an empty result is also reused for
        // the rest of the scope.
        if (session != null)
            session.MainQuest = (owner, into.Skip(start).ToArray());
        if (!Logger.IsDebugEnabled)
            return;
        // For example, "3/4" means three objectives were added for four destinations, followed by
        // each destination as guide:ordinal:locator.
        var summary = $"map={CurrentMap.Id}: {into.Count - start}/{destinations.Count} active main quest destinations; " +
            string.Join(", ", destinations.Select(d => $"{d.Guide}:{d.Ordinal}:{d.Locator}"));
        if (summary != _lastObjectives)
        {
            _lastObjectives = summary;
            Logger.Debug(Tag, summary);
        }
    }

    private static string AreaNpc(FieldQuestGuide.Destination destination)
    {
        // Applies only to Kind 39 on map 21103; each of the two locators maps to an NPC name while
        // QuestAtStep(60, …) holds for its step range.
        if (destination.Kind != 39 || CurrentMap.Id != 21103)
            return null;
        return destination.Locator switch
        {
            "gim_8000" when QuestFlagReader.QuestAtStep(60, 27, 30) => "elecmon_001",
            "gim_8001" when QuestFlagReader.QuestAtStep(60, 30, 35) => "elecmon_002",
            _ => null,
        };
    }

    /// <summary>Finds a locator among the owner's record families, then live NPCs, breakables and static effects.</summary>
    private static bool Lookup(nint owner, string locator, out Vector3 point, out nuint character,
        out ExaminationZone? examination, bool uniqueNpc = false)
    {
        // Searches the families in the listed order with their entry sizes; a vector that cannot
        // be read ends the whole lookup with false.
        point = default;
        character = 0;
        examination = null;
        foreach (var (family, size) in new[]
        {
            (0x788, 40), (0x810, 128), (0x7B8, 160), (0x7A0, 32),
        })
        {
            if (!Memory.Vector(owner, family, size, 4096, out var buffer, out var count,
                    "lookup.entries"))
            {
                return false;
            }
            if (uniqueNpc)
            {
                // Unique mode counts every active, alive and readable NPC with this name; exactly
                // one match succeeds, and two or more give false with point holding the last
                // match.
                var matches = 0;
                for (var i = 0; i < count; i++)
                {
                    var entry = buffer + i * size;
                    if (EntryName(entry, family) != locator)
                        continue;
                    if (!Weak(entry, 0, out var source, out var strongNpc))
                        return false;
                    if (strongNpc && Memory.Read<byte>(entry, 32, out var enabled, "npc.active") &&
                        enabled != 0 && NativeFieldReference.Read(source, false, out var found, out var owned, out _))
                    {
                        matches++;
                        point = found;
                        character = owned;
                    }
                }
                if (matches != 0)
                    return matches == 1;
                // Unique mode examines only the first family (0x788) and then skips to the live
                // NPC search, never reaching breakables or the native locator.
                break;
            }
            // In normal mode the first matching entry whose reference is alive decides the result,
            // while expired entries let the scan continue.
            for (var i = 0; i < count; i++)
            {
                var entry = buffer + i * size;
                if (EntryName(entry, family) != locator)
                    continue;
                if (family == 0x810)
                {
                    return StaticAvailable(owner, entry, locator) &&
                        StaticPosition(entry, out point, out character);
                }
                // Entries in family 0x7B8 keep their weak reference at +136, and the others keep
                // it at +0.
                if (!Weak(entry, family == 0x7B8 ? 136 : 0, out var source, out var strongNpc))
                    return false;
                if (strongNpc)
                {
                    // NPC records (0x788) also need a nonzero active byte at +32; an inactive
                    // match fails rather than letting the search continue.
                    if (family == 0x788 && (!Memory.Read<byte>(entry, 32, out var active,
                                "npc.active") || active == 0))
                        return false;
                    return NativeFieldReference.Read(source, false, out point, out character, out _);
                }
            }
        }
        if (MovementGate.FieldSceneGlobal != 0 && Memory.Pointer((nint)MovementGate.FieldSceneGlobal, 0,
                out var scene, "lookup.scene") &&
            Memory.Pointer(scene, 3368, out var activeField, "lookup.field"))
        {
            // A null result means there was no match or the live search was unavailable, so the
            // search falls through; true or false is returned directly.
            if (LookupNpc(activeField, locator, out point, out character, out examination) is { } explicitOwner)
                return explicitOwner;
            // A non-null result from the breakable reader is final, and only true copies its
            // position, character and examination zone.
            if (!uniqueNpc && FieldDestructibles.ReadObjective((nuint)activeField, locator, out var breakable)
                    is { } current)
            {
                if (current)
                {
                    point = new Vector3(breakable.X, breakable.Y, breakable.Z);
                    character = breakable.Character;
                    examination = breakable.Examination;
                }
                return current;
            }
        }
        // The native map locator is the last resort, used only outside unique mode.
        return !uniqueNpc && NativeMapLocator.Read(owner, locator, out point);
    }

    private static bool? LookupNpc(nint field, string locator, out Vector3 point, out nuint character,
        out ExaminationZone? examination)
    {
        // Returns null when there is no match or live search is unavailable, false on a read
        // failure, ambiguity or non-live match, and true for exactly one visible live NPC with a
        // finite position.
        point = default;
        character = 0;
        examination = null;
        if (_npcVftable == 0)
            return null;
        // The collection at field+4912 is verified by vftable, and its vector at +312 holds 8-byte
        // pointers to wrappers.
        var collection = field + 4912;
        if (!Memory.Read<nuint>(collection, 0, out var type, "liveNpc.type"))
            return false;
        // Unknown storage must not be searched by accident.
        if (type != _npcVftable)
        {
            Memory.Fail("liveNpc.typeMismatch");
            return null;
        }
        if (!Memory.Vector(collection, 312, 8, 4096,
                out var buffer, out var count, "liveNpc.entries"))
        {
            return false;
        }
        var matches = 0;
        var live = false;
        for (var i = 0; i < count; i++)
        {
            // Chain: slot → wrapper → record → row at record+8 → name pointer at row+8; any broken
            // link aborts the search.
            if (!Memory.Pointer(buffer, i * 8, out var wrapper, "liveNpc.wrapper") ||
                !Memory.Pointer(wrapper, 0, out var record, "liveNpc.record") ||
                !Memory.Pointer(record, 8, out var row, "liveNpc.row") ||
                !Memory.Pointer(row, 8, out var name, "liveNpc.name"))
            {
                return false;
            }
            var identity = Memory.CString(name, 256);
            if (identity == null)
            {
                Memory.Fail("liveNpc.identity");
                return false;
            }
            if (identity != locator)
                continue;
            // A second NPC with the same name makes the whole answer false rather than choosing
            // one.
            if (++matches != 1)
            {
                Memory.Fail("liveNpc.ambiguous");
                return false;
            }
            // Requires lifecycle value 2 at record+0, a character pointer at record+40 that is
            // visible, an approach zone, and a position at character+1616.
            if (Memory.Read<int>(record, 0, out var lifecycle, "liveNpc.state") && lifecycle == 2 &&
                Memory.Read<nuint>(record, 40, out character, "liveNpc.character") &&
                FieldEntityAvailability.CharacterVisible(character))
            {
                if (FieldApproach.Npc((nuint)wrapper, character, true) is not { } zone ||
                    !Memory.Read<Vector3>((nint)character, 1616, out point,
                        "liveNpc.position"))
                {
                    // A match that has no zone or position stays counted but not live, so the
                    // method returns false unless another check applies.
                    continue;
                }
                if (!float.IsFinite(point.LengthSquared()))
                {
                    Memory.Fail("liveNpc.positionFinite");
                    continue;
                }
                examination = zone;
                live = true;
            }
        }
        return matches == 0 ? null : live;
    }

    /// <summary>The strongly-named key of an entry inside the given collection family.</summary>
    private static string EntryName(nint entry, int family) => family switch
    {
        0x810 or 0x828 => Memory.StdString(entry + 40),
        0x7B8 => Memory.CString(entry + 4, 128),
        _ => Memory.Pointer(entry, 24, out var row, "entry.row") &&
            Memory.Pointer(row, family == 0x788 ? 8 : 32, out var name, "entry.name")
            ? Memory.CString(name, 256)
            : null,
    };

    /// <summary>Name conditions hold and the static's NPC, if alive, is visible; otherwise its own active flag is set.</summary>
    private static bool StaticAvailable(nint owner, nint entry, string name)
    {
        // The name-condition tree must allow the name first; a weak read failure gives false, and
        // an expired NPC falls back to the entry's active byte at +32.
        return NameAvailable(owner, name) && Weak(entry, 8, out var npc, out var npcAlive) &&
            (npcAlive ? NativeFieldReference.StaticVisible(npc) :
                Memory.Read<byte>(entry, 32, out var active, "static.active") && active != 0);
    }
    private static bool StaticPosition(nint entry, out Vector3 position, out nuint character)
    {
        position = default;
        character = 0;
        // An expired or null NPC reference uses the vector embedded at +80; a live one reads the
        // NPC's own position and character.
        return Weak(entry, 8, out var npc, out var alive) &&
            (!alive ? Position(entry, 80, out position) :
                NativeFieldReference.Read(npc, false, out position, out character, out _));
    }

    /// <summary>Walks the owner's name-condition tree for the given name.</summary>
    private static bool NameAvailable(nint owner, string name)
    {
        // The tree head sits at owner+0x878, its byte at +25 must be 1, and the root is at head+8.
        if (!Memory.Pointer(owner, 0x878, out var head, "conditions.head") ||
            !Memory.Read<byte>(head, 25, out var sentinel, "conditions.sentinel") || sentinel != 1 ||
            !Memory.Pointer(head, 8, out var node, "conditions.root"))
        {
            return false;
        }
        // A binary search on ordinal comparison, taking the left child at +0 and the right at +16,
        // capped at 64 steps; reaching the head means the name has no record and is allowed.
        for (var steps = 0; steps < 64; steps++)
        {
            if (node == head)
                return true;
            // Every real node must have a zero byte at +25, so finding any other value on the way
            // down is treated as a failure.
            if (!Memory.Read<byte>(node, 25, out var nil, "conditions.nil") || nil != 0)
                return Memory.Fail("conditions.foreignSentinel");
            var key = Memory.StdString(node + 32);
            if (key == null)
                return Memory.Fail("conditions.name");
            var comparison = string.CompareOrdinal(name, key);
            if (comparison == 0)
            {
                // A disabled record does not gate the name. An enabled record has fixed ten-slot
                // required/prohibited branches.
                if (!Memory.Read<byte>(node, 72, out var enabled, "conditions.enabled")) return false;
                if (enabled == 0) return true;
                var matched = false;
                // Required flags sit at 76+4i and prohibited flags at 116+4i, and -1 counts as not
                // met. Later slots override earlier ones: if slot 0's required flag is met, slot
                // 1's prohibited flag is met, and slot 2's required flag is met, the result is
                // true.
                for (var i = 0; i < 10; i++)
                {
                    if (!Memory.Read<int>(node, 76 + i * 4, out var required, "conditions.required") ||
                        !Memory.Read<int>(node, 116 + i * 4, out var prohibited, "conditions.prohibited"))
                        return false;
                    var requiredMet = required == -1 ? false : GameFlagReader.Check(required);
                    var prohibitedMet = prohibited == -1 ? false : GameFlagReader.Check(prohibited);
                    // A flag that cannot be read makes the whole name unavailable.
                    if (!requiredMet.HasValue || !prohibitedMet.HasValue)
                        return false;
                    if (requiredMet.Value) matched = true;
                    if (prohibitedMet.Value) matched = false;
                }
                return matched;
            }
            if (!Memory.Pointer(node, comparison < 0 ? 0 : 16, out node, "conditions.branch"))
                return false;
        }
        return Memory.Fail("conditions.depth");
    }

    /// <summary>Reads an embedded weak_ptr without resurrecting an expired record.</summary>
    private static bool Weak(nint entry, int offset, out nint reference, out bool alive)
    {
        // The object pointer is at offset and the control block at offset+16; with offset 136 the
        // control block is read from +152.
        reference = 0;
        alive = false;
        if (!Memory.Read<nint>(entry, offset + 16, out var lifetime, "reference.lifetime"))
            return false;
        // A null control block or a negative 16-bit value at its start gives success with alive
        // false, and the object pointer is never read.
        if (lifetime == 0)
            return true;
        if (!Memory.Read<short>(lifetime, 0, out var live, "reference.live"))
            return false;
        if (live < 0)
            return true;
        if (!Memory.Read<nint>(entry, offset, out reference, "reference.pointer"))
            return false;
        alive = reference != 0;
        return true;
    }
    /// <summary>
    /// LengthSquared rejects NaN or infinite components and also overflow: a component of 1e20
    /// squares to 1e40, which is past the float maximum and becomes infinity.
    /// </summary>
    private static bool Position(nint source, int offset, out Vector3 position) =>
        Memory.Read<Vector3>(source, offset, out position, "position.vector") &&
        (float.IsFinite(position.LengthSquared()) || Memory.Fail("position.nonfinite"));

    /// <summary>Bounded enumeration of every authored field theater, excluding non-Theater owners.</summary>
    internal static bool ReadTheaterDestinations(nint owner, List<Objective> into, out bool exists)
    {
        // Each tuple gives a family offset, its entry size and where that entry keeps its weak
        // reference.
        exists = false;
        (int Family, int Size, int Reference)[] arrays =
        [
            (0x788, 40, 0), (0x7A0, 32, 0), (0x7B8, 160, 136), (0x7D0, 32, 0),
            (0x7E8, 24, 0), (0x810, 128, 8), (0x828, 128, 8),
        ];
        foreach (var (family, size, offset) in arrays)
        {
            if (!Memory.Vector(owner, family, size, 4096, out var buffer, out var count,
                    "theater.entries"))
            {
                return false;
            }
            for (var i = 0; i < count; i++)
            {
                var entry = buffer + i * size;
                if (!Weak(entry, offset, out var source, out var alive))
                    return false;
                // The theater check is done before the position, so exists becomes true even when
                // the position read fails; a null theater answer aborts the method.
                if (alive && !NativeFieldReference.KnownNonTheater(source))
                {
                    var read = NativeFieldReference.Read(source, true, out var position, out var character,
                        out var theater);
                    if (theater is null)
                        return false;
                    if (!theater.Value)
                        continue;
                    exists = true;
                    if (!read)
                        continue;
                    // Families 0x7D0 and 0x7E8 have no name read, while statics (0x810, 0x828)
                    // need a name that passes StaticAvailable.
                    var name = family is 0x7D0 or 0x7E8
                        ? null
                        : EntryName(entry, family);
                    if ((family is 0x810 or 0x828) && (name == null || !StaticAvailable(owner, entry, name)))
                        continue;
                    // NPC records (0x788) are added only when their active byte at +32 is nonzero.
                    if (family != 0x788 || (Memory.Read<byte>(entry, 32, out var active,
                            "theater.npcActive") && active != 0))
                        into.Add(new Objective(0, position.X, position.Y, position.Z, name, character));
                }
            }
        }
        // Theaters held in the owner's tree.
        if (!Memory.Pointer(owner, 0x800, out var head, "theater.tree") ||
            !Memory.Pointer(head, 8, out var root, "theater.root"))
        {
            return false;
        }
        // seen limits the walk to 4096 distinct nodes and fails on any revisited node, while depth
        // is limited to 64.
        var seen = new HashSet<nint>();
        var treeTheater = false;
        bool Walk(nint node, int depth)
        {
            if (node == head)
                return true;
            // Tree nodes keep their weak reference at +64 and their name as a std::string at +32.
            if (depth >= 64 || seen.Count >= 4096 || !seen.Add(node) ||
                !Memory.Read<byte>(node, 25, out var nil, "theater.nil") || nil != 0 ||
                !Weak(node, 64, out var source, out var alive))
            {
                return false;
            }
            if (alive && !NativeFieldReference.KnownNonTheater(source))
            {
                var read = NativeFieldReference.Read(source, true, out var position, out var character,
                    out var theater);
                if (theater is null)
                    return false;
                treeTheater |= theater.Value;
                if (read && theater.Value)
                {
                    if (Memory.StdString(node + 32) is not { } name)
                        return Memory.Fail("theater.treeName");
                    into.Add(new Objective(0, position.X, position.Y, position.Z, name, character));
                }
            }
            // The left child is walked fully before the right child, and any failure stops the
            // walk with false.
            return Memory.Pointer(node, 0, out var left, "theater.left") && Walk(left, depth + 1) &&
                Memory.Pointer(node, 16, out var right, "theater.right") && Walk(right, depth + 1);
        }
        // exists is merged even when the walk fails, and into may already hold the objectives
        // added before the failure.
        var walked = Walk(root, 0);
        exists |= treeTheater;
        return walked;
    }

    /// <summary>
    /// These signatures match the hooked virtuals: init takes the owner, and the destructor takes
    /// the owner and flags and returns the original's result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void InitDelegate(nint owner);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint DtorDelegate(nint owner, uint flags);
}
