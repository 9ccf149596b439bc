using System.Text.Json;

namespace ScamEscape.Core;

/// <summary>
/// The one set of serializer options for the pipe, the settings files and the alert service, so
/// every side writes and reads the same camelCase names. Nulls are written, so a value that is
/// not set reaches the other side as null rather than as a default.
/// </summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
