// Part of the proxy engine stand-in (see ProxyServer.cs): reads a TLS ClientHello without
// decrypting anything, for its server name (SNI), its ALPN protocols and its version.
using System;
using System.IO;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Titanium.Web.Proxy.Http;

namespace Titanium.Web.Proxy
{
    internal static class ClientHello
    {
        /// <summary>Reads one TLS record; the bytes read, and the hello when the record is one.</summary>
        internal static async Task<(byte[] Bytes, ClientHelloInfo Hello)> Read(Stream s)
        {
            var head = await Exactly(s, 5);
            if (head.Length < 5 || head[0] != 0x16)
                return (head, null);
            var body = await Exactly(s, (head[3] << 8) | head[4]);
            var all = new byte[head.Length + body.Length];
            head.CopyTo(all, 0);
            body.CopyTo(all, head.Length);
            try { return (all, Parse(body)); }
            catch (IndexOutOfRangeException) { return (all, null); }
        }

        static async Task<byte[]> Exactly(Stream s, int count)
        {
            var buffer = new byte[count];
            int got = 0, n;
            while (got < count && (n = await s.ReadAsync(buffer, got, count - got)) > 0)
                got += n;
            if (got < count)
                Array.Resize(ref buffer, got);
            return buffer;
        }

        static ClientHelloInfo Parse(byte[] b)
        {
            if (b[0] != 1)
                return null;
            var info = new ClientHelloInfo { SslProtocol = Protocol(b[4], b[5]) };
            int p = 4 + 2 + 32;
            p += 1 + b[p];                               // session id
            p += 2 + ((b[p] << 8) | b[p + 1]);           // cipher suites
            p += 1 + b[p];                               // compression methods
            if (p + 2 > b.Length)
                return info;
            int end = p + 2 + ((b[p] << 8) | b[p + 1]);
            p += 2;
            while (p + 4 <= end)
            {
                int type = (b[p] << 8) | b[p + 1], length = (b[p + 2] << 8) | b[p + 3];
                int data = p + 4;
                if (type == 0 && b[data + 2] == 0)       // server_name, host_name
                    info.ServerName = Encoding.ASCII.GetString(b, data + 5, (b[data + 3] << 8) | b[data + 4]);
                else if (type == 16)                     // ALPN
                {
                    for (int q = data + 2; q < data + length; q += 1 + b[q])
                        info.Protocols.Add(Encoding.ASCII.GetString(b, q + 1, b[q]));
                }
                else if (type == 43)                     // supported_versions
                {
                    for (int q = data + 1; q < data + length; q += 2)
                        if (b[q] == 3 && b[q + 1] == 4)
                            info.SslProtocol = (SslProtocols)12288; // TLS 1.3
                }
                p = data + length;
            }
            return info;
        }

#pragma warning disable CS0618 // the names of old protocols, for the access log
        static SslProtocols Protocol(byte major, byte minor) => (major, minor) switch
        {
            (3, 0) => SslProtocols.Ssl3,
            (3, 1) => SslProtocols.Tls,
            (3, 2) => SslProtocols.Tls11,
            (3, 3) => SslProtocols.Tls12,
            _ => SslProtocols.None,
        };
#pragma warning restore CS0618
    }
}
