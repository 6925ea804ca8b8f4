using System.Reflection;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Tests;

/// <summary>
/// Unmanaged memory laid out as the game's structures (zeroed blocks, freed with the test), the
/// resolved state that the blank game image cannot give (set by reflection), and the game's text
/// tables, answered through <see cref="TextCapture"/>'s own lookups.
/// </summary>
internal sealed unsafe class Native : IDisposable
{
    private readonly List<nint> _blocks = [];

    public nint Block(int size)
    {
        nint block = (nint)NativeMemory.AllocZeroed((nuint)size);
        _blocks.Add(block);
        return block;
    }

    /// <summary>A NUL-terminated UTF-8 string, as the game's C strings.</summary>
    public nint String(string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");
        nint block = Block(bytes.Length);
        Marshal.Copy(bytes, 0, block, bytes.Length);
        return block;
    }

    /// <summary>A begin/end pointer pair at <paramref name="offset"/> over an array of the items.</summary>
    public void Vector(nint owner, int offset, params nint[] items)
    {
        nint array = Block(Math.Max(8, items.Length * 8));
        for (int i = 0; i < items.Length; i++) Set(array, i * 8, items[i]);
        Set(owner, offset, array);
        Set(owner, offset + 8, array + items.Length * 8);
    }

    public static void Set<T>(nint pointer, int offset, T value) where T : unmanaged => *(T*)(pointer + offset) = value;

    public static T Get<T>(nint pointer, int offset) where T : unmanaged => *(T*)(pointer + offset);

    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>Sets a static field or property (the resolved address, class or state) by name.</summary>
    public static void Static(Type type, string name, object? value)
    {
        if (type.GetField(name, Any) is { } field) field.SetValue(null, value);
        else type.GetProperty(name, Any)!.SetValue(null, value);
    }

    /// <summary>Sets an instance field or property by name.</summary>
    public static void Member(object target, string name, object? value)
    {
        Type type = target.GetType();
        while (type.GetField(name, Any) is null && type.GetProperty(name, Any) is null && type.BaseType is { } parent)
            type = parent;
        if (type.GetField(name, Any) is { } field) field.SetValue(target, value);
        else type.GetProperty(name, Any)!.SetValue(target, value);
    }

    public static object? Read(object target, string name)
    {
        Type type = target.GetType();
        while (type.GetField(name, Any) is null && type.GetProperty(name, Any) is null && type.BaseType is { } parent)
            type = parent;
        return type.GetField(name, Any) is { } field ? field.GetValue(target) : type.GetProperty(name, Any)!.GetValue(target);
    }

    /// <summary>
    /// Points a function field of <paramref name="target"/> (a Type for a static field) at
    /// <paramref name="function"/>: a delegate field (a resolved game function) is set to it, a hook
    /// field to a stand-in hook whose original function it is, as a detour calling on sees it.
    /// </summary>
    public static void Function(object target, string name, Delegate function)
    {
        Type type = target as Type ?? target.GetType();
        while (type.GetField(name, Any) is null && type.BaseType is { } parent) type = parent;
        FieldInfo field = type.GetField(name, Any)!;
        bool hook = field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(IHook<>);
        Type signature = hook ? field.FieldType.GetGenericArguments()[0] : field.FieldType;
        Delegate typed = Delegate.CreateDelegate(signature, function.Target, function.Method);
        field.SetValue(target is Type ? null : target,
            hook ? Activator.CreateInstance(typeof(Original<>).MakeGenericType(signature), typed) : typed);
    }

    /// <summary>Calls a private method (a detour or capture) of <paramref name="target"/> (a Type for a static one).</summary>
    public static object? Call(object target, string name, params object[] arguments)
    {
        Type type = target as Type ?? target.GetType();
        while (type.GetMethod(name, Any) is null && type.BaseType is { } parent) type = parent;
        try { return type.GetMethod(name, Any)!.Invoke(target is Type ? null : target, arguments); }
        catch (TargetInvocationException exception) { throw exception.InnerException!; }
    }

    public void Dispose()
    {
        foreach (nint block in _blocks) NativeMemory.Free((void*)block);
        _blocks.Clear();
    }

    // ----- the game's text tables --------------------------------------------------------------

    private static readonly Dictionary<(string Table, string Key), nint> Texts = [];
    private static readonly Native TextMemory = new();
    private static TextCapture? _capture;

    /// <summary>
    /// Puts <paramref name="text"/> in the game's table under a string key or a row id (its decimal
    /// text), and installs a <see cref="TextCapture"/> whose lookups answer from these tables.
    /// </summary>
    public static void Text(string table, string key, string text)
    {
        Texts[(table, key)] = TextMemory.String(text);
        if (TextCapture.Instance is { } current && current == _capture) return;
        var capture = _capture = new TextCapture();
        Hook(capture, "_stringHook", nameof(ByString));
        Hook(capture, "_idHook", nameof(ById));
        typeof(TextCapture).GetProperty("ManagerPtr")!.SetValue(capture, (nint)1);
        typeof(TextCapture).GetProperty("Instance")!.SetValue(null, capture);
    }

    private static void Hook(TextCapture capture, string field, string method)
    {
        FieldInfo hook = typeof(TextCapture).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!;
        Type lookup = hook.FieldType.GetGenericArguments()[0];
        var original = Delegate.CreateDelegate(lookup, typeof(Native).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!);
        hook.SetValue(capture, Activator.CreateInstance(typeof(Original<>).MakeGenericType(lookup), original));
    }

    private static nint ByString(nint manager, nint table, nint key, int flags) =>
        Texts.GetValueOrDefault((Marshal.PtrToStringUTF8(table)!, Marshal.PtrToStringUTF8(key)!));

    private static nint ById(nint manager, nint table, int row, int flags) =>
        Texts.GetValueOrDefault((Marshal.PtrToStringUTF8(table)!, row.ToString()));

    /// <summary>A hook whose original function is the test's own.</summary>
    private sealed class Original<T>(T function) : IHook<T>
    {
        public T OriginalFunction => function;
        public bool IsHookEnabled => true;
        public bool IsHookActivated => true;
        public IHook<T> Activate() => this;
        public void Enable() { }
        public void Disable() { }
    }
}
