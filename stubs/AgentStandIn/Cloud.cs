// The agent's DNS and the cloud side: the web server of the probe and sign-in URLs, the TLS gateway
// (a forward proxy that wants the proxy token) and an external plain HTTP proxy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DNS.Client.RequestResolver;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using DNS.Server;

namespace AgentStandIn
{
    sealed class Cloud : IRequestResolver
    {
        readonly Settings settings;
        readonly Agent agent;

        public Cloud(Settings settings, Agent agent)
        {
            this.settings = settings;
            this.agent = agent;
        }

        // ---- DNS: an A record and a TXT record with the name's policy action, for names in the zone.

        public Task ServeDns(IPEndPoint at) => new DnsServer(this).Listen(at);

        public Task<IResponse> Resolve(IRequest request, CancellationToken cancellationToken = default)
        {
            var response = Response.FromRequest(request);
            foreach (var question in response.Questions)
            {
                var name = question.Name.ToString();
                if (!settings.Zone.TryGetValue(name.TrimEnd('.'), out var entry))
                {
                    response.ResponseCode = ResponseCode.NameError;
                    continue;
                }
                if (question.Type == RecordType.A)
                    response.AnswerRecords.Add(new IPAddressResourceRecord(question.Name, entry.Address, TimeSpan.FromSeconds(30)));
                var txt = new TextResourceRecord(question.Name, new List<CharacterString> { new CharacterString(entry.Action) }, TimeSpan.FromSeconds(30));
                if (question.Type == RecordType.TXT)
                    response.AnswerRecords.Add(txt);
                else
                    response.AdditionalRecords.Add(txt);
                agent.Cache(name.TrimEnd('.'), entry.Action);
                agent.Log($"dns {question.Type} {name} -> {entry.Address} {entry.Action}");
            }
            return Task.FromResult<IResponse>(response);
        }

        // ---- A small HTTP/1.1 reader shared by the web server and both proxies.

        sealed class HttpHead
        {
            public string Method, Target, Version;
            public List<(string Name, string Value)> Headers = new List<(string, string)>();
            public string this[string name] => Headers.Find(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        static async Task<HttpHead> ReadHead(Stream s)
        {
            var line = new StringBuilder();
            var lines = new List<string>();
            var one = new byte[1];
            while (true)
            {
                if (await s.ReadAsync(one, 0, 1) == 0)
                    return null;
                if (one[0] == '\n')
                {
                    var text = line.ToString().TrimEnd('\r');
                    line.Clear();
                    if (text.Length == 0)
                        break;
                    lines.Add(text);
                }
                else
                    line.Append((char)one[0]);
            }
            var first = lines[0].Split(' ');
            var head = new HttpHead { Method = first[0], Target = first[1], Version = first.Length > 2 ? first[2] : "HTTP/1.1" };
            for (int i = 1; i < lines.Count; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                    head.Headers.Add((lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
            }
            return head;
        }

        static async Task Answer(Stream s, int status, string reason, string body, string type = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(head));
            await s.WriteAsync(bytes);
            await s.FlushAsync();
        }

        async Task Listen(IPEndPoint at, Func<Stream, IPEndPoint, Task> serve)
        {
            var listener = new TcpListener(at);
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await serve(client.GetStream(), (IPEndPoint)client.Client.RemoteEndPoint); }
                        catch (Exception e) when (e is IOException || e is SocketException || e is System.Security.Authentication.AuthenticationException) { }
                        catch (Exception e) { agent.Log($"{at.Port}: {e.GetType().Name} {e.Message}"); }
                    }
                });
            }
        }

        // ---- The web server: the probe URL and the user's sign-in session.

        public Task ServeWeb(IPEndPoint at, bool tls = false) => Listen(at, async (plain, from) =>
        {
            var s = plain;
            if (tls)
            {
                var secure = new SslStream(plain);
                await secure.AuthenticateAsServerAsync(Certificate());
                s = secure;
            }
            var head = await ReadHead(s);
            if (head == null)
                return;
            var path = head.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(head.Target).PathAndQuery : head.Target;
            path = path.Split('?')[0];
            agent.Log($"web {at.Address} {head.Method} {head.Target} host {head["Host"]}");
            var user = settings.Text("user");
            switch (path)
            {
                case "/probe":
                    await Answer(s, 200, "OK", "probe ok " + head["Host"]);
                    break;
                case "/login":
                    agent.Session(true);
                    await Answer(s, 200, "OK", $"{{\"user\":\"{user}\",\"session\":\"active\"}}", "application/json");
                    break;
                case "/logout":
                    var wasActive = agent.Session(false);
                    await Answer(s, 200, "OK", $"{{\"user\":\"{user}\",\"session\":\"ended\",\"wasActive\":{wasActive.ToString().ToLowerInvariant()}}}", "application/json");
                    break;
                case "/userstatus":
                    await Answer(s, 200, "OK", $"{{\"user\":\"{user}\",\"session\":\"{(agent.Now.SessionActive ? "active" : "ended")}\"}}", "application/json");
                    break;
                default:
                    await Answer(s, 404, "Not Found", "no such page " + path);
                    break;
            }
        });

        // ---- Forward proxies: CONNECT tunnels and absolute-URI requests, to targets of this machine.

        async Task Forward(Stream client, HttpHead head, string name)
        {
            string host;
            int port;
            string rest = null;
            if (head.Method == "CONNECT")
            {
                var colon = head.Target.LastIndexOf(':');
                host = head.Target.Substring(0, colon);
                port = int.Parse(head.Target.Substring(colon + 1));
            }
            else
            {
                var uri = new Uri(head.Target);
                host = uri.Host;
                port = uri.Port;
                rest = uri.PathAndQuery;
            }
            var address = settings.Resolve(host);
            agent.Log($"{name} {head.Method} {head.Target} -> {address?.ToString() ?? "unknown"}");
            if (address == null)
            {
                await Answer(client, 502, "Bad Gateway", "unknown host " + host);
                return;
            }
            using var upstream = new TcpClient();
            await upstream.ConnectAsync(address, port);
            var target = upstream.GetStream();
            if (rest == null)
                await client.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
            else
            {
                var request = new StringBuilder($"{head.Method} {rest} {head.Version}\r\n");
                foreach (var (n, v) in head.Headers)
                    if (!n.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !n.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                        request.Append($"{n}: {v}\r\n");
                request.Append("Connection: close\r\n\r\n");
                await target.WriteAsync(Encoding.ASCII.GetBytes(request.ToString()));
            }
            await client.FlushAsync();
            var up = client.CopyToAsync(target);
            var down = target.CopyToAsync(client);
            await Task.WhenAny(up, down);
            await down.ContinueWith(_ => { });
        }

        X509Certificate2 certificate;

        X509Certificate2 Certificate()
        {
            if (certificate != null)
                return certificate;
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=nevada.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var name in settings.Zone.Keys)
                names.AddDnsName(name);
            names.AddIpAddress(settings.Address);
            request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            return certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        public Task ServeGateway(IPEndPoint at)
        {
            Certificate();
            return Listen(at, async (s, from) =>
            {
                using var tls = new SslStream(s);
                await tls.AuthenticateAsServerAsync(Certificate());
                var head = await ReadHead(tls);
                if (head == null)
                    return;
                var token = head["Proxy-Authorization"];
                if (token != "Bearer " + settings.Text("proxyToken"))
                {
                    agent.Log($"gateway {head.Method} {head.Target}: proxy token refused");
                    await Answer(tls, 403, "Forbidden", "proxy token refused");
                    return;
                }
                await Forward(tls, head, "gateway");
            });
        }

        public Task ServeExternalProxy(IPEndPoint at) => Listen(at, async (s, from) =>
        {
            var head = await ReadHead(s);
            if (head != null)
                await Forward(s, head, "external proxy");
        });
    }
}
