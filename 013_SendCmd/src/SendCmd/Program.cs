/*
 * A command-line tool that takes one flag in args[0], with any values after it, turns it into a
 * call on SendCmd, and uses the resulting number as the process exit code. Main first sets up
 * logging and rejects empty input with the help text and -1. It then gives the arguments to
 * HandleSynetorTestingOptions, which acts only when testConfig allows testing, and falls back to
 * its own switch of regular flags. Argument errors are printed to the console and wrapped in a
 * SynetorResult whose code is -1 by default. ProgressCursor draws a spinning character in place at
 * the console cursor.
 */
using System;
using ConfigLib;
using SynetorIpcLib;
using static SynetorIpcLib.SynetorIpc;
using PrintLog;

namespace SendCmd
{
    internal class Program
    {
        /// <summary>
        /// Shared by Usage and HandleSynetorTestingOptions. Both call IsTestingOnly on this one
        /// instance, so the help text and the flag handling follow the same setting. It is built
        /// from the two named JSON files the first time Program is used.
        /// </summary>
        private static TestingConfig testConfig = new TestingConfig("testing.json", "user.json");

        /// <summary>
        /// Prints the help text and returns nothing. Main calls it for -h, for empty input and for
        /// an unknown flag, and sets the exit code itself.
        /// </summary>
        private static void Usage()
        {
            System.Console.WriteLine("Usage : \n" +
                "               -h Prints this Help message\n" +
                "               -l lvl to set or get log level (0 - 6) [NoLogs, Error, Warning, Info, Verbose, Debug, Testing1]\n" +
                "               -s for status\n" +
                "               -v for version\n" +
                "               -dv for driver version\n" +
                "               -i for diagnostics\n" +
                "               -e to enable/disable synetor. values:\n" +
                "                        <no value> - Return enabled state" +
                "\n" +
                "                        0 - Disable" +
                "\n" +
                "                        1 - Enable" +
                "\n" +
                "               -u Return whether user allowed to disable client" +
                "\n");

            // Testing flags are listed only when the testing config allows them, which keeps the
            // help text consistent with what HandleSynetorTestingOptions accepts.
            if (testConfig.IsTestingOnly())
            {
                System.Console.WriteLine("Testing Flags : \n" +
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
                   "                       0 <answers_type>: remove override mode " +
                   "for 'answers_type' , where 'answers_type' is \"answers\" or \"china_answers\"\n" +
                   "                       1 <answers_type> <json formatted list of ips and ttl " +
                   "as set in discover-dot.json>: set override mode for 'answers_dot'. " +
                   "The ips should be strings where their \" surroundings should be escaped\n" +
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
        /// Prints the text at once and returns it together with the code, which is -1 unless a
        /// caller passes another. For a handled testing flag, the same text is logged again through
        /// Print.Info near the end of HandleSynetorTestingOptions.
        /// </summary>
        private static SynetorResult createAndPrintErrorSynetorResult(string text, int res = -1)
        {
            System.Console.WriteLine(text);
            return new SynetorResult(res, text);
        }

        /// <summary>
        /// Returns true only when args[0] is a testing flag and the testing config allows testing;
        /// synetorResult then holds the outcome. It returns false when testing is off or the flag is
        /// unknown, and the caller then falls through to the regular commands. synetorResult starts as
        /// (-1, "Undefined"), so a flag whose handling throws still reports -1.
        /// </summary>
        private static bool HandleSynetorTestingOptions(string[] args, out SynetorResult synetorResult)
        {
            // Only the default case clears this flag. A matched flag therefore counts as handled
            // even when its value is missing or its handling throws, and Main then returns
            // whatever code synetorResult holds.
            bool testingOption = true;
            synetorResult = new SynetorResult(-1, "Undefined");

            // Checked before args is read, so with testing off every argument goes to the regular
            // switch in Main.
            if (!testConfig.IsTestingOnly())
            {
                return false;
            }

            try
            {
                switch (args[0])
                {
                    case "-le":
                        // A length of 1 means the flag was given with no value. Only args[1] is
                        // used, and any later arguments are ignored.
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Topic name missing");
                            break;
                        }

                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_ENABLE_TOPIC, args[1]);
                        break;

                    case "-ld":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Topic name missing");
                            break;
                        }

                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_DISABLE_TOPIC, args[1]);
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

                    // Checks run in order. One argument reports a missing mode, two report a
                    // missing answers_type, and mode "0" is handled before the length-3 check
                    // because removing an override needs no data. For example, "-gtm 0 answers"
                    // removes the override, while "-gtm 1 answers" stops at the missing data
                    // error.
                    case "-gtm":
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

                        if (args[1] == "0")
                        {
                            string answersType = args[2];
                            // Only the exact, case-sensitive names "answers" and "china_answers"
                            // are accepted. The same rule is checked again for the set branch
                            // below.
                            if (answersType.CompareTo("answers") == 0 || answersType.CompareTo("china_answers") == 0)
                            {
                                // For removal, an empty string is passed as the override data.
                                synetorResult = SendCmd.setGtmOverrideMode(args[1], answersType, "");
                                break;
                            }
                            else
                            {
                                synetorResult = createAndPrintErrorSynetorResult("\"Wrong answers_type. " +
                                    "Should be \\\"answers\\\" or \\\"china_answers\\\" only");
                                break;
                            }
                        }

                        // Any mode other than "0" reaches this set path, and args[1] is passed on
                        // exactly as typed.
                        if (args.Length == 3)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("missing override data");
                            break;
                        }

                        string type = args[2];
                        if (type.CompareTo("answers") == 0 || type.CompareTo("china_answers") == 0)
                        {
                            string overrideData = String.Join("", args, 3, args.Length - 3);
                            try
                            {
                                // The serializer comes from System.Web.Script.Serialization and is
                                // used here only to check the input. The parsed result is thrown
                                // away, and the joined string itself is what gets sent.
                                System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                                js.Deserialize<System.Collections.Generic.List<System.Collections.ArrayList>>(overrideData);
                            }
                            catch (Exception e)
                            {
                                synetorResult = createAndPrintErrorSynetorResult("The dot ip list is in wrong format: " + e.Message);
                                // Leaves the switch from inside the catch, so setGtmOverrideMode
                                // is not called for data that failed to parse.
                                break;
                            }

                            synetorResult = SendCmd.setGtmOverrideMode(args[1], type, overrideData);
                            break;
                        }
                        else
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Wrong answers_type. Should be \"answers\" or \"china_answers\" only");
                            break;
                        }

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

                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_SYNETOR_ONLY_CHANGE, args[1]);
                        break;

                    case "-muEvent":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("login \\ logout value missing");
                            break;
                        }

                        // Convert.ToInt32 throws on text that is not a number, such as "x", and on
                        // values outside the int range. The outer catch handles both, so the
                        // result stays (-1, "Undefined"). A value like "01" parses to 1 and
                        // passes, and the original "01" string is what gets sent.
                        int multiUserEvent = System.Convert.ToInt32(args[1]);
                        // Only 0 (login) and 1 (logout) are accepted. For example, 2 and -1 are
                        // rejected here before any message is sent.
                        if ((multiUserEvent < 0) || (multiUserEvent > 1))
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Only login \\ logout value allowed");
                            break;
                        }

                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_SEND_MULTI_USER_EVENT, args[1]);
                        break;

                    case "-r":
                        // This flag sends an explicit empty string, while the four flags after it
                        // use the overload with no value.
                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_READ_CONFIG_FILE, "");
                        break;

                    case "-R":
                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_READ_POLICY_AND_AUTH_FILE);
                        break;

                    case "-t":
                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_DISABLE_KILL_GENTLY);
                        break;

                    case "-H":
                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_GEN_HANG_THREAD);
                        break;

                    case "-K":
                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_SIMULATE_KILL_GENTLY);
                        break;

                    case "-D":
                        synetorResult = SendCmd.SendMessage(IpcMessage.DAEMON_MSG_DEACTIVATE_CLIENT);
                        break;

                    case "-conDumpStart":
                        if (args.Length == 1)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Start \\ Stop arg is missing");
                            break;
                        }

                        // Only the output directory name in args[1] is passed on.
                        synetorResult = SendCmd.ConDumpStart(args[1]);
                        break;

                    case "-conDumpStop":
                        synetorResult = SendCmd.ConDumpStop();
                        break;

                    case "-conDumpCancel":
                        synetorResult = SendCmd.ConDumpCancel();
                        break;

                    case "-localCidrs":
                        if (args.Length < 3)
                        {
                            synetorResult = createAndPrintErrorSynetorResult("Not enough arguments for local cidrs");
                            break;
                        }

                        string localCidrv4 = "";
                        string localCidrv6 = "";
                        // The loop stops one short of the end, so every key it matches has a value
                        // after it and args[argIndex+1] never goes past the array. Unknown tokens
                        // are skipped. If a key appears twice, the later value wins: "cidrv4 A
                        // cidrv4 B" gives B.
                        for (int argIndex = 1; argIndex < args.Length - 1; argIndex++)
                        {
                            if (args[argIndex] == "cidrv4")
                                localCidrv4 = args[argIndex+1];
                            else if (args[argIndex] == "cidrv6")
                                localCidrv6 = args[argIndex + 1];

                        }

                        // Fails when neither key was found, for example "-localCidrs x y". The
                        // values themselves are not checked here.
                        if (localCidrv4 == "" && localCidrv6 == "")
                        {
                            synetorResult = createAndPrintErrorSynetorResult("No valid cidrs provided");
                            break;
                        }

                        // A family that was not given is passed as an empty string.
                        synetorResult = SendCmd.SetLocalCidrs(localCidrv4, localCidrv6);
                        break;

                    default:
                        // Not a testing flag. Returning false lets Main try the regular flags.
                        testingOption = false;
                        break;
                }
            }
            catch (Exception e)
            {
                // The error is only logged. testingOption keeps its value, so a matched flag still
                // returns true with code -1 unless synetorResult was already replaced before the
                // throw.
                Print.Error($"Unhandled exception during run: {e}");
            }

            // Logs the outcome message only for flags that were handled and only when the message
            // is not empty. The code is not checked, so success and failure messages are both
            // logged.
            if (testingOption && synetorResult.msg.Length > 0)
            {
                Print.Info("message: " + synetorResult.msg);
            }

            return testingOption;

        }
        /// <summary>
        /// The returned int is the process exit code. It is -1 for empty input, an unknown flag or
        /// an exception, and otherwise it is what the SendCmd call returned.
        /// </summary>
        private static int Main(string[] args)
        {
            int returnValue = -1;//Error

            // Usage runs before Print.Init, so this path writes nothing to the log and runs no
            // finally block.
            if ((args == null) || (args.Length == 0))
            {
                Usage();
                return returnValue;
            }

            try
            {
                // Must come before any Print.Info or Print.Error call in this method and in
                // HandleSynetorTestingOptions.
                Print.Init("synetor_SendCmd.log", true);
                Print.Info($"Invoked with the following parameters {string.Join(" ", args)}", quiet: true);

                // Testing options are tried first, so a testing flag never reaches the regular
                // switch below. When testing is off, HandleSynetorTestingOptions returns false and the
                // regular switch handles every argument, so testing flags end up at "Wrong
                // Argument".
                if (HandleSynetorTestingOptions(args, out SynetorResult testResult))
                {
                    // Set so that the finally block logs the testing result. The return inside try
                    // still runs finally before the method exits.
                    returnValue = testResult.res;
                    return testResult.res;
                }

                switch (args[0])
                {
                    case "-h":
                        Usage();
                        returnValue = 0;
                        break;
                    case "-l":
                        // With no value, -l reads the current level. With a value, it sets the
                        // level, and the value is passed on unchecked, so the 0–6 range from the
                        // help text is not enforced here.
                        if (args.Length == 1)
                        {
                            returnValue = SendCmd.GetLogLevel();
                            break;
                        }
                        returnValue = SendCmd.SendLogLevel(args[1]);
                        break;
                    case "-e":
                        // The same pattern as -l: no value reads the enabled state, and a value is
                        // passed to SetClientEnableOnOff as given.
                        if (args.Length == 1)
                        {
                            returnValue = SendCmd.GetEnabled();
                            break;
                        }

                        returnValue = SendCmd.SetClientEnableOnOff(args[1]);
                        break;
                    case "-v":
                        returnValue = SendCmd.printSYNETORVersion();
                        break;
                    case "-dv":
                        returnValue = SendCmd.printDriverVersion();
                        break;
                    case "-s":
                        returnValue = SendCmd.printSYNETORStatus();
                        break;
                    case "-i":
                        returnValue = SendCmd.SendDiagnostic();
                        break;

                    // The exit code itself carries the answer, because returnValue is whatever
                    // isAllowedToDisable returns.
                    case "-u":
                        returnValue = SendCmd.isAllowedToDisable();
                        break;
                    default:
                        System.Console.WriteLine("Wrong Argument");
                        Usage();
                        //returnValue is -1. finally handle the info log printing.
                        break;
                }
            }
            catch (Exception e)
            {
                // An exception leaves returnValue at its last assigned value, which is -1 unless a
                // case assigned it before throwing.
                Print.Error($"Unhandled exception during run {e}");
            }
            finally
            {
                // Runs on every path after the try starts, including the early return for a
                // testing flag, so each run that reached Print.Init logs its exit code.
                Print.Info($"Exiting with res: {returnValue}", quiet: true);
            }
            return returnValue;
        }
    }

    /// <summary>
    /// Draws one frame of a spinner at the current cursor position and moves the cursor back, so
    /// the next call overwrites the same cell.
    /// </summary>
    internal class ProgressCursor
    {
        /// <summary>
        /// Index of the next frame to draw. It is shared by all calls.
        /// </summary>
        static int pos = 0;
        static readonly char[] frames = { '|', '/', '-', '\\' };

        public static void Print()
        {
            try
            {
                // The position is saved before writing, because Write moves the cursor forward and
                // SetCursorPosition then puts it back.
                int x = System.Console.CursorLeft;
                int y = System.Console.CursorTop;
                // If reading or setting the cursor throws, as it can when no console is attached,
                // the catch below hides the error. Because the frame index is advanced only after
                // these calls succeed, it does not move on such a failure.
                System.Console.Write(frames[pos]);
                System.Console.SetCursorPosition(x, y);
                // Wraps back to 0 after the last frame, cycling | / - \. The counter is static
                // and shared without locking.
                pos = (pos + 1) % frames.Length;
            }
            catch (Exception)
            {
            }
        }
    }
}
