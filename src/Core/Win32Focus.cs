using System.Runtime.InteropServices;

namespace EVROTEC.Accessibility.Core;

/// <summary>
/// Whether our process owns the current foreground window — the spatial audio backends' gate, so the game
/// goes quiet when another window takes focus.
///
/// Process-scoped by design: at most one window is foreground at a time, so a PID test is the whole check.
/// </summary>
internal static class Win32Focus
{
    /// <summary>
    /// Cached once, as a process keeps its id for its lifetime. The cast to uint matches the out
    /// parameter of GetWindowThreadProcessId.
    /// </summary>
    private static readonly uint OurPid = (uint)Environment.ProcessId;

    /// <summary>
    /// True while the current foreground window belongs to this process.
    ///
    /// Fails closed (false) when there is no foreground window.
    /// </summary>
    public static bool IsGameFocused()
    {
        IntPtr hwnd = GetForegroundWindow();
        if (hwnd == nint.Zero)
            return false;

        // The returned thread id is discarded; only the owning process id is compared.
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid == OurPid;
    }

    [DllImport("user32.dll", SetLastError = false)]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = false)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
}
