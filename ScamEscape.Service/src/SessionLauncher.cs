/*
 * Starts a program on a logged-on user's desktop from a service running in session 0.
 * ActiveUserSessions supplies the ids of active sessions other than 0, and LaunchInSession takes
 * one of them, gets that session's user token, duplicates it as a primary token, builds the user's
 * environment block and starts the executable on the interactive desktop under that token.
 * LogonTime only forwards to a core helper. The tokens, environment block and session buffer it
 * obtains are released before each method returns.
 */
using System.Runtime.InteropServices;

namespace ScamEscape.Service;

/// <summary>
/// Starts a process inside a user's interactive session from the
/// Session 0 service, so a granted remote tool (e.g. RustDesk)
/// shows its window on the user's desktop.
/// </summary>
internal static class SessionLauncher
{
	#region Structs / Constants

	/// <summary>
	/// Compared with WTS_SESSION_INFO.State; 0 is the active state of the WTS connect-state
	/// enumeration.
	/// </summary>
	private const int WTSActive = 0;

	/// <summary>
	/// Entries are read by pointer arithmetic, so field order and sizes must match the native
	/// struct exactly.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
	private struct WTS_SESSION_INFO
	{
		public int    SessionId;
		public IntPtr WinStationName;
		public int    State;
	}

	[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Unicode )]
	private struct STARTUPINFO
	{
		public int    cb;
		public string? lpReserved;
		public string? lpDesktop;
		public string? lpTitle;
		public int    dwX, dwY, dwXSize, dwYSize;
		public int    dwXCountChars, dwYCountChars;
		public int    dwFillAttribute;
		public int    dwFlags;
		public short  wShowWindow;
		public short  cbReserved2;
		public IntPtr lpReserved2;
		public IntPtr hStdInput, hStdOutput, hStdError;
	}

	[StructLayout( LayoutKind.Sequential )]
	private struct PROCESS_INFORMATION
	{
		public IntPtr hProcess, hThread;
		public int dwProcessId, dwThreadId;
	}

	#endregion

	#region P/Invoke

	[DllImport( "wtsapi32.dll", SetLastError = true )]
	private static extern bool WTSEnumerateSessionsW( IntPtr server, int reserved, int version, out IntPtr sessions, out int count );

	[DllImport( "wtsapi32.dll" )]
	private static extern void WTSFreeMemory( IntPtr memory );

	[DllImport( "wtsapi32.dll", SetLastError = true )]
	private static extern bool WTSQueryUserToken( int sessionId, out IntPtr token );

	[DllImport( "advapi32.dll", SetLastError = true )]
	private static extern bool DuplicateTokenEx( IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken );

	[DllImport( "userenv.dll", SetLastError = true )]
	private static extern bool CreateEnvironmentBlock( out IntPtr environment, IntPtr token, bool inherit );

	[DllImport( "userenv.dll", SetLastError = true )]
	private static extern bool DestroyEnvironmentBlock( IntPtr environment );

	[DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
	private static extern bool CreateProcessAsUserW( IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation );

	[DllImport( "kernel32.dll" )]
	private static extern bool CloseHandle( IntPtr handle );

	#endregion

	#region Methods

	/// <summary>
	/// The moment a session's user logged on - used to pin a support grant to the session it was
	/// queued for, so it can't carry over to a different user who later logs into the same session.
	/// </summary>
	public static DateTimeOffset? LogonTime( int sessionId )
		=> ScamEscape.Core.Native.SessionInfo.LogonTime( sessionId );

	public static List<int> ActiveUserSessions()
	{
		var result = new List<int>();
		// Version must be 1. If enumeration fails, callers simply see no sessions.
		if( !WTSEnumerateSessionsW( IntPtr.Zero, 0, 1, out var sessions, out var count ) )
			return result;
		try
		{
			// Entries lie back to back; with 64-bit pointers the size is 24 bytes, so entry 2
			// starts 48 bytes in.
			int size = Marshal.SizeOf<WTS_SESSION_INFO>();
			for( int i = 0; i < count; i++ )
			{
				var info = Marshal.PtrToStructure<WTS_SESSION_INFO>( sessions + ( i * size ) );
				// Session 0 is excluded because it is the services' session, not a user's.
				if( info.State == WTSActive && info.SessionId != 0 )
					result.Add( info.SessionId );
			}
		}
		finally
		{
			WTSFreeMemory( sessions );
		}
		return result;
	}

	public static bool LaunchInSession( int sessionId, string exePath, string arguments )
	{
		// Fails, and the launch returns false, when the session has no logged-on user.
		if( !WTSQueryUserToken( sessionId, out var userToken ) )
			return false;
		IntPtr primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
		// In the call below, 2 and 1 are SecurityImpersonation and TokenPrimary;
		// CreateProcessAsUserW needs a primary token.
		try
		{
			// MAXIMUM_ALLOWED = 0x02000000
			if( !DuplicateTokenEx( userToken, 0x02000000, IntPtr.Zero, 2, 1, out primaryToken ) )
				return false;

			// The result is not checked; if it fails, environment stays zero and the child
			// inherits the service's environment.
			CreateEnvironmentBlock( out environment, primaryToken, false );

			// lpDesktop puts the window on the interactive desktop rather than the service's own.
			var startupInfo = new STARTUPINFO
			{
				cb = Marshal.SizeOf<STARTUPINFO>(),
				lpDesktop = "winsta0\\default"
			};

			// The quoted executable path is repeated as the first command-line token so the
			// arguments parse correctly.
			bool launched = CreateProcessAsUserW(
				primaryToken,
				exePath,
				$"\"{exePath}\" {arguments}",
				IntPtr.Zero, IntPtr.Zero, false,
				0x00000400 /* CREATE_UNICODE_ENVIRONMENT */,
				environment,
				Path.GetDirectoryName( exePath ),
				ref startupInfo,
				out var processInfo );

			if( launched )
			{
				// Closing these handles does not end the process.
				CloseHandle( processInfo.hThread );
				CloseHandle( processInfo.hProcess );
			}
			return launched;
		}
		finally
		{
			if( environment != IntPtr.Zero )
				DestroyEnvironmentBlock( environment );
			if( primaryToken != IntPtr.Zero )
				CloseHandle( primaryToken );
			CloseHandle( userToken );
		}
	}

	#endregion
}
