using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ScamEscape.Tray.Native;

/// <summary>
/// Keeps ScamEscape's windows out of screen capture, so a caller watching through a remote-control
/// program can't see the warnings or the escape. While ScamEscape may be seen (setup mode, or the
/// family let a helper see it for a while) every window shows normally, and so does a window
/// opened for the helper.
/// </summary>
internal static class CaptureShield
{
    private const uint WDA_NONE = 0x00;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>Open protected windows, and whether each was opened for the helper.</summary>
    private static readonly Dictionary<Window, bool> OpenWindows = [];
    private static bool _visibleToRemote;

    /// <summary>Raised when ScamEscape becomes visible to remote helpers or hidden again.</summary>
    public static event Action? ModeChanged;

    public static void Protect(Window window, bool visibleToRemoteHelper = false)
    {
        OpenWindows[window] = visibleToRemoteHelper;
        window.SourceInitialized += (_, _) => Apply(window);
        window.Closed += (_, _) => OpenWindows.Remove(window);
        Apply(window);
    }

    public static void SetVisibleToRemote(bool visible)
    {
        bool changed = visible != _visibleToRemote;
        _visibleToRemote = visible;
        foreach (var window in OpenWindows.Keys.ToList()) Apply(window);
        if (changed) ModeChanged?.Invoke();
    }

    /// <summary>
    /// The warnings' extra paragraph: the person connected can't see this message. Empty when they
    /// can: ScamEscape is visible, or this is plain Remote Desktop, which shows them the whole screen.
    /// </summary>
    public static string OnlyYouCanSee(bool rdp) => _visibleToRemote || rdp
        ? ""
        : "The person connected to this computer can’t see this message. Only you can.";

    private static void Apply(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0 || !OpenWindows.TryGetValue(window, out bool forHelper)) return;
        if (!SetWindowDisplayAffinity(hwnd, forHelper || _visibleToRemote ? WDA_NONE : WDA_EXCLUDEFROMCAPTURE))
            Log.Warn("Couldn’t set capture protection: error " + Marshal.GetLastWin32Error());
    }
}
