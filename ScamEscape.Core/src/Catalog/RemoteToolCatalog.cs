using System.Text.Json;

namespace ScamEscape.Core.Catalog;

/// <summary>
/// The remote-control programs ScamEscape knows, from the catalog embedded in this library.
/// Names are matched without regard to case or a trailing ".exe". Unless a caller passes
/// <c>included: true</c>, only control tools match; "related" transports (VNC, Chrome Remote
/// Desktop, ...) count only for the check window.
/// </summary>
public sealed class RemoteToolCatalog(IReadOnlyList<RemoteTool> tools)
{
    /// <summary>Every catalogued tool, control and related.</summary>
    public IReadOnlyList<RemoteTool> Tools { get; } = tools;

    public IEnumerable<RemoteTool> ControlTools => Tools.Where(t => t.IsControl);

    /// <summary>Whether any tool is recognised by where its program lives, so paths are worth looking up.</summary>
    public bool HasPathMarkers { get; } = tools.Any(t => t.PathMarkers is { Count: > 0 });

    public static RemoteToolCatalog LoadEmbedded()
    {
        using Stream stream = typeof(RemoteToolCatalog).Assembly.GetManifestResourceStream("remote-tools.json")!;
        return new RemoteToolCatalog(JsonSerializer.Deserialize<List<RemoteTool>>(stream, Json.Options)!);
    }

    public RemoteTool? GetById(string id) => Tools.FirstOrDefault(t => t.Id == id);

    /// <summary>The tool a running program belongs to, by its process name or by a marker in its path.</summary>
    public RemoteTool? MatchProgram(string processName, string? path, bool included) =>
        Candidates(included).FirstOrDefault(t => Has(t.Processes, processName) || HasMarker(t, path));

    /// <summary>
    /// The tool an installed service belongs to, by what the service is: its name, its display
    /// name, or the program it runs. Never by its free-text description.
    /// </summary>
    public RemoteTool? MatchServiceFull(string serviceName, string? displayName, string? imagePath, bool included)
    {
        string? program = imagePath is null ? null : ProgramName(imagePath);
        return Candidates(included).FirstOrDefault(t =>
            Has(t.Services, serviceName)
            || (displayName is not null && (Same(t.Name, displayName) || Has(t.Aliases, displayName)))
            || (program is not null && Has(t.Processes, program))
            || HasMarker(t, imagePath));
    }

    /// <summary>Whether this process of the tool runs only while someone is connected.</summary>
    public static bool IsSessionProcess(RemoteTool tool, string processName) => Has(tool.SessionProcesses, processName);

    /// <summary>The command line a service runs (registry ImagePath); null off Windows or when unknown.</summary>
    public static string? ServiceImagePath(string serviceName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
        return key?.GetValue("ImagePath") as string;
    }

    private IEnumerable<RemoteTool> Candidates(bool included) => included ? Tools : ControlTools;

    private static bool HasMarker(RemoteTool tool, string? path) =>
        path is not null && tool.PathMarkers is { } markers
        && markers.Any(m => path.Contains(m, StringComparison.OrdinalIgnoreCase));

    private static bool Has(IReadOnlyList<string>? names, string name) =>
        names is not null && names.Any(n => Same(n, name));

    private static bool Same(string a, string b) =>
        string.Equals(StripExe(a), StripExe(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The name without a trailing ".exe", in any case.</summary>
    internal static string StripExe(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

    /// <summary>
    /// The program's file name in a service command line such as
    /// <c>"C:\Program Files\Tool\tool.exe" --service</c>, on any OS.
    /// </summary>
    private static string ProgramName(string imagePath)
    {
        string command = imagePath.Trim();
        if (command.StartsWith('"'))
        {
            int close = command.IndexOf('"', 1);
            command = close > 0 ? command[1..close] : command[1..];
        }
        else
        {
            int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0) command = command[..(exe + 4)];
        }
        return command[(command.LastIndexOfAny(['\\', '/']) + 1)..];
    }
}
