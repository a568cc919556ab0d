/*
 * Wraps two SynetorIpc channels into typed calls: one on the port given to the constructor for
 * service queries, and one on SynetorIpc.UI_UPDATER_PORT for updater messages. A shared
 * m_Operational flag gates nearly every call, so that after RestartIpc closes both channels,
 * requests return fixed fallbacks (-1, "", or a default status) instead of using the sockets.
 * ReConnect restarts both channels and raises the flag again. Most methods send one IpcMessage and
 * return the reply unchanged, while GetStatus, getDisableOptions and GetUserStatusData split or
 * match the string reply into separate values.
 */
using LoggerLib;
using System;
using System.Text.RegularExpressions;

namespace SynetorIpcLib
{
    public class ServiceCommunication
    {
        #region Members

        /// <summary>
        /// Channel for service requests, opened on the port passed to the constructor.
        /// </summary>
        SynetorIpc m_SynetorIpc;
        /// <summary>
        /// Channel for update-related messages, always on SynetorIpc.UI_UPDATER_PORT.
        /// </summary>
        SynetorIpc m_SynetorIpcUpdater;
        /// <summary>
        /// Gate checked by the request methods; set false only by RestartIpc and set true by the
        /// constructor and ReConnect.
        /// </summary>
        bool m_Operational;
        /// <summary>
        /// Copy of the constructor's port, sent as the text payload of the diagnostic messages.
        /// </summary>
        int m_DiagPort;

        #endregion Members

        #region Constructor
        public ServiceCommunication(int ipcPort)
        {
            m_SynetorIpc = new SynetorIpc(ipcPort, true);
            m_SynetorIpcUpdater = new SynetorIpc(SynetorIpc.UI_UPDATER_PORT, true);
            m_Operational = true;
            m_DiagPort = ipcPort;
        }
        #endregion Constructor

        #region Methods
        /// <summary>
        /// Restarts both channels before setting the flag, so calls made after this returns use the
        /// restarted sockets.
        /// </summary>
        public void ReConnect()
        {
            m_SynetorIpc.Restart();
            m_SynetorIpcUpdater.Restart();
            m_Operational = true;
        }

        // Get IPC OFF/ON
        public bool IsOperational()
        {
            return m_Operational;
        }

        /// <summary>
        /// Sends the restart request on each channel while it is still open, then closes both and
        /// clears the flag; closing first would leave nothing to send the request through. Until
        /// ReConnect runs, the gated methods return their fallbacks.
        /// </summary>
        public void RestartIpc()
        {
            Logger.LOG("RestartIpc", Logger.LogLevel.Info);
            m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_RESTART_IPC, false, "");
            m_SynetorIpcUpdater.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_RESTART_IPC, false, "");

            m_SynetorIpc.Close();
            m_SynetorIpcUpdater.Close();
            m_Operational = false;
        }

        // Service Communication
        public SynetorIpc.ClientUIStatus GetEnabled()
        {
            // Returned as-is when the channel is flagged down; otherwise the integer reply is cast
            // straight to ClientUIStatus with no range check.
            SynetorIpc.ClientUIStatus result = SynetorIpc.ClientUIStatus.CLIENT_UI_NOT_PROTECTED_NO_SERVICE;
            if (m_Operational)
            {
                result = (SynetorIpc.ClientUIStatus)m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_UI_IS_ENABLED, false, "");
            }
            return result;
        }

        // Get Status and Parse
        public SynetorIpc.ClientUIStatus GetStatus(out string[] extraData)
        {
            // Callers always receive a non-null array: it holds one empty string unless a reply
            // with extra fields replaces it.
            extraData = new string[1];
            extraData[0] = "";
            SynetorIpc.ClientUIStatus status = SynetorIpc.ClientUIStatus.CLIENT_UI_MSG_UNDEFINED;

            if (m_Operational)
            {
                // Splits on both '|' and '\0', so a reply such as "S|x|y" gives ["S","x","y"]; a
                // trailing terminator gives an extra empty element, e.g. "S|x\0" gives
                // ["S","x",""].
                string[] parts = m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_UI_STATUS, false, "").Split(new Char[] { '|', '\0' });
                string statusStr = parts[0];
                try
                {
                    // Enum.Parse accepts either a member name or its numeric text. On failure, the
                    // undefined status and the one-empty-string extraData are returned.
                    status = (SynetorIpc.ClientUIStatus)Enum.Parse(typeof(SynetorIpc.ClientUIStatus), statusStr);
                }
                catch (Exception ex)
                {
                    Logger.LOG(string.Format("ParseMsg - exception at parsing status: {0} error msg: {1}", statusStr, ex.Message), Logger.LogLevel.Error);
                    return status;
                }
                // Everything after the first field becomes extraData, e.g. ["S","x","y"] gives
                // ["x","y"]. A reply with one field keeps its parsed status but logs an error and
                // leaves extraData as [""].
                if (parts.Length >= 2)
                {
                    extraData = new string[parts.Length - 1];
                    Array.Copy(parts, 1, extraData, 0, parts.Length - 1);
                }
                else
                {
                    Logger.LOG(string.Format("GetStatus - received invalid parts length:{0}", parts.Length), Logger.LogLevel.Error);
                }
            }
            else
            {
                Logger.LOG("GetStatus - not operational", Logger.LogLevel.Error);
            }
            return status;
        }

        /// <summary>
        /// enable/disable client agent.
        /// </summary>
        /// <param name="status"> true = disable, false = enable </param>
        /// <param name="disableTime">applied only when disable</param>
        /// <param name="code">sent together with disableTime when disable</param>
        /// <returns>return codes:
        ///非0：异常
        ///0:关闭成功
        ///1:开启成功
        ///2:客户端未保护
        ///3:关闭失败，没权限，只能通过二次验证关闭
        ///4:关闭失败，授权码错误
        ///5:D3B未启动
        ///6:该设备未安装客户端
        ///7:{errorCode} 消息错误
        ///8:{errorCode} 超时
        ///9:D3B版本过低
        ///10:{errorCode} 该设备已经禁用
        ///else unknown issue
        /// </returns>
        public int SetEnableOnOff(bool status, UInt32 disableTime, string code = "")
        {
            // Stays -1 when the channel is down, which the documented return codes do not list.
            int result = -1;
            if (m_Operational)
            {
                string strDisableTime = "";
                SynetorIpc.IpcMessage ipcMessage = SynetorIpc.IpcMessage.DAEMON_MSG_UI_SET_ENABLED_ON;
                // For true, the payload is "disableTime,code", e.g. 3600 and "ab" give "3600,ab";
                // for false, the ON message goes out with an empty payload and disableTime and
                // code are ignored.
                if (status)
                {
                    strDisableTime = string.Format("{0},{1}", disableTime, code);
                    ipcMessage = SynetorIpc.IpcMessage.DAEMON_MSG_UI_SET_ENABLED_OFF;
                }
                result = m_SynetorIpc.ExternalSocketMessage(ipcMessage, false, strDisableTime);
            }
            return result;
        }

        public string GetVersion()
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_UI_VERSION, false, "");
        }

        public string GetDriverVersion()
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_DRIVER_VERSION, false, "");
        }

        /// <summary>
        /// Returns 0 and fills the three flags from a reply of exactly three single digits
        /// separated by semicolons; returns -1 when the channel is down or parsing fails, with the
        /// flags left false.
        /// </summary>
        public int getDisableOptions(out bool allowed, out bool forceEntitlement, out bool allowForever)
        {
            int result = 0;
            allowed = false;
            forceEntitlement = false;
            allowForever = false;

            if (!m_Operational)
            {
                return -1;
            }
            try
            {
                string response = m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_UI_DISABLE_OPTIONS, false, "");
                // Anchored pattern: "1;0;1" sets allowed and allowForever true and
                // forceEntitlement false. A flag is true only when its digit is 1, so "2;0;0"
                // makes allowed false.
                Regex regEx = new Regex("^(\\d);(\\d);(\\d)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                Match optionsMatch = regEx.Match(response);
                if (optionsMatch.Groups.Count == 4)
                {
                    allowed = int.Parse(optionsMatch.Groups[1].Value) == 1;
                    forceEntitlement = int.Parse(optionsMatch.Groups[2].Value) == 1;
                    allowForever = int.Parse(optionsMatch.Groups[3].Value) == 1;
                }
                else
                {
                    result = -1;
                }
            }
            catch (Exception e)
            {
                Logger.LOG(string.Format("Got exception when parsing disable options {0}", e), Logger.LogLevel.Error);
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Returns -1 if the options could not be read, otherwise 1 or 0 from the allowed flag.
        /// </summary>
        public int IsAllowToDisable()
        {
            bool allowed, forceEntitlement, allowForever;
            int result = getDisableOptions(out allowed, out forceEntitlement, out allowForever);
            if (result != 0)
            {
                return result;
            }
            return Convert.ToInt32(allowed);
        }

        /// <summary>
        /// Same pattern as IsAllowToDisable but reports the forceEntitlement flag.
        /// </summary>
        public int IsForceEntitlement()
        {
            bool allowed, forceEntitlement, allowForever;
            int result = getDisableOptions(out allowed, out forceEntitlement, out allowForever);
            if (result != 0)
            {
                return result;
            }
            return Convert.ToInt32(forceEntitlement);
        }

        public int GetLogLevel()
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_UI_GET_LOG_LEVEL, false, "");
        }

        /// <summary>
        /// The caller chooses the IpcMessage itself, so the level is carried by which message is
        /// sent rather than by a payload.
        /// </summary>
        public int SetLogLevel(SynetorIpc.IpcMessage level)
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(level, false, "");
        }

        /// <summary>
        /// Goes to the updater channel; the string reply is discarded.
        /// </summary>
        public void SendSignStatus(bool res)
        {
            if (m_Operational)
            {
                SynetorIpc.IpcMessage message = res ? SynetorIpc.IpcMessage.DAEMON_UPD_NEWVER_SIGN_OK : SynetorIpc.IpcMessage.DAEMON_UPD_NEWVER_SIGN_FAIL;
                m_SynetorIpcUpdater.ExternalSocketMessageString(message, false, "");
            }
        }

        public void UpdateNow()
        {
            if (m_Operational)
            {
                m_SynetorIpcUpdater.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_UPD_UI_OK, false, "");
            }
        }

        /// <summary>
        /// Builds the message code by adding value to 64, e.g. value 2 sends message 66. The cast
        /// does not check that the result is a defined IpcMessage.
        /// </summary>
        public void PostponeUpdate(int value)
        {
            if (m_Operational)
            {
                m_SynetorIpcUpdater.ExternalSocketMessageString((SynetorIpc.IpcMessage)(64 + value), false, "");
            }
        }

        /// <summary>
        /// Pass-through for any updater message, returning the raw string reply or "" when the
        /// channel is down.
        /// </summary>
        public string UpdaterComm(SynetorIpc.IpcMessage msg)
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpcUpdater.ExternalSocketMessageString(msg, false, "");
        }

        /// <summary>
        /// Each diagnostic call sends the stored port as text, e.g. port 5000 sends "5000", so the
        /// service receives this client's port.
        /// </summary>
        public int RunDiagnostic()
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_RUN_DIAGNOSTIC, false, m_DiagPort.ToString());
        }

        public int StopDiagnostic()
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_STOP_DIAGNOSTIC, false, m_DiagPort.ToString());
        }

        public int GetDiagnostic()
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_DIAGNOSTIC_STATUS, false, m_DiagPort.ToString());
        }

        public string GetDiagnosticFileName()
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_GET_DIAGNOSTIC_FILENAME, false, m_DiagPort.ToString());
        }

        public string GetErrorCode()
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_GET_ERROR_CODE, false, "");
        }

        public int GetBrowserUpdate()
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_BROWSERS_NEED_UPDATE, false, "");
        }

        /// <summary>
        /// The code string is sent unchanged as the payload; the integer reply comes back without
        /// interpretation.
        /// </summary>
        public int SendCode(string code)
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_SEND_CODE, false, code);
        }

        public int SendInvitation(string email) // Invitation card
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_MAIL_2_INVITATION, false, email);
        }

        public int IsMultiUserEnabled()
        {
            if (!m_Operational)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(SynetorIpc.IpcMessage.DAEMON_MSG_IS_MULTIPLE_USERS_ENABLED, false, "");
        }

        /// <summary>
        /// Returns 0 and writes both ref parameters only on success; on -1 the caller's values stay
        /// as they were.
        /// </summary>
        public int GetUserStatusData(ref string UserStatusUri, ref int PollInterval)
        {
            int result = -1;
            if (m_Operational)
            {
                string[] userStatusData = m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_GET_USER_STATUS_DATA, false, "").Split(new Char[] { '|', '\0' });
                int pollInterval;
                // Needs exactly two fields and a numeric second one: "uri|30" sets the URI to
                // "uri" and the interval to 30. "uri|30\0" splits into three fields and fails.
                if (userStatusData.Length == 2 && Int32.TryParse(userStatusData[1], out pollInterval))
                {
                    PollInterval = pollInterval;
                    UserStatusUri = userStatusData[0];
                    result = 0;
                }
            }
            return result;
        }

        public string GetLoginUri()
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_GET_LOGIN_URI, false, "");
        }

        public string GetLogoutUri()
        {
            if (!m_Operational)
            {
                return "";
            }
            return m_SynetorIpc.ExternalSocketMessageString(SynetorIpc.IpcMessage.DAEMON_MSG_GET_LOGOUT_URI, false, "");
        }

        #endregion Methods
    }
}
