using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PartsTests
{
    /// <summary>What SendCmd and SynetorExCmd do before they reach the agent.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Each program is tested in two builds: a native one and an .exe run under mono.
        /// </summary>
        public static TheoryData<string, string> SendCmds => new() { { "006_SendCmd", "SendCmd" }, { "013_SendCmd", "SendCmd.exe" } };
        public static TheoryData<string, string> ExCmds => new() { { "009_SynetorExCmd", "SynetorExCmd" }, { "002_SynetorExCmd", "SynetorExCmd.exe" } };

        [Theory, MemberData(nameof(SendCmds))]
        public void SendCmd_help_lists_the_testing_flags_only_when_testing_json_allows_them(string folder, string program)
        {
            using var part = new Part(folder, program);
            var (code, output) = part.Run("-h");
            Assert.Equal(0, code);
            Assert.Contains("-u Return whether user allowed to disable client", output);
            Assert.DoesNotContain("Testing Flags", output);
            // Help must not show a writer error, even on a fresh copy with no log folder yet.
            Assert.DoesNotContain("Exception in Writer ctor", output);

            part.Settings("testing.json", "{\"IsTestingOnly\": true}");
            (code, output) = part.Run("-h");
            Assert.Equal(0, code);
            Assert.Contains("Testing Flags", output);
            Assert.Contains("-localCidrs", output);

            // A testing.json of only whitespace is no testing.json.
            part.Settings("testing.json", " \n");
            (code, output) = part.Run("-h");
            Assert.Equal(0, code);
            Assert.DoesNotContain("Testing Flags", output);

            // A testing flag is a wrong argument when testing is off.
            part.Settings("testing.json", "{\"IsTestingOnly\": false}");
            (code, output) = part.Run("-r");
            // -r is a testing flag, so with testing off it is rejected like any unknown argument.
            Assert.Equal(-1, code);
            Assert.Contains("Wrong Argument", output);
        }

        [Theory, MemberData(nameof(ExCmds))]
        public void SynetorExCmd_returns_the_code_of_each_missing_or_bad_setting(string folder, string program)
        {
            using var part = new Part(folder, program);
            // The shipped config is read once. Each case starts from a deep clone of it, so one
            // case's change does not carry into the next.
            var shipped = part.Config;
            (string flag, Action<JObject> change, int code)[] cases =
            {
                ("-hs", c => c.Remove("ex_proxyProbeUrl"), 2),
                ("-hs", c => c["ex_proxyProbeUrl"] = "", 4),
                ("-hh", c => c.Remove("ex_TransparentCaptureProbeAddress"), 6),
                ("-hh", c => c["ex_TransparentCaptureProbeAddress"] = "", 7),
                ("-he", c => c.Remove("httpProxyPort"), 8),
                ("-he", c => c["httpProxyPort"] = 0, 9),
                ("-he", c => c["httpProxyPort"] = 70000, 9),
            };
            foreach (var (flag, change, code) in cases)
            {
                // A missing setting and an empty one give different codes: 2/4, 6/7, 8/9. Port 0
                // and port 70000 are both out of range and give 9.
                var config = (JObject)shipped.DeepClone();
                change(config);
                part.Config = config;
                Assert.Equal(code, part.Run(flag).Code);
            }
            // Truncated JSON is a parse failure (3), distinct from a missing probe URL (2).
            part.Settings("config.json", "{ \"ex_proxyProbeUrl\": ");
            Assert.Equal(3, part.Run("-hs").Code);
            // Only whitespace reads as an empty file: no settings at all.
            part.Settings("config.json", " \n");
            Assert.Equal(2, part.Run("-hs").Code);
        }

        [Fact]
        public void SynetorExCmd_restart_takes_the_force_flag_without_the_wait_seconds()
        {
            using var part = new Part("002_SynetorExCmd", "SynetorExCmd.exe");
            // "-f" after the service name must be taken as the force flag, not parsed as a number
            // of seconds.
            var (_, output) = part.Run("-restart", "nosuchsvc", "-f");
            Assert.Contains("restart nosuchsvc ...", output);
            Assert.DoesNotContain("FormatException", output);
        }

        [Theory, MemberData(nameof(ExCmds))]
        public void SynetorExCmd_prints_usage_and_fails_without_a_known_argument(string folder, string program)
        {
            using var part = new Part(folder, program);
            // With no argument at all, the usage text is printed and the exit code is -1.
            var (code, output) = part.Run();
            Assert.Equal(-1, code);
            Assert.Contains("-muStatus get the multi-user status", output);
            (code, output) = part.Run("-x");
            Assert.Equal(-1, code);
            Assert.Contains("Wrong Argument", output);
            Assert.Contains("-muStatus get the multi-user status", output);
        }
    }
}
