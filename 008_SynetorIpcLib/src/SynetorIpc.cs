/*
 * Carries numbered requests over UDP between this process and a local service at an IPv4 address
 * read from config.json and user.json, with a fixed fallback address. The constructor makes an
 * instance a client, which only stores the remote end point, or a server, which binds one socket
 * that Receive polls without blocking. Each client request leaves from its own short-lived socket
 * as the decimal IpcMessage value, optionally followed by '|' and a parameter. The reply is
 * expected to echo that number, then '|', a result and optional '*' text, and three public entry
 * points read it as an int, an int with text, or a raw string.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ConfigLib;
using LoggerLib;

namespace SynetorIpcLib
{
    /// <summary>
    /// The mode chosen at construction decides which members do anything: Send and the
    /// ExternalSocketMessage calls need client mode, because only CreateClient sets the remote end
    /// point, while Receive and Restart act only in server mode.
    /// </summary>
    public class SynetorIpc
    {
        public const int FIONREAD = 0x4004667F;

        /// <summary>
        /// Winsock error numbers compared with SocketException.ErrorCode in SendAndReceive to
        /// choose which log line describes a failed receive.
        /// </summary>
        public const int WSAEWOULDBLOCK = 10035;
        public const int WSAECONNRESET = 10054;

        /// <summary>
        /// Size of the reply buffer in SendAndReceive, so one request never gets more than 512
        /// bytes back; the buffer is then trimmed to the bytes actually read.
        /// </summary>
        private const int bufSize = 512;

        /// <summary>
        /// The bound server socket; it stays null in client mode, after Close, and after a Restart
        /// whose bind failed.
        /// </summary>
        private Socket _socket;
        private object thisLock;
        /// <summary>
        /// Send returns at once when this is true, and Receive returns "" when it is false.
        /// </summary>
        private bool m_isServer;
        /// <summary>
        /// Used both as the server bind address and as the client target, and set only by the
        /// constructor, so Restart rebinds to the same address.
        /// </summary>
        private string m_Ip;
        private int m_Port;
        /// <summary>
        /// Set only by CreateClient; Send and every request send to this end point.
        /// </summary>
        private IPEndPoint m_remoteEndPoint;

        /// <summary>
        /// Port numbers for callers to pass to the constructor; nothing in this class picks a port
        /// by itself.
        /// </summary>
        public const Int32 PROXY_SYNETOR_CLIENT_PORT = 6500;
        public const Int32 SENDCMD_SYNETOR_CLIENT_PORT = 6005;
        public const Int32 UI_SYNETOR_CLIENT_PORT = 5560;  //Front end (UI) server port
        public const Int32 UI_UPDATER_PORT = 6000;      // Updater application port
        public const Int32 UI_SERVER_PORT = 7500;       // Must be last (from external)
        /// <summary>
        /// Members number implicitly from zero, except the one given an explicit value, so
        /// inserting or reordering members changes the numbers of the ones after it.
        /// </summary>
        public enum ClientUIStatus
        {
            CLIENT_UI_PROTECTED,
            CLIENT_UI_NOT_PROTECTED_DISABLED
            , CLIENT_UI_NOT_PROTECTED_DISABLED_BY_ADMIN
            , CLIENT_UI_NOT_PROTECTED_DISABLED_BY_AGENT
            , CLIENT_UI_NOT_PROTECTED_DISABLED_BY_USER
            , CLIENT_UI_NOT_PROTECTED_FAILED_AUTHENTICATE
            , CLIENT_UI_NOT_PROTECTED_FAILED_CONNECT
            , CLIENT_UI_NOT_PROTECTED_OUT_OF_DATE
            , CLIENT_UI_NOT_PROTECTED_REGISTERING
            , CLIENT_UI_NOT_PROTECTED_NO_SERVICE
            , CLIENT_UI_NOT_PROTECTED_FAILED_TO_START
            , CLIENT_UI_NOT_PROTECTED_NEXT
            , CLIENT_UI_NOT_PROTECTED_NEXT_WAITING
            , CLIENT_UI_NOT_PROTECTED_NEXT_FAILED
            , CLIENT_UI_NOT_PROTECTED_NEXT_CONFIGURING
            , CLIENT_UI_NOT_PROTECTED_IN_BRANCH
            , CLIENT_UI_NOT_PROTECTED_CUSTOMER_NOT_ACTIVE
            , CLIENT_UI_NOT_PROTECTED_CUSTOMER_SUSPENDED
            , CLIENT_UI_NOT_PROTECTED_VERSION_NOT_EXISTS
            , CLIENT_UI_PROTECTED_IN_BRANCH
            , CLIENT_UI_PROTECTED_DNS_POLICY_DISABLED_HTTP
            , CLIENT_UI_PROTECTED_DNS_HTTP_NOT_PROTECTED
            , CLIENT_UI_PROTECTED_IN_BRANCH_DNS_POLICY_DISABLED_HTTP /* FB: FUBAR but in use */
            , CLIENT_UI_DOT_PROTECTED
            , CLIENT_UI_DOT_CN_PROTECTED
            , CLIENT_UI_PROTECTED_IN_BRANCH_FB_DNS_POLICY_DISABLED_HTTP
            , CLIENT_UI_DOT_PROTECTED_DNS_POLICY_DISABLED_HTTP
            , CLIENT_UI_DOT_CN_PROTECTED_DNS_POLICY_DISABLED_HTTP
            , CLIENT_UI_DOT_PROTECTED_DNS_HTTP_NOT_PROTECTED
            , CLIENT_UI_DOT_CN_PROTECTED_DNS_HTTP_NOT_PROTECTED
            , CLIENT_UI_PROTECTED_DOT_IN_BRANCH
            , CLIENT_UI_PROTECTED_DOT_CN_IN_BRANCH
            , CLIENT_UI_PROTECTED_FB
            , CLIENT_UI_PROTECTED_FB_DNS_POLICY_DISABLED_HTTP
            , CLIENT_UI_PROTECTED_FB_DNS_HTTP_NOT_PROTECTED
            , CLIENT_UI_PROTECTED_FB_IN_BRANCH
            , CLIENT_UI_NOT_PROTECTED_DOT_FAILED
            , CLIENT_UI_NOT_PROTECTED
            , CLIENT_UI_NOT_ACTIVATED
            , CLIENT_UI_NOT_ACTIVATED_MAIL_SENT /* send new code */
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_400
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_401
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_403
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_429
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_500
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_503
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_600
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_601
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_602
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_603
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_604
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_606
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_629
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_NET_GEN
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_UNKNOWN
            , CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_BADFORMAT

            , CLIENT_UI_ACTIVATED_CODE_OK /* the new code ok */
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_400
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_401
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_403
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_429
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_500
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_503
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_600
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_601
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_602
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_603
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_604
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_606
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_629
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_NET_GEN
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_UNKNOWN
            , CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_BADFORMAT
            , CLIENT_UI_NOT_ACTIVATED_CODE_INPROGRESS

            , CLIENT_UI_DISABLED_FAILED
            , CLIENT_UI_DO_NOT_CARE_ALWAYS_ON
            , CLIENT_UI_LOCKDOWN_POLICY_ENFORCED
            , CLIENT_UI_MSG_UNDEFINED = 0x4d
            , CLIENT_UI_STATUS_NUM
        };
        public const int DIAGNOSTIC_ENDED = 10;
        public const int DIAGNOSTIC_RUNNING = 1;
        public const int DIAGNOSTIC_ABORTED = -10;
        public const int DIAGNOSTIC_DEFAULT = 0;
        /// <summary>
        /// MSG_PARTS_DELIMITER separates the message number from the parameter in a request and
        /// from the result in a reply; MSG_TEXT_DELIMITER separates the result from its text, as in
        /// "14|3*Invalid JSON".
        /// </summary>
        public const char MSG_PARTS_DELIMITER = '|';
        public const char MSG_TEXT_DELIMITER = '*';

        public const int READ_CONFIG = 1;
        public const int READ_TOKEN = 2;
        public const int READ_POLICY = 3;
        /// <summary>
        /// A member's integer value, written as decimal text, is what goes on the wire and what the
        /// reply must echo, so the explicit values such as 14, 89 and 105 pin numbers; adding a
        /// member in a gap shifts the implicit numbers after it up to the next explicit one and can
        /// give two members the same number.
        /// </summary>
        public enum IpcMessage
        {
            DAEMON_MSG_STATUS, DAEMON_MSG_START_PROXY, DAEMON_MSG_STOP_PROXY, DAEMON_MSG_DISABLE_KILL_GENTLY,
            DAEMON_MSG_LOG_TESTING1,
            DAEMON_MSG_LOG_DEBUG, DAEMON_MSG_LOG_TRACE, DAEMON_MSG_LOG_INFO, DAEMON_MSG_LOG_ERROR,
            DAEMON_MSG_LOG_WARNING, DAEMON_MSG_LOG_NO_LOG, DAEMON_MSG_READ_CONFIG_FILE, DAEMON_MSG_GEN_HANG_THREAD, DAEMON_MSG_OTHER,

            DAEMON_MSG_RES_PROXY_WAS_STARTED = 14,
            DAEMON_MSG_RES_LOG_LEVEL_SET,
            DAEMON_MSG_RES_READ_CONFIG_FILE_DONE,
            DAEMON_MSG_RES_GEN_HANG_THREAD_DONE,
            DAEMON_MSG_RES_DISABLE_KILL_GENTLY_DONE,

            DAEMON_MSG_READ_POLICY_AND_AUTH_FILE, // no longer supported by SYNETOR
            DAEMON_MSG_RES_READ_POLICY_AUTH_FILE_DONE,
            DAEMON_MSG_RES_OTHER,
            DAEMON_MSG_UI_DISABLE_OPTIONS,
            DAEMON_MSG_UI_STATUS,
            DAEMON_MSG_UI_GET_LOG_LEVEL, // no longer supported by SYNETOR
            DAEMON_MSG_UI_IS_ENABLED, // no longer supported by SYNETOR
            DAEMON_MSG_UI_SET_ENABLED_ON, // no longer supported by SYNETOR
            DAEMON_MSG_UI_SET_ENABLED_OFF, // no longer supported by SYNETOR
            DAEMON_MSG_UI_VERSION,
            DAEMON_MSG_DRIVER_VERSION,
            DAEMON_MSG_NEW_VER,
            DAEMON_MSG_NEWVER_SIGN_FAIL,
            DAEMON_MSG_BROWSERS_NEED_UPDATE,
            DAEMON_MSG_ENABLE_SERVER_POLL,  // no longer supported by SYNETOR
            DAEMON_MSG_DISABLE_SERVER_POLL, // no longer supported by SYNETOR
            DAEMON_MSG_SIMULATE_KILL_GENTLY, // no longer supported by SYNETOR
            DAEMON_MSG_GET_DNS_POLICY, // no longer supported by SYNETOR
            DAEMON_MSG_REDIRECT_CONTEXT_FAIL, // no longer supported by SYNETOR
            DAEMON_MSG_IS_MULTIPLE_USERS_ENABLED,
            DAEMON_MSG_GET_USER_STATUS_DATA,
            DAEMON_MSG_SEND_MULTI_USER_EVENT, // no longer supported by SYNETOR
            DAEMON_MSG_SEND_USER_STATUS_RESPONSE,
            DAEMON_MSG_SEND_USER_LOGOUT_RESPONSE,
            DAEMON_MSG_GET_LOGIN_URI,
            DAEMON_MSG_GET_LOGOUT_URI,
            DAEMON_MSG_GET_MULTI_USER_INFO,
            DAEMON_MSG_GET_SHORT_LIVED_TOKEN,  // Get a short-lived token for SSO integration
            DAEMON_MSG_EAA_SET_EXCLUSION,
            DAEMON_UPD_NEW_VER,
            DAEMON_UPD_ASK_AGAIN,
            DAEMON_UPD_CHECK_SIGN,
            DAEMON_UPD_DWLD_FAIL,
            DAEMON_UPD_DWLD_FAIL_NOFREESPACE,
            DAEMON_UPD_INSTALL_FAIL,
            DAEMON_UPD_NEW_VER_CODE,
            DAEMON_UPD_ABORT,
            DAEMON_UPD_UI_INSTALL_OK,
            DAEMON_UPD_UI_START,
            DAEMON_UPD_NEWVER_SIGN_FAIL,
            DAEMON_UPD_NEWVER_SIGN_OK,
            DAEMON_UPD_PERIODIC,
            DAEMON_UPD_UI_OK,
            DAEMON_UPD_UI_POSTPONE_4HR,
            DAEMON_UPD_UI_POSTPONE_8HR,
            DAEMON_UPD_UI_POSTPONE_1DAY,
            DAEMON_UPD_UI_POSTPONE_3DAYS,
            DAEMON_UPD_UI_POSTPONE_1WEEK,
            DAEMON_UPD_UI_POSTPONE_2WEEKS,
            DAEMON_UPD_UI_POSTPONE_1MONTH,
            DAEMON_MSG_RESTART_IPC,
            DAEMON_MSG_RUN_DIAGNOSTIC,
            DAEMON_MSG_DIAGNOSTIC_STATUS,
            DAEMON_MSG_STOP_DIAGNOSTIC,
            DAEMON_MSG_GET_DIAGNOSTIC_FILENAME,
            DAEMON_MSG_MAIL_2_INVITATION,
            DAEMON_MSG_SEND_CODE,
            DAEMON_MSG_DEACTIVATE_CLIENT,
            DAEMON_MSG_INSTALL_NEXT, // no longer relevant
            DAEMON_MSG_SYNETOR_ONLY_CHANGE,
            DAEMON_MSG_CONDUMP_START,
            DAEMON_MSG_CONDUMP_STOP_AND_SEND_PCAPS_FILE_NAMES,
            DAEMON_MSG_CONDUMP_CANCEL,
            DAEMON_MSG_SET_CIDRS_CONFIG,
            DAEMON_MSG_GET_READ,
            DAEMON_MSG_CONFIG_DONE,
            DAEMON_MSG_TOKEN_DONE,
            DAEMON_MSG_POLICY_DONE,
            DAEMON_MSG_GET_TESTING,
            DAEMON_MSG_INITIALIZING,
            DAEMON_MSG_GET_ERROR_CODE = 89,
            DAEMON_MSG_DISABLE_HTTP_PROXY = 90,
            DAEMON_MSG_GET_LOG_PRIVACY = 91,
            DAEMON_MSG_GET_EXTERNAL_PROXY,
            DAEMON_MSG_CONDUMP_GET_PROXY_PCAP_PATH,
            DAEMON_MSG_CONDUMP_STOP_DONE,
            DAEMON_MSG_TESTING,
            DAEMON_MSG_FIRE_SIGNAL, /* this should not exist: used for do it yourself */
            DAEMON_MSG_PROXY_ON_OFF, // for testing of emergency kill gently process
            DAEMON_MSG_SET_OVERRIDE,
            DAEMON_MSG_SET_DOTMODE,
            DAEMON_MSG_ENABLE_TOPIC,
            DAEMON_MSG_DISABLE_TOPIC,
            DAEMON_MSG_FWaaS_ON_OFF,
            DAEMON_MSG_TRANSPARENT_MODE_ON_OFF,
            DAEMON_MSG_WEB_PORTS,
            DAEMON_MSG_SET_GTM_OVERRRIDE = 105,
            DAEMON_MSG_UNDEFINED,
            DAEMON_MSG_NUM
        };
        /// <summary>
        /// Shuts down, closes and disposes the server socket, then clears the field so a second
        /// call returns at the null check; in client mode there is no socket and nothing happens.
        /// </summary>
        public void Close()
        {
            if (_socket == null)
            {
                return;
            }
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // An unconnected UDP socket, such as a bound server, has nothing to shut down.
            }
            finally
            {
                _socket.Close();
                _socket.Dispose();
                _socket = null;
            }
        }
        /// <summary>
        /// Closes the current server socket and binds a new one to the stored address and port. A
        /// bind failure is logged rather than thrown, which leaves _socket null, so Receive logs an
        /// error and returns "" until a later Restart succeeds.
        /// </summary>
        public void Restart()
        {
            // Restart only handle the problematic server part that sometimes all messages get an IPC_GENERAL_ERROR
            // it should help in debied. currently the client restart system should handle it for us.
            if (!m_isServer)
            { // Client don't need restart
                return;
            }
            if (_socket != null)
            {
                Close();
            }
            try
            {
                CreateServer(m_Ip, m_Port);
            }
            catch (Exception exp)
            {
                LoggerLib.Logger.LOG("Exception at Restart: " + exp.Message, LoggerLib.Logger.LogLevel.Error);
            }
        }
        /// <summary>
        /// No socket is made here, because each request opens its own. A malformed address makes
        /// IPAddress.Parse throw, and that exception leaves the constructor.
        /// </summary>
        private void CreateClient(string ip, int port)
        {
            thisLock = new Object();
            m_Port = port;
            m_isServer = false;
            m_remoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
        }
        /// <summary>
        /// Relies on the constructor having set m_Ip already, because this method does not set it
        /// and its error message reads it.
        /// </summary>
        private void CreateServer(string ip, int port)
        {
            thisLock = new Object();
            m_Port = port;
            m_isServer = true;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                _socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            }
            catch (Exception exp)
            {
                // Rethrown as a plain Exception, so callers see only the message; the original
                // SocketException type and code are lost. The unbound socket is released first.
                _socket.Close();
                _socket = null;
                throw new Exception("Exception at CreateServer: ip: " + m_Ip + ", port: " + port + " exception: " + exp.Message);
            }
        }
        /// <summary>
        /// The config files are read again for every instance. Any exception while reading them is
        /// logged at Trace level and the fixed address is used instead. In server mode, bind errors
        /// from CreateServer are not caught here, so they leave the constructor.
        /// </summary>
        public SynetorIpc(int port, bool isClient = true)
        {
            // reading from the config file at the constructor
            try
            {
                SynetorConfig synetorConfig = new SynetorConfig("config.json", "user.json");
                m_Ip = synetorConfig.ReadLocalProxyIpV4();
                LoggerLib.Logger.LOG("LocalProxyIpV4: " + m_Ip, LoggerLib.Logger.LogLevel.Trace);
            }
            catch (Exception exp)
            {
                LoggerLib.Logger.LOG("Exception reading config file: " + exp.Message, LoggerLib.Logger.LogLevel.Trace);
                // With this fallback, a server binds to this address, and the bind fails if no
                // local interface has it.
                m_Ip = "100.96.0.1";
            }

            if (isClient)
            {
                CreateClient(m_Ip,port);
            }
            else
            {
                CreateServer(m_Ip,port);
            }
        }

        /// <summary>
        /// Acts as a non-blocking poll for server mode. It returns one datagram decoded as UTF-8,
        /// and returns "" when nothing is queued, in client mode, or after any logged error.
        /// </summary>
        public string Receive()
        {
            if (m_isServer)
            {
                try
                {
                    int bytesAvailable = _socket.Available;
                    // Available is read once to size the buffer. It can report more than one
                    // queued datagram, but Receive takes only the first, so only the bytes it
                    // read are decoded.
                    if (_socket.Available > 0)
                    {
                        Byte[] bytesReceived = new Byte[bytesAvailable];
                        int read = _socket.Receive(bytesReceived);
                        return Encoding.UTF8.GetString(bytesReceived, 0, read);
                    }
                }
                catch (Exception exp)
                {
                    LoggerLib.Logger.LOG("Error at receive: " + exp.Message, LoggerLib.Logger.LogLevel.Error);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends one datagram from a fresh socket and reads no reply; any failure is only logged,
        /// and in server mode nothing is sent.
        /// </summary>
        public void Send(string str)
        {
            if (m_isServer)
            {// Actually not needed!
                return;
            }

            try
            {
                using (Socket sendSock = CreateClientSock())
                {
                    sendSock.SendTo(Encoding.UTF8.GetBytes(str), m_remoteEndPoint);
                }
            }
            catch (Exception exp)
            {
                LoggerLib.Logger.LOG("Error at send: " + exp.Message, LoggerLib.Logger.LogLevel.Error);
            }
        }

        /// <summary>
        /// Splits the whole reply on '*' and keeps the text only when there is exactly one '*':
        /// "14|3*Invalid JSON" gives "Invalid JSON", while "14|3" and "14|3*a*b" both give "".
        /// </summary>
        private string GetTextResult(string result)
        {
            string returnedText = "";

            string[] resultParts = result.Split(MSG_TEXT_DELIMITER);
            if (resultParts.Length == 2)
            {
                returnedText = resultParts[1];
            }

            return returnedText;
        }

        /// <summary>
        /// Returns -1 on no reply or on an exception, and 0 when the echoed number matches but the
        /// result before '*' does not parse. A mismatched echo also stays -1, while the text is still
        /// extracted from that reply.
        /// </summary>
        private int ExternalSocketMessageHelper(IpcMessage msg, bool skipLog, string param, out string textResult)
        {

            textResult = "";

            // Builds the request text, e.g. DAEMON_MSG_RES_PROXY_WAS_STARTED becomes "14", or
            // "14|on" with param "on". param must not be null, because param.Length is read before
            // the try block.
            string msgStr = Convert.ToInt32(msg).ToString();

            string str = msgStr;

            if (param.Length > 0)
            {
                str = string.Format("{0}{1}{2}", msgStr, MSG_PARTS_DELIMITER, param);
            }

            int ret = -1;

            try
            {
                Byte[] bytesReceived = SendAndReceive(str, skipLog);
                if (bytesReceived != null)
                {
                    string receivedStr = Encoding.UTF8.GetString(bytesReceived);
                    string[] strings = receivedStr.Split(MSG_PARTS_DELIMITER);

                    //expecting to receive in the response the message (6 chars) the MSG_PARTS_DELIMITER char, the return value and the MSG_TEXT_DELIMITER followed by the text retrieved by the eng
                    //Something like:
                    //AA|3*Invalid JSON

                    string msgReceived = strings[0];
                    // The echo is compared as text, so a reply starting "014" does not match a
                    // request sent as "14".
                    if (msgReceived != msgStr)
                    {
                        if (!skipLog)
                        {
                            LoggerLib.Logger.LOG("Got incorrect response " + msgReceived + " for message " + str, LoggerLib.Logger.LogLevel.Trace); //should be dev
                        }
                    }
                    else
                    {
                        // The result is the part before the "*text" suffix, e.g. 3 for
                        // "3*Invalid JSON". A reply without '|' throws IndexOutOfRange here, and
                        // the catch block turns that into -1.
                        int.TryParse(strings[1].Split(MSG_TEXT_DELIMITER)[0], out ret);
                    }

                    // The text is taken from the reply even when the echo did not match, so
                    // textResult can carry a reply to some other message.
                    textResult = GetTextResult(receivedStr);
                }
                else
                {
                    string errorMsg = "Failed to Send and Recieve message from Synetor";
                    if (!skipLog)
                    {
                        LoggerLib.Logger.LOG(errorMsg, LoggerLib.Logger.LogLevel.Trace); //should be dev
                    }
                    textResult = errorMsg;
                }
            }
            catch (Exception exp)
            {
                string errorMsg = "Exception while SendAndReceive: " + exp.Message;
                if (!skipLog)
                {
                    LoggerLib.Logger.LOG(errorMsg, LoggerLib.Logger.LogLevel.Trace); //should be dev
                }
                textResult = errorMsg;

                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// Packs the helper's integer and text into a SynetorResult. res is -1 with msg holding an
        /// error text when no reply came or an exception occurred.
        /// </summary>
        public SynetorResult ExternalSocketMessageWithTextResult(IpcMessage msg, bool skipLog, string param)
        {
            string textResult = "";

            int resultValue = ExternalSocketMessageHelper(msg, skipLog, param, out textResult);

            return new SynetorResult(resultValue, textResult);
        }

        /// <summary>
        /// Uses the same exchange as ExternalSocketMessageWithTextResult but discards the reply
        /// text.
        /// </summary>
        public int ExternalSocketMessage(IpcMessage msg, bool skipLog = false, string param = "")
        {
            string textResult = "";

            return ExternalSocketMessageHelper(msg, skipLog, param, out textResult);
        }

        /// <summary>
        /// Returns the reply after its first '|' without further parsing. On failure it returns "",
        /// or rethrows when errorOnFailure is set.
        /// </summary>
        public string ExternalSocketMessageString(IpcMessage msg, bool skipLog = false, string param = "", bool errorOnFailure = false)
        {
            string msgStr = Convert.ToInt32(msg).ToString();

            string str = msgStr;
            string ret = "";

            if (param.Length > 0)
            {
                str = string.Format("{0}{1}{2}", msgStr, MSG_PARTS_DELIMITER, param);
            }

            try
            {
                Byte[] bytesReceived = SendAndReceive(str, skipLog);
                if (bytesReceived != null)
                {
                    string receivedStr = Encoding.UTF8.GetString(bytesReceived);
                    // The split count picks the branch: "14|a*b" gives two parts and returns
                    // "a*b"; "14|a|b" gives three and returns everything after the first '|',
                    // "a|b"; a reply with no '|' makes Remove throw, which ends in the catch.
                    string[] strings = receivedStr.Split(MSG_PARTS_DELIMITER);
                    int parsedAnswer;
                    // An echo that does not parse leaves parsedAnswer at 0, so it only matches
                    // DAEMON_MSG_STATUS.
                    int.TryParse(strings[0], out parsedAnswer);
                    if (parsedAnswer != (int)msg)
                    {
                        if (!skipLog)
                        {
                            LoggerLib.Logger.LOG("Got incorrect response " + parsedAnswer + " for message " + str, LoggerLib.Logger.LogLevel.Error); //should be dev
                        }
                    }
                    else if (strings.Length == 2)
                    {
                        ret = strings[1];  // do not remove the MSG_TEXT_DELIMITER chars! (to support URLs)
                    }
                    else
                    {
                        // this function was expected to get the strings value but encoding issue result in 
                        // different result since spliting from char it is looking for two chars string
                        // should lead to the same result as in the core that its code was changed in greennland dal
                        ret = receivedStr.Remove(0, strings[0].Length + 1);
                    }
                }
                else
                {
                    if (!skipLog)
                    {
                        LoggerLib.Logger.LOG("got null message", LoggerLib.Logger.LogLevel.Error); //should be dev
                    }
                    // The exception is thrown inside the try block, so the catch below logs it a
                    // second time and then rethrows it.
                    if (errorOnFailure)
                    {
                        throw new Exception("Received NULL");
                    }
                }
            }
            catch (Exception exp)
            {
                if (!skipLog)
                {
                    LoggerLib.Logger.LOG("Exception at ExternalSocketMessageString: " + exp.Message, LoggerLib.Logger.LogLevel.Error); //should be dev
                }
                if (errorOnFailure)
                {
                    throw exp;
                }
            }

            // Strips NUL characters from both ends, so a reply padded with zeros comes back
            // without them.
            return ret.Trim('\0');
        }

        /// <summary>
        /// Returns the reply trimmed to the bytes read, or null when SendTo or Receive throws a
        /// SocketException. Other exceptions propagate to the caller's catch.
        /// </summary>
        private byte[] SendAndReceive(Socket s, string str, bool skipLog)
        {
            byte[] bytesReceived;

            try
            {
                // SendTo on a fresh unbound socket binds it to an ephemeral local port, and the
                // reply must come back to that port to be read.
                s.SendTo(Encoding.UTF8.GetBytes(str), m_remoteEndPoint);
            }
            catch (SocketException exp)
            {
                if (!skipLog)
                {
                    LoggerLib.Logger.LOG("IPC send exception for '" + str + "': " + exp.Message + " code: " + exp.ErrorCode, LoggerLib.Logger.LogLevel.Error); //should be dev
                }
                return null;
            }

            bytesReceived = new Byte[bufSize];

            try
            {
                // Blocks until a datagram arrives or the ReceiveTimeout set in CreateClientSock
                // expires.
                int ret = s.Receive(bytesReceived);
                if (!skipLog)
                {
                    LoggerLib.Logger.LOG("actually read: " + ret, LoggerLib.Logger.LogLevel.Debug); //should be dev
                }
                // Trimming lets callers decode the whole array and see only the received bytes,
                // with no trailing zeros.
                Array.Resize(ref bytesReceived, ret);
            }
            catch (SocketException exp)
            {
                // After a timeout, Windows reports WSAETIMEDOUT rather than 10035; both mean no
                // reply came.
                if (exp.ErrorCode == WSAEWOULDBLOCK || exp.SocketErrorCode == SocketError.TimedOut)
                {
                    if (!skipLog)
                    {
                        LoggerLib.Logger.LOG("IPC received NOTHING", LoggerLib.Logger.LogLevel.Error); //should be trace
                    }
                }
                else if (exp.ErrorCode == WSAECONNRESET)
                {
                    // On Windows, a UDP receive reports a connection reset when an earlier
                    // datagram drew an ICMP port-unreachable reply, meaning nothing listens on the
                    // target port.
                    if (!skipLog)
                    {
                        LoggerLib.Logger.LOG("IPC connection was closed by the remote host, SYNETOR probably not running", LoggerLib.Logger.LogLevel.Error); //should be trace
                    }
                }

                if (!skipLog)
                {
                    LoggerLib.Logger.LOG("Got Socket exception- error code: " + exp.ErrorCode, LoggerLib.Logger.LogLevel.Error); //should be dev
                }
                // Every receive SocketException ends here as null; the branches above only choose
                // what to log.
                return null;
            }

            return bytesReceived;
        }

        /// <summary>
        /// The socket is disposed after each exchange, so a reply that arrives late is lost and
        /// cannot be read by the next request.
        /// </summary>
        private byte[] SendAndReceive(string str, bool skipLog = false)
        {
            using (Socket clientSock = CreateClientSock())
            {
                return SendAndReceive(clientSock, str, skipLog);
            }
        }

        /// <summary>
        /// Timeouts are in milliseconds: SendTo gives up after 100 and Receive after 4000, so a
        /// request waits about four seconds at most for its reply.
        /// </summary>
        private Socket CreateClientSock()
        {
            return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                SendTimeout = 100,
                ReceiveTimeout = 4000
            };
        }
    };
}
