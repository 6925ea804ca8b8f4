using System;
using System.Collections.Generic;
using System.Linq;
using Reloaded.Hooks.Definitions;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Speaks a system-message WINDOW by CAPTURING the text the game writes into it.
///
/// The message setter is hooked, and the text is read immediately after the setter
/// returns, still on the thread that wrote it. Nothing is cached as a pointer; only
/// the speakable string is kept.
/// </summary>
internal sealed class MessageTextSource : IDisposable
{
    internal enum Layout
    {
        Window,
        Selection,
    }

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate void SetMessageDelegate(nint window, nint request);

    private readonly string _owner;
    private readonly NativeMenuMemory _memory;

    private volatile string? _message;
    private volatile int _version;

    /// <summary>The latest captured message. Written by the window hook.</summary>
    public string? Message => _message;

    /// <summary>Bumps on every capture so a poller can tell a fresh message from a stale one without locks.</summary>
    public int Version => _version;
    private readonly List<Binding> _bindings = new();
    public MessageTextSource(string owner)
    {
        _owner = owner;
        _memory = new NativeMenuMemory(owner);
    }

    public bool Bound => _bindings.Count > 0;

    public void Bind(IReloadedHooks hooks, string label, nuint setter, Layout layout = Layout.Window)
    {
        if (setter == 0)
        {
            Logger.Log(_owner, $"WARN: {label} unresolved — messages via that layout will not be spoken");
            return;
        }

        var binding = new Binding(this, layout);
        try
        {
            binding.Hook = hooks.CreateHook<SetMessageDelegate>(binding.Detour, (long)setter);
            binding.Hook.Activate();
            binding.Hook.Enable();
        }
        catch (Exception e)
        {
            Logger.Log(_owner, $"WARN: {label} hook at 0x{setter:X16} failed: {e.Message}");
            return;
        }
        _bindings.Add(binding);
        Logger.Log(_owner, $"{label} bound at 0x{setter:X16}");
    }

    /// <summary>
    /// Read the text the setter just built into the window, on the same thread that built
    /// it, so the dialog's lifetime post-build is irrelevant — nothing is cached as a
    /// pointer, only the speakable string.
    /// </summary>
    internal void CaptureBuilt(nint window, Layout layout, bool built)
    {
        string? text = null;
        try
        {
            if (built)
            {
                using var scope = _memory.BeginReadScope();
                _memory.BeginCapture();
                text = ReadMessage(window, layout);
            }
            else
            {
                _memory.Fail("message.setterDidNotBuild");
            }
        }
        catch (Exception e)
        {
            _memory.Fail("message.capture: " + e.Message);
        }
        finally
        {
            _message = text;
            // _version++ on a volatile field is not atomic; with one writing hook thread per
            // source the count still moves on each capture.
            _version++;
            // Called again after the read so the next capture starts from a fresh state, whatever
            // this one did.
            _memory.BeginCapture();
        }
        Logger.Debug(_owner, "message: " + (text ?? "unavailable"));
    }

    private string? ReadMessage(nint window, Layout layout)
    {
        // Selection windows keep the text pointer at 0x20, plain windows at 0x18.
        int body = layout == Layout.Selection
            ? 0x20
            : 0x18;
        if (!_memory.Pointer(window, body, out var text, "message.layout"))
            return null;
        string bodyText = NativeMenuText.Read(_memory, text, "textMsg");
        if (string.IsNullOrWhiteSpace(bodyText))
        {
            // No body: speak nothing rather than a stale name or option line.
            _memory.Fail("message.body");
            return null;
        }
        var parts = new List<string> { bodyText };
        if (layout == Layout.Window)
        {
            if (!_memory.Read(window, 0x28, out int kind, "message.windowKind"))
                return null;
            // Only kinds 0 and 1 are accepted; kind 1 adds the name line after the body.
            if (kind is not (0 or 1))
            {
                _memory.Fail("message.windowKindBounds");
                return null;
            }
            if (kind == 1)
                parts.Add(NativeMenuText.Read(_memory, text, "textName"));
        }
        else
        {
            if (!_memory.Read(window, 0x4C, out int count, "message.itemCount"))
                return null;
            if (count < 0) { _memory.Fail("message.itemCountBounds"); return null; }
            // At most eight option rows are read (textItem01 to textItem08), whatever count says.
            int textRows = Math.Min(count, 8);
            for (int i = 1; i <= textRows; i++)
            {
                string itemText = NativeMenuText.Read(_memory, text, $"textItem{i:00}");
                // One blank option rejects the whole message so a partial option list is never
                // spoken.
                if (string.IsNullOrWhiteSpace(itemText)) { _memory.Fail("message.item" + i); return null; }
                parts.Add(itemText);
            }
        }
        return string.Join("\n", parts.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    public void Dispose()
    {
        foreach (var binding in _bindings)
            binding.Hook?.Disable();
        _bindings.Clear();
    }

    private sealed class Binding
    {
        private readonly MessageTextSource _source;
        private readonly Layout _layout;
        public IHook<SetMessageDelegate>? Hook;

        public Binding(MessageTextSource source, Layout layout)
        {
            _source = source;
            _layout = layout;
        }

        public void Detour(nint window, nint request)
        {
            // Without FormattedText the window is still built, but capture is marked as failed and
            // the message is cleared.
            if (!FormattedText.Available)
            {
                Hook!.OriginalFunction(window, request);
                _source.CaptureBuilt(window, _layout, built: false);
                return;
            }
            FormattedText.Begin();
            try
            {
                Hook!.OriginalFunction(window, request);
            }
            finally
            {
                bool built = FormattedText.End() is not null;
                _source.CaptureBuilt(window, _layout, built);
            }
        }
    }
}
