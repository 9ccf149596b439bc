using System.Text.RegularExpressions;

namespace ScamEscape.Core.Browsers;

/// <summary>
/// Tells a bank or payment page by its window title, from the list of names embedded in this
/// library. A name counts only as a whole word, so "Chase" matches "Chase Online" but not
/// "Purchase".
/// </summary>
public sealed class SensitiveSiteMatcher(IEnumerable<string> names)
{
    private readonly Regex _pattern = new(
        @"\b(" + string.Join("|", names.Select(Regex.Escape)) + @")\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static SensitiveSiteMatcher LoadEmbedded()
    {
        using Stream stream = typeof(SensitiveSiteMatcher).Assembly.GetManifestResourceStream("sensitive-sites.txt")!;
        using StreamReader reader = new(stream);
        return new SensitiveSiteMatcher(reader.ReadToEnd().Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')));
    }

    public bool IsSensitive(string? windowTitle) => !string.IsNullOrEmpty(windowTitle) && _pattern.IsMatch(windowTitle);
}
