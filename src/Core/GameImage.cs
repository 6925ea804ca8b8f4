using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Static analysis plumbing for resolving game functions.  Reads the mapped
/// PE image directly (no external handles, no page guards) and provides the
/// small vocabulary that signature resolution needs: string xrefs,
/// field-load discovery and direct-call tracing.
/// </summary>
internal static class GameImage
{
    public static nuint Base { get; private set; }
    public static bool Initialized { get; private set; }

    private static Section[] _sections = Array.Empty<Section>();
    private static uint[] _rtBegin = Array.Empty<uint>();
    private static uint[] _rtEnd = Array.Empty<uint>();
    private static uint[] _rtUnwind = Array.Empty<uint>();
    private static ulong[] _ripIndex = Array.Empty<ulong>();

    private const int ExceptionDirectoryIndex = 3;
    private const byte UnwFlagChainInfo = 4;

    public static bool Initialize()
    {
        var module = Process.GetCurrentProcess().MainModule;
        if (module == null)
        {
            Logger.Log("GameImage", "FAILED: no main module");
            return false;
        }
        return InitializeAt((nuint)module.BaseAddress);
    }

    /// <summary>Initializes against an explicitly given module base.</summary>
    public static bool InitializeAt(nuint moduleBase)
    {
        // Repeat calls keep the first base; a later call with a different base is ignored.
        if (Initialized) return true;
        Base = moduleBase;

        var sw = Stopwatch.StartNew();
        // Index building depends on the section table filled in here, so headers must parse first.
        if (!ParseHeaders()) return false;
        BuildRipIndex();
        sw.Stop();

        Initialized = true;
        Logger.Log("GameImage", $"base=0x{Base:X16} sections={_sections.Length} " +
            $"pdata={_rtBegin.Length} ripTargets={_ripIndex.Length} ({sw.ElapsedMilliseconds}ms)");
        return true;
    }

    // ----- headers ---------------------------------------------------------

    private static unsafe bool ParseHeaders()
    {
        var p = (byte*)Base;

        int peOff = *(int*)(p + 0x3C);
        if (*(uint*)(p + peOff) != 0x00004550) // "PE\0\0"
        {
            Logger.Log("GameImage", "FAILED: bad PE signature");
            return false;
        }

        ushort sectionCount = *(ushort*)(p + peOff + 6);
        ushort optHeaderSize = *(ushort*)(p + peOff + 20);
        byte* opt = p + peOff + 24;
        if (*(ushort*)opt != 0x020B) // PE32+
        {
            Logger.Log("GameImage", "FAILED: not PE32+");
            return false;
        }

        // Data directories start at 0x70 in the PE32+ optional header, 8 bytes each (RVA, size).
        uint sehRva = *(uint*)(opt + 0x70 + ExceptionDirectoryIndex * 8);
        uint sehSize = *(uint*)(opt + 0x70 + ExceptionDirectoryIndex * 8 + 4);

        var sections = new Section[sectionCount];
        byte* sec = opt + optHeaderSize;
        for (int i = 0; i < sectionCount; i++)
        {
            byte* s = sec + i * 40;
            string name = Encoding.ASCII.GetString(s, 8).TrimEnd('\0');
            uint vsize = *(uint*)(s + 8);
            uint va = *(uint*)(s + 12);
            uint raw = *(uint*)(s + 16);
            uint ch = *(uint*)(s + 36);
            // Size takes the larger of virtual and raw size so a scan covers both; flag 0x20000000
            // is IMAGE_SCN_MEM_EXECUTE.
            sections[i] = new Section(name, va, Math.Max(vsize, raw), (ch & 0x20000000) != 0);
        }
        _sections = sections;

        // Each exception-directory entry is 12 bytes (begin, end, unwind RVA); fewer than 12 bytes
        // means no entry at all.
        if (sehRva == 0 || sehSize < 12)
        {
            Logger.Log("GameImage", "FAILED: no exception directory");
            return false;
        }
        int count = (int)(sehSize / 12);
        _rtBegin = new uint[count];
        _rtEnd = new uint[count];
        _rtUnwind = new uint[count];
        var pd = (uint*)((nuint)p + sehRva);
        for (int i = 0; i < count; i++)
        {
            _rtBegin[i] = pd[i * 3];
            _rtEnd[i] = pd[i * 3 + 1];
            _rtUnwind[i] = pd[i * 3 + 2];
        }
        return true;
    }

    private static unsafe void BuildRipIndex()
    {
        var entries = new List<ulong>(262144);
        var p = (byte*)Base;

        foreach (var s in _sections)
        {
            if (!s.Exec) continue;
            byte* code = p + s.Rva;
            // Reads every position with room for the full 7-byte instruction; sections shorter
            // than 7 bytes are skipped entirely.
            for (uint i = 0; i + 7 <= s.Size; i++)
            {
                byte op = code[i];
                if (op != 0x48 && op != 0x4C) continue;          // REX.W / REX.WR
                byte b1 = code[i + 1];
                if (b1 != 0x8D && b1 != 0x8B && b1 != 0x89) continue; // LEA/MOV
                // Only mod=00 r/m=101 means RIP-relative in 64-bit mode; the reg field is masked
                // out so any register qualifies.
                if ((code[i + 2] & 0xC7) != 0x05)                 // mod=00 r/m=101 disp32
                    continue;

                int disp = *(int*)(code + i + 3);
                // RIP-relative displacement counts from the end of the 7-byte instruction (REX,
                // opcode, ModRM, disp32); e.g. an instruction at 0x1000 with disp 0x20 addresses
                // 0x1027.
                long target = s.Rva + i + 7L + disp;
                if (target < 0 || target > 0xFFFFFFFFL) continue;
                // Key packs the target RVA in the high half and the instruction RVA in the low
                // half, so sorting groups every reference to one target together and
                // XrefInstructions can range-scan them.
                entries.Add(((ulong)(uint)target << 32) | (s.Rva + i));
            }
        }

        _ripIndex = entries.ToArray();
        Array.Sort(_ripIndex);
    }

    // ----- address conversion ---------------------------------------------

    public static nuint ToVa(uint rva) => Base + rva;

    public static bool TryToRva(nuint va, out uint rva)
    {
        if (va < Base) { rva = 0; return false; }
        ulong d = va - Base;
        if (d > uint.MaxValue) { rva = 0; return false; }
        rva = (uint)d;
        return true;
    }

    public static bool IsExecutable(uint rva)
    {
        foreach (var s in _sections)
            if (rva >= s.Rva && rva < s.Rva + s.Size) return s.Exec;
        return false;
    }

    public static bool IsMappedData(uint rva)
    {
        foreach (var s in _sections)
            if (!s.Exec && rva >= s.Rva && rva + 8 <= s.Rva + s.Size) return true;
        return false;
    }

    /// <summary>Start RVA of the .pdata function chunk containing rva, or 0.</summary>
    public static unsafe uint FunctionStartRva(uint rva)
    {
        // Relies on .pdata begins being sorted ascending; the entry at or before rva is the
        // candidate, and rva past its end lies in a gap.
        int i = UpperBound(_rtBegin, rva) - 1;
        if (i < 0 || rva >= _rtEnd[i]) return 0;

        uint fn = _rtBegin[i];
        uint unwind = _rtUnwind[i];
        byte* p = (byte*)Base;

        // UNW_FLAG_CHAININFO chunks (MSVC cold/hot splits) carry the function
        // start as the embedded parent, not as their own begin.  Chains are
        // shallow; cap the walk anyway.
        for (int depth = 0; depth < 8; depth++)
        {
            if (unwind == 0) break;
            byte* info = p + unwind;
            byte flagsVersion = info[0];
            // The flags occupy the top five bits of the first byte, so shift off the three version
            // bits before testing the chain flag.
            if ((flagsVersion >> 3 & UnwFlagChainInfo) == 0) break;

            int codeSlots = info[2];
            // Skip the unwind header (4 bytes) and the unwind-code array, which is padded to an
            // even slot count; e.g. 3 slots round up to 4, so skip = 4 + 8 = 12. The chained
            // RUNTIME_FUNCTION follows, giving begin at +0 and unwind info at +8.
            int skip = 4 + 2 * ((codeSlots + 1) & ~1);
            fn = *(uint*)(info + skip);
            unwind = *(uint*)(info + skip + 8);
        }
        return fn;
    }

    public static nuint FunctionStart(nuint va)
    {
        if (!TryToRva(va, out uint rva)) return 0;
        uint s = FunctionStartRva(rva);
        return s == 0 ? 0 : ToVa(s);
    }

    /// <summary>Total bytes across every continuous chunk of a function.</summary>
    public static int FunctionSize(uint fnStartRva)
    {
        var chunks = ChunksOf(fnStartRva);
        if (chunks == null) return 0;
        int total = 0;
        foreach (int i in chunks) total += (int)(_rtEnd[i] - _rtBegin[i]);
        return total;
    }

    private static bool TryFunctionBounds(uint rva, out uint start, out uint end)
    {
        start = end = 0;
        int i = UpperBound(_rtBegin, rva) - 1;
        if (i < 0 || rva >= _rtEnd[i]) return false;
        start = _rtBegin[i];
        end = _rtEnd[i];
        return true;
    }

    /// <summary>
    /// First RIP-relative 64-bit memory load inside the function, skipping the
    /// standard /GS cookie prologue (mov rax,[security_cookie]; xor rax,rsp).
    /// Returns the VA of the loaded global, or 0 if none found.
    /// </summary>
    public static unsafe nuint FirstDataGlobalLoad(uint fnStartRva)
    {
        if (!TryFunctionBounds(fnStartRva, out uint start, out uint end)) return 0;
        var p = (byte*)Base;

        // Scans only the chunk containing fnStartRva, not chained chunks.
        for (uint i = start; i + 7 <= end; i++)
        {
            byte op = p[i];
            if (op != 0x48 && op != 0x4C) continue;
            if (p[i + 1] != 0x8B || (p[i + 2] & 0xC7) != 0x05) continue;

            int disp = *(int*)(p + i + 3);
            long target = i + 7L + disp;
            if (target < 0 || target > 0xFFFFFFFFL) continue;
            // Targets in code or outside any section are not data globals, so loads from them are
            // skipped.
            if (!IsMappedData((uint)target)) continue;

            // Skip the /GS cookie XOR that follows the prologue load.
            bool isMovRaxCookie = op == 0x48 && (p[i + 2] >> 3 & 7) == 0; // reg=rax
            // Checks the following bytes encode xor rax,rsp (48 33 C4) while staying inside the
            // chunk.
            bool nextIsXorRsp = i + 10 <= end
                && p[i + 7] == 0x48 && p[i + 8] == 0x33 && p[i + 9] == 0xC4;
            if (isMovRaxCookie && nextIsXorRsp) continue;

            return ToVa((uint)target);
        }
        return 0;
    }

    /// <summary>True if any four bytes of the function body, across all its
    /// chunks, equal the given value.</summary>
    public static unsafe bool FunctionContainsDword(uint fnStartRva, uint value)
    {
        var chunks = ChunksOf(fnStartRva);
        if (chunks == null) return false;
        var p = (byte*)Base;
        foreach (int c in chunks)
        {
            uint end = _rtEnd[c];
            // Byte-by-byte stride, so values straddling instruction boundaries also match.
            for (uint i = _rtBegin[c]; i + 4 <= end; i++)
                if (*(uint*)(p + i) == value) return true;
        }
        return false;
    }

    // ----- xrefs -----------------------------------------------------------

    private static int UpperBound(uint[] sorted, uint value)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (sorted[mid] <= value) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    public static List<uint> XrefInstructions(uint targetRva)
    {
        var result = new List<uint>();
        // Every key with this high half lies between targetRva<<32 and the same with all low bits
        // set.
        ulong key = (ulong)targetRva << 32;
        ulong end = key | 0xFFFFFFFFUL;
        int start = LowerBound(_ripIndex, key);
        for (int i = start; i < _ripIndex.Length && _ripIndex[i] <= end; i++)
            result.Add((uint)(_ripIndex[i] & 0xFFFFFFFFUL));
        return result;
    }

    /// <summary>Functions containing a RIP-relative reference to the given RVA
    /// (a string, a global, a vtable).  Returns de-duplicated function starts.</summary>
    public static List<uint> FunctionsReferencing(uint targetRva)
    {
        var fns = new List<uint>();
        foreach (uint inst in XrefInstructions(targetRva))
        {
            uint fn = FunctionStartRva(inst);
            // Several references may sit in one function; a function is listed once, in first-seen
            // order.
            if (fn != 0 && !fns.Contains(fn)) fns.Add(fn);
        }
        return fns;
    }

    private static int LowerBound(ulong[] sorted, ulong value)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (sorted[mid] < value) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    // ----- direct call graph ----------------------------------------------

    /// <summary>A call site inside a function: the address of the call
    /// instruction and the function it calls.</summary>
    public readonly record struct CallSite(uint Site, uint Target);

    /// <summary>Direct call sites inside a function, across all its chunks.
    /// <paramref name="includeLeafTargets"/> also returns calls that land on
    /// addresses outside any .pdata entry (leaf functions).</summary>
    public static unsafe List<CallSite> DirectCallSites(uint fnRva, bool includeLeafTargets = false)
    {
        var result = new List<CallSite>();
        var chunks = ChunksOf(fnRva);
        if (chunks == null) return result;
        var p = (byte*)Base;

        foreach (int idx in chunks)
        {
            uint end = _rtEnd[idx];
            for (uint i = _rtBegin[idx]; i + 5 <= end; i++)
            {
                if (p[i] != 0xE8) continue;                 // CALL rel32
                int rel = *(int*)(p + i + 1);
                long target = i + 5L + rel;
                if (target < 0 || target > 0xFFFFFFFFL) continue;
                uint t = (uint)target;
                if (!IsExecutable(t)) continue;             // not real code
                uint callee = FunctionStartRva(t);
                // Keeps calls that land exactly on a function start; calls into the middle of a
                // function are treated as false matches from data bytes.
                if (callee == t || (includeLeafTargets && callee == 0))
                    result.Add(new CallSite(i, t));
            }
        }
        result.Sort((x, y) => x.Site.CompareTo(y.Site));
        return result;
    }

    /// <summary>Unconditional JMP-rel32 targets inside a function that land on
    /// function starts.  Wrappers that tail into another function via a jump
    /// rather than a call are missed by the call-only walk.</summary>
    public static unsafe List<uint> TailJumpTargets(uint fnRva)
    {
        var result = new List<uint>();
        var chunks = ChunksOf(fnRva);
        if (chunks == null) return result;
        var p = (byte*)Base;

        foreach (int idx in chunks)
        {
            uint end = _rtEnd[idx];
            for (uint i = _rtBegin[idx]; i + 5 <= end; i++)
            {
                if (p[i] != 0xE9) continue;                 // JMP rel32
                int rel = *(int*)(p + i + 1);
                long target = i + 5L + rel;
                if (target < 0 || target > 0xFFFFFFFFL) continue;
                uint t = (uint)target;
                // Jumps back to the function's own start are loops, not tail calls.
                if (t == fnRva) continue;                   // self-loop
                if (!IsExecutable(t)) continue;
                if (FunctionStartRva(t) != t) continue;
                if (!result.Contains(t)) result.Add(t);
            }
        }
        return result;
    }

    /// <summary>De-duplicated direct-call targets, for graph output.</summary>
    public static List<uint> DirectCallTargets(uint fnRva)
    {
        var result = new List<uint>();
        foreach (var cs in DirectCallSites(fnRva))
            if (!result.Contains(cs.Target)) result.Add(cs.Target);
        return result;
    }

    /// <summary>Sorted starts of the functions that the given function's body
    /// references RIP-relatively (LEA/MOV against a function-start address),
    /// such as callbacks it passes on or stores.</summary>
    public static List<uint> ReferencedFunctions(uint fnRva)
    {
        var result = new HashSet<uint>();
        // Walks the whole index, so the cost grows with the image, not the function.
        foreach (ulong key in _ripIndex)
        {
            uint fn = (uint)(key >> 32);
            if (!IsExecutable(fn) || FunctionStartRva(fn) != fn) continue;
            // The low half of each key is the instruction RVA, so this keeps references made from
            // inside fnRva.
            if (FunctionStartRva((uint)key) == fnRva) result.Add(fn);
        }
        return result.Order().ToList();
    }

    // ----- call-graph inversion (callee -> callers) -----------------------

    private static Dictionary<uint, List<int>>? _chunks;
    private static Dictionary<uint, List<uint>>? _callerIndex;

    /// <summary>function-start RVA -> indices of its .pdata chunks; chained
    /// chunks are filed under their parent function.</summary>
    private static Dictionary<uint, List<int>> BuildChunkIndex()
    {
        var sw = Stopwatch.StartNew();
        var chunks = new Dictionary<uint, List<int>>(_rtBegin.Length);
        for (int i = 0; i < _rtBegin.Length; i++)
        {
            // Chained chunks resolve to their parent here, so all pieces of a split function land
            // in one list.
            if (!IsExecutable(_rtBegin[i])) continue;
            uint fn = FunctionStartRva(_rtBegin[i]);
            if (fn == 0) continue;
            if (!chunks.TryGetValue(fn, out var list))
                chunks[fn] = list = new List<int>(1);
            list.Add(i);
        }
        Logger.Log("GameImage", $"chunk index: {chunks.Count} functions ({sw.ElapsedMilliseconds}ms)");
        return chunks;
    }

    /// <summary>The chunks making up the function containing the given RVA, or
    /// null if it is in no function.</summary>
    private static List<int>? ChunksOf(uint rva)
    {
        // Built on first use and kept; it reflects the image as parsed at that time.
        _chunks ??= BuildChunkIndex();
        if (_chunks.TryGetValue(rva, out var list)) return list;
        uint start = FunctionStartRva(rva);
        // An rva in no function, or a start with no indexed chunks, yields null.
        if (start == 0 || start == rva) return null;
        return _chunks.TryGetValue(start, out list) ? list : null;
    }

    /// <summary>Functions that directly call the given function start.</summary>
    public static List<uint> FunctionsCalling(uint targetRva)
    {
        _callerIndex ??= BuildCallerIndex();
        // An empty list is returned for unknown callees; stored lists are returned directly, so
        // callers share them.
        return _callerIndex.TryGetValue(targetRva, out var list) ? list : new List<uint>();
    }

    private static unsafe Dictionary<uint, List<uint>> BuildCallerIndex()
    {
        var sw = Stopwatch.StartNew();
        var index = new Dictionary<uint, List<uint>>();
        var p = (byte*)Base;

        for (int i = 0; i < _rtBegin.Length; i++)
        {
            uint begin = _rtBegin[i], end = _rtEnd[i];
            if (!IsExecutable(begin)) continue;
            uint caller = FunctionStartRva(begin);
            if (caller == 0) continue;
            for (uint site = begin; site + 5 <= end; site++)
            {
                if (p[site] != 0xE8) continue;                 // CALL rel32
                int rel = *(int*)(p + site + 1);
                long target = site + 5L + rel;
                if (target < 0 || target > 0xFFFFFFFFL) continue;
                uint t = (uint)target;
                if (!IsExecutable(t) || FunctionStartRva(t) != t) continue;
                if (!index.TryGetValue(t, out var list)) index[t] = list = new List<uint>();
                // Multiple call sites from one caller record the caller once.
                if (!list.Contains(caller)) list.Add(caller);
            }
        }

        Logger.Log("GameImage", $"caller index: {index.Count} callees ({sw.ElapsedMilliseconds}ms)");
        return index;
    }

    // ----- string & value scans --------------------------------------------

    private static readonly Dictionary<string, uint[]> _stringCache = new(StringComparer.Ordinal);

    public static unsafe uint[] FindStringRvas(string text)
    {
        // Results are cached per exact text and reused for every later call.
        if (_stringCache.TryGetValue(text, out var cached)) return cached;

        var needle = Encoding.ASCII.GetBytes(text);
        var hits = new List<uint>();
        var p = (byte*)Base;

        foreach (var s in _sections)
        {
            if (s.Exec || s.Size < needle.Length + 1) continue;
            byte* data = p + s.Rva;
            // Leaves a byte past the needle for the NUL terminator check.
            uint limit = s.Size - (uint)needle.Length - 1;
            for (uint i = 0; i <= limit; i++)
            {
                if (data[i] != needle[0]) continue;
                if (data[i + needle.Length] != 0) continue;       // must be NUL-terminated
                // A hit must be preceded by a NUL or the section start, so matches in the middle
                // of a longer string are dropped.
                if (i > 0 && data[i - 1] != 0) continue;          // must be string start
                bool match = true;
                for (int k = 1; k < needle.Length; k++)
                    if (data[i + k] != needle[k]) { match = false; break; }
                if (match) hits.Add(s.Rva + i);
            }
        }

        var result = hits.ToArray();
        _stringCache[text] = result;
        return result;
    }

    private static readonly Dictionary<string, uint[]> _stringSuffixCache = new(StringComparer.Ordinal);

    /// <summary>
    /// RVAs of NUL-terminated strings that END with the given text, in either
    /// ASCII or UTF-16LE.
    /// </summary>
    public static unsafe uint[] FindStringRvasEndingWith(string suffix)
    {
        if (_stringSuffixCache.TryGetValue(suffix, out var cached)) return cached;

        var hits = new List<uint>();
        var p = (byte*)Base;

        for (int encoding = 1; encoding <= 2; encoding++) // 1 = ASCII, 2 = UTF-16LE
        {
            byte[] needle = (encoding == 1 ? Encoding.ASCII : Encoding.Unicode).GetBytes(suffix);

            foreach (var s in _sections)
            {
                // The terminator width equals the code-unit size: one byte for ASCII, two for
                // UTF-16LE.
                if (s.Exec || s.Size < needle.Length + encoding) continue;
                byte* data = p + s.Rva;
                uint limit = s.Size - (uint)(needle.Length + encoding);

                // Keep the character stride: UTF-16 strings sit at even
                // offsets and a misaligned overlapping hit yields a phantom.
                for (uint i = 0; i <= limit; i += (uint)encoding)
                {
                    if (data[i] != needle[0]) continue;
                    if (data[i + needle.Length] != 0) continue;     // NUL terminator
                    if (encoding == 2 && data[i + needle.Length + 1] != 0) continue; // UTF-16 high byte

                    bool match = true;
                    for (int k = 1; k < needle.Length; k++)
                        if (data[i + k] != needle[k]) { match = false; break; }
                    if (!match) continue;

                    // Walk back to the string start: the previous code unit
                    // is the terminator of the string before it (00, or 00 00).
                    uint start = i;
                    // Backward walk is capped at 260 code units so a run of non-zero data cannot
                    // scan far.
                    while (start >= encoding && i - start < 260 * encoding)
                    {
                        if (data[start - encoding] != 0) { start -= (uint)encoding; continue; }
                        if (encoding == 2 && data[start - 1] != 0) { start -= (uint)encoding; continue; }
                        break;
                    }

                    // Accept only when the walk stopped at a terminator or the
                    // section start, not at the length cap.
                    bool atStringStart = start < encoding || data[start - encoding] == 0
                        && (encoding != 2 || data[start - 1] == 0);
                    if (!atStringStart) continue;

                    uint rva = s.Rva + start;
                    if (!hits.Contains(rva)) hits.Add(rva);
                }
            }
        }

        var result = hits.ToArray();
        _stringSuffixCache[suffix] = result;
        return result;
    }

    public static unsafe uint ReadU32(uint rva) => *(uint*)(Base + rva);

    public static unsafe ulong ReadU64(uint rva) => *(ulong*)(Base + rva);

    /// <summary>RVAs (4-byte aligned) of non-executable data whose u32 equals value.</summary>
    public static unsafe List<uint> FindU32(uint value)
    {
        var result = new List<uint>();
        var p = (byte*)Base;
        foreach (var s in _sections)
        {
            if (s.Exec || s.Size < 4) continue;
            // Rounds the section start up to a multiple of 4; e.g. RVA 0x1001 begins at 0x1004.
            for (uint i = (s.Rva + 3) & ~3u; i + 4 <= s.Rva + s.Size; i += 4)
                if (*(uint*)(p + i) == value) result.Add(i);
        }
        return result;
    }

    /// <summary>8-byte aligned RVAs of non-executable data whose u64 equals value.</summary>
    public static unsafe List<uint> FindU64(ulong value)
    {
        var result = new List<uint>();
        var p = (byte*)Base;
        foreach (var s in _sections)
        {
            if (s.Exec || s.Size < 8) continue;
            // Rounds up to an 8-byte boundary the same way, e.g. 0x2003 becomes 0x2008.
            for (uint i = (s.Rva + 7) & ~7u; i + 8 <= s.Rva + s.Size; i += 8)
                if (*(ulong*)(p + i) == value) result.Add(i);
        }
        return result;
    }

    // ----- narrow unique-function queries ----------------------------------

    /// <summary>
    /// The function whose body references every one of the dword values,
    /// provided exactly one such function exists; 0 otherwise.  Chunked
    /// functions are charged to their starting address.
    /// </summary>
    public static unsafe uint FindUniqueFunctionWithDwords(uint[] values)
    {
        // Each value gets one bit in an int mask, which caps the list at 30; an empty list has no
        // answer.
        if (values.Length == 0 || values.Length > 30) return 0;
        // Mask with a bit set per value; e.g. three values give 0b111.
        int allBits = (1 << values.Length) - 1;

        var coverage = new Dictionary<uint, int>();
        var p = (byte*)Base;
        foreach (var s in _sections)
        {
            if (!s.Exec || s.Size < 4) continue;
            for (uint i = s.Rva; i <= s.Rva + s.Size - 4; i++)
            {
                uint v = *(uint*)(p + i);
                int bit = -1;
                // Duplicate values share the first matching bit, so a later duplicate's bit never
                // gets set and no function can match.
                for (int k = 0; k < values.Length; k++)
                    if (v == values[k]) { bit = k; break; }
                if (bit < 0) continue;

                uint fn = FunctionStartRva(i);
                if (fn == 0) continue;
                coverage.TryGetValue(fn, out int mask);
                coverage[fn] = mask | (1 << bit);
            }
        }

        uint found = 0;
        int count = 0;
        foreach (var kv in coverage)
        {
            if (kv.Value != allBits) continue;
            found = kv.Key;
            // A second fully covering function makes the answer ambiguous.
            if (++count > 1) return 0;   // ambiguous
        }
        return count == 1 ? found : 0;
    }

    // ----- types -----------------------------------------------------------

    private readonly record struct Section(string Name, uint Rva, uint Size, bool Exec);
}
