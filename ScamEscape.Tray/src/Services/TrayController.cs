/*
 * Runs the tray icon and its menu, and sends every way into the escape (the registered hotkey, the
 * typed chord and the menu item) to one shared EscapeFlow. The constructor builds the menu, the
 * icon and the ProtectionMonitor, then starts AfterStartAsync without awaiting it; that method
 * polls the service, applies the alternate hotkey and picks one greeting, reminder or warning to
 * show. Menu visibility and the status line are read from ServiceLink's cached status, so they
 * cost no round trip. Each PIN-guarded action hands PinWindow a callback that sends the PIN to the
 * service and returns null on success or the service's error text; afterwards it refreshes the
 * cached status.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;

using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using Window = System.Windows.Window;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

using ScamEscape.Core;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Detection;
using ScamEscape.Core.Ipc;
using ScamEscape.Core.Native;
using ScamEscape.Tray.Native;
using ScamEscape.Tray.Windows;

namespace ScamEscape.Tray.Services;

/// <summary>
/// The tray icon, its menu, and everything the icon can ask for: the big welcome, the escape
/// chord, the settings window, and keeping the service running.
/// </summary>
internal sealed class TrayController : IDisposable
{
	private readonly NotifyIcon _icon;
	private readonly ToolStripMenuItem _statusItem;
	private readonly ToolStripMenuItem _networkItem;
	private readonly ToolStripMenuItem _helperViewItem;
	private readonly ToolStripMenuItem _hideNowItem;
	private readonly ToolStripMenuItem _restoreHelpersItem;
	private readonly HotkeyWindow _hotkey;
	private readonly InputMonitor _input;
	private readonly EscapeFlow _escape;
	private readonly ProtectionMonitor _monitor;
	/// <summary>
	/// Loaded once and shared by the escape flow, the monitor, the remote-check window, the
	/// settings window and the name lookups in TrustedButTurnedOff.
	/// </summary>
	private readonly RemoteToolCatalog _catalog = RemoteToolCatalog.LoadEmbedded();
	/// <summary>
	/// Created with the controller and disposed in Dispose; nothing else in this class touches it.
	/// </summary>
	private readonly ServiceKeeper _keeper = new();
	/// <summary>
	/// Non-null while a settings window opened here is still open; OpenSettings reuses it and the
	/// Closed handler clears it.
	/// </summary>
	private SettingsWindow? _settings;

	public TrayController (bool quietStart)
	{
		// Every path into the escape — the registered hotkey, the typed chord, and
		// the press-and-hold shortcut — ends up here, so there is one of it.
		_escape = new EscapeFlow(_catalog);
		_input = new InputMonitor();
		_hotkey = new HotkeyWindow();
		// This is a copy of the flag, so it has to be copied again whenever the alternate key
		// changes, which is why SetAlternateKey does both steps.
		_input.HotkeyRegistered = _hotkey.EscapeRegistered;
		_hotkey.Pressed += () => _escape.RunAsync();
		// Unlike the hotkey handler, the chord handler does not call RunAsync directly; it queues
		// it on the WPF application's dispatcher.
		_input.EscapeChordPressed += () => Application.Current.Dispatcher.BeginInvoke(new Func<Task>(_escape.RunAsync));

		// Reads better than the system's default 9pt.
		var menu = new ContextMenuStrip { Font = new System.Drawing.Font("Segoe UI", 12f), ShowImageMargin = false };
		_statusItem = new ToolStripMenuItem("ScamEscape is protecting you") { Enabled = false };
		menu.Items.Add(_statusItem);
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Emergency escape   (Ctrl + Alt + E)", null, (_, _) => _escape.RunAsync());
		menu.Items.Add("Practice — see what the escape key does", null, (_, _) => _escape.Practice());
		menu.Items.Add("What to do if you think you’re being scammed", null, (_, _) => ShowHelp());
		menu.Items.Add("Check this computer for remote-control programs", null,
			(_, _) => RemoteCheckWindow.Open(_catalog));
		// Hidden until the Opening handler finds that the service reports it turned the network
		// off.
		_networkItem = new ToolStripMenuItem("Turn the internet back on", null, async (_, _) => await NetworkOnAsync()) { Visible = false };
		menu.Items.Add(_networkItem);
		menu.Items.Add(new ToolStripSeparator());
		menu.Items.Add("Family settings…", null, (_, _) => OpenSettings());
		_restoreHelpersItem = new ToolStripMenuItem("Turn my trusted helpers’ programs back on (family PIN)", null,
			async (_, _) => await RestoreHelpersAsync());
		menu.Items.Add(_restoreHelpersItem);
		_helperViewItem = new ToolStripMenuItem("Let my helper see ScamEscape (family PIN)", null,
			async (_, _) => await LetHelperSeeAsync());
		_hideNowItem = new ToolStripMenuItem("Hide ScamEscape from remote helpers now", null,
			async (_, _) => await HideFromHelperAsync());
		menu.Items.Add(_helperViewItem);
		menu.Items.Add(_hideNowItem);
		menu.Items.Add("Exit ScamEscape (family PIN)", null, async (_, _) => await ExitAsync());

		// Recomputed from the cached status on every open. When no status is cached, all four
		// conditional items hide: the null check fails, neither pattern matches, and
		// TrustedButTurnedOff returns an empty list.
		menu.Opening += (_, _) =>
		{
			var status = ServiceLink.Status;
			_networkItem.Visible = status?.NetworkDisabledByUs == true;
			// The helper-view item and the hide-now item need opposite HelperViewUntil states, so
			// at most one of them shows.
			_helperViewItem.Visible = status is { Activated: true, HelperViewUntil: null };
			_hideNowItem.Visible = status is { Activated: true, HelperViewUntil: not null };
			_restoreHelpersItem.Visible = TrustedButTurnedOff(status).Count > 0;
		};

		_icon = new NotifyIcon
		{
			Icon = LoadIcon(),
			Text = "ScamEscape — press Ctrl+Alt+E to escape",
			ContextMenuStrip = menu,
			Visible = true
		};
		_icon.DoubleClick += (_, _) => ShowHelp();

		// Created after the icon, because UpdateStatusText reads both _icon and _monitor.Current
		// when either event fires.
		_monitor = new ProtectionMonitor(_catalog, _input, _escape);
		_monitor.StatusChanged += UpdateStatusText;
		CaptureShield.ModeChanged += UpdateStatusText;
		_monitor.Start();

		// Not awaited, so the constructor returns while the service is still being polled.
		AfterStartAsync(quietStart);
	}

	private async Task AfterStartAsync (bool quietStart)
	{
		// At the first sign-in the service may still be starting, so try a few times
		// before deciding it isn't running.
		var status = await ServiceLink.RefreshAsync();
		// One first try plus up to 15 retries, each 2 seconds after the last. That allows 30
		// seconds of waiting before the request times are added, and each refresh asks for a
		// 3-second timeout.
		for (var wait = 0; status is null && wait < 15; wait++)
		{
			await Task.Delay(TimeSpan.FromSeconds(2));
			status = await ServiceLink.RefreshAsync();
		}

		// Runs before the null check, so an unreachable service still sets the alternate key, with
		// null.
		SetAlternateKey(status?.AlternateHotkey);

		if (status is null)
		{
			Log.Warn("Service not reachable at startup");
			_icon.ShowBalloonTip(8000, "ScamEscape",
				"Part of ScamEscape isn’t running. Ctrl+Alt+E will still close browsers. Restart the computer to fix this.",
				ToolTipIcon.Warning);
			// Returning here skips the status text and every greeting.
			return;
		}

		// After a restart: if the internet was being turned off for the person who called, say so
		// again — it's the one thing the family could otherwise forget. Once per sign-in, because
		// this window opens at every boot and would otherwise be ignored. Doesn't turn it back on.
		if (status.NetworkDisabledByUs && StartedAtSignIn() && FirstTimeThisSignIn(ReminderMarker))
		{
			Log.Info("Internet still off at start; showing the reminder");
			await RemindInternetOffAsync();
			return;
		}

		UpdateStatusText();

		if (!status.Activated)
		{
			// A quiet start that isn't activated shows a balloon and no dialog. Only an
			// interactive start offers the setup dialog, and its button says "Finish setting up"
			// once a PIN exists.
			if (quietStart)
			{
				// A reboot: the service came back up before anyone logged in. Say what's
				// true, but announce once, and don't open another window over the desktop.
				_icon.ShowBalloonTip(8000, "ScamEscape isn’t switched on yet",
					"Ctrl+Alt+E works, but a family member needs to finish setting ScamEscape up.",
					ToolTipIcon.Warning);
				return;
			}

			var choice = MessageWindow.Ask("Let’s set up ScamEscape",
				"If you ever feel trapped, scared, or pressured by something on the screen or " +
				"someone on the phone, press Ctrl + Alt + E. That works already.\n\n" +
				"Family member: set a family PIN, who to call for help, and alerts, then press " +
				"“Activate ScamEscape”.\n\nUntil then, ScamEscape can be seen by anyone " +
				"connected to this computer through a remote-control program, so you can set " +
				"it up from far away.",
				Tone.Calm,
				("setup", status.PinSet ? "Finish setting up" : "Set up now", true),
				("later", "Later", false));
			if (choice == "setup")
			{
				// Opens settings only for the "setup" choice; any other result leaves things as
				// they are.
				OpenSettings();
			}
		}
		else if (!quietStart)
		{
			// Reached only when activated and not a quiet start; an activated quiet start shows
			// nothing.
			_icon.ShowBalloonTip(5000, "ScamEscape is on",
				"Press Ctrl + Alt + E any time you feel trapped on a web page or pressured on the phone.",
				ToolTipIcon.Info);
		}
	}

	private void SetAlternateKey (string? hotkey)
	{
		_hotkey.SetAlternate(hotkey);
		_input.HotkeyRegistered = _hotkey.EscapeRegistered;
	}

	private void UpdateStatusText ()
	{
		// The remote-control state lives in its own line at the top of the menu
		// and is recomputed here rather than waiting for the next poll.
		var remote = _monitor.Current;
		var status = ServiceLink.Status;
		// The two guard arms run before the level arms whatever the level. Setup mode beats helper
		// view, and helper view beats any remote level. For example, an activated status with a
		// HelperViewUntil set shows the helper-view line even while a remote tool is Active.
		var text = remote.Level switch
		{
			_ when status is { Activated: false } => "Setup mode — not switched on yet",
			_ when status?.HelperViewUntil is { } until => $"Your helper can see ScamEscape until {until.ToLocalTime():h:mm tt}",
			RemoteLevel.Active => remote.AllTrusted
				? "Trusted helper connected: " + remote.ToolList
				: "⚠ Someone is connected: " + remote.ToolList,
			RemoteLevel.Watch => "Remote-control program running: " + remote.ToolList,
			_ => "ScamEscape is protecting you"
		};
		_statusItem.Text = text;

		var tip = remote.Level == RemoteLevel.Active && !remote.AllTrusted
			? "ScamEscape — someone is connected remotely"
			: "ScamEscape — press Ctrl+Alt+E to escape";
		// Cut to its first 63 characters if longer; both tips set above are shorter.
		_icon.Text = tip.Length > 63 ? tip[..63] : tip;
	}

	/// <summary>Where the “internet was switched off” reminder was last shown.</summary>
	private static string ReminderMarker => Path.Combine(AppPaths.UserDataDir, "internet-reminder.txt");

	/// <summary>Whether the process was started when this user signed in.</summary>
	private static bool StartedAtSignIn ()
	{
		using var process = Process.GetCurrentProcess();
		// False when the session has no logon time. It is true only when that logon was under five
		// minutes before now.
		return SessionInfo.LogonTime(process.SessionId) is { } logon && DateTimeOffset.Now - logon < TimeSpan.FromMinutes(5);
	}

	/// <summary>
	/// Whether this is the first time this sign-in has been seen — and records it, so the same
	/// sign-in doesn't show the same reminder again.
	/// </summary>
	private static bool FirstTimeThisSignIn (string markerFile)
	{
		// The marker file holds the last sign-in key seen. A match, after trimming, means this
		// sign-in was already handled.
		var signIn = SessionInfo.CurrentSignInKey();
		try
		{
			if (File.Exists(markerFile) && File.ReadAllText(markerFile).Trim() == signIn)
			{
				return false;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(markerFile)!);
			// The key is written before returning true, so a second start in the same sign-in
			// returns false.
			File.WriteAllText(markerFile, signIn);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// If it can't be recorded, show it: that's safer than never showing it.
		}
		return true;
	}

	/// <summary>
	/// Shown once per sign-in, when a previous sign-in left the internet turned off. It doesn't
	/// turn anything back on — only the person who called should do that.
	/// </summary>
	private static async Task RemindInternetOffAsync ()
	{
		var helper = ServiceLink.Status;
		var who = helper?.HelperName;
		var phone = helper?.HelperPhone;
		// Picks the most specific wording it can. With only a phone, it reads "talked to your
		// trusted helper (phone)"; with neither name nor phone, "talked to someone you trust".
		var talkedTo = who is not null && phone is not null
			? $"talked to {who} ({phone})"
			: who is not null ? $"talked to {who}"
			: phone is not null ? $"talked to your trusted helper ({phone})"
			: "talked to someone you trust";

		var choice = MessageWindow.Ask("Your internet is still turned off",
			"ScamEscape turned the internet off because the emergency escape key (Ctrl+Alt+E) was pressed.\n\n" +
			"Only turn it back on after you’ve hung up the phone and " + talkedTo + ". If anyone is still " +
			"asking you to turn it on, install something, or pay them — stop. That is a scam.",
			Tone.Caution,
			("off", "Leave it off for now", true),
			("on", "I’ve hung up — turn it back on", false),
			("steps", "What should I do?", false));

		if (choice == "steps")
		{
			NextStepsWindow.ShowSteps(null, true);
		}
		else if (choice == "on")
		{
			// ServiceLink.NetworkOn shows the busy window, logs the outcome and refreshes the
			// cached status before this message appears.
			var response = await ServiceLink.NetworkOn();
			MessageWindow.Tell(response.Ok ? "Internet is back on" : "Couldn’t turn the internet on",
				response.Ok ? "It can take a few seconds for Wi-Fi to reconnect."
					: "Restart the computer, or ask a family member to help.",
				response.Ok ? Tone.Safe : Tone.Caution);
		}
	}

	private static void ShowHelp () => NextStepsWindow.ShowSteps(null, ServiceLink.Status?.NetworkDisabledByUs == true);

	private static async Task NetworkOnAsync ()
	{
		// Any result other than "yes" returns without contacting the service.
		if (MessageWindow.Ask("Turn the internet back on?",
			"Only do this after you’ve hung up the phone with the person who contacted you.",
			Tone.Caution,
			("yes", "I’ve hung up — turn it on", true), ("no", "Not yet", false)) != "yes")
		{
			return;
		}

		var response = await ServiceLink.NetworkOn();
		MessageWindow.Tell(response.Ok ? "Internet is back on" : "Couldn’t turn the internet on",
			response.Ok ? "It can take a few seconds for Wi-Fi to reconnect."
				: "Restart the computer, or ask a family member to help.",
			response.Ok ? Tone.Safe : Tone.Caution);
	}

	private async Task LetHelperSeeAsync ()
	{
		// A non-null result from Ask is treated as success. The callback has already sent
		// HelperView with the PIN and returned the service's error text on failure.
		var entered = PinWindow.Ask(
			"Family member: type the family PIN to let a helper who is connected from another " +
			"computer see ScamEscape for one hour. It hides itself again after that.",
			async pin =>
			{
				var response = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.HelperView, Pin = pin });
				return response.Ok ? null : response.Error;
			},
			"Let my helper see ScamEscape", true, true);
		if (entered is not null)
		{
			// Refreshed so the shown end time comes from the service; the text falls back to "an
			// hour from now" when none is reported.
			var status = await ServiceLink.RefreshAsync();
			var until = status?.HelperViewUntil?.ToLocalTime().ToString("h:mm tt") ?? "an hour from now";
			Log.Info("Helper view turned on");
			MessageWindow.Tell("Your helper can see ScamEscape now",
				"Until " + until + ". Then it hides itself again. To hide it sooner, choose " +
				"“Hide ScamEscape from remote helpers now” in the shield menu near the clock.",
				Tone.Calm);
		}
	}

	/// <summary>Trusted helpers whose tools are on the list to hide, waiting to be turned back on.</summary>
	private List<string> TrustedButTurnedOff (StatusData? status) => status is null
		? []
		: status.TrustedTools.Select(t => t.ToolId)
			.Where(status.DisabledToolIds.Contains)
			.Select(id => _catalog.GetById(id)?.Name ?? id)
			.ToList();

	private async Task RestoreHelpersAsync ()
	{
		// Refreshes first, so the list comes from the service's current answer rather than the
		// status cached when the menu opened. An empty list returns without asking for a PIN.
		var names = TrustedButTurnedOff(await ServiceLink.RefreshAsync());
		if (names.Count == 0)
		{
			return;
		}

		// Set by the callback's closure when the service accepts the PIN, and read after Ask
		// returns.
		string? result = null;
		var entered = PinWindow.Ask(
			"Family member: type the family PIN to turn " + string.Join(", ", names) +
			" back on. Only do this once you know the computer is safe.",
			async pin =>
			{
				// Allows 60 seconds, longer than the other PIN requests here.
				var response = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.RestoreTrustedTools, Pin = pin }, TimeSpan.FromSeconds(60));
				result = response.Ok ? response.Message : null;
				return response.Ok ? null : response.Error;
			});
		if (entered is not null)
		{
			await ServiceLink.RefreshAsync();
			Log.Info("Trusted programs turned back on: " + result);
			MessageWindow.Tell("Turned back on",
				(string.IsNullOrEmpty(result) ? string.Join(", ", names) : result) + " can be used to help again.",
				Tone.Safe);
		}
	}

	private static async Task HideFromHelperAsync ()
	{
		// The response is ignored; the refresh runs either way, so the menu shows what the service
		// now reports.
		await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.EndHelperView });
		await ServiceLink.RefreshAsync();
	}

	private void OpenSettings ()
	{
		if (_settings is not null)
		{
			_settings.Activate();
			return;
		}

		string? pin = null;
		var status = ServiceLink.Status;
		// A PIN is asked for when the status is unknown or a PIN is set. Only a status reporting
		// no PIN skips the prompt, and then SettingsWindow receives a null pin.
		if (status is null || status.PinSet)
		{
			pin = PinWindow.Ask("Family member: type the family PIN to change settings.", async p =>
			{
				var response = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.VerifyPin, Pin = p });
				return response.Ok ? null : response.Error;
			});
			if (pin is null)
			{
				return;
			}
		}

		_settings = new SettingsWindow(pin, _catalog);
		// After each change the status is refreshed and the alternate key applied again, which
		// also updates the input monitor's registration flag.
		_settings.Changed += async () =>
		{
			var fresh = await ServiceLink.RefreshAsync();
			SetAlternateKey(fresh?.AlternateHotkey);
		};
		_settings.Closed += (_, _) => _settings = null;
		_settings.Show();
	}

	private async Task ExitAsync ()
	{
		// With no cached status, shutdown goes ahead without contacting the service.
		if (ServiceLink.Connected)
		{
			var status = ServiceLink.Status;
			if (status is { PinSet: true })
			{
				var entered = PinWindow.Ask(
					"Turning ScamEscape off leaves this computer unprotected. Family member: type the family PIN.",
					async p =>
					{
						var response = await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.AllowExit, Pin = p });
						return response.Ok ? null : response.Error;
					});
				if (entered is null)
				{
					return;
				}
			}
			else
			{
				// No PIN is set: AllowExit is sent without one, with a 5-second timeout, and its
				// response is ignored.
				await ServiceLink.Send(new IpcRequest { Cmd = IpcCommands.AllowExit }, TimeSpan.FromSeconds(5));
			}
		}

		Log.Info("Exit");
		Application.Current.Shutdown();
	}

	private static System.Drawing.Icon LoadIcon ()
	{
		// Falls back to the system shield icon when the packed resource is missing.
		var resource = Application.GetResourceStream(new Uri("pack://application:,,,/ScamEscape.ico"));
		return resource is not null
			? new System.Drawing.Icon(resource.Stream, System.Windows.Forms.SystemInformation.SmallIconSize)
			: System.Drawing.SystemIcons.Shield;
	}

	public void Dispose ()
	{
		// The monitor stops before the keeper, hotkey and input are released. The icon is hidden
		// before it is disposed.
		_monitor.Stop();
		_keeper.Dispose();
		_hotkey.Dispose();
		_input.Dispose();
		_icon.Visible = false;
		_icon.Dispose();
	}
}
