using System.Text.Json;

namespace ElviTia;

/// <summary>Project JSON: camelCase names, read case-insensitively, written indented.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string Encode<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new InvalidDataException("Empty JSON file: " + Path.GetFileName(path));

    /// <summary>Writes a sibling temporary file and moves it over the target, so readers never see half a file.</summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(staged, Encode(value));
            File.Move(staged, path, true);
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }
}
