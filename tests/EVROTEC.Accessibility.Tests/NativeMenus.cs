using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// A <see cref="NativeMenuHandler"/> as the game drives it (its Initialize and Update detours, then
/// the frame), and the native pieces its captures read: text layouts, list cursors,
/// pooled cells, state pairs and std::strings.
/// </summary>
internal static class NativeMenus
{
    /// <summary>The vftable that Install would take from the menu's resolved class.</summary>
    public const nuint Vtable = 0x7100;

    /// <summary>Install's resolved state: the class vftable and hooks whose originals return at once.</summary>
    public static T Installed<T>(T handler) where T : NativeMenuHandler
    {
        Native.Member(handler, "_vtable", Vtable);
        Native.Function(handler, "_init", new Action<nint>(_ => { }));
        Native.Function(handler, "_update", new Action<nint, float>((_, _) => { }));
        Native.Function(handler, "_destroy", new Func<nint, uint, nint>((_, _) => 0));
        Native.Member(handler, "_installed", true);
        return handler;
    }

    /// <summary>A menu instance of the handler's class: its vftable at 0, not stopped.</summary>
    public static nint Menu(this Native native, int size)
    {
        nint menu = native.Block(size);
        Native.Set(menu, 0, Vtable);
        return menu;
    }

    /// <summary>The game opening the menu (its Initialize detour).</summary>
    public static void Open(this NativeMenuHandler handler, nint menu) => Native.Call(handler, "Initialize", menu);

    /// <summary>One game update of the menu, then the frame that speaks what it captured.</summary>
    public static void Frame(this NativeMenuHandler handler, nint menu)
    {
        Native.Call(handler, "Update", menu, 0f);
        handler.OnFrame();
    }

    /// <summary>A settled state: current and requested equal at <paramref name="offset"/>.</summary>
    public static void State(nint owner, int offset, int state)
    {
        Native.Set(owner, offset, state);
        Native.Set(owner, offset + 4, state);
    }

    /// <summary>
    /// A ready text layout of one layer whose nodes (ids: CRC-32 of the node name) hold visible
    /// widgets with the texts.
    /// </summary>
    public static nint Layout(this Native native, params (string Node, string Text)[] texts)
    {
        nint layout = native.Block(208), link = native.Block(8), definition = native.Block(16);
        nint layer = native.Block(160), nodes = native.Block(Math.Max(16, texts.Length * 16));
        Native.Set(layout, 68, (byte)1);
        Native.Set(layout, 200, link);
        Native.Set(link, 0, definition);
        Native.Set(definition, 8, 1);
        native.Vector(layout, 104, layer);
        for (int i = 0; i < texts.Length; i++)
        {
            nint widget = native.Block(176);
            Native.Set(widget, 57, (ushort)0x0101);
            native.StdString(widget + 144, texts[i].Text);
            Native.Set(nodes, i * 16, Core.NativeMenuText.NodeId(texts[i].Node));
            Native.Set(nodes, i * 16 + 8, widget);
        }
        Native.Set(layer, 144, nodes);
        Native.Set(layer, 152, nodes + texts.Length * 16);
        return layout;
    }

    /// <summary>A parts object with its text layout at <paramref name="offset"/>.</summary>
    public static nint Parts(this Native native, int offset, params (string Node, string Text)[] texts)
    {
        nint parts = native.Block(Math.Max(offset + 8, 0x200));
        Native.Set(parts, offset, native.Layout(texts));
        return parts;
    }

    /// <summary>
    /// A list component whose controller's cursor is at <paramref name="index"/> of
    /// <paramref name="count"/> entries, the entry under it carrying <paramref name="payload"/>.
    /// </summary>
    public static nint Cursor(this Native native, int index, int count, nint payload = 0)
    {
        nint component = native.Block(0x70), controller = native.Block(0x28);
        nint entries = native.Block(Math.Max(16, count * 16));
        Native.Set(component, 0x18, controller);
        Native.Set(controller, 0x8, entries);
        Native.Set(controller, 0x10, entries + count * 16);
        Native.Set(controller, 0x20, index);
        Native.Set(component, 0x6c, count);
        if (index >= 0 && index < count) Native.Set(entries, index * 16 + 8, payload);
        return component;
    }

    /// <summary>A cursor entry's payload naming row <paramref name="id"/> at offset 8.</summary>
    public static nint Row(this Native native, int id)
    {
        nint row = native.Block(0x40);
        Native.Set(row, 8, id);
        return row;
    }

    /// <summary>A cell pool holding one in-use record with the row id and its cell.</summary>
    public static nint Pool(this Native native, int id, nint cell)
    {
        nint pool = native.Block(24), record = native.Block(16);
        Native.Set(record, 0, id);
        Native.Set(record, 4, (byte)1);
        Native.Set(record, 8, cell);
        native.Vector(pool, 8, record);
        return pool;
    }

    /// <summary>A 32-byte std::string at <paramref name="at"/>: inline up to 15 bytes, else on the heap.</summary>
    public static void StdString(this Native native, nint at, string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        if (bytes.Length > 15) Native.Set(at, 0, native.String(text));
        else System.Runtime.InteropServices.Marshal.Copy(bytes, 0, at, bytes.Length);
        Native.Set(at, 0x10, (long)bytes.Length);
        Native.Set(at, 0x18, (long)Math.Max(15, bytes.Length));
    }
}
