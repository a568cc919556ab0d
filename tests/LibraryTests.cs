using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LoggerLib;
using Xunit;
using Msg = SynetorIpcLib.SynetorIpc.IpcMessage;

namespace PartsTests
{
    /// <summary>LoggerLib, ConfigLib and SynetorIpcLib, as the programs use them.</summary>
    public class LibraryTests
    {
        static string TempDir()
        {
            // Each call gets a fresh folder, so one test never reads another's log files.
            var dir = Path.Combine(Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Logger_keeps_lines_at_or_below_its_level_behind_the_default_prefix()
        {
            var dir = TempDir();
            // At level Warning, Error and Warning lines are kept and the Info line is dropped.
            // That gives two lines here, plus the bare line written later.
            Logger.Init("levels.log", dir, Logger.LogLevel.Warning);
            Logger.LOG("kept error", Logger.LogLevel.Error);
            Logger.LOG("dropped info", Logger.LogLevel.Info);
            Logger.LOG("kept warning", Logger.LogLevel.Warning);
            // From here on lines carry no prefix at all, so the third line must equal its text
            // exactly.
            Logger.SetLogFormat(Logger.LogFormat.Unspecified);
            Logger.LOG("bare line", Logger.LogLevel.Error);

            var lines = File.ReadAllLines(Path.Combine(dir, "levels.log"));
            Assert.Equal(3, lines.Length);
            var pid = Process.GetCurrentProcess().Id;
            // The prefix is month-day, time with milliseconds, and the UTC offset. The level is
            // padded to seven characters plus a space, so "ERROR" is followed by three spaces and
            // "WARNING" by one. Then come the process id and the calling file and line.
            Assert.Matches($@"^\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}} [+-]\d\d:\d\d ERROR   \({pid}\) \(LibraryTests\.cs:\d+\) kept error$", lines[0]);
            Assert.Matches($@" WARNING \({pid}\) .* kept warning$", lines[1]);
            Assert.Equal("bare line", lines[2]);
        }

        [Fact]
        public void Writer_rollover_archives_the_file_and_keeps_the_newest_archives()
        {
            var dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "a.log"), "current\n");
            // Archives .1 to .8 exist, plus a stray ".3.ext" file. Afterwards only .3 to .9 may
            // remain: the current file becomes .9, the newest seven are kept, and the stray file
            // must be gone.
            for (int i = 1; i <= 8; i++)
                File.WriteAllText(Path.Combine(dir, "a.log." + i), "old " + i);
            File.WriteAllText(Path.Combine(dir, "a.log.3.ext"), "failed move");

            using (var writer = Logger.CreateWriterStandAlone("a.log", dir, "first line", false, true))
                writer.WriteLine("new");

            // Ordering by length before name keeps the numeric suffixes in numeric order, so ".10"
            // would sort after ".9".
            var archives = Directory.GetFiles(dir).Select(Path.GetFileName).Where(n => n != "a.log").OrderBy(n => n.Length).ThenBy(n => n);
            Assert.Equal(new[] { "a.log.3", "a.log.4", "a.log.5", "a.log.6", "a.log.7", "a.log.8", "a.log.9" }, archives);
            Assert.Equal("current\n", File.ReadAllText(Path.Combine(dir, "a.log.9")));
            Assert.Equal(new[] { "first line", "new" }, File.ReadAllLines(Path.Combine(dir, "a.log")));
        }

        [Theory, MemberData(nameof(ProgramTests.ExCmds), MemberType = typeof(ProgramTests))]
        public void ConfigLib_falls_back_to_the_built_in_address_for_a_missing_or_bad_one(string folder, string program)
        {
            using var part = new Part(folder, program);
            // A null value and an unparsable value both fall back to the built-in address; a valid
            // address is used as given.
            foreach (var (value, expected) in new[] { (null, "100.96.0.1"), ("not an address", "100.96.0.1"), ("127.0.0.2", "127.0.0.2") })
            {
                // Without a probe URL the program stops before it sends anything.
                var config = part.Config;
                config.Remove("ex_proxyProbeUrl");
                config["ex_LocalProxyIpV4"] = value;
                part.Config = config;
                var (code, output) = part.Run("-hs");
                // 2 is the exit code for a missing probe URL, as in ProgramTests.
                Assert.Equal(2, code);
                Assert.Contains("localProxyIpV4: " + expected, output);
            }
        }

        /// <summary>A UDP peer on the agent's SendCmd port that answers each request with a set reply.</summary>
        sealed class Peer : IDisposable
        {
            /// <summary>
            /// The port is bound when the Peer is built, so only one Peer can exist at a time. That
            /// works because test parallelization is off for the assembly.
            /// </summary>
            readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6005));
            public readonly List<string> Requests = new List<string>();

            public Peer(Func<string, string> reply)
            {
                // The loop has no exit of its own. It ends when Dispose closes the socket and
                // ReceiveAsync throws.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var got = await udp.ReceiveAsync();
                        var request = Encoding.UTF8.GetString(got.Buffer);
                        // The list is filled on the receive task and read on the test thread, so
                        // both sides go through this lock.
                        lock (Requests) Requests.Add(request);
                        var bytes = Encoding.UTF8.GetBytes(reply(request));
                        await udp.SendAsync(bytes, bytes.Length, got.RemoteEndPoint);
                    }
                });
            }

            public void Dispose() => udp.Dispose();
        }

        /// <summary>
        /// Message numbers travel as decimal text before the first '|'.
        /// </summary>
        static string N(Msg m) => ((int)m).ToString();

        [Fact]
        public void SynetorIpc_frames_requests_and_reads_replies()
        {
            using var part = new Part("006_SendCmd", "SendCmd");
            part.Settings("testing.json", "{\"IsTestingOnly\": true}");
            // The driver version carries trailing NULs, which must not reach the output. The
            // log-level reply is sent under another message number on purpose.
            using var peer = new Peer(request => request.Split('|')[0] switch
            {
                var m when m == N(Msg.DAEMON_MSG_UI_VERSION) => m + "|9.1.2",
                var m when m == N(Msg.DAEMON_MSG_DRIVER_VERSION) => m + "|4.0.2\0\0\0",
                var m when m == N(Msg.DAEMON_MSG_UI_STATUS) => m + "|0|1|1",
                var m when m == N(Msg.DAEMON_MSG_UI_GET_LOG_LEVEL) => N(Msg.DAEMON_MSG_UI_VERSION) + "|3",
                var m => m + "|7*Queued " + request,
            });

            var (code, output) = part.Run("-v");
            Assert.Equal(0, code);
            Assert.Contains("message result = 9.1.2", output);
            // A request for a message without parameters is the bare number.
            Assert.Equal(N(Msg.DAEMON_MSG_UI_VERSION), peer.Requests.Last());

            (code, output) = part.Run("-dv");
            // The trailing NULs are dropped, so the newline follows the version directly.
            Assert.Contains("message result = 4.0.2" + Environment.NewLine, output);

            (code, output) = part.Run("-s");
            Assert.Equal(0, code);
            Assert.Contains("Client Status is: DEGRADED CLIENT_UI_PROTECTED in Transparent mode", output);

            // A reply to another message number is no answer.
            (code, output) = part.Run("-l");
            // -1 is the exit code when no matching answer comes back.
            Assert.Equal(-1, code);
            Assert.DoesNotContain("Log level is", output);

            // The result comes before '*', the text after it; the request carries its parameter.
            (code, output) = part.Run("-le", "proxy");
            Assert.Equal(7, code);
            var enable = N(Msg.DAEMON_MSG_ENABLE_TOPIC) + "|proxy";
            Assert.Contains($"result = 7, Queued {enable}", output);
            Assert.Equal(enable, peer.Requests.Last());
        }
    }
}
