// Stand-in for the CommonUtils library's OsCommandLine part: command-line parse results.
namespace CommonUtils.OsCommandLine
{
    public enum CommandLineParserReturnCode
    {
        SUCCESS,
        UNKNOWN_ARGUMENT,
        MISSING_VALUE
    }
}
