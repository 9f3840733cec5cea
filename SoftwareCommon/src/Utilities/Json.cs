using System.Text.Json;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Reads and writes JSON files with System.Text.Json.
/// </summary>
public static class Json
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Returns null when the file was read into value, otherwise the error text.
    /// </summary>
    public static string? TryLoadFromJsonFile<T>(string path, out T value)
    {
        value = default!;
        try
        {
            var loaded = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            if (loaded is null)
            {
                return $"The file '{path}' holds no value.";
            }

            value = loaded;
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public static void SaveToJsonFile<T>(string path, T value)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
