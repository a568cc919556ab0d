/*
 * Runs a local HTTP/HTTPS proxy on Titanium.Web.Proxy and steers each connection by a per-domain
 * policy tag (ETPI, ETPI-E, ETPB, ETPA, ETPA-E). The constructor builds the ProxyServer and the
 * upstream-selection callback. StartProxy reads config.json, registers the request, response and
 * certificate handlers, has ResetEndPoint build the listening endpoints and starts a 2-second
 * timer. Each request, CONNECT or TLS handshake gets a generated request id and a tag from
 * getDomainAction, which asks the service over IPC and otherwise queries DNS for a TXT record. The
 * tag is stored in UserData and later decides blocking, the upstream proxy choice and the
 * access-log route column. timer_Tick polls the service for status, log level, capture dumps, the
 * external proxy and file reload requests, and every 30 s writes failed URLs from both request
 * maps to files; one SemaphoreSlim serializes log writes, log-level changes and access-log state.
 */
using DnsClient;
using DnsClient.Protocol;
using LoggerLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Exceptions;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.Network;
using static SynetorIpcLib.SynetorIpc;
using static LoggerLib.Logger;

namespace ProxyCtrl
{
    public class ProxyController
    {
        /// <summary>
        /// Created once in the constructor and shared by every handler; a proxyPort of 0 on it
        /// means nothing is listening and drives the retry path in timer_Tick.
        /// </summary>
        readonly ProxyServer proxyServer;
        /// <summary>
        /// Created in StartProxy with a period of timerSeconds and disposed in Stop.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Counts timer ticks; it is reset to 0 each time it reaches flushEveryTicks, which
        /// triggers a flush.
        /// </summary>
        private int flushTickCounter;
        /// <summary>
        /// With flushEveryTicks this gives the flush period: 2 s × 15 ticks = 30 s between
        /// failed-URL flushes.
        /// </summary>
        private static int timerSeconds = 2;
        private static int flushEveryTicks = 15;
        /// <summary>
        /// Static, so every instance shares it; IsTestingOnly decides whether testing.json is read
        /// and whether certificate checks can be skipped.
        /// </summary>
        static ConfigLib.TestingConfig testConfig = new ConfigLib.TestingConfig("testing.json", "user.json");
        /// <summary>
        /// IPC client to the service. Status polls, DNS policy lookups, capture-dump and
        /// external-proxy queries all go through it.
        /// </summary>
        private SynetorIpcLib.SynetorIpc m_SynetorIpc;
        /// <summary>
        /// Last log level applied from the service; timer_Tick reloads it from the logger before
        /// comparing.
        /// </summary>
        private LoggerLib.Logger.LogLevel m_logLevel = Logger.LogLevel.Info;
        /// <summary>
        /// Consecutive negative status replies. Once it passes MAX_TIME_NO_ANSWER the IPC is
        /// restarted, and it only drops back to 0 on a non-negative reply.
        /// </summary>
        private int m_NotRunningCounter;
        /// <summary>
        /// When false, GetStatus returns -1 and GetVersion returns a fixed version without touching
        /// the IPC; timer_Tick restarts the IPC and sets it back to true.
        /// </summary>
        private bool m_IpcConnected;
        /// <summary>
        /// Set only by DisableIpc. When it is set, timer_Tick does only the periodic flush and
        /// returns before any IPC call.
        /// </summary>
        private bool m_IpcDisabled;
        /// <summary>
        /// Loaded from testing.json. When true, GetCustomUpStreamProxyFunc sends every request to
        /// proxyHost:443 and getDomainAction returns null without any lookup.
        /// </summary>
        public bool m_SendAll2Nevada;
        /// <summary>
        /// Loaded from register.json and used as the first part of every generated request id;
        /// empty until that file has been read.
        /// </summary>
        private string m_device_id = "";
        /// <summary>
        /// One permit, not reentrant: code holding it must not call writeToLog or setLogLevel, or
        /// it waits on itself.
        /// </summary>
        private readonly SemaphoreSlim @lock = new SemaphoreSlim(1);
        private bool m_SkipCertValidation = false;
        /// <summary>
        /// Shared limit for two counters: consecutive failed status polls and stale
        /// DAEMON_MSG_GET_READ replies.
        /// </summary>
        private const int MAX_TIME_NO_ANSWER = 10;
        /// <summary>
        /// Only changed through Interlocked.Increment in generateRequestId.
        /// </summary>
        private int m_RequestId = 0;
        /// <summary>
        /// Written by the timer thread and read by request handlers on other threads;
        /// getDomainAction does IPC or DNS lookups only while it is true.
        /// </summary>
        private volatile bool m_CheckDnsRecord = false;
        /// <summary>
        /// The order matters in GetPolicyFromDnsRequest: "ETPI-E" contains "ETPI" and "ETPA-E"
        /// contains "ETPA", so the suffixed tags must be tested first.
        /// </summary>
        private enum SynetorTxtRecord { ETPI_E, ETPI, ETPB, ETPA_E, ETPA };

        /// <summary>
        /// Tracks plain-HTTP requests by client connection id. onResponse removes entries for
        /// successful responses, and flushFailedUrls scans what is left.
        /// </summary>
        RequestMap httpRequestMap = null;
        /// <summary>
        /// Set by OpenUrlFile and read by CloseUrlFile, so one flush must open the file before it
        /// closes it.
        /// </summary>
        private string m_UrlFileName;
        /// <summary>
        /// Defaults until ReadConfigFile replaces both addresses; ResetEndPoint parses them, so
        /// they must stay valid IP literals.
        /// </summary>
        private string m_proxyIpV4 = "127.0.0.1";
        private string m_proxyIpV6 = "::1";
        /// <summary>
        /// Loaded from ex_proxyDirect. When true, only internal domains may be sent to proxyHost by
        /// the ETPI branch of the upstream callback.
        /// </summary>
        private bool m_ProxyDirect;
        /// <summary>
        /// When true, onBeforeSslAuthenticate leaves ClientUserData unset for non-HTTP traffic.
        /// </summary>
        private bool m_ForceBypassNonHttpTraffic = false;
        /// <summary>
        /// Highest counter value seen in a DAEMON_MSG_GET_READ reply; a later reply must exceed it
        /// to reset m_StopSend.
        /// </summary>
        private long m_CounterFromClient = 108;
        /// <summary>
        /// Every JSON file this class reads (config, testing, authorize, register, policy,
        /// recovery) is resolved relative to this folder.
        /// </summary>
        private readonly string m_ConfigDataDirName = "/Library/Application Support/Jalrito Platform Agent/Lorvetec SYNETOR Client/data/";
        /// <summary>
        /// Failed-URL files are written in the tmp folder and then moved to m_UrlPath once
        /// complete.
        /// </summary>
        private string m_UrlPathTmp;
        private string m_UrlPath;
        private bool m_AccessLogEnabled = false;
        private LoggerLib.Writer m_AccessLogWriter;
        /// <summary>
        /// Static DNS settings for GetPolicyFromDnsRequest. StartProxy and ResetEndPoint rebuild
        /// them whenever the endpoint mode picks a different resolver.
        /// </summary>
        static DnsClient.LookupClientOptions QueryOptions = null;
        static DnsClient.LookupClient QueryClient = null;
        /// <summary>
        /// Current transparent-capture mode; a change detected in ReadConfigFile requests an
        /// endpoint reset.
        /// </summary>
        private bool m_TransparentCapture = false;
        /// <summary>
        /// -1 means the config decides; 0 forces transparent capture off and any other value forces
        /// it on. Set only from testing.json.
        /// </summary>
        private int m_TransparentCaptureOverride = -1;
        /// <summary>
        /// Compared with accessLogSchemaVersion from recovery.json when the access-log writer is
        /// created.
        /// </summary>
        private const int ACCESS_LOG_SCHEMA_VERSION = 1;
        const string STUB_DNS_ADDRESS = "100.64.0.100";
        /// <summary>
        /// Set by timer_Tick from the service reply. When it is non-null, ResetEndPoint builds
        /// ExternalProxyEndPoints and the upstream callback routes untagged and ETPA-tagged
        /// sessions through it.
        /// </summary>
        private ExternalProxy m_externalHttpProxy = null;
        /// <summary>
        /// Resolver for policy lookups in the external-proxy and transparent modes;
        /// ex_StubDnsAddressForPolicy replaces the default when it is present.
        /// </summary>
        private string m_StubDnsResolver = STUB_DNS_ADDRESS;
        /// <summary>
        /// Counts consecutive stale DAEMON_MSG_GET_READ replies; at MAX_TIME_NO_ANSWER, timer_Tick
        /// stops polling for reloads.
        /// </summary>
        private int m_StopSend = 0;
        /// <summary>
        /// Only an exact tag string maps to a value. Anything else, including an empty IPC reply,
        /// gives null, which getDomainAction treats as no cached answer.
        /// </summary>
        private SynetorTxtRecord? SynetorTxtRecordFromString(string str)
        {
            return str switch
            {
                "ETPI-E" => SynetorTxtRecord.ETPI_E,
                "ETPI" => SynetorTxtRecord.ETPI,
                "ETPB" => SynetorTxtRecord.ETPB,
                "ETPA-E" => SynetorTxtRecord.ETPA_E,
                "ETPA" => SynetorTxtRecord.ETPA,
                _ => null,
            };
        }
        /// <summary>
        /// The inverse of SynetorTxtRecordFromString. Null becomes "N/A" for the logs. The session tags
        /// compared with StartsWith use these strings.
        /// </summary>
        private string SynetorTxtRecordToString(SynetorTxtRecord? record)
        {
            if (record == null)
            {
                return "N/A";
            }
            if (record == SynetorTxtRecord.ETPI_E)
            {
                return "ETPI-E";
            }
            else if (record == SynetorTxtRecord.ETPI)
            {
                return "ETPI";
            }
            else if (record == SynetorTxtRecord.ETPB)
            {
                return "ETPB";
            }
            else if (record == SynetorTxtRecord.ETPA_E)
            {
                return "ETPA-E";
            }
            else if (record == SynetorTxtRecord.ETPA)
            {
                return "ETPA";
            }
            // Reached only by a value outside the five enum members, because null and all five are
            // handled above.
            throw new Exception("UNHANDLED SynetorTxtRecord BAD BAD PROGRAMMER");
        }
        public string GetProxyIpV4()
        {
            return m_proxyIpV4;
        }
        /// <summary>
        /// Meant for running without the service: after this, GetStatus returns -1 and timer_Tick
        /// only flushes failed URLs, never restarting the IPC.
        /// </summary>
        public void DisableIpc()
        {
            m_IpcDisabled = true;
            m_IpcConnected = false;
            m_logLevel = LoggerLib.Logger.LogLevel.Debug;
        }
        /// <summary>
        /// Sets up IPC, the HTTP request map, the failed-URL folders and the ProxyServer with its
        /// exception and upstream callbacks; listening starts later in StartProxy.
        /// </summary>
        public ProxyController()
        {
            try
            {
                // A failure here is only logged, and m_IpcConnected is still set to true below.
                m_SynetorIpc = new SynetorIpcLib.SynetorIpc(PROXY_SYNETOR_CLIENT_PORT, isClient: true);
            }
            catch (Exception e)
            {
                Logger.LOG("Exception: " + e.Message);
            }
            m_IpcConnected = true;
            // The map reports through logHTTPMap, so its messages go through the same locked
            // logger as everything else.
            httpRequestMap = new RequestMap(logHTTPMap);
            // Empties both failed-URL folders at startup, so files left from an earlier run are
            // removed before the first flush.
            initUrlFolder();

            // Create your proxy server object and possibly subscribe
            // to the ExceptionFunc or WebSocket handlers
            proxyServer = new ProxyServer(true, false, false);
            try
            {
                // If this assignment throws, the exception is only logged and construction goes
                // on.
                proxyServer.CertificateManager.CertificateEngine = CertificateEngine.DefaultWindows;
            }
            catch (Exception e)
            {
                Logger.LOG("Exception: " + e.Message);
            }
            // Every exception from the proxy library is logged at Error level with its inner
            // message. A RedirectContextException is also reported to the service as
            // DAEMON_MSG_REDIRECT_CONTEXT_FAIL.
            proxyServer.ExceptionFunc = async exception =>
            {
                await writeToLog(Logger.LogLevel.Error, $"{exception.GetType().Name}: {exception.Message} {exception.InnerException?.Message}");
                if (exception is RedirectContextException)
                {
                    m_SynetorIpc.ExternalSocketMessageString(IpcMessage.DAEMON_MSG_REDIRECT_CONTEXT_FAIL, false, "", false);
                }
            };
            // Chooses the upstream for each session in this order: everything to proxyHost:443 in
            // send-all mode; proxyHost:443 for ETPI or ETPI-E sessions when direct mode is off or
            // the domain is internal; the external HTTP proxy for untagged or ETPA or ETPA-E
            // sessions; otherwise null, which means a direct connection. Example: with
            // m_ProxyDirect true, an external domain tagged ETPI and no external proxy gets null.
            proxyServer.GetCustomUpStreamProxyFunc = async (session) =>
            {
                var domain = session.HttpClient.Request.RequestUri.Host;
                // This connection id is marked as tunneled in proxyServer's map when the ETPI
                // branch is taken.
                int requestId = session.getClientConnectionInternalRequestId();

                if (m_SendAll2Nevada)
                {
                    //send everything to Nevada
                    return await Task.FromResult(
                        new ExternalProxy
                        {
                            HostName = proxyServer.proxyHost,
                            Port = 443
                        }
                    );
                }

                // UserData holds the tag string set by onRequest or onBeforeTunnelConnectRequest.
                // StartsWith("ETPI") matches both ETPI and ETPI-E.
                if (!m_ProxyDirect || proxyServer.IsInternalDomain(domain))
                {
                    if (session.UserData != null && session.UserData.ToString().StartsWith("ETPI"))
                    {
                        proxyServer.setIdInTunnel(requestId);
                        return await Task.FromResult(
                            new ExternalProxy
                            {
                                HostName = proxyServer.proxyHost,
                                Port = 443
                            }
                        );
                    }
                }
                if (m_externalHttpProxy != null)
                {
                    // ETPB sessions, and ETPI sessions that skipped the branch above, never match
                    // here and fall through to null.
                    if (session.UserData == null || session.UserData.ToString().StartsWith("ETPA"))
                    {
                        return await Task.FromResult(m_externalHttpProxy);
                    }
                }
                return await Task.FromResult<ExternalProxy>(null);
            };
            proxyServer.ForwardToUpstreamGateway = true;
        }
        /// <summary>
        /// Lets the synchronous RequestMap callback log through the awaited writeToLog; because it
        /// is async void, the map does not wait for the write.
        /// </summary>
        private async void logHTTPMap(string str)
        {
            await writeToLog(LoggerLib.Logger.LogLevel.Debug, str);
        }
        /// <summary>
        /// Runs once a listening port is known, from StartProxy or timer_Tick, in this order: build
        /// endpoints, then load the token, device id and policy. Because it is async void, callers
        /// go on without waiting for it.
        /// </summary>
        private async void ContinueInit()
        {
            ResetEndPoint();
            ReadAuthFile();
            ReadRegisterFile();
            await ReadPolicyFile();
        }

        /// <summary>
        /// Reads config.json, which sets proxyPort and the local addresses, then registers handlers
        /// and builds endpoints only if the port is non-zero. The timer starts either way, so a
        /// missing port is retried from timer_Tick. The external parameter is not read.
        /// </summary>
        public async void StartProxy(bool external = false)
        {
            Logger.LOG("StartProxy");
            try
            {

                // Asks the service over IPC; while IPC is marked disconnected a fixed version
                // string is used instead.
                proxyServer.ProxyVersion = GetVersion();
                proxyServer.initHttpsRequestMap();
                proxyServer.ConnectTimeOutSeconds = 3;

                // Item2 means an endpoint reset is needed. With fromIpc false it can only become
                // true through a change of transparent-capture mode.
                var readConfig = await ReadConfigFile();
                if (readConfig.Item2)
                {
                    ResetEndPoint();
                }

                // The default policy resolver is port 53 on the proxy's own IPv4 address;
                // ResetEndPoint replaces it according to the endpoint mode.
                IPEndPoint ipAndPort = new IPEndPoint(IPAddress.Parse(m_proxyIpV4), 53);
                QueryOptions = new LookupClientOptions(new[] { ipAndPort });
                QueryOptions.Timeout = TimeSpan.FromSeconds(7);
                QueryOptions.Retries = 3;

                //Set this to false else 5 secs wait for reply
                proxyServer.EnableConnectionPool = false;
                // Passed straight to the library's setting; this class does not read it.
                proxyServer.ThreadPoolWorkerThread = 100;

                // Handlers are attached once here and removed in Stop, so each StartProxy call
                // should be paired with a Stop.
                proxyServer.OnGeneralEvent += OnGeneralEvent;

                //add the event handler call-back for BeforeRequest method to handle setting upstream proxy
                proxyServer.BeforeRequest += onRequest;
                proxyServer.AfterResponse += onResponse;

                proxyServer.ServerCertificateValidationCallback += OnCertificateValidation;

                // proxyPort is 0 when config.json is missing, unreadable or has no httpProxyPort.
                if (proxyServer.proxyPort != 0)
                {
                    ContinueInit();
                }
                else
                {
                    Logger.LOG("Proxy port is not configured, aborting initialization");
                }

                flushTickCounter = 0;
                // The timer is created without a schedule; Change(0, 2000) then fires the first
                // tick at once and the following ones every 2 s.
                timer = new Timer(timer_Tick);
                timer.Change(0, 1000 * timerSeconds);
            }
            catch (Exception e)
            {
                Logger.LOG("Exception at Proxy Start: " + e.Message + "\n" + e.StackTrace);
            }
            Logger.LOG("End StartProxy");
        }

        /// <summary>
        /// Undoes StartProxy: it stops the timer so no more polling happens, detaches the four
        /// handlers and stops the server only if it is running. The endpoints stay registered until
        /// the next ResetEndPoint removes them.
        /// </summary>
        public void Stop()
        {
            try
            {

                Logger.LOG("Stop Proxy");
                timer.Dispose();
                timer = null;
                proxyServer.OnGeneralEvent -= OnGeneralEvent;
                proxyServer.BeforeRequest -= onRequest;
                proxyServer.AfterResponse -= onResponse;
                proxyServer.ServerCertificateValidationCallback -= OnCertificateValidation;
                if (proxyServer.ProxyRunning)
                {
                    proxyServer.Stop();
                }
            }
            catch (Exception e)
            {
                Logger.LOG("Exception on stop: " + e.Message);
            }
        }
        /// <summary>
        /// Diagnostics for a 403 response: it compares the current Unix time with next_updated in
        /// authorize.json and the token on disk with the in-memory token, and only logs the
        /// results. Example: next_updated 1000 at time 1001 logs "expired". A missing or zero
        /// next_updated logs "valid". The e argument is not used.
        /// </summary>
        private async Task checkForTokenExpiryAndLog(SessionEventArgs e)
        {
            DateTime now = DateTime.Now.ToUniversalTime();
            // Whole seconds since 1970-01-01 UTC, in the same units as next_updated.
            UInt64 cur_time_sec = (UInt64)(now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            UInt64 auth_next_updated = 0;
            try
            {
                object ob = ReadValueFromJson("authorize.json", "next_updated");
                if (ob != null)
                {
                    auth_next_updated = Convert.ToUInt64(ob);
                }
                // Zero stands for a missing field, so no expiry check is made and the token is
                // reported valid.
                if (auth_next_updated > 0 && cur_time_sec > auth_next_updated)
                {
                    await writeToLog(Logger.LogLevel.Info,
                        String.Format("<<<< HTTP Proxy Token has expired:cur_time_sec {0} auth_next_updated {1}", cur_time_sec, auth_next_updated));
                }
                else
                {
                    await writeToLog(Logger.LogLevel.Info, "<<<< HTTP Proxy Token is valid");
                }
            }
            catch (Exception ex)
            {
                await writeToLog(Logger.LogLevel.Error, "Exception reading next_updated field in authorize.json : " + ex.Message);
            }
            try
            {
                // A value that is not a string makes this cast throw; the catch below logs it.
                String token_json = (String)ReadValueFromJson("authorize.json", "auth_token_proxy");
                if ((token_json != null) && (token_json != proxyServer.Token))
                {
                    await writeToLog(Logger.LogLevel.Info, "<<<< The in-memory token and token in authorize.json are different.");
                }
            }
            catch (Exception ex)
            {
                await writeToLog(Logger.LogLevel.Error, "Exception reading auth_token_proxy from authorize.json : " + ex.Message);
            }
        }
        /// <summary>
        /// A status of 0, or 200–399, removes the request from httpRequestMap. Other codes such as
        /// 404 or 503 leave the entry for flushFailedUrls' scan. Every response is logged with its
        /// connection id.
        /// </summary>
        private async Task onResponse(object sender, SessionEventArgs e)
        {
            if (e.HttpClient.Response.StatusCode == 0 || //something went wrong
                (e.HttpClient.Response.StatusCode >= 200 && e.HttpClient.Response.StatusCode < 400)) //redirect or OK
            {
                //remove request id from map since we are done with it
                httpRequestMap.RemoveId(e.getClientConnectionInternalRequestId());
            }
            await writeToLog(LoggerLib.Logger.LogLevel.Info,
                String.Format("<<<< onResponse [h:{0}] status: {1}", e.getClientConnectionInternalRequestId(), e.HttpClient.Response.StatusCode));
            // Only 403 triggers the token checks, which log but change nothing.
            if (e.HttpClient.Response.StatusCode == 403)
            {
                await checkForTokenExpiryAndLog(e);
            }
        }
        /// <summary>
        /// The format is "&lt;device_id&gt;-&lt;ticks since 1970 UTC&gt;-&lt;counter&gt;", the
        /// ticks being 100 ns units. Interlocked keeps the counter
        /// unique across concurrent handlers. Before register.json is read the device part is
        /// empty, giving "-&lt;ticks&gt;-&lt;n&gt;".
        /// </summary>
        private String generateRequestId()
        {
            int id = Interlocked.Increment(ref m_RequestId);
            DateTime now = DateTime.Now.ToUniversalTime();
            // Ticks are 100 ns units, so one second after the epoch gives 10,000,000.
            Int64 ticksSince1970 = (now - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;

            //m_device_id-{CurrentTimeStamp}-senderCounter
            return string.Format("{0}-{1}-{2}", m_device_id, ticksSince1970, id);
        }
        /// <summary>
        /// Handles plain HTTP requests. The request id goes into both maps, the domain tag is
        /// stored as a string in UserData for GetCustomUpStreamProxyFunc, ETPB answers the client
        /// with a block page, and ETPI or ETPI-E marks the request tunneled and adds forwarding
        /// headers. If the lookup throws, the error is logged, UserData is not assigned and the
        /// request continues.
        /// </summary>
        private async Task onRequest(object sender, SessionEventArgs e)
        {
            var domain = e.HttpClient.Request.RequestUri.Host;
            string logged_domain = proxyServer.GetHostNameForLog(domain);
            String requestId = generateRequestId();

            // Both maps get the same connection id and request id: the local map for onResponse
            // and flushFailedUrls, and proxyServer's map for its own scan and lookups.
            httpRequestMap.addId(e.getClientConnectionInternalRequestId(), domain, requestId);
            proxyServer.addId(e.getClientConnectionInternalRequestId(), domain, requestId);
            await writeToLog(Logger.LogLevel.Info,
                        String.Format("onRequest [h:{0}] [{1}:{2}] Request Id: {3}", e.getClientConnectionInternalRequestId(),
                        logged_domain, e.HttpClient.Request.RequestUri.Port, requestId));

            try
            {
                var action = await getDomainAction(e.getClientConnectionInternalRequestId(), domain);
                // A null tag leaves UserData null rather than "N/A", which the upstream callback
                // treats as untagged.
                e.HttpClient.UserData = action != null ? SynetorTxtRecordToString(action) : null;
                await writeToLog(Logger.LogLevel.Info,
                    String.Format("onRequest [h:{0}] Set action {1} to {2}", e.getClientConnectionInternalRequestId(), SynetorTxtRecordToString(action), logged_domain));

                if (action == SynetorTxtRecord.ETPB)
                {
                    // 401 is set before e.Ok so the block page carries that status.
                    e.HttpClient.Response.StatusCode = 401;
                    string blockedPage = "<!DOCTYPE html><html><body><h1>Website Blocked</h1><p>Blocked by AnswerX.</p></body></html>";
                    // e.Ok answers the client directly, so the request is never sent upstream; the
                    // return skips the header logic below.
                    e.Ok(blockedPage);
                    return;
                }
                else if (action == SynetorTxtRecord.ETPI_E || action == SynetorTxtRecord.ETPI)
                {
                    httpRequestMap.setIdInTunnel(e.getClientConnectionInternalRequestId());
                    // Headers are added only for non-internal domains, and only when the session
                    // has a non-empty value for each.
                    if (!proxyServer.IsInternalDomain(domain))
                    {
                        if (!String.IsNullOrEmpty(e.user_agent))
                        {
                            e.HttpClient.Request.Headers.AddHeader("User-Agent", e.user_agent);
                        }
                        if (!String.IsNullOrEmpty(e.xff_ip))
                        {
                            e.HttpClient.Request.Headers.AddHeader("X-Forwarded-For", e.xff_ip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await writeToLog(Logger.LogLevel.Error,
                    String.Format("onRequest [h:{0}] Exception in getDomainAction for {1}: {2}", e.getClientConnectionInternalRequestId(), logged_domain, ex));
            }
        }
        /// <summary>
        /// Handles CONNECT requests with decryption turned off, so the tunnel payload is not
        /// inspected. It records the request id and client port for the access log, stores the tag
        /// in UserData and denies the connection for ETPB or when the policy lookup throws.
        /// </summary>
        private async Task onBeforeTunnelConnectRequest(object sender, TunnelConnectSessionEventArgs e)
        {
            var domain = e.HttpClient.Request.RequestUri.Host;
            string logged_domain = proxyServer.GetHostNameForLog(domain);
            String requestId = generateRequestId();
            e.DecryptSsl = false;
            proxyServer.addId(e.getClientConnectionInternalRequestId(), domain, requestId);

            // add ClientRemoteEndPoint.Port to the data for the access log
            RequestMap.RequestData data;
            // Fetches the entry that addId just created, so the client's source port can be stored
            // on it for the app_port column of the access log.
            proxyServer.GetData(e.getClientConnectionInternalRequestId(), out data);
            data.m_remotePort = e.ClientRemoteEndPoint.Port;

            await writeToLog(Logger.LogLevel.Info,
                        String.Format("onBeforeTunnelConnectRequest [h:{0}] [{1}:{2}] Request Id: {3}", e.getClientConnectionInternalRequestId(),
                        logged_domain, e.HttpClient.Request.RequestUri.Port, requestId));
            try
            {
                var action = await getDomainAction(e.getClientConnectionInternalRequestId(), domain);
                e.HttpClient.UserData = action != null ? SynetorTxtRecordToString(action) : null;
                await writeToLog(Logger.LogLevel.Info,
                    String.Format("onBeforeTunnelConnectRequest [h:{0}] Set action {1} to {2}", e.getClientConnectionInternalRequestId(), SynetorTxtRecordToString(action), logged_domain));

                if (action == SynetorTxtRecord.ETPB)
                {
                    e.DenyConnect = true;
                }
            }
            catch (Exception ex)
            {
                await writeToLog(Logger.LogLevel.Error,
                    String.Format("onBeforeTunnelConnectRequest [h:{0}] Exception in getDomainAction for {1}: {2}", e.getClientConnectionInternalRequestId(), logged_domain, ex));
                // Fail Safe: Internal error in agent parsing policies. Deny connection if policy ETPB, or doubt: default ETPB.
                e.DenyConnect = true;
            }
        }
        /// <summary>
        /// Writes one access-log row per CONNECT once its response stage is reached, after the deny
        /// decision and timeline entries exist.
        /// </summary>
        private async Task onBeforeTunnelConnectResponse(object sender, TunnelConnectSessionEventArgs e)
        {
            await writeToAccessLog(e);
        }
        /// <summary>
        /// Runs for TLS connections on the external-proxy and transparent endpoints. It registers a
        /// request id under the SNI host name, keeps decryption off and stores the tag as
        /// ClientUserData. ETPB is enforced by throwing instead of returning.
        /// </summary>
        private async Task onBeforeSslAuthenticate(Object sender, BeforeSslAuthenticateEventArgs e)
        {
            string requestId = generateRequestId();
            proxyServer.addId(e.RequestId, e.SniHostName, requestId);
            e.DecryptSsl = false;
            await writeToLog(Logger.LogLevel.Info,
                String.Format("onBeforeSslAuthenticate [h:{0}] [{1}] Request Id: {2}",
                e.RequestId,
                proxyServer.GetHostNameForLog(e.SniHostName),
                requestId));

            var action = await getDomainAction(e.RequestId, e.SniHostName);

            if (action == SynetorTxtRecord.ETPB)
            {
                throw new Exception("Connection denied by policy for " + proxyServer.GetHostNameForLog(e.SniHostName));
            }
            // The empty branch is intended: non-HTTP traffic with forced bypass gets no
            // ClientUserData at all, not even null.
            if (!e.IsHttp && m_ForceBypassNonHttpTraffic)
            {
                //We don't want to enable middleware on non-HTTP traffic
            }
            else
            {
                e.ClientUserData = action;
            }

            await writeToLog(Logger.LogLevel.Info, String.Format("onBeforeSslAuthenticate[h:{0}] Set action {1} to {2}", e.RequestId, SynetorTxtRecordToString(action), proxyServer.GetHostNameForLog(e.SniHostName)));
        }
        /// <summary>
        /// Priority: send-all mode returns null, an internal domain returns ETPI, and with DNS
        /// checking off the result is null. Otherwise the service's cached tag is used if it
        /// parses; if not, a DNS query decides. Only the DNS path turns ETPA-E into ETPB, so a
        /// cached ETPA-E is returned unchanged.
        /// </summary>
        private async Task<SynetorTxtRecord?> getDomainAction(int requestId, string domain)
        {
            string logged_domain = proxyServer.GetHostNameForLog(domain);
            SynetorTxtRecord? action = null;
            if (!m_SendAll2Nevada)
            {
                if (proxyServer.IsInternalDomain(domain))
                {
                    await writeToLog(Logger.LogLevel.Trace,
                        String.Format("getDomainAction [h:{0}] Got internal domain {1} - set ETPI action", requestId, logged_domain));

                    action = SynetorTxtRecord.ETPI;
                }
                else
                {
                    if (m_CheckDnsRecord)
                    {
                        // A synchronous IPC round trip inside this async method; the reply must be
                        // an exact tag string to count as a cached answer.
                        string ret = m_SynetorIpc.ExternalSocketMessageString(IpcMessage.DAEMON_MSG_GET_DNS_POLICY, false, domain, false);
                        action = SynetorTxtRecordFromString(ret);
                        if (action != null)
                        {
                            await writeToLog(Logger.LogLevel.Trace,
                                String.Format("getDomainAction [h:{0}] received cached DNS response TXT record for {1}: {2}", requestId, logged_domain, ret));
                        }
                        else
                        {
                            // A blocking DNS query that throws when the response is empty;
                            // onRequest and onBeforeTunnelConnectRequest catch that.
                            action = GetPolicyFromDnsRequest(domain);
                            if (action == SynetorTxtRecord.ETPA_E)
                            {
                                await writeToLog(Logger.LogLevel.Warning,
                                    String.Format("GetPolicyFromDnsRequest [h:{0}] received DNS response TXT record ETPA-E for domain{1}, transforming to ETPB", requestId, logged_domain));
                                action = SynetorTxtRecord.ETPB;
                            }
                        }
                    }
                }
            }
            return action;
        }
        /// <summary>
        /// Sends an A query to the resolver in QueryOptions and looks for the tag in TXT records,
        /// first in the answer section and then in the additional section. Tags are tested in
        /// txtActions order, so a record text containing "ETPI-E" yields ETPI-E and not ETPI. If
        /// neither section holds a tag the result is ETPA; a response with no answers and no
        /// additionals throws.
        /// </summary>
        private SynetorTxtRecord? GetPolicyFromDnsRequest(string domain)
        {
            // A new client each call picks up whatever QueryOptions ResetEndPoint last built.
            QueryClient = new LookupClient(QueryOptions);
            var response = QueryClient.Query(domain, QueryType.A);
            string[] txtActions = { "ETPI-E", "ETPI", "ETPB", "ETPA-E", "ETPA" };
            // Only a completely empty response throws; an answer holding just A records falls
            // through to the ETPA default.
            if (response == null || (response.Answers.Count == 0 && response.Additionals.Count == 0))
            {
                throw new Exception("could not resolve " + proxyServer.GetHostNameForLog(domain));
            }
            //first iterate over answers - we expect to have a TXT record in the answer section
            foreach (var res in response.Answers)
            {
                if (res.RecordType == ResourceRecordType.TXT)
                {
                    // The record's text form is searched with Contains, so a tag anywhere in it
                    // matches, not only an exact TXT value.
                    var str = res.ToString();
                    foreach (string act in txtActions)
                    {
                        if (str.Contains(act))
                        {
                            return SynetorTxtRecordFromString(act);
                        }
                    }
                }
            }
            //the check additonal section
            foreach (var res in response.Additionals)
            {
                if (res.RecordType == ResourceRecordType.TXT)
                {
                    var str = res.ToString();
                    foreach (string act in txtActions)
                    {
                        if (str.Contains(act))
                        {
                            return SynetorTxtRecordFromString(act);
                        }
                    }
                }
            }
            // No tag found means ETPA.
            return SynetorTxtRecord.ETPA;
        }

        private async Task writeToAccessLog(TunnelConnectSessionEventArgs e)
        {
            await @lock.WaitAsync();
            if (m_AccessLogEnabled)
            {
                if (m_AccessLogWriter != null)
                {
                    RequestMap.RequestData data;

                    proxyServer.GetData(e.getClientConnectionInternalRequestId(), out data);

                    if (data != null)
                    {
                        // The column order must match the header given when the writer is created
                        // in ReadConfigFile. Only user_agent is quoted, since it may contain
                        // commas. connect_ms and tunnel_ms are whole milliseconds: 1.25 s logs as
                        // 1250.
                        m_AccessLogWriter.WriteLine(String.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13}",
                                Logger.GetFormattedTime(DateTime.Now),
                                e.TimeLine["Session Created"].ToLocalTime().ToString("HH:mm:ss.fff"),
                                data.m_remotePort,
                                data.m_requestId,
                                e.HttpClient.Request.RequestUri.Host,
                                e.HttpClient.ConnectRequest.ClientHelloInfo != null ? e.HttpClient.ConnectRequest.ClientHelloInfo.SslProtocol.ToString() : "N/A",
                                e.HttpClient.UserData != null ? e.HttpClient.UserData.ToString() : "N/A",
                                getConnectionRouteName(e),
                                (long)getConnectionTimeElapsed(e).TotalMilliseconds,
                                (long)getTunnelTimeElapsed(e).TotalMilliseconds,
                                string.IsNullOrEmpty(e.user_agent) ? "N/A" : "\"" + e.user_agent + "\"",
                                string.IsNullOrEmpty(e.xff_ip) ? "N/A" : e.xff_ip,
                                e.HttpClient.Response.StatusCode,
                                e.HttpClient.Response.StatusDescription
                                )
                        );
                    }
                }
            }
            @lock.Release();
        }
        /// <summary>
        /// Gives the route column of the access log: "block" when the CONNECT was denied, "proxy"
        /// only for tags starting with ETPI (ETPI and ETPI-E), otherwise "direct". Example: an ETPA
        /// or untagged tunnel logs "direct".
        /// </summary>
        private string getConnectionRouteName(TunnelConnectSessionEventArgs e)
        {
            if (e.DenyConnect)
            {
                return "block";
            }
            if (e.HttpClient.UserData == null || !e.HttpClient.UserData.ToString().StartsWith("ETPI"))  //leaving https connections through traffic-forwarding IP unchanged by design
            {
                return "direct";
            }
            return "proxy";
        }
        /// <summary>
        /// Time from the "Dns Resolved" entry to "Connection Established" in the session timeline;
        /// if either is missing it is zero. Example: DNS at 10.000 s and connection at 10.125 s
        /// gives 125 ms.
        /// </summary>
        private TimeSpan getConnectionTimeElapsed(TunnelConnectSessionEventArgs e)
        {
            TimeSpan eTime = default;
            if (e.TimeLine.TryGetValue("Connection Established", out var time1) &&
                e.TimeLine.TryGetValue("Dns Resolved", out var time2))
            {
                eTime = time1.Subtract(time2);
            }
            return eTime;
        }
        /// <summary>
        /// Time from "Connection Established" to now, the moment the access-log row is written; it
        /// is zero when that entry is missing.
        /// </summary>
        private TimeSpan getTunnelTimeElapsed(TunnelConnectSessionEventArgs e)
        {
            TimeSpan eTime = default;
            if (e.TimeLine.TryGetValue("Connection Established", out var time1))
            {
                eTime = DateTime.Now.Subtract(time1);
            }
            return eTime;
        }
        /// <summary>
        /// Validates upstream server certificates: a certificate is valid only when SslPolicyErrors
        /// is None. In testing mode with skipping enabled it is accepted anyway, and the errors are
        /// still logged below.
        /// </summary>
        public async Task OnCertificateValidation(object sender, CertificateValidationEventArgs e)
        {
            if (testConfig.IsTestingOnly() && m_SkipCertValidation)
            {
                e.IsValid = true;
            }
            // set IsValid to true/false based on Certificate Errors
            if (e.SslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                e.IsValid = true;
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "OnCertificateValidation FAILED: " + e.SslPolicyErrors);
            }

        }
        /// <summary>
        /// Leaves the certificate choice unchanged and only logs the target host.
        /// </summary>
        public async Task OnCertificateSelection(object sender, CertificateSelectionEventArgs e)
        {
            // set e.clientCertificate to override
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "OnCertificateSelection: " + e.TargetHost);
        }
        private async Task setLogLevel(LoggerLib.Logger.LogLevel level)
        {
            await @lock.WaitAsync();
            SetLogLevel(level);
            proxyServer.LogLevel = level;
            @lock.Release();
        }

        /// <summary>
        /// The caller attributes let each log line name the method that called writeToLog.
        /// OnGeneralEvent passes the library's own caller details explicitly instead.
        /// </summary>
        private async Task writeToLog(LoggerLib.Logger.LogLevel level, string message, [CallerMemberName] string callingMethod = "",
                                                                        [CallerFilePath] string callingFilePath = "",
                                                                        [CallerLineNumber] int callingFileLineNumber = 0)
        {
            await @lock.WaitAsync();
            LOG(message, level, callingMethod, callingFilePath, callingFileLineNumber);
            @lock.Release();
        }

        /// <summary>
        /// Also used to send one-way commands such as CONFIG_DONE or DISABLE_HTTP_PROXY. A negative
        /// result means failure, and -1 is returned without any IPC while disconnected.
        /// </summary>
        public int GetStatus(IpcMessage msg = IpcMessage.DAEMON_MSG_STATUS)
        {
            if (!m_IpcConnected)
            {
                return -1;
            }
            return m_SynetorIpc.ExternalSocketMessage(msg, true, "");
        }
        public string GetVersion(IpcMessage msg = IpcMessage.DAEMON_MSG_UI_VERSION)
        {
            if (!m_IpcConnected)
            {
                return "3.0.0";
            }
            return m_SynetorIpc.ExternalSocketMessageString(msg, true, "", false);
        }
        /// <summary>
        /// Logs a banner first so that testing mode stands out in the log, then loads testing.json.
        /// </summary>
        private async Task<bool> GetTestingFlag()
        {
            await writeToLog(Logger.LogLevel.Info, "\n\n\n*********************** TESTING FLAG IS ON!!! ***********************\n");
            return await ReadTestingFileAsync();
        }
        /// <summary>
        /// Asks the service to restart its side, then closes the local client. The next timer tick
        /// sees m_IpcConnected false and calls Restart on it.
        /// </summary>
        private async void RestartIpc()
        {
            if (m_IpcConnected)
            {
                await writeToLog(Logger.LogLevel.Trace, "Restarting IPC");
            }
            m_SynetorIpc.ExternalSocketMessage(IpcMessage.DAEMON_MSG_RESTART_IPC, true, "");
            m_SynetorIpc.Close();
            m_IpcConnected = false;
        }
        /// <summary>
        /// Loads the testing switches. m_SendAll2Nevada is cleared first, so a missing testing.json
        /// turns send-all mode off, and each missing key reads as false. The bool and long casts
        /// follow Newtonsoft.Json's types for JSON booleans and integers.
        /// </summary>
        private async Task<bool> ReadTestingFileAsync()
        {
            if (!testConfig.IsTestingOnly())
            {
                await writeToLog(Logger.LogLevel.Error, "function should be called in testing mode only");
                return false;
            }
            m_SendAll2Nevada = false;
            if (!File.Exists(Path.Combine(m_ConfigDataDirName, "testing.json")))
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "testing.json not found");
                return false;
            }
            var ob = ReadValueFromJson("testing.json", "SendAll2Nevada");
            m_SendAll2Nevada = (ob != null) ? (bool)ob : false;
            if (m_SendAll2Nevada)
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Testing mode: send all traffic to Nevada");
            }
            ob = ReadValueFromJson("testing.json", "SkipProxyCertValidation");
            m_SkipCertValidation = (ob != null) ? (bool)ob : false;
            if (m_SkipCertValidation)
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Testing mode - skip Certificate validation");
            }

            ob = ReadValueFromJson("testing.json", "transparentCaptureOverride");
            if (ob != null)
            {
                // Newtonsoft.Json boxes JSON integers as Int64, so the value must be unboxed as
                // long before it is narrowed to int.
                m_TransparentCaptureOverride = (int)(long)ob;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got transparent capture override: " + m_TransparentCaptureOverride);
            }

            ob = ReadValueFromJson("testing.json", "ProxyResolveNevadaFromOs");
            proxyServer.resolveNevadaThroughOs = (ob != null) ? (bool)ob : false;
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got ProxyResolveNevadaFromOs: " + proxyServer.resolveNevadaThroughOs);

            return true;
        }
        /// <summary>
        /// Returns (file read, endpoints need reset). needReset becomes true when the
        /// transparent-capture mode changes, or on an IPC-triggered reload whose port differs from
        /// the current one. It pushes proxy host, addresses, port, probe URL, thresholds and flags
        /// into proxyServer and creates the access-log writer once.
        /// </summary>
        private async Task<Tuple<bool, bool>> ReadConfigFile(bool fromIpc = false)
        {
            if (testConfig.IsTestingOnly())
            {
                await GetTestingFlag();
            }
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Read Config File");
            if (!File.Exists(Path.Combine(m_ConfigDataDirName, "config.json")))
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "config.json not Found");
                return new Tuple<bool, bool>(false, false);
            }
            bool needReset = false;
            Dictionary<string, object> config = ReadJsonFromFile("config.json");
            if (config == null)
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Could not get json from file");
                return new Tuple<bool, bool>(false, false);
            }

            // proxyHost is the upstream that GetCustomUpStreamProxyFunc uses for ETPI sessions and
            // send-all mode.
            string domain_name = (string)GetValueFromJson(config, "ex_proxyDomain");
            if (domain_name != null)
            {
                proxyServer.proxyHost = domain_name;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got proxy domain: " + proxyServer.proxyHost);
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Failed to get proxy domain from configuration");
            }

            try
            {
                // If the local proxy addresses cannot be read, fixed fallback addresses are used,
                // so ResetEndPoint always gets parseable values.
                var synetorConfig = new ConfigLib.SynetorConfig("config.json", "user.json");
                m_proxyIpV4 = synetorConfig.ReadLocalProxyIpV4();
                m_proxyIpV6 = synetorConfig.ReadLocalProxyIpV6();
                Logger.LOG("localProxyIpV4: " + m_proxyIpV4);
                Logger.LOG("localProxyIpV6: " + m_proxyIpV6);
            }
            catch (Exception e)
            {
                Logger.LOG("Exception reading config file: " + e.Message);
                m_proxyIpV4 = "100.96.0.1";
                m_proxyIpV6 = "fc00::1";
            }
            proxyServer.localProxyIpv4 = m_proxyIpV4;
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Local proxy address - Ipv4: " + m_proxyIpV4 + ", IpV6: " + m_proxyIpV6);

            int httpProxyPort = 0;
            var ob = GetValueFromJson(config, "httpProxyPort");
            if (ob != null)
            {
                httpProxyPort = (int)(long)ob;
            }
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got proxy port: " + httpProxyPort);
            if (httpProxyPort != 0)
            {
                // A port change counts only on IPC-triggered reloads. At startup the caller builds
                // the endpoints anyway, so no reset flag is needed. Example: running on 8080 with
                // an IPC reload reading 8081 sets needReset.
                if (fromIpc) //local file - skip this, only handle IPC request updates
                {
                    if (proxyServer.proxyPort != httpProxyPort)
                    {
                        needReset = true;
                    }
                }
            }
            // Assigned even when the key is missing, so a config without httpProxyPort sets the
            // port to 0 and the next ticks take the retry path.
            proxyServer.proxyPort = httpProxyPort;
            string proxyProbeUrl = (string)GetValueFromJson(config, "ex_proxyProbeUrl");
            if (proxyProbeUrl != null)
            {
                proxyServer.proxyProbeUrl = proxyProbeUrl;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got probe Url: " + proxyServer.proxyProbeUrl);
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Failed to get probe url from configuration");
            }

            string transparentCaptureProbeAddress = (string)GetValueFromJson(config, "ex_TransparentCaptureProbeAddress");
            if (transparentCaptureProbeAddress != null)
            {
                proxyServer.transparentCaptureProbeAddress = transparentCaptureProbeAddress;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got transparent capture probe address: " + proxyServer.transparentCaptureProbeAddress);
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Failed transparent capture probe address from configuration");
            }

            var stub_address = (string)GetValueFromJson(config, "ex_StubDnsAddressForPolicy");
            if (!string.IsNullOrEmpty(stub_address))
            {
                m_StubDnsResolver = stub_address;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got stub DNS: " + m_StubDnsResolver);
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Failed to stub DNS from configuration - using default");
            }

            // The threshold is applied to both the HTTP map and proxyServer's HTTPS map. The value
            // must be a decimal integer string, because int.Parse throws otherwise.
            int success_threshold = 0;
            var textValue = (string)GetValueFromJson(config, "ex_requestSuccessThreshold");
            if (!string.IsNullOrEmpty(textValue))
            {
                success_threshold = int.Parse(textValue);
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got Http Threshold: " + success_threshold);
                httpRequestMap.SetThreshold(success_threshold);
                proxyServer.SetRequestMapThreshold(success_threshold);
            }

            textValue = (string)GetValueFromJson(config, "ex_proxyDirect");
            if (!string.IsNullOrEmpty(textValue))
            {
                // bool.Parse accepts only "true" or "false" in any letter case and throws on
                // anything else.
                m_ProxyDirect = bool.Parse(textValue);
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got Http proxyDirect: " + m_ProxyDirect);
            }

            // The key must hold a JSON boolean when present; without it the default false applies.
            m_ForceBypassNonHttpTraffic = (bool)GetValueFromJson(config, "forceBypassNonHttpTraffic", false);
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got force bypass non-http: " + m_ForceBypassNonHttpTraffic);

            textValue = (string)GetValueFromJson(config, "accessLog");
            // Enabled when the key is missing or exactly "enable"; any other value, for example
            // "disable", turns the access log off.
            bool isAccessLogEnabled = string.IsNullOrEmpty(textValue) || textValue == "enable";
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got access log enabled: " + isAccessLogEnabled);
            textValue = (string)GetValueFromJson(config, "ex_FallbackIpOnFailure");
            // Same rule as the access log: enabled when the key is missing or exactly "true".
            proxyServer.FallbackIpOnFailure = string.IsNullOrEmpty(textValue) || textValue == "true";
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got FallbackIpOnFailure: " + proxyServer.FallbackIpOnFailure);

            // Stays 0 when recovery.json or its key is missing, which differs from
            // ACCESS_LOG_SCHEMA_VERSION and so sets the writer's last flag when it is created.
            int accessLogSchemaVersion = 0;
            var recovery_config = ReadJsonFromFile("recovery.json");
            if (recovery_config == null)
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "could not load recovery.json");
            }
            else
            {
                ob = GetValueFromJson(recovery_config, "accessLogSchemaVersion");
                if (ob != null)
                {
                    accessLogSchemaVersion = (int)(long)ob;
                    await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got access log schema version: " + accessLogSchemaVersion);
                }
            }

            bool tc = m_TransparentCapture;
            // With no override the config decides, but capture is forced off unless
            // ex_macTransparentAllowed is exactly "true". Example: transparentCapture true with
            // that key missing gives false and a warning.
            if (m_TransparentCaptureOverride == -1)
            {
                tc = (bool)GetValueFromJson(config, "transparentCapture", tc);
                string mta = (string)GetValueFromJson(config, "ex_macTransparentAllowed");
                if (
                    ((string.IsNullOrEmpty(mta) || (mta != "true")) && (tc))
                    )
                {
                    await writeToLog(LoggerLib.Logger.LogLevel.Warning, "Overriding : transparentCapture to false as not allowed by config to false");
                    tc = false;
                }

                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got transparent capture mode: " + tc);
            }
            else
            {
                tc = (m_TransparentCaptureOverride != 0);
            }

            // Only a real change of mode asks for new endpoints; re-reading an unchanged config
            // resets nothing.
            if (tc != m_TransparentCapture)
            {
                m_TransparentCapture = tc;
                needReset = true;
            }

            await @lock.WaitAsync();
            m_AccessLogEnabled = isAccessLogEnabled;
            // The writer is created once per process, with a header whose columns match the row
            // order in writeToAccessLog; later reads only toggle m_AccessLogEnabled.
            if (m_AccessLogWriter is null)
            {
                m_AccessLogWriter = LoggerLib.Logger.CreateWriterStandAlone("synetor_Proxy_Access.csv", LoggerLib.Logger.GetDefaultDirPath(),
                                        "log_time,req_time,app_port,req_id,domain,ssl_proto,resp_txt,route,connect_ms,tunnel_ms,user_agent,xff_ip,status_code,status_text",
                                        true, (accessLogSchemaVersion != ACCESS_LOG_SCHEMA_VERSION));
            }
            @lock.Release();

            return new Tuple<bool, bool>(true, needReset);
        }
        /// <summary>
        /// Stops the server, removes every endpoint and builds new ones for one of three modes,
        /// then starts again. With an external proxy it uses external-proxy endpoints on IPv4 and
        /// IPv6 and the stub resolver. In transparent mode it uses transparent endpoints on both
        /// families plus an explicit IPv4 endpoint for CONNECT, also with the stub resolver.
        /// Otherwise it uses one explicit IPv4 endpoint with DNS on the proxy's own address. The
        /// external proxy takes precedence over transparent mode.
        /// </summary>
        private async void ResetEndPoint()
        {
            if (proxyServer.ProxyRunning)
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Stopping proxy");
                proxyServer.Stop();
            }
            // Endpoints of an earlier reset that did not start are dropped, or adding them again throws.
            foreach (var endPoint in proxyServer.ProxyEndPoints.ToList())
            {
                // Loops over a ToList copy, because removing from ProxyEndPoints while enumerating
                // it directly would change the collection during the loop.
                proxyServer.RemoveEndPoint(endPoint);
            }
            IPAddress ipv4Address = IPAddress.Parse(m_proxyIpV4);
            // Both addresses are parsed in every mode, even when the explicit mode listens only on
            // IPv4, so the IPv6 value must be valid as well.
            IPAddress ipv6Address = IPAddress.Parse(m_proxyIpV6);
            if (m_externalHttpProxy != null)
            {
                ExternalProxyEndPoint explicitEndPointV4 = new ExternalProxyEndPoint(ipv4Address, proxyServer.proxyPort, m_externalHttpProxy, false);
                ExternalProxyEndPoint explicitEndPointV6 = new ExternalProxyEndPoint(ipv6Address, proxyServer.proxyPort, m_externalHttpProxy, false);
                // Each endpoint gets all three handlers, so CONNECT requests and TLS handshakes
                // are both policed on both address families.
                explicitEndPointV4.BeforeTunnelConnectRequest += onBeforeTunnelConnectRequest;
                explicitEndPointV4.BeforeTunnelConnectResponse += onBeforeTunnelConnectResponse;
                explicitEndPointV4.BeforeSslAuthenticate += onBeforeSslAuthenticate;

                explicitEndPointV6.BeforeTunnelConnectRequest += onBeforeTunnelConnectRequest;
                explicitEndPointV6.BeforeTunnelConnectResponse += onBeforeTunnelConnectResponse;
                explicitEndPointV6.BeforeSslAuthenticate += onBeforeSslAuthenticate;

                proxyServer.AddEndPoint(explicitEndPointV4);
                proxyServer.AddEndPoint(explicitEndPointV6);
                //block DNS resolution
                QueryOptions = new LookupClientOptions(new[] { new IPEndPoint(IPAddress.Parse(m_StubDnsResolver), 53) });
            }
            else if (m_TransparentCapture)
            {
                //chained on transparent mode, only on HTTPS
                TransparentProxyEndPoint explicitEndPointV4 = new TransparentProxyEndPoint(ipv4Address, proxyServer.proxyPort, false);
                TransparentProxyEndPoint explicitEndPointV6 = new TransparentProxyEndPoint(ipv6Address, proxyServer.proxyPort, false);
                // Transparent endpoints see raw TLS, so only the SSL handler applies to them;
                // CONNECT handling is on the explicit endpoint below.
                explicitEndPointV4.BeforeSslAuthenticate += onBeforeSslAuthenticate;
                explicitEndPointV6.BeforeSslAuthenticate += onBeforeSslAuthenticate;

                proxyServer.AddEndPoint(explicitEndPointV4);
                proxyServer.AddEndPoint(explicitEndPointV6);
                //for HTTP, we still need explicit proxy
                proxyServer.mDummyExplicitProxyEndPoint = new ExplicitProxyEndPoint(ipv4Address, proxyServer.proxyPort, false);
                proxyServer.mDummyExplicitProxyEndPoint.BeforeTunnelConnectRequest += onBeforeTunnelConnectRequest;
                proxyServer.mDummyExplicitProxyEndPoint.BeforeTunnelConnectResponse += onBeforeTunnelConnectResponse;
                //block DNS resolution
                QueryOptions = new LookupClientOptions(new[] { new IPEndPoint(IPAddress.Parse(m_StubDnsResolver), 53) });
            }
            else
            {
                // Only IPv4 gets an endpoint in this mode.
                var explicitEndPoint = new ExplicitProxyEndPoint(ipv4Address, proxyServer.proxyPort, false);
                explicitEndPoint.BeforeTunnelConnectRequest += onBeforeTunnelConnectRequest;
                explicitEndPoint.BeforeTunnelConnectResponse += onBeforeTunnelConnectResponse;
                proxyServer.AddEndPoint(explicitEndPoint);

                IPEndPoint ipAndPort = new IPEndPoint(IPAddress.Parse(m_proxyIpV4), 53);
                QueryOptions = new LookupClientOptions(new[] { ipAndPort });
            }
            // Applied after the branches because each branch built a new options object without
            // these settings.
            QueryOptions.Timeout = TimeSpan.FromSeconds(7);
            QueryOptions.Retries = 3;
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Starting proxy");
            try
            {
                // On success every listening endpoint is logged with its type, address and port.
                proxyServer.Start();
                foreach (var endPoint in proxyServer.ProxyEndPoints)
                {
                    await writeToLog(LoggerLib.Logger.LogLevel.Info,
                        String.Format("Listening on '{0}' endpoint at Ip {1} and port: {2} ",
                        endPoint.GetType().Name, endPoint.IpAddress, endPoint.Port));
                }
            }
            catch (Exception e)
            {
                await writeToLog(Logger.LogLevel.Error,
                    String.Format("Got exception starting Proxy Server : {0} isRunning: {1}", e.Message, proxyServer.ProxyRunning));
                if (proxyServer.ProxyRunning)
                {
                    proxyServer.Stop();
                }
                // A port of 0 after a failed start makes the next timer tick re-read config and
                // call ContinueInit again.
                proxyServer.proxyPort = 0;
            }
        }
        /// <summary>
        /// Loads device_id for generateRequestId. If the file or key is missing, the previous value
        /// is kept, which is empty at startup.
        /// </summary>
        private async void ReadRegisterFile()
        {
            if (!File.Exists(Path.Combine(m_ConfigDataDirName, "register.json")))
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "register File not Found");
                return;
            }
            var ob = (string)ReadValueFromJson("register.json", "device_id");
            if (ob != null)
            {
                m_device_id = ob;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, String.Format("Got device_id from file: {0}", ob));
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Get device_id Failed ");
            }
        }
        /// <summary>
        /// Loads the proxy token into proxyServer.Token, which checkForTokenExpiryAndLog later
        /// compares with the file. In testing mode each call re-reads testing.json first.
        /// </summary>
        private async void ReadAuthFile()
        {
            if (testConfig.IsTestingOnly())
            {
                await GetTestingFlag();
            }
            if (!File.Exists(Path.Combine(m_ConfigDataDirName, "authorize.json")))
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "authorize File not Found");
                return;
            }
            string token = (string)ReadValueFromJson("authorize.json", "auth_token_proxy");
            if (token != null)
            {
                proxyServer.Token = token;
                await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got Token from file");
            }
            else
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Get Token Failed ");
            }
        }
        /// <summary>
        /// Returns true only when nevada_policy was found. The timer sends DAEMON_MSG_POLICY_DONE only on
        /// success, so the service can retry.
        /// </summary>
        private async Task<bool> ReadPolicyFile()
        {
            if (!File.Exists(Path.Combine(m_ConfigDataDirName, "policy.json")))
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "policy File not Found");
                return false;
            }
            string policy = (string)ReadValueFromJson("policy.json", "nevada_policy");
            if (policy == null)
            {
                await writeToLog(LoggerLib.Logger.LogLevel.Error, "Get nevada_policy Failed");
                return false;
            }
            proxyServer.ProxyPolicy = policy;
            await writeToLog(LoggerLib.Logger.LogLevel.Info, "Got nevada_policy from file " + policy);
            return true;
        }
        /// <summary>
        /// Returns the whole file as a dictionary whose values are Newtonsoft.Json types (long,
        /// bool, string and so on), or null when the file is missing or does not parse.
        /// </summary>
        private Dictionary<string, object> ReadJsonFromFile(string fileName)
        {
            string file = Path.Combine(m_ConfigDataDirName, fileName);
            if (File.Exists(file))
            {
                try
                {
                    using StreamReader r = new StreamReader(file);
                    var json = r.ReadToEnd();
                    return JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                }
                catch (Exception e)
                {
                    Logger.LOG($"Exception reading file :{fileName}, {e.Message} ");
                }
            }
            else
            {
                Logger.LOG("File not found: " + file, Logger.LogLevel.Error);
            }
            return null;
        }
        /// <summary>
        /// Returns the default when the key is missing; a null dictionary also ends in the catch
        /// and yields the default.
        /// </summary>
        private object GetValueFromJson(Dictionary<string, object> config, string valName, object defaultValue = null)
        {
            try
            {
                if (config.ContainsKey(valName))
                {
                    return config[valName];
                }
            }
            catch (Exception e)
            {
                Logger.LOG($"exception getting value {valName} from json :{e.Message} ", Logger.LogLevel.Error);
            }
            return defaultValue;
        }
        /// <summary>
        /// Opens and parses the file again on every call, so ReadTestingFileAsync parses
        /// testing.json once per key. Returns null when the file, the key or the parse is missing.
        /// </summary>
        private object ReadValueFromJson(string fileName, string valName)
        {
            string file = Path.Combine(m_ConfigDataDirName, fileName);
            if (File.Exists(file))
            {
                try
                {
                    using (StreamReader r = new StreamReader(file))
                    {
                        var json = r.ReadToEnd();
                        Dictionary<string, object> items = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

                        if (items.ContainsKey(valName))
                        {
                            return items[valName];
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.LOG($"exception reading file :{fileName}, {e.Message} ");
                }
            }
            else
            {
                Logger.LOG("File not found: " + file, Logger.LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Log or handle general events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns>A task to await.</returns>
        private async Task OnGeneralEvent(object sender, GeneralEventArgs args)
        {
            switch (args.eventType)
            {
                case GeneralEventArgs.EventType.LOG:
                    await writeToLog(args.logLevel, args.str, args.callingMethod, args.callingFilePath, args.callingFileLineNumber);
                    break;
                case GeneralEventArgs.EventType.LOG_LEVEL:
                    await setLogLevel(args.logLevel);
                    break;
            }
        }
        /// <summary>
        /// Collects unreported failures from both the HTTP and the HTTPS request maps. If there are
        /// any, it writes one JSON object per line into a new file named by the time and moves it
        /// to the done folder. Example: two HTTP and one HTTPS entry give a three-line file.
        /// </summary>
        private void flushFailedUrls()
        {
            RequestMap.result status = httpRequestMap.scan(out List<RequestMap.RequestData> listHttp);
            RequestMap.result statusHttps = proxyServer.scanHttpsRequestMap(out List<RequestMap.RequestData> listHttps);
            if (listHttp.Count != 0 || listHttps.Count != 0)
            {
                // The using block closes the writer before CloseUrlFile moves the file, so the
                // move handles a finished file.
                using (LoggerLib.Writer fd = OpenUrlFile())
                {
                    if (fd != null)
                    {
                        foreach (RequestMap.RequestData data in listHttp)
                        {
                            fd.WriteLine(string.Format("{{ \"request_id\": \"{0}\", \"request_time\": {1}, \"url\": \"{2}\" }}", data.m_requestId, data.m_ts, data.m_url));
                        }
                        foreach (RequestMap.RequestData data in listHttps)
                        {
                            fd.WriteLine(string.Format("{{ \"request_id\": \"{0}\", \"request_time\": {1}, \"url\": \"{2}\" }}", data.m_requestId, data.m_ts, data.m_url));
                        }
                    }
                }
                // Runs even when OpenUrlFile returned null; CloseUrlFile then finds no temp file,
                // logs that and returns.
                CloseUrlFile();
            }
            // Either map reporting SERVICE_NOT_RUNNING sends DAEMON_MSG_DISABLE_HTTP_PROXY. A negative answer to
            // that means the service is unreachable, so the IPC is reset.
            if (statusHttps == RequestMap.result.SERVICE_NOT_RUNNING ||
               status == RequestMap.result.SERVICE_NOT_RUNNING)
            {
                if (m_IpcConnected)
                {
                    LoggerLib.Logger.LOG("scan failed - disable http proxy", LoggerLib.Logger.LogLevel.Error);
                    if (GetStatus(IpcMessage.DAEMON_MSG_DISABLE_HTTP_PROXY) < 0) //service is not running or can't connect
                    {
                        RestartIpc();
                    }
                }
            }
        }
        /// <summary>
        /// Runs every timerSeconds (2 s). With IPC disabled it only counts ticks, so the URL
        /// flush and forced GC still happen every 15 ticks (30 s). With IPC enabled it also polls
        /// the service for status, log level, capture dumps, the external proxy and pending file
        /// reloads.
        /// </summary>
        private async void timer_Tick(object state)
        {
            // In this mode no IPC call is made; only the 30-second flush and forced collection
            // run.
            if (m_IpcDisabled)
            {
                flushTickCounter++;
                if (flushTickCounter == flushEveryTicks)
                {
                    flushTickCounter = 0;
                    GC.Collect(2, GCCollectionMode.Forced);
                    flushFailedUrls();
                }
                return;
            }
            // Reconnects after RestartIpc and marks the IPC connected at once; the status poll
            // below detects it if the service still does not answer.
            if (!m_IpcConnected)
            {
                m_SynetorIpc.Restart();
                m_IpcConnected = true;
                await writeToLog(Logger.LogLevel.Trace, "IPC is connected");
            }

            // Port 0 means the proxy is not listening, either because config has no port yet or
            // because ResetEndPoint failed to start. Config is re-read every tick until a port
            // appears, and the service is told DAEMON_MSG_INITIALIZING.
            if (proxyServer.proxyPort == 0)
            {
                // Keeps re-reading config.json while no port is known; fromIpc is false, so only a
                // change of capture mode can ask for a reset.
                var res1 = await ReadConfigFile();
                var status1 = res1.Item1;
                var needReset = res1.Item2;

                if (status1 && proxyServer.proxyPort != 0)
                {
                    // A port has appeared, so endpoints, token, device id and policy are loaded
                    // and the tick goes on to the status poll.
                    ContinueInit();
                }
                else
                {
                    if (needReset)
                    {
                        ResetEndPoint();
                    }
                    // Tells the service the proxy is still initializing. The early return skips
                    // status polling and the flush until a port exists.
                    GetStatus(IpcMessage.DAEMON_MSG_INITIALIZING);
                    return;
                }
            }

            var res = GetStatus(IpcMessage.DAEMON_MSG_STATUS);
            bool prevCheckDnsRecord = m_CheckDnsRecord;
            // Negative means no answer, and DNS checks stop. Example: 11 failed polls in a row,
            // about 22 s, trigger RestartIpc; since the counter is not reset there, every further
            // failure restarts again until a reply arrives.
            if (res < 0)
            {
                m_CheckDnsRecord = false;
                m_NotRunningCounter++;
                if (m_NotRunningCounter > MAX_TIME_NO_ANSWER)
                {
                    await writeToLog(Logger.LogLevel.Error, "Got wrong status from Service: " + res);
                    RestartIpc();
                }
            }
            else
            {
                m_NotRunningCounter = 0;
                // Status 1 turns DNS policy checks off; any other non-negative status turns them
                // on.
                if (res == 1) //std::atomic_load(&_ClientState) == ClientState::CLIENT_STATE_DISABLED
                {
                    if (m_CheckDnsRecord)
                    {
                        await writeToLog(LoggerLib.Logger.LogLevel.Warning, "DNS record will not be checked - client is disabled");
                    }
                    m_CheckDnsRecord = false;
                }
                else
                {
                    if (!m_CheckDnsRecord)
                    {
                        await writeToLog(LoggerLib.Logger.LogLevel.Trace, "DNS record will be checked");
                    }
                    m_CheckDnsRecord = true;
                }
                await writeToLog(LoggerLib.Logger.LogLevel.Debug, "Got Status from Service: " + res);
                int logLevel = GetStatus(IpcMessage.DAEMON_MSG_UI_GET_LOG_LEVEL);
                // Reading the logger's level each tick makes the comparison below be against the
                // level actually in force, not the value from the previous tick.
                m_logLevel = LoggerLib.Logger.GetLogLevel();
                var prevLogLevel = m_logLevel;
                // The service log level codes 3, 4 and 5 map to Info, Trace and Debug.
                // Any other code keeps the current logger level.
                if (logLevel == 3)
                {
                    m_logLevel = LoggerLib.Logger.LogLevel.Info;
                }
                else if (logLevel == 4)
                {
                    m_logLevel = LoggerLib.Logger.LogLevel.Trace;
                }
                else if (logLevel == 5)
                {
                    m_logLevel = LoggerLib.Logger.LogLevel.Debug;
                }
                if (m_logLevel != prevLogLevel)
                {
                    await writeToLog(Logger.LogLevel.Trace, "Got log level from service: " + logLevel);
                    await setLogLevel(m_logLevel);
                    await writeToLog(LoggerLib.Logger.LogLevel.Info, "Changed proxy log_level: " + m_logLevel);
                }

                // An empty or "-1" reply is ignored. A reply without '*' stops the capture and
                // sends STOP_DONE only if a capture was running. A reply whose second '*' part is
                // non-empty starts a capture at that path. conDumpStart is called on every tick
                // while the path keeps coming back, but the start is logged only once.
                String conDumpPath = m_SynetorIpc.ExternalSocketMessageString(IpcMessage.DAEMON_MSG_CONDUMP_GET_PROXY_PCAP_PATH, false, "", false);
                if (!string.IsNullOrEmpty(conDumpPath) && !conDumpPath.Equals("-1"))
                {
                    String[] resAndPcapPath = conDumpPath.Split('*');
                    if (resAndPcapPath.Length == 1)
                    {
                        bool isStarted = proxyServer.isConDumpStart;
                        if (isStarted)
                        {
                            await writeToLog(LoggerLib.Logger.LogLevel.Info, "CONDUMP_STOP");
                        }
                        proxyServer.conDumpStop();
                        if (isStarted)
                        {
                            m_SynetorIpc.ExternalSocketMessageString(IpcMessage.DAEMON_MSG_CONDUMP_STOP_DONE, false, "", false);
                        }
                    }
                    else if (resAndPcapPath.Length >= 2 && !string.IsNullOrEmpty(resAndPcapPath[1]))
                    {
                        if (!proxyServer.isConDumpStart)
                        {
                            await writeToLog(LoggerLib.Logger.LogLevel.Info, "CONDUMP_START: " + resAndPcapPath[1]);
                        }
                        proxyServer.conDumpStart(resAndPcapPath[1]);
                    }
                }

                String externalProxyResult = m_SynetorIpc.ExternalSocketMessageString(IpcMessage.DAEMON_MSG_GET_EXTERNAL_PROXY, false, "", false);
                await writeToLog(LoggerLib.Logger.LogLevel.Trace, "Got external proxy result:" + externalProxyResult);
                bool needReset = false;

                if (string.IsNullOrEmpty(externalProxyResult) || externalProxyResult.Equals("-1"))
                {
                    await writeToLog(LoggerLib.Logger.LogLevel.Trace, "Failed to get external proxy configuration. Ignoring");
                }
                else
                {
                    await writeToLog(LoggerLib.Logger.LogLevel.Trace, "m_externalHttpProxy is " + m_externalHttpProxy?.ToString());
                    var externalProxyResultSlices = externalProxyResult.Split('*');
                    // "0" as the first part turns the external proxy off; a reset is needed only
                    // if one was set.
                    if (externalProxyResultSlices[0] == "0") // external proxy disabled
                    {
                        if (m_externalHttpProxy != null)
                        {
                            m_externalHttpProxy = null;
                            needReset = true;
                        }
                    }
                    else
                    {
                        // Expects a reply like "1*host:port". Without a port part the port stays
                        // -1. If the port does not parse, port is left at 0, not at -1.
                        string[] httpProxyConfigSlices = externalProxyResultSlices[1].Split(':');
                        string hostname = httpProxyConfigSlices[0];
                        int port = -1;
                        if (httpProxyConfigSlices.Length > 1 && !string.IsNullOrEmpty(httpProxyConfigSlices[1]))
                        {
                            int.TryParse(httpProxyConfigSlices[1], out port);
                        }
                        // Endpoints are rebuilt only when the proxy is switched on or off. A
                        // change of host or port only replaces the object that
                        // GetCustomUpStreamProxyFunc returns.
                        if (m_externalHttpProxy == null)
                        {
                            needReset = true;
                        }
                        if (m_externalHttpProxy == null || m_externalHttpProxy.HostName != hostname
                            || m_externalHttpProxy.Port != port)
                        {
                            m_externalHttpProxy = new ExternalProxy
                            {
                                HostName = hostname,
                                Port = port,
                                ProxyType = ExternalProxyType.Http,
                            };
                        }
                    }
                }

                // Reload polling stops once DAEMON_MSG_GET_READ has returned a counter value that was not
                // higher than the last one MAX_TIME_NO_ANSWER times in a row. A higher counter
                // resets m_StopSend to 0 and polling continues.
                if (m_StopSend < MAX_TIME_NO_ANSWER)
                {
                    int res2 = GetStatus(IpcMessage.DAEMON_MSG_GET_READ);
                    // Replies 1, 2 and 3 request a reload of config, token or policy, and each is
                    // acknowledged with its DONE message. The config acknowledgement needs a
                    // successful read and the policy acknowledgement a found policy; the token
                    // acknowledgement is always sent.
                    if (res2 == 1) //config
                    {
                        // fromIpc is true here, so a changed port also asks for an endpoint reset.
                        var res1 = await ReadConfigFile(true);
                        var status1 = res1.Item1;
                        needReset = needReset || res1.Item2;
                        if (status1)
                        {
                            GetStatus(IpcMessage.DAEMON_MSG_CONFIG_DONE);
                        }
                    }
                    else if (res2 == 2) //auth
                    {
                        ReadAuthFile();
                        GetStatus(IpcMessage.DAEMON_MSG_TOKEN_DONE);
                    }
                    else if (res2 == 3) //policy
                    {
                        var status1 = await ReadPolicyFile();
                        if (status1)
                        {
                            GetStatus(IpcMessage.DAEMON_MSG_POLICY_DONE);
                        }
                    }
                    else
                    {
                        await writeToLog(Logger.LogLevel.Debug, "MSG_GET_READ got: " + res2);
                        // Any other reply is a counter: a value above the highest seen resets the
                        // stale count, and an equal or lower one adds to it.
                        if (res2 > m_CounterFromClient)
                        {
                            m_CounterFromClient = res2;
                            m_StopSend = 0;
                        }
                        else
                        {
                            m_StopSend++;
                        }
                    }
                }
                // One reset covers both an external-proxy change and a config reload in the same
                // tick.
                if (needReset)
                {
                    ResetEndPoint();
                }
            }
            // Runs every 15 ticks (30 s) on ticks that reach this point; ticks that returned early
            // while the port was 0 do not count.
            flushTickCounter++;
            if (flushTickCounter == flushEveryTicks)
            {
                flushTickCounter = 0;
                GC.Collect(2, GCCollectionMode.Forced);
                flushFailedUrls();
            }
            // Compared with the value from before the status poll, so a change of state is logged
            // once, on the tick that causes it.
            if (prevCheckDnsRecord != m_CheckDnsRecord)
            {
                await writeToLog(Logger.LogLevel.Info, string.Format("Client state changed. Text record {0}", m_CheckDnsRecord ? "will be checked" : "check will be skipped"));
            }
        }
        /// <summary>
        /// Creates the folder if needed and deletes the files at its top level; subfolders are left
        /// alone. A failure in either step is logged and does not stop the other.
        /// </summary>
        private void createCleanDirectory(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception e)
            {
                LoggerLib.Logger.LOG("Failed to create directory (" + dir + "): " + e.Message + ": " +
                                     e.InnerException?.Message);
            }

            try
            {
                DirectoryInfo di = new DirectoryInfo(dir);
                di.GetFiles().ToList().ForEach(f => f.Delete());
            }
            catch (Exception e)
            {
                LoggerLib.Logger.LOG("Failed to clean directory (" + dir + "): " + e.Message + ": " +
                                     e.InnerException?.Message);
            }
        }
        private void initUrlFolder() 
        {
            LoggerLib.Logger.LOG("initUrlFolder");
            // Both folders sit under the logger's default directory; files are written in the tmp
            // folder and only moved to the other once closed.
            m_UrlPathTmp = Path.Combine(LoggerLib.Logger.GetDefaultDirPath(), "synetor_FailedURLF_tmp");
            m_UrlPath = Path.Combine(LoggerLib.Logger.GetDefaultDirPath(), "synetor_FailedURLF");
            createCleanDirectory(m_UrlPathTmp);
            createCleanDirectory(m_UrlPath);
            LoggerLib.Logger.LOG("finished initUrlFolder");
        }
        /// <summary>
        /// Moves the finished file into the done folder, so that folder only ever receives complete
        /// files; a failed move leaves the file in tmp and is logged.
        /// </summary>
        private void CloseUrlFile()
        {
            if (!File.Exists(Path.Combine(m_UrlPathTmp, m_UrlFileName)))
            {
                LoggerLib.Logger.LOG("failed_url temp file doesn't exist");
                return;
            }
            try
            {
                File.Move(Path.Combine(m_UrlPathTmp, m_UrlFileName), Path.Combine(m_UrlPath, m_UrlFileName));
            }
            catch (Exception e)
            {
                LoggerLib.Logger.LOG("Failed to move failed_url file to done directory: " + e.Message + ": " +
                                     e.InnerException?.Message);
            }
        }
        private LoggerLib.Writer OpenUrlFile()
        {
            LoggerLib.Writer writer = null;
            // Whole seconds since the Unix epoch name the file; for example, 90 seconds after the
            // epoch gives "90". Flushes are 30 s apart, so the names differ between flushes.
            int ts = (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

            m_UrlFileName = ts.ToString();
            try
            {
                // On failure the error is logged and null is returned; flushFailedUrls then writes
                // nothing.
                writer = LoggerLib.Logger.CreateWriterStandAlone(m_UrlFileName, m_UrlPathTmp, null, true, false);
            }
            catch (Exception e)
            {
                LoggerLib.Logger.LOG("Failed to create failed_url file: " + e.Message + ": " + e.InnerException?.Message);
            }
            return writer;
        }
    }
}
