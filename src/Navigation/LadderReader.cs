using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Navigation
{
    /// <summary>
    /// Enumerates ladder/lift parts from the systems stored inside CFieldContainer, deriving world location from the instance position fields.
    ///
    /// CFieldContainer+0x2250 is the ladder system, +0x1FE0 the lift system and +0x1DA0 the wall-along system.
    /// All share the same traversal: head sentinel at +0x70, node+0 next, node+0x10 part instance. The instance's world position
    /// lies at instance+0x640 (X), +0x644 (Y), +0x648 (Z).
    /// </summary>
    internal static class LadderReader
    {
        private const string Tag = "LadderReader";
        /// <summary>CFieldScene -> field-container offset.</summary>
        private const int FIELDSCENE_FIELDCONTAINER = 0xD18; // 3352
        /// <summary>CFieldContainer -> ladder-system offset.</summary>
        private const int FC_LADDER_SYSTEM = 0x2250; // 8784
        /// <summary>CFieldContainer -> lift-system offset (sibling of the ladder system with identical layout).</summary>
        private const int FC_LIFT_SYSTEM = 0x1FE0; // 8160
        /// <summary>CFieldContainer -> wall-along / edge-set system offset. Sibling of the ladder/lift systems; tolerated as empty if the offset is wrong.</summary>
        private const int FC_WALLALONG_SYSTEM = 0x1DA0; // 7584
        /// <summary>Head sentinel offset within the system object (first node pointer; node+0 is the next link).</summary>
        private const int SYSTEM_LIST_HEAD = 0x70; // 112
        /// <summary>Node -> next-node link.</summary>
        private const int NODE_NEXT = 0x00;
        /// <summary>Node -> part instance.</summary>
        private const int NODE_INSTANCE = 0x10; // 16
        /// <summary>Instance -> world X (Y at +4, Z at +8).</summary>
        private const int INSTANCE_POS_X = 0x640; // 1600
        /// <summary>Upper bound on nodes walked per system, against a corrupt link forming a long or cyclic chain.</summary>
        private const int MaxInstances = 256;

        /// <summary>One discovered part.</summary>
        internal readonly struct Loc
        {
            public readonly nint Instance;
            public readonly float X, Y, Z;
            public Loc(nint inst, float x, float y, float z)
            {
                Instance = inst; X = x; Y = y; Z = z;
            }
        }

        /// <summary>Enumerates every ladder part currently registered in the field container's ladder system.</summary>
        public static List<Loc> EnumerateLadders(nuint fieldSceneGlobal)
        {
            return Enumerate(fieldSceneGlobal, FC_LADDER_SYSTEM);
        }

        /// <summary>Enumerates every lift/elevator part currently registered in the field container's lift system.</summary>
        public static List<Loc> EnumerateLifts(nuint fieldSceneGlobal)
        {
            return Enumerate(fieldSceneGlobal, FC_LIFT_SYSTEM);
        }

        /// <summary>Enumerates every wall-along / edge-set instance. Same shape as the other systems; tolerated as empty if the offset is off.</summary>
        public static List<Loc> EnumerateWallAlong(nuint fieldSceneGlobal)
        {
            return Enumerate(fieldSceneGlobal, FC_WALLALONG_SYSTEM);
        }

        /// <summary>Resolves the system object for a given CFieldContainer offset, or IntPtr.Zero when the scene/container are not installed.</summary>
        private static unsafe nint GetSystem(nuint fieldSceneGlobal, int fcOffset)
        {
            // Fail closed early: a corrupt runtime global / container read faults on THIS worker thread; gate globals first so the walk never starts on a known-unsafe field.
            if (!FieldReady.IsReady) { return IntPtr.Zero; }
            if ((nint)fieldSceneGlobal == 0) { return IntPtr.Zero; }
            nint scene = *(nint*)fieldSceneGlobal; if (scene == IntPtr.Zero) { return IntPtr.Zero; }
            nint container = *(nint*)((byte*)scene + FIELDSCENE_FIELDCONTAINER); if (container == IntPtr.Zero) { return IntPtr.Zero; }
            return (nint)((byte*)container + fcOffset);
        }

        /// <summary>Walks one system's intrusive node list collecting each part instance with its world position.</summary>
        private static unsafe List<Loc> Enumerate(nuint fieldSceneGlobal, int fcOffset)
        {
            var result = new List<Loc>();
            try
            {
                nint system = GetSystem(fieldSceneGlobal, fcOffset);
                if (system == IntPtr.Zero) { return result; }
                // The system object is read up to its list head at +0x70 plus an 8-byte link, so
                // 0x80 bytes must be committed before anything is dereferenced.
                if (!IsReadable(system, 0x80)) { return result; }
                nint head = (nint)((byte*)system + SYSTEM_LIST_HEAD);
                nint cursor = SafeReadPtr(head);
                int guard = 0;
                // The head sentinel closes the circular list, so reaching it again ends the walk;
                // null ends it too, and the guard caps the walk at 256 nodes even if a link loops
                // back without passing the head.
                while (cursor != IntPtr.Zero && cursor != head && guard++ < MaxInstances)
                {
                    // 0x18 bytes covers the next link at +0 and the instance pointer at +0x10; an
                    // unreadable node stops the walk, because its next link cannot be trusted
                    // either.
                    if (!IsReadable(cursor, 0x18)) { break; }
                    nint inst = SafeReadPtr((nint)((byte*)cursor + NODE_INSTANCE));
                    // 0x640 + 0x0C spans the three floats at +0x640, +0x644 and +0x648.
                    if (inst != IntPtr.Zero && IsReadable(inst, INSTANCE_POS_X + 0x0C))
                    {
                        float x = *(float*)((byte*)inst + INSTANCE_POS_X);
                        float y = *(float*)((byte*)inst + INSTANCE_POS_X + 4);
                        float z = *(float*)((byte*)inst + INSTANCE_POS_X + 8);
                        // (0,0,0) is the pre-load / unset state. Filter NaN/Inf and all-zero explicitly.
                        if (!(x == 0f && y == 0f && z == 0f) && Plausible(x) && Plausible(y) && Plausible(z))
                        { result.Add(new Loc(inst, x, y, z)); }
                    }
                    // This read runs even when the instance was skipped, so a part still loading
                    // or off-range does not cut the walk short.
                    cursor = SafeReadPtr((nint)((byte*)cursor + NODE_NEXT));
                }
            }
            catch (Exception ex) { Logger.Log(Tag, $"Enumerate(+0x{fcOffset:X}) error: {ex.Message}"); }
            return result;
        }

        /// <summary>
        /// Rejects NaN and infinity, and caps magnitude at 100000 so that garbage from a stale
        /// instance is not reported as a location.
        /// </summary>
        private static bool Plausible(float f) { return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) < 100000f; }

        private static unsafe nint SafeReadPtr(nint p)
        {
            // Returns zero for unreadable memory, and zero also ends the list walk in the callers.
            try { return IsReadable(p, 8) ? *(nint*)p : IntPtr.Zero; } catch { return IntPtr.Zero; }
        }

        private static bool IsReadable(nint p, int size)
        {
            if (p == IntPtr.Zero) { return false; }
            try
            {
                SafeMemory.MEMORY_BASIC_INFORMATION mbi;
                uint len = (uint)Marshal.SizeOf<SafeMemory.MEMORY_BASIC_INFORMATION>();
                if (SafeMemory.VirtualQuery(p, out mbi, len) == UIntPtr.Zero) { return false; }
                // 0x1000 is MEM_COMMIT; reserved or free pages fault when read.
                if (mbi.State != 0x1000) { return false; }
                uint prot = mbi.Protect & 0xFF;
                // Accepts the read-capable base protections READONLY, READWRITE, EXECUTE_READ,
                // EXECUTE_READWRITE and EXECUTE_WRITECOPY. The low byte is masked so that modifier
                // bits such as PAGE_GUARD are not part of the test.
                bool readable = prot == 0x02 || prot == 0x04 || prot == 0x20 || prot == 0x40 || prot == 0x80;
                if (!readable) { return false; }
                ulong regionEnd = (ulong)mbi.BaseAddress + (ulong)mbi.RegionSize;
                // The whole span must end inside this one region, because the next region may not
                // be committed. For example, an 8-byte read at regionEnd - 4 is rejected.
                return (ulong)p + (ulong)(uint)size <= regionEnd;
            }
            catch { return false; }
        }
    }
}
