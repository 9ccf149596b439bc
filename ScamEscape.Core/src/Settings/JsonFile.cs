using System.Text.Json;

namespace ScamEscape.Core.Settings;

/// <summary>Reads and writes one settings record as a JSON file.</summary>
internal static class JsonFile
{
    /// <summary>A file that isn't there yet gives the defaults.</summary>
    public static T Load<T>(string path) where T : new() =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json.Options) ?? new T() : new T();

    /// <summary>
    /// The text goes to a sibling file first and then replaces the file in one move, as
    /// SessionFileCleaner does, so a failed write leaves the previous file intact.
    /// </summary>
    public static void Save<T>(T value, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(value, Json.Options));
        File.Move(tempPath, path, overwrite: true);
    }
}
