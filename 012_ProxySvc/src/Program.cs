/*
 * Hosts the proxy as a Windows service. It sets up logging, adds a process-wide crash handler and
 * logs a start banner, then hands one ProxyService to the service control manager.
 */
using System;
using System.ServiceProcess;
using ProxyCtrl;
using LoggerLib;

namespace ProxySvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            Logger.Init("synetor_Proxy.log", null, Logger.LogLevel.Info,
                Logger.LogFormat.Default, null, true, false);
            // Registered before the service runs, so an exception that escapes on any thread is
            // logged before the process ends.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Logger.LOG("******* NEW PROXY SERVICE INSTANCE STARTED *******");
            ServiceBase[] servicesToRun = new ServiceBase[]
            {
                new ProxyService()
            };
            try
            {
                // Blocks until the service stops; if it throws, the error is logged and the
                // process exits with code -1.
                ServiceBase.Run(servicesToRun);
            }
            catch (Exception ex)
            {
                Logger.LOG("Unhandled exception " + ex.Message +
                    "\n" + ex.StackTrace);
                Environment.Exit(-1);
            }
        }

        private static void CurrentDomain_UnhandledException(
            object sender, UnhandledExceptionEventArgs args)
        {
            Exception ex = args.ExceptionObject as Exception;
            Logger.LOG("Unhandled exception: " + ex.Message + "\n" + ex.StackTrace);
            // Ends the process with code -1 right after logging.
            Environment.Exit(-1);
        }
    }
}
