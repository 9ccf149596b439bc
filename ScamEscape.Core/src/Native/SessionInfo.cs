using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ScamEscape.Core.Native;

/// <summary>Logon times via Remote Desktop Services.</summary>
public static class SessionInfo
{
    /// <summary>
    /// The logon time of a session, from Remote Desktop Services, or null when it is not available.
    /// </summary>
    public static DateTimeOffset? LogonTime(int sessionId)
    {
        const int wtsSessionInfo = 24; // WTSSessionInfo

        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, wtsSessionInfo, out var buffer, out var bytes))
            return null;
        try
        {
            try
            {
                // A short buffer would make PtrToStructure read past the returned memory, so
                // anything smaller than the struct counts as unavailable.
                if (bytes < Marshal.SizeOf<WTSINFOW>()) return null;
                var info = Marshal.PtrToStructure<WTSINFOW>(buffer);
                // Zero means the session has no logon time; a zero FILETIME would otherwise turn
                // into a real date and give a false key.
                return info.LogonTime > 0 ? DateTimeOffset.FromFileTime(info.LogonTime) : null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null; // FromFileTime rejects values beyond the representable range
            }
        }
        finally
        {
            // The buffer is owned by Remote Desktop Services and is freed here whether or not
            // parsing succeeded.
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// A key for the current sign-in: the session id with its logon time, or with the boot time
    /// (to the minute) when no logon time is known.
    /// </summary>
    public static string CurrentSignInKey()
    {
        // The key uses the session of this process, so two sessions on one machine get different
        // keys.
        var sessionId = Process.GetCurrentProcess().SessionId;
        var logon = LogonTime(sessionId);
        return logon is { } signedIn
            ? $"{sessionId}|{signedIn.UtcTicks}"
            : $"{sessionId}|boot {DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64):yyyy-MM-ddTHH:mm}";
    }

    /// <summary>
    /// Field order and string lengths must match the native layout exactly; a change shifts
    /// LogonTime to the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOW
    {
        public int State, SessionId;
        public int IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames;
        public int IncomingCompressedBytes, OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)] public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        public long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(
        IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
