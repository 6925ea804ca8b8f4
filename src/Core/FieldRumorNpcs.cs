/*
 * Reads the NPCs of one field from a system object embedded at a fixed offset inside the field
 * data block. Initialize resolves the expected vtable once, and Read rejects the block unless that
 * vtable matches. Read then walks a pointer vector of entries, follows each one through a wrapper
 * to a record and its character, and appends an Npc for each visible character whose position is
 * finite. With withIdentity set, it also reads a locator C string and a model std::string for each
 * NPC. All reads share one NativeMenuMemory, so failure labels from every call go through the same
 * instance.
 */
namespace EVROTEC.Accessibility.Core;

internal static class FieldRumorNpcs
{
    private static readonly NativeMenuMemory Memory = new("FieldRumorNpcs");
    private static nuint _vtable;

    internal static bool Initialize()
    {
        // When the class cannot be resolved, _vtable stays 0, Initialize returns false, and every
        // later Read stops at the system.unavailable check.
        _vtable = Resolver.Class(".?AVSystem@FieldRumorNpc@@")?.Vftable ?? 0;
        return _vtable > 0;
    }

    internal static void Read(nuint fieldData, List<Npc> into, bool withIdentity = false)
    {
        using NativeMenuMemory.ReadSession session = Memory.BeginReadScope();
        if (fieldData == 0 || _vtable == 0)
        {
            Memory.Fail("system.unavailable");
            return;
        }
        // The system object is embedded in the field data rather than pointed to, so its address
        // is plain arithmetic; the vtable comparison below is the only check that the offset still
        // lands on the expected type.
        nint system = (nint)fieldData + 10424;
        if (!Memory.Read(system, 0, out nuint vftable, "system.vtable")) return;
        if (vftable != _vtable)
        {
            Memory.Fail("system.type");
            return;
        }
        // The vector holds 8-byte pointers, and 4096 is the ceiling passed for its entry count.
        if (!Memory.Vector(
            system, 336, 8,
            4096, out nint entries, out int count, "entries")) return;

        for (int i = 0; i < count; i++)
        {
            // Any failed read or unmet condition skips the entry without a failure label; only
            // records whose state reads exactly 2 and whose character is visible go on.
            if (!Memory.Pointer(entries, i * 8, out nint wrapper, "wrapper") ||
                !Memory.Pointer(wrapper, 0, out nint record, "record") ||
                !Memory.Read(record, 0, out int state, "state") ||
                state != 2 ||
                !Memory.Pointer(record, 8, out nint character, "character") ||
                !FieldEntityAvailability.CharacterVisible((nuint)character) ||
                !Memory.Read(character, 1616, out float x, "position.x") ||
                !Memory.Read(character, 1620, out float y, "position.y") ||
                !Memory.Read(character, 1624, out float z, "position.z")) continue;
            // A non-finite coordinate gets a failure label, but the loop continues with the next
            // entry.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
            {
                Memory.Fail("position.invalid");
                continue;
            }

            string? locator = null;
            string? model = null;
            // Identity reads are independent of each other: a failed locator or model leaves that
            // field null, and the Npc is still added.
            if (withIdentity)
            {
                if (Memory.Pointer(record, 56, out nint row, "identity.row") &&
                    Memory.Pointer(row, 8, out nint locatorText, "identity.locator"))
                {
                    locator = Memory.CString(locatorText, 256);
                    if (locator == null) Memory.Fail("identity.locatorText");
                }
                model = Memory.StdString(character + 232);
                if (model == null) Memory.Fail("identity.modelText");
            }
            // Results are appended to the caller's list, which is never cleared here.
            into.Add(new Npc((nuint)character, x, y, z, locator, model));
        }
    }

    /// <summary>
    /// Locator and Model stay null unless Read was called with withIdentity.
    /// </summary>
    internal readonly record struct Npc(
        nuint Character, float X, float Y, float Z, string? Locator = null, string? Model = null);
}
