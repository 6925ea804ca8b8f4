/*
 * Reads native structures field by field, checking each address before dereferencing it and naming
 * every failure by a field path. While a ReadSession is open, readability comes from its scope;
 * otherwise each read checks memory directly. Every check returns false through Fail, so reads
 * chain with && and the first failure stops the chain and is logged once. Vector, Cursor, Jagged
 * and PooledCell compose these checks for common native container shapes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace EVROTEC.Accessibility.Core
{
    // Every offset, span, cursor, tree, and cell is explicitly bounded. A changed
    // executable or an unexpected memory view disables one capture, never the
    // mod.
    internal sealed class NativeMenuMemory
    {
        private string _owner;
        private bool _debugOnly;
        private readonly HashSet<string> _reported;
        /// <summary>
        /// Holds the scope installed by the innermost open ReadSession. It is null when none is
        /// open, which sends Readable to a direct memory check.
        /// </summary>
        private Navigation.NativeReadScope _reads;
        // Reset once at capture start.
        internal readonly Dictionary<nint, Dictionary<uint, List<nint>>> TextLayouts;

        public NativeMenuMemory(string owner, bool debugOnly = false)
        {
            _owner = owner;
            _debugOnly = debugOnly;
            _reported = new HashSet<string>(StringComparer.Ordinal);
            TextLayouts = new();
        }

        internal ReadSession BeginReadScope() => new(this);

        private bool Readable(nint pointer, int length) =>
            _reads?.Contains((nuint)pointer, length) ?? SafeMemory.IsReadable(pointer, length);

        internal string CString(nint pointer, int limit) => SafeMemory.ReadCString(pointer, limit, _reads);

        internal string StdString(nint pointer) => SafeMemory.ReadStdString(pointer, _reads);

        internal sealed class ReadSession : IDisposable
        {
            private readonly NativeMenuMemory _owner;
            private readonly Navigation.NativeReadScope _previous;
            /// <summary>
            /// Joins a scope already current in SafeMemory when there is one, so Queries then
            /// reports that shared scope's count.
            /// </summary>
            private readonly Navigation.NativeReadScope _scope = SafeMemory.CurrentReadScope ?? new();
            internal int Queries => _scope.Queries;

            internal ReadSession(NativeMenuMemory owner)
            {
                _owner = owner;
                _previous = owner._reads;
                owner._reads = _scope;
            }

            /// <summary>
            /// Restores the scope seen at construction, so nested sessions must be disposed in
            /// reverse order of creation.
            /// </summary>
            public void Dispose() => _owner._reads = _previous;
        }
        public void BeginCapture() => TextLayouts.Clear();
        public void ResetDiagnostics() => _reported.Clear();

        /// <summary>
        /// Logs a reason only the first time it is seen until ResetDiagnostics clears the set. It
        /// always returns false, so it can end a &amp;&amp; chain or serve as the right side of ||.
        /// </summary>
        public bool Fail(string reason)
        {
            if (_reported.Add(reason))
            {
                if (_debugOnly) Logger.Debug(_owner, "capture unavailable: " + reason);
                else Logger.Log(_owner, "capture unavailable: " + reason);
            }
            return false;
        }

        public unsafe bool Read<T>(nint p, int offset, out T value, string field) where T : unmanaged
        {
            value = default;
            if (p == IntPtr.Zero || offset < 0 || !Readable(p + offset, sizeof(T))) return Fail(field);
            value = *(T*)(p + offset);
            return true;
        }

        public bool Pointer(nint p, int offset, out nint value, string field) =>
            Read(p, offset, out value, field) && (value != IntPtr.Zero || Fail(field + ".null"));

        public bool Vector(nint p, int offset, int stride, int limit,
            out nint begin, out int count, string field)
        {
            count = 0;
            if (!Read(p, offset, out begin, field + ".begin") ||
                !Read(p, offset + 8, out nint end, field + ".end")) return false;
            // For example, begin 0x1000, end 0x1030 and stride 0x10 give a span of 0x30 and a
            // count of 3. An end below begin, a span that is not a multiple of stride, or more
            // than limit elements fails.
            long span = (long)end - begin;
            if (span < 0 || span % stride != 0 || span / stride > limit) return Fail(field + ".span");
            count = (int)(span / stride);
            // An empty vector succeeds even with a null begin. Otherwise the whole span must be
            // readable.
            return count == 0 || (begin != IntPtr.Zero && Readable(begin, (int)span)) || Fail(field + ".storage");
        }

        public bool Cursor(nint component, out int index, out int count,
            out nint payload, string field)
        {
            index = -1; count = 0; payload = IntPtr.Zero;
            if (!Pointer(component, 0x18, out var controller, field + ".controller") ||
                !Vector(controller, 0x8, 0x10, 8192, out var entries, out int entryCount, field + ".entries") ||
                !Read(controller, 0x20, out index, field + ".index") ||
                !Read(component, 0x6c, out count, field + ".count")) return false;
            // A zero count succeeds with payload left zero and index as read. Any other
            // out-of-range index, or a count larger than the entries vector, fails.
            if (count < 0 || count > entryCount || index < 0 || index >= count) return count == 0 || Fail(field + ".bounds");
            // Entries are 16 bytes with the payload in the second half, so index 2 reads
            // entries+0x28.
            return Read(entries, index * 0x10 + 8, out payload, field + ".payload");
        }

        public bool Jagged(nint jagged, int maxSections, out int section, out nint component, string field)
        {
            component = IntPtr.Zero;
            if (!Read(jagged, 0x20, out section, field + ".section") ||
                !Vector(jagged, 0x28, 8, maxSections, out var sections, out int count, field + ".sections")) return false;
            // The sections vector holds pointers: section 3 reads sections+24, and a null slot
            // fails.
            return (section >= 0 && section < count || Fail(field + ".sectionBounds")) &&
                Pointer(sections, section * 8, out component, field + ".component");
        }

        public bool State(nint menu, int offset, out int state)
        {
            state = -1;
            // Succeeds only when the current state equals the requested one stored at offset+4, so
            // a menu in mid-transition reports false.
            return Read(menu, offset, out state, "state.current") &&
                Read(menu, offset + 4, out int requested, "state.requested") && state == requested;
        }

        public bool PooledCell(nint pool, int id, int limit, out nint cell, string field)
        {
            cell = IntPtr.Zero;
            // Records hold an id at 0, a used flag at 4 and a cell pointer at 8. Any unreadable
            // record aborts the search.
            if (!Vector(pool, 8, 8, limit, out var entries, out int count, field + ".entries")) return false;
            for (int i = 0; i < count; i++)
            {
                if (!Pointer(entries, i * 8, out var record, field + ".record") ||
                    !Read(record, 0, out int recordId, field + ".id") ||
                    !Read(record, 4, out byte used, field + ".used")) return false;
                if (recordId == id && used != 0)
                {
                    // The scan continues past the first match, so a second used record with the
                    // same id fails as ambiguous instead of being ignored.
                    if (cell != IntPtr.Zero) return Fail(field + ".ambiguous");
                    if (!Pointer(record, 8, out cell, field + ".cell")) return false;
                }
            }
            return cell != IntPtr.Zero || Fail(field + ".missing");
        }
    }
}
