/*
 * Starts the proxy as a plain process: it opens a debug-level log file, starts the shared
 * controller once, then parks the main thread.
 */
using LoggerLib;
using ProxyCtrl;
using System.Threading;

namespace ProxySvc
{
    static class Program
    {
        private static readonly ProxyController controller = new ProxyController();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            Logger.Init("synetor_Proxy.log", null, Logger.LogLevel.Debug, Logger.LogFormat.Default, null, true);
            Logger.LOG("******* NEW PROXY SERVICE INSTANCE STARTED *******");

            controller.StartProxy(false);

            // Main never returns; the loop only sleeps so the process stays alive.
            while (true)
            {
                Thread.Sleep(5000);
            }
        }
    }
}
