namespace SoftwareCommon.Services.LogManager;

/// <summary>
/// Writes messages to the application's log, one call per level.
/// </summary>
public interface ILogManager
{
    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? ex = null);

    void Fatal(string message, Exception? ex = null);
}
