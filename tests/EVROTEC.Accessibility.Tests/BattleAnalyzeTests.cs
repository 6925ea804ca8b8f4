using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;
using Xunit;

namespace EVROTEC.Accessibility.Tests;

public sealed class BattleAnalyzeTests : IDisposable
{
    /// <summary>
    /// Every block allocated during one test; xUnit builds a new instance per test, so Dispose
    /// frees exactly this test's blocks.
    /// </summary>
    private readonly List<nint> _blocks = [];

    /// <summary>
    /// Clears the setting so speech is not held back on window focus; it is shared process-wide and
    /// Dispose does not restore it.
    /// </summary>
    public BattleAnalyzeTests() => Logger.Settings.SpeakOnlyWhenFocused = false;

    public void Dispose()
    {
        foreach (nint block in _blocks) Marshal.FreeHGlobal(block);
    }

    private unsafe nint Block(int size)
    {
        nint block = Marshal.AllocHGlobal(size);
        // AllocHGlobal leaves memory uninitialized; clearing it makes every field a test does not
        // write read as zero, including the vtable and any pointer.
        new Span<byte>((void*)block, size).Clear();
        _blocks.Add(block);
        return block;
    }

    /// <summary>A unit (vtable 0: the battle unit class is unresolved here) with its name at 482; returns its status block at 232.</summary>
    private nint Row(string name, int level)
    {
        nint unit = Block(1400);
        // Writes the name with a terminating zero byte, 8 bytes for "Testmon", at unit + 482.
        Marshal.Copy(Encoding.ASCII.GetBytes(name + "\0"), 0, unit + 482, name.Length + 1);
        // The status block starts 232 bytes into the unit; the values below are what the spoken
        // text is checked against, e.g. stat 2 lands at 640 + 2 × 4 = 648 holding 53.
        nint row = unit + 232;
        Marshal.WriteInt32(row, 0, 5);
        Marshal.WriteInt32(row, 24, 120);
        Marshal.WriteInt32(row, 364, level);
        Marshal.WriteInt32(row, 632, 300);
        for (int stat = 0; stat < 5; stat++) Marshal.WriteInt32(row, 640 + stat * 4, 51 + stat);
        return row;
    }

    [Fact]
    public void PanelSpeaksTheOpenedUnitWithOnlyItsOwnDiscoveredResistances()
    {
        // Registers the text table entries the panel looks up, so the resistances can be matched
        // as "Virus, Unknown" and "Vaccine, Weak".
        foreach (var (table, id, caption) in new[] { ("digimon_type", "0", "Virus"), ("digimon_type", "1", "Vaccine"),
            ("common_message", "150000", "Weak"), ("common_message", "126", "Unknown") })
            Native.Text(table, id, caption);
        nint panel = Block(0x200);
        // The panel's own value at 0x154 is what appears as " 40%" in the description.
        Marshal.WriteInt32(panel, 0x154, 40);
        var menu = new BattleAnalyzeMenu();
        // The detours call these as the game's originals; they do nothing, so only the handler's
        // capture runs.
        Native.Function(menu, "_open", new Action<nint, nint, byte>((_, _, _) => { }));
        Native.Function(menu, "_refresh", new Action<nint, nint, byte>((_, _, _) => { }));
        // The discovery record: the first attribute undiscovered with its state holding -1, the
        // second discovered as weak.
        nint record = Block(0xB0);
        Marshal.WriteInt32(record, 0x44, -1);
        Marshal.WriteInt32(record, 0x48, 1);
        Marshal.WriteByte(record, 0x61, 1);

        // Before any Open nothing is captured for the panel, so it describes as an empty string.
        Assert.Equal("", menu.Describe(panel));
        Native.Call(menu, "Open", panel, Row("Testmon", 23), (byte)0);
        Native.Call(menu, "Refresh", panel, record, (byte)0);
        string text = menu.Describe(panel);
        // Opening another unit on the same panel replaces the row and drops the earlier record's
        // resistances, so "Weak" must not carry over to Othermon.
        Native.Call(menu, "Open", panel, Row("Othermon", 30), (byte)0);
        string next = menu.Describe(panel);

        Assert.StartsWith("Testmon", text);
        // The leading spaces keep the level and stats from matching as digits inside longer
        // numbers such as 120 or 300.
        foreach (string value in new[] { " 23", " 40%", "120", "300", " 51", " 52", " 53", " 54", " 55", "Virus, Unknown", "Vaccine, Weak" })
            Assert.Contains(value, text);
        Assert.StartsWith("Othermon", next);
        Assert.DoesNotContain("Weak", next);
    }

    [Fact]
    public void FleeTriggerIsSuppressedOnlyWithTheSettingOn()
    {
        // Map h0301 (30301) published by two agreeing samples of the game data's map fields.
        nint mapData = Block(0x200);
        Marshal.WriteInt32(mapData, 0x1f0, 301);
        Marshal.WriteByte(mapData, 0x1f4, (byte)'h');
        nint gameData = Block(0x48);
        Marshal.WriteIntPtr(gameData, 0x40, mapData);
        nint slot = Block(8);
        Marshal.WriteIntPtr(slot, gameData);
        // Points CurrentMap's private singleton slot at the block, so Sample follows slot, then
        // game data + 0x40, then the map fields at 0x1f0 and 0x1f4.
        typeof(CurrentMap).GetField("_singletonSlot", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, (nuint)slot);
        CurrentMap.Sample();
        CurrentMap.Sample();
        Assert.Equal(30301, CurrentMap.Id);

        nint callback = Block(16);
        // The callback name is zero-terminated: 15 bytes for the 14 characters of OnTriggerEnter.
        Marshal.Copy(Encoding.ASCII.GetBytes("OnTriggerEnter\0"), 0, callback, 15);
        // One 96-byte argument whose value string (inline, length 8) sits 56 bytes in.
        nint element = Block(96);
        Marshal.Copy(Encoding.ASCII.GetBytes("evt_0008"), 0, element + 56, 8);
        // Length 8 at +16 and 15 at +24 from the string's start complete the string record the
        // detour reads.
        Marshal.WriteInt64(element, 56 + 16, 8);
        Marshal.WriteInt64(element, 56 + 24, 15);
        nint args = Block(16);
        // The argument list is a begin and end pointer pair spanning exactly one 96-byte element.
        Marshal.WriteIntPtr(args, 0, element);
        Marshal.WriteIntPtr(args, 8, element + 96);
        // The game's dispatcher, as the hook's original function: it counts its calls.
        int dispatched = 0;
        var handler = new BlackGatomonHandler();
        // Returning 7 tells a passed-through call apart from the detour's own answer of 1.
        Native.Function(handler, "_dispatchHook", new Func<nint, nint, nint, byte>((_, _, _) => { dispatched++; return 7; }));

        try
        {
            Logger.Settings.BlackGatomonFleeDisabled = true;
            // With the setting on, the detour answers 1 itself and the dispatcher is never called.
            Assert.Equal((byte)1, Native.Call(handler, "DispatchDetour", (nint)0, callback, args));
            Assert.Equal(0, dispatched);
            Logger.Settings.BlackGatomonFleeDisabled = false;
            // With it off, the dispatcher runs once and its 7 comes back unchanged.
            Assert.Equal((byte)7, Native.Call(handler, "DispatchDetour", (nint)0, callback, args));
            Assert.Equal(1, dispatched);
        }
        finally
        {
            // Restores the shared setting and clears the slot, then samples once more, so later
            // tests start from a cleared slot.
            Logger.Settings.BlackGatomonFleeDisabled = false;
            typeof(CurrentMap).GetField("_singletonSlot", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, (nuint)0);
            CurrentMap.Sample();
        }
    }
}
