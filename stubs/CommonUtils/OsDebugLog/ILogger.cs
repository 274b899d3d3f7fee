// Stand-in for the CommonUtils library's OsDebugLog part: logging contract.
using System;

namespace CommonUtils.OsDebugLog
{
    public interface ILogger
    {
        void Log(LogLevel level, string message);

        void Log(LogLevel level, Exception ex);
    }
}
