// Settings of the agent stand-in, read from its JSON file and read again when the file changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace AgentStandIn
{
    sealed class ZoneEntry
    {
        public IPAddress Address;
        public string Action;
    }

    sealed class Settings
    {
        readonly string path;
        DateTime stamp;
        JObject json;
        public Dictionary<string, ZoneEntry> Zone { get; private set; }

        public Settings(string path)
        {
            this.path = path;
            Load();
        }

        void Load()
        {
            stamp = File.GetLastWriteTimeUtc(path);
            var read = JObject.Parse(File.ReadAllText(path));
            var zone = new Dictionary<string, ZoneEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in (JObject)read["zone"])
                zone[p.Key.TrimEnd('.')] = new ZoneEntry { Address = IPAddress.Parse((string)p.Value["address"]), Action = (string)p.Value["action"] ?? "ETPA" };
            json = read;
            Zone = zone;
        }

        public void ReloadIfChanged(Action<string> log)
        {
            try
            {
                if (File.GetLastWriteTimeUtc(path) == stamp)
                    return;
                Load();
                log("settings read again from " + path);
            }
            catch (Exception e)
            {
                log("settings not read: " + e.Message);
            }
        }

        public string Text(string key) => (string)json[key] ?? "";
        public int Number(string key) => (int?)json[key] ?? 0;
        public bool Flag(string key) => (bool?)json[key] ?? false;

        public IPAddress Address => IPAddress.Parse(Text("address"));
        public int DnsPort => Number("dnsPort");
        public int WebPort => Number("webPort");
        public int GatewayPort => Number("gatewayPort");
        public int ExternalProxyPort => Number("externalProxyPort");

        /// <summary>A zone name, or a loopback literal; anything else is not on this machine.</summary>
        public IPAddress Resolve(string host)
        {
            if (Zone.TryGetValue(host.TrimEnd('.'), out var entry))
                return entry.Address;
            if (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip))
                return ip;
            return null;
        }
    }
}
