/*
 * Sends a multi-user logout or status request as an HTTP GET and relays the outcome to the local
 * daemon over IPC. Each public method builds a payload from the request's result code, a '*' and
 * the response body, and returns the daemon's IPC result rather than the HTTP status. The URL
 * comes from the argument or, when that is empty, from a configuration key. The result code is an
 * HTTP status, a socket or Win32 error code, or ExceptionReadingConfig.
 */
using System;
using System.IO;
using System.Net;
using SynetorIpcLib;
using static SynetorIpcLib.SynetorIpc;
using ConfigLib;
namespace SynetorExCmd
{
    class MultiUser
    {
        public static int Logout(String url)
        {
            string responseBody = "";
            // An empty url makes SendMultiUserRequest read the ex_LogoutUri configuration value
            // instead.
            int requestResult = SendMultiUserRequest("ex_LogoutUri", ref responseBody, url);
            // The payload is the code and the body joined by '*'. A 404 reply gives "404*" because
            // the body is only read when no exception is thrown.
            SynetorResult result = SendMessage(IpcMessage.DAEMON_MSG_SEND_USER_LOGOUT_RESPONSE, requestResult + "*" + responseBody);
            // The daemon's IPC result becomes the caller's result, so the HTTP code reaches only
            // the daemon.
            return result.res;
        }

        public static int GetStatus(String url)
        {
            string responseBody = "";
            // Same flow as Logout, but it reads ex_UserstatusUri when no URL is given and sends
            // the status response message.
            int requestResult = SendMultiUserRequest("ex_UserstatusUri", ref responseBody, url);
            SynetorResult result = SendMessage(IpcMessage.DAEMON_MSG_SEND_USER_STATUS_RESPONSE, requestResult + "*" + responseBody);
            return result.res;
        }
        private static int SendMultiUserRequest(string configurationKey, ref string responseBody, string url)
        {
            // Stays 0 when a WebException carries neither a response nor a socket or Win32 inner
            // exception.
            var ret = 0;
            try
            {
                string urlLocal;
                // Configuration is read on every call. Any non-web failure from here on, including
                // a malformed URL in WebRequest.Create, falls to the last catch and reports
                // ExceptionReadingConfig (3).
                ConfigLib.SynetorConfig config = new SynetorConfig("config.json", "user.json");
                bool skipCertificateCheck = Convert.ToBoolean(config.ReadValueFromJson("ex_multiUserSkipCertificateCheck"));
                if (string.IsNullOrEmpty(url))
                {
                    urlLocal = Convert.ToString(config.ReadValueFromJson(configurationKey));
                }
                else
                {
                    urlLocal = url;
                }

                PrintLog.Print.Debug("sending multi user request at " + urlLocal);
                var request = (HttpWebRequest)WebRequest.Create(urlLocal);
                // Both callbacks accept the certificate only when there are no SSL policy errors,
                // so this setting changes the logging, not the outcome.
                if (skipCertificateCheck)
                {
                    request.ServerCertificateValidationCallback += SendCmdProbe.OnCertificateValidationStub;
                }
                else
                {
                    request.ServerCertificateValidationCallback += SendCmdProbe.OnCertificateValidation;
                }
                request.Method = "GET";
                using WebResponse response = request.GetResponse();
                var httpResponse = (HttpWebResponse)response;
                PrintLog.Print.Debug("Got response : " + httpResponse.StatusCode);
                // GetResponse throws for error statuses, so a code reaching this line comes from a
                // reply that did not fail, such as 200.
                ret = (int)httpResponse.StatusCode;

                var responseStream = response.GetResponseStream();

                if (responseStream != null)
                {
                    // Closing the reader also closes the response stream. The response itself is
                    // disposed by the using declaration.
                    var readStream = new StreamReader(responseStream);
                    responseBody = readStream.ReadToEnd();
                    readStream.Close();
                    PrintLog.Print.Debug("Got response Body: " + responseBody);
                }
            }
            catch (WebException e)
            {
                // A protocol error such as 404 carries a response whose status becomes the result.
                // The using declaration accepts the null left when there is no response.
                using var httpResponse = e.Response as HttpWebResponse;
                string responseString = e.Status.ToString();
                if (httpResponse != null)
                {
                    responseString = httpResponse.StatusCode.ToString();
                    ret = (int)httpResponse.StatusCode;
                }
                else
                {
                    if (e.InnerException != null)
                    {
                        // SocketException is tried first because it derives from Win32Exception.
                        // Its SocketErrorCode is reported instead of the native code.
                        var innerException = e.InnerException as System.Net.Sockets.SocketException ?? e.InnerException as System.ComponentModel.Win32Exception;

                        if (innerException != null)
                        {
                            ret = (innerException is System.Net.Sockets.SocketException) ? (int)(((System.Net.Sockets.SocketException)innerException).SocketErrorCode) : innerException.NativeErrorCode;
                        }
                    }
                }
                PrintLog.Print.Error("Got web exception while requesting multi user status Response: " + responseString + " Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
            catch (Exception ex)
            {
                PrintLog.Print.Error("Exception reading config file: " + ex.Message);
                ret = (int)FailureCodesToClient.ExceptionReadingConfig;
            }

            return ret;
        }
        /// <summary>
        /// A new IPC connection on the SendCmd port is made for each message. If it cannot be created, -1
        /// is returned with the exception text.
        /// </summary>
        private static SynetorResult SendMessage(IpcMessage msg, string param = "", bool quiet = false)
        {
            SynetorIpc ipc;
            SynetorResult result;
            try
            {
                ipc = new SynetorIpc(SENDCMD_SYNETOR_CLIENT_PORT, true);
            }
            catch (Exception ex)
            {
                PrintLog.Print.Error($"Exception: {ex.Message}");
                return new SynetorResult(-1, ex.Message);
            }
            // Any exception from the send itself is not caught here and propagates to the caller.
            result = ipc.ExternalSocketMessageWithTextResult(msg, true, param);

            // quiet is forwarded to the logger. The line shows the message name and its number,
            // followed by a result such as OK.
            PrintLog.Print.Info($"message({msg}, {(int)msg}) result = {GetSynetorResultTextMessage(result)}", quiet);
            return result;
        }
        private static string GetSynetorResultTextMessage(SynetorResult synetorResult)
        {
            // OK return "OK"
            if (synetorResult.res == 0)
            {
                return "OK";
            }

            // Make and string out of the result.res number, and if we
            // have a message add it
            string resultString = synetorResult.res.ToString();
            // Example: res 5 with an empty msg yields "5", and res -1 with msg "refused" yields
            // "-1, refused".
            if (synetorResult.msg.Length > 0)
            {
                resultString = resultString + ", " + synetorResult.msg;
            }

            return resultString;
        }
    }
}
