// Stand-in for the local SYNETOR agent service and the cloud side behind it, which are not part of
// this repository: the agent's UDP command ports (6005 for SendCmd, SynetorExCmd and
// ServiceCommunication, 6500 for the proxy, 6000 for the updater), its DNS with policy TXT records,
// and the cloud's web server (probe and sign-in URLs), TLS gateway and an external HTTP proxy.
// It listens on 127.x addresses only and reads its settings (agent.json beside it, or the path given
// as its argument) again whenever the file changes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AgentStandIn
{
    static class Program
    {
        static async Task Main(string[] args)
        {
            var path = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "agent.json");
            var settings = new Settings(path);
            var agent = new Agent(settings, Path.GetDirectoryName(path));
            var cloud = new Cloud(settings, agent);
            var address = settings.Address;
            var webAddresses = settings.Zone.Values.Select(z => z.Address).Append(address).Distinct().ToArray();

            var tasks = new[]
            {
                agent.Serve(new IPEndPoint(address, SynetorIpcLib.SynetorIpc.SENDCMD_SYNETOR_CLIENT_PORT)),
                agent.Serve(new IPEndPoint(address, SynetorIpcLib.SynetorIpc.PROXY_SYNETOR_CLIENT_PORT)),
                agent.Serve(new IPEndPoint(address, SynetorIpcLib.SynetorIpc.UI_UPDATER_PORT)),
                cloud.ServeDns(new IPEndPoint(address, settings.DnsPort)),
                cloud.ServeGateway(new IPEndPoint(address, settings.GatewayPort)),
                cloud.ServeExternalProxy(new IPEndPoint(address, settings.ExternalProxyPort)),
            }.Concat(webAddresses.Select(a => cloud.ServeWeb(new IPEndPoint(a, settings.WebPort))))
             .Concat(webAddresses.Where(a => !a.Equals(address)).Select(a => cloud.ServeWeb(new IPEndPoint(a, settings.GatewayPort), tls: true))).ToList();

            agent.Log($"listening on {address} (UDP 6005, 6500, 6000; DNS {settings.DnsPort}), web {string.Join(",", webAddresses.Select(a => a.ToString()))}:{settings.WebPort} (and {settings.GatewayPort} over TLS but on {address}), gateway {settings.GatewayPort}, external proxy {settings.ExternalProxyPort}");
            using var reload = new Timer(_ => settings.ReloadIfChanged(agent.Log), null, 500, 500);
            var failed = await Task.WhenAny(tasks);
            await failed;
        }
    }
}
