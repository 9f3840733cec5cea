using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Brings a settings directory up to date through the chain of settings converters.
/// </summary>
public class SettingsConversionManager(IReadOnlyList<ISettingsConverter> converters)
{
    /// <summary>
    /// Runs, in TargetVersion order, each converter whose TargetVersion is newer than the version
    /// of the directory it receives, on a unique temporary copy of the settings directory. When
    /// every step succeeds the converted files replace those of the settings directory; otherwise
    /// the copy is removed, the settings directory stays as it was and the error is returned.
    /// Returns "" on success.
    /// </summary>
    public string Convert(string settingsDirectory, ILogManager? logManager = null)
    {
        if (converters.Count == 0 || !Directory.Exists(settingsDirectory))
        {
            return string.Empty;
        }

        var temporaryDirectory = $"{Path.TrimEndingDirectorySeparator(settingsDirectory)}.{Guid.NewGuid():N}.tmp";
        try
        {
            CopyDirectory(settingsDirectory, temporaryDirectory);

            var converted = false;
            foreach (var converter in converters.OrderBy(c => c.TargetVersion))
            {
                if (converter.GetVersion(temporaryDirectory) >= converter.TargetVersion)
                {
                    continue;
                }

                logManager?.Info($"Converting the settings in '{settingsDirectory}' to version {converter.TargetVersion}.");
                var error = converter.Convert(temporaryDirectory, logManager);
                if (!string.IsNullOrEmpty(error))
                {
                    logManager?.Error($"Converting the settings to version {converter.TargetVersion} failed: {error}");
                    Directory.Delete(temporaryDirectory, true);
                    return error;
                }

                converted = true;
            }

            if (!converted)
            {
                Directory.Delete(temporaryDirectory, true);
                return string.Empty;
            }

            Directory.Delete(settingsDirectory, true);
            Directory.Move(temporaryDirectory, settingsDirectory);
            return string.Empty;
        }
        catch (Exception ex)
        {
            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, true);
            }

            return ex.Message;
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }

        foreach (var directory in Directory.GetDirectories(source))
        {
            CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
        }
    }
}
