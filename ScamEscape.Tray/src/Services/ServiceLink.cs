using System.Windows;

using ScamEscape.Core.Ipc;
using ScamEscape.Tray.Native;

namespace ScamEscape.Tray.Services;

/// <summary>
/// The tray's connection to the service: every request it sends, plus a cached copy of
/// the service's status (which other windows read without extra round trips).
/// </summary>
internal static class ServiceLink
{
	/// <summary>
	/// Set only by RefreshAsync; a failed or rejected status request clears it to null, so windows
	/// never read a stale answer as current.
	/// </summary>
	private static StatusData? _status;

	/// <summary>The last status the service reported, or null before the first refresh.</summary>
	public static StatusData? Status => _status;

	/// <summary>Whether the last request reached the service.</summary>
	public static bool Connected => _status is not null;

	/// <summary>
	/// A null timeout is handed to IpcClient unchanged, so whatever default it applies is used.
	/// </summary>
	public static Task<IpcResponse> Send(IpcRequest request, TimeSpan? timeout = null) => IpcClient.SendAsync(request, timeout);

	/// <summary>Asks the service what it's doing, and remembers the answer.</summary>
	public static async Task<StatusData?> RefreshAsync ()
	{
		var response = await IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.Status }, TimeSpan.FromSeconds(3));
		// A reply that reached the service but came back not Ok counts the same as no reply:
		// Connected turns false.
		_status = response.Ok ? response.Status : null;
		// Capture visibility is only re-applied when a status arrived; on failure the windows keep
		// whatever setting they last had.
		if (_status is not null)
		{
			// Whether other apps can still see the screen is the windows' property now, so
			// it's re-asserted from the service's answer instead of being set once.
			CaptureShield.SetVisibleToRemote(_status.VisibleToRemote);
		}

		return _status;
	}

	/// <summary>
	/// Asks the service to turn the internet back on, and shows the family that something is
	/// happening while it works — this takes up to half a minute, so the window doesn’t sit
	/// there unexplained. Refreshes the cached status afterwards.
	/// </summary>
	public static async Task<IpcResponse> NetworkOn ()
	{
		// The 60-second timeout is twice the half-minute the message promises, so a slow adapter
		// restart isn't cut off as a failure.
		var response = await Tray.Windows.BusyWindow.While(
			"Turning the internet back on… This can take up to half a minute.",
			() => IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.NetworkOn }, TimeSpan.FromSeconds(60)));

		if (response.Ok)
		{
			// On success the service's Message holds the adapter count, which is why it's logged
			// inside "(… adapter(s))".
			Log.Info("Internet turned back on (" + response.Message + " adapter(s))");
		}
		else
		{
			Log.Warn("Turning the internet back on failed: " + response.Error);
		}

		// Refreshed whether or not it worked, so the menu's "turn the internet back on" item
		// reflects the service's real state next time it opens.
		await RefreshAsync();
		return response;
	}

	/// <summary>Asks the service to send an alert.</summary>
	public static Task<IpcResponse> Alert(Core.Alerts.AlertType type, string? detail = null)
		=> IpcClient.SendAsync(new IpcRequest { Cmd = IpcCommands.SendAlert, AlertType = type, Detail = detail }, TimeSpan.FromSeconds(15));

	/// <summary>The IDs of the trusted tools, for deciding whether a flagged tool is approved.</summary>
	public static HashSet<string> TrustedToolIds()
		=> _status?.TrustedTools.Select(t => t.ToolId).ToHashSet() ?? new HashSet<string>();
}
