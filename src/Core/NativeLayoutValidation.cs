/*
 * Checks a native layout's object graph before anything is read from or written into it, and
 * returns false at the first failed check. It walks each layer definition alongside the layer
 * instance at the same index and requires that they reference each other. It also checks their
 * animation groups, text widgets and model instances for readable extents. Success also needs at
 * least one text widget whose id matches the node id of requiredText.
 */
namespace EVROTEC.Accessibility.Core;

internal static class NativeLayoutValidation
{
    internal static bool Check(NativeMenuMemory memory, nint layout, string requiredText = "textName")
    {
        // The layout needs 0xd0 readable bytes and a nonzero ready byte at 68. Definitions are
        // reached through the resource at 0xc8, whose first pointer is the definition, with a
        // layer count at 8 and a list at 16.
        if (!Block(memory, layout, 0xd0, "layout.write.extent") || !memory.Read(layout, 68, out byte ready, "layout.write.ready") || ready is 0 ||
            !memory.Pointer(layout, 0xc8, out nint resource, "layout.write.resource") || !memory.Pointer(resource, 0, out nint definition, "layout.write.definition") ||
            !memory.Read(definition, 8, out int definitionLayers, "layout.write.layerCount") ||
            !memory.Pointer(definition, 16, out nint definitionList, "layout.write.layerDefinitions") ||
            !memory.Vector(layout, 104, 8, 32, out nint layers, out int instanceLayers, "layout.write.layers")) return false;
        // The definition count must be between 1 and the instance count. For example, 3
        // definitions with 5 instance layers pass, but 6 definitions would fail.
        if (definitionLayers <= 0 || definitionLayers > instanceLayers ||
            !Block(memory, definitionList, definitionLayers * 8, "layout.write.definitionSpan")) return memory.Fail("layout.write.layerBounds");
        bool textFound = false;
        for (int layer = 0; layer < definitionLayers; ++layer)
        {
            // Each instance must point back at its own definition at +64. Its animation vector
            // must be at least as long as the definition's group vector at 232.
            if (!memory.Pointer(layers, layer * 8, out nint instance, "layout.write.layer") ||
                !memory.Pointer(definitionList, layer * 8, out nint layerDefinition, "layout.write.layerDefinition") ||
                !memory.Read(instance, 64, out nint actualDefinition, "layout.write.actualDefinition") || actualDefinition != layerDefinition ||
                !Block(memory, layerDefinition, 0xf8, "layout.write.definitionExtent") || !memory.Read(layerDefinition, 128, out int modelNames, "layout.write.modelNames") ||
                modelNames is < 0 or > 32 || !memory.Vector(layerDefinition, 232, 8, 256, out nint groups, out int definitionAnimations, "layout.write.groups") ||
                !memory.Vector(instance, 72, 8, 256, out nint animations, out int animationCount, "layout.write.animations") || definitionAnimations > animationCount)
                return memory.Fail("layout.write.definitionMismatch");
            // Animation i must reference group definition i at +8, so the group order on both
            // sides must match.
            for (int index = 0; index < definitionAnimations; ++index)
                if (!memory.Pointer(groups, index * 8, out nint definitionGroup, "layout.write.groupDefinition") ||
                    !memory.Read(definitionGroup, 0, out uint groupId, "layout.write.groupId") || !memory.Pointer(animations, index * 8, out nint animation, "layout.write.animation") ||
                    !memory.Read(animation, 8, out nint actualGroup, "layout.write.actualGroup") || actualGroup != definitionGroup ||
                    !Block(memory, animation, 0x60, "layout.write.animationExtent")) return memory.Fail("layout.write.animationMismatch");
            // Text entries are 16 bytes, holding an id at 0 and a widget pointer at 8. Model
            // groups are 40 bytes, each with an instance vector at +8.
            if (!memory.Vector(instance, 0x90, 16, 4096, out nint runtimeText, out int textWidgets, "layout.write.texts") ||
                !memory.Vector(instance, 96, 40, 1024, out nint modelGroups, out int runtimeModelNames, "layout.write.models")) return false;
            for (int index = 0; index < textWidgets; ++index)
            {
                if (!memory.Read(runtimeText, index * 16, out uint textId, "layout.write.textId") ||
                    !memory.Pointer(runtimeText, index * 16 + 8, out nint widget, "layout.write.textWidget") || !Block(memory, widget, 0xc8, "layout.write.textExtent")) return false;
                // Only widgets whose id matches the required name are checked in depth.
                if (textId != NativeMenuText.NodeId(requiredText)) continue;
                textFound = true;
                // The resource and renderer pointers at 24 and 32 and the 13-byte parameter block
                // at 0xb8 must be readable, and the std::string at 0x90 must read.
                if (!memory.Pointer(widget, 24, out nint resourceText, "layout.write.textResource") ||
                    !memory.Pointer(widget, 32, out resourceText, "layout.write.textRenderer") ||
                    !memory.Pointer(widget, 0xb8, out nint parameters, "layout.write.textParameters") || !Block(memory, parameters, 13, "layout.write.textParametersExtent") ||
                    memory.StdString(widget + 0x90) is null) return false;
            }
            for (int model = 0; model < runtimeModelNames; ++model)
            {
                if (!memory.Vector(modelGroups + model * 40, 8, 8, 256, out nint modelInstances, out int modelCount, "layout.write.modelInstances")) return false;
                for (int index = 0; index < modelCount; ++index)
                    if (!memory.Pointer(modelInstances, index * 8, out nint modelInstance, "layout.write.modelInstance") || !Block(memory, modelInstance, 0x640, "layout.write.modelExtent")) return false;
            }
        }
        // A match in any layer is enough; with none, the result is whatever Fail returns.
        return textFound || memory.Fail("layout.write.captionMissing");
    }

    /// <summary>
    /// A null pointer or a non-positive length never counts as readable, and the failure is
    /// reported through Fail.
    /// </summary>
    private static bool Block(NativeMenuMemory memory, nint pointer, int bytes, string reason) =>
        bytes > 0 && pointer is not 0 && SafeMemory.IsReadable(pointer, bytes) || memory.Fail(reason);
}
