/*
 * Sends program messages to a shared file log and, unless told to be quiet, to the console as
 * well. Init sets up the Logger with a fixed Info level and has to run before any message is
 * written. Info, Warning, Error and Debug each hand their level to one private helper. They also
 * pass on the caller's member name, file path and line, which the compiler fills in at each call
 * site. Any exception thrown while logging is caught and reported on the console, so it does not
 * reach the caller.
 */
using System;
using System.Runtime.CompilerServices;
using LoggerLib;

namespace PrintLog
{
    class Print
    {
        public static void Init(string fileName, bool setFilePermissions)
        {
            // Throws InvalidOperationException when the SystemDrive environment variable is unset,
            // before the Logger is touched.
            string folderPath = System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") 
                ?? throw new System.InvalidOperationException(), @"\Temp\1");
            // fileName is passed through as the log file name, and the level is fixed at Info.
            Logger.Init(fileName, folderPath, Logger.LogLevel.Info, Logger.LogFormat.Default, null, false, false);
        }

        /// <summary>
        /// quiet only suppresses the console copy; the log entry is still attempted.
        /// </summary>
        private static void PrintMessage(string err, bool quiet = false, Logger.LogLevel level = Logger.LogLevel.Error,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerFileLineNumber = 0)
        {
            try
            {
                // The log is written first, so if it throws, the console line is skipped and only
                // the catch message below appears.
                Logger.LOG(err, level, callerMemberName, callerFilePath, callerFileLineNumber);
                if (!quiet)
                {
                    Console.WriteLine(err);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("unhandled exception: \"" + e.Message + "\" When trying to write log: \"" + err + "\"");
            }
        }

        public static void Info(string err, bool quiet = false,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerFileLineNumber = 0)
        {
            // Passing the caller values on explicitly keeps the log entry pointing at the public
            // caller rather than at this wrapper or at PrintMessage.
            PrintMessage(err, quiet, Logger.LogLevel.Info, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Warning(string err, bool quiet = false,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Warning, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Error(string err, bool quiet = false,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Error, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Debug(string err, bool quiet = false,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Debug, callerMemberName, callerFilePath, callerFileLineNumber);
        }
    }
}
