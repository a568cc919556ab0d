/*
 * Runs the multi-user logout and status commands: each sends an HTTP GET to a URL and then
 * forwards the outcome to the local daemon over IPC. The URL comes from the caller or, when the
 * caller's value is empty, from a configuration key read through SynetorConfig. A configuration
 * flag chooses which certificate callback is used. The HTTP step yields a status code or error
 * number plus the reply body, which are joined and sent as the IPC message parameter. The caller
 * receives the daemon's result code, not the HTTP code.
 */
using PrintLog;
using System;
using System.Net;
using ConfigLib;
using SynetorIpcLib;

namespace SynetorExCmd
{
    class MultiUser
    {
        public static int Logout(string url)
        {
            string responseBody = "";
            // The request result and body are joined with '*'. For example, a 200 reply with body
            // "ok" becomes "200*ok", while a 404 reply leaves the body empty and gives "404*".
            int requestResult = SendMultiUserRequest("ex_LogoutUri", ref responseBody, url);
            string commandBody = requestResult + "*" + responseBody;
            // The result is the IPC result code, which is -1 when the IPC client cannot be
            // created.
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SEND_USER_LOGOUT_RESPONSE, commandBody).res;
        }

        public static int GetStatus(string url)
        {
            string responseBody = "";
            int requestResult = SendMultiUserRequest("ex_UserstatusUri", ref responseBody, url);
            string commandBody = requestResult + "*" + responseBody;
            return SendMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SEND_USER_STATUS_RESPONSE, commandBody).res;
        }

        /// <summary>
        /// Returns the HTTP status code whenever a response arrives, including error statuses
        /// delivered through WebException. With no response, it returns a socket or native error
        /// number. Other web failures return 0, and any other exception returns the config-failure
        /// code. responseBody is filled only on a successful response that has a stream.
        /// </summary>
        static int SendMultiUserRequest(string configurationKey, ref string responseBody, string url)
        {
            int res = 0;

            try
            {
                SynetorConfig cfg = new SynetorConfig("config.json", "user.json");
                string uriStr;
                // The flag is read before the URL is chosen. A value Convert.ToBoolean cannot
                // parse therefore throws into the generic catch even when a URL was given.
                bool skipCertCheck = Convert.ToBoolean(cfg.ReadValueFromJson("ex_multiUserSkipCertificateCheck"));
                // An empty string from the caller, meaning no command-line argument, selects the
                // configured URL.
                if (string.IsNullOrEmpty(url))
                { //get URL from configuration
                    //get uri from configuration file
                    uriStr = Convert.ToString(cfg.ReadValueFromJson(configurationKey));
                }
                else
                { //get URL from input
                    uriStr = url;
                }

                Print.Debug("sending multi user request at " + uriStr);

                // actual request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uriStr);

                // The stub accepts every certificate; the other callback accepts one only when no
                // SSL policy errors were reported.
                if (skipCertCheck)
                {
                    request.ServerCertificateValidationCallback += SendCmdProbe.OnCertificateValidationStub;
                }
                else
                {
                    request.ServerCertificateValidationCallback += SendCmdProbe.OnCertificateValidation;
                }

                // HttpWebRequest throws WebException for error statuses such as 404, so those
                // codes are taken from the catch below rather than here.
                request.Method = "GET";

                using WebResponse response = request.GetResponse(); //Blocking
                HttpWebResponse realResponse = (HttpWebResponse)response;
                Print.Debug("Got response : " + realResponse.StatusCode);
                res = (int)realResponse.StatusCode;
                System.IO.Stream stream = response.GetResponseStream();

                if (stream != null)
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                    responseBody = sr.ReadToEnd();
                    sr.Close();

                    Print.Debug("Got response Body: " + responseBody);
                }
            } catch (WebException ex) {
                using HttpWebResponse realResponse = ex.Response as HttpWebResponse;
                string msg = ex.Status.ToString();
                if (realResponse != null) {
                    msg = realResponse.StatusCode.ToString();
                    res = (int)realResponse.StatusCode;
                } else
                {
                    if (ex.InnerException != null)
                    {
                        // Get the error code of the INNER EXCEPTION returned when
                        // DNS name resolution fails.
                        // These exceptions will be nested as an WebException nested in
                        // a Win32Exception de to the .net Core missing socket exceptions
                        System.Net.Sockets.SocketException socketException = ex.InnerException as System.Net.Sockets.SocketException;
                        System.ComponentModel.Win32Exception nativeException = ex.InnerException as System.ComponentModel.Win32Exception;
                        if ((nativeException != null) || (socketException != null))
                        {
                            // A SocketException is also a Win32Exception, so its SocketErrorCode
                            // is checked first; a plain Win32Exception contributes its
                            // NativeErrorCode. Any other inner exception leaves the result at 0.
                            res = (socketException != null) ? (int)socketException.SocketErrorCode : nativeException.NativeErrorCode;
                        }
                    }
                }
                Print.Error("Got web exception while requesting multi user status Response: " + msg + " Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Print.Error("Exception reading config file: " + ex.Message);
                // Every non-web failure maps to this one code, whether it comes from reading the
                // configuration or from WebRequest.Create rejecting a malformed URI.
                res = (int)FailureCodesToClient.ExceptionReadingConfig;
            }

            return res;
        }

        /// <summary>
        /// Opens a SynetorIpc client on the send-command port and sends one message with the text
        /// parameter. If the client cannot be constructed, the failure is returned as a result of
        /// -1 carrying the exception text instead of being thrown. quiet is passed straight to the
        /// Info log call.
        /// </summary>
        static SynetorResult SendMessage(SynetorIpc.IpcMessage msg, string param = "", bool quiet = false)
        {
            SynetorIpc ipc;

            try
            {
                ipc = new SynetorIpc(SynetorIpc.SENDCMD_SYNETOR_CLIENT_PORT, true);
            }
            catch (Exception ex)
            {
                Print.Error("Exception: " + ex.Message);
                return new SynetorResult(-1, ex.Message);
            }

            SynetorResult synetorResult = ipc.ExternalSocketMessageWithTextResult(msg, true, param);

            Print.Info(string.Format("message({0}, {1}) result = {2}", msg, (int)msg, GetSynetorResultTextMessage(synetorResult)), quiet);
            return synetorResult;
        }

        /// <summary>
        /// Formats a result for the log. Code 0 gives "OK"; otherwise the code is followed by the
        /// message when one exists, so code 3 with message "busy" gives "3, busy".
        /// </summary>
        static string GetSynetorResultTextMessage(SynetorResult synetorResult)
        {
            if (synetorResult.res == 0)
                return "OK";
            string msg = synetorResult.res.ToString();
            if (synetorResult.msg.Length > 0)
                msg += ", " + synetorResult.msg;
            return msg;
        }
    }
}
