// Stand-in for the CommonUtils library's OsDebugLog part: log severity levels.
namespace CommonUtils.OsDebugLog
{
    public enum LogLevel
    {
        Critical,
        Error,
        Warning,
        Information,
        Info = Information,
        Verbose,
        Debug
    }
}
