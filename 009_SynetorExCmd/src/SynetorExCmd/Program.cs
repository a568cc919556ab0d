/*
 * Command-line entry point: the first argument picks a probe or a multi-user action, and that
 * action's integer result becomes the process exit code. Running with no arguments only prints
 * usage and returns -1 before logging starts. Unknown switches, too many arguments and unhandled
 * exceptions also end with -1 unless a result was already set.
 */
using System;

namespace SynetorExCmd
{
    class Program
    {
        /// <summary>
        /// Display usage for this program
        /// </summary>

        private static void Usage()
        {
            Console.WriteLine("Usage : \n" +
                              "               -h Prints this Help message\n" +
                              "               -hs to send test to Nevada\n" +
                              "               -hh to send test to Nevada through capture driver (NetworkExtensions on mac only!)\n" +
                              "               -he to send test to Nevada Through SYNETOR proxy(by Force)\n" +
                              "               -dns to send test DNS request to Nevada\n" +
                              "               -restart serviceName [waitForExitSec] [-f] (Win)\n" +
                              "               -muLogout logout from multi user:\n" +
                              "                        <url given> get the logout url from the input\n" +
                              "                        <no value>  get the logout url from the configuration\n" +
                              "               -muStatus get the multi-user status:\n" +
                              "                        <url given> get the user status url from the input\n" +
                              "                        <no value>  get the user status url from the configuration\n"
                              );
        }

        /// <summary>
        /// Prints the text and wraps it with the code; callers use only the res field.
        /// </summary>
        private static SynetorIpcLib.SynetorResult createAndPrintErrorSynetorResult(string text, int res = -1)
        {
            Console.WriteLine(text);
            return new SynetorIpcLib.SynetorResult(res, text);
        }

        /// <summary>
        /// Main class to handle all SynetorCmd Operations
        /// </summary>
        static int Main(string[] args)
        {
            // Default exit code for unknown switches and for exceptions thrown before any action
            // returns.
            int ret = -1;

            if (args == null || args.Length == 0)
            {
                Usage();
                return -1;
            }

            // Logging starts only after the empty-argument check, so a bare invocation writes no
            // log entry.
            PrintLog.Print.Init("synetor_ExCmd.log", false);

            try
            {
                PrintLog.Print.Info("Invoked with the following parameters " + string.Join(" ", args), true);

                // Switches are matched exactly and case-sensitively. Extra arguments are ignored
                // for the probe switches.
                string action = args[0];

                switch (action)
                {
                    case "-h":
                        Usage();
                        ret = 0;
                        break;
                    case "-hs":
                        // Each probe's return value is passed through unchanged as the exit code.
                        ret = SynetorExCmd.SendExternalProbe2Nevada(ProbeType.ProbeTypeHttpSystem);
                        break;
                    case "-hh":
                        ret = SynetorExCmd.SendExternalProbe2Nevada(ProbeType.ProbeTypeHttpNExt);
                        break;
                    case "-he":
                        ret = SynetorExCmd.SendExternalProbe2Nevada(ProbeType.ProbeTypeHttpSynetor);
                        break;
                    case "-dns":
                        ret = SynetorExCmd.SendExternalProbe2Nevada(ProbeType.ProbeTypeDns);
                        break;
                    case "-muLogout":
                        {
                            String url = "";
                            // At most one extra argument is accepted: "-muLogout" uses the
                            // configured URL, "-muLogout u" uses u, and "-muLogout u v" returns
                            // -1.
                            if (args.Length > 2)
                            {
                                ret = createAndPrintErrorSynetorResult("Too many arguments", -1).res;
                                Usage();
                                break;
                            }
                            if (args.Length == 2)
                            {
                                url = args[1];
                            }
                            // The exit code is the daemon IPC result, not the HTTP status of the
                            // logout request.
                            ret = MultiUser.Logout(url);
                            break;
                        }
                    case "-muStatus":
                        {
                            String url = "";
                            if (args.Length > 2)
                            {
                                ret = createAndPrintErrorSynetorResult("Too many arguments", -1).res;
                                Usage();
                                break;
                            }
                            // Same argument rule as -muLogout; an empty url selects the configured
                            // status URL.
                            if (args.Length == 2)
                            {
                                url = args[1];
                            }
                            ret = MultiUser.GetStatus(url);
                            break;
                        }
                    default:
                        // ret stays -1 here, so an unknown switch fails the process.
                        PrintLog.Print.Error("Wrong Argument");
                        Usage();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. ret keeps its last value, which is -1 if
                // the action never returned.
                PrintLog.Print.Error(string.Format("Unhandled exception during run {0}", ex));
            }
            finally
            {
                // Runs on every path after logging starts and records the exit code.
                PrintLog.Print.Info($"Exiting with res {ret}", true);
            }
            return ret;
        }
    }
}
