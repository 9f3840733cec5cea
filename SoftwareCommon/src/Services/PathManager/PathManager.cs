/*
 * Builds application folder paths by joining a system data folder, the company folder name and a
 * versioned app folder name. Log and settings paths nest under the machine-wide folder, not the
 * per-user one, and no folder is created here.
 */
using System;
using System.IO;

namespace SoftwareCommon.Services.PathManager;

public class PathManager : IPathManager
{
    // static fields
    private static readonly string BaseAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    private static readonly string BaseLocalAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private const string CompanyDirectoryName = "Alrinor Microsystems";

    private const string LogsDirectoryName = "Logs";

    private const string SettingsDirectoryName = "Settings";

    private readonly string _appDirectoryName;

    public PathManager(string appDirectoryName, Version appVersion)
    {
        _appDirectoryName = $"{appDirectoryName} {appVersion.Major}.{appVersion.Minor}.{appVersion.Build}";
    }

    public string AppDataDirectory => Path.Combine(BaseAppDataDirectory, CompanyDirectoryName, _appDirectoryName);

    public string LocalAppDataDirectory => Path.Combine(BaseLocalAppDataDirectory, CompanyDirectoryName, _appDirectoryName);

    public string AppLogsDirectory => Path.Combine(AppDataDirectory, LogsDirectoryName);

    public string AppSettingsDirectory => Path.Combine(AppDataDirectory, SettingsDirectoryName);
}
