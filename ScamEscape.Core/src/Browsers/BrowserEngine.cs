namespace ScamEscape.Core.Browsers;

/// <summary>Which restore format a browser uses for its previous session.</summary>
public enum BrowserEngine
{
    /// <summary>Chromium-based browsers: Current Session/Current Tabs + Preferences exit_type.</summary>
    Chromium,
    /// <summary>Firefox: sessionstore.jsonlz4 inside each profile folder.</summary>
    Firefox
}
