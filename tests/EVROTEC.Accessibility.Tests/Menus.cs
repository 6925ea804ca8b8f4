using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using EVROTEC.Accessibility.Core;
using EVROTEC.Accessibility.Handlers;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// A <see cref="NativeMenuHandler"/> joined as Program joins it, over hooks whose original functions
/// do nothing: the game's Initialize and Update calls reach its detours and the frame its OnFrame.
/// Also the native menu parts its captures read: text layouts, list cursors, cell pools, states.
/// </summary>
internal static class Menus
{
    /// <summary>The menu class's vtable, as its resolved class would give it.</summary>
    public const nuint Vtable = 0x7000;

    private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>Installs the handler and opens <paramref name="menu"/> through its Initialize detour.</summary>
    public static void Open(NativeMenuHandler handler, nint menu)
    {
        Native.Set(menu, 0, Vtable);
        Native.Member(handler, "_vtable", Vtable);
        foreach (string name in new[] { "_init", "_update", "_destroy" })
        {
            FieldInfo field = typeof(NativeMenuHandler).GetField(name, Instance)!;
            Type function = field.FieldType.GetGenericArguments()[0];
            MethodInfo invoke = function.GetMethod("Invoke")!;
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var original = Expression.Lambda(function, Expression.Default(invoke.ReturnType), parameters).Compile();
            field.SetValue(handler, Activator.CreateInstance(typeof(Native.Original<>).MakeGenericType(function), original));
        }
        Native.Member(handler, "_installed", true);
        typeof(NativeMenuHandler).GetMethod("Initialize", Instance)!.Invoke(handler, [menu]);
    }

    /// <summary>One game update of the menu through the Update detour, then one frame.</summary>
    public static void Frame(NativeMenuHandler handler, nint menu)
    {
        typeof(NativeMenuHandler).GetMethod("Update", Instance)!.Invoke(handler, [menu, 1 / 60f]);
        handler.OnFrame();
    }

    /// <summary>A state machine at <paramref name="offset"/> settled in <paramref name="state"/> (current and requested).</summary>
    public static void State(nint menu, int offset, int state)
    {
        Native.Set(menu, offset, state);
        Native.Set(menu, offset + 4, state);
    }

    /// <summary>
    /// A ready one-layer text layout whose nodes (keyed by the name's hash) hold the texts in
    /// visible widgets.
    /// </summary>
    public static nint Layout(this Native native, params (string Node, string Text)[] texts)
    {
        nint layout = native.Block(208), link = native.Block(8), definition = native.Block(16);
        nint layer = native.Block(160), nodes = native.Block(16 * Math.Max(1, texts.Length));
        Native.Set<byte>(layout, 68, 1);
        Native.Set(layout, 200, link);
        Native.Set(link, 0, definition);
        Native.Set(definition, 8, 1);
        native.Vector(layout, 104, layer);
        for (int i = 0; i < texts.Length; i++)
        {
            nint widget = native.Block(176);
            Native.Set<ushort>(widget, 57, 0x0101);
            // The widget's std::string: inline up to 15 bytes, else a heap pointer.
            byte[] bytes = Encoding.UTF8.GetBytes(texts[i].Text);
            if (bytes.Length > 15) Native.Set(widget, 144, native.String(texts[i].Text));
            else System.Runtime.InteropServices.Marshal.Copy(bytes, 0, widget + 144, bytes.Length);
            Native.Set(widget, 160, (long)bytes.Length);
            Native.Set(widget, 168, (long)Math.Max(15, bytes.Length));
            Native.Set(nodes, i * 16, NativeMenuText.NodeId(texts[i].Node));
            Native.Set(nodes, i * 16 + 8, widget);
        }
        Native.Set(layer, 144, nodes);
        Native.Set(layer, 152, nodes + 16 * texts.Length);
        return layout;
    }

    /// <summary>Parts holding a text layout at <paramref name="offset"/>.</summary>
    public static nint Parts(this Native native, int offset, params (string Node, string Text)[] texts)
    {
        nint parts = native.Block(offset + 8);
        Native.Set(parts, offset, native.Layout(texts));
        return parts;
    }

    /// <summary>
    /// A list component (0xA0 bytes) whose cursor stands on <paramref name="index"/> of the rows'
    /// payloads, with the shown count.
    /// </summary>
    public static nint List(this Native native, int index, int count, params nint[] payloads)
    {
        nint component = native.Block(0xA0), controller = native.Block(0x30), entries = native.Block(16 * payloads.Length);
        for (int i = 0; i < payloads.Length; i++) Native.Set(entries, i * 16 + 8, payloads[i]);
        Native.Set(component, 0x18, controller);
        Native.Set(controller, 0x8, entries);
        Native.Set(controller, 0x10, entries + 16 * payloads.Length);
        Native.Set(controller, 0x20, index);
        Native.Set(component, 0x6c, count);
        return component;
    }

    /// <summary>A cell pool whose in-use records map ids to cells.</summary>
    public static nint Pool(this Native native, params (int Id, nint Cell)[] cells)
    {
        nint pool = native.Block(24);
        native.Vector(pool, 8, cells.Select(cell =>
        {
            nint record = native.Block(16);
            Native.Set(record, 0, cell.Id);
            Native.Set<byte>(record, 4, 1);
            Native.Set(record, 8, cell.Cell);
            return record;
        }).ToArray());
        return pool;
    }

    /// <summary>A row payload with ints at the given offsets (ids, indexes, render kinds).</summary>
    public static nint Row(this Native native, params (int Offset, int Value)[] values)
    {
        nint row = native.Block(16);
        foreach (var (offset, value) in values) Native.Set(row, offset, value);
        return row;
    }
}
