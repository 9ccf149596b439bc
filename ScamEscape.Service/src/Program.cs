/*
 * Runs either as a one-shot command-line helper or as the long-running Windows service host. The
 * first argument picks the mode: "verify-pin" reports through the exit code whether a PIN matches
 * the stored hash, "restore-services" and "network-on" call RestoreAll and TurnOn on freshly built
 * objects with null loggers, and any other input builds the host. In host mode each component is
 * registered once as a singleton, and three of them also run as hosted services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScamEscape.Core;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Security;
using ScamEscape.Core.Settings;
using ScamEscape.Service;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "verify-pin")
        {
            AppSettings cfg;
            try
            {
                // A missing settings file yields default settings, while a file that deserializes
                // to null throws, so the catch returns 1.
                cfg = File.Exists(AppPaths.SettingsFile)
                    ? System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json.Options)
                      ?? throw new InvalidDataException()
                    : new AppSettings();
            }
            catch (Exception) { return 1; }           // settings unreadable -> verification fails
            if (cfg.PinHash is null) return 0;        // family never set a PIN
            // Exit code 0 means verified. Omitting the PIN argument fails here, but an unset
            // stored PIN passes above.
            return args.Length > 1 && PinHasher.Verify(args[1], cfg.PinHash) ? 0 : 1;
        }
        if (args.Length > 0 && args[0] == "restore-services")
        {
            new RemoteToolStopper(RemoteToolCatalog.LoadEmbedded(), new ProtectionStore(), Microsoft.Extensions.Logging.Abstractions.NullLogger<RemoteToolStopper>.Instance)
                .RestoreAll();
            return 0;
        }
        if (args.Length > 0 && args[0] == "network-on")
        {
            var (restored, stillOff) = new NetworkController(new ProtectionStore(),
                Microsoft.Extensions.Logging.Abstractions.NullLogger<NetworkController>.Instance).TurnOn();
            Console.WriteLine($"Turned on {restored} adapter(s); {stillOff} still off.");
            return 0;
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "ScamEscapeService");
        if (OperatingSystem.IsWindows())
            builder.Logging.AddEventLog(o => o.SourceName = "ScamEscape");

        builder.Services.AddSingleton(RemoteToolCatalog.LoadEmbedded());
        builder.Services.AddSingleton<ProtectionStore>();
        builder.Services.AddSingleton<PinGuard>();
        builder.Services.AddSingleton<NetworkController>();
        builder.Services.AddSingleton<RemoteToolStopper>();
        builder.Services.AddSingleton<RelayClient>();
        builder.Services.AddSingleton<ToolInstallWatcher>();
        builder.Services.AddSingleton<TrayWatchdog>();
        builder.Services.AddSingleton<AlertRetryService>();
        builder.Services.AddSingleton<CommandHandler>();

        builder.Services.AddHostedService<PipeServer>();
        // Resolving through the provider makes each hosted service the same singleton that other
        // components receive, so a Nudge on the injected AlertRetryService reaches the running
        // loop.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ToolInstallWatcher>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TrayWatchdog>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AlertRetryService>());

        // Runs before Build and Run, so before any hosted service starts.
        DataDirectory.EnsureSecured();
        builder.Build().Run();
        return 0;
    }
}
