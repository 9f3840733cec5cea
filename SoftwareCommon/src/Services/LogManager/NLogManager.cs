/*
 * Writes log messages through NLog into four files under a given directory, one file per group of
 * levels: trace and debug, info and warn, error, and fatal. The constructor builds a private
 * configuration with one file target and one level-range rule per group. It then takes a single
 * logger from its own factory. Each logging method forwards to that logger, and the message's
 * level decides which file receives it.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace SoftwareCommon.Services.LogManager;

/// <summary>
/// Log manager that is NLog based.
/// </summary>
public class NLogManager : ILogManager
{
    private const string DebugTargetName = "DebugTarget";
    private const string InfoTargetName = "InfoTarget";
    private const string ErrorTargetName = "ErrorTarget";
    private const string FatalTargetName = "FatalTarget";

    /// <summary>
    /// The date layout renders only year and month, so each group starts a new file every month,
    /// named in the form yyyy-MM_Debug.log.
    /// </summary>
    private const string DebugLogFileName = "${date:format=yyyy-MM}_Debug.log";
    private const string InfoLogFileName = "${date:format=yyyy-MM}_Info.log";
    private const string ErrorLogFileName = "${date:format=yyyy-MM}_Error.log";
    private const string FatalLogFileName = "${date:format=yyyy-MM}_Fatal.log";

    /// <summary>
    /// When an exception is passed, its text is appended to the message in the same line.
    /// </summary>
    private const string DefaultLayout = "${longdate} | ${level:uppercase=true} | ${message:withException=true}";

    private readonly Logger _logger;

    /// <summary>
    /// Throws on a null directory and creates the directory if it does not exist yet, so the file
    /// targets always have a place to write.
    /// </summary>
    public NLogManager(string directory)
    {
        if (directory is null)
        {
            throw new ArgumentNullException(nameof(directory));
        }

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var config = new LoggingConfiguration();

        // Define targets for trace and debug:
        var debugTarget = new FileTarget(DebugTargetName) { FileName = Path.Combine(directory, DebugLogFileName), Layout = DefaultLayout };
        config.AddTarget(debugTarget);
        // The "*" pattern matches every logger name, and the range includes both Trace and Debug.
        config.AddRule(LogLevel.Trace, LogLevel.Debug, debugTarget, "*");

        // Define targets for info and warn:
        var infoTarget = new FileTarget(InfoTargetName) { FileName = Path.Combine(directory, InfoLogFileName), Layout = DefaultLayout };
        config.AddTarget(infoTarget);
        config.AddRule(LogLevel.Info, LogLevel.Warn, infoTarget, "*");

        // Define targets for error:
        var errorTarget = new FileTarget(ErrorTargetName) { FileName = Path.Combine(directory, ErrorLogFileName), Layout = DefaultLayout };
        config.AddRule(LogLevel.Error, LogLevel.Error, errorTarget, "*");
        config.AddTarget(errorTarget);

        // Define targets for fatal:
        var fatalTarget = new FileTarget(FatalTargetName) { FileName = Path.Combine(directory, FatalLogFileName), Layout = DefaultLayout };
        config.AddTarget(fatalTarget);
        config.AddRule(LogLevel.Fatal, LogLevel.Fatal, fatalTarget, "*");

        // Apply the configuration:
        LogFactory logFactory = new LogFactory();
        logFactory.Configuration = config;

        _logger = logFactory.GetLogger("Logger");
    }

    public void Debug(string message)
    {
        _logger.Debug(message);
    }

    public void Info(string message)
    {
        _logger.Info(message);
    }

    public void Warn(string message)
    {
        _logger.Warn(message);
    }

    public void Error(string message, Exception? ex = null)
    {
        // NLog takes the exception first; when ex is null, only the message is logged.
        _logger.Error(ex, message);
    }

    public void Fatal(string message, Exception? ex = null)
    {
        _logger.Fatal(ex, message);
    }
}
