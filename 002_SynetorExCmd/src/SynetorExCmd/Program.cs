/*
 * Command-line entry point that dispatches on the first argument to the probe, DNS,
 * service-restart and multi-user commands, and returns the chosen command's result as the process
 * exit code. With no arguments it prints usage and returns -1 before the log is initialised.
 * Otherwise it initialises the log file, records the invocation, and logs the exit code in a
 * finally block. Unknown switches, missing or surplus arguments, and unhandled exceptions leave
 * the exit code at -1.
 */
using ConfigLib;
using PrintLog;
using System;
using System.Linq;
using static PrintLog.Print;


namespace SynetorExCmd
{
    class Program
    {

        static void Usage()
        {
            Console.WriteLine($@"Usage : 
               -h Prints this Help message
               -hs to send test to Nevada
               -hh to send test to Nevada through capture driver (NetworkExtensions on mac only!)
               -he to send test to Nevada Through SYNETOR proxy(by Force)
               -dns to send test DNS request to Nevada
               -restart serviceName [waitForExitSec] [-f] (Win)
               -muLogout logout from multi user:
                        <url given> get the logout url from the input
                        <no value>  get the logout url from the configuration
               -muStatus get the multi-user status:
                        <url given> get the user status url from the input
                        <no value>  get the user status url from the configuration
");
        }

        /// <summary>
        /// Prints the text to the console and wraps it in a result whose code defaults to -1.
        /// Callers here use only the code.
        /// </summary>
        static SynetorIpcLib.SynetorResult createAndPrintErrorSynetorResult(string text, int res = -1)
        {
            Console.WriteLine(text);
            return new SynetorIpcLib.SynetorResult(res, text);

        }

        static int Main(string[] args)
        {
            // A null or empty argument array returns -1 before Print.Init runs, so nothing is
            // written to the log file.
            if (args == null || args.Length == 0)
            {
                Usage();
                return -1;
            }
            Print.Init("synetor_ExCmd.log", false);
            int res = -1;
            try
            {
                Print.Info($"Invoked with the following parameters {String.Join(" ",args)}", true);

                switch (args[0])
                {
                    case "-h":
                        Usage();
                        res = 0;
                        break;
                    // The four probe switches differ only in the ProbeType passed, and the
                    // helper's return value becomes the exit code.
                    case "-hs":
                        res = SendCmdHelperFunctions.SendExternalProbe2Nevada(ProbeType.ProbeTypeHttpSystem);
                        break;
                    case "-hh":
                        res = SendCmdHelperFunctions.SendExternalProbe2Nevada(ProbeType.ProbeTypeHttpNExt);
                        break;
                    case "-he":
                        res = SendCmdHelperFunctions.SendExternalProbe2Nevada(ProbeType.ProbeTypeHttpSynetor);
                        break;
                    case "-dns":
                        res = SendCmdHelperFunctions.SendExternalProbe2Nevada(ProbeType.ProbeTypeDns);
                        break;
                    case "-restart":
                        // With "-restart" alone, the error is logged and the exit code stays -1.
                        if (args.Length == 1)
                        {
                            Error("restart - service name is missing .");
                        }
                        else
                        {
                            String svcName = args[1];
                            int waitForExit = 0;
                            bool forceStop = false;
                            // Examples: "-restart svc 30 -f" waits 30 seconds and forces;
                            // "-restart svc -f" waits 0 and forces; "-restart svc 30" waits 30
                            // without forcing. A third argument that is neither "-f" nor a number
                            // throws, and the outer catch handles it.
                            if (args.Length >= 3)
                            {
                                // waitForExitSec is optional, so "-f" may come right after the name
                                forceStop = args[2] == "-f";
                                if (!forceStop)
                                    waitForExit = Convert.ToInt32(args[2]);
                                if ((args.Length == 4) && (args[3] == "-f"))
                                    forceStop = true;
                            }

                            Info("restart " + svcName + " ...");
                            // Restart.Service returns 0 on success, otherwise an error code, and
                            // that value becomes the exit code.
                            res = Restart.Service(svcName, waitForExit, forceStop);
                        }
                        break;
                    case "-muLogout":
                        string ssoUriLogout = "";
                        // Accepts at most one value after the switch. Anything more prints usage
                        // and exits with -1 without contacting the server.
                        if (args.Length > 2)
                        {
                            res = createAndPrintErrorSynetorResult("Too many arguments").res;
                            Usage();
                        }
                        else
                        {
                            if (args.Length == 2) //argument was given
                            {
                                ssoUriLogout = args[1];
                            }
                            // Passing the empty string makes MultiUser read the logout URL from
                            // configuration instead.
                            res = MultiUser.Logout(ssoUriLogout);
                        }
                        break;
                    case "-muStatus":
                        string ssoUriStatus = "";
                        if (args.Length > 2)
                        {
                            res = createAndPrintErrorSynetorResult("Too many arguments").res;
                            Usage();
                        }
                        else
                        {
                            if (args.Length == 2) //argument was given
                            {
                                ssoUriStatus = args[1];
                            }
                            // As with logout, an empty string selects the configured status URL.
                            res = MultiUser.GetStatus(ssoUriStatus);
                        }
                        
                        break;
                    // Any other first argument logs an error and prints usage, leaving the exit
                    // code at -1.
                    default:
                        {
                            Error("Wrong Argument");
                            Usage();
                        }
                        break;
                }
                
            }
            catch (Exception e)
            {
                // Commands assign res only after they return, so an exception thrown inside one,
                // such as a non-numeric wait time, leaves the exit code at -1.
                Error($"Unhandled exception during run {e}");
            }
            finally
            {
                Info($"Exiting with res {res}", true);
            }
            return res;
        }
    }
}
