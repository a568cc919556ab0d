/*
 * Sends program messages to the shared Logger and, unless quiet is set, also writes them to the
 * console. Init must run before any message so Logger has a file name and an Info level. The four
 * level methods all forward to one private routine with the caller's member, file and line, which
 * the compiler fills in at each call site.
 */
using System;
using LoggerLib;
using System.IO;
using System.Runtime.CompilerServices;

namespace PrintLog
{
    class Print
    {
        public static void Init(string fileName, bool setFilePermissions)
        {
            // Throws InvalidOperationException when SystemDrive is not set, so Logger.Init never
            // runs.
            string logLocation = Path.Combine(Environment.GetEnvironmentVariable("SystemDrive") ?? throw new InvalidOperationException(), @"\Temp\1");
            Logger.Init(fileName, logLocation, Logger.LogLevel.Info, Logger.LogFormat.Unspecified, null, setFilePermissions, false);
        }

        static void PrintMessage(string err, bool quiet=false, Logger.LogLevel level = Logger.LogLevel.Error, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            try
            {
                // The caller details come from the public wrapper's call site, because each
                // wrapper passes its own compiler-filled values on explicitly.
                Logger.LOG(err, level, callerMemberName, callerFilePath, callerFileLineNumber);

                if (!quiet)
                {
                    Console.WriteLine(err);
                }
            }
            catch (Exception ex)
            {
                // A failing log write is caught and reported here instead of reaching the caller.
                // Because the console line above is skipped when LOG throws, this line is printed
                // even when quiet was requested.
                Console.WriteLine("unhandled exception: \"" + ex.Message + "\" When trying to write log: \"" + (err) + "\"");
            }
        }

        public static void Info(string err, bool quiet = false, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Info, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Warning(string err, bool quiet = false, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Warning, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Error(string err, bool quiet = false, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Error, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Debug(string err, bool quiet = false, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Debug, callerMemberName, callerFilePath, callerFileLineNumber);
        }
    }
}
