/*
 * Runs connectivity probes toward Nevada and reports each result as an integer. The HTTP probe
 * checks whether a proxy would carry the request. When none does, it swaps the URL's host for a
 * given IP, keeps the original name in the Host header, and returns the HTTP status or a socket,
 * Win32 or FailureCodesToClient code. The DNS probe races A and AAAA queries against every
 * configured name server and succeeds on the first address found. MultiUser also uses the two
 * certificate callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;
using System.Security.Cryptography.X509Certificates;
using ConfigLib;

namespace SynetorExCmd
{
    class SendCmdProbe
    {
        /// <summary>
        /// Logs the full certificate and accepts it only when the SSL policy reports no errors.
        /// </summary>
        internal static bool OnCertificateValidation(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            PrintLog.Print.Debug($"Certificate details: {certificate.ToString(true)}");

            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Applies the same acceptance rule as OnCertificateValidation and differs only in logging
        /// less.
        /// </summary>
        internal static bool OnCertificateValidationStub(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            PrintLog.Print.Debug("OnCertificateValidationStub - using default certificate validation");

            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns true when the probe would go through a proxy. A proxy host equal to
        /// localProxyIpV4 is tagged in the log as the Synetor proxy.
        /// </summary>
        private static bool CheckProxy(IWebProxy proxy, string localProxyIpV4, Uri probe)
        {
            bool ret = false;

            Uri proxyUri = proxy.GetProxy(probe);

            // no proxy uri, or a bypassed probe (GetProxy then returns the destination or the
            // proxy itself), means the request will go without proxy
            if (proxyUri != null && !proxy.IsBypassed(probe))
            {
                PrintLog.Print.Info($"Sent test to Nevada: proxy set to {proxyUri.Host}:{proxyUri.Port} " + (proxyUri.Host == localProxyIpV4 ? "(Synetor proxy)" : ""));
                ret = true;
            }
            else
            {
                PrintLog.Print.Info("Sent test to Nevada: without proxy");
            }
            return ret;
        }

        // Windows DNS server can't return CNAME if the DNS client ask for '*' so we need to ask for each record type for ourself

        private static string ResolveHost(string url)
        {
            // Each query goes to one fixed server with no cache and no retry, and gives up after
            // one second, so an unresponsive server costs about a second.
            var options = new DnsClient.LookupClientOptions();

            options.UseRandomNameServer = false;

            options.UseCache = false;

            options.Retries = 0;

            options.Timeout = TimeSpan.FromSeconds(1);

            var client = new DnsClient.LookupClient(options);

            List<System.Net.IPAddress> addresses = new List<System.Net.IPAddress>();

            CancellationTokenSource ct = new CancellationTokenSource();

            // There are two slots per name server, one for A and one for AAAA, so three servers
            // give six tasks.
            Task<IDnsQueryResponse>[] tasks = new Task<IDnsQueryResponse>[2 * client.NameServers.Count];

            int taskCounter = 0;

            foreach (var ns in client.NameServers)
            {
                // A one-element array per server makes each task query only that server.
                var singleNameServer = new[] { ns };

                tasks[taskCounter++] = Task.Run(() => client.QueryServerAsync(singleNameServer, url, QueryType.A, QueryClass.IN, ct.Token));

                tasks[taskCounter++] = Task.Run(() => client.QueryServerAsync(singleNameServer, url, QueryType.AAAA, QueryClass.IN, ct.Token));
            }


            taskCounter = 0;

            int totalTasks = tasks.Length;

            do
            {
                // The copy lets the finished task be removed while index still matches the array
                // WaitAny saw.
                var remainingTasks = tasks.ToList();

                int index = Task.WaitAny(tasks);

                // A faulted task is passed over while others may still answer; the last one's own
                // exception reaches the caller.
                if (!tasks[index].IsFaulted || taskCounter + 1 == totalTasks)
                foreach (var record in tasks[index].GetAwaiter().GetResult().Answers)
                {
                    // Only A and AAAA address records are kept; CNAME and other records in the
                    // answer are skipped.
                    if (record is AddressRecord)
                    {
                        System.Net.IPAddress ip = (record as AddressRecord).Address;

                        addresses.Add(ip);

                        PrintLog.Print.Error($"Resolution: {ip}", true);
                    }
                }
                // The loop stops at the first task that yields any address, or once all tasks are
                // consumed. With two servers, an A answer arriving first ends it after one pass
                // with taskCounter 1.
                taskCounter++;

                remainingTasks.RemoveAt(index);

                tasks = remainingTasks.ToArray();
            } while (addresses.Count == 0 && taskCounter < totalTasks);

            // Cancels any queries still in flight once an address is found or all tasks have
            // finished.
            ct.Cancel();

            if (addresses.Count == 0)
            {
                PrintLog.Print.Error($"Failed to resolve url :{url} counter: {taskCounter} list: {addresses.Count}");

                foreach (var task in tasks)
                {
                    PrintLog.Print.Error($"Task {task.Id} status: {task.Status}");
                }

                // SendExternalProbe2NevadaDns turns this exception into FailedToResolve.
                throw new Exception("No resolution");
            }

            // The first address collected comes from whichever query answered first, not from a
            // preferred address family.
            var ipToUse = addresses.ElementAt(0);

            PrintLog.Print.Info($"First resolution is {ipToUse}");

            if (ipToUse.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return $"[{ipToUse}]";
            }
            else
            {
                return ipToUse.ToString();
            }
        }

        /// <summary>
        /// Returns the HTTP status on any reply, a socket or Win32 error code when no reply
        /// arrives, or UnknownExceptionAtSend for other exceptions. It returns -1 when a
        /// WebException carries none of these.
        /// </summary>
        private static int ActualProbe(Uri probeUrl, IWebProxy proxy, bool skipCertValidation, string host = "")
        {
            var ret = -1;
            try
            {
                var request = WebRequest.CreateHttp(probeUrl);
                // Caching is disabled so each probe reaches the network.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Proxy = proxy;
                request.Method = "GET";
                // A non-empty host overrides the Host header, so a request addressed to an IP
                // still names the original server.
                if (host != "")
                {
                    PrintLog.Print.Info("Setting host header to " + host);
                    request.Host = host;
                }

                if (skipCertValidation)
                {
                    PrintLog.Print.Info("TESTING MODE =====>>>>>> Using default Certification Validation");
                    request.ServerCertificateValidationCallback += OnCertificateValidationStub;
                }
                else
                {
                    request.ServerCertificateValidationCallback += OnCertificateValidation;
                }
                // Error statuses throw WebException and are read back in the catch below.
                using var response = (HttpWebResponse)request.GetResponse();
                PrintLog.Print.Info("Got response : " + response.StatusCode);
                ret = (int)response.StatusCode;
            }
            catch (WebException e)
            {
                using var httpResponse = e.Response as HttpWebResponse;
                string responseString = e.Status.ToString();
                if (httpResponse != null)
                {
                    responseString = httpResponse.StatusCode.ToString();
                    ret = (int)httpResponse.StatusCode;
                }
                else
                {
                    if (e.InnerException != null)
                    {
                        // Same mapping as in MultiUser: a socket error yields its SocketErrorCode,
                        // and another Win32 error yields its native code.
                        var innerException = e.InnerException as System.Net.Sockets.SocketException ?? e.InnerException as System.ComponentModel.Win32Exception;

                        if (innerException != null)
                        {
                            ret = (innerException is System.Net.Sockets.SocketException) ? (int)(((System.Net.Sockets.SocketException)innerException).SocketErrorCode) : innerException.NativeErrorCode;
                        }
                    }
                }
                PrintLog.Print.Error("Got web exception while send test to Nevada Response: " + responseString + " Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
            catch (Exception e)
            {
                PrintLog.Print.Error("Got an exception while send test to Nevada Message: " + e.Message + " StackTrace: " + e.StackTrace);
                ret = (int)FailureCodesToClient.UnknownExceptionAtSend;
            }

            return ret;
        }

        internal static int SendExternalProbe2NevadaDns(String probeUrl)
        {
            // Starts as FailedToResolve (10), and only a completed ResolveHost sets 0. Every
            // caught failure, including a bad URL, therefore returns 10.
            int ret = (int)FailureCodesToClient.FailedToResolve;

            PrintLog.Print.Info("sent test DNS query to Nevada");

            try
            {
                Uri probeUri = new Uri(probeUrl);
                // Only the URL's host name is resolved; the resolved address is logged but not
                // used further.
                string ip = ResolveHost(probeUri.Host);
                PrintLog.Print.Info("URL resolution for " + probeUri.Host + " resolved to: " + ip);

                ret = 0;
            }
            catch (ArgumentException e)
            {
                PrintLog.Print.Error("Got ArgumentException while send test DNS request to Nevada Message: " + e.Message + "StackTrace: " + e.StackTrace);
            }
            catch (DnsResponseException e)
            {
                PrintLog.Print.Error("Got DnsResponseException while send test DNS request to Nevada " +
                    $"Code: {e.Code} " +
                    "Error: " + e.DnsError + " StackTrace: " + e.StackTrace);
            }
            catch (SocketException e)
            {
                PrintLog.Print.Error("Got SocketExceptionSocketException while send test DNS request to Nevada " +
                    $"Code: {e.ErrorCode} " +
                    "Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
            catch (Exception e)
            {
                PrintLog.Print.Error("Got Exception while send test DNS request to Nevada Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }

            return ret;
        }

        internal static int SendExternalProbe2NevadaHttp(string probeUrl, WebProxy proxy = null, string localProxyIpV4 = "", bool skipCertValidation = false, string alternativeIp = "")
        {
            string hostHeader = "";
            // if we didn't get a proxy use the default one
            IWebProxy proxyToUse = proxy ?? WebRequest.DefaultWebProxy;
            // UriBuilder allows replacing just the host while keeping the scheme, port and path.
            UriBuilder probeUriBuilder = new UriBuilder(probeUrl);

            // When no proxy applies, the probe must go to alternativeIp. If that is empty,
            // NoDnsHosts (11) is returned without sending.
            if (!CheckProxy(proxyToUse, localProxyIpV4, probeUriBuilder.Uri))
            {
                if (alternativeIp == "")
                {
                    PrintLog.Print.Error("dns_hosts_v4 from config was empty");
                    return (int)FailureCodesToClient.NoDnsHosts;
                }
                hostHeader = probeUriBuilder.Host;
                probeUriBuilder.Host = alternativeIp;
            }
            // Through a proxy the name stays in the URL and hostHeader is empty, so no Host
            // override is applied.
            return ActualProbe(probeUriBuilder.Uri, proxyToUse, skipCertValidation, hostHeader);
        }
    }
}
