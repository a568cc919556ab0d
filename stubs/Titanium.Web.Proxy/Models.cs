// Part of the proxy engine stand-in (see ProxyServer.cs): end points and upstream proxies.
using System.Net;
using Titanium.Web.Proxy.EventArguments;

namespace Titanium.Web.Proxy.Models
{
    public abstract class ProxyEndPoint
    {
        protected ProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            DecryptSsl = decryptSsl;
        }

        public IPAddress IpAddress { get; }
        public int Port { get; }
        public bool DecryptSsl { get; }
    }

    /// <summary>An explicit proxy: CONNECT tunnels and absolute-URI requests.</summary>
    public class ExplicitProxyEndPoint : ProxyEndPoint
    {
        public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl = true) : base(ipAddress, port, decryptSsl) { }

        public event AsyncEventHandler<TunnelConnectSessionEventArgs> BeforeTunnelConnectRequest;
        public event AsyncEventHandler<TunnelConnectSessionEventArgs> BeforeTunnelConnectResponse;
        public event AsyncEventHandler<BeforeSslAuthenticateEventArgs> BeforeSslAuthenticate;

        internal AsyncEventHandler<TunnelConnectSessionEventArgs> TunnelRequestHandlers => BeforeTunnelConnectRequest;
        internal AsyncEventHandler<TunnelConnectSessionEventArgs> TunnelResponseHandlers => BeforeTunnelConnectResponse;
        internal AsyncEventHandler<BeforeSslAuthenticateEventArgs> SslHandlers => BeforeSslAuthenticate;
    }

    /// <summary>An explicit end point used while an external HTTP proxy is set; it also reads the SNI inside each tunnel.</summary>
    public class ExternalProxyEndPoint : ExplicitProxyEndPoint
    {
        public ExternalProxyEndPoint(IPAddress ipAddress, int port, ExternalProxy externalProxy, bool decryptSsl = true) : base(ipAddress, port, decryptSsl)
        {
            ExternalProxy = externalProxy;
        }

        public ExternalProxy ExternalProxy { get; }
    }

    /// <summary>Connections redirected to the proxy unchanged: TLS, routed by the SNI of the ClientHello.</summary>
    public class TransparentProxyEndPoint : ProxyEndPoint
    {
        public TransparentProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl = true) : base(ipAddress, port, decryptSsl) { }

        public event AsyncEventHandler<BeforeSslAuthenticateEventArgs> BeforeSslAuthenticate;

        internal AsyncEventHandler<BeforeSslAuthenticateEventArgs> SslHandlers => BeforeSslAuthenticate;
    }

    public enum ExternalProxyType { Http, Socks4, Socks5 }

    public class ExternalProxy
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public ExternalProxyType ProxyType { get; set; }

        public override string ToString() => $"{HostName}:{Port}";
    }
}
