using System.Windows;
using ScamEscape.Tray.Services;

namespace ScamEscape.Tray;

/// <summary>
/// Starts the tray. "--restarted" is how the service's TrayWatchdog starts it at sign-in and after
/// a crash: then it starts quietly, without the welcome. Only the Exit item ends it.
/// </summary>
public partial class App : Application
{
    private TrayController? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Info("Start " + string.Join(" ", e.Args));
        _tray = new TrayController(quietStart: e.Args.Contains("--restarted"));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }
}
