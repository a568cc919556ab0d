// Part of the proxy engine stand-in (see ProxyServer.cs): requests, responses and HTTP/1.1 heads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace Titanium.Web.Proxy.Http
{
    public class HeaderCollection
    {
        internal readonly List<KeyValuePair<string, string>> All = new List<KeyValuePair<string, string>>();

        public void AddHeader(string name, string value)
        {
            // Replaces every header of that name; Titanium's AddHeader keeps the earlier ones and
            // adds another.
            All.RemoveAll(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            All.Add(new KeyValuePair<string, string>(name, value));
        }

        internal string Get(string name) => All.Find(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public class Request
    {
        public string Method { get; internal set; }
        public Uri RequestUri { get; internal set; }
        public string HttpVersion { get; internal set; } = "HTTP/1.1";
        public HeaderCollection Headers { get; } = new HeaderCollection();
    }

    public class Response
    {
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; } = "";
    }

    public class ClientHelloInfo
    {
        public SslProtocols SslProtocol { get; internal set; }
        public string ServerName { get; internal set; }
        public List<string> Protocols { get; } = new List<string>();
    }

    public class ConnectRequest : Request
    {
        public ClientHelloInfo ClientHelloInfo { get; internal set; }
    }

    public class HttpWebClient
    {
        internal HttpWebClient(Request request)
        {
            Request = request;
            if (request is ConnectRequest connect)
                ConnectRequest = connect;
        }

        public Request Request { get; }
        public ConnectRequest ConnectRequest { get; }
        public Response Response { get; } = new Response();
        public object UserData { get; set; }
    }

    /// <summary>Reads and writes the head of an HTTP/1.1 message.</summary>
    internal static class HttpHead
    {
        /// <summary>The lines of the head up to the empty line; null when the stream ends first.</summary>
        internal static async Task<List<string>> Read(Stream s)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            var one = new byte[1];
            while (true)
            {
                if (await s.ReadAsync(one, 0, 1) == 0)
                    return null;
                if (one[0] != '\n')
                {
                    line.Append((char)one[0]);
                    continue;
                }
                var text = line.ToString().TrimEnd('\r');
                line.Clear();
                if (text.Length == 0)
                    return lines.Count == 0 ? null : lines;
                lines.Add(text);
            }
        }

        /// <summary>The status code and reason of a response head; 0 when there is none.</summary>
        internal static (int Code, string Reason) Status(List<string> head)
        {
            var parts = head?[0].Split(new[] { ' ' }, 3);
            return (parts != null && parts.Length > 1 && int.TryParse(parts[1], out var code) ? code : 0, parts != null && parts.Length > 2 ? parts[2] : "");
        }

        internal static void Headers(List<string> lines, HeaderCollection into)
        {
            for (int i = 1; i < lines.Count; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                    into.All.Add(new KeyValuePair<string, string>(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
            }
        }

        internal static Task Write(Stream s, string text) { var b = Encoding.ASCII.GetBytes(text); return s.WriteAsync(b, 0, b.Length); }

        internal static async Task Answer(Stream s, int status, string reason, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            await Write(s, $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/html\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
            await s.WriteAsync(bytes, 0, bytes.Length);
            await s.FlushAsync();
        }

        internal static string Reason(int status) => status switch
        {
            200 => "OK", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 502 => "Bad Gateway", 504 => "Gateway Timeout", _ => "Status",
        };
    }

    /// <summary>A stream that first gives back bytes already read from the inner one.</summary>
    internal sealed class PrefixedStream : Stream
    {
        readonly Stream inner;
        byte[] prefix;
        int at;

        internal PrefixedStream(byte[] prefix, Stream inner)
        {
            this.prefix = prefix;
            this.inner = inner;
        }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken token)
        {
            if (prefix != null && at < prefix.Length)
            {
                var n = Math.Min(count, prefix.Length - at);
                Array.Copy(prefix, at, buffer, offset, n);
                at += n;
                return Task.FromResult(n);
            }
            prefix = null;
            return inner.ReadAsync(buffer, offset, count, token);
        }

        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken token) => inner.WriteAsync(buffer, offset, count, token);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
