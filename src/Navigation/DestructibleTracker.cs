/*
 * Tracks destructible field objects in the game process by hooking two native position setters and
 * reading native memory at fixed offsets. The setter detours capture the field-subsystem pointer
 * the game passes in, count calls per type and record a position per type and index slot.
 * GetFieldSubsystemDirect can derive the same pointer from a scene global wired through
 * SetFieldSceneGlobal. Query methods walk the subsystem's per-type entry arrays and the entity
 * system's wrapper rows to read flags, ids and save-flag name pointers, and IsDestroyed lazily
 * resolves a native flag-id function and a singleton slot to test one bit in a flag table.
 * Initialize installs the hooks and Reset clears captured state on field leave.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Reloaded.Hooks.Definitions;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Navigation
{
    /// <summary>
    /// All state is static and shared between the hook detours and query callers; every native read
    /// sits in a try/catch and reports failure as false, zero or -1 instead of throwing.
    /// </summary>
    internal static class DestructibleTracker
    {
        private const string Tag = "Destruct";

        /// <summary>
        /// Offset in the field subsystem of a pointer to an array of per-type records, each 0x20
        /// bytes; a record holds the begin pointer of that type's entry array at +0x08 and the end
        /// pointer at +0x10.
        /// </summary>
        private const int FIELD_SUBSYS_INSTANCE_VEC_PTR = 0x268;
        private const int PER_TYPE_RECORD_STRIDE = 0x20;
        private const int PER_TYPE_RECORD_BEGIN = 0x08;
        private const int PER_TYPE_RECORD_END = 0x10;
        /// <summary>
        /// Size of one entry, so count = (end - begin) / 0x1A8; a span of 0x350 bytes gives 2
        /// entries.
        /// </summary>
        private const int ENTRY_STRIDE = 0x1A8;
        /// <summary>
        /// Entry offsets: ReadEntryFlag treats a nonzero byte at the two flag offsets as set, and
        /// IsSubsystemEntryActive treats a nonzero 32-bit value at +0x58 as destroyed.
        /// </summary>
        private const int ENTRY_CHECK_FLAG = 0xD0;
        private const int ENTRY_FIELD_ATTACK_FLAG = 0x118;
        private const int ENTRY_DESTROYED_COUNTER = 0x58;

        /// <summary>
        /// Layout used when kind is 2 or 3: the entity system holds begin/end pointers of an array
        /// of 8-byte wrapper pointers, each wrapper points to a row, and the row holds a data
        /// pointer at the row-data offset.
        /// </summary>
        private const int LOCATOR_SYSTEM_WRAPPER_ARRAY_BEGIN = 0x168;
        private const int LOCATOR_SYSTEM_WRAPPER_ARRAY_END = 0x170;
        private const int LOCATOR_WRAPPER_ROW_DATA_OFFSET = 0x10;
        private const int LOCATOR_ROW_SAVE_FLAG_NAME_OFFSET = 0x78;

        /// <summary>
        /// Same layout for every other kind, with different offsets for the array, the row data and
        /// the save-flag name.
        /// </summary>
        private const int ENTITY_SYSTEM_WRAPPER_ARRAY_BEGIN = 0x158;
        private const int ENTITY_SYSTEM_WRAPPER_ARRAY_END = 0x160;
        private const int WRAPPER_ROW_DATA_OFFSET = 0x08;
        private const int ROW_SAVE_FLAG_NAME_OFFSET = 0x110;

        private static bool IsLocatorKind(int kind) => kind == 2 || kind == 3;

        /// <summary>
        /// The hook target is found by scanning for this pattern and stepping back
        /// SIG_OVERWRITE_BODY_OFFSET bytes to the function entry.
        /// </summary>
        private const string SIG_OVERWRITE_BODY =
            "F3 0F 11 B0 1C 01 00 00 " +
            "F3 0F 11 80 20 01 00 00 " +
            "F3 0F 11 88 24 01 00 00";
        private const int SIG_OVERWRITE_BODY_OFFSET = 0x8A;

        private const string SIG_CHECKABLE_BODY =
            "F3 0F 11 B0 F0 00 00 00 " +
            "F3 0F 11 80 F4 00 00 00 " +
            "F3 0F 11 88 F8 00 00 00";
        private const int SIG_CHECKABLE_BODY_OFFSET = 0x8A;

        /// <summary>
        /// Set by either detour or by GetFieldSubsystemDirect and cleared by Reset; ReadEntryFlag
        /// and GetEntryCount read only this field and return their failure value while it is zero.
        /// </summary>
        private static nint _fieldSubsystem;

        public static bool HasFieldSubsystem => _fieldSubsystem != IntPtr.Zero;

        /// <summary>
        /// Address of a global slot that holds the field-scene pointer; zero until
        /// SetFieldSceneGlobal runs, which leaves GetFieldSubsystemDirect returning zero.
        /// </summary>
        private static nuint _fieldSceneGlobal;

        /// <summary>
        /// The container pointer is read at the primary offset and, if null there, at the fallback;
        /// the subsystem lies 0x3370 bytes inside the container rather than behind another pointer.
        /// </summary>
        private const int FIELDSCENE_FIELDCONTAINER_PRIMARY = 0xD18;
        private const int FIELDSCENE_FIELDCONTAINER_FALLBACK = 0xD08;
        private const int FIELDCONTAINER_SUBSYS_OFFSET = 0x3370;

        /// <summary>
        /// One-shot latch so the direct-path log line appears once per field; Reset re-arms it.
        /// </summary>
        private static bool _loggedDirectSubsysAvail;

        /// <summary>
        /// Derives the subsystem without waiting for a setter call: scene global → scene →
        /// container → container + 0x3370. As a side effect it stores the result in
        /// _fieldSubsystem, so readers without this fallback, such as ReadEntryFlag, also see it
        /// afterwards.
        /// </summary>
        public static unsafe nint GetFieldSubsystemDirect()
        {
            if ((nint)_fieldSceneGlobal == 0)
                return IntPtr.Zero;

            // Gate the deref: globals can be stale outside field.
            if (!FieldReady.IsReady)
                return IntPtr.Zero;

            try
            {
                nint fieldScene = *(nint*)_fieldSceneGlobal;
                if (fieldScene == IntPtr.Zero)
                    return IntPtr.Zero;

                nint container = *(nint*)(fieldScene + FIELDSCENE_FIELDCONTAINER_PRIMARY);
                int usedOffset = FIELDSCENE_FIELDCONTAINER_PRIMARY;
                if (container == IntPtr.Zero)
                {
                    container = *(nint*)(fieldScene + FIELDSCENE_FIELDCONTAINER_FALLBACK);
                    usedOffset = FIELDSCENE_FIELDCONTAINER_FALLBACK;
                }
                if (container == IntPtr.Zero)
                    return IntPtr.Zero;

                // Plain address arithmetic with no dereference, so a container at 0x1000 gives a
                // subsystem at 0x4370.
                nint subsys = container + FIELDCONTAINER_SUBSYS_OFFSET;
                if (_fieldSubsystem != subsys)
                    _fieldSubsystem = subsys;

                if (!_loggedDirectSubsysAvail)
                {
                    _loggedDirectSubsysAvail = true;
                    Logger.Log(Tag, $"Direct field_subsys path resolved via +0x{usedOffset:X3}: " +
                                     $"fieldScene=0x{(long)fieldScene:X16} container=0x{(long)container:X16} " +
                                     $"subsys=0x{(long)subsys:X16}");
                }

                return subsys;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Signature shared by both hooked setters, so one delegate type serves _hook and
        /// _checkableHook.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private unsafe delegate void OverwriteFieldAttackRangeDelegate(
            nint fieldSubsys, ushort type, ulong index,
            float x, float y, float z);

        private static IHook<OverwriteFieldAttackRangeDelegate>? _hook;
        private static IHook<OverwriteFieldAttackRangeDelegate>? _checkableHook;

        /// <summary>
        /// Checkable positions live in a flat 16 × 256 array indexed type * 256 + index; type 4,
        /// index 10 lands in slot 1034. Calls outside these bounds are still forwarded but not
        /// recorded.
        /// </summary>
        private const int MaxTypes = 16;
        private const int MaxIndexPerType = 256;
        private static readonly int[] _setterCallsByType = new int[MaxTypes];
        private static long _checkableCalls;
        private static readonly CapturedPosition[] _checkablePositions = new CapturedPosition[MaxTypes * MaxIndexPerType];

        /// <summary>
        /// HasValue tells a recorded position apart from an empty slot, whose default has HasValue
        /// false.
        /// </summary>
        public record struct CapturedPosition(float X, float Y, float Z, bool HasValue);

        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read to match the Interlocked.Increment in
        /// CheckableDetour.
        /// </summary>
        public static long CheckableCallCount => Interlocked.Read(ref _checkableCalls);

        public static CapturedPosition GetCheckablePosition(int type, int index)
        {
            // Casting to uint turns negative arguments into large values, so one comparison
            // rejects both negatives and too-large inputs and yields the default empty position.
            if ((uint)type >= MaxTypes || (uint)index >= MaxIndexPerType) return default;
            return _checkablePositions[type * MaxIndexPerType + index];
        }

        public static void SetFieldSceneGlobal(nuint fieldSceneGlobal)
        {
            _fieldSceneGlobal = fieldSceneGlobal;
            Logger.Log(Tag, $"fieldScene global wired: 0x{(long)fieldSceneGlobal:X16}");
        }

        /// <summary>
        /// Returns false and installs nothing when the main setter pattern is missing; the
        /// checkable setter is optional and its absence still returns true. Each hook is activated
        /// and then enabled.
        /// </summary>
        public static bool Initialize(IReloadedHooks hooks)
        {
            nuint bodyMatch = SigScanHelper.FindPattern("OverwriteFieldAttackRange_body", SIG_OVERWRITE_BODY);
            if (bodyMatch == 0)
            {
                Logger.Log(Tag, "FAILED: OverwriteFieldAttackRange body sig not found");
                return false;
            }

            // The hook target is the match address minus 0x8A.
            nuint entry = bodyMatch - SIG_OVERWRITE_BODY_OFFSET;
            Logger.Log(Tag, $"Setter entry: 0x{(long)entry:X16} (body match - 0x{SIG_OVERWRITE_BODY_OFFSET:X})");

            _hook = hooks.CreateHook<OverwriteFieldAttackRangeDelegate>(OverwriteDetour, (long)entry);
            _hook.Activate();
            _hook.Enable();
            Logger.Log(Tag, "Hook installed");

            nuint checkableMatch = SigScanHelper.FindPattern("OverwriteCheckableRange_body", SIG_CHECKABLE_BODY);
            if (checkableMatch != 0)
            {
                nuint checkableEntry = checkableMatch - SIG_CHECKABLE_BODY_OFFSET;
                Logger.Log(Tag, $"Checkable setter entry: 0x{(long)checkableEntry:X16}");
                _checkableHook = hooks.CreateHook<OverwriteFieldAttackRangeDelegate>(CheckableDetour, (long)checkableEntry);
                _checkableHook.Activate();
                _checkableHook.Enable();
                Logger.Log(Tag, "Checkable hook installed");
            }
            else
            {
                Logger.Log(Tag, "Checkable setter sig not found (non-fatal)");
            }

            return true;
        }

        /// <summary>
        /// Clears the captured subsystem, per-type call counts, recorded positions, the checkable
        /// call count and the log latch so the next field starts fresh. The scene global and the
        /// resolved flag accessors are kept.
        /// </summary>
        public static void Reset()
        {
            if (_fieldSubsystem != IntPtr.Zero)
            {
                Logger.Log(Tag, "Field subsystem cleared (field leave)");
                _fieldSubsystem = IntPtr.Zero;
            }
            Array.Clear(_setterCallsByType);
            Array.Clear(_checkablePositions);
            Interlocked.Exchange(ref _checkableCalls, 0);
            _loggedDirectSubsysAvail = false;
        }

        /// <summary>
        /// Adopts the passed subsystem whenever it differs from the cached one, logs the first call
        /// per type at Log level and later calls at Debug, then always calls the original with
        /// unchanged arguments.
        /// </summary>
        private static unsafe void OverwriteDetour(
            nint fieldSubsys, ushort type, ulong index,
            float x, float y, float z)
        {
            if (fieldSubsys != IntPtr.Zero)
            {
                if (_fieldSubsystem != fieldSubsys)
                {
                    _fieldSubsystem = fieldSubsys;
                    Logger.Log(Tag, $"Field subsystem captured: 0x{(long)fieldSubsys:X16}");
                }

                if (type < _setterCallsByType.Length)
                {
                    // Post-increment yields the old value, so only the call that finds the count
                    // at 0 takes the Log branch; types 16 and above are not counted.
                    if (_setterCallsByType[type]++ == 0)
                        Logger.Log(Tag, $"first setter call type={type} idx={(long)index} xyz=({x:F2},{y:F2},{z:F2})");
                    else
                        Logger.Debug(Tag, $"setter type={type} idx={(long)index} xyz=({x:F2},{y:F2},{z:F2})");
                }
            }

            _hook!.OriginalFunction(fieldSubsys, type, index, x, y, z);
        }

        /// <summary>
        /// Counts every call, adopts the passed subsystem only when none is cached yet, and
        /// overwrites the slot's position on each call while logging only the first for each slot.
        /// </summary>
        private static unsafe void CheckableDetour(
            nint fieldSubsys, ushort type, ulong index,
            float x, float y, float z)
        {
            Interlocked.Increment(ref _checkableCalls);
            if (fieldSubsys != IntPtr.Zero && _fieldSubsystem == IntPtr.Zero)
            {
                _fieldSubsystem = fieldSubsys;
                Logger.Log(Tag, $"Field subsystem captured via Checkable: 0x{(long)fieldSubsys:X16}");
            }
            // Both bounds are checked on the unsigned originals before the int cast, so the
            // computed slot stays within 0..4095.
            if (type < MaxTypes && index < MaxIndexPerType)
            {
                int slot = type * MaxIndexPerType + (int)index;
                bool firstSeen = !_checkablePositions[slot].HasValue;
                _checkablePositions[slot] = new CapturedPosition(x, y, z, true);
                if (firstSeen)
                    Logger.Log(Tag, $"[Checkable] type={type} idx={(long)index} xyz=({x:F2},{y:F2},{z:F2})");
            }
            _checkableHook!.OriginalFunction(fieldSubsys, type, index, x, y, z);
        }

        /// <summary>
        /// Both flag queries need a subsystem already cached; they do not try
        /// GetFieldSubsystemDirect.
        /// </summary>
        public static bool IsFieldAttackable(int entityType, int index)
            => ReadEntryFlag(entityType, index, ENTRY_FIELD_ATTACK_FLAG);

        public static bool IsCheckable(int entityType, int index)
            => ReadEntryFlag(entityType, index, ENTRY_CHECK_FLAG);

        /// <summary>
        /// Walks outer array → per-type record → entry array and returns the byte at flagOffset as
        /// a bool; a negative index, missing subsystem, null pointers, an empty or inverted span,
        /// or an index at or past the count all give false.
        /// </summary>
        private static unsafe bool ReadEntryFlag(int entityType, int index, int flagOffset)
        {
            if (index < 0)
                return false;

            nint fieldSubsys = _fieldSubsystem;
            if (fieldSubsys == IntPtr.Zero)
                return false;

            try
            {
                nint outerVec = *(nint*)(fieldSubsys + FIELD_SUBSYS_INSTANCE_VEC_PTR);
                if (outerVec == IntPtr.Zero)
                    return false;

                // The record for a type sits at type * 0x20, so type 9 reads the record at +0x120.
                byte* recordPtr = (byte*)outerVec + entityType * PER_TYPE_RECORD_STRIDE;

                nint innerVec = *(nint*)(recordPtr + PER_TYPE_RECORD_BEGIN);
                nint innerEnd = *(nint*)(recordPtr + PER_TYPE_RECORD_END);
                if (innerVec == IntPtr.Zero || innerEnd == IntPtr.Zero)
                    return false;

                long byteSpan = (long)innerEnd - (long)innerVec;
                if (byteSpan <= 0)
                    return false;
                // A span of 0x4F8 bytes gives 3 entries, so index 3 is rejected and index 2 reads
                // at innerVec + 0x350.
                int currentCount = (int)(byteSpan / ENTRY_STRIDE);
                if (index >= currentCount)
                {
                    return false;
                }

                byte* entryPtr = (byte*)(innerVec + index * ENTRY_STRIDE);
                return entryPtr[flagOffset] != 0;
            }
            catch (Exception ex)
            {
                Logger.Debug(Tag, $"ReadEntryFlag({entityType}, {index}, +0x{flagOffset:X3}) threw: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True when the row chain ends in a nonzero save-flag name pointer.
        /// </summary>
        public static bool HasSaveFlag(nint entitySystem, int idx, int kind)
            => GetSaveFlagPtr(entitySystem, idx, kind) != IntPtr.Zero;

        /// <summary>
        /// Follows begin/end → wrapper at idx * 8 → row pointer at wrapper+0 → data pointer at row
        /// + rowDataOff → first int. Every failure returns 0, which callers such as
        /// IsAliasedDestructible read as no id.
        /// </summary>
        public static unsafe int GetEntityCsvId(nint entitySystem, int idx, int kind)
        {
            if (entitySystem == IntPtr.Zero || idx < 0) return 0;
            bool isLocator = IsLocatorKind(kind);
            int arrayBeginOff = isLocator ? LOCATOR_SYSTEM_WRAPPER_ARRAY_BEGIN : ENTITY_SYSTEM_WRAPPER_ARRAY_BEGIN;
            int arrayEndOff   = isLocator ? LOCATOR_SYSTEM_WRAPPER_ARRAY_END   : ENTITY_SYSTEM_WRAPPER_ARRAY_END;
            int rowDataOff    = isLocator ? LOCATOR_WRAPPER_ROW_DATA_OFFSET    : WRAPPER_ROW_DATA_OFFSET;
            try
            {
                nint beginPtr = *(nint*)((byte*)entitySystem + arrayBeginOff);
                nint endPtr   = *(nint*)((byte*)entitySystem + arrayEndOff);
                if (beginPtr == IntPtr.Zero || endPtr == IntPtr.Zero) return 0;
                long span = (long)endPtr - (long)beginPtr;
                // Elements are 8-byte pointers, so a span of 0x40 bytes holds 8 wrappers.
                long count = span / 8;
                if (idx >= count) return 0;

                nint wrapperPtr = *(nint*)((byte*)beginPtr + idx * 8);
                if (wrapperPtr == IntPtr.Zero) return 0;
                // Wrapper+0 = pointer to row struct. The row's data block starts with the entity id.
                nint rowPtr = *(nint*)wrapperPtr;
                if (rowPtr == IntPtr.Zero) return 0;
                nint dataPtr = *(nint*)((byte*)rowPtr + rowDataOff);
                if (dataPtr == IntPtr.Zero) return 0;
                return *(int*)dataPtr;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Order of tests: a nonzero id listed by FieldObjectAliasTable is required; then a save
        /// flag, if present, decides by the destroyed bit; otherwise an existing subsystem entry
        /// decides by its active state; with neither, the object counts as live.
        /// </summary>
        public static bool IsAliasedDestructible(nint entitySystem, int idx, int kind)
        {
            int csvId = GetEntityCsvId(entitySystem, idx, kind);
            if (csvId == 0) return false;
            if (!FieldObjectAliasTable.IsFieldAttackable(csvId)) return false;

            // Kinds 0 and 1 map to subsystem type 4, all other kinds to type 9.
            int subsystemType = kind == 0 ||
                                kind == 1 ? 4 : 9;
            if (HasSaveFlag(entitySystem, idx, kind))
                return !IsDestroyed(entitySystem, idx, kind);
            if (HasSubsystemEntry(subsystemType, idx))
                return IsSubsystemEntryActive(subsystemType, idx);
            return true;
        }

        /// <summary>
        /// Falls back to GetFieldSubsystemDirect when nothing is cached; an entry is active only
        /// when its first pointer is nonzero and its counter at +0x58 is zero.
        /// </summary>
        public static unsafe bool IsSubsystemEntryActive(int entityType, int idx)
        {
            if (idx < 0) return false;
            nint fieldSubsys = _fieldSubsystem;
            if (fieldSubsys == IntPtr.Zero)
                fieldSubsys = GetFieldSubsystemDirect();
            if (fieldSubsys == IntPtr.Zero) return false;
            try
            {
                nint outerVec = *(nint*)(fieldSubsys + FIELD_SUBSYS_INSTANCE_VEC_PTR);
                if (outerVec == IntPtr.Zero) return false;
                byte* recordPtr = (byte*)outerVec + entityType * PER_TYPE_RECORD_STRIDE;
                nint innerVec = *(nint*)(recordPtr + PER_TYPE_RECORD_BEGIN);
                nint innerEnd = *(nint*)(recordPtr + PER_TYPE_RECORD_END);
                if (innerVec == IntPtr.Zero || innerEnd == IntPtr.Zero) return false;
                long count = ((long)innerEnd - (long)innerVec) / ENTRY_STRIDE;
                if (idx >= count) return false;
                byte* entryPtr = (byte*)(innerVec + (nint)(idx * ENTRY_STRIDE));
                nint activeComponent = *(nint*)entryPtr;
                if (activeComponent == IntPtr.Zero) return false;
                uint destructCounter = *(uint*)(entryPtr + ENTRY_DESTROYED_COUNTER);
                if (destructCounter != 0) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same walk as IsSubsystemEntryActive but tests only the entry's first pointer, ignoring
        /// the counter.
        /// </summary>
        public static unsafe bool HasSubsystemEntry(int entityType, int idx)
        {
            if (idx < 0) return false;
            nint fieldSubsys = _fieldSubsystem;
            if (fieldSubsys == IntPtr.Zero)
                fieldSubsys = GetFieldSubsystemDirect();
            if (fieldSubsys == IntPtr.Zero) return false;
            try
            {
                nint outerVec = *(nint*)(fieldSubsys + FIELD_SUBSYS_INSTANCE_VEC_PTR);
                if (outerVec == IntPtr.Zero) return false;
                byte* recordPtr = (byte*)outerVec + entityType * PER_TYPE_RECORD_STRIDE;
                nint innerVec = *(nint*)(recordPtr + PER_TYPE_RECORD_BEGIN);
                nint innerEnd = *(nint*)(recordPtr + PER_TYPE_RECORD_END);
                if (innerVec == IntPtr.Zero || innerEnd == IntPtr.Zero) return false;
                long count = ((long)innerEnd - (long)innerVec) / ENTRY_STRIDE;
                if (idx >= count) return false;
                nint activeComponent = *(nint*)(innerVec + (nint)(idx * ENTRY_STRIDE));
                return activeComponent != IntPtr.Zero;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same row walk as GetEntityCsvId, but reads the pointer at data + 0x78 for kinds 2 and 3
        /// or data + 0x110 otherwise; IsDestroyed passes this name pointer to GetFlagId.
        /// </summary>
        private static unsafe nint GetSaveFlagPtr(nint entitySystem, int idx, int kind)
        {
            if (entitySystem == IntPtr.Zero || idx < 0) return IntPtr.Zero;
            bool isLocator = IsLocatorKind(kind);
            int arrayBeginOff = isLocator ? LOCATOR_SYSTEM_WRAPPER_ARRAY_BEGIN : ENTITY_SYSTEM_WRAPPER_ARRAY_BEGIN;
            int arrayEndOff   = isLocator ? LOCATOR_SYSTEM_WRAPPER_ARRAY_END   : ENTITY_SYSTEM_WRAPPER_ARRAY_END;
            int rowDataOff    = isLocator ? LOCATOR_WRAPPER_ROW_DATA_OFFSET    : WRAPPER_ROW_DATA_OFFSET;
            int nameOff       = isLocator ? LOCATOR_ROW_SAVE_FLAG_NAME_OFFSET  : ROW_SAVE_FLAG_NAME_OFFSET;
            try
            {
                nint beginPtr = *(nint*)((byte*)entitySystem + arrayBeginOff);
                nint endPtr   = *(nint*)((byte*)entitySystem + arrayEndOff);
                if (beginPtr == IntPtr.Zero || endPtr == IntPtr.Zero) return IntPtr.Zero;
                long span = (long)endPtr - (long)beginPtr;
                long count = span / 8;
                if (idx >= count) return IntPtr.Zero;

                nint wrapperPtr = *(nint*)((byte*)beginPtr + idx * 8);
                if (wrapperPtr == IntPtr.Zero) return IntPtr.Zero;
                nint rowPtr = *(nint*)wrapperPtr;
                if (rowPtr == IntPtr.Zero) return IntPtr.Zero;
                nint dataPtr = *(nint*)((byte*)rowPtr + rowDataOff);
                if (dataPtr == IntPtr.Zero) return IntPtr.Zero;
                return *(nint*)((byte*)dataPtr + nameOff);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// IsDestroyed always passes zero as the first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetFlagIdDelegate(nint unused, int kind, nint saveFlagNamePtr);

        private static GetFlagIdDelegate? _getFlagId;
        private static nuint _gameStateSingletonAddr;

        private const string SIG_GAME_STATE_SINGLETON_LOAD =
            "48 83 EC 28 48 8B 05 ?? ?? ?? ?? 48 85 C0 0F 85 ?? ?? ?? ?? B9 C0 00 00 00 E8";
        private const string SIG_GET_FLAG_ID =
            "40 53 48 83 EC 20 49 8B D8 85 D2 74 68 83 EA 01 74 63 83 EA 01";

        /// <summary>
        /// Resolves the singleton slot and GetFlagId independently and keeps whatever was found for
        /// the process lifetime, since Reset does not clear them; a missing pattern is scanned
        /// again, and its warning logged again, on the next call.
        /// </summary>
        private static void EnsureFlagAccessorsResolved()
        {
            if ((nint)_gameStateSingletonAddr == 0)
            {
                nuint loadFn = SigScanHelper.FindPattern("flag_singleton_load", SIG_GAME_STATE_SINGLETON_LOAD);
                if (loadFn != 0)
                {
                    // The address handed to ResolveRipRelative is 4 bytes past the pattern match.
                    _gameStateSingletonAddr = SigScanHelper.ResolveRipRelative(loadFn + 4, 3, 7);
                    Logger.Log(Tag, $"Singleton slot: 0x{_gameStateSingletonAddr:X16}");
                }
                else
                {
                    Logger.Log(Tag, "WARNING: singleton load sig not found — destruction filter disabled");
                }
            }

            if (_getFlagId is null)
            {
                nuint fn = SigScanHelper.FindPattern("get_flag_id", SIG_GET_FLAG_ID);
                if (fn != 0)
                {
                    _getFlagId = Marshal.GetDelegateForFunctionPointer<GetFlagIdDelegate>((nint)(ulong)fn);
                    Logger.Log(Tag, $"GetFlagId at 0x{fn:X16}");
                }
                else
                {
                    Logger.Log(Tag, "WARNING: GetFlagId sig not found — destruction filter disabled");
                }
            }
        }

        /// <summary>
        /// Follows singleton slot → game state → pointer at +0x48 → pointer at +0x40, which
        /// IsDestroyed uses as the base of the flag bit table; any null link gives zero.
        /// </summary>
        private static unsafe nint GetFlagManagerOrZero()
        {
            if ((nint)_gameStateSingletonAddr == 0) return IntPtr.Zero;
            try
            {
                nint gameState = *(nint*)_gameStateSingletonAddr;
                if (gameState == IntPtr.Zero) return IntPtr.Zero;
                nint flagRegistry = *(nint*)(gameState + 0x48);
                if (flagRegistry == IntPtr.Zero) return IntPtr.Zero;
                return *(nint*)(flagRegistry + 0x40);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns false, meaning not destroyed, on every failure, so when the accessors cannot be
        /// resolved each save-flagged object counts as live.
        /// </summary>
        public static unsafe bool IsDestroyed(nint entitySystem, int idx, int kind)
        {
            EnsureFlagAccessorsResolved();
            if (_getFlagId is null)
                return false;

            nint flagNamePtr = GetSaveFlagPtr(entitySystem, idx, kind);
            if (flagNamePtr == IntPtr.Zero)
                return false;

            nint flagManager = GetFlagManagerOrZero();
            if (flagManager == IntPtr.Zero)
                return false;

            int bitId;
            int kindByteOffset;
            try
            {
                bitId = _getFlagId(IntPtr.Zero, kind, flagNamePtr);
            }
            catch (Exception ex)
            {
                Logger.Debug(Tag, "GetFlagId threw: " + ex.Message);
                return false;
            }
            if (bitId < 0)
                return false;

            // Each kind owns a 4000-byte block of 32-bit words, 32000 bits, hence the bound. Kind
            // 1 with bitId 70 reads the word at 4000 + (70 >> 5) * 4 = 4008 and tests bit 70 & 31
            // = 6.
            kindByteOffset = kind * 4000;
            if (bitId >= 32000)
                return false;

            try
            {
                uint bitWord = *(uint*)((byte*)flagManager + kindByteOffset + (bitId >> 5) * 4);
                return ((bitWord >> (bitId & 31)) & 1) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stricter than IsAliasedDestructible: without a save flag the object is never reported
        /// live.
        /// </summary>
        public static bool IsLiveDestructible(nint entitySystem, int idx, int kind)
        {
            if (!HasSaveFlag(entitySystem, idx, kind))
                return false;
            return !IsDestroyed(entitySystem, idx, kind);
        }

        /// <summary>
        /// Returns -1 when no subsystem is cached or a read throws, 0 for a missing, null or empty
        /// entry array, otherwise the entry count; there is no direct-path fallback.
        /// </summary>
        public static unsafe int GetEntryCount(int entityType)
        {
            nint fieldSubsys = _fieldSubsystem;
            if (fieldSubsys == IntPtr.Zero) return -1;

            try
            {
                nint outerVec = *(nint*)(fieldSubsys + FIELD_SUBSYS_INSTANCE_VEC_PTR);
                if (outerVec == IntPtr.Zero) return 0;

                byte* recordPtr = (byte*)outerVec + entityType * PER_TYPE_RECORD_STRIDE;

                nint innerVec = *(nint*)(recordPtr + PER_TYPE_RECORD_BEGIN);
                nint innerEnd = *(nint*)(recordPtr + PER_TYPE_RECORD_END);
                if (innerVec == IntPtr.Zero || innerEnd == IntPtr.Zero)
                    return 0;

                long byteSpan = (long)innerEnd - (long)innerVec;
                if (byteSpan <= 0) return 0;
                return (int)(byteSpan / ENTRY_STRIDE);
            }
            catch
            {
                return -1;
            }
        }
    }
}
