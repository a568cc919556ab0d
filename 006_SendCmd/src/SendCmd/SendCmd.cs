/*
 * Turns string arguments into requests to the client service, prints the outcome and returns a
 * status code or a SynetorResult. There are two routes to the service. Typed queries go through a
 * ServiceCommunication that getServiceInstance builds anew for each call. Message-style commands
 * go through SendMessage, which opens its own SynetorIpc and sends an IpcMessage with a text
 * parameter. Most setters parse their argument with Convert.ToInt32, which throws on non-numeric
 * text. They then check a small range and either forward the original string or return a -1 result
 * without contacting the service. No connection or other mutable state is kept between calls.
 */
using ConfigLib;
using SynetorIpcLib;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SendCmd
{
    class SendCmd
    {
        /// <summary>
        /// Maps each level except NumLevels to the message that requests it. SendLogLevel indexes
        /// this only after its range check, so a new enum value below NumLevels without an entry
        /// here would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<LogLevel, SynetorIpc.IpcMessage> LogLevelToIpcMessageDict = new Dictionary<LogLevel, SynetorIpc.IpcMessage>
        {
            { LogLevel.NoLogs, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_NO_LOG },
            { LogLevel.Error, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_ERROR },
            { LogLevel.Warning, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_WARNING },
            { LogLevel.Info, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_INFO },
            { LogLevel.Verbose, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_TRACE },
            { LogLevel.Debug, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_DEBUG },
            { LogLevel.Testing1, SynetorIpc.IpcMessage.DAEMON_MSG_LOG_TESTING1 }
        };

        static private TestingConfig testConfig = new TestingConfig("testing.json", "user.json");

        /// <summary>
        /// Separator between port numbers in the SetWebPorts argument, as in "80,443".
        /// </summary>
        const char PORTS_PARTS_DELIMITER = ',';
        /// <summary>
        /// Each call builds a fresh ServiceCommunication on the SendCmd client port, so every
        /// command uses its own connection object.
        /// </summary>
        static private ServiceCommunication getServiceInstance()
        {
            return new ServiceCommunication(SynetorIpc.SENDCMD_SYNETOR_CLIENT_PORT);
        }
        /// <summary>
        /// Returns -1 for an out-of-range level, otherwise whatever the service replies. For
        /// example, "3" becomes Info and sends DAEMON_MSG_LOG_INFO, while "7" equals NumLevels and
        /// is rejected without any request.
        /// </summary>
        internal static int SendLogLevel(string args)
        {
            int sendlogRes = -1;
            // The cast comes before the range check, so an out-of-range number becomes an unnamed
            // enum value, and the error message prints it as a plain number.
            LogLevel level = (LogLevel)Convert.ToInt32(args);
            if (level >= LogLevel.NoLogs && level < LogLevel.NumLevels) // if the value is legal
            {
                sendlogRes = getServiceInstance().SetLogLevel(LogLevelToIpcMessageDict[level]);
                // Only DAEMON_MSG_RES_LOG_LEVEL_SET is reported as success; any other value is
                // passed back to the caller without a message.
                if (sendlogRes == (int)SynetorIpc.IpcMessage.DAEMON_MSG_RES_LOG_LEVEL_SET)
                {
                    PrintLog.Print.Info("Client Log level set to " + level);
                }
            }
            else
            {
                PrintLog.Print.Error("Bad Log level value " + level);
            }
            return sendlogRes;
        }
        /// <summary>
        /// Returns the raw reply from the service. The level name is printed only when the reply
        /// falls within NoLogs..Testing1, so any other value, such as a negative one, is returned
        /// without a message.
        /// </summary>
        internal static int GetLogLevel()
        {
            int getLogRes = getServiceInstance().GetLogLevel();
            if (getLogRes >= (int)LogLevel.NoLogs && getLogRes < (int)LogLevel.NumLevels) // if the value is legal
            {
                LogLevel level = (LogLevel)getLogRes;
                PrintLog.Print.Info("Log level is " + level);
            }
            return getLogRes;
        }
        /// <summary>
        /// Sends the start request, then polls GetDiagnostic on the same ServiceCommunication
        /// object. Replies 1 and 2 keep the loop going and print a progress mark; -3,
        /// DIAGNOSTIC_ENDED and any other value end it. The loop stops only on one of those
        /// replies. The last reply is returned, or -1 if the start request failed.
        /// </summary>
        internal static int SendDiagnostic()
        {
            ServiceCommunication synetorCommunication = getServiceInstance();
            int res = synetorCommunication.RunDiagnostic();

            if (res == -1)
            {
                PrintLog.Print.Error("Run Diagnostic request failed");
                return res;
            }
            PrintLog.Print.Info("Run Diagnostic request sent");
            Console.Write("Waiting: ");
            bool keepRunning = true;
            do
            {
                // The sleep comes before each poll, so the service gets 200 ms after the start
                // request before it is first asked for progress.
                Thread.Sleep(200);
                res = synetorCommunication.GetDiagnostic();
                switch (res)
                {
                    case -3:
                        PrintLog.Print.Error("Another Diagnostics session already in progress");
                        keepRunning = false;
                        break;
                    case 2:
                        ProgressCursor.Print();
                        PrintLog.Print.Error("Diagnostics session is in the finishing stages");
                        break;
                    case 1:
                        ProgressCursor.Print();
                        break;
                    // The zip path is fetched with a separate request, and only once this reply
                    // has been seen.
                    case SynetorIpc.DIAGNOSTIC_ENDED:
                        string fileName = synetorCommunication.GetDiagnosticFileName();
                        PrintLog.Print.Info("diagnostic finished, Zip file placed at " + fileName);
                        keepRunning = false;
                        break;
                    default:
                        PrintLog.Print.Error("Got wrong response " + res + " at diagnostic");
                        keepRunning = false;
                        break;
                }
            } while (keepRunning);
            return res;
        }

        /// <summary>
        /// Prints whatever version text comes back and treats an empty string as a failed request,
        /// returning -1.
        /// </summary>
        internal static int printSYNETORVersion()
        {
            string result = getServiceInstance().GetVersion();
            PrintLog.Print.Info("message result = " + result);
            // Zero stands for OK in inner communication
            if (result == "")
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Uses the same pattern as printSYNETORVersion, applied to the driver version string.
        /// </summary>
        internal static int printDriverVersion()
        {
            string result = getServiceInstance().GetDriverVersion();
            PrintLog.Print.Info("message result = " + result);
            // Zero stands for OK in inner communication
            if (result == "")
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// A "1" in fields[0] adds a DEGRADED prefix and a "1" in fields[1] adds a transparent-mode
        /// suffix. Each index is length-checked first, so a shorter array just drops that text. For
        /// example, fields {"1","0"} prints "Client Status is: DEGRADED " followed by the status
        /// name. The status is returned as its int value.
        /// </summary>
        internal static int printSYNETORStatus()
        {
            SynetorIpcLib.SynetorIpc.ClientUIStatus synetorStatus = getServiceInstance().GetStatus(out string[] fields);
            string degradedStr = (fields.Length >= 1) && fields[0].Equals("1") ? "DEGRADED " : "";
            string transparentStr = (fields.Length >= 2) && fields[1].Equals("1") ? "in Transparent mode" : "";
            PrintLog.Print.Info("Client Status is: " + degradedStr + synetorStatus + " " + transparentStr);
            return (int)synetorStatus;
        }
        /// <summary>
        /// Any positive reply is printed as allowed. The raw value is returned, so callers still
        /// see zero or negative codes.
        /// </summary>
        internal static int isAllowedToDisable()
        {
            int disableAllowed = getServiceInstance().IsAllowToDisable();
            PrintLog.Print.Info($"Allowed to disable client: {disableAllowed > 0}");
            return disableAllowed;
        }

        /// <summary>
        /// An argument of "1" enables the client and "0" disables it; anything else returns -1
        /// before contacting the service. A disable goes ahead only if the queried options allow
        /// disabling, enforce no entitlement code and permit disabling forever. Enabling skips
        /// these checks. Refusals return -1; otherwise the reply of SetEnableOnOff is returned.
        /// </summary>
        internal static int SetClientEnableOnOff(string enable)
        {
            int res = -1;
            int disableValue = Convert.ToInt32(enable);
            if(disableValue > 1 || disableValue < 0)
            {
                Console.WriteLine("value should be 0 or 1");
                return -1;
            }

            ServiceCommunication synetorCommunication = getServiceInstance();
            // The argument means "enabled", so disable is its inverse: "0" gives disable = true.
            bool disable = disableValue == 0;
            bool disableAllowed = false, isEntitlementEnforced = false, isDisableForever = false;
            
            if (disable)
            {
                // A nonzero result means the options query itself failed, and this is reported as
                // a connection failure.
                res = synetorCommunication.getDisableOptions(out disableAllowed, out isEntitlementEnforced, out isDisableForever);
                if(res == 0)
                {
                    if(!disableAllowed)
                    {
                        PrintLog.Print.Error("Disabling client not allowed for user.");
                        return -1;
                    }

                    if(isEntitlementEnforced)
                    {
                        PrintLog.Print.Error("Disable with entitlement code is enforced, and it is not supported using SendCmd.");
                        return -1;
                    }

                    if (!isDisableForever)
                    {
                        PrintLog.Print.Error("SendCmd supports only disabling client forever, but it is not allowed in configuration.");
                        return -1;
                    }
                }
                else
                {
                    PrintLog.Print.Error("Failed to connect to client.");
                    return -1;
                }
            }
            // The same fixed 0u and empty-string arguments are sent for both directions. The
            // checks above only let a disable through when no entitlement code is enforced and
            // disabling forever is allowed.
            res = synetorCommunication.SetEnableOnOff(disable, 0u, ""); 
            string resultPrefix = "Attempt to " + (disable ? "disable" : "enable") + " client ";
            string resultText = resultPrefix + (res == 0 ? "Succeeded" : "Failed");
            if (res == 0)
            {
                PrintLog.Print.Info(resultText);
            }
            else
            {
                PrintLog.Print.Error(resultText);
            }
            return res;
        }

        /// <summary>
        /// Each NOT_PROTECTED status listed here counts as disabled; any status not listed counts
        /// as enabled.
        /// </summary>
        static bool isEnabled(SynetorIpcLib.SynetorIpc.ClientUIStatus enabledState)
        {
            bool enabled = true;
            switch (enabledState)
            {
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_ADMIN:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_FAILED_AUTHENTICATE:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_FAILED_CONNECT:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_REGISTERING:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_FAILED_TO_START:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_AGENT:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_OUT_OF_DATE:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_USER:
                case SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_NO_SERVICE:
                    enabled = false;
                    break;
                default:
                    enabled = true;
                    break;
            }
            return enabled;
        }
        /// <summary>
        /// Prints enabled or disabled as decided by isEnabled, but returns the raw status value so
        /// that callers can tell the specific reason apart.
        /// </summary>
        internal static int GetEnabled()
        {
            SynetorIpcLib.SynetorIpc.ClientUIStatus enabledState = getServiceInstance().GetEnabled();
            string isEnabledStr = isEnabled(enabledState) ? "enabled" : "disabled";
            PrintLog.Print.Info("Client Enabled state: " + isEnabledStr);
            return (int)enabledState;
        }
        /// <summary>
        /// A res of 0 gives "OK". Any other result gives the code, followed by the message when
        /// there is one. For example, res -1 with msg "timeout" gives "-1, timeout", and with an
        /// empty msg gives "-1".
        /// </summary>
        internal static string GetSynetorResultTextMessage(SynetorResult synetorResult)
        {
            // Zero stands for OK in inner communication
            if (synetorResult.res == 0)
            {
                return "OK";
            }
            string textMsg = synetorResult.res.ToString();
            if(synetorResult.msg.Length > 0)
            {
                textMsg = textMsg + ", " + synetorResult.msg;
            }
            return textMsg;
        }
        /// <summary>
        /// This is the shared path for message-style commands. An exception from the SynetorIpc
        /// constructor becomes a -1 result carrying the exception text instead of propagating; the
        /// send call itself is not wrapped. quiet is passed to the logger together with the summary
        /// line.
        /// </summary>
        internal static SynetorResult SendMessage(SynetorIpc.IpcMessage msg, string param = "", bool quiet = false)
        {
            SynetorIpc synetorIpc;
            try
            {
                synetorIpc = new SynetorIpc(SynetorIpc.SENDCMD_SYNETOR_CLIENT_PORT, true);
            }
            catch(Exception exc)
            {
                PrintLog.Print.Error("Exception: " + exc.Message);
                return new SynetorResult(-1,exc.Message);
            }
            SynetorResult result = synetorIpc.ExternalSocketMessageWithTextResult(msg, true, param);
            // Logs both the message name and its numeric value alongside the formatted result.
            PrintLog.Print.Info($"message({msg}, {(int)msg}) result = {GetSynetorResultTextMessage(result)}", quiet);
            return result;
        }
        /// <summary>
        /// Accepts only 1 through 31 and forwards the original string rather than the parsed
        /// number, so "07" is sent as "07". Zero and 32 are rejected locally.
        /// </summary>
        internal static SynetorResult SignalSynetor(string sigStr)
        {
            SynetorResult result;
            int iSigVal = Convert.ToInt32(sigStr);
            if ((iSigVal > 0) && (iSigVal < 32))
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_FIRE_SIGNAL, sigStr);
            }
            else
            {
                Console.WriteLine("Signal value should be between 1 and 31");
                result = new SynetorResult(-1, "Invalid Signal");
            }
            return result;
        }
        /// <summary>
        /// Accepts -1, 0 and 1 and forwards the text unchanged; other numbers get a local -1
        /// result.
        /// </summary>
        internal static SynetorResult SetProxyOnOff(string option)
        {
            SynetorResult result;
            int proxyRegularOption= Convert.ToInt32(option);
            if ((proxyRegularOption >= -1)&&(proxyRegularOption <= 1))
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_PROXY_ON_OFF, option);
            }
            else
            {
                Console.WriteLine("Policy value should be -1, 0 or 1");
                result = new SynetorResult(-1,"Invalid Option");
            }
            return result;
        }
        /// <summary>
        /// Accepts -1 through 2 inclusive; a value such as 3 is rejected locally with a -1 result.
        /// </summary>
        internal static SynetorResult SetProxyOverride(string option)
        {
            SynetorResult result;
            int proxyOverrideOption = Convert.ToInt32(option);
            if ((proxyOverrideOption >= -1) && (proxyOverrideOption <= 2))
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SET_OVERRIDE, option);
            }
            else
            {
                Console.WriteLine("Signal value should be between -1 and 2");
                result = new SynetorResult(-1,"Invalid Option");
            }
            return result;
        }
        /// <summary>
        /// Uses the same -1 to 2 range and local rejection as SetProxyOverride, applied to a
        /// different message.
        /// </summary>
        internal static SynetorResult SetDoTOverride(string option)
        {
            SynetorResult result;
            int dotOverrideOption = Convert.ToInt32(option);
            if ((dotOverrideOption >= -1) && (dotOverrideOption <= 2))
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SET_DOTMODE, option);
            }
            else
            {
                Console.WriteLine("Signal value should be between -1 and 2");
                result = new SynetorResult(-1,"Invalid Option");
            }
            return result;
        }
		/// <summary>
		/// Builds a pipe-separated parameter without any range check on mode. Mode "0" drops data,
		/// so "0" with answers_type "2" sends "0|2". Any other mode keeps data even when it is
		/// empty, so "1", "2" and "" send "1|2|".
		/// </summary>
		internal static SynetorResult setGtmOverrideMode(string mode,string answers_type ,string data = "")
        {
            string option;
            if (mode == "0")
            {
                option = mode + "|" + answers_type;
            }
            else
            {
                option = mode + "|" + answers_type + "|" + data;
            }
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SET_GTM_OVERRRIDE, option);
        }
        /// <summary>
        /// Accepts -1, 0 and 1 and forwards the text unchanged.
        /// </summary>
        internal static SynetorResult SetFWaaSOverride(string option)
        {
            SynetorResult result;
            int fwaasOption = Convert.ToInt32(option);
            if ((fwaasOption >= -1) && (fwaasOption <= 1))
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_FWaaS_ON_OFF, option);
            }
            else
            {
                Console.WriteLine("FWaaS value should be -1, 0 or 1");
                result = new SynetorResult(-1, "Invalid Option");
            }
            return result;
        }
        /// <summary>
        /// Uses the same -1 to 1 range and local rejection as SetFWaaSOverride.
        /// </summary>
        internal static SynetorResult SetTransparentCapture(string option)
        {
            SynetorResult result;
            int transparentCaptureOption = Convert.ToInt32(option);
            if ((transparentCaptureOption >= -1) && (transparentCaptureOption <= 1))
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_TRANSPARENT_MODE_ON_OFF, option);
            }
            else
            {
                Console.WriteLine("Transparent Capture value should be -1, 0 or 1");
                result = new SynetorResult(-1, "Invalid Option");
            }
            return result;
        }
        /// <summary>
        /// Exactly "-1" passes without parsing. Otherwise every comma-separated part must parse as
        /// an int, although the port range is not checked, so "99999" is accepted. The list is sent
        /// wrapped in brackets: "80,443" goes out as "[80,443]" and "-1" as "[-1]".
        /// </summary>
        internal static SynetorResult SetWebPorts(string portsStr)
        {
            SynetorResult result;
            bool portsValid = true;
            if (portsStr != "-1")
            {
                string[] parts = portsStr.Split(PORTS_PARTS_DELIMITER);
                // Split returns at least one element even for an empty string, and that single
                // empty part then fails TryParse below. The same happens for "80,,443".
                if(parts.Length > 0)
                {
                    foreach(string curPortStr in parts)
                    {
                        int curPort;
                        if (!Int32.TryParse(curPortStr, out curPort))
                        {
                            Console.WriteLine("Web Ports should be -1 or port_1,port2,port3...");
                            portsValid = false;
                            break;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Web Ports should contain at least 1 value");
                    portsValid = false;
                }
            }
            if (portsValid)
            {
                portsStr = "[" + portsStr + "]";
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_WEB_PORTS, portsStr);
            }
            else
            {
                Console.WriteLine("Web Ports should be -1 or port_1,port2,port3...");
                result = new SynetorResult(-1, "Invalid Input");
            }
            return result;
        }
        /// <summary>
        /// The value chooses between two different messages, and neither one carries a parameter.
        /// </summary>
        internal static SynetorResult SetServerPoll(string option)
        {
            SynetorResult result;
            int serverPoll = Convert.ToInt32(option);
            if (serverPoll == 1)
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_ENABLE_SERVER_POLL, "");
            }
            else if (serverPoll == 0)
            {
                result = SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_DISABLE_SERVER_POLL, "");
            }
            else
            {
                Console.WriteLine("Server Polling value should be 0 or 1");
                result = new SynetorResult(-1, "Invalid Option");
            }
            return result;
        }
        
        /// <summary>
        /// dirPath is forwarded as given, with no check on the client side.
        /// </summary>
        internal static SynetorResult ConDumpStart(string dirPath)
        {
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_CONDUMP_START, dirPath);
        }

        /// <summary>
        /// The reply comes back through SendMessage, so any text the service returns is available
        /// in result.msg.
        /// </summary>
        internal static SynetorResult ConDumpStop()
        {
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_CONDUMP_STOP_AND_SEND_PCAPS_FILE_NAMES, "");
        }

        internal static SynetorResult ConDumpCancel()
        {
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_CONDUMP_CANCEL, "");
        }

        /// <summary>
        /// Joins both ranges with a comma, so "a" and "b" are sent as "a,b"; if one side is empty,
        /// only the comma remains on that side.
        /// </summary>
        internal static SynetorResult SetLocalCidrs(string cidrv4, string cidrv6)
        {
            string param = cidrv4 + "," + cidrv6;
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SET_CIDRS_CONFIG, param);
        }

    }
}
