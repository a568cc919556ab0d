/*
 * Wraps a logger with static level helpers that record a message through Logger.LOG and echo it to
 * the console unless quiet is set. Init sets up the logger with a file under /tmp at Info level,
 * and can also run chmod 666 on that file. Info, Warning, Error and Debug each forward to
 * PrintMessage with their level. They pass on the caller member, file and line that are filled in
 * at their own call site, so the log names the original caller rather than these wrappers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using LoggerLib;

namespace PrintLog
{
    class Print
    {
        /// <summary>
        /// Runs /bin/chmod directly without a shell and waits for it to finish. A failed start or a
        /// non-zero exit is only reported on the console and never returned to the caller.
        /// </summary>
        static void SetFilePermissions(string filePath)
        {
            ProcessStartInfo chmodInfo = new ProcessStartInfo();
            chmodInfo.FileName = "/bin/chmod";
            chmodInfo.ArgumentList.Add("666");
            chmodInfo.ArgumentList.Add(filePath);
            // Redirecting stderr lets the non-zero-exit branch read chmod's error text; stdout is
            // redirected but never read.
            chmodInfo.RedirectStandardOutput = true;
            chmodInfo.RedirectStandardError = true;
            chmodInfo.UseShellExecute = false;

            using (var process = Process.Start(chmodInfo))
            {
                if (process == null)
                {
                    Console.WriteLine($"Failed to run chmod {filePath}");
                    return;
                }
                // ExitCode can only be read once the process has exited, so the wait must come
                // before the check.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    string error = process.StandardError.ReadToEnd();
                    Console.WriteLine($"Failed to set permissions: {error}");
                }
            }
        }

        /// <summary>
        /// The log file goes in /tmp, and chmod gets the same combined path, so "run.log" becomes
        /// "/tmp/run.log".
        /// </summary>
        public static void Init(string fileName, bool setFilePermissions)
        {
            String dir = "/tmp";
            Logger.Init(fileName, dir, Logger.LogLevel.Info, Logger.LogFormat.Default, null, false, false);
            if(setFilePermissions)
                SetFilePermissions(Path.Combine(dir, fileName));
        }

        /// <summary>
        /// Logging happens before the console echo, so if Logger.LOG throws, the plain echo is
        /// skipped and the catch prints the message inside the exception text instead.
        /// </summary>
        static void PrintMessage(String err, Boolean quiet = false, Logger.LogLevel level = Logger.LogLevel.Error, [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            try
            {
                Logger.LOG(err, level, callerMemberName, callerFilePath, callerFileLineNumber);
                if (!quiet)
                    Console.WriteLine(err);
            }
            catch (Exception ex)
            {
                Console.WriteLine("unhandled exception: \"" + ex.Message + "\" When trying to write log: \"" + err + "\"");
            }
        }

        /// <summary>
        /// The caller details are passed on explicitly; otherwise PrintMessage's own attributes
        /// would record this wrapper's name and line.
        /// </summary>
        public static void Info(String err, Boolean quiet = false, [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Info, callerMemberName, callerFilePath, callerFileLineNumber);   
        }

        public static void Warning(String err, Boolean quiet = false, [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Warning, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Error(String err, Boolean quiet = false, [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Error, callerMemberName, callerFilePath, callerFileLineNumber);
        }

        public static void Debug(String err, Boolean quiet = false, [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerFileLineNumber = 0)
        {
            PrintMessage(err, quiet, Logger.LogLevel.Debug, callerMemberName, callerFilePath, callerFileLineNumber);
        }
    }
}
