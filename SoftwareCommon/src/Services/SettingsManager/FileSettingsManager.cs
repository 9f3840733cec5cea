/*
 * Saves settings objects as indented JSON files and loads them back, optionally bringing user
 * settings text to the latest version first. Each public method reports failure as a returned
 * message, empty on success, instead of throwing. All three load methods go through Load. Load
 * runs the optional conversion and writes converted text back after keeping a backup, then passes
 * to ReadSettings, which checks for missing properties, deserializes and insists on the latest
 * version. Backup and old copies get free names from GetUniqueFilePath.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;

namespace SoftwareCommon.Services.SettingsManager;

/// <summary>
/// Keeps each settings object in a JSON file of its own.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    /// <summary>
    /// The resolver supplies the property metadata that ReadSettings reads through GetTypeInfo.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    public string LoadSettings<T>(string filePath, out T settings, bool ignoreMissingSettings = false) where T : ISettings
    {
        var error = Load(filePath, typeof(T), null, null, ignoreMissingSettings, out var loaded);
        // On failure settings is the type's default, null for reference types, so callers must
        // test the returned message rather than the value.
        settings = error.Length == 0 ? (T)loaded! : default!;
        return error;
    }

    public string SaveSettings<T>(string filePath, T settings, bool keepOld = false) where T : ISettings
    {
        // Outdated settings are refused before anything is written, so the file keeps its previous
        // content.
        if (!settings.IsLatestVersion())
        {
            return $"The settings to save to '{filePath}' are not of the latest version.";
        }

        try
        {
            // Serializing with the runtime type keeps the properties of a derived class that the
            // static type T would leave out.
            var text = JsonSerializer.Serialize(settings, settings.GetType(), Options);
            if (File.Exists(filePath))
            {
                // Unchanged text skips both the write and the copy of the old file, so repeated
                // saves of equal settings create no extra files.
                if (File.ReadAllText(filePath) == text)
                {
                    return string.Empty;
                }

                if (keepOld)
                {
                    // The previous file is copied before being overwritten, so each save with
                    // keepOld that changes the text adds one more numbered copy.
                    File.Copy(filePath, GetUniqueFilePath(filePath, "old"));
                }
            }

            // GetFullPath guarantees a directory name even for a bare file name. Creating a
            // directory that already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            File.WriteAllText(filePath, text);
            return string.Empty;
        }
        catch (Exception ex)
        {
            // Any I/O or serialization exception becomes the returned message.
            return ex.Message;
        }
    }

    public string LoadUserSettings<T>(string filePath, out T settings,
        UserSettingsConversionManager? conversionManager = null, ILogManager? logManager = null,
        bool ignoreMissingSettings = false) where T : IUserSettings
    {
        var error = Load(filePath, typeof(T), conversionManager, logManager, ignoreMissingSettings, out var loaded);
        settings = error.Length == 0 ? (T)loaded! : default!;
        return error;
    }

    public string LoadUserSettingsList<T>(string filePath, IUserSettingsList<T> userSettingsList,
        UserSettingsConversionManager? conversionManager = null, ILogManager? logManager = null,
        bool ignoreMissingSettings = false) where T : UserSettingsItem
    {
        // The runtime type of the caller's list is deserialized into a new object. Only its items
        // are then moved over, so the caller keeps its own instance.
        var error = Load(filePath, userSettingsList.GetType(), conversionManager, logManager, ignoreMissingSettings, out var loaded);
        if (error.Length == 0)
        {
            // Clearing happens only after a successful load, so the existing items stay in place
            // when loading fails.
            userSettingsList.Items.Clear();
            // The cast holds because Load deserialized the runtime type of userSettingsList
            // itself.
            userSettingsList.Items.AddRange(((IUserSettingsList<T>)loaded!).Items);
        }

        return error;
    }

    /// <summary>
    /// Reads the file into the given type, after bringing its text up to date when a conversion
    /// manager is given: a converted text is written back to the file, after the original was kept
    /// as a backup copy.
    /// </summary>
    private static string Load(string filePath, Type type, UserSettingsConversionManager? conversionManager,
        ILogManager? logManager, bool ignoreMissingSettings, out ISettings? settings)
    {
        settings = null;
        try
        {
            // A missing file surfaces as the exception message below whatever
            // ignoreMissingSettings says, since that flag concerns missing properties, not a
            // missing file.
            var text = File.ReadAllText(filePath);
            if (conversionManager != null)
            {
                // A failed conversion returns before the file is touched.
                var error = conversionManager.Convert(text, out var convertedText, logManager);
                if (error.Length != 0)
                {
                    return error;
                }

                // Only changed text leads to a backup and a rewrite.
                if (convertedText != text)
                {
                    var backupFilePath = GetUniqueFilePath(filePath, "backup");
                    // The copy comes before the rewrite, so UserSettings.backup.json would hold
                    // the original text while UserSettings.json gets the converted one.
                    File.Copy(filePath, backupFilePath);
                    File.WriteAllText(filePath, convertedText);
                    logManager?.Info($"Converted the user settings '{filePath}', the original is kept as '{backupFilePath}'.");
                    text = convertedText;
                }
            }

            return ReadSettings(filePath, text, type, ignoreMissingSettings, out settings);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Deserializes the text into the given type. Unless ignoreMissingSettings is set, each
    /// setting of the type must be in the text. The settings must be of the latest version.
    /// </summary>
    private static string ReadSettings(string filePath, string text, Type type, bool ignoreMissingSettings, out ISettings? settings)
    {
        settings = null;
        if (!ignoreMissingSettings)
        {
            // Text that is not a JSON object throws here, and Load returns the exception message.
            var fileSettings = JsonNode.Parse(text)!.AsObject();
            // Read-only properties are not required. The first settable property absent from the
            // file's top-level object is reported: a type with settable Width and Height read from
            // {"Width":1} reports Height.
            var missingSetting = Options.GetTypeInfo(type).Properties
                .FirstOrDefault(setting => setting.Set != null && !fileSettings.ContainsKey(setting.Name));
            if (missingSetting != null)
            {
                return $"The setting '{missingSetting.Name}' is missing in '{filePath}'.";
            }
        }

        // A JSON null deserializes to null, fails the pattern and gives the "holds no settings"
        // message.
        if (JsonSerializer.Deserialize(text, type, Options) is not ISettings loaded)
        {
            return $"The file '{filePath}' holds no settings.";
        }

        // This check runs after deserializing, so an outdated file fails here unless a conversion
        // manager updated its text first.
        if (!loaded.IsLatestVersion())
        {
            return $"The settings in '{filePath}' are not of the latest version.";
        }

        settings = loaded;
        return string.Empty;
    }

    /// <summary>
    /// A path beside the file that no file takes yet, e.g. AppSettings.old.json, then
    /// AppSettings.old2.json.
    /// </summary>
    private static string GetUniqueFilePath(string filePath, string tag)
    {
        // GetDirectoryName can return null, for example for a root path. The empty fallback then
        // makes Path.Combine yield a bare file name.
        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(filePath);
        var extension = Path.GetExtension(filePath);
        var uniqueFilePath = Path.Combine(directory, $"{name}.{tag}{extension}");
        // Numbering starts at 2 because the unnumbered name counts as the first. The loop stops at
        // the first name no file holds, so File.Copy targets a name that was free when checked.
        for (var i = 2; File.Exists(uniqueFilePath); i++)
        {
            uniqueFilePath = Path.Combine(directory, $"{name}.{tag}{i}{extension}");
        }

        return uniqueFilePath;
    }
}
