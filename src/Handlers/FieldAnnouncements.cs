/*
 * Announces the field map's name when the map changes and the camera's compass facing when it
 * turns, one check per Sample call. When the field is not operated or not ready, the remembered
 * direction is reset, so the first facing afterwards is stored without being announced.
 */
using EVROTEC.Accessibility.Core;

namespace EVROTEC.Accessibility.Handlers;

internal sealed class FieldAnnouncements(nuint fieldGlobal)
{
    private readonly NativeMenuMemory _memory = new("FieldAnnouncements", false);
    private readonly nuint _fieldGlobal = fieldGlobal;
    private int _map;
    private string _lastName;
    private string _direction;

    internal void Sample(bool operated)
    {
        if (!operated || !FieldReady.IsReady || CurrentMap.Id == 0)
        {
            _direction = null;
            return;
        }
        int map = CurrentMap.Id;
        // _map is updated only when the name lookup returns text, so a map without a name is
        // looked up again on each sample. A repeated name is not posted twice.
        if (map != _map)
        {
            string name = MenuText.Table("field_name", map.ToString());
            if (name.Length != 0)
            {
                if (name != _lastName) NativeAnnouncements.Post(name);
                _lastName = name;
                _map = map;
                _direction = null;
                Logger.Debug(nameof(FieldAnnouncements), $"map {map}: {name}");
            }
        }
        using NativeMenuMemory.ReadSession scope = _memory.BeginReadScope();
        // Any failed read, or camera mode 1, resets the direction instead of announcing it.
        if (!_memory.Pointer((nint)_fieldGlobal, 0, out nint scene, "camera.scene") || !_memory.Pointer(scene, 3368, out nint data, "camera.fieldData") || !_memory.Read(data, 940, out int mode, "camera.mode") || mode == 1 || !_memory.Pointer(data, 688, out nint inner, "camera.inner") || !_memory.Read(inner, 456, out float yaw, "camera.yaw"))
        {
            _direction = null;
            return;
        }
        if (!float.IsFinite(yaw))
        {
            _memory.Fail("camera.yawFinite");
            _direction = null;
            return;
        }
        string facing = Compass.Facing(yaw);
        // Only a change away from a known facing is posted; the first facing after a reset is just
        // remembered.
        if (_direction is not null && _direction != facing) NativeAnnouncements.Post(facing);
        _direction = facing;
    }
}
