namespace ScamEscape.Core.Settings;

/// <summary>
/// The person to call for help, as the family entered them: the wording of the "call" panel and
/// the checks on what the family types.
/// </summary>
public static class HelpContact
{
    /// <summary>
    /// The call panel's title and text. Names the helper and the number when the family set
    /// them, and falls back to "someone you trust".
    /// </summary>
    public static (string Title, string Body) CallText(string? name, string? phone, bool afterEscape)
    {
        string who = name ?? "someone you trust";
        string title = phone is null ? $"Call {who}" : $"Call {who}: {phone}";
        string body = afterEscape
            ? $"Hang up the phone first. Then call {who} and tell them what happened, before you do anything the caller asked."
            : $"If someone on the phone or on the screen is pressuring you, hang up and call {who} before you do anything they ask.";
        return (title, body);
    }

    /// <summary>
    /// The phone number as it will be shown, or null when blank. A number with anything but
    /// digits, spaces and + ( ) - . throws FormatException with the sentence the family sees.
    /// </summary>
    public static string? CleanPhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        string trimmed = phone.Trim();
        if (!trimmed.All(c => char.IsAsciiDigit(c) || " +()-.".Contains(c)))
            throw new FormatException("The helper’s phone number can only have digits, spaces and + ( ) -.");
        return trimmed;
    }

    /// <summary>The name trimmed, or null when blank.</summary>
    public static string? CleanName(string name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();
}
