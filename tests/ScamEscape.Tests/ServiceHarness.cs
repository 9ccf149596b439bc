/*
 * Builds the service's command handler and its collaborators over a temporary data folder so that
 * tests can drive it with IPC requests in-process. The constructor points AppPaths.Root at the
 * folder and puts the netsh stub first on PATH. It then shares one ProtectionStore among every
 * part it builds. Send, Status and WithPin wrap the handler for tests, and Dispose clears the root
 * and deletes the folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ScamEscape.Core;
using ScamEscape.Core.Catalog;
using ScamEscape.Core.Ipc;
using ScamEscape.Service;

namespace ScamEscape.Tests;

/// <summary>
/// The service's parts joined as Program joins them, on a temporary data folder, with the netsh
/// stand-in from stubs/ on PATH. Changes process-wide settings, so its tests run alone.
/// </summary>
public sealed class ServiceHarness : IDisposable
{
    /// <summary>
    /// The PIN WithPin installs; four digits is within the 4 to 12 digit format PinHasher accepts.
    /// </summary>
    public const string Pin = "2468";

    public TempFolder Folder { get; } = new();
    public ProtectionStore Store { get; }
    public CommandHandler Handler { get; }
    public NetworkController Network { get; }
    public RelayClient Relay { get; }
    public string NetshState => Path.Combine(Folder.Path, "netsh-state");

    public ServiceHarness()
    {
        // Assigned before any part below is created, so anything they resolve from the root lands
        // in the temporary folder.
        AppPaths.Root = Folder.Path;
        string stubs = Path.Combine(RepoRoot, "stubs");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The prefix check keeps repeated harnesses in one process from prepending the stubs
        // folder again and again.
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        // The stub's state file lives inside the temporary folder, so Dispose removes it with
        // everything else.
        Environment.SetEnvironmentVariable("NETSH_STATE_FILE", NetshState);

        var catalog = RemoteToolCatalog.LoadEmbedded();
        Store = new ProtectionStore();
        var stopper = new RemoteToolStopper(catalog, Store, NullLogger<RemoteToolStopper>.Instance);
        Network = new NetworkController(Store, NullLogger<NetworkController>.Instance);
        Relay = new RelayClient(Store, NullLogger<RelayClient>.Instance);
        Handler = new CommandHandler(Store, new PinGuard(Store), catalog, stopper, Network, Relay,
            new ToolInstallWatcher(stopper, Store, Relay, NullLogger<ToolInstallWatcher>.Instance),
            new TrayWatchdog(NullLogger<TrayWatchdog>.Instance),
            new AlertRetryService(Relay, NullLogger<AlertRetryService>.Instance),
            NullLogger<CommandHandler>.Instance);
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "ScamEscape.slnx"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>
    /// Calls the handler directly, with no IPC transport and no cancellation.
    /// </summary>
    public Task<IpcResponse> Send(IpcRequest request) => Handler.HandleAsync(request, -1, CancellationToken.None);

    /// <summary>
    /// The null-forgiving operator assumes a status reply always carries its Status.
    /// </summary>
    public async Task<StatusData> Status() => (await Send(new IpcRequest { Cmd = IpcCommands.Status })).Status!;

    /// <summary>Sets the family PIN (the first one needs none).</summary>
    public async Task WithPin() =>
        Assert.True((await Send(new IpcRequest { Cmd = IpcCommands.SetPin, NewPin = Pin })).Ok);

    public void Dispose()
    {
        AppPaths.Root = null;
        Folder.Dispose();
    }
}

/// <summary>
/// Tests in this collection run one at a time because the harness changes process-wide settings.
/// </summary>
[CollectionDefinition(nameof(ServiceHarness), DisableParallelization = true)]
public sealed class ServiceCollection;
