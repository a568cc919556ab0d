/*
 * Command-line front end that turns one flag and its values into a single request through the
 * SendCmd helpers, and returns the result as the process exit code. Main sets up the log in /tmp
 * and records the arguments. It then offers them to HandleSynetorTestingOptions, and only when
 * that returns false does Main's own switch handle the everyday flags. Testing flags are both
 * listed by Usage and accepted only when the shared testConfig reports IsTestingOnly. Flags are
 * matched on args[0] alone, and each handler reads just the values it needs after it, ignoring any
 * extras.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SynetorIpcLib;

namespace SendCmd
{
    class Program
    {
        /// <summary>
        /// Both Usage and HandleSynetorTestingOptions consult IsTestingOnly on this one instance,
        /// so it alone decides whether the testing flags are shown and accepted.
        /// </summary>
        private static ConfigLib.TestingConfig testConfig = new ConfigLib.TestingConfig("testing.json", "user.json");

        /// <summary>
        /// Prints the ordinary flags every time and adds the testing flags only in testing-only
        /// mode. It does not exit, so callers set their own result.
        /// </summary>
        private static void Usage()
        {
            Console.WriteLine(
               "Usage : \n" +
               "               -h Prints this Help message\n" +
               "               -l lvl to set or get log level (0 - 6) [NoLogs, Error, Warning, Info, Verbose, Debug, Testing1]\n" +
               "               -s for status\n" +
               "               -v for version\n" +
               "               -dv for driver version\n" +
               "               -i for diagnostics\n" +
               "               -e to enable/disable synetor. values:\n" +
               "                        <no value> - Return enabled state\n" +
               "                        0 - Disable\n" +
               "                        1 - Enable\n" +
               "               -u Return whether user allowed to disable client\n");
            // Without testing-only mode these flags are not printed, and
            // HandleSynetorTestingOptions also refuses them, so the help never lists a flag that
            // would be rejected.
            if (testConfig.IsTestingOnly())
            {
                Console.WriteLine(
                   "Testing Flags : \n" +
                   "               -D Deactivate client\n" +
                   "               -H Generate a hanging thread\n" +
                   "               -K Simulate kill gently\n" +
                   "               -le topic to enable specific log topic\n" +
                   "               -ld topic to disable specific log topic\n" +
                   "               -t disable kill gently switch\n" +
                   "               -R to read policy\n" +
                   "               -g sig to send signal. values: 1 - 32\n" +
                   "               -o cmd to set HTTP proxy override. values:\n" +
                   "                       -1 - Use default settings\n" +
                   "                        0 - Override system settings with SYNETOR settings\n" +
                   "                        1 - Use system settings if set, else use SYNETOR settings\n" +
                   "                        2 - Use system settings only\n" +
                   "               -d cmd to set DoT mode. values:\n" +
                   "                       -1 - Use default settings\n" +
                   "                        0 - ATTEMPT\n" +
                   "                        1 - REQUIRED\n" +
                   "                        2 - DISABLED\n" +
                   "               -p cmd to set proxy policy mode. values:\n" +
                   "                       -1 - Use default settings\n" +
                   "                        0 - Disable\n" +
                   "                        1 - Enable\n" +
                   "               -f cmd to set FWaaS mode. values:\n" +
                   "                       -1 - Use default settings\n" +
                   "                        0 - Disable\n" +
                   "                        1 - Enable\n" +
                   "               -T cmd to set Transparent Capture mode. values:\n" +
                   "                       -1 - Use default settings\n" +
                   "                        0 - Disable\n" +
                   "                        1 - Enable\n" +
                   "               -gtm cmd to set gtm override mode:\n" +
                   "                       0 <answers_type>: remove override mode for 'answers_type' , where 'answers_type' is \"answers\" or \"china_answers\"\n" +
                   "                       1 <answers_type> <json formatted list of ips and ttl as set in discover-dot.json>: set override mode for 'answers_dot'. The ips should be strings where their \" surroundings should be escaped\n" +
                   "               -w cmd to set Web Ports values:\n" +
                   "                       -1 - Use default settings\n" +
                   "                        list of ports with ',' as a separator, example: 80,443\n" +
                   "               -r to read config\n" +
                   "               -P cmd to set whether to poll for config and policy or not. values:\n" +
                   "                        0 - skip polling\n" +
                   "                        1 - poll for config and policy from server\n" +
                   "               -synetorOnly cmd to set synetorOnly mode\n" +
                   "               -muEvent simulate a multiuser button event:\n" +
                   "                        0 - login (doesn't actually login)\n" +
                   "                        1 - logout. (sends request to logout)\n" +
                   "               -conDumpStart - start writing redirect connections to files\n" +
                   "                       outDirName - output directory name\n" +
                   "               -conDumpStop - stop writing the redirect connections\n" +
                   "               -conDumpCancel - cancel writing the redirect connections\n" +
                   "               -localCidrs cmd to set local cidrs. values:\n" +
                   "                       cidrv4 <cidr> cidrv6 <cidr> - cidrs to set\n");

            }
        }

        /// <summary>
        /// Prints the text and returns it as an SynetorResult; res defaults to -1, which becomes the
        /// process exit code when a testing flag is missing its value.
        /// </summary>
        private static SynetorResult createAndPrintErrorSynetorResult(string text, int res = -1)
        {
            // Printed straight to the console. The same text is logged later with a "message: "
            // prefix by the check at the end of HandleSynetorTestingOptions, so it appears twice
            // on screen.
            Console.WriteLine(text);
            return new SynetorResult(res, text);
        }

        /// <summary>
        /// Returns true only when args[0] is a testing flag, and then synetorResult holds the outcome.
        /// When the config is not testing-only it returns false at once, so these flags fall
        /// through to Main and fail there as "Wrong Argument".
        /// </summary>
        private static bool HandleSynetorTestingOptions(string[] args, out SynetorResult synetorResult)
        {
            // found starts true and only the default case clears it. A testing flag with a missing
            // value or bad input therefore still counts as handled, and Main returns its result
            // instead of trying its own switch.
            bool found = true;
            // With the testing config off, this placeholder is returned together with false, and
            // Main does not read it.
            synetorResult = new SynetorResult(-1, "Undefined");
            if (!testConfig.IsTestingOnly())
            {
                return false;
            }
            try
            {
                // args[0] exists because Main returns on an empty array before calling here.
                switch (args[0])
                {
                    case "-le":
                        // The single-value flags below treat args.Length == 1 as a missing value.
                        // Otherwise they pass args[1] on as text without parsing or checking it
                        // here.
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Topic name missing");
                            break;
                        }
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_ENABLE_TOPIC, args[1]);
                        break;
                    case "-ld":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Topic name missing");
                            break;
                        }
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_DISABLE_TOPIC, args[1]);
                        break;
                    case "-g":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Signal value is missing");
                            break;
                        }
                        synetorResult = SendCmd.SignalSynetor(args[1]);
                        break;
                    case "-p":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Proxy policy value is missing");
                            break;
                        }
                        synetorResult = SendCmd.SetProxyOnOff(args[1]);
                        break;
                    case "-gtm":
                        // Needs at least a mode and an answers_type, so lengths 1 and 2 fail
                        // before args[1] or args[2] is read. For example, "-gtm 0" stops at
                        // "answers_type is missing".
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Override value is missing");
                            break;
                        }
                        if (args.Length == 2)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("answers_type is missing");
                            break;
                        }
                        // Only the exact string "0" takes the removal path. Any other mode value,
                        // not just "1", takes the set path and is passed on unchanged.
                        if (args[1] == "0") // disable
                        {
                            string answers_type = args[2];
                            if (answers_type.CompareTo("answers") == 0 || answers_type.CompareTo("china_answers") == 0)
                            {
                                // Removal sends an empty data string, and any arguments after
                                // answers_type are ignored.
                                synetorResult = SendCmd.setGtmOverrideMode(args[1], answers_type, "");
                            }
                            else
                            {
                                synetorResult = createAndPrintErrorSynetorResult("\"Wrong answers_type. Should be \\\"answers\\\" or \\\"china_answers\\\" only");
                            }
                        }
                        else
                        {
                            // Length 3 means a mode and an answers_type with no data after them,
                            // as in "-gtm 1 answers".
                            if (args.Length == 3)
                            {
                                synetorResult = createAndPrintErrorSynetorResult("missing override data");
                                break;
                            }
                            string answers_type = args[2];
                            if (answers_type.CompareTo("answers") == 0 || answers_type.CompareTo("china_answers") == 0)
                            {
                                // Everything from args[3] on is joined with no separator, so JSON
                                // that the shell split at spaces becomes one string again. For
                                // "-gtm 1 answers [a, b]", args has five entries, and "[a," and
                                // "b]" are joined into "[a,b]".
                                string gtm_override_data = String.Join("", args, 3, args.Length - 3);
                                try
                                {
                                    // Parsed only as a format check, and the result is discarded.
                                    // The joined text itself is what gets sent, and a parse error
                                    // becomes this flag's result.
                                    JsonConvert.DeserializeObject<List<KeyValuePair<string, int>>>(gtm_override_data);
                                }
                                catch (Exception e)
                                {
                                    synetorResult = createAndPrintErrorSynetorResult("The dot ip list is in wrong format: " + e.Message);
                                    break;
                                }
                                synetorResult = SendCmd.setGtmOverrideMode(args[1], answers_type, gtm_override_data);
                            }
                            else
                            {
                                synetorResult = createAndPrintErrorSynetorResult("Wrong answers_type. Should be \"answers\" or \"china_answers\" only");
                            }
                        }
                        break;
                    case "-o":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Override value is missing");
                            break;
                        }
                        synetorResult = SendCmd.SetProxyOverride(args[1]);
                        break;
                    case "-d":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("DOT value is missing");
                            break;
                        }
                        synetorResult = SendCmd.SetDoTOverride(args[1]);
                        break;
                    case "-f":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("FWaaS value is missing");
                            break;
                        }
                        synetorResult = SendCmd.SetFWaaSOverride(args[1]);
                        break;
                    case "-T":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Transparent Capture value is missing");
                            break;
                        }
                        synetorResult = SendCmd.SetTransparentCapture(args[1]);
                        break;
                    case "-w":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Web Ports are missing");
                            break;
                        }
                        synetorResult = SendCmd.SetWebPorts(args[1]);
                        break;
                    case "-P":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Enable \\ Disable value missing");
                            break;
                        }
                        synetorResult = SendCmd.SetServerPoll(args[1]);
                        break;

                    case "-synetorOnly":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Enable \\ Disable value missing");
                            break;
                        }
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SYNETOR_ONLY_CHANGE, args[1]);
                        break;

                    case "-muEvent":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("login \\ logout value missing");
                            break;
                        }
                        // Convert.ToInt32 throws on text like "x". The outer catch then logs the
                        // exception, and the placeholder -1 result is returned with found still
                        // true.
                        int multiUserEvent = Convert.ToInt32(args[1]);
                        // Only 0 and 1 pass this check. The original args[1] text is sent, not the
                        // parsed number, so "01" passes as 1 but goes out as "01".
                        if (multiUserEvent < 0 || multiUserEvent > 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Only login \\ logout value allowed");
                            break;
                        }
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SEND_MULTI_USER_EVENT, args[1]);
                        break;

                    // These flags take no value. They send an empty payload and ignore any further
                    // arguments.
                    case "-r":
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_READ_CONFIG_FILE, "");
                        break;
                    case "-R":
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_READ_POLICY_AND_AUTH_FILE, "");
                        break;
                    case "-t":
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_DISABLE_KILL_GENTLY, "");
                        break;
                    case "-H":
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_GEN_HANG_THREAD, "");
                        break;
                    case "-K":
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SIMULATE_KILL_GENTLY, "");
                        break;
                    case "-D":
                        synetorResult = SendCmd.SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_DEACTIVATE_CLIENT, "");
                        break;
                    case "-conDumpStart":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Start \\ Stop arg is missing");
                            break;
                        }
                        // Sends args[1] as the output directory name. The stop and cancel flags
                        // below take no argument.
                        synetorResult = SendCmd.ConDumpStart(args[1]);
                        break;
                    case "-conDumpStop":
                        synetorResult = SendCmd.ConDumpStop();
                        break;
                    case "-conDumpCancel":
                        synetorResult = SendCmd.ConDumpCancel();
                        break;
                    case "-localCidrs":
                        {
                            // Three arguments is the minimum, one family and its cidr, for example
                            // "-localCidrs cidrv4 <cidr>". A keyword at the end with no value is
                            // ignored, and if a keyword repeats, the last value wins.
                            if (args.Length < 3)
                            {
                                synetorResult = createAndPrintErrorSynetorResult("Not enough arguments for local cidrs");
                                break;
                            }

                            string localCidrV4 = "", localCidrV6 = "";
                            // Every index is tried as a keyword, values included. In "-localCidrs
                            // cidrv4 cidrv6 x", localCidrV4 gets "cidrv6" and localCidrV6 gets
                            // "x".
                            for (int i = 1; i < args.Length - 1; i++)
                            {
                                if (args[i] == "cidrv4")
                                {
                                    localCidrV4 = args[i + 1];
                                }
                                else if (args[i] == "cidrv6")
                                {
                                    localCidrV6 = args[i + 1];
                                }
                            }

                            // One family is enough, and the missing one goes on as an empty
                            // string. Input made only of unknown words, such as "-localCidrs foo
                            // bar", passes the length check but ends here.
                            if (localCidrV4 == "" && localCidrV6 == "")
                            {
                                synetorResult = createAndPrintErrorSynetorResult("No valid cidrs provided");
                                break;
                            }

                            synetorResult = SendCmd.SetLocalCidrs(localCidrV4, localCidrV6);
                        }
                        break;
                    default:
                        // An unrecognised flag is left for Main's own switch to handle next.
                        found = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, found stays as it was, and the placeholder or partial
                // synetorResult is returned to Main.
                PrintLog.Print.Error(string.Format("Unhandled exception during run: {0}", ex));
            }

            // Runs for every handled flag, error results included. It also logs "Undefined" when
            // an exception left the placeholder in place.
            if (found && synetorResult.msg.Length > 0)
            {
                PrintLog.Print.Info("message: " + synetorResult.msg);
            }

            return found;
        }

        /// <summary>
        /// The exit code is res. It is the helper's result for a recognised flag, 0 for -h, and -1
        /// for no arguments, an unknown flag or an exception.
        /// </summary>
        static int Main(string[] args)
        {
            // Returns before Print.Init, so a bare invocation writes no log and runs no chmod.
            if (args == null || args.Length == 0)
            {
                Usage();
                return -1;
            }
            int res = -1;

            try
            {
                // Runs on every invocation with permissions enabled, so chmod is spawned each
                // time. A failure to start it throws, is caught below, and leaves res at -1.
                PrintLog.Print.Init("synetor_SendCmd.log", true);
                // quiet keeps this argument echo off the console and in the log only.
                PrintLog.Print.Info("Invoked with the following parameters " + string.Join(" ", args), true);

                SynetorResult synetorResult;
                if (HandleSynetorTestingOptions(args, out synetorResult))
                {
                    // res is set before returning so that the finally block logs the real exit
                    // code instead of -1.
                    res = synetorResult.res;
                    return synetorResult.res;
                }

                // Reached only when the testing handler did not claim args[0]. When testing-only
                // mode is off, that includes every flag.
                switch (args[0])
                {
                    case "-h":
                        Usage();
                        res = 0;
                        break;

                    // -l and -e read a value when given no argument and set one when given an
                    // argument. args[1] goes on as text, and the helper's int becomes the exit
                    // code.
                    case "-l":
                        if (args.Length == 1)
                            res = SendCmd.GetLogLevel();
                        else
                            res = SendCmd.SendLogLevel(args[1]);
                        break;

                    case "-e":
                        if (args.Length == 1)
                            res = SendCmd.GetEnabled();
                        else
                            res = SendCmd.SetClientEnableOnOff(args[1]);
                        break;

                    case "-v":
                        res = SendCmd.printSYNETORVersion();
                        break;

                    case "-dv":
                        res = SendCmd.printDriverVersion();
                        break;

                    case "-s":
                        res = SendCmd.printSYNETORStatus();
                        break;

                    case "-i":
                        res = SendCmd.SendDiagnostic();
                        break;

                    case "-u":
                        res = SendCmd.isAllowedToDisable();
                        break;

                    // res stays -1, so an unknown flag exits with -1 after the help text.
                    default:
                        Console.WriteLine("Wrong Argument");
                        Usage();
                        break;
                }
            }
            catch (Exception ex)
            {
                // When a helper throws, its assignment to res never completes, so the exit code
                // stays -1.
                PrintLog.Print.Error(string.Format("Unhandled exception during run {0}", ex));
            }
            finally
            {
                // finally also runs on the early return above, so every run that reached the try
                // ends with one quiet exit line in the log.
                PrintLog.Print.Info(string.Format("Exiting with res: {0}", res), true);
            }

            return res;
        }
    }
}
