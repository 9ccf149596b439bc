/*
 * Wraps a few user32 calls for looking at the desktop. TopLevelWindows walks every top-level
 * window through an EnumWindows callback and keeps the visible, titled ones with their process
 * ids. GetWindowText reads a title into a buffer sized from the reported length.
 * IsRemoteDesktopSession asks GetSystemMetrics whether this session is a Remote Desktop session.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ScamEscape.Tray.Native;

/// <summary>The window calls the monitor needs to see what is on the desktop.</summary>
internal static class Win32
{
    /// <summary>
    /// GetSystemMetrics index that returns nonzero when the calling session is a remote session.
    /// </summary>
    private const int SM_REMOTESESSION = 0x1000;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>Visible top-level windows with a title, and the process each belongs to.</summary>
    public static List<(nint Hwnd, int Pid, string Title)> TopLevelWindows()
    {
        var windows = new List<(nint, int, string)>();
        // The callback returns true for every window so the enumeration goes on to the end;
        // returning false would stop it early.
        EnumWindows((hwnd, _) =>
        {
            if (IsWindowVisible(hwnd) && GetWindowText(hwnd) is { Length: > 0 } title)
            {
                // Only the process id output is kept; the returned thread id is ignored.
                GetWindowThreadProcessId(hwnd, out uint pid);
                windows.Add((hwnd, (int)pid, title));
            }
            return true;
        }, 0);
        return windows;
    }

    public static string GetWindowText(nint hwnd)
    {
        // One extra slot for the terminating null, which GetWindowTextW counts within maxCount. An
        // untitled window gets capacity 1 and yields "", which TopLevelWindows skips.
        var text = new StringBuilder(GetWindowTextLengthW(hwnd) + 1);
        GetWindowTextW(hwnd, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>True when this session itself is a Remote Desktop session.</summary>
    public static bool IsRemoteDesktopSession() => GetSystemMetrics(SM_REMOTESESSION) != 0;
}
