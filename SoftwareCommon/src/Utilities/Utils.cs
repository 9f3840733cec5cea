namespace SoftwareCommon.Utilities;

public static class Utils
{
    /// <summary>
    /// The directory the application was started from, where its documents and logs sit.
    /// </summary>
    public static string GetExecutableDirectory() => AppContext.BaseDirectory;
}
