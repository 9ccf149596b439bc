using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace ScamEscape.Tray;

/// <summary>
/// Registers Ctrl+Alt+E, the escape, with Windows on a message-only window, and the family's
/// alternate key (for example "Ctrl+Shift+F9") as a second way to it. Either raises Pressed.
/// </summary>
internal sealed class HotkeyWindow : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
    private const int EscapeId = 1, AlternateId = 2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    private readonly HwndSource _source;

    public event Action? Pressed;

    /// <summary>False when another program already holds Ctrl+Alt+E; the typed chord is the fallback then.</summary>
    public bool EscapeRegistered { get; }

    public HotkeyWindow()
    {
        // HWND_MESSAGE: a window that only receives messages, never shown.
        _source = new HwndSource(new HwndSourceParameters("ScamEscape hotkeys") { ParentWindow = -3 });
        _source.AddHook(WndProc);
        EscapeRegistered = RegisterHotKey(_source.Handle, EscapeId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT,
            (uint)KeyInterop.VirtualKeyFromKey(Key.E));
        if (!EscapeRegistered) Log.Warn("Ctrl+Alt+E is taken by another program; watching the keyboard instead");
    }

    /// <summary>Registers the family's alternate key; null or empty clears it.</summary>
    public void SetAlternate(string? text)
    {
        UnregisterHotKey(_source.Handle, AlternateId);
        if (string.IsNullOrWhiteSpace(text)) return;

        uint modifiers = MOD_NOREPEAT;
        Key key = Key.None;
        foreach (string part in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": modifiers |= MOD_CONTROL; break;
                case "alt": modifiers |= MOD_ALT; break;
                case "shift": modifiers |= MOD_SHIFT; break;
                case [>= '0' and <= '9']: key = Key.D0 + (part[0] - '0'); break;
                default:
                    if (!Enum.TryParse(part, ignoreCase: true, out key)) key = Key.None;
                    break;
            }
        }
        if (key == Key.None || !RegisterHotKey(_source.Handle, AlternateId, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
            Log.Warn("Couldn’t register the alternate escape key " + text);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam is EscapeId or AlternateId)
        {
            handled = true;
            Pressed?.Invoke();
        }
        return 0;
    }

    public void Dispose()
    {
        UnregisterHotKey(_source.Handle, EscapeId);
        UnregisterHotKey(_source.Handle, AlternateId);
        _source.Dispose();
    }
}
