/*
 * Decides whether a field object is a door and, where possible, which map it leads to.
 * Object-based calls read the object's icon and name, then share the (locator, name) checks: a
 * map/name table, an indoor-change lookup, and special doors whose target comes from game flags or
 * from values read through the one NativeMenuMemory. Flag checks give nullable bools, and an
 * unknown flag makes a method give up rather than guess. Destination can return true with map 0,
 * meaning a door whose target isn't resolved.
 */
namespace EVROTEC.Accessibility.Core;

using System.Linq;
using Generated;
using static Core.Logger;

internal static class FieldDoors
{
    /// <summary>
    /// Shared by TheaterReturn and OuterReturn for pointer and value reads and for failure reports.
    /// </summary>
    private static readonly NativeMenuMemory Memory = new("FieldDoors", false);

    internal static bool IsDoor(FieldDestructibles.Destructible obj)
    {
        var icon = FieldIcons.ForObject(obj);
        // Any of these four icons marks a door whatever its name; otherwise the name-based rules
        // decide.
        return icon is 16 or 31 or 32 or 50
            || IsDoor(obj.Locator, FieldEntities.Name(obj.Record));
    }

    internal static bool Destination(FieldDestructibles.Destructible obj, out int map)
    {
        var icon = FieldIcons.ForObject(obj);
        // Set before any return, so icon 16 yields 13001 and icons 31 and 32 return true with map
        // 0, unless the name path below overwrites it.
        map = icon == 16 ? 13001 : 0;
        if (icon is 16 or 31 or 32) return true;
        var name = FieldEntities.Name(obj.Record);
        // Icon 50 without a name-matched door still counts, but map stays 0 from the line above.
        return name != null && IsDoor(obj.Locator, name)
            ? Destination(obj.Locator, name, out map)
            : icon == 50;
    }

    internal static bool IsDoor(bool locator, string name)
    {
        if (name == null) return false;
        if (SameMapGate(locator, name)) return true;
        // A non-locator "way_out" is a door only if the current map has a listed outer gate of
        // kind WayOut.
        if (!locator && name == "way_out") return OuterDungeonGates.ByMap.TryGetValue(CurrentMap.Id, out var gates) && gates.Any(g => g.EntryKind == OuterDungeonGates.Kind.WayOut);
        return ScriptDestination(locator, name, out _);
    }

    internal static bool SameMapGate(bool locator, string name)
    {
        return !locator && CurrentMap.Id == 20501 && name == "access_door01";
    }

    /// <summary>
    /// Special cases are tried before the generic lookup, and each must first pass IsDoor;
    /// SameMapGate returns true with map 0.
    /// </summary>
    internal static bool Destination(bool locator, string name, out int map)
    {
        map = 0;
        if (!IsDoor(locator, name)) return false;
        if (SameMapGate(locator, name)) return true;
        if (!locator && name == "way_out") return OuterReturn(out map);
        if (CurrentMap.Id == 30201 && name == "change_0001") return RailReturn(out map);
        if (CurrentMap.Id == 13001)
        {
            // Flags combine with C# nullable logic, so an unknown flag gives null, which fails the
            // != true test and blocks the door; on success it falls through to ScriptDestination.
            if (name == "change_0001" && (!(GameFlagReader.Check("FLAG_MAIN_01_000") & !GameFlagReader.Check("FLAG_MAIN_07_069")) & GameFlagReader.Check("FLAG_MAIN_07_070")) != true) return false;
            // Passes if any of the three terms is true; if none is true and any flag is unknown,
            // the result is null and the door is blocked.
            if (name == "change_0002" && (GameFlagReader.Check("FLAG_MAIN_07_069") | !GameFlagReader.Check("FLAG_MAIN_07_080") | GameFlagReader.Check("FLAG_MAIN_22_010")) != true) return false;
            if (name == "change_0003") return TheaterReturn(out map);
        }
        return ScriptDestination(locator, name, out map);
    }

    /// <summary>
    /// Tries the fixed table for the current map first; a hit is non-zero, so 0 means no match.
    /// </summary>
    private static bool ScriptDestination(bool locator, string name, out int map)
    {
        map = CurrentMap.Id switch
        {
            10109 when locator && name == "change_0002" => 21101,
            10303 when locator && name == "map_0002" => 21102,
            10401 when locator && name == "change_0003" => 20201,
            10403 when locator && name == "change_0003" => 20501,
            20202 when locator && name == "change_0001" => 20204,
            20204 when locator && name == "change_0001" => 20202,
            20501 when locator && name == "change_0004" => 10401,
            20501 when locator && name == "change_0005" => 20204,
            20552 when locator && name == "change_0001" => 20501,
            21204 when !locator && name == "door" => 21206,
            21206 when !locator && name == "door" => 21204,
            21301 when locator && name == "change_0001" => 21304,
            21302 when !locator && name == "door_access_02" => 21303,
            21303 when !locator && name == "door_access" => 21302,
            21304 when locator && name == "change_0002" => 21301,
            _ => 0
        };
        if (map != 0) return true;
        // Only these two non-locator names are promoted to locator handling so they can reach the
        // indoor-change lookup.
        if (!locator)
            locator = CurrentMap.Id == 20501 && name == "access_arena01" || CurrentMap.Id == 20506 && name == "access_factory01";
        if (!locator || !IndoorChangeDestinations.Entries.TryGetValue((CurrentMap.Id, name), out var entry)) return false;
        map = entry.MapId;
        return true;
    }

    private static bool TheaterReturn(out int map)
    {
        map = 0;
        // When the first flag is set and the second is clear, the theater is the fixed answer.
        var theaterOpen = GameFlagReader.Check("FLAG_MAIN_09_058") & !GameFlagReader.Check("FLAG_MAIN_09_060");
        if (theaterOpen == true) { map = 20302; return true; }
        // If the theater state is unknown, or FLAG_MAIN_03_032 isn't surely set, there is no
        // destination.
        if (theaterOpen is null || GameFlagReader.Check("FLAG_MAIN_03_032") != true) return false;
        var theaterRouteKnown = (GameFlagReader.Check("FLAG_MAIN_09_075") & !GameFlagReader.Check("FLAG_MAIN_09_080"))
            | (GameFlagReader.Check("FLAG_MAIN_10_053") & !GameFlagReader.Check("FLAG_MAIN_10_055"));
        var routeHistory = theaterRouteKnown | GameFlagReader.Check("FLAG_IS_USED_REGULAR_ROUTE_TO_THEATER");
        if (routeHistory != true) return false;
        // The read scope stays open until the method returns, covering every read below.
        using var read = Memory.BeginReadScope();
        if (!GameFlagReader.GameData(out var gameData) || !Memory.Pointer(gameData, 0x40, out var mapData, "theater.mapData") || !Memory.Read(mapData, 0x9F8, out int recordType, "theater.recordType")) return false;
        // Only record types 0 and 2 have a known layout; any other value is reported through
        // Memory.Fail, whose result is returned.
        var recordOffset = recordType switch { 0x0 => 0x2C88, 0x2 => 0x7434, _ => -1 };
        if (recordOffset < 0) return Memory.Fail("theater.unsupportedRecordType");
        if (!Memory.Read(mapData, recordOffset + 0x124, out int returnNumber, "theater.returnNumber")) return false;
        var returnPrefix = Memory.CString(mapData + recordOffset + 0x104, 32);
        if (returnPrefix == null) return Memory.Fail("theater.returnPrefix");
        var returnBase = CurrentMap.PrefixBase(returnPrefix);
        if (returnBase == 0 || returnNumber is <= 0 or >= 10000) return Memory.Fail("theater.returnMapBounds");
        // For example, a base of 10000 and a number of 203 give 10203; this read map is the
        // default that later branches may replace.
        map = returnBase + returnNumber;
        // Only when route history came solely from FLAG_IS_USED_REGULAR_ROUTE_TO_THEATER do the
        // checks below run.
        if (theaterRouteKnown == true) return true;
        if (theaterRouteKnown is null) return false;
        var timeJump = GameFlagReader.Check("FLAG_OPEN_TIMEJUMP");
        if (timeJump is null) return false;
        if (timeJump == true) return true;
        // For "d" rooms 201 to 217, if FLAG_MAIN_07_040 is set and the time-axis flag is clear,
        // the target is 20202 when the FLAG_MAIN_15 pair is active, else the read map.
        if (returnPrefix == "d" && returnNumber is >= 201 and <= 217)
        {
            var sawPresentThief = GameFlagReader.Check("FLAG_MAIN_07_040");
            if (sawPresentThief is null) return false;
            if (sawPresentThief == true)
            {
                var shrineTerminal = GameFlagReader.CheckTimeAxis(mapData, "P2028_daft_350");
                if (shrineTerminal is null) return false;
                if (shrineTerminal == false)
                {
                    var midoriActive = GameFlagReader.Check("FLAG_MAIN_15_010") & !GameFlagReader.Check("FLAG_MAIN_15_040");
                    if (midoriActive is null) return false;
                    if (midoriActive == true) map = 20202;
                    return true;
                }
            }
        }
        // When FLAG_MAIN_03_035 is clear the target becomes 10109; otherwise the read map stands.
        var kyodaiOpen = !GameFlagReader.Check("FLAG_MAIN_03_035");
        if (kyodaiOpen is null) return false;
        if (kyodaiOpen == true) map = 10109;
        return true;
    }

    /// <summary>
    /// Rules are checked in priority order, and the first one that is true wins; an unknown flag at
    /// any step gives no destination.
    /// </summary>
    private static bool RailReturn(out int map)
    {
        map = 0;
        var housalAlertDown = GameFlagReader.Check("S110_090_004") & !GameFlagReader.Check("S110_090_002");
        if (housalAlertDown is null) return false;
        if (housalAlertDown == true) { map = 10203; return true; }
        var scramble104Down = GameFlagReader.Check("FLAG_SUB_910_169_004") & !GameFlagReader.Check("FLAG_SUB_910_169_006");
        if (scramble104Down is null) return false;
        if (scramble104Down == true) { map = 10109; return true; }
        var commonRail = GameFlagReader.Check("FLAG_SUB_110_113_002");
        var alwaysEast = GameFlagReader.Check("FLAG_IS_S200_146_001") & !GameFlagReader.Check("FLAG_IS_S200_146_002");
        // True when either flag is set, choosing 10203; when both are false it falls back to
        // 21102.
        var eastRail = commonRail | alwaysEast;
        if (eastRail is null) return false;
        map = eastRail == true ? 10203 : 21102;
        return true;
    }

    private static bool OuterReturn(out int map)
    {
        map = 0;
        // An unknown flag gives no destination, and a clear flag sends the player to 13001.
        if (GameFlagReader.Check("FLAG_IS_HAZAMA_AREACHANGE_MOVE") is not { } hanzoEntry) return false;
        if (!hanzoEntry) { map = 13001; return true; }
        if (!GameFlagReader.GameData(out var gameData) || !Memory.Pointer(gameData, 56, out var outerWork, "outer.work")
            || !Memory.Read(outerWork, 20, out int returnMap, "outer.returnAddress")) return false;
        // Rejects zero, negatives, values of 30000 or more and exact multiples of 10000 such as
        // 20000.
        if (returnMap is <= 0 or >= 30000 || returnMap % 10000 == 0) return Memory.Fail("outer.returnAddressBounds");
        // For example, a stored 10203 gives map 20203.
        map = returnMap + 10000;
        return true;
    }
}
