/*
 * Runs connectivity probes toward Nevada and turns each outcome into one integer result. The HTTP
 * path first checks whether the chosen proxy applies to the URL. If it does not, the URL host is
 * swapped for a configured alternative IP and the real name goes in the Host header; actualProbe
 * then sends a GET and maps the response or failure to a number. The DNS path resolves the URL's
 * host through ResolveHost, which races A and AAAA queries against each configured name server and
 * keeps the first answer that carries addresses. No state is shared between calls; each probe
 * builds its own request or lookup client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using DnsClient;
using System.Linq;
using LoggerLib;

namespace SendCmd
{
    class SendCmdProbe
    {
        /// <summary>
        /// Logs the full certificate at trace level and accepts it only when the platform's checks
        /// reported no policy errors.
        /// </summary>
        private static bool OnCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            SendCmd.printError("Certificate details: " + certificate.ToString(true), Logger.LogLevel.LOG_TRACE);

            //risky assumption, but better than nothing:
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns true for any certificate; actualProbe attaches this callback instead of
        /// OnCertificateValidation when skipCertValidation is true.
        /// </summary>
        private static bool OnCertificateValidationStub(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>
        /// Returns true only when the proxy gives a URI for the probe and does not list the probe
        /// as bypassed; the log marks the case where that proxy host equals localProxyIpV4.
        /// </summary>
        private static bool checkProxy(IWebProxy proxy, string localProxyIpV4, Uri probe)
        {
            bool returnValue = false;

            // When the proxy does not apply to this address (GetProxy then returns null or the
            // address itself), the caller falls back to the alternative IP.
            Uri nevadaViaProxy = proxy.GetProxy(probe);
            if (nevadaViaProxy != null && !proxy.IsBypassed(probe))
            {
                SendCmd.printError(string.Format("Sent test to Nevada: proxy set to {0}:{1} ", nevadaViaProxy.Host, nevadaViaProxy.Port)
                    + (nevadaViaProxy.Host == localProxyIpV4 ? "(Synetor proxy)" : ""));
                returnValue = true;
            }
            else
            {
                SendCmd.printError("Sent test to Nevada: without proxy");
            }
            return returnValue;
        }

        private static string ResolveHost(string url)
        {
            var options = new LookupClientOptions(true);
            // These settings make each query a single one-second attempt with no cache, so a slow
            // server shows up as a finished or faulted task rather than a long wait.
            options.UseRandomNameServer = false;
            options.UseCache = false;
            options.Retries = 0;
            options.Timeout = TimeSpan.FromSeconds(1);

            LookupClient client = new LookupClient(options);
            List<System.Net.IPAddress> resolutions = new List<System.Net.IPAddress>();
            var ts = new System.Threading.CancellationTokenSource();
            int numTasksCreated = 0, numTasks;
            // Two slots per name server, one A query and one AAAA query, so two servers give four
            // tasks.
            Task<IDnsQueryResponse>[] tasks = new Task<IDnsQueryResponse>[2 * client.NameServers.Count];

            foreach (var dnsServer in client.NameServers)
            {
                // Passing one server per task keeps each query on that server alone, so the
                // servers answer independently.
                var singleServer = new[] { dnsServer };

                tasks[numTasksCreated++] = Task.Run(() =>
                {
                    return client.QueryServerAsync(singleServer, url, QueryType.A, QueryClass.IN, ts.Token);
                });
                tasks[numTasksCreated++] = Task.Run(() =>
                {
                    return client.QueryServerAsync(singleServer, url, QueryType.AAAA, QueryClass.IN, ts.Token);
                });
            }

            // From here numTasksCreated counts the tasks already taken off the list, not the tasks
            // created.
            numTasksCreated = 0;
            // working mirrors tasks so that a finished entry can be removed and tasks rebuilt;
            // WaitAny's index then always points into the current array.
            List<Task<IDnsQueryResponse>> working = tasks.ToList();
            numTasks = tasks.Length;
            do
            {
                // With four tasks, the first three faulted completions yield null. On the fourth,
                // numTasksCreated is 3, and 3 + 1 < 4 is false, so GetResult rethrows that task's
                // exception.
                int index = Task.WaitAny(tasks);
                // A faulted query is passed over while others may still answer; the last one's own
                // exception reaches the caller's catches.
                var result = tasks[index].IsFaulted && numTasksCreated + 1 < numTasks ? null : tasks[index].GetAwaiter().GetResult();

                // A null result, or an answer without A or AAAA records such as one holding only a
                // CNAME, adds nothing, and the loop keeps waiting on the remaining tasks.
                foreach (var answerResult in result?.Answers ?? new DnsClient.Protocol.DnsResourceRecord[0])
                {
                    if (answerResult is DnsClient.Protocol.AddressRecord)
                    {
                        System.Net.IPAddress address = (answerResult as DnsClient.Protocol.AddressRecord).Address;
                        resolutions.Add(address);
                        SendCmd.printError(string.Format("Resolution: {0}", address), Logger.LogLevel.LOG_INFO, true);
                    }
                }

                numTasksCreated++;
                working.RemoveAt(index);
                tasks = working.ToArray();
            } while (resolutions.Count == 0 && numTasksCreated < numTasks);

            // Cancels the token shared by every query, so queries still running can stop once an
            // address is found or all have been taken.
            ts.Cancel();
            if (resolutions.Count == 0)
            {
                SendCmd.printError(string.Format("Failed to resolve url :{0} counter: {1} list: {2}", url, numTasksCreated, resolutions.Count), Logger.LogLevel.LOG_ERROR);
                foreach(var task in tasks)
                {
                    SendCmd.printError(string.Format("Task {0} status: {1}", task.Id, task.Status), Logger.LogLevel.LOG_ERROR);
                }

                throw new Exception("No resolution");
            }

            // Only the first address collected is used, which comes from the first task to answer
            // with addresses.
            System.Net.IPAddress ip = resolutions.ElementAt(0);

            SendCmd.printError(string.Format("First resolution is {0}", ip));
            // IPv6 addresses are bracketed into the form a URI host needs, so ::1 becomes [::1].
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return "[" + ip + "]";
            }
            else
            {
                return ip.ToString();
            }
        }

        /// <summary>
        /// Sends one GET and returns an int. It is the HTTP status code whenever a response
        /// arrives, even an error one. Otherwise it is a socket error or native Win32 code from the
        /// inner exception, -1 when a WebException carries neither, or UnknownExceptionAtSend (5)
        /// for any other exception.
        /// </summary>
        private static int actualProbe(Uri probeUrl, IWebProxy proxy, bool skipCertValidation, string host = "")
        {
            int returnValue = -1;

            try
            {
                HttpWebRequest probe = (HttpWebRequest)WebRequest.CreateHttp(probeUrl);

                // NoCacheNoStore makes every probe reach the network instead of being answered
                // from a local cache.
                probe.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                probe.Proxy = proxy;

                probe.Method = "GET";

                // A non-empty host means the URL's host was replaced by an IP, so the original
                // name is sent in the Host header.
                if (host != "")
                {
                    SendCmd.printError("Setting host header to " + host);
                    probe.Host = host;
                }

                // The callback is set on this request only, not for the whole process.
                if (skipCertValidation)
                {
                    SendCmd.printError("TESTING MODE =====>>>>>> Skipping Certification Validation");
                    probe.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(OnCertificateValidationStub);
                }
                else
                {
                    probe.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(OnCertificateValidation);
                }

                using HttpWebResponse response = (HttpWebResponse)probe.GetResponse();
                SendCmd.printError("Got response : " + response.StatusCode);

                returnValue = (int)response.StatusCode;

            }
            catch (WebException e)
            {
                using HttpWebResponse errResp = e.Response as HttpWebResponse;

                string respRes = e.Status.ToString();

                // An HTTP error status such as 404 still arrives as a WebException with a
                // response, so its status code is returned just as a success code would be.
                if (errResp != null)
                {
                    respRes = errResp.StatusCode.ToString();
                    returnValue = (int)errResp.StatusCode;
                }
                else
                {
                    // SocketException derives from Win32Exception, so either type is picked up
                    // here; a socket error reports its SocketError value, and anything else
                    // reports its native error code.
                    var exception = e.InnerException as System.Net.Sockets.SocketException ?? e.InnerException as System.ComponentModel.Win32Exception;

                    if (exception != null)
                    {
                        returnValue = exception is SocketException ? (int)((SocketException)exception).SocketErrorCode : exception.NativeErrorCode;
                    }
                }

                SendCmd.printError("Got web exception while send test to Nevada Response: " + respRes
                    + " Message: " + e.Message + " StackTrace: " + e.StackTrace, Logger.LogLevel.LOG_ERROR);
            }
            catch (Exception ex)
            {
                SendCmd.printError("Got an exception while send test to Nevada Message: " + ex.Message + " StackTrace: " + ex.StackTrace, Logger.LogLevel.LOG_ERROR);
                returnValue = (int)FailureCodesToClient.UnknownExceptionAtSend; //unknown error code
            }
            return returnValue;
        }

        /// <summary>
        /// Returns 0 when ResolveHost finds an address and FailedToResolve (10) on any exception.
        /// The catches differ only in what they log, and ResolveHost's own "No resolution"
        /// exception lands in the last one.
        /// </summary>
        internal static int SendExternalProbe2NevadaDNS(string probeUrl)
        {
            int returnValue = (int)FailureCodesToClient.FailedToResolve;

            SendCmd.printError("sent test DNS query to Nevada");
            try
            {
                Uri probe = new Uri(probeUrl);
                string resolvedIP = ResolveHost(probe.Host);
                SendCmd.printError("URL resolution for " + probe.Host + " resolved to: " + resolvedIP);
                returnValue = 0;
            }
            catch (ArgumentException e)
            {
                SendCmd.printError("Got ArgumentException while send test DNS request to Nevada Message: " + e.Message
                    + "StackTrace: " + e.StackTrace, Logger.LogLevel.LOG_ERROR);
            }
            catch (DnsResponseException e)
            {
                SendCmd.printError("Got DnsResponseException while send test DNS request to Nevada "
                      + string.Format("Code: {0} ", e.Code) + "Error: " + e.DnsError + " StackTrace: " + e.StackTrace, Logger.LogLevel.LOG_ERROR);
            }
            catch (SocketException e)
            {
                SendCmd.printError("Got SocketExceptionSocketException while send test DNS request to Nevada "
                        + string.Format("Code: {0} ", e.ErrorCode) + "Message: " + e.Message + " StackTrace: " + e.StackTrace, Logger.LogLevel.LOG_ERROR);
            }

            catch (Exception ex)
            {
                SendCmd.printError("Got Exception while send test DNS request to Nevada Message: " + ex.Message + " StackTrace: " + ex.StackTrace, Logger.LogLevel.LOG_ERROR);
            }
            return returnValue;
        }

        /// <summary>
        /// If the proxy applies, the URL goes out unchanged through it. Otherwise the URL host is
        /// swapped for alternativeIp and the old host is sent as the Host header, or NoDnsHosts
        /// (11) is returned when no alternative is set.
        /// </summary>
        internal static int SendExternalProbe2NevadaHTTP(string probeUrl, WebProxy proxy = null, string localProxyIpV4 = "",
            bool skipCertValidation = false, string alternativeIp = "")
        {
            string originalHost = "";

            // A null proxy falls back to the process default proxy, which checkProxy then consults
            // for this URL.
            IWebProxy proxyPicked = proxy ?? WebRequest.DefaultWebProxy;
            UriBuilder probeUriBuilder = new UriBuilder(probeUrl);


            if (!checkProxy(proxyPicked, localProxyIpV4, probeUriBuilder.Uri))
            {
                if (alternativeIp == "")
                {
                    SendCmd.printError("dns_hosts_v4 from config was empty", Logger.LogLevel.LOG_ERROR);
                    return (int)FailureCodesToClient.NoDnsHosts;
                }

                originalHost = probeUriBuilder.Host;
                probeUriBuilder.Host = alternativeIp;
            }

            // originalHost stays empty on the proxy path, so actualProbe leaves the Host header
            // alone; proxyPicked is passed to the request on both paths.
            return actualProbe(probeUriBuilder.Uri, proxyPicked, skipCertValidation, originalHost);
        }
    }
}
