/*
 * Local UDP messaging between processes on one host, with each instance fixed as either a client
 * or a server when it is constructed. A client sends datagrams to a remote endpoint made from the
 * configured local IPv4 address and a port. A server binds that same address and port and polls
 * for incoming datagrams. Send, Receive and Restart each check the role and do nothing in the
 * wrong one. A request is the numeric value of an IpcMessage, optionally followed by '|' and a
 * parameter, and a reply must echo that number before its own '|'-separated result. Every client
 * exchange opens and disposes its own socket, so the instance's socket field is only ever set on
 * the server side.
 */
using System;
using ConfigLib;
using LoggerLib;
using System.Net;
using System.Net.Sockets;

namespace SynetorIpcLib
{
    /// <summary>
    /// Pairs an integer result with text; ExternalSocketMessageWithTextResult fills res with -1 on
    /// any failure and msg with either the reply's text after '*' or an error description.
    /// </summary>
    public class SynetorResult
    {
        public int res;
        public string msg;
        public SynetorResult(int _res, string _msg)
        {
            res = _res;
            msg = _msg;
        }
    }

    public class SynetorIpc
    {
        /// <summary>
        /// Members are numbered implicitly from 0 in declaration order, so inserting or reordering
        /// one renumbers every member after it; CLIENT_UI_STATUS_NUM, being last, equals the count
        /// of the members before it.
        /// </summary>
        public enum ClientUIStatus
        {
            CLIENT_UI_PROTECTED = 0,
            CLIENT_UI_NOT_PROTECTED_DISABLED,
            CLIENT_UI_NOT_PROTECTED_DISABLED_BY_ADMIN,
            CLIENT_UI_NOT_PROTECTED_DISABLED_BY_AGENT,
            CLIENT_UI_NOT_PROTECTED_DISABLED_BY_USER,
            CLIENT_UI_NOT_PROTECTED_FAILED_AUTHENTICATE,
            CLIENT_UI_NOT_PROTECTED_FAILED_CONNECT,
            CLIENT_UI_NOT_PROTECTED_OUT_OF_DATE,
            CLIENT_UI_NOT_PROTECTED_REGISTERING,
            CLIENT_UI_NOT_PROTECTED_NO_SERVICE,
            CLIENT_UI_NOT_PROTECTED_FAILED_TO_START,
            CLIENT_UI_NOT_PROTECTED_NEXT,
            CLIENT_UI_NOT_PROTECTED_NEXT_WAITING,
            CLIENT_UI_NOT_PROTECTED_NEXT_FAILED,
            CLIENT_UI_NOT_PROTECTED_NEXT_CONFIGURING,
            CLIENT_UI_NOT_PROTECTED_IN_BRANCH,
            CLIENT_UI_NOT_PROTECTED_CUSTOMER_NOT_ACTIVE,
            CLIENT_UI_NOT_PROTECTED_CUSTOMER_SUSPENDED,
            CLIENT_UI_NOT_PROTECTED_VERSION_NOT_EXISTS,
            CLIENT_UI_PROTECTED_IN_BRANCH,
            CLIENT_UI_PROTECTED_DNS_POLICY_DISABLED_HTTP,
            CLIENT_UI_PROTECTED_DNS_HTTP_NOT_PROTECTED,
            CLIENT_UI_PROTECTED_IN_BRANCH_DNS_POLICY_DISABLED_HTTP,
            CLIENT_UI_DOT_PROTECTED,
            CLIENT_UI_DOT_CN_PROTECTED,
            CLIENT_UI_PROTECTED_IN_BRANCH_FB_DNS_POLICY_DISABLED_HTTP,
            CLIENT_UI_DOT_PROTECTED_DNS_POLICY_DISABLED_HTTP,
            CLIENT_UI_DOT_CN_PROTECTED_DNS_POLICY_DISABLED_HTTP,
            CLIENT_UI_DOT_PROTECTED_DNS_HTTP_NOT_PROTECTED,
            CLIENT_UI_DOT_CN_PROTECTED_DNS_HTTP_NOT_PROTECTED,
            CLIENT_UI_PROTECTED_DOT_IN_BRANCH,
            CLIENT_UI_PROTECTED_DOT_CN_IN_BRANCH,
            CLIENT_UI_PROTECTED_FB,
            CLIENT_UI_PROTECTED_FB_DNS_POLICY_DISABLED_HTTP,
            CLIENT_UI_PROTECTED_FB_DNS_HTTP_NOT_PROTECTED,
            CLIENT_UI_PROTECTED_FB_IN_BRANCH,
            CLIENT_UI_NOT_PROTECTED_DOT_FAILED,
            CLIENT_UI_NOT_PROTECTED,
            CLIENT_UI_NOT_ACTIVATED,
            CLIENT_UI_NOT_ACTIVATED_MAIL_SENT,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_400,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_401,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_403,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_429,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_500,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_503,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_600,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_601,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_602,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_603,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_604,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_606,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_629,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_NET_GEN,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_UNKNOWN,
            CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_BADFORMAT,
            CLIENT_UI_ACTIVATED_CODE_OK,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_400,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_401,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_403,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_429,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_500,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_503,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_600,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_601,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_602,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_603,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_604,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_606,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_629,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_NET_GEN,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_UNKNOWN,
            CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_BADFORMAT,
            CLIENT_UI_NOT_ACTIVATED_CODE_INPROGRESS,
            CLIENT_UI_DISABLED_FAILED,
            CLIENT_UI_DO_NOT_CARE_ALWAYS_ON,
            CLIENT_UI_LOCKDOWN_POLICY_ENFORCED,
            CLIENT_UI_MSG_UNDEFINED,
            CLIENT_UI_STATUS_NUM
        };

        /// <summary>
        /// The integer value of each member is what goes on the wire as the request number and what
        /// a reply must echo, e.g. DAEMON_MSG_STATUS is 0 and DAEMON_MSG_UI_STATUS is 23, so
        /// inserting or reordering members changes the numbers both ends must agree on.
        /// </summary>
        public enum IpcMessage
        {
            DAEMON_MSG_STATUS = 0,
            DAEMON_MSG_START_PROXY,
            DAEMON_MSG_STOP_PROXY,
            DAEMON_MSG_DISABLE_KILL_GENTLY,
            DAEMON_MSG_LOG_TESTING1,
            DAEMON_MSG_LOG_DEBUG,
            DAEMON_MSG_LOG_TRACE,
            DAEMON_MSG_LOG_INFO,
            DAEMON_MSG_LOG_ERROR,
            DAEMON_MSG_LOG_WARNING,
            DAEMON_MSG_LOG_NO_LOG,
            DAEMON_MSG_READ_CONFIG_FILE,
            DAEMON_MSG_GEN_HANG_THREAD,
            DAEMON_MSG_OTHER,
            DAEMON_MSG_RES_PROXY_WAS_STARTED,
            DAEMON_MSG_RES_LOG_LEVEL_SET,
            DAEMON_MSG_RES_READ_CONFIG_FILE_DONE,
            DAEMON_MSG_RES_GEN_HANG_THREAD_DONE,
            DAEMON_MSG_RES_DISABLE_KILL_GENTLY_DONE,
            DAEMON_MSG_READ_POLICY_AND_AUTH_FILE,
            DAEMON_MSG_RES_READ_POLICY_AUTH_FILE_DONE,
            DAEMON_MSG_RES_OTHER,
            DAEMON_MSG_UI_DISABLE_OPTIONS,
            DAEMON_MSG_UI_STATUS,
            DAEMON_MSG_UI_GET_LOG_LEVEL,
            DAEMON_MSG_UI_IS_ENABLED,
            DAEMON_MSG_UI_SET_ENABLED_ON,
            DAEMON_MSG_UI_SET_ENABLED_OFF,
            DAEMON_MSG_UI_VERSION,
            DAEMON_MSG_DRIVER_VERSION,
            DAEMON_MSG_NEW_VER,
            DAEMON_MSG_NEWVER_SIGN_FAIL,
            DAEMON_MSG_BROWSERS_NEED_UPDATE,
            DAEMON_MSG_ENABLE_SERVER_POLL,
            DAEMON_MSG_DISABLE_SERVER_POLL,
            DAEMON_MSG_SIMULATE_KILL_GENTLY,
            DAEMON_MSG_GET_DNS_POLICY,
            DAEMON_MSG_REDIRECT_CONTEXT_FAIL,
            DAEMON_MSG_IS_MULTIPLE_USERS_ENABLED,
            DAEMON_MSG_GET_USER_STATUS_DATA,
            DAEMON_MSG_SEND_MULTI_USER_EVENT,
            DAEMON_MSG_SEND_USER_STATUS_RESPONSE,
            DAEMON_MSG_SEND_USER_LOGOUT_RESPONSE,
            DAEMON_MSG_GET_LOGIN_URI,
            DAEMON_MSG_GET_LOGOUT_URI,
            DAEMON_MSG_GET_MULTI_USER_INFO,
            DAEMON_MSG_GET_SHORT_LIVED_TOKEN,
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
            DAEMON_MSG_INSTALL_NEXT,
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
            DAEMON_MSG_GET_ERROR_CODE,
            DAEMON_MSG_DISABLE_HTTP_PROXY,
            DAEMON_MSG_GET_LOG_PRIVACY,
            DAEMON_MSG_GET_EXTERNAL_PROXY,
            DAEMON_MSG_CONDUMP_GET_PROXY_PCAP_PATH,
            DAEMON_MSG_CONDUMP_STOP_DONE,
            DAEMON_MSG_TESTING,
            DAEMON_MSG_FIRE_SIGNAL,
            DAEMON_MSG_PROXY_ON_OFF,
            DAEMON_MSG_SET_OVERRIDE,
            DAEMON_MSG_SET_DOTMODE,
            DAEMON_MSG_ENABLE_TOPIC,
            DAEMON_MSG_DISABLE_TOPIC,
            DAEMON_MSG_FWaaS_ON_OFF,
            DAEMON_MSG_TRANSPARENT_MODE_ON_OFF,
            DAEMON_MSG_WEB_PORTS,
            DAEMON_MSG_SET_GTM_OVERRRIDE,
            DAEMON_MSG_UNDEFINED,
            DAEMON_MSG_NUM
        };

        public const int FIONREAD = 0x4004667f;
        /// <summary>
        /// Compared against SocketException.ErrorCode after a receive; together with
        /// SocketError.TimedOut it is treated as "no reply arrived" rather than as a distinct
        /// error.
        /// </summary>
        public const int WSAEWOULDBLOCK = 10035;
        /// <summary>
        /// Winsock's connection-reset code; on a UDP socket it can surface on receive when the
        /// destination port had no listener, which is why it is logged as the peer not running.
        /// </summary>
        public const int WSAECONNRESET = 10054;

        /// <summary>
        /// Replies are read into a buffer of exactly this many bytes, so a reply longer than this
        /// is not returned whole.
        /// </summary>
        private const int bufSize     = 512;
        /// <summary>
        /// Bound UDP socket of a server instance; clients leave it null, and Close sets it back to
        /// null.
        /// </summary>
        private Socket  _socket ;

        /// <summary>
        /// Replaced with a new object each time CreateClient or CreateServer runs, Restart
        /// included.
        /// </summary>
        private object   thisLock;

	    /// <summary>
	    /// Chooses which operations act: Receive and Restart only for a server, Send and the
	    /// request/reply methods through a client endpoint.
	    /// </summary>
	    private bool           m_isServer;
        /// <summary>
        /// Set once in the constructor from configuration or the fallback address, and reused by
        /// Restart to bind again.
        /// </summary>
        private string         m_Ip;
        private Int32          m_Port;
        /// <summary>
        /// Set only by CreateClient; a server instance leaves it null.
        /// </summary>
        private IPEndPoint     m_remoteEndPoint;

        // All message ports
        public const int PROXY_SYNETOR_CLIENT_PORT = 6500;
        public const int SENDCMD_SYNETOR_CLIENT_PORT = 6005;
        public const int UI_SYNETOR_CLIENT_PORT = 5560;
        public const int UI_UPDATER_PORT = 6000;
        public const int UI_SERVER_PORT = 7500;

        //Diagnostic status
        public const int DIAGNOSTIC_ENDED = 10;
        public const int DIAGNOSTIC_RUNNING = 1;
        public const int DIAGNOSTIC_ABORTED = -10;
        public const int DIAGNOSTIC_DEFAULT = 0;

        /// <summary>
        /// Separates the message number from the parameter in a request and from the result in a
        /// reply, e.g. "23|0*ok".
        /// </summary>
        public const char MSG_PARTS_DELIMITER = '|';
        /// <summary>
        /// Separates a reply's numeric result from optional trailing text, as in the "0*ok" part of
        /// "23|0*ok".
        /// </summary>
        public const char MSG_TEXT_DELIMITER = '*';

        public const int READ_CONFIG = 1;
        public const int READ_TOKEN  = 2;
        public const int READ_POLICY = 3;

        /// <summary>
        /// Safe to call repeatedly, since a null socket returns at once.
        /// </summary>
        public void Close()
        {
            if (_socket == null) return;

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
                // Setting the field to null at the end is what makes a second Close return at once
                // and lets Restart build a fresh socket.
                _socket.Close();
                _socket.Dispose();
                _socket = null;
            }
        }

        /// <summary>
        /// Rebinds a server by closing its socket and calling CreateServer with the stored address
        /// and port. A client returns at once because it holds no long-lived socket. If binding
        /// fails, the exception is only logged, and CreateServer has already left _socket null, so
        /// later Receive calls fail and log rather than read.
        /// </summary>
        public void Restart()
        {
            if (!m_isServer) return;

            // Close the existing socket

            if (_socket != null)
            {
                Close();
            }

            try
            {
                CreateServer(m_Ip, m_Port);
            }
            catch (Exception ex)
            {
                Logger.LOG("Exception at Restart: " + ex.Message, Logger.LogLevel.Error);
            }
        }

        /// <summary>
        /// No socket is opened here; each Send or request builds a new socket from
        /// CreateClientSock. IPAddress.Parse throws on an unparsable address, and that propagates
        /// out of the constructor.
        /// </summary>
        private void CreateClient(string ip, int port)
        {
            thisLock = new object();
            m_Port = port;
            m_isServer = false;
            m_remoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
        }

        /// <summary>
        /// Binds one UDP socket to the given local address and port. A failed bind, such as a port
        /// already in use, closes and nulls the socket and rethrows as a plain Exception that keeps
        /// only the original message, not its type.
        /// </summary>
        private void CreateServer(string ip, int port)
        {
            thisLock = new object();
            m_Port = port;
            m_isServer = true;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                _socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            }
            catch(Exception ex)
            {
                _socket.Close();
                _socket = null;
                throw new Exception("Exception at CreateServer: ip: " + m_Ip + ", port: " + port + " exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the local IPv4 address from configuration first, because both roles need it before
        /// the endpoint or bound socket can be created. isClient defaults to true; building a
        /// server can throw if the bind fails.
        /// </summary>
        public SynetorIpc(int port, bool isClient = true)
        {
            // SynetorIpc only work within the host (local ipc), so we bind to the local SYNETOR proxy ip - ONLY!!
            try
            {
                SynetorConfig synetorConfig = new SynetorConfig("config.json", "user.json");
                m_Ip = synetorConfig.ReadLocalProxyIpV4();
                Logger.LOG("LocalProxyIpV4: " + m_Ip, Logger.LogLevel.Info);
            }
            catch (Exception e)// in case something is wrong with data from user.json.
            {
                Logger.LOG("Exception reading config file: " + e.Message, Logger.LogLevel.Info);
                // Fallback address used whenever reading the configuration throws for any reason.
                m_Ip = "100.96.0.1";
            }

            if (isClient)
            {
                CreateClient(m_Ip, port);
            }
            else
            {
                CreateServer(m_Ip, port);
            }
        }

        /// <summary>
        /// Non-blocking poll that returns an empty string when nothing is queued, on a client
        /// instance, or after a logged error, so callers cannot tell "no data" from "failed".
        /// Available may count more than one queued datagram while Receive takes only one, which is
        /// why only the first read bytes are decoded.
        /// </summary>
        public string Receive()
        {
            if (m_isServer)
            {
                try
                {
                    int available = _socket.Available;
                    if (_socket.Available > 0)
                    {
                        Byte[] bytes = new Byte[available];

                        int read = _socket.Receive(bytes);
                        return System.Text.Encoding.UTF8.GetString(bytes, 0, read);
                    }
                }
                catch (Exception e)
                {
                    Logger.LOG("Error at receive: " + e.Message, Logger.LogLevel.Error);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Fire-and-forget send for clients; the socket from CreateClientSock is disposed by the
        /// using declaration when the try block ends, and errors are logged, not thrown.
        /// </summary>
        public void Send(string str)
        {
            if (m_isServer)
            {
                return;
            }
            try
            {
                using Socket s = CreateClientSock();
                s.SendTo(System.Text.Encoding.UTF8.GetBytes(str), m_remoteEndPoint);
            }
            catch (Exception e)
            {
                Logger.LOG("Error at send: " + e.Message, Logger.LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns the text after '*' only when the reply holds exactly one '*': "23|0*ok" gives
        /// "ok", "23|0" gives "", and "23|0*a*b" also gives "" because it splits into three parts.
        /// </summary>
        private string GetTextResult(string result)
        {
            string textResult = "";
            string[] parts = result.Split(MSG_TEXT_DELIMITER);
            if (parts.Length == 2)
            {
                textResult = parts[1];
            }

            return textResult;
        }

        /// <summary>
        /// Sends one request and turns the reply into an integer result plus text. For
        /// DAEMON_MSG_UI_STATUS with param "x", the request is "23|x". A reply "23|0*ok" yields 0
        /// and "ok". A reply numbered differently keeps -1. A reply without '|' throws on parts[1];
        /// the throw is caught, giving -1 and the exception message as text.
        /// </summary>
        private int ExternalSocketMessageHelper(SynetorIpc.IpcMessage msg, bool skipLog, string param, out string textResult)
        {
            textResult = "";
            // Convert.ToInt32 yields the enum's underlying number, which is compared as a string
            // with the reply's first part.
            string msgNumber = Convert.ToInt32(msg).ToString();
            string request = msgNumber;

            if (param.Length > 0)
            {
                request = string.Format("{0}{1}{2}", msgNumber, MSG_PARTS_DELIMITER, param);
            }

            // Starts at -1 so every path that does not parse a matching reply reports failure.
            int res = -1;

            try
            {
                byte[] bytes_received = SendAndReceive(request, skipLog);
                if (bytes_received != null)
                {
                    string result = System.Text.Encoding.UTF8.GetString(bytes_received);
                    string[] parts = result.Split(MSG_PARTS_DELIMITER);
                    string replyNumber = parts[0];
                    if (replyNumber != msgNumber)
                    {
                        if (!skipLog)
                        {
                            Logger.LOG("Got incorrect response " + replyNumber + " for message " + request, Logger.LogLevel.Info);
                        }
                    }
                    else if (!int.TryParse(parts[1].Split(MSG_TEXT_DELIMITER)[0], out res))
                    {
                        // The result is the part before the "*text" suffix; one that does not parse is a failure.
                        res = -1;
                    }

                    // The text is taken even when the reply number did not match, so textResult
                    // can be non-empty alongside a -1 result.
                    textResult = GetTextResult(result);
                }
                else
                {
                    string err = @"Failed to Send and Recieve message from Synetor";
                    if (!skipLog)
                    {
                        Logger.LOG(err, Logger.LogLevel.Info);
                    }
                    textResult = err;
                }
            }
            catch (Exception e)
            {
                string err = "Exception while SendAndReceive: " + e.Message;
                if (!skipLog)
                {
                    Logger.LOG(err, Logger.LogLevel.Info);
                }
                textResult = err;
                res = -1;
            }

            return res;
        }

        /// <summary>
        /// Keeps both outputs of ExternalSocketMessageHelper, for callers that need the reply text
        /// as well as the number.
        /// </summary>
        public SynetorResult ExternalSocketMessageWithTextResult(SynetorIpc.IpcMessage msg, bool skipLog, string param)
        {
            string textResult = "";
            return new SynetorResult(ExternalSocketMessageHelper(msg, skipLog, param, out textResult), textResult);
        }

        /// <summary>
        /// Same exchange as ExternalSocketMessageWithTextResult, with the reply text discarded.
        /// </summary>
        public int ExternalSocketMessage(SynetorIpc.IpcMessage msg, bool skipLog = false, string param = "")
        {
            string textResult;
            return ExternalSocketMessageHelper(msg, skipLog, param, out textResult);
        }

        /// <summary>
        /// Returns everything after the first '|' of a matching reply, or "" on a mismatch or a
        /// failure when errorOnFailure is false. A reply "30|1.2|x" splits into three parts, so the
        /// else branch removes "30|" and returns "1.2|x". With errorOnFailure true, a null reply or
        /// any caught exception is thrown to the caller after logging.
        /// </summary>
        public string ExternalSocketMessageString(SynetorIpc.IpcMessage msg, bool skipLog = false, string param = "", bool errorOnFailure = false)
        {
            string msgNumber = Convert.ToInt32(msg).ToString();
            string request = msgNumber;
            string result_str = "";
            if (param.Length > 0)
            {
                request = string.Format("{0}{1}{2}", msgNumber, MSG_PARTS_DELIMITER, param);
            }

            try
            {
                byte[] bytes_received = SendAndReceive(request, skipLog);
                if (bytes_received != null)
                {
                    string result = System.Text.Encoding.UTF8.GetString(bytes_received);
                    string[] parts = result.Split(MSG_PARTS_DELIMITER);
                    int replyNumber;
                    // TryParse leaves 0 when the number does not parse, so such a reply is
                    // compared as 0.
                    int.TryParse(parts[0], out replyNumber);
                    if (replyNumber != (int)msg)
                    {
                        if (!skipLog)
                        {
                            Logger.LOG("Got incorrect response " + replyNumber + " for message " + request, Logger.LogLevel.Error);
                        }
                    }
                    else if (parts.Length == 2)
                    {
                        result_str = parts[1];
                    }
                    else
                    {
                        // Taken when the result itself contains '|'; removing the number and one
                        // delimiter keeps the rest intact. A reply with no '|' makes this Remove
                        // throw, which the catch below handles.
                        result_str = result.Remove(0, parts[0].Length + 1);
                    }
                }
                else
                {
                    if (!skipLog)
                    {
                        Logger.LOG("got null message", Logger.LogLevel.Error);
                    }
                    if (errorOnFailure)
                    {
                        throw new Exception("Received NULL");
                    }
                }
            }
            catch (Exception e)
            {
                if (!skipLog)
                {
                    Logger.LOG("Exception at ExternalSocketMessageString: " + e.Message, Logger.LogLevel.Error);
                }
                if (errorOnFailure)
                {
                    throw e;
                }
            }

            // Strips NUL characters from both ends of the returned string.
            return result_str.Trim('\0');
        }

        /// <summary>
        /// Returns the reply bytes trimmed to their received length, or null when sending fails or
        /// no reply arrives. Receive blocks for up to the socket's receive timeout, which is 4000
        /// ms from CreateClientSock.
        /// </summary>
        private Byte[] SendAndReceive(Socket s, string str, bool skipLog)
        {

            try
            {
                // SendTo on an unbound UDP socket binds it to an ephemeral local port, and that is
                // the port the reply must come back to for the Receive below to see it.
                s.SendTo(System.Text.Encoding.UTF8.GetBytes(str), m_remoteEndPoint);
            }
            catch (SocketException e)
            {
                if (!skipLog)
                {
                    Logger.LOG("IPC send exception for '" + str + "': " + e.Message + " code: " + e.ErrorCode, Logger.LogLevel.Error); 
                }
                return null;
            }

            Byte[] bytes = new Byte[bufSize];

            try
            {
                int received = s.Receive(bytes);
                if (!skipLog)
                {
                    Logger.LOG("actually read: " + received, Logger.LogLevel.Debug);
                }
                // Without this resize, UTF-8 decoding by callers would include the unused zero
                // bytes of the 512-byte buffer.
                Array.Resize(ref bytes, received); //remove all 0
            }
            catch (SocketException e)
            {
                // A timeout and a would-block error both mean the peer sent nothing back in time.
                if (e.ErrorCode == WSAEWOULDBLOCK || e.SocketErrorCode == SocketError.TimedOut)
                {
                    if (!skipLog)
                    {
                        Logger.LOG("IPC received NOTHING", Logger.LogLevel.Error); 
                    }
                }
                else if (e.ErrorCode == WSAECONNRESET)
                {
                    if (!skipLog)
                    {
                        Logger.LOG("IPC connection was closed by the remote host, SYNETOR probably not running", Logger.LogLevel.Error); 
                    }
                }
                // Logged in addition to any specific message above, so each receive failure
                // produces a log entry with the raw code when logging is on.
                if (!skipLog)
                {
                    Logger.LOG("Got Socket exception- error code: " + e.ErrorCode, Logger.LogLevel.Error); 
                }
                return null;
            }

            return bytes;
        }

        /// <summary>
        /// Uses a new socket for each exchange and disposes it afterward, so a reply that arrives
        /// after the timeout goes to a closed socket instead of being read by the next request's
        /// socket.
        /// </summary>
        private Byte[] SendAndReceive(string str, bool skipLog = false)
        {
            using (Socket s = CreateClientSock())
            {
                return SendAndReceive(s, str, skipLog);
            }
        }

        /// <summary>
        /// Short 100 ms send timeout and 4000 ms receive timeout, so a request/reply exchange waits
        /// at most about four seconds for an answer.
        /// </summary>
        private Socket CreateClientSock()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SendTimeout = 100;
            s.ReceiveTimeout = 4000;
            return s;
        }
    }
}
