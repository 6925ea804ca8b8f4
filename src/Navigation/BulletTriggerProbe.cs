/*
 * Walks an in-process collision world, reached through a fixed chain of pointers, and returns the
 * trigger objects it holds as Trigger records with name, position and raw flag fields. Enumerate
 * gets the world from GetBtCollisionWorld, checks its header and object array, then passes each
 * heap pointer to TryRead. TryRead accepts only objects whose first eight bytes equal
 * TriggerVtable and whose back pointer leads to a wrapper matching WrapperVtable. Each pointer is
 * range-checked with IsHeap and each block is probed with IsReadable before it is dereferenced.
 * _loggedStaleWorld allows one stale-world message per failure stretch, and _dumped makes DumpOnce
 * log once until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Navigation;

internal static class BulletTriggerProbe
{
    private const string Tag = "BulletProbe";

    private const long TriggerVtable = 0x1418CBF98;
    private const long WrapperVtable = 0x1418CB350;

    private const int WorldM_Size_Offset = 0x10;
    private const int WorldM_Data_Offset = 0x18;
    private const int ObjPositionOffset  = 0x40;
    private const int ObjFlagsOffset     = 0xD4;
    private const int ObjBackPointerOffset = 0x108;
    private const int WrapperNamePtrOffset = 0x18;

    /// <summary>
    /// IsHeap accepts addresses in [HeapMin, HeapMax), and Enumerate continues only when the
    /// world's vtable pointer falls in [CodeMin, CodeMax).
    /// </summary>
    private const ulong HeapMin = 0x10000UL;
    private const ulong HeapMax = 0x00007FFFFFFEFFFFUL;
    private const ulong CodeMin = 0x0000000140000000UL;
    private const ulong CodeMax = 0x000000014C000000UL;

    private static bool _loggedStaleWorld;

    /// <summary>
    /// The trailing integer fields are raw values copied from the object and its wrapper and are
    /// kept as they are for logging.
    /// </summary>
    internal readonly record struct Trigger(
        string Name,
        float X, float Y, float Z,
        int CollisionFlags,
        int InnerFlagE8,
        long Wrapper10,
        long Wrapper20,
        long Wrapper28);

    public static unsafe List<Trigger> Enumerate()
    {
        var result = new List<Trigger>();
        // Every early exit returns an empty list, never null, so callers can always iterate the
        // result.
        if (!FieldReady.IsReady) return result;

        var bt = GetBtCollisionWorld();
        if (bt == IntPtr.Zero) return result;
        // Thirty-two bytes covers the header fields read below: the vtable at 0, the count at 0x10
        // and the eight-byte data pointer ending at 0x20.
        if (!IsReadable(bt, 32))
        {
            // Log once per unreadable stretch, then stay quiet.
            if (!_loggedStaleWorld)
            {
                _loggedStaleWorld = true;
                Logger.Log(Tag, $"Enumerate: world header at 0x{(long)bt:X16} not readable — skipping (field mid-load or freed)");
            }
            return result;
        }

        try
        {
            long worldVtbl = *(long*)bt;
            var worldVtblU = unchecked((ulong)worldVtbl);
            if (worldVtblU < CodeMin || worldVtblU >= CodeMax)
            {
                // Vtable pointer is outside the code range — skip and re-try later.
                if (!_loggedStaleWorld)
                {
                    _loggedStaleWorld = true;
                    Logger.Log(Tag, $"Enumerate: world vtable 0x{worldVtbl:X16} outside code range — skipping");
                }
                return result;
            }
            // The flag is cleared after a good header, so the next failure is logged again.
            _loggedStaleWorld = false;  // recovered; will log on next failure

            int count = *(int*)((byte*)bt + WorldM_Size_Offset);
            nint arr  = *(nint*)((byte*)bt + WorldM_Data_Offset);
            // Capping count at 65536 keeps count * 8 within int range (at most 524288) and stops a
            // garbage size from driving a huge loop.
            if (count <= 0 || count > 65536) return result;
            if (arr == IntPtr.Zero || !IsHeap(arr)) return result;
            // Entries are eight-byte pointers, so for example a count of 100 needs 800 readable
            // bytes starting at arr.
            if (!IsReadable(arr, count * 8)) return result;

            for (int i = 0; i < count; i++)
            {
                var rawObj = *(nint*)((byte*)arr + i * 8);
                if (rawObj == IntPtr.Zero || !IsHeap(rawObj)) continue;
                // Entries that fail any check are skipped silently, so the result can hold fewer
                // items than count.
                if (TryRead(rawObj, out var t)) result.Add(t);
            }
        }
        catch (Exception ex)
        {
            // An exception ends the scan, but the triggers collected so far are still returned.
            Logger.Log(Tag, "Enumerate exception: " + ex.Message);
        }
        return result;
    }

    private static unsafe bool TryRead(nint obj, out Trigger t)
    {
        t = default;
        // 0x110 covers the farthest field read here, the eight-byte back pointer at 0x108; all
        // object reads happen only after this check passes.
        if (!IsReadable(obj, ObjBackPointerOffset + 8)) return false;
        try
        {
            long v0 = *(long*)obj;
            if (v0 != TriggerVtable) return false;

            nint wrapper = *(nint*)((byte*)obj + ObjBackPointerOffset);
            if (wrapper == IntPtr.Zero || !IsHeap(wrapper)) return false;
            // Forty-eight bytes covers every wrapper read: the vtable at 0, the name pointer at
            // 0x18 and the last raw field at 0x28, which ends at 0x30.
            if (!IsReadable(wrapper, 48)) return false;
            long wrapperVtbl = *(long*)wrapper;
            if (wrapperVtbl != WrapperVtable) return false;

            nint namePtr = *(nint*)((byte*)wrapper + WrapperNamePtrOffset);
            // A missing or unreadable name leaves the trigger with an empty name instead of
            // rejecting it.
            string name = "";
            if (namePtr != IntPtr.Zero && IsHeap(namePtr) && IsReadable(namePtr, 32))
                name = ReadCString(namePtr, 32);

            float x = *(float*)((byte*)obj + ObjPositionOffset + 0);
            float y = *(float*)((byte*)obj + ObjPositionOffset + 4);
            float z = *(float*)((byte*)obj + ObjPositionOffset + 8);

            // NaN on any axis, or any magnitude beyond 5000, drops the object; for example, x =
            // 6000 fails here.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) return false;
            if (MathF.Abs(x) > 5000f || MathF.Abs(y) > 5000f || MathF.Abs(z) > 5000f) return false;

            int flags = *(int*)((byte*)obj + ObjFlagsOffset);
            int innerFlag = *(int*)((byte*)obj + 0xE8);
            long w10 = *(long*)((byte*)wrapper + 0x10);
            long w20 = *(long*)((byte*)wrapper + 0x20);
            long w28 = *(long*)((byte*)wrapper + 0x28);

            t = new Trigger(name, x, y, z, flags, innerFlag, w10, w20, w28);
            return true;
        }
        catch { return false; }
    }

    private static unsafe nint GetBtCollisionWorld()
    {
        try
        {
            // Four pointer hops start from a fixed absolute address, and each hop must be a
            // non-null heap address or the method returns IntPtr.Zero.
            nint world = *(nint*)unchecked((nint)0x141F7FD38);
            if (world == IntPtr.Zero || !IsHeap(world)) return IntPtr.Zero;
            nint collMgr = *(nint*)((byte*)world + 0xD18);
            if (collMgr == IntPtr.Zero || !IsHeap(collMgr)) return IntPtr.Zero;
            nint collMgr4 = *(nint*)((byte*)collMgr + 0x88);
            if (collMgr4 == IntPtr.Zero || !IsHeap(collMgr4)) return IntPtr.Zero;
            nint bt = *(nint*)((byte*)collMgr4 + 8);
            if (bt == IntPtr.Zero || !IsHeap(bt)) return IntPtr.Zero;
            return bt;
        }
        catch { return IntPtr.Zero; }
    }

    private static bool IsHeap(nint p)
    {
        ulong a = (ulong)p.ToInt64();
        return a >= HeapMin && a < HeapMax;
    }

    /// <summary>
    /// A page counts as readable if any one of these protection bits is set.
    /// </summary>
    private const uint PAGE_READABLE_MASK = 0x02 | 0x20 | 0x40 | 0x04;
    private const uint MEM_COMMIT = 0x00001000;

    private static bool IsReadable(nint p, int size)
    {
        if (p == IntPtr.Zero) return false;
        if (SafeMemory.VirtualQuery(p, out var info, (nuint)Marshal.SizeOf<SafeMemory.MEMORY_BASIC_INFORMATION>()) == UIntPtr.Zero) return false;
        if (info.State != MEM_COMMIT) return false;
        if ((info.Protect & PAGE_READABLE_MASK) == 0) return false;
        // The whole span [p, p+size) must fit inside the single region that VirtualQuery reports.
        // For example, with a region from 0x1000 to 0x2000, p = 0x1FF0 and size = 32 end at 0x2010
        // and fail, even if the next region is readable.
        long regionEnd = info.BaseAddress.ToInt64() + info.RegionSize.ToInt64();
        return p.ToInt64() + size <= regionEnd;
    }

    private static unsafe string ReadCString(nint addr, int maxLen)
    {
        var bytes = (byte*)addr;
        // Reading stops at the first zero byte or at maxLen, so a name with no terminator within
        // 32 bytes is cut to 32 characters.
        int len = 0;
        while (len < maxLen && bytes[len] != 0) len++;
        if (len == 0) return "";
        return System.Text.Encoding.ASCII.GetString(bytes, len);
    }

    private static bool _dumped;

    public static void DumpOnce()
    {
        if (!Logger.IsDebugEnabled) return;
        if (_dumped) return;
        // The flag is set before enumerating, so a call that finds nothing still counts as the
        // single dump.
        _dumped = true;
        var list = Enumerate();
        Logger.Log(Tag, $"DumpOnce: {list.Count} .phys trigger(s) in Bullet world");
        foreach (var t in list)
        {
            Logger.Log(Tag, $"  {t.Name,-24} ({t.X,8:F2},{t.Y,8:F2},{t.Z,8:F2}) flags=0x{t.CollisionFlags:X2} " +
                $"e8=0x{t.InnerFlagE8:X8} w10=0x{t.Wrapper10:X} w20=0x{t.Wrapper20:X} w28=0x{t.Wrapper28:X}");
        }
    }

    /// <summary>
    /// Only the dump flag is cleared, which lets DumpOnce log again; _loggedStaleWorld is left
    /// unchanged.
    /// </summary>
    public static void Reset() { _dumped = false; }
}
