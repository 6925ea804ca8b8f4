using System;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Read-only view of a game vector of 16-byte entries: begin at +0x8, end at +0x10,
/// and an absolute int32 cursor at +0x20. TryRead validates the range, entry count and
/// cursor before returning a view, and returns false on any invalid read.
/// </summary>
internal readonly struct ListCursor
{
    private const int OFF_BEGIN = 0x08;
    private const int OFF_END = 0x10;
    private const int OFF_CURSOR = 0x20;
    private const int STRIDE = 16;
    private const int PAYLOAD = 8;
    private const int MaxEntries = 256;

    public nint Begin { get; }
    public int Cursor { get; }
    public int Total { get; }

    private ListCursor(nint begin, int cursor, int total)
    {
        Begin = begin;
        Cursor = cursor;
        Total = total;
    }

    public static bool TryRead(nint trans, out ListCursor result)
    {
        result = default;
        // Checks the header through the end of the int32 cursor (0x20 + 4 bytes) before any field
        // is read.
        if (!SafeMemory.IsReadable(trans, OFF_CURSOR + 4))
            return false;
        nint begin = Read(trans, OFF_BEGIN);
        long bytes = (long)Read(trans, OFF_END) - (long)begin;
        // Empty lists and lengths that are not a whole number of 16-byte entries are rejected,
        // e.g. 48 bytes gives 3 entries, 40 is rejected.
        if (bytes <= 0 || bytes % STRIDE != 0)
            return false;
        int total = (int)(bytes / STRIDE);
        if (total > MaxEntries)
            return false;
        int cursor = ReadInt(trans, OFF_CURSOR);
        // The unsigned compare rejects a negative cursor and one past the end in a single test.
        if ((uint)cursor >= (uint)total)
            return false;
        if (!SafeMemory.IsReadable(begin, total * STRIDE))
            return false;
        result = new ListCursor(begin, cursor, total);
        return true;
    }

    /// <summary>
    /// Each entry's payload is the pointer at entry + 8; index is not bounds-checked here.
    /// </summary>
    public nint PayloadAt(int index) => Read(Begin + index * STRIDE, PAYLOAD);

    public nint SelectedPayload() => PayloadAt(Cursor);

    private static unsafe nint Read(nint basePtr, int offset) => *(nint*)((byte*)basePtr + offset);

    private static unsafe int ReadInt(nint basePtr, int offset) => *(int*)((byte*)basePtr + offset);
}
