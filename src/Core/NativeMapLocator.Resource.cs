using System;
using System.Numerics;
using System.Text;

namespace EVROTEC.Accessibility.Core
{
    internal static partial class NativeMapLocator
    {
        /// <summary>
        /// Asks the game's finder for the named locator in one map resource and, when it is there,
        /// takes the point from the translation of the locator's matrix. True is found, false is
        /// absent and null is an error.
        /// </summary>
        private static unsafe bool? Resource(nint resource, string name, out Vector3 point)
        {
            point = default;
            byte[] text = Encoding.UTF8.GetBytes(name + "\0");
            int index;
            fixed (byte* pointer = text)
                index = ((delegate* unmanaged<nint, byte*, int>)_find)(resource, pointer);
            // The finder answers a negative index for a name the resource does not hold.
            if (index < 0) return false;
            Matrix4x4 matrix;
            if (((delegate* unmanaged<nint, Matrix4x4*, int, Matrix4x4*>)_transform)(resource, &matrix, index) == null)
            {
                Memory.Fail("locator.matrix");
                return null;
            }
            if (!float.IsFinite(matrix.Translation.LengthSquared()))
            {
                Memory.Fail("locator.point");
                return null;
            }
            point = matrix.Translation;
            return true;
        }
    }
}
