using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using ScamEscape.Core.Catalog;

namespace ScamEscape.Service;

/// <summary>Stops every remote-control tool - processes and installed services - for a protection session.</summary>
public sealed partial class RemoteToolStopper
{
	#region Fields

	private readonly RemoteToolCatalog _catalog;
	private readonly ProtectionStore _store;
	private readonly ILogger<RemoteToolStopper> _log;

	// Serialises the whole stop operation: a second Stop call would otherwise overwrite
	// _only and _keepWorking while the first one is still running.
	private readonly Lock _stopGate = new ();

	// Tools to leave running for this stop (their remote access is deliberately granted).
	private HashSet<string> _keepWorking = new ();

	// Tools this stop is limited to; null means every tool.
	private HashSet<string>? _only;

	#endregion

	#region Constructor

	public RemoteToolStopper( RemoteToolCatalog catalog, ProtectionStore store, ILogger<RemoteToolStopper> log )
	{
		_catalog = catalog;
		_store = store;
		_log = log;
		LastFailures = new List<string>();
	}

	#endregion

	#region Find

	public IReadOnlyList<RemoteToolService> FindToolServices()
	{
		var found = new List<RemoteToolService>();
		// The service control manager is Windows'; elsewhere there are no services to find.
		if( !OperatingSystem.IsWindows() )
			return found;
		foreach( var svc in ServiceController.GetServices() )
		{
			using( svc )
			{
				// Match ONLY by what the service actually IS (name/display/image), never by its
				// free-text Description -- a legitimate service's description can mention a tool
				// ("...used alongside AnyDesk...") and must never be mistaken for one.
				var tool = _catalog.MatchServiceFull( svc.ServiceName, svc.DisplayName,
					RemoteToolCatalog.ServiceImagePath( svc.ServiceName ), included: false );
				if( tool is null )
					continue;
				ServiceControllerStatus status;
				// A service removed between enumeration and this read throws, and it is skipped
				// rather than reported.
				try { status = svc.Status; }
				catch( InvalidOperationException )
				{
					continue;
				}
				found.Add( new RemoteToolService( tool, svc.ServiceName, status == ServiceControllerStatus.Running ) );
			}
		}
		return found;
	}

	#endregion

	#region Stop

	public List<string> StopAll()
		=> Stop( null, null );

	/// <summary>
	/// Stops the remote tools.
	/// When <paramref name="only"/> is supplied, only those tools are affected.
	/// When <paramref name="keepWorking"/> is supplied, the listed tools keep their service
	/// start mode (so remote access still works) while every other tool is disabled and stopped.
	/// </summary>
	public List<string> Stop( IReadOnlyCollection<string>? only, IReadOnlyCollection<string>? keepWorking = null )
	{
		using var _ = _stopGate.EnterScope();
		// An empty collection is treated like null, so no tool is kept.
		_keepWorking = keepWorking is { Count: > 0 } ? keepWorking.ToHashSet( StringComparer.OrdinalIgnoreCase ) : [];
		return StopLocked( only );
	}

	// A "keep working" tool's service is stopped only to end its current session; it is
	// started again shortly afterwards so the granted remote access keeps working.
	private async Task RestartLaterAsync( string name )
	{
		// The 5-second delay lets the stopped service end its session before it is started. The
		// caller's 6-second wait does not include this.
		await Task.Delay( TimeSpan.FromSeconds( 5 ) );
		try
		{
			using var sc = new ServiceController( name );
			// A service still stopping (StopOnly does not wait for one found stop-pending) is waited
			// for, so its start is not skipped. A service already running or start-pending is left
			// alone, and the message is logged either way.
			if( sc.Status == ServiceControllerStatus.StopPending )
				sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( 30 ) );
			if( sc.Status == ServiceControllerStatus.Stopped )
				sc.Start();
			_log.LogInformation( "Restarted trusted service {Service} after disconnecting its session", name );
		}
		catch( Exception ex ) when( ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException )
		{
			_log.LogWarning( "Could not restart trusted service {Service}: {Error}", name, ex.Message );
		}
	}

	private List<string> StopLocked( IReadOnlyCollection<string>? only )
	{
		// An empty collection is treated like null, meaning every tool is included.
		_only = only is { Count: > 0 } ? only.ToHashSet( StringComparer.OrdinalIgnoreCase ) : null;

		var stopped = new HashSet<string>();
		var failed = new HashSet<string>();

		// Processes: kill first so the UI closes before we fight the services.
		KillProcesses( stopped, failed );	// processes that were running at the time

		var services = FindToolServices().Where( s => Included( s.Tool ) ).ToList();

		// Stop the services - started in parallel so N slow services cost one wait, not N.
		// A kept tool's service is only stopped; every other one is first switched to DISABLED
		// (its original start mode remembered so RestoreAll/Restore can bring it back when
		// protection ends) and then stopped.
		var keepWorking = _keepWorking;
		Task<(string Name, bool Stopped)>[] stops = services
			.Select( svc => Task.Run( () =>
			{
				bool keep = keepWorking.Contains( svc.Tool.Id );
				bool result = keep ? StopOnly( svc.ServiceName ) : DisableAndStop( svc.ServiceName );
				if( result && keep )	// bring the kept service back once its session is cut
					_ = RestartLaterAsync( svc.ServiceName );
				return (svc.Tool.Name, result);
			} ) )
			.ToArray();
		try
		{
			// Waits at most 6 seconds in total. Tasks still running after that are left running
			// and are reported below as still stopping.
			Task.WaitAll( stops, TimeSpan.FromSeconds( 6 ) );
		}
		catch( AggregateException ex )
		{
			// Only the first inner exception is logged. Per-task outcomes are read from the tasks
			// themselves below.
			_log.LogWarning( "Stopping a remote-tool service failed: {Error}", ex.InnerException?.Message );
		}
		foreach( var task in stops )
		{
			// A stop that returned cleanly is decisive. One that faulted or is still running
			// after the wait is counted neither as stopped nor as failed here.
			if( task.IsCompletedSuccessfully )
				(task.Result.Stopped ? stopped : failed).Add( task.Result.Name );
		}
		// Zip pairs each task with its service, because both arrays come from the same services
		// list in the same order.
		foreach( var (task, svc) in stops.Zip( services ) )
			if( !task.IsCompleted )
				_log.LogWarning( "Service {Service} is still stopping", svc.ServiceName );


		// A second process pass: tools whose processes are still alive after the services
		// were stopped count as failures and are reported via LastFailures.
		var postKill = new HashSet<string>();
		KillProcesses( stopped, postKill );

		// A tool whose processes are still alive after its services were stopped moves from
		// stopped to failed.
		stopped.ExceptWith( postKill );
		failed.UnionWith( postKill );
		// A tool can own several services. If one of them stopped and another failed, the tool
		// shows in both sets, and this line reports it only as stopped.
		failed.ExceptWith( stopped );
		LastFailures = failed.ToList();

		_log.LogInformation( "Stopped remote tools: {Tools}; could not stop: {Failed}",
			string.Join( ", ", stopped ), string.Join( ", ", failed ) );
		return stopped.ToList();
	}

	private bool Included( RemoteTool tool ) => _only is null || _only.Contains( tool.Id );

	/// <summary>Tool names that could not be stopped at the last Stop call.</summary>
	public List<string> LastFailures { get; private set; }

	private static bool HasExited( System.Diagnostics.Process p )
	{
		// If the state cannot be read, the process is treated as still running.
		try { return p.HasExited; }
		catch( Exception ex ) when( ex is InvalidOperationException or Win32Exception )
		{ return false; }
	}

	/// <summary>
	/// Stops the service now without changing its start mode.
	/// Used only for a tool whose remote access is kept working - see
	/// <see cref="Stop(IReadOnlyCollection{string},IReadOnlyCollection{string})"/>.
	/// </summary>
	private bool StopOnly( string serviceName )
	{
		try
		{
			using var sc = new ServiceController( serviceName );
			var status = sc.Status;
			// A service already stopping is reported as stopped without waiting for it.
			if( status != ServiceControllerStatus.Stopped && status != ServiceControllerStatus.StopPending )
			{
				sc.Stop();
				// If the service is not Stopped within 5 seconds, WaitForStatus throws
				// TimeoutException, and that is reported as a failure.
				sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( 5 ) );
			}
			return true;
		}
		catch( Exception ex ) when( ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException )
		{
			_log.LogWarning( "Could not stop service {Service}: {Error}", serviceName, ex.Message );
			return false;
		}
	}

	/// <summary>Disables and stops the service. Does NOT kill its processes.</summary>
	private bool DisableAndStop( string serviceName )
	{
		try
		{
			// Remember the original start mode before disabling, so Restore() can bring it back.
			// Keyed by service because a tool (e.g. "RustDesk") can have more than one service.
			var originalMode = GetStartMode( serviceName );
			// Only a real, non-Disabled mode is recorded. A repeat stop on an already-disabled
			// service leaves the earlier entry intact, so that entry is never overwritten with
			// "Disabled" and the service stays restorable.
			if( originalMode is not null and not "Disabled" )
			{
				_store.UpdateState( s =>
				{
					// A new dictionary is built rather than the current one being mutated, because
					// DisabledToolIds uses the dictionary's reference to decide whether to
					// recompute.
					var stopped = new Dictionary<string, string>( s.StoppedServices ) { [serviceName] = originalMode };
					return s with { StoppedServices = stopped };
				} );
			}
			// Disable the start mode FIRST, so the service can't be started again while
			// protection is on. The original mode is restored when protection ends.
			SetStartMode( serviceName, ServiceStartMode.Disabled );
			using var sc = new ServiceController( serviceName );
			var status = sc.Status;
			// The start mode is already Disabled here, so a service that fails to stop still
			// cannot be started again by the SCM.
			if( status != ServiceControllerStatus.Stopped && status != ServiceControllerStatus.StopPending )
			{
				sc.Stop();
				sc.WaitForStatus( ServiceControllerStatus.Stopped, TimeSpan.FromSeconds( 5 ) );
			}
			return true;
		}
		catch( Exception ex ) when( ex is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException )
		{
			_log.LogWarning( "Could not stop service {Service}: {Error}", serviceName, ex.Message );
			return false;
		}
	}

	/// <summary>
	/// Restores one tool's services. Returns how many services could NOT be re-enabled -
	/// the caller must keep such a tool in <see cref="DisabledToolIds"/>, because otherwise nothing
	/// would ever retry and the tool would stay disabled after protection ends.
	/// </summary>
	public (int Restored, int Unrestored) Restore( RemoteTool tool )
		=> RestoreWhere( name => ToolForService( name )?.Id == tool.Id );

	public (int Restored, int Unrestored) RestoreAll() => RestoreWhere( _ => true );

	/// <summary>Tool ids that still have remote-control services stopped - used on startup to re-apply stopping defensively.</summary>
	public IReadOnlyList<string> DisabledToolIds()
	{
		var names = _store.State.StoppedServices;
		lock( _disabledCacheLock )
		{
			// The reference comparison is enough because every state update swaps in a new
			// StoppedServices instance.
			if( !ReferenceEquals( names, _disabledCacheKey ) )
			{
				_disabledCache = names.Keys
					.Select( ToolForService )
					.OfType<RemoteTool>()
					.Select( t => t.Id )
					.Distinct()
					.ToList();
				_disabledCacheKey = names;
			}
			return _disabledCache;
		}
	}

	// Key on the stopped-services dictionary (replaced wholesale on every state update) so the
	// catalog matching only runs when it actually changed.
	private readonly Lock _disabledCacheLock = new();
	private object? _disabledCacheKey;
	private IReadOnlyList<string> _disabledCache = [];

	private (int Restored, int Unrestored) RestoreWhere( Func<string, bool> include )
	{
		int restored = 0;
		int unrestored = 0;
		// This is a snapshot, because UpdateState inside the loop replaces StoppedServices while
		// it is being walked.
		foreach( var (name, mode) in _store.State.StoppedServices.ToList() )
		{
			if( !include( name ) )
				continue;

			// A service that no longer exists is already as good as restored.
			bool ok = !ServiceExists( name );
			if( !ok )
			{
				try
				{
					// The mode string comes from ServiceStartMode.ToString() in GetStartMode. An
					// unparsable value throws ArgumentException, which is caught, so the entry
					// stays.
					SetStartMode( name, Enum.Parse<ServiceStartMode>( mode ) );
					// Success is counted once the start mode is back, so a failed Start below is
					// only logged and the entry is still removed.
					ok = true;
					using var sc = new ServiceController( name );
					// Only services that were Automatic are started again. Manual and other modes
					// are left stopped, as they were before protection.
					if( sc.Status == ServiceControllerStatus.Stopped && mode == "Automatic" )
						sc.Start();
				}
				catch( Exception ex ) when( ex is InvalidOperationException or Win32Exception or ArgumentException )
				{
					_log.LogWarning( "Could not restore service {Service}: {Error}", name, ex.Message );
				}
			}

			if( !ok )
			{
				// Keep the entry so a later pass can finish the job, and count it unrestored
				// so the caller learns the tool is still disabled.
				unrestored++;
				continue;
			}

			restored++;
			_store.UpdateState( s =>
			{
				var d = new Dictionary<string, string>( s.StoppedServices );
				d.Remove( name );
				return s with { StoppedServices = d };
			} );
		}
		return (restored, unrestored);
	}

	// Maps an already-disabled service to its tool by name, display name and image path -
	// no Description text. A service that can't be opened is matched by its name alone.
	private RemoteTool? ToolForService( string serviceName )
	{
		try
		{
			using var sc = new ServiceController( serviceName );
			return _catalog.MatchServiceFull( serviceName, sc.DisplayName,
				RemoteToolCatalog.ServiceImagePath( serviceName ), included: false );
		}
		catch( InvalidOperationException )
		{
			// A service that can't be opened is matched by name only; display name and image path
			// are null.
			return _catalog.MatchServiceFull( serviceName, null, null, included: false );
		}
	}

	private static bool ServiceExists( string serviceName )
	{
		// Every ServiceController returned holds a handle, so all of them are disposed, not just
		// the match.
		var services = ServiceController.GetServices();
		try
		{
			return services.Any( s => s.ServiceName.Equals( serviceName, StringComparison.OrdinalIgnoreCase ) );
		}
		finally
		{
			foreach( var s in services )
				s.Dispose();
		}
	}

	// SERVICE_NO_CHANGE leaves a ChangeServiceConfig field as it is.
	private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
	private const uint SERVICE_CHANGE_CONFIG = 0x0002;
	private const uint SC_MANAGER_CONNECT = 0x0001;

	// Unicode entry points of the service control manager API.
	[DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
	private static extern IntPtr OpenSCManagerW( string? machine, string? database, uint access );

	[DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
	private static extern IntPtr OpenServiceW( IntPtr scm, string name, uint access );

	[DllImport( "advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true )]
	private static extern bool ChangeServiceConfigW(
		IntPtr service,
		uint type,
		uint startType,
		uint errorControl,
		string? binaryPath,
		string? loadOrderGroup,
		IntPtr tagId,
		string? dependencies,
		string? startName,
		string? password,
		string? displayName );

	[DllImport( "advapi32.dll", SetLastError = true )]
	private static extern bool CloseServiceHandle( IntPtr handle );

	/// <summary>Reads a service's start mode.</summary>
	private static string? GetStartMode( string serviceName )
	{
		using var sc = new ServiceController( serviceName );	// disposed: it holds an SCM handle
		return sc.StartType.ToString();
	}

	/// <summary>Sets a service's start mode via ChangeServiceConfig P/Invoke.</summary>
	private static void SetStartMode( string serviceName, ServiceStartMode mode )
	{
		// SERVICE_NO_CHANGE (0xFFFFFFFF) leaves the other fields untouched.
		var scm = OpenSCManagerW( null, null, SC_MANAGER_CONNECT );
		if( scm == IntPtr.Zero )
			throw new Win32Exception();
		try
		{
			var svc = OpenServiceW( scm, serviceName, SERVICE_CHANGE_CONFIG );
			// On failure, Win32Exception picks up the last error that SetLastError preserved.
			if( svc == IntPtr.Zero )
				throw new Win32Exception();
			try
			{
				// ServiceStartMode values are the SCM start types (Automatic 2, Manual 3, Disabled
				// 4), so the cast passes them straight through.
				if( !ChangeServiceConfigW( svc, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null ) )
					throw new Win32Exception();
			}
			finally
			{
				CloseServiceHandle( svc );
			}
		}
		finally
		{
			CloseServiceHandle( scm );
		}
	}
	#endregion
}

/// <summary>An installed service belonging to a known remote-control tool.</summary>
public sealed record RemoteToolService( RemoteTool Tool, string ServiceName, bool Running );
