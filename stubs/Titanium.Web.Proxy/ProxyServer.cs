// Stand-in for the maker's fork of the Titanium.Web.Proxy engine, which ProxyCtrl drives and which
// no registry serves. It holds only the members ProxyController uses, and does their work without
// ever decrypting: explicit end points (CONNECT tunnels and absolute-URI requests), the external
// proxy end point (which also reads the SNI inside each tunnel) and the transparent end point
// (redirected TLS, routed by SNI); upstreams are the gateway (proxyHost, over TLS, with the proxy
// token), another HTTP proxy, or the target itself, whose name is resolved through the agent's DNS.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using LoggerLib;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Exceptions;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;
using Titanium.Web.Proxy.Network;

namespace Titanium.Web.Proxy
{
    public class ProxyServer
    {
        readonly List<ProxyEndPoint> endPoints = new List<ProxyEndPoint>();
        readonly List<TcpListener> listeners = new List<TcpListener>();
        readonly ConcurrentDictionary<int, TcpClient> connections = new ConcurrentDictionary<int, TcpClient>();
        int lastConnectionId;
        RequestMap httpsRequestMap = new RequestMap();
        string conDumpFolder;
        readonly object conDumpLock = new object();

        /// <summary>
        /// The three trust arguments are ignored, as no root certificate is made; in Titanium they
        /// decide where its root certificate is trusted.
        /// </summary>
        public ProxyServer(bool userTrustRootCertificate = true, bool machineTrustRootCertificate = false, bool trustRootCertificateAsAdmin = false) { }

        public CertificateManager CertificateManager { get; } = new CertificateManager();
        public Func<Exception, Task> ExceptionFunc { get; set; }
        /// <summary>Asked for every request and tunnel; null means connect to the target itself.</summary>
        public Func<SessionEventArgsBase, Task<ExternalProxy>> GetCustomUpStreamProxyFunc { get; set; }

        public event AsyncEventHandler<SessionEventArgs> BeforeRequest;
        public event AsyncEventHandler<SessionEventArgs> AfterResponse;
        public event AsyncEventHandler<CertificateValidationEventArgs> ServerCertificateValidationCallback;
        public event AsyncEventHandler<GeneralEventArgs> OnGeneralEvent;

        // Settings the controller writes. Those whose effect needs what this engine does not do
        // (connection pools, worker threads, gateway fallbacks) are kept as they are set.
        public bool ForwardToUpstreamGateway { get; set; }
        public bool EnableConnectionPool { get; set; }
        public int ThreadPoolWorkerThread { get; set; }
        public bool FallbackIpOnFailure { get; set; }
        public int ConnectTimeOutSeconds { get; set; } = 10;
        public string ProxyVersion { get; set; }
        public string ProxyPolicy { get; set; }
        public string Token { get; set; }
        public string proxyHost { get; set; }
        public int proxyPort { get; set; }
        public string localProxyIpv4 { get; set; }
        public string proxyProbeUrl { get; set; }
        public string transparentCaptureProbeAddress { get; set; }
        public bool resolveNevadaThroughOs { get; set; }
        public Logger.LogLevel LogLevel { get; set; } = Logger.LogLevel.Info;
        /// <summary>Takes the plain HTTP requests that reach a transparent end point.</summary>
        public ExplicitProxyEndPoint mDummyExplicitProxyEndPoint { get; set; }

        public bool ProxyRunning { get; private set; }
        public ReadOnlyCollection<ProxyEndPoint> ProxyEndPoints => endPoints.AsReadOnly();

        public void AddEndPoint(ProxyEndPoint endPoint)
        {
            if (endPoints.Any(e => e.IpAddress.Equals(endPoint.IpAddress) && e.Port == endPoint.Port))
                throw new Exception("Cannot add another endpoint to same port & ip address");
            // An end point added while the proxy runs gets no listener until Start; Titanium
            // starts listening on it at once.
            endPoints.Add(endPoint);
        }

        /// <summary>
        /// Removing stops no listener, and an end point that was not added is ignored; Titanium
        /// stops its listener and throws for an unknown one.
        /// </summary>
        public void RemoveEndPoint(ProxyEndPoint endPoint) => endPoints.Remove(endPoint);

        public void Start()
        {
            // There is no check for a proxy already running, on which Titanium throws.
            foreach (var endPoint in endPoints)
            {
                var listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                listeners.Add(listener);
                ProxyRunning = true;
                _ = Accept(listener, endPoint);
                Log(Logger.LogLevel.Info, $"listening on {endPoint.IpAddress}:{endPoint.Port} ({endPoint.GetType().Name})");
            }
        }

        /// <summary>Closes the listeners and connections and drops the end points.</summary>
        public void Stop()
        {
            foreach (var listener in listeners)
                listener.Stop();
            listeners.Clear();
            foreach (var connection in connections.Values)
                connection.Close();
            connections.Clear();
            endPoints.Clear();
            ProxyRunning = false;
            Log(Logger.LogLevel.Info, "stopped");
        }

        public bool IsInternalDomain(string domain)
        {
            string Host(string address) => string.IsNullOrEmpty(address) ? null
                : Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Host : address.Split(':')[0];
            return domain != null && new[] { proxyHost, Host(proxyProbeUrl), Host(transparentCaptureProbeAddress) }
                .Any(h => string.Equals(h, domain.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
        }

        public string GetHostNameForLog(string hostName) => string.IsNullOrEmpty(hostName) ? "N/A" : hostName;

        // ---- The engine's HTTPS request map.

        public void initHttpsRequestMap() => httpsRequestMap = new RequestMap(text => Log(Logger.LogLevel.Debug, text));
        public void addId(int id, string domain, string requestId) => httpsRequestMap.addId(id, domain, requestId);
        public bool GetData(int id, out RequestMap.RequestData data) => httpsRequestMap.GetData(id, out data);
        public void setIdInTunnel(int id) => httpsRequestMap.setIdInTunnel(id);
        public void SetRequestMapThreshold(int seconds) => httpsRequestMap.SetThreshold(seconds);
        public RequestMap.result scanHttpsRequestMap(out List<RequestMap.RequestData> failed) => httpsRequestMap.scan(out failed);

        // ---- The connection dump: one line per connection sent to an upstream.

        public bool isConDumpStart => conDumpFolder != null;

        public void conDumpStart(string folder)
        {
            Directory.CreateDirectory(folder);
            conDumpFolder = folder;
        }

        public void conDumpStop() => conDumpFolder = null;

        void ConDump(SessionEventArgsBase e, string host, int port, string route)
        {
            var folder = conDumpFolder;
            if (folder == null)
                return;
            lock (conDumpLock)
                File.AppendAllText(Path.Combine(folder, "proxy_connections.txt"),
                    $"{Logger.GetFormattedTime(DateTime.Now)},{e.ClientRemoteEndPoint.Port},{host},{port},{route}{Environment.NewLine}");
        }

        // ---- Connections.

        void Log(Logger.LogLevel level, string text, [CallerMemberName] string method = "", [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            if (level <= LogLevel)
                OnGeneralEvent?.Invoke(this, new GeneralEventArgs { eventType = GeneralEventArgs.EventType.LOG, logLevel = level, str = text, callingMethod = method, callingFilePath = file, callingFileLineNumber = line });
        }

        async Task Report(Exception e)
        {
            if (ExceptionFunc != null)
                await ExceptionFunc(e);
        }

        /// <summary>Runs the handlers one after the other; with abort, a handler's exception ends the connection.</summary>
        async Task Fire<T>(AsyncEventHandler<T> handlers, T e, bool abort = false)
        {
            if (handlers == null)
                return;
            foreach (AsyncEventHandler<T> handler in handlers.GetInvocationList())
            {
                try { await handler(this, e); }
                catch (Exception ex) when (!abort) { await Report(ex); }
            }
        }

        async Task Accept(TcpListener listener, ProxyEndPoint endPoint)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(client, endPoint));
            }
        }

        async Task Handle(TcpClient client, ProxyEndPoint endPoint)
        {
            var id = Interlocked.Increment(ref lastConnectionId);
            connections[id] = client;
            try
            {
                using (client)
                {
                    var from = (IPEndPoint)client.Client.RemoteEndPoint;
                    if (endPoint is TransparentProxyEndPoint transparent)
                        await Transparent(id, from, client.GetStream(), transparent);
                    else
                        await Explicit(id, from, client.GetStream(), (ExplicitProxyEndPoint)endPoint);
                }
            }
            catch (Exception e)
            {
                Log(Logger.LogLevel.Trace, $"connection {id} ended: {e.Message}");
                await Report(e);
            }
            finally
            {
                connections.TryRemove(id, out _);
            }
        }

        async Task Explicit(int id, IPEndPoint from, Stream s, ExplicitProxyEndPoint endPoint)
        {
            var head = await HttpHead.Read(s);
            if (head == null)
                return;
            var first = head[0].Split(' ');
            if (first[0] == "CONNECT")
                await Tunnel(id, from, s, endPoint, head);
            else
                await Plain(id, from, s, head);
        }

        static bool IsHttp(ClientHelloInfo hello) => hello != null && hello.Protocols.Any(p => p.StartsWith("http") || p == "h2");

        async Task Tunnel(int id, IPEndPoint from, Stream s, ExplicitProxyEndPoint endPoint, List<string> head)
        {
            var first = head[0].Split(' ');
            var request = new ConnectRequest { Method = "CONNECT", RequestUri = new Uri("https://" + first[1] + "/"), HttpVersion = first.Length > 2 ? first[2] : "HTTP/1.1" };
            HttpHead.Headers(head, request.Headers);
            var e = new TunnelConnectSessionEventArgs(id, from, new HttpWebClient(request));
            var host = request.RequestUri.Host;
            var port = request.RequestUri.Port;
            Log(Logger.LogLevel.Trace, $"[h:{id}] CONNECT {GetHostNameForLog(host)}:{port}");
            await Fire(endPoint.TunnelRequestHandlers, e);
            if (e.DenyConnect)
            {
                // A denied tunnel is always answered 403, and Finish replaces any status a handler
                // set; Titanium keeps a status already set and uses 403 only when there is none.
                await Finish(e, endPoint, s, 403);
                return;
            }

            Stream client = s;
            var external = endPoint is ExternalProxyEndPoint;
            if (external)
            {
                await HttpHead.Write(s, "HTTP/1.1 200 Connection Established\r\n\r\n");
                var (bytes, hello) = await ClientHello.Read(s);
                request.ClientHelloInfo = hello;
                client = new PrefixedStream(bytes, s);
                var ssl = new BeforeSslAuthenticateEventArgs(id, hello?.ServerName, IsHttp(hello));
                await Fire(endPoint.SslHandlers, ssl, abort: true);
                if (ssl.ClientUserData != null)
                    e.UserData = ssl.ClientUserData;
            }

            Stream upstream;
            int status;
            try
            {
                (upstream, status) = await Open(e, host, port, null);
            }
            catch (Exception ex)
            {
                await Finish(e, endPoint, external ? null : s, ex is TimeoutException ? 504 : 502);
                throw;
            }
            using (upstream)
            {
                if (status != 200)
                {
                    await Finish(e, endPoint, external ? null : s, status);
                    return;
                }
                await Finish(e, endPoint, external ? null : s, 200);
                httpsRequestMap.RemoveId(id);
                await Relay(client, upstream);
            }
        }

        /// <summary>Gives the tunnel's final status to the handlers, then to the client when it still waits for it.</summary>
        async Task Finish(TunnelConnectSessionEventArgs e, ExplicitProxyEndPoint endPoint, Stream client, int status)
        {
            e.HttpClient.Response.StatusCode = status;
            e.HttpClient.Response.StatusDescription = status == 200 ? "Connection Established" : HttpHead.Reason(status);
            await Fire(endPoint.TunnelResponseHandlers, e);
            if (client != null)
            {
                if (status == 200)
                    await HttpHead.Write(client, "HTTP/1.1 200 Connection Established\r\n\r\n");
                else
                    await HttpHead.Answer(client, status, e.HttpClient.Response.StatusDescription, "");
            }
        }

        async Task Plain(int id, IPEndPoint from, Stream s, List<string> head)
        {
            var first = head[0].Split(' ');
            var request = new Request { Method = first[0], HttpVersion = first.Length > 2 ? first[2] : "HTTP/1.1" };
            HttpHead.Headers(head, request.Headers);
            request.RequestUri = first[1].StartsWith("/") ? new Uri("http://" + request.Headers.Get("Host") + first[1]) : new Uri(first[1]);
            // Only a Content-Length body is read; a chunked request body, which Titanium handles,
            // is not read here.
            var length = int.TryParse(request.Headers.Get("Content-Length"), out var n) ? n : 0;
            var body = new byte[length];
            for (int got = 0, r; got < length && (r = await s.ReadAsync(body, got, length - got)) > 0;)
                got += r;

            var e = new SessionEventArgs(id, from, new HttpWebClient(request));
            Log(Logger.LogLevel.Trace, $"[h:{id}] {request.Method} {GetHostNameForLog(request.RequestUri.Host)}:{request.RequestUri.Port}");
            await Fire(BeforeRequest, e);
            if (e.OkBody != null)
            {
                var status = e.HttpClient.Response.StatusCode;
                await HttpHead.Answer(s, status, HttpHead.Reason(status), e.OkBody);
                return;
            }

            Stream upstream;
            int code;
            try
            {
                (upstream, code) = await Open(e, request.RequestUri.Host, request.RequestUri.Port, body);
            }
            catch (Exception)
            {
                e.HttpClient.Response.StatusCode = 502;
                await HttpHead.Answer(s, 502, "Bad Gateway", "");
                await Fire(AfterResponse, e);
                throw;
            }
            using (upstream)
            {
                var answer = await HttpHead.Read(upstream);
                (e.HttpClient.Response.StatusCode, e.HttpClient.Response.StatusDescription) = HttpHead.Status(answer);
                var status = e.HttpClient.Response.StatusCode;
                if (status == 0 || (status >= 200 && status < 400))
                    httpsRequestMap.RemoveId(id);
                await Fire(AfterResponse, e);
                if (answer == null)
                {
                    await HttpHead.Answer(s, 502, "Bad Gateway", "");
                    return;
                }
                // Every request gets its own connections and the answer closes them; Titanium
                // keeps a client connection open for further requests.
                await HttpHead.Write(s, string.Join("\r\n", answer.Where(l => !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))) + "\r\nConnection: close\r\n\r\n");
                await upstream.CopyToAsync(s);
            }
        }

        async Task Transparent(int id, IPEndPoint from, Stream s, TransparentProxyEndPoint endPoint)
        {
            var (bytes, hello) = await ClientHello.Read(s);
            if (hello == null && bytes.Length > 0 && bytes[0] != 0x16 && mDummyExplicitProxyEndPoint != null)
            {
                await Explicit(id, from, new PrefixedStream(bytes, s), mDummyExplicitProxyEndPoint);
                return;
            }
            if (string.IsNullOrEmpty(hello?.ServerName))
                throw new RedirectContextException($"[h:{id}] no server name in the ClientHello from {from}");
            var ssl = new BeforeSslAuthenticateEventArgs(id, hello.ServerName, IsHttp(hello));
            await Fire(endPoint.SslHandlers, ssl, abort: true);

            var request = new ConnectRequest { Method = "CONNECT", RequestUri = new Uri($"https://{hello.ServerName}:443/"), ClientHelloInfo = hello };
            var e = new TunnelConnectSessionEventArgs(id, from, new HttpWebClient(request)) { UserData = ssl.ClientUserData };
            var (upstream, status) = await Open(e, hello.ServerName, 443, null);
            using (upstream)
            {
                if (status != 200)
                    return;
                httpsRequestMap.RemoveId(id);
                await upstream.WriteAsync(bytes, 0, bytes.Length);
                await Relay(s, upstream);
            }
        }

        static async Task Relay(Stream client, Stream upstream)
        {
            var up = client.CopyToAsync(upstream);
            var down = upstream.CopyToAsync(client);
            await Task.WhenAny(up, down);
        }

        // ---- Upstreams.

        async Task<IPAddress> Resolve(string host, bool throughOs = false)
        {
            if (IPAddress.TryParse(host.Trim('[', ']'), out var literal))
                return literal;
            if (throughOs)
                return (await Dns.GetHostAddressesAsync(host)).First();
            var dns = new LookupClient(new LookupClientOptions(new IPEndPoint(IPAddress.Parse(localProxyIpv4), 53)) { Timeout = TimeSpan.FromSeconds(ConnectTimeOutSeconds), Retries = 1, UseCache = false });
            var answer = await dns.QueryAsync(host, QueryType.A);
            return answer.Answers.ARecords().FirstOrDefault()?.Address ?? throw new SocketException((int)SocketError.HostNotFound);
        }

        async Task<Stream> Connect(SessionEventArgsBase e, string host, int port, bool throughOs = false)
        {
            var address = await Resolve(host, throughOs);
            e.TimeLine["Dns Resolved"] = DateTime.Now;
            var tcp = new TcpClient(address.AddressFamily);
            var connect = tcp.ConnectAsync(address, port);
            if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(ConnectTimeOutSeconds))) != connect)
            {
                tcp.Dispose();
                throw new TimeoutException($"connecting to {GetHostNameForLog(host)}:{port} timed out");
            }
            await connect;
            e.TimeLine["Connection Established"] = DateTime.Now;
            return tcp.GetStream();
        }

        async Task<Stream> Gateway(SessionEventArgsBase e, ExternalProxy gateway)
        {
            var stream = await Connect(e, gateway.HostName, gateway.Port, resolveNevadaThroughOs);
            var errors = SslPolicyErrors.None;
            var tls = new SslStream(stream, false, (sender, certificate, chain, found) => { errors = found; return true; });
            await tls.AuthenticateAsClientAsync(gateway.HostName);
            var judged = new CertificateValidationEventArgs(tls.RemoteCertificate, errors);
            await Fire(ServerCertificateValidationCallback, judged);
            // With no handler, IsValid stays false and every gateway certificate is refused;
            // Titanium, with no handler, accepts a certificate that has no policy errors.
            if (!judged.IsValid)
            {
                tls.Dispose();
                throw new AuthenticationException($"the certificate of {gateway.HostName} was refused: {errors}");
            }
            return tls;
        }

        /// <summary>
        /// Connects a request (body not null) or a tunnel to its target, through the upstream the
        /// controller chooses. Gives the stream and, for a tunnel, the status it was answered.
        /// </summary>
        async Task<(Stream Stream, int Status)> Open(SessionEventArgsBase e, string host, int port, byte[] body)
        {
            var upstream = GetCustomUpStreamProxyFunc == null ? null : await GetCustomUpStreamProxyFunc(e);
            var toGateway = upstream != null && string.Equals(upstream.HostName, proxyHost, StringComparison.OrdinalIgnoreCase);
            var route = upstream == null ? "direct" : toGateway ? "gateway" : "external";
            Log(Logger.LogLevel.Trace, $"[h:{e.getClientConnectionInternalRequestId()}] {GetHostNameForLog(host)}:{port} via {route} {upstream}");
            var stream = upstream == null ? await Connect(e, host, port) : toGateway ? await Gateway(e, upstream) : await Connect(e, upstream.HostName, upstream.Port);
            ConDump(e, host, port, route);

            var proxyHeaders = toGateway ? $"Proxy-Authorization: Bearer {Token}\r\nX-Proxy-Policy: {ProxyPolicy}\r\nX-Proxy-Version: {ProxyVersion}\r\n" : "";
            if (body == null)
            {
                if (upstream == null)
                    return (stream, 200);
                await HttpHead.Write(stream, $"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n{proxyHeaders}\r\n");
                var answer = await HttpHead.Read(stream);
                var status = HttpHead.Status(answer).Code;
                return (stream, status == 0 ? 502 : status);
            }

            var request = e.HttpClient.Request;
            var target = upstream == null ? request.RequestUri.PathAndQuery : request.RequestUri.AbsoluteUri;
            var headers = string.Concat(request.Headers.All
                .Where(h => !h.Key.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                .Select(h => $"{h.Key}: {h.Value}\r\n"));
            await HttpHead.Write(stream, $"{request.Method} {target} {request.HttpVersion}\r\n{headers}{proxyHeaders}Connection: close\r\n\r\n");
            await stream.WriteAsync(body, 0, body.Length);
            await stream.FlushAsync();
            return (stream, 0);
        }
    }
}
