/*
 * Reads the elevator lifts of the current field from game memory and turns them into navigation
 * data. ReadLifts walks the lift system's entry list and keeps the entries that are enabled,
 * visible and pass ControlAvailable. For each, it derives the examination zone and name and, when
 * asked, the ride direction, destination and rotation from the skeleton poses of two motion
 * resources. The public methods reach the field through the same two pointer reads and then filter
 * that list: target and start checks, panels merged in from destructibles, traversal links, a
 * unique platform lookup and a platform snapshot. Initialize must succeed first, since ReadLifts
 * reads nothing while the resolved vtable is zero.
 */
using System.Numerics;
using EVROTEC.Accessibility.Navigation;
using static EVROTEC.Accessibility.Core.FieldEntities;

namespace EVROTEC.Accessibility.Core;
internal static class FieldElevators {
    /// <summary>
    /// Shared reader for every memory access here; the string passed to each call labels that read
    /// or failure.
    /// </summary>
    private static readonly NativeMenuMemory Memory = new("FieldElevators", false);
    /// <summary>
    /// Down is true for a downward ride, false for upward and null when unknown. Stationary holds
    /// when the motion phase reads zero. Destination and RideRotation are filled only when
    /// ReadLifts is asked for directions.
    /// </summary>
    internal readonly record struct Elevator(nuint Character, float X, float Y, float Z, float Radius = 1.5f,
        ExaminationZone? Examination = null, string? Locator = null, bool? Down = null, bool Stationary = false,
        Vector3? Destination = null, Quaternion? RideRotation = null);
    /// <summary>
    /// Set by Initialize. ReadLifts compares the first word of the lift system against it and reads
    /// nothing when it is zero or differs.
    /// </summary>
    private static nuint _vtable;

    /// <summary>
    /// Matches on character, exact position and examination zone, so the target must carry the very
    /// coordinates a lift read produced; any float drift makes it fail.
    /// </summary>
    internal static bool IsStationaryTarget(nuint fieldGlobal, NavigationTarget target) {
        if (target.Character is 0 || _vtable is 0 || fieldGlobal is 0 || !FieldReady.IsReady) return false;
        using (Memory.BeginReadScope()) {
            // Offset 0 of the field global leads to the scene, and offset 3368 into the scene
            // leads to the field data that ReadLifts expects; the other entry points repeat this
            // chain.
            if (!Memory.Pointer((nint)fieldGlobal, 0, out nint scene, "target.scene") ||
                !Memory.Pointer(scene, 3368, out nint field, "target.field")) return false;
            var elevators = new List<Elevator>();
            // Directions are skipped because only the stationary flag, position and zone are
            // compared, which avoids the skeleton reads in NextDirection.
            ReadLifts((nuint)field, elevators, false);
            return elevators.Any(lift => lift.Stationary && lift.Character == target.Character &&
                new Vector3(lift.X, lift.Y, lift.Z) == target.Position && lift.Examination == target.Examination);
        }
    }
    /// <summary>
    /// True when the position lies inside the zone of any stationary lift, with the zone placed at
    /// that lift's position; lifts without a zone never count.
    /// </summary>
    internal static bool IsStationaryStart(nuint fieldGlobal, Vector3 position) {
        if (_vtable is 0 || fieldGlobal is 0 || !FieldReady.IsReady) return false;
        using (Memory.BeginReadScope()) {
            if (!Memory.Pointer((nint)fieldGlobal, 0, out nint scene, "start.scene") ||
                !Memory.Pointer(scene, 3368, out nint field, "start.field")) return false;
            var elevators = new List<Elevator>();
            ReadLifts((nuint)field, elevators, false);
            return elevators.Any(lift => lift.Stationary && lift.Examination is { } zone &&
                zone.Contains(position, new Vector3(lift.X, lift.Y, lift.Z)));
        }
    }
    /// <summary>
    /// Looks the lift system class up by its type descriptor name; when it is not found, the vtable
    /// stays zero and this returns false.
    /// </summary>
    internal static bool Initialize() {
        _vtable = Resolver.Class(".?AVSystem@FieldLocatorLift@@")?.Vftable ?? 0;
        return _vtable > 0;
    }
    /// <summary>
    /// Icons 20 and 21 count everywhere. Otherwise only two map-specific cases count, because
    /// &amp;&amp; binds tighter than ||: a non-locator object named DLC_elv on map 13001, and a
    /// locator object named gim_0001 on map 21401.
    /// </summary>
    internal static bool IsPanel(FieldDestructibles.Destructible item, string? locator) {
        var icon = item.Locator ? FieldIcons.ForLocatorRecord(item.Record) : FieldIcons.ForGimmickRecord(item.Record);
        return icon is 20 or 21 || !item.Locator && CurrentMap.Id is 13001
            && locator == "DLC_elv" || item.Locator && CurrentMap.Id is 21401 && locator == "gim_0001";
    }
    /// <summary>
    /// Extends the panels with locator objects named change_0001 on maps 21401 and 21403; Read does
    /// not add these extra objects to its list.
    /// </summary>
    internal static bool IsPart(FieldDestructibles.Destructible item, string? locator) =>
        IsPanel(item, locator) || item.Locator && locator == "change_0001" && CurrentMap.Id is 21401 or 21403;
    /// <summary>
    /// Lifts come first, with directions, followed by panels from the field's destructibles. Panels
    /// keep Stationary false and have no destination, and ReadLinks and the platform methods read
    /// lifts on their own, so they never see these panels.
    /// </summary>
    internal static void Read(nuint fieldData, List<Elevator> into) {
        ReadLifts(fieldData, into);
        var destructibles = new List<FieldDestructibles.Destructible>();
        FieldDestructibles.ReadObjects(fieldData, destructibles);
        foreach (var item in destructibles) {
            var locator = FieldEntities.Name(item.Record);
            if (!IsPanel(item, locator)) continue;
            var icon = FieldIcons.ForObject(item);
            // Down for a panel: icon 21 gives true, icon 20 or either map exception gives false,
            // and anything else gives null. For example, a DLC_elv object on map 13001 whose icon
            // is neither 20 nor 21 still reports false.
            into.Add(new(item.Character, item.X, item.Y, item.Z, item.Radius, item.Examination, locator,
                icon is 21 ? true
                    : icon is 20 || CurrentMap.Id is 21401 && locator == "gim_0001" || CurrentMap.Id is 13001 && !item.Locator && locator == "DLC_elv" ? false : null));
        }
    }
    /// <summary>
    /// Each stationary lift with a destination, a zone, a non-empty name and a CanRide pass yields
    /// one link from its position and zone to that destination, labelled by its Down value.
    /// </summary>
    internal static void ReadLinks(nuint fieldData, List<TraversalLink> into) {
        var elevators = new List<Elevator>();
        ReadLifts(fieldData, elevators);
        foreach (var lift in elevators) {
            if (!lift.Stationary || lift.Destination is not { } destination || lift.Examination is null ||
                string.IsNullOrEmpty(lift.Locator) || !CanRide(lift.Locator)) continue;
            into.Add(new(new(new(lift.X, lift.Y, lift.Z), lift.Radius, lift.Character, lift.Examination), destination,
                lift.Locator, 7, lift.Down switch { true => "NavElevatorDown", false => "NavElevatorUp", _ => "NavElevator" }, true, -2));
        }
    }
    /// <summary>
    /// Only maps 20107 and 20103 restrict riding; every other map allows every lift.
    /// </summary>
    internal static bool CanRide(string locator) {
        // Only an explicit true allows this lift; an unknown flag refuses it just like a cleared
        // one.
        if (CurrentMap.Id is 20107 && locator == "elv_0008")
            return GameFlagReader.Check("FLAG_GIMMICK_D01_250") == true;
        if (CurrentMap.Id is not 20103) return true;
        // Nullable | gives true if either flag is true, null if neither is true but one is null,
        // and false only when both are false. For elv_0001 with the first flag false and the
        // second unknown, blocked is null and the lift is refused. Unlisted names on this map are
        // never blocked.
        bool? blocked = locator switch {
            "elv_0001" => GameFlagReader.Check("FLAG_GIMMICK_D01_040") | GameFlagReader.Check("FLAG_MAIN_18_029E"),
            "elv_0002" => GameFlagReader.Check("FLAG_GIMMICK_D01_020") | GameFlagReader.Check("FLAG_GIMMICK_D01_060"),
            "elv_0003" => GameFlagReader.Check("FLAG_GIMMICK_D01_050") | GameFlagReader.Check("FLAG_MAIN_18_029E"),
            "elv_0004" => GameFlagReader.Check("FLAG_GIMMICK_D01_030"),
            "elv_0005" => GameFlagReader.Check("FLAG_GIMMICK_D01_100") | GameFlagReader.Check("FLAG_MAIN_18_029E"),
            _ => false
        };
        return blocked == false;
    }
    /// <summary>
    /// Finds the one rideable stationary lift whose ride ends at this destination without tilting,
    /// then reads its platform; the out values stay default when a step fails before that.
    /// </summary>
    internal static bool TryFuturePlatform(nuint fieldGlobal, Vector3 destination, out Elevator lift, out FieldLiftPlatform? platform) {
        lift = default;
        platform = null;
        if (fieldGlobal is 0 || !FieldReady.IsReady) return false;
        using (Memory.BeginReadScope()) {
            if (!Memory.Pointer((nint)fieldGlobal, 0, out nint scene, "platform.scene") ||
                !Memory.Pointer(scene, 3368, out nint field, "platform.field")) return false;
            var elevators = new List<Elevator>();
            ReadLifts((nuint)field, elevators);
            // Rotating the up axis by the ride rotation must leave it within 0.001 of itself
            // (0.000001 squared), so only turns about the vertical axis pass. The destination must
            // match exactly, and the lift's X and Z must lie within 0.01 of the destination's
            // (0.0001 squared), so the ride is purely vertical.
            var matches = elevators.Where(e => e.Stationary && e.RideRotation is { } rideRotation &&
                Vector3.DistanceSquared(Vector3.Transform(Vector3.UnitY, rideRotation),
                    Vector3.UnitY) < 0.000001f &&
                e.Destination == destination && e.Locator is not null && CanRide(e.Locator) &&
                Vector2.DistanceSquared(new(e.X, e.Z), new(destination.X, destination.Z)) < 0.0001f).ToArray();
            // No match and several matches are both refused, so two lifts sharing a destination
            // yield no platform.
            if (matches.Length != 1) {
                Memory.Fail("platform.futureLiftNotUnique");
                return false;
            }
            lift = matches[0];
            platform = FieldLiftPlatform.Read(lift.Character);
            // A match whose character has no readable platform still sets lift but returns false.
            return platform is not null;
        }
    }
    /// <summary>
    /// Returns an empty array for an unready field or a failed read; otherwise returns one entry
    /// per stationary lift whose platform reads, each holding a copy of that platform's geometry.
    /// </summary>
    internal static NativeNavigationSnapshot.Platform[] CapturePlatforms(nuint fieldGlobal) {
        using (Memory.BeginReadScope()) {
            if (fieldGlobal is 0 || !FieldReady.IsReady
                || !Memory.Pointer((nint)fieldGlobal, 0, out nint scene, "snapshot.scene")
                || !Memory.Pointer(scene, 3368, out nint field, "snapshot.field")) return [];
            var lifts = new List<Elevator>();
            ReadLifts((nuint)field, lifts);
            // The limit counts every lift read, moving ones included, and exceeding it drops the
            // whole snapshot rather than truncating it.
            if (lifts.Count > 32) {
                Memory.Fail("snapshot.liftLimit");
                return [];
            }
            var platforms = new List<NativeNavigationSnapshot.Platform>();
            foreach (var lift in lifts.Where(l => l.Stationary)) {
                var platform = FieldLiftPlatform.Read(lift.Character);
                // A lift without a readable platform is skipped without recording a failure.
                if (platform is null) continue;
                var geometry = platform.CopyGeometry();
                platforms.Add(new(lift.Locator, new(lift.X, lift.Y, lift.Z), lift.Destination, lift.RideRotation, lift.Examination,
                    geometry.Item1, geometry.Item2));
            }
            return platforms.ToArray();
        }
    }
    /// <summary>
    /// Appends one Elevator per usable entry of the field's lift system. With directions false,
    /// Down, Destination and RideRotation stay null. It opens its own read scope, nested inside the
    /// caller's scope where one is open.
    /// </summary>
    private static void ReadLifts(nuint fieldData, List<Elevator> into, bool directions = true) {
        using (Memory.BeginReadScope()) {
            if (_vtable is 0) return;
            // The lift system sits at a fixed offset inside the field data, and its first word
            // must equal the vtable resolved by Initialize.
            nint system = (nint)fieldData + 8256;
            if (!Memory.Read(system, 0, out nuint vtable, "system.vtable")) return;
            if (vtable != _vtable) {
                Memory.Fail("system.type");
                return;
            }
            // Entries are read as an array of 8-byte pointers, matching the i * 8 stride below.
            if (!Memory.Vector(system, 344, 8, 4096, out nint entries, out int count, "system.entries")) return;
            for (int i = 0; i < count; i++) {
                // A failed read, a zero enabled or visible byte, or an unavailable control skips
                // only that entry; the rest of the list is still read.
                if (!Memory.Pointer(entries, i * 8, out nint wrapper, "lift.wrapper") ||
                    !Memory.Read(wrapper, 16, out byte enabled, "lift.enabled") || enabled == 0 ||
                    !Memory.Pointer(wrapper, 0, out nint record, "lift.record") ||
                    !Memory.Pointer(record, 8, out nint character, "lift.character") ||
                    !Memory.Read(character, 1473, out byte visible, "lift.visible") || visible == 0 ||
                    !Memory.Pointer(record, 24, out nint controlHolder, "lift.controlReference") ||
                    !Memory.Pointer(controlHolder, 0, out nint control, "lift.control") ||
                    !ControlAvailable(control) ||
                    !Memory.Pointer(record, 96, out nint definition, "lift.definition") ||
                    !Memory.Read(wrapper, 24, out int motionPhase, "lift.motionPhase") ||
                    !Memory.Read(definition, 56, out float radius, "lift.examinationRadius")) continue;
                // A non-finite radius is recorded as a failure, while a zero or negative radius,
                // or an unreadable position, drops the lift silently.
                if (!float.IsFinite(radius)) Memory.Fail("lift.radiusFinite");
                else if (radius > 0 &&
                    Memory.Read(character, 1616, out float x, "lift.x") &&
                    Memory.Read(character, 1620, out float y, "lift.y") &&
                    Memory.Read(character, 1624, out float z, "lift.z")) {
                    if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) Memory.Fail("lift.positionFinite");
                    else {
                    // The zone may be null; the lift is still added without one.
                    var examination = Examination(definition, radius);
                    Vector3? destination = null;
                    Quaternion? rideRotation = null;
                    // Stationary below is motion phase zero, the same condition NextDirection
                    // requires before computing anything.
                    bool? down = !directions ? default :
                        NextDirection(wrapper, record, definition, new(x, y, z), out destination, out rideRotation);
                    into.Add(new((nuint)character, x, y, z, radius, examination,
                        Name(record), down, motionPhase == 0, destination, rideRotation));
                }}
            }
        }
    }
    /// <summary>
    /// Follows the record to its name row and reads a string of up to 256 characters; a failed
    /// pointer read or an empty name yields null, and only the empty name records a failure.
    /// </summary>
    private static string? Name(nint record) {
        if (!Memory.Pointer(record, 88, out nint nameRow, "lift.nameRow") ||
            !Memory.Pointer(nameRow, 24, out nint namePointer, "lift.namePointer")) return null;
        var name = Memory.CString(namePointer, 256);
        if (!string.IsNullOrEmpty(name)) return name;
        Memory.Fail("lift.nameEmpty");
        return null;
    }
    /// <summary>
    /// Builds the zone from the above and below heights, the object angle and the lift radius; any
    /// case it cannot model returns null, so the lift carries no zone.
    /// </summary>
    private static ExaminationZone? Examination(nint definition, float radius) {
        if (!Memory.Read(definition, 48, out nint bonePointer, "lift.examinationBone") ||
            !Memory.Read(definition, 64, out float objectAngle, "lift.objectAngle") ||
            !Memory.Read(definition, 68, out float above, "lift.above") ||
            !Memory.Read(definition, 72, out float below, "lift.below")) return null;
        // A zero bone pointer and an empty bone name both mean no bone; a named bone is refused.
        if (bonePointer != 0 && Memory.CString(bonePointer, 256) != "") {
            Memory.Fail("lift.examinationBoneUnsupported");
            return null;
        }
        // Angles under 360 are refused, as are negative or non-finite heights.
        if (!float.IsFinite(objectAngle) || objectAngle < 360 || !float.IsFinite(above) || above < 0 ||
            !float.IsFinite(below) || below < 0) {
            Memory.Fail("lift.examinationGeometryUnsupported");
            return null;
        }
        return new ExaminationZone(above, below, 0, objectAngle, radius);
    }
    /// <summary>
    /// The start is the endpoint of motion nextMotion and the end is the other endpoint, whatever
    /// the lower and upper names suggest. Only a stationary lift whose next motion is 0 or 1 and
    /// whose two poses resolve gets a result.
    /// </summary>
    private static bool? NextDirection(nint wrapper, nint record, nint definition, Vector3 current, out Vector3? destination, out Quaternion? rideRotation) {
        destination = null;
        rideRotation = null;
        if (!Memory.Read(wrapper, 24, out int phase, "lift.motionPhase") ||
            phase != 0 || !Memory.Read(wrapper, 28, out int nextMotion, "lift.nextMotion") ||
            nextMotion is not 0 and not 1 ||
            !MotionPosition(record, definition, 0, out var first, out var firstRotation) ||
            !MotionPosition(record, definition, 1, out var second, out var secondRotation)) return null;
        // The inverse of the start orientation followed by the end orientation is the rotation
        // carrying the platform from start to end; it is then normalized.
        rideRotation = Quaternion.Normalize(Quaternion.Concatenate(Quaternion.Inverse(nextMotion is 0 ? firstRotation : secondRotation),
            nextMotion is 0 ? secondRotation : firstRotation));
        var lowerPosition = nextMotion is 0 ? first : second;
        var upperPosition = nextMotion is 0 ? second : first;
        // Endpoints within 0.1 of each other (0.01 squared) give no usable ride.
        if (Vector3.DistanceSquared(lowerPosition, upperPosition) <= 0.01f) {
            Memory.Fail("lift.motionEndpointsCoincide");
            return null;
        }
        // The destination is set only when the lift stands within 0.1 of the start. Otherwise a
        // failure is recorded, but the rotation and direction are still returned with a null
        // destination.
        if (Vector3.DistanceSquared(current, lowerPosition) <= 0.01f) destination = upperPosition;
        else Memory.Fail("lift.motionStartMismatch");
        // Example: a start at Y 10 and an end at Y 2 give a delta of -8, so Down is true; a change
        // of 0.001 or less gives null.
        var delta = upperPosition.Y - lowerPosition.Y;
        return MathF.Abs(delta) > 0.001f ? delta < 0 : null;
    }
    /// <summary>
    /// Motion 0 or 1 picks the resource pointer at record offset 104 or 112 and the node name at
    /// definition offset 16 or 24. The selected resource's model is tried first; if that model is
    /// absent or its pose fails, the first model in the resource's list is used instead.
    /// </summary>
    private static bool MotionPosition(nint record, nint definition, int motion, out Vector3 position, out Quaternion orientation) {
        position = default;
        orientation = default;
        if (!Memory.Pointer(record, 104 + motion * 8, out nint resource, "lift.motionResource") ||
            !Memory.Pointer(definition, 16 + motion * 8, out nint nameRow, "lift.motionNode"))
            return false;
        var nodeName = Memory.CString(nameRow, 256);
        if (string.IsNullOrEmpty(nodeName)) return Memory.Fail("lift.motionNodeName");
        // The node name becomes the numeric id that ModelPose searches for among the bone name
        // ids.
        uint node = NativeMenuText.NodeId(nodeName);
        if (!Memory.Read(resource, 56, out nint selectedResource, "lift.selectedResource"))
            return false;
        if (selectedResource != 0 &&
            Memory.Pointer(selectedResource, 8, out nint selectedModel, "lift.selectedModel") &&
            ModelPose(selectedModel, node, out position, out orientation)) return true;
        if (!Memory.Vector(resource, 8, 8, 4096,
            out nint models, out int count, "lift.motionModels") || count == 0 ||
            !Memory.Pointer(models, 0, out nint model, "lift.motionModel")) return false;
        return ModelPose(model, node, out position, out orientation);
    }
    /// <summary>
    /// Computes the world pose of the single bone whose name id equals id, from its rest pose and
    /// the skeleton's world rotation, translation and scale. A skeleton whose ready byte lacks bit
    /// 4, or whose bone count is 0 or above 4096, is refused.
    /// </summary>
    private static bool ModelPose(nint model, uint id, out Vector3 position, out Quaternion orientation) {
        position = default;
        orientation = default;
        if (!Memory.Pointer(model, 144, out nint skeleton, "lift.skeleton") ||
            !Memory.Read(skeleton, 24, out byte ready, "lift.skeletonReady") ||
            (ready & 4) == 0 ||
            !Memory.Pointer(skeleton, 208, out nint data, "lift.skeletonData") ||
            !Memory.Read(data, 16, out ushort boneCount, "lift.boneCount") ||
            boneCount is > 4096 or 0 || !Memory.Read(data, 32, out uint namesOffset, "lift.boneNames") ||
            namesOffset is 0 or > 2147483615) return false;
        // The id must appear on exactly one bone; a second hit fails as ambiguous.
        int bone = -1;
        for (int i = 0; i < boneCount; i++) {
            // namesOffset is capped at int.MaxValue minus 32, so the cast stays non-negative and
            // adding 32 fits. checked makes any overflow from i * 4 throw instead of wrapping to a
            // wrong address.
            if (!Memory.Read(data, checked(32 + (int)namesOffset + i * 4), out uint found, "lift.boneName")) return false;
            if (found == id) {
                if (bone >= 0) return Memory.Fail("lift.boneAmbiguous");
                bone = i;
            }
        }
        if (bone < 0) return Memory.Fail("lift.boneMissing");
        if (!Memory.Read(data, 60, out int commandCount, "lift.boneCommandCount") || commandCount is < 1 or > 16384)
            return Memory.Fail("lift.boneCommandBounds");
        bool hasRootCommand = false;
        // Every command whose low 16 bits name this bone must have bit 0x40000000 set, and at
        // least one such command must exist.
        for (int i = 0; i < commandCount; i++) {
            if (!Memory.Read(data, 64 + i * 4, out uint command, "lift.boneCommand")) return false;
            if ((command & 0xFFFF) != (uint)bone) continue;
            if ((command & 0x40000000) == 0) return Memory.Fail("lift.motionNodeNotRoot");
            hasRootCommand = true;
        }
        if (!hasRootCommand) return Memory.Fail("lift.motionRootMissing");
        // The cap of int.MaxValue minus 24, minus boneCount * 48, keeps 24 + posesOffset + bone *
        // 48 + 16 in range because bone is below boneCount; for 100 bones, posesOffset may be at
        // most 2147478823. Each 48-byte rest entry holds the rotation at offset 0 and the position
        // at offset 16.
        if (!Memory.Read(data, 24, out uint posesOffset, "lift.restPoses") || posesOffset == 0 ||
            posesOffset > 2147483623 - boneCount * 48 ||
            !Memory.Read(data, checked(24 + (int)posesOffset + bone * 48 + 16), out Vector3 restPosition, "lift.restPosition") ||
            !Memory.Read(data, checked(24 + (int)posesOffset + bone * 48), out Quaternion restRotation, "lift.restRotation") ||
            !Memory.Read(skeleton, 272, out nint parentMatrix, "lift.parentMatrix") ||
            !Memory.Read(skeleton, 112, out Quaternion worldRotation, "lift.worldRotation") ||
            !Memory.Read(skeleton, 128, out Vector3 worldTranslation, "lift.worldTranslation") ||
            !Memory.Read(skeleton, 144, out Vector3 worldScale, "lift.worldScale")) return false;
        // The pose below uses only the skeleton's own world transform, so a non-zero parent matrix
        // is refused.
        if (parentMatrix != 0) return Memory.Fail("lift.parentMatrixUnsupported");
        // The world rotation must be a unit quaternion, with a squared length within 0.001 of one.
        if (!float.IsFinite(worldRotation.LengthSquared()) || MathF.Abs(worldRotation.LengthSquared() - 1) > 0.001f)
            return Memory.Fail("lift.worldRotationInvalid");
        // The rest position is scaled, rotated and translated into world space; the orientation is
        // the rest rotation followed by the world rotation.
        position = Vector3.Transform(restPosition * worldScale, worldRotation) + worldTranslation;
        orientation = Quaternion.Concatenate(restRotation, worldRotation);
        // && binds before ||, so any non-finite coordinate or non-unit orientation falls through
        // to the failure call, whose result is returned.
        return float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z)
            && float.IsFinite(orientation.LengthSquared())
            && MathF.Abs(orientation.LengthSquared() - 1) < 0.001f || Memory.Fail("lift.motionPoseInvalid");
    }
    /// <summary>
    /// Mode 2 always refuses. Any mode other than 3 also needs a zero pending pointer, and the
    /// state object then decides.
    /// </summary>
    private static bool ControlAvailable(nint control) {
        if (!Memory.Read(control, 644, out int mode, "lift.controlMode") || mode == 2) return false;
        if (mode != 3 && (!Memory.Read(control, 520, out nint pending, "lift.pendingControl") || pending != 0)) return false;
        if (!Memory.Pointer(control, 72, out nint character, "lift.controlCharacter") ||
            !Memory.Pointer(character, 1432, out nint state, "lift.stateObject") ||
            !Memory.Read(state, 48, out int stateIndex, "lift.state")) return false;
        // Subtraction binds before &, so (stateIndex - 2) & ~2 is zero only for 2 and 4. Index 4
        // gives 2 & ~2 = 0 and is refused, while index 3 gives 1 and is accepted.
        if (stateIndex != 0) return (stateIndex - 2 & ~2) != 0;
        // State index 0 is accepted only when its value is finite and positive.
        return Memory.Read(state, 32, out float stateValue, "lift.stateValue") &&
            float.IsFinite(stateValue) && stateValue > 0;
    }
}
