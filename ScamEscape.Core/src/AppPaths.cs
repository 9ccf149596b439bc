namespace ScamEscape.Core;

/// <summary>
/// Where ScamEscape keeps its files: the service's settings and state in the machine-wide data
/// folder, the tray's own notes in the signed-in user's folder.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// When set, both data folders live under this folder instead of the system's, so tests and
    /// trial runs never touch a real installation.
    /// </summary>
    public static string? Root { get; set; }

    /// <summary>The service's folder (CommonApplicationData/ScamEscape).</summary>
    public static string DataDir => Path.Combine(
        Root ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ScamEscape");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static string StateFile => Path.Combine(DataDir, "state.json");

    /// <summary>The tray's folder (LocalApplicationData/ScamEscape), written as the signed-in user.</summary>
    public static string UserDataDir => Path.Combine(
        Root ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScamEscape");

    public static string SeenToolsFile => Path.Combine(UserDataDir, "seen-tools.json");
}
