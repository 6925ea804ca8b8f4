using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Navigation;

internal static class ObjectEnableTracker
{
    public const int FLD_OBJ_LOCATOR = 5;

    /// <summary>
    /// No hooks are needed, so this always reports success.
    /// </summary>
    public static bool Initialize(IReloadedHooks hooks) => true;

    public static bool IsExplicitlyDisabled(int mapId, int type, int index0based)
    {
        // Only locator objects are looked up; every other type counts as enabled.
        if (type != FLD_OBJ_LOCATOR) return false;
        // A disabled entry stores zero; anything else stays enabled. Locator entries are the
        // field subsystem's type 9, as DestructibleTracker maps them.
        return !DestructibleTracker.IsCheckable(9, index0based);
    }

    public static void Reset() { }
}
