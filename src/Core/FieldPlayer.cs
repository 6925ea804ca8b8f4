/*
 * Publishes the operated field character's address through a volatile long so that other threads
 * can read it. Initialize stores the scene global and the expected vtable of the playable system,
 * and clears any cached address. Each Sample then walks from the scene to the playable object and
 * on to the character, and publishes either that address or zero. It only reads when the caller
 * reports an operated character and FieldReady is ready.
 */
namespace EVROTEC.Accessibility.Core;

internal static class FieldPlayer
{

    internal static nuint Character => (nuint)Volatile.Read(in _character);

    /// <summary>Resolve the field player.</summary>
    internal static bool Initialize(nuint sceneGlobal)
    {
        _global = sceneGlobal;
        // The vtable is zero when the class cannot be resolved, and Initialize then returns false.
        _playableVtable = Resolver.Class(Resolver.Global("FieldPlayableSystem"))?.Vftable ?? 0;
        Volatile.Write(ref _character, 0);
        return _global != 0 && _playableVtable > 0;
    }

    /// <summary>Samples the operated character while the field is ready.</summary>
    internal static void Sample(bool operated)
    {
        nuint character = 0;
        if (operated && FieldReady.IsReady) character = Read();
        Volatile.Write(ref _character, (long)character);
    }

    private static nuint Read()
    {
        if (!Memory.Pointer((nint)_global, 0, out nint scene, "scene") ||
            !Memory.Pointer(scene, 2624, out nint playable, "playable") ||
            !Memory.Read(playable, 0, out nuint playableType, "playable.vtable"))
            return 0;
        // Matching the vtable confirms that the object at offset 2624 really is the playable
        // system before its character pointer is followed.
        if (playableType != _playableVtable)
        {
            Memory.Fail("playable.type");
            return 0;
        }
        // A character is published only when 1632 bytes from its address are readable.
        if (!Memory.Pointer(playable, 232, out nint character, "character") ||
            !SafeMemory.IsReadable(character, 1632))
        {
            Memory.Fail("character.storage");
            return 0;
        }
        return (nuint)character;
    }

    private static readonly NativeMenuMemory Memory = new("FieldPlayer");

    private static nuint _global;
    private static nuint _playableVtable;
    private static long _character;
}
