/*
 * Wraps LoggerLib's Logger in a static front end that writes each message to a log file in /tmp
 * and, unless quiet is set, echoes it to the console. Init must run first: it hands the file name,
 * the /tmp directory and the Info level to Logger.Init, and it can then run chmod 666 on that
 * path. Info, Warning, Error and Debug differ only in the level they pass to PrintMessage, which
 * forwards the caller's member name, file and line to Logger.LOG.
 */
using LoggerLib;
using System;
using System.Runtime.CompilerServices;

namespace PrintLog
{
    class Print
    {
        // Make the log file permissions read-write for all users
        private static void SetFilePermissions(string filePath)
        {
            // Each ArgumentList entry reaches chmod as its own argument, so a path with spaces
            // needs no quoting. UseShellExecute must be false for the redirection below to be
            // allowed.
            var startInfo = new System.Diagnostics.ProcessStartInfo();

            startInfo.FileName = "/bin/chmod";
            startInfo.ArgumentList.Add("666");
            startInfo.ArgumentList.Add(filePath);
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;

            // Start can return null instead of throwing. Every failure in this method goes only to
            // the console, not to the logger.
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo))
            {
                if (process == null)
                    System.Console.WriteLine("Failed to run chmod " + filePath);
                else
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        // Standard error is read only after the process exits, and only on a
                        // nonzero exit code. Standard output is redirected but never read.
                        string err = process.StandardError.ReadToEnd();
                        System.Console.WriteLine("Failed to set permissions: " + err);
                    }
                }
            }
        }

        /// <summary>
        /// The log always goes to /tmp, so fileName should be a plain file name; for example
        /// "synetor_SendCmd.log" becomes /tmp/synetor_SendCmd.log.
        /// </summary>
        public static void Init(string fileName, bool setFilePermissions)
        {
            string logPath = @"/tmp";

            Logger.Init(fileName, logPath, Logger.LogLevel.Info);

            // The chmod target is combined from the same directory and name that were passed to
            // Logger.Init, so both refer to one file.
            if (setFilePermissions)
                SetFilePermissions(System.IO.Path.Combine(logPath, fileName));
        }

        /// <summary>
        /// A failure inside Logger.LOG is caught and reported on the console together with the
        /// message text, so logging never throws to the caller. In that case the normal echo is
        /// skipped, and the fallback line prints even when quiet is true.
        /// </summary>
        private static void PrintMessage(string err, bool quiet = false, Logger.LogLevel level = Logger.LogLevel.Error, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            try
            {
                Logger.LOG(err, level, callerMemberName, callerFilePath, callerFileLineNumber);

                if (!quiet)
                    System.Console.WriteLine(err);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("unhandled exception: \"" + e.Message + "\" When trying to write log: \"" + err + "\"");
            }
        }

        /// <summary>
        /// Each public wrapper passes on its own compiler-filled caller values explicitly. If it
        /// left them out, PrintMessage would record the wrapper itself instead of the code that
        /// called Info, Warning, Error or Debug.
        /// </summary>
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
