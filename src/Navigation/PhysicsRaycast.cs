using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Navigation;

/// <summary>
/// Game-side ray cast against the field scene's physics collision world.
///
/// The function is located by signature scan. Before each cast the world
/// wrapper is resolved from fieldScene->[0xD18]->[0x88] and the physics world
/// behind it is validated (readable memory, vtable inside the executable
/// range, stable vtable). Casts are only made from inside the game-thread
/// bracket (see EnterGameThread / ExitGameThread).
/// </summary>
internal sealed partial class PhysicsRaycast
{
    private const string Tag = "PhysicsRaycast";
    private static UIntPtr _raycastAddr = UIntPtr.Zero;

    /// <summary>Container pointer offset from fieldScene.</summary>
    private const int NavContainerOffset = 0xD18;

    /// <summary>World wrapper pointer offset from the container.</summary>
    private const int WorldWrapperOffset = 0x88;

    private const ushort DefaultGroup = 8;
    private const ushort DefaultMask = 0xFFFF;
    private const int OutputBufferSize = 64;

    /// <summary>Executable address range of the game module.</summary>
    private const ulong EcodeBase = 0x140001000;
    private const ulong EcodeEnd  = 0x141308000;

    // VirtualQuery constants
    private const uint PAGE_READABLE_MASK = 0x02 | 0x04 | 0x20 | 0x40; // READONLY|READWRITE|EXECUTE_READ|EXECUTE_READWRITE
    private const uint MEM_COMMIT = 0x1000;

    private readonly UIntPtr _fieldSceneGlobal;
    private IntPtr _capturedVtable = IntPtr.Zero;
    private int _validationFailureLogCount;
    private const int MaxValidationFailureLogs = 10;

    /// <summary>Config toggle. When false the raycast path is disabled entirely and the sonar uses navmesh-only.</summary>
    private readonly bool _configEnabled;

    /// <summary>
    /// Thread-local flag set while the calling thread is inside the
    /// game-thread bracket (EnterGameThread / ExitGameThread). Calls outside
    /// the bracket are refused and return a miss.
    /// </summary>
    [ThreadStatic] private static bool _isOnGameThread;

    /// <summary>Limits how many out-of-bracket calls are logged.</summary>
    private static int _wrongThreadLogCount;
    private const int MaxWrongThreadLogs = 5;

    private static int _debugCallCount;
    private const int MaxDebugCalls = 50;

    /// <summary>
    /// Marks the calling thread as the game's main logic thread. Must be
    /// paired with ExitGameThread() in a finally.
    /// </summary>
    public static void EnterGameThread() => _isOnGameThread = true;
    public static void ExitGameThread() => _isOnGameThread = false;
    public static bool IsOnGameThread => _isOnGameThread;

    private PhysicsRaycast(UIntPtr fieldSceneGlobal, bool configEnabled)
    {
        _fieldSceneGlobal = fieldSceneGlobal;
        _configEnabled = configEnabled;
    }

    /// <summary>
    /// Locates the raycast function by signature and constructs a helper.
    /// Returns null when the function is not found. The address is cached on
    /// the type.
    /// </summary>
    public static PhysicsRaycast? Initialize(UIntPtr fieldSceneGlobal)
    {
        Logger.Log(Tag, "Initializing PhysicsRaycast...");

        var configEnabled = Logger.Settings.PhysicsRaycastEnabled;
        if (!configEnabled)
        {
            Logger.Log(Tag, "Physics raycast DISABLED by config (physicsRaycast=false in EVROTEC.Config.json) — wall sonar will use navmesh raycast only");
        }

        var raycastFunc = SigScanHelper.FindPattern(
            "PhysicsRaycast_FUN_14037e950",
            "48 8B C4 48 89 58 10 55 56 57 48 8D 68 B1 48 81 EC E0 00 00 00 0F 29 70 D8 0F 29 78 C8");
        if (raycastFunc == UIntPtr.Zero)
        {
            Logger.Log(Tag, "FAIL: physics raycast function not found");
            return null;
        }

        _raycastAddr = raycastFunc;
        Logger.Log(Tag, $"Physics raycast: 0x{(ulong)raycastFunc:X16}");

        return new PhysicsRaycast(fieldSceneGlobal, configEnabled);
    }

    /// <summary>
    /// Whether the raycast can be called right now: function found, enabled
    /// by config, on the game thread, and a valid physics world present.
    /// </summary>
    public bool IsAvailable()
    {
        // Each check costs less than the next, so the cheap flags run first and the memory probes
        // of IsValidPhysicsWorld run only when a call could actually proceed.
        if (_raycastAddr == UIntPtr.Zero) return false;
        if (!_configEnabled) return false;
        if (!_isOnGameThread) return false;
        var worldWrapper = GetWorldWrapper();
        if (worldWrapper == IntPtr.Zero) return false;
        return IsValidPhysicsWorld(worldWrapper);
    }

    /// <summary>
    /// Whether a ray has a hit. Disabled via config (physicsRaycast=false).
    /// Requires a readable field and must be called from inside the
    /// game-thread bracket (see EnterGameThread).
    /// </summary>
    public bool Cast(float sx, float sy, float sz, float ex, float ey, float ez)
    {
        // The guards run in the same order as IsAvailable, plus the field-readable check, and
        // every failed guard reports a miss rather than throwing.
        if (_raycastAddr == UIntPtr.Zero) return false;
        if (!_configEnabled) return false;
        if (!CheckGameThread("Cast")) return false;
        // Checking readability before any pointer is followed keeps the chain walk off a field
        // that is not in a readable state.
        if (!FieldReady.IsReady) return false;
        var worldWrapper = GetWorldWrapper();
        if (worldWrapper == IntPtr.Zero) return false;
        if (!IsValidPhysicsWorld(worldWrapper)) return false;

        // The hit details are discarded; only whether the ray hit is returned.
        return InvokeRaycast(worldWrapper, sx, sy, sz, ex, ey, ez, out _);
    }

    /// <summary>
    /// Casts and returns the hit details, or null when the cast could not be
    /// made or produced no result.
    /// </summary>
    public PhysicsHit? CastDetailed(float sx, float sy, float sz, float ex, float ey, float ez)
    {
        if (_raycastAddr == UIntPtr.Zero) return null;
        if (!_configEnabled) return null;
        if (!CheckGameThread("CastDetailed")) return null;
        if (!FieldReady.IsReady) return null;
        var worldWrapper = GetWorldWrapper();
        if (worldWrapper == IntPtr.Zero) return null;
        if (!IsValidPhysicsWorld(worldWrapper)) return null;

        // A false result from the native call covers both a miss and a cast that could not be
        // made, so callers see null either way.
        return InvokeRaycast(worldWrapper, sx, sy, sz, ex, ey, ez, out var result) ? result : (PhysicsHit?)null;
    }

    /// <summary>
    /// Refuses callers outside the game-thread bracket, logging the first few
    /// refusals.
    /// </summary>
    private static bool CheckGameThread(string callerName)
    {
        if (_isOnGameThread) return true;
        if (_wrongThreadLogCount < MaxWrongThreadLogs)
        {
            _wrongThreadLogCount++;
            Logger.Log(Tag, $"REFUSING {callerName}: not on game thread (caller must defer via FieldTickDetour bracket)");
        }
        return false;
    }

    /// <summary>
    /// Ray-cast forward in the player's horizontal direction.
    /// Uses a point far along the facing direction as the end point.
    /// </summary>
    public PhysicsHit? CastInDirection(float sx, float sy, float sz, float dirX, float dirZ, float maxRange)
    {
        // The end point keeps the start height (sy), so the ray stays horizontal; with dirX=0.6,
        // dirZ=0.8 and maxRange=10 it ends 6 units along X and 8 along Z from the start.
        var ex = sx + dirX * maxRange;
        var ez = sz + dirZ * maxRange;
        return CastDetailed(sx, sy, sz, ex, sy, ez);
    }

    // -- Pointer chain ------------------------------------------------------------
    //   fieldScene → +0xD18                   -> container
    //   container → +0x88                     -> World wrapper
    //   World wrapper → +0x8                  -> physics world
    //   physicsWorld → +0x0 → vtable; [vtable+0x30] = rayTest (must lie in .ecode)

    /// <summary>
    /// Resolves fieldScene->[0xD18]->[0x88], logging the first failure.
    /// </summary>
    private unsafe IntPtr GetWorldWrapper()
    {
        try
        {
            // A null fieldScene here is the normal case outside a field, so only the first
            // occurrence is logged.
            var fieldScene = *(IntPtr*)_fieldSceneGlobal;
            if (fieldScene == IntPtr.Zero)
            {
                if (!_loggedFirstFailure)
                {
                    _loggedFirstFailure = true;
                    Logger.Log(Tag, $"World wrapper FAIL: fieldScene is null at *0x{(ulong)_fieldSceneGlobal:X16}");
                }
                return IntPtr.Zero;
            }

            var navContainer = Marshal.ReadIntPtr(fieldScene, NavContainerOffset);
            if (navContainer == IntPtr.Zero)
            {
                if (!_loggedFirstFailure)
                {
                    _loggedFirstFailure = true;
                    Logger.Log(Tag, $"World wrapper FAIL: navContainer null (fieldScene=0x{(ulong)fieldScene:X16}, +0xD18 was zero)");
                }
                return IntPtr.Zero;
            }

            // A zero at +0x88 leaves the container itself intact, so the slots around it are
            // dumped once to show what the container holds instead.
            var worldWrapper = Marshal.ReadIntPtr(navContainer, WorldWrapperOffset);
            if (worldWrapper == IntPtr.Zero)
            {
                if (!_loggedFirstFailure)
                {
                    _loggedFirstFailure = true;
                    Logger.Log(Tag, $"World wrapper FAIL: navContainer=0x{(ulong)navContainer:X16} but [+0x88] is null");
                    // Raw dump so we can see what IS in the container
                    Logger.Log(Tag, $"  navContainer dump (offsets 0x80..0xC8 in 8-byte slots):");
                    // Covers offsets 0x80 to 0xC8 inclusive in 8-byte steps, which is ten slots.
                    for (int off = 0x80; off <= 0xC8; off += 8)
                    {
                        var slot = Marshal.ReadIntPtr(navContainer, off);
                        Logger.Log(Tag, $"    +0x{off:X2}: 0x{(ulong)slot:X16}");
                    }
                }
                return IntPtr.Zero;
            }

            if (!_loggedFirstWorldWrapper)
            {
                _loggedFirstWorldWrapper = true;
                Logger.Log(Tag, $"World wrapper acquired: fieldScene=0x{(ulong)fieldScene:X16} navContainer=0x{(ulong)navContainer:X16} worldWrapper=0x{(ulong)worldWrapper:X16}");
            }
            return worldWrapper;
        }
        catch (Exception ex)
        {
            // Any fault while reading the chain is reported as a missing wrapper, so callers need
            // only the zero check.
            if (!_loggedFirstFailure)
            {
                _loggedFirstFailure = true;
                Logger.Log(Tag, $"World wrapper FAIL: exception {ex.Message}");
            }
            return IntPtr.Zero;
        }
    }

    private static bool _loggedFirstWorldWrapper = false;

    private unsafe bool IsValidPhysicsWorld(IntPtr worldWrapper)
    {
        // The wrapper is checked for plausibility before VirtualQuery is called, so a small or
        // misaligned value is rejected without a system call.
        if (!IsPlausiblePointer(worldWrapper))
            return RecordValidationFailure($"wrapper not plausible");

        try
        {
            // 16 bytes covers the read at +8 below, which needs bytes 8 to 15.
            if (!IsReadableMemory(worldWrapper, 16))
                return RecordValidationFailure($"wrapper 0x{(ulong)worldWrapper:X16} not readable");

            var worldState = Marshal.ReadIntPtr(worldWrapper, 8);
            if (!IsPlausiblePointer(worldState))
                return RecordValidationFailure($"physWorld 0x{(ulong)worldState:X16} not plausible (wrapper=0x{(ulong)worldWrapper:X16})");

            if (!IsReadableMemory(worldState, 8))
                return RecordValidationFailure($"physWorld 0x{(ulong)worldState:X16} not readable");

            var vtable = Marshal.ReadIntPtr(worldState, 0x0);
            // A vtable outside the module's executable range means the object at +8 is not a live
            // physics world, so no call is made through it.
            if (!IsInEcode(vtable))
                return RecordValidationFailure($"vtable 0x{(ulong)vtable:X16} outside .ecode");

            // Slot 0x30 is the seventh 8-byte entry, index 6, which the log message names as
            // vtable[6].
            var rayTestFunc = Marshal.ReadIntPtr(vtable, 0x30);
            if (!IsInEcode(rayTestFunc))
                return RecordValidationFailure($"vtable[6] rayTest 0x{(ulong)rayTestFunc:X16} outside .ecode (vtable=0x{(ulong)vtable:X16})");

            // The first vtable that passes is kept as the baseline for the lifetime of this
            // helper, and every later world must carry the same one.
            if (_capturedVtable == IntPtr.Zero)
            {
                _capturedVtable = vtable;
                Logger.Log(Tag, $"Physics world vtable baseline captured: 0x{(ulong)vtable:X16} (rayTest=0x{(ulong)rayTestFunc:X16})");
            }
            else if (_capturedVtable != vtable)
            {
                // A different vtable means the object was replaced or freed, so casts are refused
                // until the original one returns.
                return RecordValidationFailure($"vtable changed: baseline=0x{(ulong)_capturedVtable:X16} now=0x{(ulong)vtable:X16}");
            }

            return true;
        }
        catch (Exception ex)
        {
            return RecordValidationFailure($"exception during validation: {ex.GetType().Name} {ex.Message}");
        }
    }

    private bool RecordValidationFailure(string reason)
    {
        // The limit applies per instance and never resets, so only the first ten failures are
        // logged.
        if (_validationFailureLogCount < MaxValidationFailureLogs)
        {
            _validationFailureLogCount++;
            Logger.Debug(Tag, $"Physics world validation FAIL #{_validationFailureLogCount}: {reason}");
        }
        return false;
    }

    private static bool IsPlausiblePointer(IntPtr p)
    {
        var val = (ulong)p;
        // Valid pointers lie at or above 0x10000 and are 8-byte aligned; anything below that or
        // misaligned is treated as garbage.
        return val >= 0x10000 && (val & 7) == 0;
    }

    private static bool IsInEcode(IntPtr p)
    {
        var val = (ulong)p;
        return val >= EcodeBase && val < EcodeEnd;
    }

    private static unsafe bool IsReadableMemory(IntPtr addr, int size)
    {
        // VirtualQuery returns zero when the address is outside the process's address space, and
        // this is treated as unreadable.
        var result = SafeMemory.VirtualQuery(addr, out var mbi, (nuint)sizeof(SafeMemory.MEMORY_BASIC_INFORMATION));
        if (result == UIntPtr.Zero) return false;
        if (mbi.State != MEM_COMMIT) return false;
        if ((mbi.Protect & PAGE_READABLE_MASK) == 0) return false;
        // Only the region that holds addr is checked; a read that runs past the end of that region
        // fails even if the next region could be read.
        var offset = (long)addr - (long)mbi.BaseAddress;
        return (mbi.RegionSize - offset) >= size;
    }

    private static bool _loggedFirstFailure = false;

    /// <summary>Hit data returned by CastDetailed.</summary>
    public struct PhysicsHit
    {
        /// <summary>Hit intersection X coordinate.</summary>
        public float HitX;
        /// <summary>Hit intersection Y coordinate.</summary>
        public float HitY;
        /// <summary>Hit intersection Z coordinate.</summary>
        public float HitZ;
        /// <summary>Surface normal X component.</summary>
        public float NormalX;
        /// <summary>Surface normal Y component.</summary>
        public float NormalY;
        /// <summary>Surface normal Z component.</summary>
        public float NormalZ;
        /// <summary>Distance along the ray from the start point to the hit.</summary>
        public float Distance;
    }
}
