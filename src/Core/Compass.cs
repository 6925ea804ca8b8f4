using System;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Generated;

namespace EVROTEC.Accessibility.Core
{
    // Converts a map-space heading to world-space and localizes the direction.
    internal static class Compass
    {
        private const float OffsetSign = -1f;
        private static readonly string[] Dirs = { "CompassNorth", "CompassNortheast", "CompassEast", "CompassSoutheast", "CompassSouth", "CompassSouthwest", "CompassWest", "CompassNorthwest" };

        // Direction of motion (dx right, dz into the screen).
        internal static string Direction(float dx, float dz)
        {
            // Heading 0 is straight into the screen (-dz), growing clockwise toward +dx, in
            // degrees.
            float a = MathF.Atan2(dx, -dz) * (180f / MathF.PI);
            // Each map's north offset is subtracted to turn the map heading into a compass
            // heading.
            a += OffsetSign * MapNorthOffsets.For(CurrentMap.Id);
            a %= 360f;
            if (a < 0) a += 360f;
            // Rounds to the nearest 45-degree sector; 350 degrees gives (372.5 / 45) = 8, wrapping
            // to north.
            return ModText.Get(Dirs[(int)((a + 22.5f) / 45f) % 8]);
        }

        // Facing derived from the camera yaw.
        internal static string Facing(float cameraYaw) =>
            Direction(-MathF.Sin(cameraYaw), -MathF.Cos(cameraYaw));
    }
}
