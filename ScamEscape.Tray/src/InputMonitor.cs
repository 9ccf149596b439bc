using System.Runtime.InteropServices;

namespace ScamEscape.Tray;

/// <summary>
/// Low-level keyboard and mouse hooks, on a thread of their own so a busy UI never delays input.
/// They note when input last came from another program (how a remote-control tool drives the
/// computer), type the escape chord when the Ctrl+Alt+E hotkey couldn't be registered, and spot
/// the developer-tools shortcuts. Events are raised on the hook thread.
/// </summary>
internal sealed class InputMonitor : IDisposable
{
    private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_QUIT = 0x0012;
    private const uint LLKHF_INJECTED = 0x10, LLKHF_ALTDOWN = 0x20, LLMHF_INJECTED = 0x01;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_F12 = 0x7B;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT { public uint VkCode, ScanCode, Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public int X, Y; public uint MouseData, Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public nint Hwnd; public uint Message; public nint WParam, LParam; public uint Time; public int X, Y; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessageW(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    // Kept in fields so the collector never frees a callback Windows still calls.
    private readonly HookProc _keyboardProc;
    private readonly HookProc _mouseProc;
    private readonly Thread _thread;
    private uint _threadId;
    private long _lastInjected;

    /// <summary>Whether the real hotkey is in place; only when it isn't is the typed chord an escape.</summary>
    public volatile bool HotkeyRegistered;

    public event Action? EscapeChordPressed;
    public event Action? DevToolsShortcutPressed;

    public InputMonitor()
    {
        _keyboardProc = OnKeyboard;
        _mouseProc = OnMouse;
        _thread = new Thread(Run) { IsBackground = true, Name = "ScamEscape input hooks" };
        _thread.Start();
    }

    /// <summary>Whether input came from another program within the last <paramref name="span"/>.</summary>
    public bool InjectedInputWithin(TimeSpan span)
    {
        long last = Interlocked.Read(ref _lastInjected);
        return last != 0 && Environment.TickCount64 - last <= span.TotalMilliseconds;
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        nint module = GetModuleHandleW(null);
        nint keyboard = SetWindowsHookExW(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        nint mouse = SetWindowsHookExW(WH_MOUSE_LL, _mouseProc, module, 0);
        if (keyboard == 0 || mouse == 0) Log.Warn("Couldn’t watch the keyboard and mouse: error " + Marshal.GetLastWin32Error());
        // Low-level hooks are called through this thread's message loop; WM_QUIT ends it.
        while (GetMessageW(out _, 0, 0, 0) > 0) { }
        if (keyboard != 0) UnhookWindowsHookEx(keyboard);
        if (mouse != 0) UnhookWindowsHookEx(mouse);
    }

    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if ((key.Flags & LLKHF_INJECTED) != 0) Interlocked.Exchange(ref _lastInjected, Environment.TickCount64);
            if (wParam is WM_KEYDOWN or WM_SYSKEYDOWN)
            {
                bool ctrl = GetAsyncKeyState(VK_CONTROL) < 0;
                bool shift = GetAsyncKeyState(VK_SHIFT) < 0;
                bool alt = (key.Flags & LLKHF_ALTDOWN) != 0;
                if (key.VkCode == 'E' && ctrl && alt && !HotkeyRegistered)
                    EscapeChordPressed?.Invoke();
                else if (key.VkCode == VK_F12 || (ctrl && shift && key.VkCode is 'I' or 'J' or 'C'))
                    DevToolsShortcutPressed?.Invoke();
            }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam).Flags & LLMHF_INJECTED) != 0)
            Interlocked.Exchange(ref _lastInjected, Environment.TickCount64);
        return CallNextHookEx(0, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_threadId != 0) PostThreadMessageW(_threadId, WM_QUIT, 0, 0);
    }
}
