using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using LoggerLib;

namespace ConfigLib
{
    /// <summary>
    /// Static helper that resolves which settings file to read; both config classes call it from
    /// their constructors.
    /// </summary>
    public static class ConfigPath
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        /// <summary>
        /// Checks if the executable is run with super user permissions on UNIX
        /// </summary>
        /// <returns>true if the exe is run in super user mode</returns>
        private static bool IsRunningAsAdmin()
        {
            // An effective user id of 0 means root, so the admin file is chosen even when the real
            // user differs.
            return geteuid() == 0;
        }

        /// <summary>
        /// Gets the configuration path in the folder structure.
        /// If the asvpnclient is executed with super user privileges,
        /// we have to take the config at data/ below the executable's folder.
        /// Else we are looking for configfile in the executable's folder.
        /// </summary>
        /// <param name="adminConfig">config file for admin specific configuration</param>
        /// <param name="userConfig">config file for user specific configuration</param>
        public static string Get(string adminConfig, string userConfig)
        {
            // MainModule can be null, so the folder may end up null; the fallbacks below then give
            // a path relative to the working directory.
            var executablePath = Process.GetCurrentProcess().MainModule?.FileName;
            var executableFolder = Path.GetDirectoryName(executablePath);

            // Root reads "data/<adminConfig>" under the executable's folder; anyone else reads
            // <userConfig> directly beside it.
            var fileToRead = IsRunningAsAdmin() ? Path.Combine(executableFolder??string.Empty, "data", adminConfig) : Path.Combine(executableFolder??string.Empty, userConfig);
            Logger.LOG("Config file path: " + fileToRead, Logger.LogLevel.Debug);
            return fileToRead;
        }
    }
}
