/*
 * Maps pairs of integer keys to display strings. The outer dictionary is keyed by one integer, and
 * each inner dictionary maps a second integer to a text label. A lookup takes two steps,
 * Entries[outer][inner], so Entries[20203][3] yields "Bed" and Entries[20203][1] yields "Hanger
 * Rack". Inner key sets are sparse and differ per outer key, and the same label often appears
 * under many keys. The table is built once in the static initializer and holds no other state.
 */
namespace EVROTEC.Accessibility.Handlers;

/// <summary>
/// Being static, the class exists only to hold the shared table, so it needs no instance and no
/// particular order of setup before Entries is read.
/// </summary>
internal static class ObjectNameTable
{
    /// <summary>
    /// The readonly modifier only stops the field from being reassigned. The outer and inner
    /// dictionaries stay mutable, so any code that adds or removes entries changes what every
    /// reader sees. Reading through the indexer throws KeyNotFoundException when either key is
    /// absent, so a caller that can meet unlisted keys has to use TryGetValue at both levels. Gaps
    /// inside a key range are real: under 20502 only 7 through 10 and 13 exist, so 11 fails even
    /// though its neighbours are present. Labels are stored exactly as shown, underscores and
    /// suffixes such as "_01" included.
    /// </summary>
    public static readonly Dictionary<int, Dictionary<int, string>> Entries = new()
    {
        [10404] = new Dictionary<int, string> { [1] = "Bed", [5] = "Story Event" },
        [20101] = new Dictionary<int, string> { [2] = "Cancel Player Anywhere Digimon Ride" },
        [20107] = new Dictionary<int, string> { [16] = "Check Broken Slide" },
        [20202] = new Dictionary<int, string> { [5] = "Field_Invisible Follower All Party Member", [6] = "Field_Invisible Follower All Party Member" },
        [20203] = new Dictionary<int, string> { [1] = "Hanger Rack", [3] = "Bed" },
        [20204] = new Dictionary<int, string> { [1] = "Through Door" },
        [20205] = new Dictionary<int, string> { [3] = "Open Shutter" },
        [20207] = new Dictionary<int, string> { [1] = "Move Player To Locator Frame", [2] = "Field_Invisible Follower All Party Member", [3] = "Wait Frame", [7] = "Wait Frame" },
        [20209] = new Dictionary<int, string> { [1] = "Move Player To Locator Frame", [3] = "Move Player To Locator Frame" },
        [20211] = new Dictionary<int, string> { [1] = "Check Fridge" },
        [20217] = new Dictionary<int, string> { [1] = "Wait Frame" },
        [20301] = new Dictionary<int, string> { [2] = "Call Submarimon", [3] = "Call Submarimon", [4] = "Call Submarimon", [5] = "Call Submarimon", [6] = "Call Submarimon" },
        [20303] = new Dictionary<int, string> { [8] = "Call Submarimon", [9] = "Call Submarimon", [10] = "Call Submarimon", [11] = "Call Submarimon", [12] = "Call Submarimon" },
        [20304] = new Dictionary<int, string> { [1] = "Switch Stream", [2] = "Switch Stream", [3] = "Switch Stream", [4] = "Switch Stream" },
        [20404] = new Dictionary<int, string> { [1] = "Warp Gim_01", [2] = "Warp Gim_02" },
        [20502] = new Dictionary<int, string> { [7] = "Wait Frame", [8] = "Wait Frame", [9] = "Wait Frame", [10] = "Wait Frame", [13] = "Open Slide Door" },
        [20503] = new Dictionary<int, string> { [1] = "Operate Shaft Gim", [13] = "Open Steam Engine Door_03", [20] = "Cover Action", [22] = "Cover Action", [23] = "Cover Action", [25] = "Cover Action" },
        [20505] = new Dictionary<int, string> { [1] = "Open Control Room Door" },
        [20603] = new Dictionary<int, string> { [1] = "Cancel Player Anywhere Digimon Ride", [2] = "Cancel Player Anywhere Digimon Ride", [3] = "Cancel Player Anywhere Digimon Ride", [6] = "Cancel Player Anywhere Digimon Ride", [7] = "Cancel Player Anywhere Digimon Ride", [8] = "Cancel Player Anywhere Digimon Ride" },
        [20604] = new Dictionary<int, string> { [2] = "Cancel Player Anywhere Digimon Ride", [3] = "Cancel Player Anywhere Digimon Ride", [7] = "Cancel Player Anywhere Digimon Ride", [10] = "Cancel Player Anywhere Digimon Ride" },
        [21001] = new Dictionary<int, string> { [1] = "Breaker", [4] = "Open Grate Door" },
        [21101] = new Dictionary<int, string> { [1] = "Control Panel_210" },
        [21103] = new Dictionary<int, string> { [1] = "Story Event", [2] = "Set Enable Gimmick Check" },
        [21201] = new Dictionary<int, string> { [2] = "Col Off", [3] = "Col Off", [4] = "Col Off", [5] = "Col Off", [6] = "Col Off", [7] = "Move Player To Locator Frame" },
        [21301] = new Dictionary<int, string> { [9] = "Story Event" },
        [21302] = new Dictionary<int, string> { [5] = "Player Check Gimmick" },
        [21303] = new Dictionary<int, string> { [4] = "Story Event" },
        [21304] = new Dictionary<int, string> { [2] = "Story Event" },
        [21402] = new Dictionary<int, string> { [2] = "Check Switch Board", [3] = "Elv Gim" },
        [21403] = new Dictionary<int, string> { [2] = "Elv Gim" },
        [21404] = new Dictionary<int, string> { [1] = "Elv Gim" },
        [30602] = new Dictionary<int, string> { [1] = "Switch Gim", [11] = "Warp Gim", [12] = "Warp Gim", [13] = "Warp Gim", [14] = "Warp Gim", [15] = "Warp Gim", [16] = "Warp Gim", [17] = "Warp Gim", [18] = "Warp Gim" },
        [30603] = new Dictionary<int, string> { [1] = "Switch Gim", [2] = "Switch Gim", [11] = "Warp Gim", [12] = "Warp Gim", [13] = "Warp Gim", [14] = "Warp Gim", [15] = "Warp Gim", [16] = "Warp Gim", [17] = "Warp Gim", [18] = "Warp Gim", [19] = "Warp Gim", [20] = "Warp Gim", [21] = "Warp Gim", [22] = "Warp Gim" },
        [30604] = new Dictionary<int, string> { [1] = "Switch Gim", [2] = "Switch Gim", [3] = "Switch Gim", [11] = "Warp Gim", [12] = "Warp Gim", [13] = "Warp Gim", [14] = "Warp Gim", [15] = "Warp Gim", [16] = "Warp Gim", [17] = "Warp Gim", [18] = "Warp Gim", [19] = "Warp Gim", [20] = "Warp Gim" },
        [30605] = new Dictionary<int, string> { [1] = "Switch Gim", [2] = "Switch Gim", [3] = "Switch Gim", [11] = "Warp Gim", [12] = "Warp Gim", [13] = "Warp Gim", [14] = "Warp Gim", [15] = "Warp Gim", [16] = "Warp Gim", [17] = "Warp Gim", [18] = "Warp Gim" }
    };
}
