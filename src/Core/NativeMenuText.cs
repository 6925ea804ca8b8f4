/*
 * Reads the text shown by a named node in a native UI layout. Node names are hashed to the ids
 * stored in each layer's node table. The first Read of a layout during a capture indexes every
 * layer's id-to-widget entries into the memory's TextLayouts cache, and later Reads of that layout
 * only look up the hash. A lookup yields the single text agreed on by all matching widgets, or an
 * empty string after reporting a failure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EVROTEC.Accessibility.Core
{
    internal static class NativeMenuText
    {
        internal static uint NodeId(string name)
        {
            // This is a reflected CRC-32 with polynomial 0xEDB88320 over the UTF-8 bytes, starting
            // from all ones but returning the register without the final inversion.
            uint crc = UInt32.MaxValue;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xedb88320);
            }
            return crc;
        }

        public static string Read(NativeMenuMemory memory, nint layout, string node, bool visibleOnly = false)
        {
            string field = "text." + node;
            if (!memory.TextLayouts.TryGetValue(layout, out var indexed))
            {
                if (!memory.Read(layout, 68, out byte ready, field + ".ready") || ready == 0 ||
                    !memory.Pointer(layout, 200, out var link, field + ".resource") ||
                    !memory.Pointer(link, 0, out var definition, field + ".definition") ||
                    !memory.Read(definition, 8, out int layerCount, field + ".layerCount") ||
                    !memory.Vector(layout, 104, 8, 128, out var layers,
                        out int layerSpan, field + ".layers")) return "";
                // The layer count comes from the definition and must fit within the layers vector
                // actually present.
                if (layerCount < 0 || layerCount > layerSpan) { memory.Fail(field + ".layerBounds"); return ""; }
                indexed = new();
                for (int layerIndex = 0; layerIndex < layerCount; layerIndex++)
                {
                    if (!memory.Pointer(layers, layerIndex * 8, out var layer, field + ".layer") ||
                        !memory.Vector(layer, 144, 16, 4096, out var nodes,
                            out int nodeCount, field + ".nodes")) return "";
                    var layerIds = new HashSet<uint>();
                    for (int i = 0; i < nodeCount; i++)
                    {
                        if (!memory.Read(nodes, i * 16, out uint id, field + ".id") ||
                            !memory.Read(nodes, i * 16 + 8, out nint widget, field + ".widget")) return "";
                        // Within one layer only the first node with a given id is kept. Across
                        // layers, widgets for the same id accumulate.
                        if (!layerIds.Add(id)) continue;
                        if (!indexed.TryGetValue(id, out var widgets)) indexed[id] = widgets = new();
                        widgets.Add(widget);
                    }
                }
                // Only a fully indexed layout is cached. Any earlier failure returns empty without
                // caching, so the next Read retries the walk.
                memory.TextLayouts.Add(layout, indexed);
            }
            if (!indexed.TryGetValue(NodeId(node), out var matching)) return "";
            string value = null;
            foreach (nint widget in matching)
            {
                if (visibleOnly)
                {
                    if (!memory.Read(widget, 57, out byte layerVisible, field + ".layerVisible") ||
                        !memory.Read(widget, 58, out byte textVisible,
                            field + ".textVisible")) return "";
                    // Hidden widgets are skipped rather than failing, so a node can resolve
                    // through whichever layer is currently shown.
                    if (layerVisible == 0 || textVisible == 0) continue;
                }
                string text = widget == 0 ? null : memory.StdString(widget + 144);
                if (text == null) { memory.Fail(field + ".value"); return ""; }
                // Several layers may carry the node. Identical text is accepted, while differing
                // text is rejected as ambiguous.
                if (value != null && value != text) { memory.Fail(field + ".ambiguousLayers"); return ""; }
                value = text;
            }
            return value ?? "";
        }

        /// <summary>
        /// The layout pointer sits at layoutOffset in the parts object, 24 by default.
        /// </summary>
        public static string Part(NativeMenuMemory memory, nint parts, string node, int layoutOffset = 24, bool visibleOnly = false) =>
            memory.Pointer(parts, layoutOffset, out var layout, "text.partsLayout") ? Read(memory, layout, node, visibleOnly) : "";
    }
}
