/*
 * Answers room exit and entry questions on map 21301 from game flags. The Rooms table holds each
 * room's door flag, trigger flag, exit locator, event and wall condition. AutomaticExit scans all
 * six rooms for the one whose trigger and door flags are both set. PendingEntry maps a native
 * transition name to a room number and an optional witness flag. It then reports whether that
 * room's door is set, its trigger is clear and any witness is set.
 */
namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Locked rooms of the office map. Each room pairs a door flag with a trigger flag,
/// an exit locator, an event and a wall condition.
/// </summary>
internal static class FieldRoomAccess
{

    /// <summary>
    /// As built in AutomaticExit, Door holds the exit locator, Trigger the event and Wall the wall
    /// condition.
    /// </summary>
    internal readonly record struct RoomExit(string Door, string Trigger, string Wall);

    /// <summary>
    /// Returns the exit of the single room whose trigger and door flags are both set
    /// on the office map, or null when there is none or more than one.
    /// </summary>
    internal static RoomExit? AutomaticExit()
    {
        if (CurrentMap.Id != 21301) return null;
        RoomExit? exit = null;
        // Comparing with true means a flag that reads as null counts as unset.
        foreach (var (door, trigger, locator, evt, wall) in Rooms)
            if (GameFlagReader.Check(trigger) == true && GameFlagReader.Check(door) == true)
            {
                // A second matching room makes the exit ambiguous, so null is returned rather than
                // either room.
                if (exit is not null)
                {
                    Memory.Fail("exit.ambiguousRoom");
                    return null;
                }
                exit = new RoomExit(locator, evt, wall);
            }
        return exit;
    }

    internal static bool PendingEntry(nint record, bool locator)
    {
        // Passing true for locator always yields false.
        if (CurrentMap.Id != 21301 || locator) return false;
        using var read = Memory.BeginReadScope();
        // The transition name is reached through record + 8 and then row + 24, and read as a C
        // string of at most 256 bytes.
        if (!Memory.Pointer(record, 8, out nint row, "room.row") ||
            !Memory.Pointer(row, 24, out nint name, "room.name"))
            return false;
        string? transition = Memory.CString(name, 256);
        if (transition is null) return Memory.Fail("room.nameString");
        // For example, "wb_access_05" gives room 3 with the camera witness, so Rooms[2] needs door
        // flag 030 set, trigger flag 180 clear and flag 080 set. Any unlisted name gives index 0.
        var (index, witness) = transition switch
        {
            "pc_access_08" => (1, null),
            "wb_access_04" or "wb_access_07" => (1, CameraWitness),
            "rack_access_04" => (1, ServerWitness),
            "security_access" => (2, null),
            "pc_access_09" or "pc_access_10" => (3, null),
            "wb_access_05" or "wb_access_06" => (3, CameraWitness),
            "rack_access_01" => (3, ServerWitness),
            "server_room_access" => (4, null),
            "rack_access_05" or "rack_access_06" => (4, ServerWitness),
            "pc_access_04" or "pc_access_01" or "pc_access_02" or "pc_access_03" => (5, null),
            "wb_access_01" or "wb_access_02" => (5, CameraWitness),
            "rack_access_03" or "rack_access_07" => (5, ServerWitness),
            "pc_access_07" or "pc_access_05" or "pc_access_06" => (6, null),
            "wb_access_03" => (6, CameraWitness),
            "rack_access_02" => (6, ServerWitness),
            _ => (0, null),
        };
        if (index == 0) return false;
        var room = Rooms[index - 1];
        // The trigger check is an exact comparison with false, so a null reading blocks entry just
        // as it blocks the other two checks.
        return GameFlagReader.Check(room.Door) == true &&
            GameFlagReader.Check(room.Trigger) == false &&
            (witness is null || GameFlagReader.Check(witness) == true);
    }

    private static readonly NativeMenuMemory Memory = new("FieldRoomAccess");

    /// <summary>
    /// Camera and rack transitions enter only once their witness flag is set.
    /// </summary>
    private const string CameraWitness = "FLAG_GIMMICK_D13_080";
    private const string ServerWitness = "FLAG_GIMMICK_D13_090";

    // (door flag, trigger flag, exit locator, event, wall condition)
    private static readonly (string Door, string Trigger, string Locator, string Event, string Wall)[] Rooms =
    [
        ("FLAG_GIMMICK_D13_010", "FLAG_GIMMICK_D13_160", "door_access_01", "evt_0001", "wall_cl_0001"),
        ("FLAG_GIMMICK_D13_020", "FLAG_GIMMICK_D13_170", "door_access_02", "evt_0003", "wall_cl_0006"),
        ("FLAG_GIMMICK_D13_030", "FLAG_GIMMICK_D13_180", "door_access_03", "evt_0005", "wall_cl_0003"),
        ("FLAG_GIMMICK_D13_040", "FLAG_GIMMICK_D13_190", "door_access_04", "evt_0007", "wall_cl_0004"),
        ("FLAG_GIMMICK_D13_050", "FLAG_GIMMICK_D13_200", "door_access_05", "evt_0009", "wall_cl_0005"),
        ("FLAG_GIMMICK_D13_060", "FLAG_GIMMICK_D13_210", "door_access_06", "evt_0011", "wall_cl_0007"),
    ];
}
