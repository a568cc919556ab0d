// The agent service's side of the UDP command channel: requests are "<message number>|<param>",
// replies "<message number>|<value>" or "<message number>|<code>*<text>", sent back to the sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static SynetorIpcLib.SynetorIpc;

namespace AgentStandIn
{
    sealed class Agent
    {
        readonly Settings settings;
        readonly string folder;
        readonly object gate = new object();

        /// <summary>Everything the agent holds; written to state.json after every change.</summary>
        public sealed class State
        {
            public bool Enabled = true;
            public bool Activated = true;
            public bool Transparent;
            public bool Degraded;
            public int LogLevel = 3;
            public bool SessionActive = true;
            public int Diagnostic = DIAGNOSTIC_DEFAULT;
            public string DiagnosticFile = "";
            public List<int> PendingReads = new List<int>();
            public int ReadCounter = 108;
            public string ConDumpFolder;
            public bool ConDumpStopped;
            public Dictionary<string, string> Applied = new Dictionary<string, string>();
            public HashSet<string> Topics = new HashSet<string>();
            public Dictionary<string, string> DnsPolicy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Events = new List<string>();
        }

        public readonly State Now = new State();

        public Agent(Settings settings, string folder)
        {
            this.settings = settings;
            this.folder = folder;
        }

        public void Log(string line)
        {
            var text = $"{DateTime.Now:HH:mm:ss.fff} {line}";
            Console.WriteLine(text);
            lock (gate)
                File.AppendAllText(Path.Combine(folder, "agent.log"), text + Environment.NewLine);
        }

        void Save() => File.WriteAllText(Path.Combine(folder, "state.json"), JsonConvert.SerializeObject(Now, Formatting.Indented));

        public async Task Serve(IPEndPoint at)
        {
            using var udp = new UdpClient(at);
            while (true)
            {
                var got = await udp.ReceiveAsync();
                var request = Encoding.UTF8.GetString(got.Buffer);
                string reply;
                lock (gate)
                {
                    reply = Answer(at.Port, request);
                    Save();
                }
                Log($"{at.Port} {got.RemoteEndPoint.Port}: {request} -> {reply}");
                var bytes = Encoding.UTF8.GetBytes(reply);
                await udp.SendAsync(bytes, bytes.Length, got.RemoteEndPoint);
            }
        }

        /// <summary>Starts or ends the user's sign-in session; gives whether it was active.</summary>
        public bool Session(bool active)
        {
            lock (gate)
            {
                var was = Now.SessionActive;
                Now.SessionActive = active;
                Save();
                return was;
            }
        }

        /// <summary>The action the agent's DNS gave a name, which the proxy asks for with GET_DNS_POLICY.</summary>
        public void Cache(string name, string action)
        {
            lock (gate)
            {
                Now.DnsPolicy[name] = action;
                Save();
            }
        }

        string Answer(int port, string request)
        {
            var cut = request.IndexOf(MSG_PARTS_DELIMITER);
            var number = cut < 0 ? request : request.Substring(0, cut);
            var param = cut < 0 ? "" : request.Substring(cut + 1);
            if (!int.TryParse(number, out var n))
                return number + "|-1*not a message";
            var msg = (IpcMessage)n;
            var value = port switch
            {
                PROXY_SYNETOR_CLIENT_PORT => ForProxy(msg, param),
                UI_UPDATER_PORT => ForUpdater(msg),
                _ => ForClient(msg, param),
            };
            return number + MSG_PARTS_DELIMITER + value;
        }

        static string Done(string text) => "0" + MSG_TEXT_DELIMITER + text;
        static string Refused(string text) => "-1" + MSG_TEXT_DELIMITER + text;

        ClientUIStatus Status => !Now.Activated ? ClientUIStatus.CLIENT_UI_NOT_ACTIVATED
            : Now.Enabled ? ClientUIStatus.CLIENT_UI_PROTECTED : ClientUIStatus.CLIENT_UI_NOT_PROTECTED_DISABLED_BY_USER;

        static readonly Dictionary<IpcMessage, int> LevelOf = new Dictionary<IpcMessage, int>
        {
            { IpcMessage.DAEMON_MSG_LOG_NO_LOG, 0 }, { IpcMessage.DAEMON_MSG_LOG_ERROR, 1 }, { IpcMessage.DAEMON_MSG_LOG_WARNING, 2 },
            { IpcMessage.DAEMON_MSG_LOG_INFO, 3 }, { IpcMessage.DAEMON_MSG_LOG_TRACE, 4 }, { IpcMessage.DAEMON_MSG_LOG_DEBUG, 5 },
            { IpcMessage.DAEMON_MSG_LOG_TESTING1, 6 },
        };

        /// <summary>Testing commands that set one value, under the name the agent keeps it by.</summary>
        static readonly Dictionary<IpcMessage, string> Setting = new Dictionary<IpcMessage, string>
        {
            { IpcMessage.DAEMON_MSG_FIRE_SIGNAL, "signal" }, { IpcMessage.DAEMON_MSG_PROXY_ON_OFF, "proxyPolicy" },
            { IpcMessage.DAEMON_MSG_SET_OVERRIDE, "proxyOverride" }, { IpcMessage.DAEMON_MSG_SET_DOTMODE, "dotMode" },
            { IpcMessage.DAEMON_MSG_SET_GTM_OVERRRIDE, "gtmOverride" }, { IpcMessage.DAEMON_MSG_FWaaS_ON_OFF, "fwaas" },
            { IpcMessage.DAEMON_MSG_WEB_PORTS, "webPorts" }, { IpcMessage.DAEMON_MSG_SYNETOR_ONLY_CHANGE, "synetorOnly" },
            { IpcMessage.DAEMON_MSG_SET_CIDRS_CONFIG, "localCidrs" }, { IpcMessage.DAEMON_MSG_ENABLE_SERVER_POLL, "serverPoll" },
            { IpcMessage.DAEMON_MSG_DISABLE_SERVER_POLL, "serverPoll" }, { IpcMessage.DAEMON_MSG_DISABLE_KILL_GENTLY, "killGently" },
            { IpcMessage.DAEMON_MSG_SIMULATE_KILL_GENTLY, "killGentlySimulated" }, { IpcMessage.DAEMON_MSG_GEN_HANG_THREAD, "hangThread" },
        };

        string ForClient(IpcMessage msg, string param)
        {
            switch (msg)
            {
                case IpcMessage.DAEMON_MSG_UI_STATUS:
                    return $"{(int)Status}|{(Now.Degraded ? 1 : 0)}|{(Now.Transparent ? 1 : 0)}";
                case IpcMessage.DAEMON_MSG_UI_IS_ENABLED:
                    return ((int)Status).ToString();
                case IpcMessage.DAEMON_MSG_UI_DISABLE_OPTIONS:
                    return settings.Text("disableOptions");
                case IpcMessage.DAEMON_MSG_UI_SET_ENABLED_ON:
                    Now.Enabled = true;
                    return "0";
                case IpcMessage.DAEMON_MSG_UI_SET_ENABLED_OFF:
                    return Disable(param);
                case IpcMessage.DAEMON_MSG_UI_VERSION:
                    return settings.Text("version");
                case IpcMessage.DAEMON_MSG_DRIVER_VERSION:
                    return settings.Text("driverVersion");
                case IpcMessage.DAEMON_MSG_UI_GET_LOG_LEVEL:
                    return Now.LogLevel.ToString();
                case IpcMessage.DAEMON_MSG_RUN_DIAGNOSTIC:
                    return RunDiagnostic();
                case IpcMessage.DAEMON_MSG_DIAGNOSTIC_STATUS:
                    return Now.Diagnostic.ToString();
                case IpcMessage.DAEMON_MSG_STOP_DIAGNOSTIC:
                    if (Now.Diagnostic == DIAGNOSTIC_RUNNING)
                        Now.Diagnostic = DIAGNOSTIC_ABORTED;
                    return "0";
                case IpcMessage.DAEMON_MSG_GET_DIAGNOSTIC_FILENAME:
                    return Now.DiagnosticFile;
                case IpcMessage.DAEMON_MSG_GET_ERROR_CODE:
                    return settings.Text("errorCode");
                case IpcMessage.DAEMON_MSG_BROWSERS_NEED_UPDATE:
                    return settings.Number("browsersNeedUpdate").ToString();
                case IpcMessage.DAEMON_MSG_SEND_CODE:
                    var ok = param == settings.Text("activationCode");
                    Now.Activated |= ok;
                    return ((int)(ok ? ClientUIStatus.CLIENT_UI_ACTIVATED_CODE_OK
                        : Regex.IsMatch(param, "^[0-9]+$") ? ClientUIStatus.CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_401 : ClientUIStatus.CLIENT_UI_NOT_ACTIVATED_CODE_FAIL_BADFORMAT)).ToString();
                case IpcMessage.DAEMON_MSG_MAIL_2_INVITATION:
                    return ((int)(Regex.IsMatch(param, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? ClientUIStatus.CLIENT_UI_NOT_ACTIVATED_MAIL_SENT : ClientUIStatus.CLIENT_UI_NOT_ACTIVATED_MAIL_FAIL_BADFORMAT)).ToString();
                case IpcMessage.DAEMON_MSG_IS_MULTIPLE_USERS_ENABLED:
                    return settings.Number("multipleUsers").ToString();
                case IpcMessage.DAEMON_MSG_GET_USER_STATUS_DATA:
                    return settings.Text("userStatusUri") + "|" + settings.Number("userStatusInterval");
                case IpcMessage.DAEMON_MSG_GET_LOGIN_URI:
                    return settings.Text("loginUri");
                case IpcMessage.DAEMON_MSG_GET_LOGOUT_URI:
                    return settings.Text("logoutUri");
                case IpcMessage.DAEMON_MSG_SEND_USER_STATUS_RESPONSE:
                case IpcMessage.DAEMON_MSG_SEND_USER_LOGOUT_RESPONSE:
                    return Record(msg, param);
                case IpcMessage.DAEMON_MSG_RESTART_IPC:
                    Now.Events.Add("RESTART_IPC");
                    return "0";
                case IpcMessage.DAEMON_MSG_ENABLE_TOPIC:
                    Now.Topics.Add(param);
                    return Done("topic " + param + " enabled");
                case IpcMessage.DAEMON_MSG_DISABLE_TOPIC:
                    return Now.Topics.Remove(param) ? Done("topic " + param + " disabled") : Refused("topic " + param + " was not enabled");
                case IpcMessage.DAEMON_MSG_TRANSPARENT_MODE_ON_OFF:
                    Now.Transparent = param == "1";
                    Now.Applied["transparentCapture"] = param;
                    return Done("transparent capture " + param);
                case IpcMessage.DAEMON_MSG_SEND_MULTI_USER_EVENT:
                    Session(param == "0");
                    return Done(param == "0" ? "login event" : "logout event");
                case IpcMessage.DAEMON_MSG_READ_CONFIG_FILE:
                    Queue(READ_CONFIG);
                    return Done("config reload queued");
                case IpcMessage.DAEMON_MSG_READ_POLICY_AND_AUTH_FILE:
                    Queue(READ_TOKEN);
                    Queue(READ_POLICY);
                    return Done("token and policy reload queued");
                case IpcMessage.DAEMON_MSG_DEACTIVATE_CLIENT:
                    Now.Activated = false;
                    return Done("client deactivated");
                case IpcMessage.DAEMON_MSG_CONDUMP_START:
                    Now.ConDumpFolder = param;
                    Now.ConDumpStopped = false;
                    return Done("connection dump to " + param);
                case IpcMessage.DAEMON_MSG_CONDUMP_STOP_AND_SEND_PCAPS_FILE_NAMES:
                case IpcMessage.DAEMON_MSG_CONDUMP_CANCEL:
                    if (Now.ConDumpFolder == null || Now.ConDumpStopped)
                        return Refused("no connection dump running");
                    Now.ConDumpStopped = true;
                    return Done(msg == IpcMessage.DAEMON_MSG_CONDUMP_CANCEL ? "connection dump cancelled" : "connection dump stopped: " + Now.ConDumpFolder);
            }
            if (LevelOf.TryGetValue(msg, out var level))
            {
                Now.LogLevel = level;
                return ((int)IpcMessage.DAEMON_MSG_RES_LOG_LEVEL_SET).ToString();
            }
            if (Setting.TryGetValue(msg, out var name))
            {
                var value = msg == IpcMessage.DAEMON_MSG_ENABLE_SERVER_POLL ? "1" : msg == IpcMessage.DAEMON_MSG_DISABLE_SERVER_POLL ? "0" : param == "" ? "on" : param;
                Now.Applied[name] = value;
                return Done(name + " = " + value);
            }
            return Refused("unsupported message " + msg);
        }

        void Queue(int read)
        {
            if (!Now.PendingReads.Contains(read))
                Now.PendingReads.Add(read);
        }

        /// <summary>"time,code": refused unless the disable options allow a user's permanent disable without a code.</summary>
        string Disable(string param)
        {
            var options = settings.Text("disableOptions").Split(';');
            var time = param.Split(',')[0];
            if (options.Length != 3 || options[0] != "1")
                return Refused("disable not allowed");
            if (options[1] == "1" && !param.Contains(',' + settings.Text("activationCode")))
                return Refused("entitlement code required");
            if (time == "0" && options[2] != "1")
                return Refused("disable forever not allowed");
            Now.Enabled = false;
            return "0";
        }

        /// <summary>SynetorExCmd's "&lt;http code&gt;*&lt;body&gt;".</summary>
        string Record(IpcMessage msg, string param)
        {
            var code = param.Split(MSG_TEXT_DELIMITER)[0];
            Now.Events.Add($"{msg} {param}");
            return code == "200" ? Done("recorded " + code) : "1" + MSG_TEXT_DELIMITER + "request answered " + code;
        }

        string RunDiagnostic()
        {
            if (Now.Diagnostic == DIAGNOSTIC_RUNNING)
                return "-3";
            Now.Diagnostic = DIAGNOSTIC_RUNNING;
            var zip = Path.Combine(Path.GetTempPath(), $"synetor-diagnostic-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
            Task.Run(async () =>
            {
                await Task.Delay(600);
                lock (gate)
                {
                    if (Now.Diagnostic != DIAGNOSTIC_RUNNING)
                        return;
                    using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    {
                        foreach (var name in new[] { "state.json", "agent.log" })
                            if (File.Exists(Path.Combine(folder, name)))
                                archive.CreateEntryFromFile(Path.Combine(folder, name), name);
                    }
                    Now.DiagnosticFile = zip;
                    Now.Diagnostic = DIAGNOSTIC_ENDED;
                    Save();
                }
            });
            return "0";
        }

        string ForProxy(IpcMessage msg, string param)
        {
            switch (msg)
            {
                case IpcMessage.DAEMON_MSG_STATUS:
                    return Now.Enabled ? "0" : "1";
                case IpcMessage.DAEMON_MSG_UI_GET_LOG_LEVEL:
                    return Now.LogLevel.ToString();
                case IpcMessage.DAEMON_MSG_UI_VERSION:
                    return settings.Text("version");
                case IpcMessage.DAEMON_MSG_GET_READ:
                    return Now.PendingReads.Count > 0 ? Now.PendingReads[0].ToString() : (++Now.ReadCounter).ToString();
                case IpcMessage.DAEMON_MSG_CONFIG_DONE:
                    Now.PendingReads.Remove(READ_CONFIG);
                    return "0";
                case IpcMessage.DAEMON_MSG_TOKEN_DONE:
                    Now.PendingReads.Remove(READ_TOKEN);
                    return "0";
                case IpcMessage.DAEMON_MSG_POLICY_DONE:
                    Now.PendingReads.Remove(READ_POLICY);
                    return "0";
                case IpcMessage.DAEMON_MSG_GET_DNS_POLICY:
                    return Now.DnsPolicy.TryGetValue(param.TrimEnd('.'), out var action) ? action : "-1";
                case IpcMessage.DAEMON_MSG_CONDUMP_GET_PROXY_PCAP_PATH:
                    return Now.ConDumpFolder == null ? "-1" : Now.ConDumpStopped ? "0" : "1" + MSG_TEXT_DELIMITER + Now.ConDumpFolder;
                case IpcMessage.DAEMON_MSG_GET_EXTERNAL_PROXY:
                    return settings.Flag("useExternalProxy") ? $"1{MSG_TEXT_DELIMITER}{settings.Address}:{settings.ExternalProxyPort}" : "0";
                case IpcMessage.DAEMON_MSG_INITIALIZING:
                case IpcMessage.DAEMON_MSG_DISABLE_HTTP_PROXY:
                case IpcMessage.DAEMON_MSG_REDIRECT_CONTEXT_FAIL:
                case IpcMessage.DAEMON_MSG_CONDUMP_STOP_DONE:
                case IpcMessage.DAEMON_MSG_RESTART_IPC:
                    Now.Events.Add(msg + (param == "" ? "" : " " + param));
                    return "0";
            }
            return Refused("unsupported message " + msg);
        }

        string ForUpdater(IpcMessage msg)
        {
            if (msg < IpcMessage.DAEMON_UPD_NEW_VER || msg > IpcMessage.DAEMON_MSG_RESTART_IPC)
                return Refused("not an updater message " + msg);
            Now.Applied["update"] = msg.ToString();
            return msg.ToString();
        }
    }
}
