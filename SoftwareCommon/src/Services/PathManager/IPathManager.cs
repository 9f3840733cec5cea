/*
 * Exposes the application's data, local data, log and settings directory paths as read-only
 * strings.
 */
namespace SoftwareCommon.Services.PathManager;

public interface IPathManager
{
    string AppDataDirectory { get; }
    string LocalAppDataDirectory { get; }
    string AppLogsDirectory { get; }
    string AppSettingsDirectory { get; }
}
