// Part of the proxy engine stand-in (see ProxyServer.cs): the events' arguments.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using LoggerLib;
using Titanium.Web.Proxy.Http;

namespace Titanium.Web.Proxy.EventArguments
{
    public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);

    /// <summary>One client request or tunnel, as the handlers and the upstream choice see it.</summary>
    public class SessionEventArgsBase : EventArgs
    {
        readonly int connectionId;

        internal SessionEventArgsBase(int connectionId, IPEndPoint client, HttpWebClient httpClient)
        {
            this.connectionId = connectionId;
            ClientRemoteEndPoint = client;
            HttpClient = httpClient;
            xff_ip = client.Address.ToString();
            user_agent = httpClient.Request.Headers.Get("User-Agent");
            TimeLine["Session Created"] = DateTime.Now;
        }

        public HttpWebClient HttpClient { get; }
        public IPEndPoint ClientRemoteEndPoint { get; }
        public Dictionary<string, DateTime> TimeLine { get; } = new Dictionary<string, DateTime>();
        public string user_agent { get; }
        public string xff_ip { get; }

        public object UserData
        {
            get => HttpClient.UserData;
            set => HttpClient.UserData = value;
        }

        /// <summary>The engine's id of the client connection, one per connection.</summary>
        public int getClientConnectionInternalRequestId() => connectionId;
    }

    public class SessionEventArgs : SessionEventArgsBase
    {
        internal SessionEventArgs(int connectionId, IPEndPoint client, HttpWebClient httpClient) : base(connectionId, client, httpClient) { }

        internal string OkBody;

        /// <summary>Answers the request with this HTML and the status already set; nothing is forwarded.</summary>
        public void Ok(string html)
        {
            if (HttpClient.Response.StatusCode == 0)
                HttpClient.Response.StatusCode = 200;
            OkBody = html;
        }
    }

    public class TunnelConnectSessionEventArgs : SessionEventArgsBase
    {
        internal TunnelConnectSessionEventArgs(int connectionId, IPEndPoint client, HttpWebClient httpClient) : base(connectionId, client, httpClient) { }

        public bool DecryptSsl { get; set; }
        public bool DenyConnect { get; set; }
    }

    public class BeforeSslAuthenticateEventArgs : EventArgs
    {
        internal BeforeSslAuthenticateEventArgs(int requestId, string sniHostName, bool isHttp)
        {
            RequestId = requestId;
            SniHostName = sniHostName;
            IsHttp = isHttp;
        }

        public int RequestId { get; }
        public string SniHostName { get; }
        /// <summary>True when the ClientHello offers an HTTP protocol by ALPN.</summary>
        public bool IsHttp { get; }
        public bool DecryptSsl { get; set; }
        public object ClientUserData { get; set; }
    }

    public class CertificateValidationEventArgs : EventArgs
    {
        internal CertificateValidationEventArgs(X509Certificate certificate, SslPolicyErrors errors)
        {
            Certificate = certificate;
            SslPolicyErrors = errors;
        }

        public X509Certificate Certificate { get; }
        public SslPolicyErrors SslPolicyErrors { get; }
        public bool IsValid { get; set; }
    }

    public class CertificateSelectionEventArgs : EventArgs
    {
        public string TargetHost { get; internal set; }
        public X509Certificate clientCertificate { get; set; }
    }

    public class GeneralEventArgs : EventArgs
    {
        public enum EventType { LOG, LOG_LEVEL }

        public EventType eventType;
        public Logger.LogLevel logLevel;
        public string str;
        public string callingMethod;
        public string callingFilePath;
        public int callingFileLineNumber;
    }
}

namespace Titanium.Web.Proxy.Exceptions
{
    /// <summary>A redirected connection that could not be matched to its destination (no SNI).</summary>
    public class RedirectContextException : Exception
    {
        public RedirectContextException(string message) : base(message) { }
    }
}

namespace Titanium.Web.Proxy.Network
{
    public enum CertificateEngine { BouncyCastle, DefaultWindows }

    /// <summary>The engine never decrypts, so it makes no certificates; the setting is kept.</summary>
    public class CertificateManager
    {
        public CertificateEngine CertificateEngine { get; set; }
    }
}
