/*
 * Announces battle speed changes by hooking the native function that displays the speed. The hook
 * lets the game run first. CaptureDisplay then records the speed for each console object. On a
 * change for a console marked Ready, it reads the label and template texts, asks a resolved native
 * function for the multiplier, and posts the combined text. Reset and Ready let the owning menu
 * decide when changes are spoken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using EVROTEC.Accessibility.Core;
using Reloaded.Hooks.Definitions;
namespace EVROTEC.Accessibility.Handlers;
internal sealed class BattleSpeedHandler : IDisposable {
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void DisplayDelegate(nint console, int speed);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DefineDelegate(int id);
    private IHook<DisplayDelegate>? _display;
    private DefineDelegate? _define;
    private readonly NativeMenuMemory _memory = new("BattleSpeed", false);
    /// <summary>
    /// Last speed seen per console. The first value for a console is recorded but not spoken.
    /// </summary>
    private readonly Dictionary<nint, int> _speeds = new();
    /// <summary>
    /// Consoles whose speed changes may be announced; Ready adds them and Reset removes them.
    /// </summary>
    private readonly HashSet<nint> _ready = new();

    internal static nuint DisplayFunction() => Resolver.ByStrings("battle.speedDisplay", "textKh02Multi", "textKh02MultiSub");
    internal static nuint DefineFunction() => Resolver.CalleeUsing(
        "battle.speedMultiplier", DisplayFunction(), "ui_define_int");

    public static BattleSpeedHandler? Initialize(IReloadedHooks hooks) {
        var display = DisplayFunction();
        var define = DefineFunction();
        if (display == 0 || define == 0) return null;
        // The multiplier function is called directly through a delegate, not hooked.
        var handler = new BattleSpeedHandler { _define = Marshal.GetDelegateForFunctionPointer<DefineDelegate>((nint)define) };
        handler._display = hooks.CreateHook<DisplayDelegate>(handler.Display, (long)Resolver.HookTarget(display));
        handler._display.Activate(); handler._display.Enable(); return handler;
    }
    internal void Reset(nint menu) { _speeds.Remove(menu); _ready.Remove(menu); }

    internal void Ready(nint menu) => _ready.Add(menu);
    private void Display(nint console, int speed) { _display!.OriginalFunction(console, speed); CaptureDisplay(console, speed); }

    internal void CaptureDisplay(nint console, int speed) {
        try {
            // changed needs an earlier, different value, so the first display after Reset stays
            // silent.
            bool changed = _speeds.TryGetValue(console, out int previous) && previous != speed;
            // Speeds outside 0..3 are reported as failures and are not stored.
            if (speed is < 0 or > 3) { _memory.Fail("speed.bounds"); return; }
            _speeds[console] = speed;
            if (!changed || !_ready.Contains(console)) return;
            using var session = _memory.BeginReadScope();
            _memory.BeginCapture();
            if (!_memory.Pointer(console, 0x70, out var layout, "speed.layout")) return;
            string label = NativeMenuText.Read(_memory, layout, "textKh02");
            // The id passed is 50 plus the speed, so speed 2 asks for id 52.
            int multiplier = _define!(50 + speed);
            string template = NativeMenuText.Read(_memory, layout, "textKh02Multi");
            string text = Format(label, template, multiplier);
            if (text.Length == 0) { _memory.Fail("speed.textNotPopulated"); return; }
            NativeAnnouncements.Post(text);
            Logger.Log("BattleSpeed", $"changed {previous} -> {speed}, multiplier={multiplier}");
        } catch (Exception ex) { _memory.Fail("speed.display: " + ex.Message); }
    }

    /// <summary>
    /// Returns an empty string unless the label has text, the template contains {n0} and the
    /// multiplier is positive. For example, template "x{n0}" with multiplier 4 becomes "x4", joined
    /// after the label.
    /// </summary>
    internal static string Format(string label, string template, int multiplier) {
        if (string.IsNullOrWhiteSpace(label) || !template.Contains("{n0}") || multiplier <= 0) return "";
        return MenuText.Join(label, template.Replace("{n0}", multiplier.ToString(CultureInfo.CurrentCulture)));
    }

    public void Dispose() => _display?.Disable();
}
