namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The level of a log entry.
    /// </summary>
    public enum LoggingLevelInfo
    {
        Error,
        Warn,
        Information,
        Debug,
        Diagnostics
    }
}
