namespace ScamEscape.Tray;

/// <summary>
/// Developer tools are how a caller changes what a bank page shows. Their detached windows are
/// told apart by title: "DevTools - site" in the Chromium browsers, "Developer Tools - page" in
/// Firefox.
/// </summary>
internal static class DevToolsShortcut
{
    public static bool IsDevToolsWindowTitle(string? title) =>
        title is not null
        && (title == "DevTools"
            || title.StartsWith("DevTools - ", StringComparison.Ordinal)
            || title.StartsWith("Developer Tools", StringComparison.Ordinal));
}
