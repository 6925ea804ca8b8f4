/*
 * Builds examination zones for NPC and treasure field entries from game memory: a radius, heights
 * above and below, a facing angle and a yaw. Initialize must run first, to find the native
 * treasure yaw getter through a class's virtual function and a unique callee search. Npc follows a
 * pointer chain from the entry and checks that it controls the character passed in. Both Npc and
 * Treasure end in Zone, which rejects non-finite, non-positive or negative geometry. All reads
 * share one static NativeMenuMemory, and each lookup runs inside its own read scope.
 */
using System;
using Reloaded.Hooks.Definitions.X64;
using Reloaded.Mod.Interfaces;

namespace EVROTEC.Accessibility.Core
{
    internal static class FieldApproach
    {
        private const int NpcAnchorRecord = 0;
        private const int NpcAnchor = 8;
        private const int NpcReference = 56;
        private const int ReferenceControl = 0;
        private const int ControlCharacter = 72;
        private const int NpcEnabled = 16;
        private const int NpcRadius = 24;
        private const int NpcAbove = 28;
        private const int NpcBelow = 32;
        private const int NpcAngle = 144;
        private const int CharacterYaw = 1940;
        private const float TreasureAngle = 180f;

        private static readonly NativeMenuMemory Memory = new("FieldApproach", false);
        /// <summary>
        /// Address of the native yaw getter, or zero when Initialize has not found it.
        /// </summary>
        private static nuint _treasureYaw;

        internal static bool Initialize()
        {
            // The null-conditional and ?? 0 turn an unresolved class into a zero table address
            // rather than an exception.
            nuint vtable = Resolver.Class(".?AVSystem@FieldTreasure@@")?.Virtual(55) ?? 0;
            _treasureYaw = Resolver.UniqueCallee("treasure.currentYaw", vtable,
                fn => GameImage.FunctionContainsDword(fn, 1928u));
            // Reports success only when a getter address was found.
            return _treasureYaw > 0;
        }

        internal static ExaminationZone? Npc(
            nuint entry,
            nuint character,
            bool requireAvailable = false)
        {
            using var scope = Memory.BeginReadScope();
            if (!Memory.Pointer((nint)entry, NpcAnchorRecord, out nint anchor, "npc.record") ||
                !Memory.Pointer(anchor, NpcAnchor, out nint destructible, "npc.row") ||
                !Memory.Pointer(anchor, NpcReference, out nint reference, "npc.controlReference") ||
                !Memory.Pointer(reference, ReferenceControl, out nint control, "npc.control") ||
                !Memory.Read(control, ControlCharacter, out nuint controlled, "npc.controlled"))
            {
                return null;
            }

            // The entry's control object must point at the same character the caller passed;
            // otherwise the mismatch is logged and no zone is returned.
            if (controlled != character)
            {
                Memory.Fail("npc.characterIdentity");
                return null;
            }

            // These checks run only when requireAvailable is set. They then need a nonzero enabled
            // byte and an available control.
            if (requireAvailable &&
                (!Memory.Read((nint)entry, NpcEnabled, out byte enabled, "npc.enabled") ||
                 enabled == 0 ||
                 !FieldDestructibles.ControlAvailable(control, "npc")))
            {
                return null;
            }

            if (!Memory.Read((nint)entry, NpcRadius, out float radius, "npc.radius") ||
                !Memory.Read((nint)entry, NpcAbove, out float above, "npc.above") ||
                !Memory.Read((nint)entry, NpcBelow, out float below, "npc.below") ||
                !Memory.Read(destructible, NpcAngle, out float angle, "npc.objectAngle") ||
                !Memory.Read((nint)character, CharacterYaw, out float yaw, "npc.yaw"))
            {
                return null;
            }

            return Zone(radius, above, below, angle, yaw);
        }

        /// <summary>
        /// A treasure entry shares the NPC entry's radius and heights; its yaw comes from the
        /// game's own getter, and it opens from the half circle in front of it.
        /// </summary>
        internal static unsafe ExaminationZone? Treasure(nint entry, nint record, nint character)
        {
            using var scope = Memory.BeginReadScope();
            if (_treasureYaw == 0 && !Memory.Fail("treasure.yawGetter") ||
                !Memory.Read(entry, NpcRadius, out float radius, "treasure.radius") ||
                !Memory.Read(entry, NpcAbove, out float above, "treasure.above") ||
                !Memory.Read(entry, NpcBelow, out float below, "treasure.below"))
            {
                return null;
            }

            // Calls the game's getter directly through an unmanaged function pointer, passing the
            // character and taking its float yaw.
            float yaw = ((delegate* unmanaged<nint, float>)_treasureYaw)(character);
            return Zone(radius, above, below, TreasureAngle, yaw);
        }

        private static ExaminationZone? Zone(
            float radius,
            float above,
            float below,
            float angle,
            float yaw)
        {
            // The radius must be strictly positive, while the heights and angle may be zero. A
            // radius of 0 or a NaN yaw therefore gives no zone.
            bool valid = float.IsFinite(radius) &&
                float.IsFinite(above) &&
                float.IsFinite(below) &&
                float.IsFinite(angle) &&
                float.IsFinite(yaw) &&
                radius > 0f &&
                above >= 0f &&
                below >= 0f &&
                angle >= 0f;
            if (!valid)
            {
                Memory.Fail("invalidGeometry");
                return null;
            }

            // The arguments are passed in a different order from Zone's parameters: above, below,
            // yaw, angle, radius.
            return new ExaminationZone(above, below, yaw, angle, radius);
        }
    }
}
