/*
 * Finds one spot in a game function where a caption is chosen from a six-entry pointer table by
 * index, and builds replacement assembly for it. Resolve locates the stock key strings, finds
 * tables pointing at them, follows references into the given function and checks the exact
 * instruction bytes. Every failure logs a reason and returns null.
 */
using System.Runtime.InteropServices;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

internal static class NativeMusicHeading
{
    internal const string CaptionKey = "10038";
    /// <summary>
    /// Unmanaged UTF-8 copy of the key, giving a fixed native address that generated code can hold
    /// as an immediate.
    /// </summary>
    internal static readonly nint KeyPointer = Marshal.StringToCoTaskMemUTF8(CaptionKey);

    /// <summary>
    /// Address is the start of the 28 matched bytes, Table the pointer table, Reject the target of
    /// the original bounds-check branch.
    /// </summary>
    internal sealed record Site(nuint Address, nuint Table, nuint Reject, int Length);

    private static readonly string[] StockKeys =
    [
        "ui_bgm_0010",
        "ui_bgm_0020",
        "ui_bgm_0021",
        "ui_bgm_0030",
        "ui_bgm_0040",
        "ui_bgm_0050",
    ];

    internal static unsafe Site? Resolve(nuint builder)
    {
        if (!GameImage.TryToRva(builder, out var start))
            return null;
        // One array per stock key holding every place that string occurs; any key with no match
        // aborts.
        var keys = StockKeys.Select(GameImage.FindStringRvas).ToArray();
        if (keys.Any(static matches => matches.Length == 0))
            return Fail("heading.captionKeys");

        var sites = new List<Site>();
        // Candidate tables are the places where a pointer to an occurrence of the first key is
        // stored.
        foreach (var table in keys[0].SelectMany(key => GameImage.FindU64(GameImage.ToVa(key))).Distinct())
        {
            if (!SafeMemory.IsReadable((nint)GameImage.ToVa(table), 48))
                continue;
            // Slot i of the table must point to an occurrence of stock key i, for all six slots.
            if (!Enumerable.Range(0, 6).All(index => keys[index].Any(key => GameImage.ReadU64(table + (uint)(index * 8)) == GameImage.ToVa(key))))
                continue;
            foreach (var store in GameImage.XrefInstructions(table))
            {
                // The reference is the lea at offset 17, so the pattern starts 17 bytes earlier
                // and must stay inside the builder function.
                if (GameImage.FunctionStartRva(store) != start || store < start + 17)
                    continue;
                var address = GameImage.ToVa(store - 17);
                var pointer = (byte*)address;
                if (!new ReadOnlySpan<byte>(pointer, 13).SequenceEqual((byte[])[0x41, 0x8B, 0x96, 0x28, 0x01, 0x00, 0x00, 0x48, 0x83, 0xFA, 0x06, 0x0F, 0x83]))
                    continue;
                if (pointer[17] != 0x48 || pointer[18] != 0x8D || pointer[19] != 0x05
                    || !new ReadOnlySpan<byte>(pointer + 24, 4).SequenceEqual((byte[])[0x48, 0x8B, 0x14, 0xD0]))
                {
                    continue;
                }
                // Both displacements are RIP-relative: the lea's counts from its end at offset 24,
                // the jae's from its end at offset 17.
                var loaded = (nuint)((long)(address + 24) + *(int*)(pointer + 20));
                var reject = (nuint)((long)(address + 17) + *(int*)(pointer + 13));
                if (loaded != GameImage.ToVa(table) || !GameImage.TryToRva(reject, out var rejectRva)
                    || GameImage.FunctionStartRva(rejectRva) != start)
                {
                    continue;
                }
                sites.Add(new Site(address, loaded, reject, 28));
            }
        }
        // Finding no site, or more than one, disables the feature; the count goes into the reason.
        return sites.Count == 1 ? sites[0] : Fail("heading.uniqueSite." + sites.Count);
    }

    /// <summary>
    /// Index 7 loads the custom key, 0 to 5 read the stock table as before, and any other index
    /// jumps to the original reject target. Index 7 is tested first because the bounds check would
    /// send it to reject.
    /// </summary>
    internal static string[] Assembly(Site site, nuint key) =>
    [
        "use64",
        "mov edx, [r14 + 128h]",
        "cmp edx, 7",
        "je custom_caption",
        "cmp rdx, 6",
        "jb stock_caption",
        $"mov rax, 0x{site.Reject:X}",
        "jmp rax",
        "stock_caption:",
        $"mov rax, 0x{site.Table:X}",
        "mov rdx, [rax + rdx*8]",
        "jmp caption_ready",
        "custom_caption:",
        $"mov rdx, 0x{key:X}",
        "caption_ready:",
    ];

    private static Site? Fail(string reason)
    {
        Logger.Log("NativeMusic", reason + "; disabled");
        return null;
    }
}
