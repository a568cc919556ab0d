using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PartsTests
{
    /// <summary>
    /// SynetorExCmd -dns resolves through the machine's name servers, so it runs in a network
    /// namespace of its own whose resolv.conf names the agent stand-in started inside it.
    /// </summary>
    public class DnsProbeTests
    {
        static void Ip(params string[] args)
        {
            using var p = Process.Start("ip", args);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Theory, MemberData(nameof(ProgramTests.ExCmds), MemberType = typeof(ProgramTests))]
        public void SynetorExCmd_dns_probe_resolves_the_probe_host(string folder, string program)
        {
            var ns = "synetor-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var etc = Path.Combine("/etc/netns", ns);
            Directory.CreateDirectory(etc);
            File.WriteAllText(Path.Combine(etc, "resolv.conf"), "nameserver 127.0.0.1\n");
            Ip("netns", "add", ns);
            try
            {
                // The name servers are read from interfaces that are up: a veth pair inside the namespace.
                Ip("-n", ns, "link", "set", "lo", "up");
                Ip("-n", ns, "link", "add", "va", "type", "veth", "peer", "name", "vb");
                Ip("-n", ns, "link", "set", "va", "up");
                Ip("-n", ns, "link", "set", "vb", "up");
                var inside = new[] { "ip", "netns", "exec", ns };
                using var agent = new Agent(inside);
                using var part = new Part(folder, program) { Prefix = inside };
                var (code, output) = part.Run("-dns");
                Assert.Equal(0, code);
                Assert.Contains("URL resolution for localhost resolved to: 127.0.0.1", output);
                Assert.Contains("dns A localhost -> 127.0.0.1 ETPA", agent.Log);

                // A name server that cannot be reached (::1 taken off) fails its queries before the agent answers.
                Ip("-n", ns, "addr", "del", "::1/128", "dev", "lo");
                File.WriteAllText(Path.Combine(etc, "resolv.conf"), "nameserver ::1\nnameserver 127.0.0.1\n");
                (code, output) = part.Run("-dns");
                Assert.Equal(0, code);
                Assert.Contains("URL resolution for localhost resolved to: 127.0.0.1", output);
            }
            finally
            {
                Ip("netns", "del", ns);
                Directory.Delete(etc, true);
            }
        }
    }
}
