using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Native;

/// <summary>
/// Result codes of the prism speech library. Only the codes the mod tests for are named; any other
/// value is shown through GetErrorString.
/// </summary>
internal enum PrismError
{
    Ok = 0,
    NotImplemented = 3,
    AlreadyInitialized = 15,
}

/// <summary>
/// P/Invoke bindings to prism.dll, the speech library with one context, a registry of backends
/// (screen readers and TTS engines) and backend handles created from it. Text goes out as UTF-8
/// and C bools as one byte.
/// </summary>
internal static class PrismInterop
{
    private const string Lib = "prism.dll";

    /// <summary>
    /// The library's configuration struct, filled in by prism_config_init and passed back
    /// unchanged. Only the version is named; Size covers the library's whole struct so the
    /// by-value return never writes past it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 56)]
    public struct PrismConfig
    {
        public byte Version;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismConfig prism_config_init();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint prism_init(ref PrismConfig cfg);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void prism_shutdown(nint ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint prism_registry_count(nint ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong prism_registry_id_at(nint ctx, nuint index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool prism_registry_exists(nint ctx, ulong id);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint prism_registry_create(nint ctx, ulong id);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint prism_registry_create_best(nint ctx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_registry_name(nint ctx, ulong id);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void prism_backend_free(nint backend);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_backend_name(nint backend);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong prism_backend_get_features(nint backend);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_initialize(nint backend);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_speak(nint backend,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.U1)] bool interrupt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_output(nint backend,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.U1)] bool interrupt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_stop(nint backend);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_set_volume(nint backend, float volume);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_set_rate(nint backend, float rate);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_refresh_voices(nint backend);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_count_voices(nint backend, out nuint count);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern PrismError prism_backend_get_voice_name(nint backend, nuint voiceId, out nint name);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_set_voice(nint backend, nuint voiceId);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern PrismError prism_backend_get_voice(nint backend, out nuint voiceId);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint prism_error_string(PrismError error);

    // The library owns the strings below; they are copied out and never freed here.

    public static string GetErrorString(PrismError error) =>
        Marshal.PtrToStringUTF8(prism_error_string(error)) ?? $"error {(int)error}";

    public static string GetRegistryName(nint ctx, ulong id) =>
        Marshal.PtrToStringUTF8(prism_registry_name(ctx, id)) ?? "";

    public static string GetBackendName(nint backend) =>
        Marshal.PtrToStringUTF8(prism_backend_name(backend)) ?? "";

    /// <summary>The voice's name, or null when the backend has no name for that index.</summary>
    public static string? GetVoiceName(nint backend, nuint index) =>
        prism_backend_get_voice_name(backend, index, out var name) == PrismError.Ok
            ? Marshal.PtrToStringUTF8(name)
            : null;
}
