using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PartsTests
{
    /// <summary>SendCmd, SynetorExCmd and ServiceCommunication against the agent stand-in.</summary>
    public class AgentTests : IClassFixture<Agent>
    {
        readonly Agent agent;

        public AgentTests(Agent agent) => this.agent = agent;

        /// <summary>
        /// These reuse ProgramTests' folder and program lists, so each SendCmd and SynetorExCmd
        /// build runs against this one shared agent.
        /// </summary>
        public static TheoryData<string, string> SendCmds => ProgramTests.SendCmds;
        public static TheoryData<string, string> ExCmds => ProgramTests.ExCmds;

        static Part Testing(string folder, string program)
        {
            var part = new Part(folder, program);
            // The testing-only commands are run with this file present; tests that use a plain
            // Part run without it.
            part.Settings("testing.json", "{\"IsTestingOnly\": true}");
            return part;
        }

        /// <summary>
        /// state.json is parsed again on each read, so every check sees what the agent last wrote.
        /// </summary>
        JToken Applied(string name) => agent.State["Applied"][name];

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_sets_then_gets_the_log_level(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-l", "4");
            // Setting the level exits with 15. Asking for it exits with the level, so Verbose
            // gives 4.
            Assert.Equal(15, code);
            Assert.Contains("Client Log level set to Verbose", output);
            (code, output) = part.Run("-l");
            Assert.Equal(4, code);
            Assert.Contains("Log level is Verbose", output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_status_shows_the_transparent_flag_after_T_1(string folder, string program)
        {
            using var part = Testing(folder, program);
            // Transparent mode is switched off first, so the first status shows no mode. The
            // NewLine that follows the status proves nothing comes after it.
            Assert.Equal(0, part.Run("-T", "0").Code);
            var (code, output) = part.Run("-s");
            Assert.Equal(0, code);
            Assert.Contains("Client Status is: CLIENT_UI_PROTECTED " + Environment.NewLine, output);
            Assert.Equal(0, part.Run("-T", "1").Code);
            (code, output) = part.Run("-s");
            Assert.Contains("Client Status is: CLIENT_UI_PROTECTED in Transparent mode", output);
            // -T -1 puts the agent back for later tests; its result is not checked.
            part.Run("-T", "-1");
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_prints_the_agent_and_driver_versions(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-v");
            Assert.Equal(0, code);
            Assert.Contains("message result = 7.4.1.200", output);
            (code, output) = part.Run("-dv");
            Assert.Equal(0, code);
            Assert.Contains("message result = 2.1.0.12", output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_diagnostics_waits_for_the_zip(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-i");
            Assert.Equal(10, code);
            // The zip path is the text after the marker. The file is deleted so repeated runs
            // leave nothing behind.
            var zip = output.Split("Zip file placed at ")[1].Trim();
            Assert.True(File.Exists(zip), output);
            File.Delete(zip);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_enables_and_disables_the_client_as_the_options_allow(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-e");
            Assert.Equal(0, code);
            Assert.Contains("Client Enabled state: enabled", output);

            (code, output) = part.Run("-e", "0");
            Assert.Equal(0, code);
            Assert.Contains("Attempt to disable client Succeeded", output);
            (code, output) = part.Run("-e");
            // When the client is disabled, querying it exits with 4 rather than 0.
            Assert.Equal(4, code);
            Assert.Contains("Client Enabled state: disabled", output);

            (code, output) = part.Run("-e", "1");
            Assert.Equal(0, code);
            Assert.Contains("Attempt to enable client Succeeded", output);

            try
            {
                // This changes the shared fixture. Each Settings call waits for the reread, so the
                // next Run sees the new options, and finally puts back "1;0;1" for the other
                // tests.
                agent.Settings(s => s["disableOptions"] = "1;0;0");
                (code, output) = part.Run("-e", "0");
                Assert.Equal(-1, code);
                Assert.Contains("SendCmd supports only disabling client forever", output);
                agent.Settings(s => s["disableOptions"] = "0;0;1");
                (code, output) = part.Run("-e", "0");
                Assert.Contains("Disabling client not allowed for user.", output);
                // After the refused disable, the query still exits 0, so the client stayed
                // enabled.
                Assert.Equal(0, part.Run("-e").Code);
            }
            finally
            {
                agent.Settings(s => s["disableOptions"] = "1;0;1");
            }
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_tells_whether_the_user_may_disable(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-u");
            Assert.Equal(1, code);
            Assert.Contains("Allowed to disable client: True", output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_testing_overrides_reach_the_agent(string folder, string program)
        {
            using var part = Testing(folder, program);
            // Each tuple holds the flag, its value, the state key and the text the agent stored. A
            // port list is stored as a JSON array, so "80,443" becomes "[80,443]".
            foreach (var (flag, value, name, applied) in new[] {
                ("-o", "2", "proxyOverride", "2"), ("-d", "1", "dotMode", "1"), ("-p", "0", "proxyPolicy", "0"),
                ("-f", "-1", "fwaas", "-1"), ("-w", "80,443", "webPorts", "[80,443]"), ("-P", "0", "serverPoll", "0") })
            {
                var (code, output) = part.Run(flag, value);
                Assert.Equal(0, code);
                Assert.Contains("result = OK", output);
                Assert.Equal(applied, (string)Applied(name));
            }
            // The JSON is split over two arguments and comes back joined with nothing between
            // them.
            Assert.Equal(0, part.Run("-gtm", "1", "china_answers", "[{\"Key\":\"1.2.3.4\",", "\"Value\":60}]").Code);
            Assert.Equal("1|china_answers|[{\"Key\":\"1.2.3.4\",\"Value\":60}]", (string)Applied("gtmOverride"));
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_testing_log_topics_are_enabled_and_disabled(string folder, string program)
        {
            using var part = Testing(folder, program);
            var (code, output) = part.Run("-le", "dns");
            Assert.Equal(0, code);
            Assert.Contains("topic dns enabled", output);
            Assert.Contains("dns", agent.State["Topics"].Values<string>());
            Assert.Equal(0, part.Run("-ld", "dns").Code);
            (code, output) = part.Run("-ld", "dns");
            Assert.Equal(-1, code);
            Assert.Contains("topic dns was not enabled", output);
            Assert.Contains("Topic name missing", part.Run("-le").Output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_testing_control_switches_reach_the_agent(string folder, string program)
        {
            using var part = Testing(folder, program);
            foreach (var args in new[] { new[] { "-t" }, new[] { "-H" }, new[] { "-K" }, new[] { "-g", "15" }, new[] { "-synetorOnly", "1" } })
                Assert.Equal(0, part.Run(args).Code);
            Assert.Equal("15", (string)Applied("signal"));
            Assert.Equal("1", (string)Applied("synetorOnly"));
            Assert.Equal("on", (string)Applied("hangThread"));

            Assert.Equal(0, part.Run("-r").Code);
            Assert.Equal(0, part.Run("-R").Code);
            Assert.Equal(new[] { 1, 2, 3 }, agent.State["PendingReads"].Values<int>());

            var (code, output) = part.Run("-D");
            Assert.Equal(0, code);
            Assert.Contains("client deactivated", output);
            Assert.Contains("CLIENT_UI_NOT_ACTIVATED", part.Run("-s").Output);
            // The activation code brings it back.
            try
            {
                agent.Settings(s => s["activationCode"] = "000000");
                // SendCode gives 56 when the code matches activationCode. With the restored
                // 482913, the same call gives 58 in ServiceCommunication_calls_reach_the_agent.
                Assert.Equal(56, new ServiceCommunicationRun().Call("SendCode(000000)"));
                Assert.Contains("CLIENT_UI_PROTECTED", part.Run("-s").Output);
            }
            finally
            {
                // ServiceCommunication_calls_reach_the_agent expects this value for its 58.
                agent.Settings(s => s["activationCode"] = "482913");
            }
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_testing_condump_starts_stops_and_cancels(string folder, string program)
        {
            using var part = Testing(folder, program);
            var (code, output) = part.Run("-conDumpStart", "/tmp/condump");
            Assert.Equal(0, code);
            Assert.Equal("/tmp/condump", (string)agent.State["ConDumpFolder"]);
            (code, output) = part.Run("-conDumpStop");
            Assert.Contains("connection dump stopped: /tmp/condump", output);
            (code, output) = part.Run("-conDumpCancel");
            // After the stop no dump is running, so cancelling exits with -1.
            Assert.Equal(-1, code);
            Assert.Contains("no connection dump running", output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_testing_multi_user_event_logs_the_user_out(string folder, string program)
        {
            using var part = Testing(folder, program);
            Assert.Equal(0, part.Run("-muEvent", "1").Code);
            Assert.False((bool)agent.State["SessionActive"]);
            Assert.Equal(0, part.Run("-muEvent", "0").Code);
            Assert.True((bool)agent.State["SessionActive"]);
            Assert.Contains("Only login \\ logout value allowed", part.Run("-muEvent", "2").Output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_testing_local_cidrs_send_what_has_a_value(string folder, string program)
        {
            using var part = Testing(folder, program);
            Assert.Equal(0, part.Run("-localCidrs", "cidrv4", "", "cidrv6", "fd00::/8").Code);
            // The empty IPv4 value leaves nothing before the comma; only the IPv6 range is sent.
            Assert.Equal(",fd00::/8", (string)Applied("localCidrs"));
            var (code, output) = part.Run("-localCidrs", "cidrv4");
            Assert.Equal(-1, code);
            Assert.Contains("Not enough arguments for local cidrs", output);
            Assert.Contains("No valid cidrs provided", part.Run("-localCidrs", "cidrv5", "a", "b", "c").Output);
        }

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_checks_values_before_sending(string folder, string program)
        {
            using var part = Testing(folder, program);
            // The log's line count is taken before the rejected calls. An equal count afterwards
            // shows that none of them reached the agent.
            var sent = agent.Log.Split('\n').Length;
            Assert.Contains("Web Ports should be -1 or port_1,port2,port3...", part.Run("-w", "80,").Output);
            Assert.Contains("Signal value should be between 1 and 31", part.Run("-g", "32").Output);
            Assert.Equal(-1, part.Run("-g", "0").Code);
            Assert.Contains("Wrong answers_type", part.Run("-gtm", "0", "dot_answers").Output);
            Assert.Contains("missing override data", part.Run("-gtm", "1", "answers").Output);
            Assert.Contains("The dot ip list is in wrong format", part.Run("-gtm", "1", "answers", "[1,").Output);
            Assert.Contains("Bad Log level value", part.Run("-l", "7").Output);
            Assert.Equal(sent, agent.Log.Split('\n').Length);

            Assert.Equal(0, part.Run("-w", "-1").Code);
            // -1 is the one accepted non-list value and is stored as a one-element array.
            Assert.Equal("[-1]", (string)Applied("webPorts"));
        }

        [Theory, MemberData(nameof(ExCmds))]
        public void SynetorExCmd_probes_the_web_server(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-hs");
            // The exit code carries the HTTP status. Only its low eight bits are compared, so 200
            // matches however the code's sign comes back.
            Assert.Equal(200, (byte)code);
            Assert.Contains("Got response : OK", output);
            Assert.Contains("GET /probe host localhost", agent.Log);

            // A system proxy that the probe host bypasses is no proxy: the probe goes to dns_hosts_v4 under the host's name.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("no_proxy", "localhost,127.0.0.1");
            try { (code, output) = part.Run("-hs"); }
            finally { Environment.SetEnvironmentVariable("http_proxy", null); Environment.SetEnvironmentVariable("no_proxy", null); }
            Assert.Equal(200, (byte)code);
            Assert.Contains("Sent test to Nevada: without proxy", output);
            Assert.Contains("Setting host header to localhost", output);
        }

        [Theory, MemberData(nameof(ExCmds))]
        public void SynetorExCmd_logs_out_and_reports_the_user_status(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-muStatus");
            Assert.Equal(0, code);
            Assert.Contains("\"session\":\"active\"", output);
            (code, output) = part.Run("-muLogout");
            Assert.Equal(0, code);
            Assert.Contains("\"session\":\"ended\"", output);
            (code, output) = part.Run("-muStatus", "http://localhost:8480/userstatus");
            Assert.Contains("\"session\":\"ended\"", output);
            Assert.Contains(agent.State["Events"].Values<string>(), e => e.StartsWith("DAEMON_MSG_SEND_USER_STATUS_RESPONSE 200*{\"user\""));
            (code, output) = part.Run("-muLogout", "http://localhost:8480/login");
            Assert.Equal(0, code);
            Assert.Contains("\"session\":\"active\"", output);

            (code, output) = part.Run("-muStatus", "http://localhost:8480/nothing");
            // An address the agent does not serve answers 404, and the program exits with 1.
            Assert.Equal(1, code);
            Assert.Contains("request answered 404", output);
        }

        [Fact]
        public void ServiceCommunication_calls_reach_the_agent()
        {
            var run = new ServiceCommunicationRun();
            Assert.Equal("GetStatus: CLIENT_UI_PROTECTED [0,0]", run.Line("GetStatus"));
            Assert.Equal("getDisableOptions: 0 allowed=True forceEntitlement=False allowForever=True", run.Line("getDisableOptions"));
            Assert.Equal(4, run.Call("GetLogLevel"));
            // Several lines start with "GetDiagnostic:", so the last one is taken.
            Assert.Equal(-10, run.Call("GetDiagnostic:", last: true));
            Assert.Equal("GetUserStatusData: 0 http://localhost:8480/userstatus every 60", run.Line("GetUserStatusData"));
            Assert.Equal("UpdaterComm(DAEMON_UPD_UI_POSTPONE_1WEEK): DAEMON_UPD_UI_POSTPONE_1WEEK", run.Line("UpdaterComm"));
            Assert.Equal("RestartIpc: IsOperational False, GetVersion \"\"", run.Line("RestartIpc"));
            // RestartIpc leaves the connection down with no version; ReConnect brings both back.
            Assert.Equal("ReConnect: IsOperational True, GetVersion \"7.4.1.200\"", run.Line("ReConnect"));
            Assert.Equal(58, run.Call("SendCode(000000)"));
            Assert.Contains("|DAEMON_UPD_NEWVER_SIGN_OK", agent.Log);
        }

        /// <summary>The library's example, which calls each ServiceCommunication call once.</summary>
        sealed class ServiceCommunicationRun
        {
            readonly string[] lines;

            public ServiceCommunicationRun()
            {
                using var part = new Part("ServiceCommunicationExample", "ServiceCommunicationExample");
                // The example runs once per instance. Every call's result is read from its output
                // lines.
                lines = part.Run().Output.Split(Environment.NewLine);
            }

            /// <summary>
            /// First and Last throw when no line starts with the call name.
            /// </summary>
            public string Line(string call, bool last = false) => last ? lines.Last(l => l.StartsWith(call)) : lines.First(l => l.StartsWith(call));
            /// <summary>
            /// The number is the text after the first ": " and must parse as an int.
            /// </summary>
            public int Call(string call, bool last = false) => int.Parse(Line(call, last).Split(": ")[1]);
        }
    }
}
