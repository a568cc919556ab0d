/*
 * Orders the log levels; NumLevels counts them and marks the exclusive upper bound.
 */
namespace SendCmd
{
    enum LogLevel
    {
        NoLogs,
        Error,
        Warning,
        Info, // important log | default
        Verbose,
        Debug,
        Testing1,
        NumLevels
    }
}
