using System.ComponentModel;
using System.Diagnostics;
using ScamEscape.Core.Native;

namespace ScamEscape.Service;

public sealed partial class RemoteToolStopper
{
	/// <summary>
	/// Kills, with its process tree, every running process of a control tool this stop includes.
	/// The tool goes into <paramref name="stopped"/>, or into <paramref name="failed"/> when a
	/// process can't be killed or is still there afterwards.
	/// </summary>
	private void KillProcesses( HashSet<string> stopped, HashSet<string> failed )
	{
		foreach( var p in Process.GetProcesses() )
		{
			using( p )
			{
				string name;
				try { name = p.ProcessName; }
				catch( InvalidOperationException ) { continue; }	// exited mid-scan

				var tool = _catalog.MatchProgram( name, _catalog.HasPathMarkers ? ProcessPaths.Get( p.Id ) : null, included: false );
				if( tool is null || !Included( tool ) )
					continue;
				try
				{
					p.Kill( entireProcessTree: true );
					p.WaitForExit( TimeSpan.FromSeconds( 5 ) );
				}
				catch( Exception ex ) when( ex is Win32Exception or InvalidOperationException or AggregateException )
				{
					_log.LogWarning( "Could not end {Process} ({Tool}): {Error}", name, tool.Name, ex.Message );
				}
				(HasExited( p ) ? stopped : failed).Add( tool.Name );
			}
		}
	}
}
