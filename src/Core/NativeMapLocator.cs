/*
 * Reads a named point from a quest map object through native code located at startup. Resolve must
 * run first. It records the map class's vftable, then scans callees of the supplied binder for
 * characteristic constants to find a lookup routine and a transform routine. Read refuses to run
 * until all three addresses are nonzero, checks the vftable of the object at owner+0x720, and
 * searches its primary resource and then a secondary one.
 */
using EVROTEC.Accessibility.Navigation;
using System;
using System.Linq;
using System.Numerics;

namespace EVROTEC.Accessibility.Core
{
    internal static partial class NativeMapLocator
    {
        private static readonly NativeMenuMemory Memory = new("MapLocator");
        private static nuint _mapType, _find, _transform;
        internal static bool Resolve(nuint binder)
        {
            _mapType = Resolver.Class(Resolver.Global("CFieldMap"))?.Vftable ?? 0;
            // The gate is chosen by containing both 0x150 and 0x100, the same offsets Read uses
            // for the primary resource and the object system.
            var gate = Resolver.UniqueCallee("quest map locator", binder,
                fn => GameImage.FunctionContainsDword(fn, 0x150) && GameImage.FunctionContainsDword(fn, 0x100));
            if (GameImage.TryToRva(Resolver.UniqueCallee("quest locator index wrapper", gate,
                    fn => GameImage.TailJumpTargets(fn).Any(child => GameImage.FunctionContainsDword(child, 0xd0))), out uint wrapper))
            {
                var finders = GameImage.TailJumpTargets(wrapper).Where(child => GameImage.FunctionContainsDword(child, 0xd0)).ToArray();
                // Only an unambiguous result is accepted. Two or more tail-jump targets containing
                // 0xd0 leave _find at zero, which makes Resolve return false.
                _find = finders.Length == 1 ? (nuint)GameImage.ToVa(finders[0]) : 0;
            }
            var matrix = Resolver.UniqueCallee("quest locator matrix wrapper", gate,
                fn => GameImage.DirectCallTargets(fn).Any(child => GameImage.FunctionContainsDword(child, 0x690)));
            _transform = Resolver.UniqueCallee("quest locator matrix", matrix, fn => GameImage.FunctionContainsDword(fn, 0x690));
            return _mapType != 0 && _find != 0 && _transform > 0;
        }
        internal static bool Read(IntPtr mapOwner, string name, out Vector3 point)
        {
            point = default;
            using var scope = Memory.BeginReadScope();
            // Comparing the object's first word with the recorded vftable keeps Read from
            // interpreting an object of another class as a map.
            if (_mapType == 0 || _find == 0 || _transform == 0 ||
                !Memory.Pointer(mapOwner, 0x720, out var map, "map.owner") ||
                !Memory.Read(map, 0, out nuint type, "map.type") || type != _mapType ||
                !Memory.Read(map, 0x150, out nint primary, "map.primary")) return false;
            if (primary != IntPtr.Zero)
            {
                var found = Resource(primary, name, out point);
                // A null result ends the search and returns false. Only an explicit false falls
                // through to the secondary resource.
                if (found != false) return found == true;
            }
            return Memory.Read(map, 0x100, out nint system, "map.objectSystem") && system != IntPtr.Zero &&
                Memory.Read(system, 0x1a0, out nint secondary, "map.secondary") && secondary != IntPtr.Zero &&
                Resource(secondary, name, out point) == true;
        }
    }
}
