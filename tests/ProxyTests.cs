using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Msg = SynetorIpcLib.SynetorIpc.IpcMessage;

namespace PartsTests
{
    /// <summary>ProxySvc, through ProxyCtrl and the proxy engine stand-in, against the agent stand-in.</summary>
    public class ProxyTests : IClassFixture<Agent>
    {
        /// <summary>Testing mode that takes the gateway's self-signed certificate.</summary>
        const string SkipCertificate = "{\"SkipProxyCertValidation\": true}";
        /// <summary>
        /// One agent serves the whole class and its log keeps growing, so tests take counts before
        /// acting.
        /// </summary>
        readonly Agent agent;

        public ProxyTests(Agent agent) => this.agent = agent;

        public static TheoryData<string> Services => new() { "004_ProxySvc", "012_ProxySvc" };

        static (int Code, string Output) SendCmd(params string[] args)
        {
            // The native build with testing on, so testing flags such as -r and -R are accepted.
            using var part = new Part("006_SendCmd", "SendCmd");
            part.Settings("testing.json", "{\"IsTestingOnly\": true}");
            return part.Run(args);
        }

        /// <summary>
        /// The text the agent's log shows when it answers message m.
        /// </summary>
        static string Replied(Msg m) => $"-> {(int)m}|";

        string[] Events => agent.State["Events"].Values<string>().ToArray();

        [Theory, MemberData(nameof(Services))]
        public void ProxySvc_starts_listens_polls_the_agent_and_stops(string folder)
        {
            // Counted before start, so six further polls show that the proxy keeps polling.
            var polls = agent.Count("6500");
            using var proxy = new Proxy(folder);
            Assert.Contains("Listening on 'ExplicitProxyEndPoint' endpoint at Ip 127.0.0.1 and port: 8080", proxy.Log);
            Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe"));
            agent.WaitFor("6500", polls + 6);
            proxy.Stop();
            // Only the service build is stopped by signal and gets to log its stop; the other is
            // killed.
            if (folder == "012_ProxySvc")
                Assert.Contains("Stop Proxy", proxy.Log);
            // Once stopped, nothing listens on the port.
            Assert.StartsWith("failed", Proxy.Get("http://allowed.test:8480/probe"));
        }

        [Fact]
        public void ProxySvc_starts_listening_once_its_busy_port_is_free()
        {
            // Holds port 8080 first. The proxy must log the failure, retry, and listen once the
            // port is freed, without a restart.
            using var busy = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 8080);
            busy.Start();
            using var proxy = new Proxy("004_ProxySvc");
            proxy.WaitFor("Got exception starting Proxy Server");
            busy.Stop();
            proxy.WaitFor("Listening on 'ExplicitProxyEndPoint'");
            Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe"));
        }

        [Fact]
        public void ProxySvc_without_a_port_tells_the_agent_it_is_initializing_until_config_gives_one()
        {
            // Without a port the proxy tells the agent it is initializing. Writing a port to the
            // config later lets it start listening.
            using var proxy = new Proxy("004_ProxySvc", c => c.Remove("httpProxyPort"));
            Assert.Contains("Proxy port is not configured, aborting initialization", proxy.Log);
            agent.WaitFor(Replied(Msg.DAEMON_MSG_INITIALIZING));
            Assert.Contains("DAEMON_MSG_INITIALIZING", Events);
            Proxy.Config(c => c["httpProxyPort"] = 8080);
            proxy.WaitFor("Listening on 'ExplicitProxyEndPoint'");
            Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe"));
        }

        [Fact]
        public void ProxySvc_blocks_allows_and_tunnels_per_domain_action()
        {
            using var proxy = new Proxy("004_ProxySvc", testing: SkipCertificate);
            // ETPB: a 401 page for HTTP, a denied CONNECT.
            Assert.StartsWith("401 <!DOCTYPE html><html><body><h1>Website Blocked</h1>", Proxy.Get("http://blocked.test:8480/probe"));
            Assert.Contains("403", Proxy.Get("https://blocked.test/probe"));
            // ETPA: straight to the target.
            Assert.Equal("200 probe ok allowed.test", Proxy.Get("https://allowed.test/probe"));
            // The agent's web server saw the request, so it went direct.
            Assert.Contains("web 127.0.0.2 GET /probe host allowed.test", agent.Log);
            // ETPI: through the gateway, which checks the token.
            Assert.Equal("200 probe ok tunnel.test", Proxy.Get("https://tunnel.test/probe"));
            Assert.Contains("gateway CONNECT tunnel.test:443 -> 127.0.0.4", agent.Log);
            Assert.Equal("200 probe ok tunnel.test:8480", Proxy.Get("http://tunnel.test:8480/probe"));
            Assert.Contains("gateway GET http://tunnel.test:8480/probe -> 127.0.0.4", agent.Log);
        }

        [Fact]
        public void ProxySvc_logs_a_token_check_when_the_gateway_refuses_the_token()
        {
            // A stale token makes the gateway refuse with 403, and the proxy then logs the token
            // as expired.
            using var proxy = new Proxy("004_ProxySvc", testing: SkipCertificate, files: folder =>
                File.WriteAllText(Path.Combine(folder, "authorize.json"), "{\"auth_token_proxy\": \"stale\", \"next_updated\": 1000}"));
            Assert.StartsWith("403", Proxy.Get("http://tunnel.test:8480/probe"));
            Assert.Contains("gateway GET http://tunnel.test:8480/probe: proxy token refused", agent.Log);
            proxy.WaitFor("<<<< HTTP Proxy Token has expired");
        }

        [Fact]
        public void ProxySvc_skips_the_policy_while_the_client_is_disabled()
        {
            using var proxy = new Proxy("004_ProxySvc");
            Assert.StartsWith("401", Proxy.Get("http://blocked.test:8480/probe"));
            try
            {
                // Disabling the client skips the policy. The finally block re-enables it so later
                // tests see blocking again; the count of 2 takes in the earlier line of the same
                // text in this log.
                Assert.Equal(0, SendCmd("-e", "0").Code);
                proxy.WaitFor("Client state changed. Text record check will be skipped");
                Assert.Equal("200 probe ok blocked.test:8480", Proxy.Get("http://blocked.test:8480/probe"));
            }
            finally
            {
                SendCmd("-e", "1");
            }
            proxy.WaitFor("Client state changed. Text record will be checked", 2);
            Assert.StartsWith("401", Proxy.Get("http://blocked.test:8480/probe"));
        }

        [Fact]
        public void ProxySvc_sends_allowed_traffic_through_the_agents_external_proxy()
        {
            using var proxy = new Proxy("004_ProxySvc");
            try
            {
                // The external proxy setting changes on the agent's side, and the proxy reopens
                // its listener. The finally block restores it, and the second explicit listening
                // line is the switch back.
                agent.Settings(s => s["useExternalProxy"] = true);
                proxy.WaitFor("Listening on 'ExternalProxyEndPoint' endpoint at Ip 127.0.0.1 and port: 8080");
                Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe"));
                Assert.Contains("external proxy GET http://allowed.test:8480/probe -> 127.0.0.2", agent.Log);
                Assert.Equal("200 probe ok allowed.test", Proxy.Get("https://allowed.test/probe"));
                Assert.Contains("external proxy CONNECT allowed.test:443", agent.Log);
                Assert.Contains(",allowed.test,Tls", proxy.AccessLog);
            }
            finally
            {
                agent.Settings(s => s["useExternalProxy"] = false);
            }
            proxy.WaitFor("Listening on 'ExplicitProxyEndPoint'", 2);
        }

        [Fact]
        public void ProxySvc_transparent_capture_blocks_by_sni_and_relays_the_rest()
        {
            // Transparent capture needs both settings. With transparentCapture alone it is
            // overridden, as the last test shows.
            using var proxy = new Proxy("004_ProxySvc", c => { c["transparentCapture"] = true; c["ex_macTransparentAllowed"] = "true"; });
            Assert.Contains("Listening on 'TransparentProxyEndPoint' endpoint at Ip 127.0.0.1 and port: 8080", proxy.Log);
            Assert.Equal("200 probe ok allowed.test", Proxy.Get("https://allowed.test/probe", connectTo: true));
            // A blocked name found in the TLS handshake ends the connection, so there is no status
            // to read.
            Assert.StartsWith("failed", Proxy.Get("https://blocked.test/probe", connectTo: true));
            proxy.WaitFor("Connection denied by policy for blocked.test");
            // An IP literal gives no name to check, and the proxy reports REDIRECT_CONTEXT_FAIL to
            // the agent.
            Assert.StartsWith("failed", Proxy.Get("https://127.0.0.1/probe", connectTo: true));
            agent.WaitFor(Replied(Msg.DAEMON_MSG_REDIRECT_CONTEXT_FAIL));
            Assert.Contains("DAEMON_MSG_REDIRECT_CONTEXT_FAIL", Events);
            // Plain HTTP on that port is an explicit proxy's.
            Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe"));
        }

        [Fact]
        public void ProxySvc_writes_an_access_log_row_per_tunnel()
        {
            using var proxy = new Proxy("004_ProxySvc");
            Proxy.Get("https://allowed.test/probe");
            Proxy.Get("https://blocked.test/probe");
            // The last two rows are the two tunnels, in order. The blocked one moves no bytes and
            // is answered 403.
            var rows = proxy.AccessLog.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("log_time,req_time,app_port,req_id,domain,ssl_proto,resp_txt,route,", rows[0]);
            Assert.Matches(@",device-5c2e91-\d+-\d+,allowed\.test,N/A,ETPA,direct,\d+,\d+,N/A,127\.0\.0\.1,200,Connection Established$", rows[^2]);
            Assert.Matches(@",blocked\.test,N/A,ETPB,block,0,0,N/A,127\.0\.0\.1,403,Forbidden$", rows[^1]);
        }

        [Fact]
        public void ProxySvc_files_failed_tunnelled_urls_and_tells_the_agent()
        {
            // A threshold of "1" with a stale token means one refused tunnelled request is enough
            // to disable the HTTP proxy. The agent gets up to 45 seconds to see it.
            using var proxy = new Proxy("004_ProxySvc", c => c["ex_requestSuccessThreshold"] = "1", SkipCertificate, folder =>
                File.WriteAllText(Path.Combine(folder, "authorize.json"), "{\"auth_token_proxy\": \"stale\"}"));
            Assert.StartsWith("403", Proxy.Get("http://tunnel.test:8480/probe"));
            agent.WaitFor(Replied(Msg.DAEMON_MSG_DISABLE_HTTP_PROXY), seconds: 45);
            Assert.Contains("DAEMON_MSG_DISABLE_HTTP_PROXY", Events);
            var files = Directory.GetFiles(Path.Combine(proxy.Part.Dir, "Logs", "synetor_FailedURLF"));
            Assert.Matches(@"^\{ ""request_id"": ""device-5c2e91-\d+-\d+"", ""request_time"": \d+, ""url"": ""tunnel\.test"" \}", File.ReadAllText(Assert.Single(files)));
        }

        [Fact]
        public void ProxySvc_reloads_what_the_agent_asks_for_and_acknowledges_it()
        {
            using var proxy = new Proxy("004_ProxySvc");
            // Start-up also reads the token, so only reads after this count show the reload.
            var tokens = proxy.Count("Got Token from file");
            Assert.Equal(0, SendCmd("-R").Code);
            proxy.WaitFor("Got Token from file", tokens + 1);
            // Two policy reads: the one at start-up and the one from -R.
            proxy.WaitFor("Got nevada_policy from file", 2);
            // A port change read on the agent's word asks for a reset.
            Proxy.Config(c => c["httpProxyPort"] = 8090);
            Assert.Equal(0, SendCmd("-r").Code);
            proxy.WaitFor("Listening on 'ExplicitProxyEndPoint' endpoint at Ip 127.0.0.1 and port: 8090");
            Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe", 8090));
            agent.WaitFor(Replied(Msg.DAEMON_MSG_CONFIG_DONE));
            Assert.Empty(agent.State["PendingReads"]);
        }

        [Fact]
        public void ProxySvc_dumps_connections_between_condump_start_and_stop()
        {
            using var proxy = new Proxy("004_ProxySvc");
            var folder = Path.Combine(proxy.Part.Dir, "condump");
            // The dump folder sits inside the part's folder, so it is removed with it.
            Assert.Equal(0, SendCmd("-conDumpStart", folder).Code);
            proxy.WaitFor("CONDUMP_START: " + folder);
            Proxy.Get("https://allowed.test/probe");
            Assert.Matches(@",\d+,allowed\.test,443,direct\n$", File.ReadAllText(Path.Combine(folder, "proxy_connections.txt")));
            Assert.Equal(0, SendCmd("-conDumpStop").Code);
            proxy.WaitFor("CONDUMP_STOP");
            agent.WaitFor(Replied(Msg.DAEMON_MSG_CONDUMP_STOP_DONE));
            Proxy.Get("https://allowed.test/probe");
            // Still one line: the request after stop added nothing.
            Assert.Single(File.ReadAllLines(Path.Combine(folder, "proxy_connections.txt")));
        }

        [Theory, MemberData(nameof(ProgramTests.ExCmds), MemberType = typeof(ProgramTests))]
        public void SynetorExCmd_probes_through_the_running_proxy(string folder, string program)
        {
            using var proxy = new Proxy("004_ProxySvc", testing: SkipCertificate);
            using var part = new Part(folder, program);
            var viaGateway = agent.Count("gateway GET http://localhost:8480/probe");
            foreach (var flag in new[] { "-he", "-hh" })
            {
                var (code, output) = part.Run(flag);
                // 200 comes back from Run as -56 after the sbyte cast; the byte cast restores it.
                Assert.Equal(200, (byte)code);
                // Mono sends nothing for a loopback host through a proxy.
                if (folder == "009_SynetorExCmd")
                    Assert.Contains("Sent test to Nevada: proxy set to 127.0.0.1:8080 (Synetor proxy)", output);
            }
            if (folder == "009_SynetorExCmd")
            {
                // Two probes, -he and -hh, each marked internal and sent through the gateway.
                Assert.Equal(2, proxy.Count("Set action ETPI to localhost"));
                Assert.Equal(viaGateway + 2, agent.Count("gateway GET http://localhost:8480/probe"));
            }
        }

        [Fact]
        public void Domain_action_comes_from_internal_names_then_the_agents_cache_then_dns()
        {
            using var proxy = new Proxy("004_ProxySvc", testing: SkipCertificate);
            // The probe host is internal whatever the DNS says.
            Assert.Equal("200 probe ok localhost:8480", Proxy.Get("http://localhost:8480/probe"));
            Assert.Contains("Set action ETPI to localhost", proxy.Log);
            // ETPA-E from a live DNS answer is a block; the agent's cache of that answer is not.
            Assert.StartsWith("401", Proxy.Get("http://edge.test:8480/probe"));
            // A live DNS answer of ETPA-E turns into ETPB. The same name answered from the agent's
            // cache keeps ETPA-E and passes.
            Assert.Contains("received DNS response TXT record ETPA-E for domainedge.test, transforming to ETPB", proxy.Log);
            Assert.Equal("200 probe ok edge.test:8480", Proxy.Get("http://edge.test:8480/probe"));
            Assert.Contains("Set action ETPA-E to edge.test", proxy.Log);
        }

        [Fact]
        public void Upstream_is_the_gateway_for_everything_in_send_all_mode_and_direct_in_direct_mode()
        {
            // This testing setting sends even an allowed domain through the gateway.
            using (new Proxy("004_ProxySvc", testing: "{\"SkipProxyCertValidation\": true, \"SendAll2Nevada\": true}"))
            {
                Assert.Equal("200 probe ok allowed.test:8480", Proxy.Get("http://allowed.test:8480/probe"));
                Assert.Contains("gateway GET http://allowed.test:8480/probe", agent.Log);
            }
            var viaGateway = agent.Count("gateway GET http://tunnel.test");
            // In direct mode a tunnel domain does not reach the gateway, so the count stays the
            // same. The internal probe host still goes through it.
            using (new Proxy("004_ProxySvc", c => c["ex_proxyDirect"] = "true", SkipCertificate))
            {
                Assert.Equal("200 probe ok tunnel.test:8480", Proxy.Get("http://tunnel.test:8480/probe"));
                Assert.Equal(viaGateway, agent.Count("gateway GET http://tunnel.test"));
                Assert.Equal("200 probe ok localhost:8480", Proxy.Get("http://localhost:8480/probe"));
                Assert.Contains("gateway GET http://localhost:8480/probe", agent.Log);
            }
        }

        [Fact]
        public void Transparent_capture_needs_the_config_to_allow_it()
        {
            using var proxy = new Proxy("004_ProxySvc", c => c["transparentCapture"] = true);
            // transparentCapture alone is overridden, so the proxy listens as an explicit one.
            Assert.Contains("Overriding : transparentCapture to false as not allowed by config to false", proxy.Log);
            Assert.Contains("Listening on 'ExplicitProxyEndPoint' endpoint at Ip 127.0.0.1 and port: 8080", proxy.Log);
        }
    }
}
