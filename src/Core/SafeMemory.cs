using System;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Navigation;

namespace EVROTEC.Accessibility.Core
{
    /// <summary>
    /// Safe memory access utilities for game memory.
    /// </summary>
    static class SafeMemory
    {
        // Thread-local so native read snapshots stay scoped to the active game tick.
        [ThreadStatic]
        private static NativeReadScope _readScope;

        /// <summary>
        /// The native read scope that owns the current tick's UE objects, or null
        /// outside a tick. Push-time family checks read their object graph through
        /// this scope instead of unscoped memory access.
        /// </summary>
        internal static NativeReadScope CurrentReadScope => _readScope;

        /// <summary>
        /// Enters a native read-scope session for the current thread, nesting-safe:
        /// the innermost session's scope is installed until Dispose, after which the
        /// enclosing session's scope (or none) is restored. Wraps one game tick.
        /// </summary>
        internal static ReadSession BeginReadScope() => new ReadSession();

        internal sealed class ReadSession : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so this captures the
            /// enclosing session's scope (or null) before any new scope is installed. Dispose
            /// restores it.
            /// </summary>
            private readonly NativeReadScope _previous = _readScope;

            internal ReadSession()
            {
                // Reuse the enclosing session's scope when nested (parse-time reads
                // share frame data with their walk); open a fresh one otherwise.
                if (_readScope == null)
                    _readScope = new NativeReadScope();
            }

            /// <summary>
            /// Restores whatever was installed when this session was created. Sessions must be
            /// disposed in reverse order of creation, or an outer scope is restored too early or
            /// never.
            /// </summary>
            public void Dispose() => _readScope = _previous;
        }

        // MEMORY_BASIC_INFORMATION for the single kernel binding's out parameter.
        [StructLayout(LayoutKind.Sequential)]
        internal struct MEMORY_BASIC_INFORMATION
        {
            public nint BaseAddress;
            public nint AllocationBase;
            public uint AllocationProtect;
            public nint RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern nuint VirtualQuery(nint lpAddress,
            out MEMORY_BASIC_INFORMATION lpBuffer, nuint dwLength);

        // A region is readable when it is committed, not a guard page, and its
        // protect value carries any read bit (READONLY/READWRITE/EXECUTE_READ/EXECUTE_READWRITE).
        private const uint PAGE_READABLE_MASK = 0x02 | 0x04 | 0x20 | 0x40;
        private const uint MEM_COMMIT = 0x1000;
        private const uint PAGE_GUARD = 0x100;

        /// <summary>
        /// Returns true if [p, p+size) is committed, non-guard, readable memory.
        /// Single VirtualQuery, no page walk: we require the whole range to sit inside
        /// one region.
        /// </summary>
        public static bool IsReadable(nint p, int size)
        {
            // Inside an installed native read scope, answer from the scope's
            // snapshot instead of querying the OS.
            var scope = _readScope;
            // With a scope installed, the snapshot alone decides. The null-pointer and size checks
            // below do not run on this path.
            if (scope != null) return scope.Contains((nuint)p, size);

            if (p == nint.Zero || size <= 0)
                return false;

            // The length tells VirtualQuery how much of the struct it may fill. A zero return
            // means no information was written.
            if (VirtualQuery(p, out var mbi, (nuint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>()) == 0)
                return false; // query failed

            if (mbi.State != MEM_COMMIT)
                return false; // reserved / MEM_FREE

            if ((mbi.Protect & PAGE_GUARD) != 0)
                return false; // guard page

            // Only the low protect bits are tested. A page can pass this check even when other
            // modifier bits are set alongside a read bit.
            if ((mbi.Protect & PAGE_READABLE_MASK) == 0)
                return false; // no read bit (e.g. PAGE_NOACCESS)

            // The queried region may be larger than our query point; require the
            // whole [p, p+size) to fit inside it.
            long regionEnd = mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64();
            // The whole range must fit inside the region. With BaseAddress 0x1000, RegionSize
            // 0x2000 and p 0x2FF8, a size of 8 passes (end 0x3000) but a size of 9 does not.
            return p.ToInt64() + size <= regionEnd;
        }

        /// <summary>
        /// Checks that the pointer points to readable memory AND that the first
        /// sizeof(nint) bytes look like a valid vtable pointer (within
        /// [vtableLow, vtableHigh)).
        /// </summary>
        public static unsafe bool IsLiveObject(nint p, long vtableLow, long vtableHigh)
        {
            if (!IsReadable(p, sizeof(nint)))
                return false;
            // This reads 8 bytes as the vtable pointer. It assumes a 64-bit process, where
            // sizeof(nint) is also 8.
            long vtable = *(long*)p;
            return vtable >= vtableLow && vtable < vtableHigh;
        }

        // Overload retained for callers that don't have the exports cached.
        public static bool IsLiveObject(nint p)
            => IsLiveObject(p, 0x140000000L, 0x14C000000L);

        /// <summary>
        /// Reads an MSVC std::string from memory.
        /// MSVC x64: 0x00 buffer[16] (inline for SSO, heap pointer otherwise),
        ///           0x10 size (long), 0x18 capacity (long).
        /// </summary>
        public static unsafe string ReadStdString(nint str, NativeReadScope scope = null)
        {
            // 0x20 covers the whole 32-byte layout (buffer, size and capacity), so both length
            // fields can be read without further checks.
            if (!(scope?.Contains((nuint)str, 0x20) ?? IsReadable(str, 0x20)))
                return null;

            ulong size = (ulong)*(long*)((byte*)str + 0x10);
            ulong capacity = (ulong)*(long*)((byte*)str + 0x18);
            // Size and capacity come from unvalidated memory. Capping the size at 64 KiB keeps
            // random bytes from driving a huge allocation or read.
            if (size > capacity || size > 65536)
                return null; // implausible: junk read

            // This check must come before the buffer lookup, because a zero size would fail the
            // readability check below and become null.
            if (size == 0)
                return string.Empty; // empty host string, never null (null = read failure)

            // A capacity of 15 or less means the characters sit inline in the first 16 bytes.
            // Anything larger means those bytes hold a heap pointer.
            nint buffer = capacity > 15 ? *(nint*)str : str;
            if (buffer == nint.Zero || !(scope?.Contains((nuint)buffer, (int)size) ?? IsReadable(buffer, (int)size)))
                return null;
            return Marshal.PtrToStringUTF8(buffer, (int)size);
        }

        /// <summary>
        /// Reads an inline UTF-8 C string, never crossing beyond the page
        /// currently proven readable.
        /// </summary>
        public static unsafe string ReadCString(nint p, int maxLength, NativeReadScope scope = null)
        {
            if (p == nint.Zero || maxLength <= 0)
                return null;

            // The buffer is sized to the limit, so a string of exactly maxLength bytes with no
            // terminator inside the limit is rejected.
            var bytes = new byte[maxLength];
            for (int i = 0; i < maxLength; i++)
            {
                // Re-check readability only at the start and at each page boundary.
                if (i == 0 || ((p + i) & 0xFFF) == 0)
                {
                    if (!(scope?.Contains((nuint)p + (uint)i, 1) ?? IsReadable(p + i, 1)))
                        return null; // ran off the readable page without terminating
                }

                byte b = ((byte*)p)[i];
                if (b == 0)
                    return DecodeUtf8(bytes, i);

                bytes[i] = b;
            }

            // No terminator within the limit: unterminated read, reject.
            return null;
        }

        /// <summary>
        /// A zero count returns the empty string directly, so an immediately terminated string
        /// gives "" rather than null.
        /// </summary>
        private static string DecodeUtf8(byte[] bytes, int count)
            => count == 0 ? string.Empty : System.Text.Encoding.UTF8.GetString(bytes, 0, count);
    }
}
