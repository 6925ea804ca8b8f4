using System;
using IReloadedHooks = Reloaded.Hooks.Definitions.IReloadedHooks;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Navigation
{
    /// <summary>
    /// Provides the locator system address for field navigation. The locator system is embedded in CFieldContainer at +0x1B18.
    /// It is read directly from the CFieldScene global pointer chain instead of scanning the heap.
    /// </summary>
    internal static class LocatorObjectTracker
    {
        private const string Tag = "LocObj";
        /// <summary>
        /// Zero until SetFieldSceneGlobal is called, and GetLocatorSystemDirect returns zero until
        /// then.
        /// </summary>
        private static nuint _fieldSceneGlobal;
        /// <summary>CFieldScene -> container offset.</summary>
        private const int FIELDSCENE_FIELDCONTAINER_OFFSET = 0xD18; // 3352
        /// <summary>CFieldContainer -> locator system offset.</summary>
        private const int FIELDCONTAINER_LOCATOR_SYSTEM_OFFSET = 0x1B18; // 6936

        /// <summary>Stores CFieldScene global pointer as base for the chain walk.</summary>
        public static void SetFieldSceneGlobal(nuint fieldSceneGlobal) { _fieldSceneGlobal = fieldSceneGlobal; }

        /// <summary>Retained for caller compatibility. Hooking is no longer performed; reads go through the resolved global pointer.</summary>
        public static bool Initialize(IReloadedHooks hooks)
        {
            // Always reports success, so callers that gate on initialization carry on to the
            // direct pointer reads.
            return true;
        }

        /// <summary>Drops cached state on map transitions. No-op now that we read directly from the global pointer.</summary>
        public static void Reset() { }

        /// <summary>Returns CFieldContainer's embedded locator system by walking the field scene global pointer chain.</summary>
        public static unsafe nint GetLocatorSystemDirect()
        {
            if ((nint)_fieldSceneGlobal == IntPtr.Zero) { return IntPtr.Zero; }
            // The locator system lives inside CFieldContainer, dead-reckoned from the CFieldScene global. Wait for the field to be fully readable before walking the chain.
            if (!FieldReady.IsReady) { return IntPtr.Zero; }
            try
            {
                nint scene = *(nint*)_fieldSceneGlobal; if (scene == IntPtr.Zero) { return IntPtr.Zero; }
                nint container = *(nint*)((byte*)scene + FIELDSCENE_FIELDCONTAINER_OFFSET); if (container == IntPtr.Zero) { return IntPtr.Zero; }
                // The result is an address inside the container, not a loaded pointer, so it is
                // valid only as long as this container lives.
                return (nint)((byte*)container + FIELDCONTAINER_LOCATOR_SYSTEM_OFFSET);
            }
            catch { return IntPtr.Zero; }
        }
    }
}
