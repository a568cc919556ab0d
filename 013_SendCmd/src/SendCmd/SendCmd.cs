/*
 * Implements the commands of a command-line client that talks to a local service over IPC on the
 * SendCmd client port. Most commands parse a string argument and check its range first. On bad
 * input they print a hint and return a failure without contacting the service. One group calls
 * typed methods on a fresh ServiceCommunication object and returns an int. The other group sends a
 * numbered IpcMessage with a text parameter through SendMessage and returns a SynetorResult.
 * Results are reported through Print.
 */
using SynetorIpcLib;
using PrintLog;
using System;
using System.Collections.Generic;
using System.Threading;
using static SynetorIpcLib.SynetorIpc;
using ConfigLib;

namespace SendCmd
{
    /// <summary>
    /// Result codes of the commands, and the -e value that disables the client.
    /// </summary>
    internal enum APIConstants
    {
        /// <summary>
        /// CLIENT_DISABLE has the same value as RESULT_SUCCESS; both are only ever compared after
        /// an int cast.
        /// </summary>
        RESULT_SUCCESS = 0,
        RESULT_FAIL = -1,
        CLIENT_DISABLE = 0
    }

    /// <summary>
    /// The numbers are what the user types for the log level command; NumLevels is a count used as
    /// the exclusive upper bound, so valid inputs are 0 to 6.
    /// </summary>
    internal enum LogLevel
    {
        NoLogs = 0,
        Error,
        Warning,
        Info,
        Verbose,
        Debug,
        Testing1,
        NumLevels
    }
}

namespace SendCmd
{
    class SendCmd
    {
        /// <summary>
        /// Splits the web ports argument and also joins the IPv4 and IPv6 parts in SetLocalCidrs.
        /// </summary>
        private const char PORTS_PARTS_DELIMITER = ',';

        /// <summary>
        /// Every level from NoLogs to Testing1 has an entry, so any value that passes the range
        /// check in SendLogLevel can be looked up; Verbose maps to the TRACE message.
        /// </summary>
        private static readonly
        Dictionary<LogLevel, IpcMessage> LogLevelToIpcMessageDict =
        new Dictionary<LogLevel, IpcMessage>
        {
            { LogLevel.NoLogs, IpcMessage.DAEMON_MSG_LOG_NO_LOG },
            { LogLevel.Error, IpcMessage.DAEMON_MSG_LOG_ERROR},
            { LogLevel.Warning, IpcMessage.DAEMON_MSG_LOG_WARNING },
            { LogLevel.Info, IpcMessage.DAEMON_MSG_LOG_INFO},
            { LogLevel.Verbose, IpcMessage.DAEMON_MSG_LOG_TRACE},
            { LogLevel.Debug, IpcMessage.DAEMON_MSG_LOG_DEBUG},
            { LogLevel.Testing1, IpcMessage.DAEMON_MSG_LOG_TESTING1}
        };

        /// <summary>
        /// Built during type initialization, so an exception from its constructor would surface as
        /// a TypeInitializationException on the first use of this class.
        /// </summary>
        static TestingConfig testConfig = new TestingConfig("testing.json", "user.json");

        /// <summary>
        /// Each call builds a new connection object on the SendCmd port, the one SendMessage uses
        /// too.
        /// </summary>
        private static ServiceCommunication getServiceInstance()
        {
            return new ServiceCommunication(SENDCMD_SYNETOR_CLIENT_PORT);
        }

        internal static int SendLogLevel(String args)
        {
            // Stays -1 for an out-of-range level, so bad input returns -1 without any IPC call.
            int ret = -1;
            // Convert.ToInt32 throws FormatException on non-numeric text; for example "3" becomes
            // Info, which is sent as DAEMON_MSG_LOG_INFO.
            int logLevel = Convert.ToInt32(args);

            if (logLevel >= (int)LogLevel.NoLogs && logLevel < (int)LogLevel.NumLevels)
            {
                LogLevel val = (LogLevel)logLevel;
                ret = getServiceInstance().SetLogLevel(LogLevelToIpcMessageDict[val]);

                // Only a reply of DAEMON_MSG_RES_LOG_LEVEL_SET is reported as success; any other
                // return value is passed back to the caller without a message.
                if (ret == (int)IpcMessage.DAEMON_MSG_RES_LOG_LEVEL_SET)
                {
                    Print.Info("Client Log level set to " + val);
                }
            }
            else
            {
                Print.Error(String.Format("Bad Log level value {0}", logLevel));
            }
            return ret;
        }

        internal static int GetLogLevel()
        {
            // The reply is read as a level number; a value outside 0 to 6, such as an error code,
            // is returned without printing anything.
            int ret = getServiceInstance().GetLogLevel();
            if (ret >= (int)LogLevel.NoLogs && ret < (int)LogLevel.NumLevels)
            {
                LogLevel val = (LogLevel)ret;
                Print.Info("Log level is " + val);
            }
            return ret;
        }

        internal static int SendDiagnostic()
        {
            ServiceCommunication service = getServiceInstance();
            // A reply of -1 means the request failed, and polling is skipped.
            int ret = service.RunDiagnostic();

            if (ret == -1)
            {
                Print.Error("Run Diagnostic request failed");
                return ret;
            }
            Print.Info("Run Diagnostic request sent");

            // Status codes from GetDiagnostic; only DIAGNOSTIC_RUNNING keeps the loop running.
            Console.Write("Waiting: ");
            bool keepSearching = true;
            while (keepSearching)
            {
                // Polls every 200 ms with no time limit, so the loop ends only when the status is
                // no longer DIAGNOSTIC_RUNNING.
                Thread.Sleep(200);
                ret = service.GetDiagnostic();
                switch (ret)
                {
                    case DIAGNOSTIC_ENDED:
                        String filename = service.GetDiagnosticFileName();
                        Print.Info("diagnostic finished, Zip file placed at " + filename);
                        keepSearching = false;
                        break;
                    case DIAGNOSTIC_RUNNING:
                        ProgressCursor.Print();
                        // continue goes straight to the next poll with keepSearching still true,
                        // so the cursor advances once per poll.
                        continue;
                    case DIAGNOSTIC_ABORTED:
                        Print.Error("Got " + DIAGNOSTIC_ABORTED + " at diagnostic");
                        keepSearching = false;
                        break;
                    case DIAGNOSTIC_DEFAULT:
                        Print.Error("Got " + DIAGNOSTIC_DEFAULT + " at diagnostic");
                        keepSearching = false;
                        break;
                    default:
                        Print.Error(String.Format("Got wrong response {0} at diagnostic", ret));
                        keepSearching = false;
                        break;
                }
            }
            // Returns the last diagnostic status, such as DIAGNOSTIC_ENDED, rather than
            // RESULT_SUCCESS.
            return ret;
        }

        internal static int printSYNETORVersion()
        {
            String response = getServiceInstance().GetVersion();
            Print.Info("message result = " + response);
            // An empty reply counts as failure and any non-empty text counts as success.
            return (response == "") ? (int)APIConstants.RESULT_FAIL : (int)APIConstants.RESULT_SUCCESS;
        }

        internal static int printDriverVersion()
        {
            string response = getServiceInstance().GetDriverVersion();
            Print.Info("message result = " + response);
            return (response == "") ? (int)APIConstants.RESULT_FAIL : (int)APIConstants.RESULT_SUCCESS;
        }

        internal static int printSYNETORStatus()
        {
            // modes may be shorter than two entries, so each flag below is checked against the
            // length before indexing.
            ClientUIStatus clientUIStatus = getServiceInstance().GetStatus(out string[] modes);
            // A first entry of "1" marks degraded and a second "1" marks transparent mode; for
            // example {"1","0"} prints "DEGRADED " before the status and an empty suffix after it.
            string degraded = (modes.Length > 0) && modes[0].Equals("1") ? "DEGRADED " : "";
            string transparent = (modes.Length > 1) && modes[1].Equals("1") ? "in Transparent mode" : "";
            Print.Info("Client Status is: " + degraded + clientUIStatus + " " + transparent);
            // The status enum value itself is returned as the result, not a success code.
            return (int)clientUIStatus;
        }

        internal static int isAllowedToDisable()
        {
            int res = getServiceInstance().IsAllowToDisable();
            // Any positive reply is shown as allowed, and the raw number is returned.
            Print.Info(String.Format("Allowed to disable client: {0}", res > 0));
            return res;
        }

        internal static int SetClientEnableOnOff(String enable)
        {
            int ret = -1;

            // Only 0 (disable) and 1 (enable) are accepted; any other number fails before a
            // connection object is built.
            int val = Convert.ToInt32(enable);
            if (val > 1 || val < 0)
            {
                Console.WriteLine("value should be 0 or 1");
                return (int)APIConstants.RESULT_FAIL;
            }

            ServiceCommunication service = getServiceInstance();
            bool disabling = (val == (int)APIConstants.CLIENT_DISABLE);
            // Disabling is gated on three service-side options: the user must be allowed to change
            // it, no entitlement code may be required, and forever-only disabling must be
            // permitted. Each failed check returns RESULT_FAIL without sending the change.
            if (disabling)
            {
                bool userChange, entitlementCode, foreverOnly;
                ret = service.getDisableOptions(out userChange, out entitlementCode, out foreverOnly);
                // Any non-success reply from the options query is reported as a connection
                // failure.
                if (ret == (int)APIConstants.RESULT_SUCCESS)
                {
                    if (!userChange)
                    {
                        Print.Error("Disabling client not allowed for user.");
                        return (int)APIConstants.RESULT_FAIL;
                    }
                    if (entitlementCode)
                    {
                        Print.Error("Disable with entitlement code is enforced, and it is not supported using SendCmd.");
                        return (int)APIConstants.RESULT_FAIL;
                    }
                    if (!foreverOnly)
                    {
                        Print.Error("SendCmd supports only disabling client forever, but it is not allowed in configuration.");
                        return (int)APIConstants.RESULT_FAIL;
                    }
                }
                else
                {
                    Print.Error("Failed to connect to client.");
                    return (int)APIConstants.RESULT_FAIL;
                }
            }

            // Every enable or disable is sent with a zero duration and no entitlement code.
            uint durationSeconds = 0;
            // Enabling reaches this call directly, without the option checks above.
            ret = service.SetEnableOnOff(disabling, durationSeconds, "");

            var logMsg = "Attempt to " + (disabling ? "disable" : "enable") + " client "
                        + ((ret == (int)APIConstants.RESULT_SUCCESS) ? "Succeeded" : "Failed");
            if (ret == (int)APIConstants.RESULT_SUCCESS)
            {
                Print.Info(logMsg);
            }
            else
            {
                Print.Error(logMsg);
            }
            return ret;
        }

        /// <summary>
        /// Only the listed NOT_PROTECTED states count as disabled, and every other status is
        /// treated as enabled.
        /// </summary>
        private static bool isEnabled(ClientUIStatus enabledState)
        {
            bool enabled = true;
            switch (enabledState)
            {
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_REGISTERING:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_FAILED_CONNECT:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_FAILED_TO_START:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_FAILED_AUTHENTICATE:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_OUT_OF_DATE:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_AGENT:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_USER:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_ADMIN:
                case ClientUIStatus.CLIENT_UI_NOT_PROTECTED_NO_SERVICE:
                    enabled = false;
                    break;
                default:
                    enabled = true;
                    break;
            }
            return enabled;
        }

        internal static int GetEnabled()
        {
            ClientUIStatus enabledState = getServiceInstance().GetEnabled();
            String status = isEnabled(enabledState) ? "enabled" : "disabled";
            Print.Info("Client Enabled state: " + status);
            // Returns the raw status value rather than a success code, while the printed text
            // reduces it to enabled or disabled.
            return (int)enabledState;
        }

        internal static String GetSynetorResultTextMessage(SynetorResult synetorResult)
        {
            // A success result is shown as OK. Otherwise the code is shown, followed by the
            // message when there is one; for example res -1 with msg "x" gives "-1, x".
            if (synetorResult.res == (int)APIConstants.RESULT_SUCCESS)
            {
                return "OK";
            }

            String resultMessage = synetorResult.res.ToString();
            if (synetorResult.msg.Length > 0)
            {
                resultMessage += ", " + synetorResult.msg;
            }
            return resultMessage;
        }

        internal static SynetorResult SendMessage(IpcMessage msg, String param = "", bool quiet = false)
        {
            SynetorIpc synetorIpc;

            try
            {
                // A new IPC client is created for each message. A construction failure is turned
                // into a RESULT_FAIL result that carries the exception text, instead of being
                // thrown.
                synetorIpc = new SynetorIpc(port: SENDCMD_SYNETOR_CLIENT_PORT, isClient: true);
            }
            catch (Exception e)
            {
                Print.Error("Exception: " + e.Message);
                return new SynetorResult((int)APIConstants.RESULT_FAIL, e.Message);
            }

            SynetorResult synetorResult = synetorIpc.ExternalSocketMessageWithTextResult(msg: msg, skipLog: true, param: param);
            // The line names the message and its numeric code; quiet keeps it off the console but
            // still sends it to the log.
            Print.Info(String.Format("message({0}, {1}) result = {2}", msg, (int)msg, GetSynetorResultTextMessage(synetorResult)), quiet: quiet);
            return synetorResult;
        }

        internal static SynetorResult SignalSynetor(String sigStr)
        {
            SynetorResult ret;
            int sigval = Convert.ToInt32(sigStr);

            // Accepts 1 to 31. The original string is sent, not the parsed number, so "07" passes
            // the check as 7 but goes out as "07".
            if (sigval > 0 && sigval < 32)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_FIRE_SIGNAL, param: sigStr);
            }
            else
            {
                Console.WriteLine("Signal value should be between 1 and 31");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Signal");
            }
            return ret;
        }

        internal static SynetorResult SetProxyOnOff(String option)
        {
            SynetorResult ret;
            int val = Convert.ToInt32(option);

            // Accepts -1, 0 and 1, and passes the value through as text.
            if (val >= -1 && val <= 1)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_PROXY_ON_OFF, param: option);
            }
            else
            {
                Console.WriteLine("Policy value should be -1, 0 or 1");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Option");
            }

            return ret;
        }

        internal static SynetorResult SetProxyOverride(String option)
        {
            SynetorResult ret;
            int val = Convert.ToInt32(option);

            // Accepts -1 to 2, one value more than the on/off commands.
            if (val >= -1 && val <= 2)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_SET_OVERRIDE, param: option);
            }
            else
            {
                Console.WriteLine("Signal value should be between -1 and 2");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Option");
            }
            return ret;
        }

        internal static SynetorResult SetDoTOverride(String option)
        {
            SynetorResult ret;
            int val = Convert.ToInt32(option);

            if (val >= -1 && val <= 2)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_SET_DOTMODE, param: option);
            }
            else
            {
                Console.WriteLine("Signal value should be between -1 and 2");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Option");
            }

            return ret;
        }

        internal static SynetorResult setGtmOverrideMode(String mode, String answers_type, String data = "")
        {
            String param;
            // Mode "0" sends only the mode and answer type, as in "0|A". Any other mode appends
            // data, as in "1|A|d", and with empty data that still gives "1|A|".
            if (mode == "0")
            {
                param = mode + "|" + answers_type;
            }
            else
            {
                param = mode + "|" + answers_type + "|" + data;
            }

            return SendMessage(msg: IpcMessage.DAEMON_MSG_SET_GTM_OVERRRIDE, param: param);
        }

        internal static SynetorResult SetFWaaSOverride(String option)
        {
            SynetorResult ret;
            int val = Convert.ToInt32(option);

            if (val >= -1 && val <= 1)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_FWaaS_ON_OFF, param: option);
            }
            else
            {
                Console.WriteLine("FWaaS value should be -1, 0 or 1");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Option");
            }

            return ret;
        }

        internal static SynetorResult SetTransparentCapture(String option)
        {
            SynetorResult ret;
            int val = Convert.ToInt32(option);

            if (val >= -1 && val <= 1)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_TRANSPARENT_MODE_ON_OFF, param: option);
            }
            else
            {
                Console.WriteLine("Transparent Capture value should be -1, 0 or 1");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Option");
            }

            return ret;
        }

        internal static SynetorResult SetWebPorts(String portsStr)
        {
            SynetorResult ret;
            bool argsValid = true;

            // "-1" is sent without parsing; otherwise every comma-separated part must parse as an
            // int.
            if (portsStr != "-1")
            {
                String[] webPortsArray = portsStr.Split(PORTS_PARTS_DELIMITER);

                if (webPortsArray.Length > 0)
                {
                    foreach (string port in webPortsArray)
                    {
                        int value = -1;
                        // A blank part, such as in "80,,443", fails to parse and rejects the whole
                        // list. Values are not checked against the port range.
                        if (!int.TryParse(port, out value))
                        {
                            Console.WriteLine("Web Ports should be -1 or port_1,port2,port3...");
                            argsValid = false;
                            break;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Web Ports should contain at least 1 value");
                    argsValid = false;
                }
            }

            if (argsValid)
            {
                // Brackets are added in both cases, so "80,443" becomes "[80,443]" and "-1"
                // becomes "[-1]".
                portsStr = "[" + portsStr + "]";
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_WEB_PORTS, param: portsStr);
            }
            else
            {
                Console.WriteLine("Web Ports should be -1 or port_1,port2,port3...");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Input");
            }

            return ret;
        }

        internal static SynetorResult SetServerPoll(String option)
        {
            SynetorResult ret;
            int val = Convert.ToInt32(option);

            // 1 and 0 choose two different messages with no parameter, rather than one message
            // carrying the value.
            if (val == 1)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_ENABLE_SERVER_POLL);
            }
            else if (val == 0)
            {
                ret = SendMessage(msg: IpcMessage.DAEMON_MSG_DISABLE_SERVER_POLL);
            }
            else
            {
                Console.WriteLine("Server Polling value should be 0 or 1");
                ret = new SynetorResult((int)APIConstants.RESULT_FAIL, "Invalid Option");
            }
            return ret;
        }

        internal static SynetorResult ConDumpStart(String dirPath)
        {
            // The directory path is forwarded as given, with no check here.
            return SendMessage(msg: IpcMessage.DAEMON_MSG_CONDUMP_START, param: dirPath);
        }

        internal static SynetorResult ConDumpStop()
        {
            return SendMessage(msg: IpcMessage.DAEMON_MSG_CONDUMP_STOP_AND_SEND_PCAPS_FILE_NAMES);
        }

        internal static SynetorResult ConDumpCancel()
        {
            return SendMessage(msg: IpcMessage.DAEMON_MSG_CONDUMP_CANCEL);
        }

        internal static SynetorResult SetLocalCidrs(String cidrv4, String cidrv6)
        {
            string param = cidrv4 + PORTS_PARTS_DELIMITER + cidrv6;
            return SendMessage(msg: IpcMessage.DAEMON_MSG_SET_CIDRS_CONFIG, param: param);
        }
    }
}
