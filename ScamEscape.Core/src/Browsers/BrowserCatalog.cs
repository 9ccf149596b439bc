using ScamEscape.Core.Catalog;

namespace ScamEscape.Core.Browsers;

/// <summary>
/// A supported browser: its process names and where its profiles live, relative to Local
/// AppData (Chromium) or Roaming AppData (Firefox). Null when it has no such root.
/// </summary>
public sealed record BrowserInfo(string Name, BrowserEngine Engine, IReadOnlyList<string> ProcessNames, string? ProfileRoot);

/// <summary>The browsers ScamEscape closes and cleans.</summary>
public static class BrowserCatalog
{
    public static IReadOnlyList<BrowserInfo> All { get; } =
    [
        new("Google Chrome", BrowserEngine.Chromium, ["chrome"], Path.Combine("Google", "Chrome", "User Data")),
        new("Microsoft Edge", BrowserEngine.Chromium, ["msedge"], Path.Combine("Microsoft", "Edge", "User Data")),
        new("Brave", BrowserEngine.Chromium, ["brave"], Path.Combine("BraveSoftware", "Brave-Browser", "User Data")),
        new("Vivaldi", BrowserEngine.Chromium, ["vivaldi"], Path.Combine("Vivaldi", "User Data")),
        new("Firefox", BrowserEngine.Firefox, ["firefox"], Path.Combine("Mozilla", "Firefox", "Profiles")),
        // Opera keeps one profile directly in each root below, so it has no profile root here.
        new("Opera", BrowserEngine.Chromium, ["opera"], null),
    ];

    /// <summary>Opera's profile folders under Roaming AppData.</summary>
    public static IReadOnlyList<string> OperaRoamingRoots { get; } =
        [Path.Combine("Opera Software", "Opera Stable"), Path.Combine("Opera Software", "Opera GX Stable")];

    /// <summary>The browser a process belongs to, ignoring case and a trailing ".exe".</summary>
    public static BrowserInfo? MatchProcess(string processName)
    {
        string name = RemoteToolCatalog.StripExe(processName);
        return All.FirstOrDefault(b => b.ProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase));
    }
}
