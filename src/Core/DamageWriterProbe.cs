using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

// DIAGNOSTIC: arms a hardware write breakpoint (DR0) on a watched address in every
// thread of the process and logs the instruction addresses that write it.
internal static class DamageWriterProbe
{
    private const string TAG = "DamageWriterProbe";

    // ---- Win32 P/Invoke ---------------------------------------------------

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint AddVectoredExceptionHandler(uint first, nint handler);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint RemoveVectoredExceptionHandler(nint handler);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Thread32First(nint snapshot, ref THREADENTRY32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool Thread32Next(nint snapshot, ref THREADENTRY32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenThread(uint desiredAccess, bool inheritHandle, uint threadId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetCurrentProcessId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetThreadContext(nint hThread, nint lpContext);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetThreadContext(nint hThread, nint lpContext);

    // Toolhelp and thread access constants.
    private const uint TH32CS_SNAPTHREAD = 0x00000004;
    private const uint THREAD_GET_CONTEXT = 0x0008;
    private const uint THREAD_SET_CONTEXT = 0x0010;
    private const uint THREAD_SUSPEND_RESUME = 0x0002;

    // CONTEXT is 1232 bytes and 16-byte aligned on x64. We over-allocate and align
    // manually so the structure layout is always correct.
    private const int CONTEXT_SIZE = 1232;
    private const int CONTEXT_ALIGN = 16;

    // CONTEXT_AMD64 | CONTEXT_DEBUG_REGS.
    // We deliberately omit CONTEXT_FULL — we only modify debug registers, so the
    // general-purpose register file of the interrupted thread is never touched.
    private const uint CONTEXT_AMD64 = 0x00100000;
    /// <summary>
    /// CONTEXT_DEBUG_REGS already includes the CONTEXT_AMD64 bit, so OR-ing them gives the same
    /// flags.
    /// </summary>
    private const uint CONTEXT_DEBUG_REGS = 0x00100010;

    // Offset of ContextFlags within CONTEXT (immediately after the 48-byte P*Home fields).
    private const int OFF_CONTEXT_FLAGS = 48;
    // Offset of Dr0/Dr1/Dr2/Dr3 within CONTEXT.
    private const int OFF_DR0 = 72;   // CONTEXT_OFFSET_DR0
    private const int OFF_DR1 = 80;
    private const int OFF_DR2 = 88;
    private const int OFF_DR3 = 96;
    // Offset of Dr6 and Dr7 within CONTEXT.
    private const int OFF_DR6 = 104;  // CONTEXT_OFFSET_DR6
    private const int OFF_DR7 = 112;  // CONTEXT_OFFSET_DR7

    // ---- Exception record / VEH layout offsets ----------------------------

    // VEH contract: LPEXCEPTION_POINTERS passed as StdCall long(nint exceptionInfo).
    // Layout of LPEXCEPTION_POINTERS (x64):
    //   +00  LPEXCEPTION_RECORD  ExceptionRecord   (8 bytes)
    //   +08  LPCONTEXT           ContextRecord      (8 bytes)
    private const int EP_OFF_RECORD = 0;
    private const int EP_OFF_CONTEXT = 8;

    // Layout of EXCEPTION_RECORD (x64) ---------------------------------------
    //   +00  DWORD   ExceptionCode
    //   +04  DWORD   ExceptionFlags
    //   +08  PVOID   ExceptionRecord  (8 bytes, naturally aligned at +08)
    //   +16  PVOID   ExceptionAddress (8 bytes, naturally aligned at +16)
    //   +24  DWORD   NumberParameters
    //   ... UINT64   ExceptionInformation[15]
    private const int ER_OFF_CODE = 0;
    /// <summary>
    /// These CTX_ offsets are used inside the exception handler; the OFF_ ones serve the
    /// GetThreadContext buffers and share the same values.
    /// </summary>
    private const int CTX_OFF_EFLAGS = 68;
    private const int CTX_OFF_RIP = 248;

    // Layout of CONTEXT (x64) — only fields we access.
    // Dr0 at +72, Dr7 at +112, Dr6 at +104.
    // EFlags at +68, RIP at +248.
    private const int CTX_OFF_DR0 = 72;
    private const int CTX_OFF_DR7 = 112;
    private const int CTX_OFF_DR6 = 104;

    // ---- Exception codes --------------------------------------------------
    private const uint EXCEPTION_SINGLE_STEP = 0x80000004;

    // ---- VEH return sentinels ---------------------------------------------
    private const long EXCEPTION_CONTINUE_EXECUTION = -1L;
    private const long EXCEPTION_CONTINUE_SEARCH = 0L;

    // ---- Delegate types -------------------------------------------------

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate long VehDelegate(nint exceptionInfo);

    // ---- Thread toolhelp -------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    private struct THREADENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ThreadID;
        public uint th32OwnerProcessID;
        public int tpBasePri;
        public int tpDeltaPri;
        public uint dwFlags;
    }

    // ---- Static State ------------------------------------------------------

    // Retain delegate in a static root during the probe so native code
    // cannot call back into a collected delegate.
    private static VehDelegate? _vehKeepAlive;
    /// <summary>
    /// Only one probe may run at a time; _running, the handler handle and the watch address are
    /// guarded by _lock.
    /// </summary>
    private static nint _vehHandle = nint.Zero;
    private static nint _watchAddr = nint.Zero;

    // Distinct RIPs seen, so new writers stand out from repeated hits.
    private static readonly HashSet<long> _seenRips = new();
    private static readonly object _lock = new();
    private static int _hitCount = 0;
    private static bool _running = false;

    // Hits after which the handler disarms DR0 on the faulting thread.
    private const int MAX_HITS = 30;

    // ---- Public probes ----------------------------------------------------

    /// <summary>
    /// Arms a hardware write breakpoint (DR0) on the given address in every thread
    /// currently in the process and installs the exception handler that logs hits.
    /// </summary>
    public static void Start(nint hpAddr)
    {
        lock (_lock)
        {
            if (_running)
            {
                Logger.Log(TAG, "Already running — call Stop() first");
                return;
            }

            _watchAddr = hpAddr;
            _hitCount = 0;
            _seenRips.Clear();

            // Register the VEH handler.
            _vehKeepAlive = VehHandler;
            nint fnPtr = Marshal.GetFunctionPointerForDelegate(_vehKeepAlive);
            // first: 1 places this handler ahead of existing ones so it sees the single-step
            // before the game's or runtime's handlers.
            _vehHandle = AddVectoredExceptionHandler(first: 1, fnPtr);
            if (_vehHandle == nint.Zero)
            {
                Logger.Log(TAG, $"AddVectoredExceptionHandler failed: {Marshal.GetLastWin32Error()}");
                _vehKeepAlive = null;
                return;
            }

            int armed = 0, failed = 0;

            // Only threads alive at this moment get DR0 set; threads created later are not
            // watched.
            EnumerateThreads(tid =>
            {
                // The handle is opened with context rights only; the thread is not suspended while
                // its context is rewritten.
                nint hThread = OpenThread(
                    THREAD_GET_CONTEXT | THREAD_SET_CONTEXT,
                    inheritHandle: false,
                    tid);
                if (hThread == nint.Zero) { failed++; return; }

                try
                {
                    if (SetDr0Watch(hThread, hpAddr))
                        armed++;
                    else
                        failed++;
                }
                finally { CloseHandle(hThread); }
            });

            // The probe counts as running even if no thread was armed, so Stop still removes the
            // handler.
            _running = true;
            Logger.Log(TAG, $"Probe started: watchAddr=0x{hpAddr:X16} threads-armed={armed} failed={failed}");
        }
    }

    public static void Stop()
    {
        lock (_lock)
        {
            if (!_running) return;

            int disarmed = 0;
            // Debug registers are cleared before the handler is removed, so a write already in
            // flight still finds a handler to consume its single-step.
            EnumerateThreads(tid =>
            {
                nint hThread = OpenThread(
                    THREAD_GET_CONTEXT | THREAD_SET_CONTEXT,
                    inheritHandle: false,
                    tid);
                if (hThread == nint.Zero) return;

                try
                {
                    if (ClearDr0(hThread))
                        disarmed++;
                }
                finally
                {
                    CloseHandle(hThread);
                }
            });

            if (_vehHandle != nint.Zero)
            {
                RemoveVectoredExceptionHandler(_vehHandle);
                _vehHandle = nint.Zero;
            }
            // The delegate root is dropped only after the handler is unregistered, so native code
            // never calls a collected delegate.
            _vehKeepAlive = null;

            _running = false;
            Logger.Log(TAG, $"Probe stopped: hits={_hitCount} unique-rips={_seenRips.Count} disarmed={disarmed}");
        }
    }

    // ---- VEH handler -----------------------------------------------------

    /// <summary>
    /// VEH handler callback, called on every exception. Handles only single-step
    /// exceptions raised by DR0 and continues execution; all others are passed on.
    /// </summary>
    private static unsafe long VehHandler(nint exceptionInfo)
    {
        try
        {
            byte* ep = (byte*)exceptionInfo;
            nint record = *(nint*)ep;
            // The context pointer lives at offset 8, after the record pointer at offset 0.
            nint contextRec = *(nint*)(ep + EP_OFF_CONTEXT);
            if (record == nint.Zero || contextRec == nint.Zero) return EXCEPTION_CONTINUE_SEARCH;

            uint code = *(uint*)record;
            if (code != EXCEPTION_SINGLE_STEP) return EXCEPTION_CONTINUE_SEARCH;  // not single-step — not ours

            long dr6 = *(long*)((byte*)contextRec + CTX_OFF_DR6);
            const long DR0_Mask = 0x01;
            // Single-steps from other sources, such as a debugger or the trap flag, leave DR6 bit
            // 0 clear and are passed on.
            if ((dr6 & DR0_Mask) == 0) return EXCEPTION_CONTINUE_SEARCH;  // DR0 wasn't the one that fired

            *(long*)((byte*)contextRec + CTX_OFF_DR6) = dr6 & ~0x0fL;

            long rip = *(long*)((byte*)contextRec + CTX_OFF_RIP);
            // The RVA assumes the image is loaded at 0x140000000; with another base the printed
            // RVA is offset.
            long rva = rip - 0x140000000L;

            // The handler shares _lock with Start and Stop, so a hit on another thread waits while
            // the probe is being started or stopped.
            lock (_lock)
            {
                _hitCount++;
                bool isNew = _seenRips.Add(rip);
                Logger.Log(TAG, $"HIT #{_hitCount}{(isNew ? " NEW" : "")}: RIP=0x{rip:X16} RVA=0x{rva:X8}");

                // The cap only clears DR0 on the thread that hit; other armed threads keep
                // counting and logging past MAX_HITS.
                if (_hitCount >= MAX_HITS)
                {
                    // Disarm DR0 on this thread once the cap is reached.
                    *(long*)((byte*)contextRec + CTX_OFF_DR7) = 0;
                    *(long*)((byte*)contextRec + CTX_OFF_DR0) = 0;
                }
            }

            // Set RF in EFlags. RIP is not advanced: CONTINUE_EXECUTION resumes at RIP.
            uint eflags = *(uint*)((byte*)contextRec + CTX_OFF_EFLAGS);
            *(uint*)((byte*)contextRec + CTX_OFF_EFLAGS) = eflags | 0x10000u;

            return EXCEPTION_CONTINUE_EXECUTION;
        }
        catch
        {
            return EXCEPTION_CONTINUE_SEARCH; // never crash the game
        }
    }

    // ---- Thread enumeration for context manipulation --------------------

    private static unsafe bool SetDr0Watch(nint hThread, nint addr)
    {
        // The extra 16 bytes leave room to round the pointer up to a 16-byte boundary, which
        // GetThreadContext requires.
        nint raw = Marshal.AllocHGlobal(CONTEXT_SIZE + CONTEXT_ALIGN);
        try
        {
            // Align the base pointer to CONTEXT_ALIGN (16).
            byte* ctx = (byte*)0;
            {
                // For example a block at ...08 rounds to ...10; a block already aligned is left
                // where it is.
                long aligned = ((long)raw + (CONTEXT_ALIGN - 1)) / CONTEXT_ALIGN * CONTEXT_ALIGN;
                ctx = (byte*)aligned;
            }
            // The buffer is zeroed so registers not requested hold no stray data when the context
            // is written back.
            for (int i = 0; i < CONTEXT_SIZE; i++) ctx[i] = 0;

            // Request only the debug registers; GP registers are never touched.
            *(int*)(ctx + OFF_CONTEXT_FLAGS) = (int)(CONTEXT_AMD64 | CONTEXT_DEBUG_REGS);

            if (!GetThreadContext(hThread, (nint)ctx)) return false;

            *(long*)(ctx + OFF_DR0) = addr;
            *(long*)(ctx + OFF_DR7) = 0x00090001L; // L0 | write | 8-byte length
            *(long*)(ctx + OFF_DR6) = 0;
            *(int*)(ctx + OFF_CONTEXT_FLAGS) = (int)(CONTEXT_AMD64 | CONTEXT_DEBUG_REGS);
            return SetThreadContext(hThread, (nint)ctx);
        }
        finally
        {
            Marshal.FreeHGlobal(raw);
        }
    }

    private static unsafe bool ClearDr0(nint hThread)
    {
        nint raw = Marshal.AllocHGlobal(CONTEXT_SIZE + CONTEXT_ALIGN);
        try
        {
            byte* ctx = (byte*)0;
            {
                long aligned = ((long)raw + (CONTEXT_ALIGN - 1)) / CONTEXT_ALIGN * CONTEXT_ALIGN;
                ctx = (byte*)aligned;
            }
            for (int i = 0; i < CONTEXT_SIZE; i++) ctx[i] = 0;

            // Only the debug registers are requested and cleared.
            *(int*)(ctx + OFF_CONTEXT_FLAGS) = (int)(CONTEXT_AMD64 | CONTEXT_DEBUG_REGS);

            if (!GetThreadContext(hThread, (nint)ctx)) return false;

            *(long*)(ctx + OFF_DR0) = 0;
            *(long*)(ctx + OFF_DR7) = 0;
            *(long*)(ctx + OFF_DR6) = 0;
            *(int*)(ctx + OFF_CONTEXT_FLAGS) = (int)(CONTEXT_AMD64 | CONTEXT_DEBUG_REGS);
            return SetThreadContext(hThread, (nint)ctx);
        }
        finally
        {
            Marshal.FreeHGlobal(raw);
        }
    }

    // ---- Thread enumeration ----------------------------------------------

    /// <summary>Enumerate all threads belonging to the current process via Toolhelp32.</summary>
    /// <param name="visit">Action invoked for each thread ID.</param>
    private static void EnumerateThreads(Action<uint> visit)
    {
        nint snap = CreateToolhelp32Snapshot(TH32CS_SNAPTHREAD, 0);
        // CreateToolhelp32Snapshot reports failure as INVALID_HANDLE_VALUE (-1), and zero is
        // checked as well.
        if (snap == nint.Zero || snap == -1)
        {
            Logger.Log(TAG, $"CreateToolhelp32Snapshot failed: {Marshal.GetLastWin32Error()}");
            return;
        }

        try
        {
            uint pid = GetCurrentProcessId();
            var te = new THREADENTRY32 { dwSize = (uint)Marshal.SizeOf<THREADENTRY32>() };

            if (!Thread32First(snap, ref te)) return;

            do
            {
                // The thread snapshot covers every process, so entries are filtered to this
                // process's id.
                if (te.th32OwnerProcessID == pid)
                    visit(te.th32ThreadID);
                // dwSize is reset before each Thread32Next call because the API requires it set to
                // the structure size.
                te.dwSize = (uint)Marshal.SizeOf<THREADENTRY32>();
            }
            while (Thread32Next(snap, ref te));
        }
        finally
        {
            CloseHandle(snap);
        }
    }
}
