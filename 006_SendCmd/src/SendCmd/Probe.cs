/*
 * Checks whether a remote endpoint is reachable, either by resolving its host over DNS or by
 * sending an HTTP GET. The DNS path sends an A and an AAAA query to every local name server at
 * once and stops at the first response that holds an address. The HTTP path uses the given or
 * system proxy when it applies to the URL. Otherwise it swaps the URL host for a supplied IP and
 * carries the original name in the Host header. Both entry points return an int: an HTTP status, a
 * socket or Win32 error code, or a FailureCodesToClient value.
 */
using DnsClient;
using DnsClient.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static LoggerLib.Logger;
using static SendCmd.SendCmd;

namespace SendCmd
{
    enum ProbeType
    {
        ProbeTypeHttpSystem = 0,
        ProbeTypeHttpSYNETOR,
        ProbeTypeHttpNExt,
        ProbeTypeDns,
    };

    class SendCmdProbe
    {
        /// <summary>
        /// Logs the full certificate text at debug level, then accepts the server only when the
        /// platform reported no SSL policy errors.
        /// </summary>
        private static bool OnCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            printError("Certificate details: " + certificate.ToString(true), LogLevel.LoggerLevelDebug);

            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Accepts every certificate whatever errors are reported; actualProbe attaches it instead
        /// of the checking callback when skipCertValidation is set.
        /// </summary>
        private static bool OnCertificateValidationStub(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>
        /// Returns true only when the proxy yields an address for the probe URL and does not bypass
        /// it. The log tags the proxy when its host equals localProxyIpV4. A false result makes
        /// SendExternalProbe2NevadaHTTP connect by IP instead.
        /// </summary>
        private static bool checkProxy(IWebProxy proxy, string localProxyIpV4, Uri probe)
        {
            bool ret = false;

            // A null result or a bypassed probe is treated as a direct connection with no proxy.
            Uri proxyUri = proxy.GetProxy(probe);

            if (proxyUri != null && !proxy.IsBypassed(probe))
            {
                printError(string.Format("Sent test to Nevada: proxy set to {0}:{1} ", proxyUri.Host, proxyUri.Port) +
                                    (proxyUri.Host == localProxyIpV4 ? "(Synetor proxy)" : ""),
                                    LogLevel.LoggerLevelHigh);

                ret = true;
            }
            else
            {
                printError("Sent test to Nevada: without proxy");
            }

            return ret;
        }

        /// <summary>
        /// Races queries instead of asking servers in turn, and returns the first address as text.
        /// Caching, retries and random server choice are off, so each query is a single one-second
        /// attempt against one server.
        /// </summary>
        private static string ResolveHost(string url)
        {
            LookupClientOptions options = new LookupClientOptions(queryLocalNameServers: true);
            options.UseRandomNameServer = false;
            options.UseCache = false;
            options.Retries = 0;
            options.Timeout = TimeSpan.FromSeconds(1);

            LookupClient client = new LookupClient(options);
            List<IPAddress> resolutions = new List<IPAddress>(); //Collect All Resolutions
            CancellationTokenSource ts = new CancellationTokenSource();
            // There are two slots per name server, one for A and one for AAAA, so two servers give
            // four tasks.
            Task<IDnsQueryResponse>[] tasks = new Task<IDnsQueryResponse>[2 * client.NameServers.Count];
            
            #region Create a list of A/AAAA request tasks for each nameserver;
            int idx = 0;
            foreach (NameServer ns in client.NameServers)
            {
                // A one-element array declared inside the loop pins each query to this server
                // alone, and each lambda captures its own copy.
                NameServer[] nss = { ns };
                // The shared token lets the Cancel after the loop stop any queries still running
                // once an address is found.
                tasks[idx++] = Task.Run(() => client.QueryServerAsync(nss, url, QueryType.A, QueryClass.IN, ts.Token));
                tasks[idx++] = Task.Run(() => client.QueryServerAsync(nss, url, QueryType.AAAA, QueryClass.IN, ts.Token));
            }
            #endregion

            idx = 0;
            int totalTasks = tasks.Length;
            //We are awaiting for some responces while we have PARALLEL TASKS or responces list is empty
            do
            {
                // WaitAny returns an index into the current array, and this copy has the same
                // order, so removing that index from the copy drops exactly the finished task.
                List<Task<IDnsQueryResponse>> remainingTasks = tasks.ToList();
                int finishedTask = Task.WaitAny(tasks);
                //Collect Resolutions; a failed query is passed over unless it is the last one, whose exception reaches the caller
                if (!tasks[finishedTask].IsFaulted || idx + 1 == totalTasks)
                foreach (DnsResourceRecord record in tasks[finishedTask].GetAwaiter().GetResult().Answers)
                {
                    // Only address records are kept, so a response holding only other record
                    // types, such as CNAMEs, adds nothing and the loop waits for the next task.
                    if (record is AddressRecord)
                    {
                        IPAddress address = (record as AddressRecord).Address;
                        resolutions.Add(address);
                        printError(string.Format("Resolution: {0}", address), LogLevel.LoggerLevelHigh, true);
                    }
                }
                // The loop ends after the first task that yields any address, or after all tasks
                // finish. For example, with four tasks, if the first answer has no addresses and
                // the second has one, two tasks are consumed and the other two are cancelled.
                idx++;
                //Delete completed task from list, since you can waitany for it again.
                remainingTasks.RemoveAt(finishedTask);
                tasks = remainingTasks.ToArray();
            } while (resolutions.Count == 0 && idx < totalTasks);
            ts.Cancel(); //Close parallel tasks
            // This is reached when every task finished without an address and the last one did not
            // fault; the caller's general catch handles the exception.
            if (resolutions.Count == 0) //Did not found even 1 resolution
            {
                printError(string.Format("Failed to resolve url :{0} counter: {1} list: {2}", url, idx, resolutions.Count), LogLevel.LoggerLevelLow);
                foreach (Task<IDnsQueryResponse> t in tasks)
                {
                    printError(string.Format("Task {0} status: {1}", t.Id, t.Status), LogLevel.LoggerLevelLow);
                }
                throw new Exception("No resolution");
            }
            //Return the first resolution
            IPAddress firstAddress = resolutions.ElementAt(0);
            printError(string.Format("First resolution is {0}", firstAddress));
            // IPv6 addresses are bracketed as a URI host needs, e.g. [2001:db8::1], while IPv4
            // stays in dotted form.
            if (firstAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                return String.Format("[{0}]", firstAddress);
            else
                return firstAddress.ToString();
        }

        /// <summary>
        /// Sends one uncached GET and maps the outcome to an int. An HTTP status is returned
        /// whenever a response exists, including error statuses delivered through WebException. A
        /// socket or Win32 error code is returned when the connection failed,
        /// UnknownExceptionAtSend (5) for non-web exceptions, and -1 when a WebException carries
        /// neither.
        /// </summary>
        private static int actualProbe(Uri probeUrl, IWebProxy proxy, bool skipCertValidation, string host = "")
        {
            int status = -1;

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.CreateHttp(probeUrl);
                webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                webRequest.Proxy = proxy;
                webRequest.Method = "GET";
                // A non-empty host overrides the Host header, so the server sees the original name
                // while the URL points at an IP.
                if (host != "")
                {
                    printError("Setting host header to " + host);
                    webRequest.Host = host;
                }

                if (skipCertValidation)
                {
                    printError("TESTING MODE =====>>>>>> Skipping Certification Validation");
                    webRequest.ServerCertificateValidationCallback += OnCertificateValidationStub;
                }
                else
                {
                    webRequest.ServerCertificateValidationCallback += OnCertificateValidation;
                }
                using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                printError("Got response : " + webResponse.StatusCode);
                status = (int)webResponse.StatusCode;
            }
            catch (System.Net.WebException e)
            {
                HttpWebResponse res;
                string message;
                // Error statuses such as 404 arrive here with a response attached; its code
                // becomes the result, and the response is closed to free the connection.
                if ((res = e.Response as HttpWebResponse) != null)
                {
                    status = (int)res.StatusCode;
                    message = res.StatusCode.ToString();
                    res.Close();
                }
                else
                {
                    message = e.Status.ToString();
                    if (e.InnerException != null)
                    {
                        // SocketException derives from Win32Exception, so both fit in se. The type
                        // test below prefers SocketErrorCode, e.g. 10061 for a refused connection,
                        // over NativeErrorCode.
                        Win32Exception se = e.InnerException as SocketException ?? e.InnerException as Win32Exception;
                        if (se != null)
                        {
                            if (se is SocketException)
                                status = (int)((SocketException)se).SocketErrorCode;
                            else
                                status = se.NativeErrorCode;
                        }
                    }
                }
                printError("Got web exception while send test to Nevada " +
                                    "Response: " + message + " Message: " + e.Message + " StackTrace: " + e.StackTrace,
                                    LogLevel.LoggerLevelLow);
            }
            catch (Exception e)
            {
                printError("Got an exception while send test to Nevada" +
                                    " Message: " + e.Message + " StackTrace: " + e.StackTrace,
                                    LogLevel.LoggerLevelLow);
                status = (int)FailureCodesToClient.UnknownExceptionAtSend;
            }
            return status;
        }
        /// <summary>
        /// Reports only whether the URL's host resolves: OK (0) when ResolveHost returns, otherwise
        /// FailedToResolve (10). The catches differ only in what they log, and a malformed URL
        /// falls to the general catch.
        /// </summary>
        internal static int SendExternalProbe2NevadaDNS(string probeUrl)
        {
            int rv = (int)FailureCodesToClient.FailedToResolve;

            printError("sent test DNS query to Nevada");
            try
            {
                Uri nevadaUrl = new Uri(probeUrl);
                string resolvedHost = ResolveHost(nevadaUrl.Host);
                printError("URL resolution for " + nevadaUrl.Host + " resolved to: " + resolvedHost);
                rv = (int)FailureCodesToClient.OK;
            }
            catch (ArgumentException e)
            {
                printError("Got ArgumentException while send test DNS request to Nevada" +
                                    " Message: " + e.Message + "StackTrace: " + e.StackTrace,
                                    LogLevel.LoggerLevelLow);
            }
            catch (DnsResponseException e)
            {
                printError("Got DnsResponseException while send test DNS request to Nevada " +
                                    string.Format("Code: {0} ", e.Code) +
                                    "Error: " + e.DnsError + " StackTrace: " + e.StackTrace,
                                    LogLevel.LoggerLevelLow);
            }
            catch (SocketException e)
            {
                printError("Got SocketExceptionSocketException while send test DNS request to Nevada " +
                                    string.Format("Code: {0} ", e.ErrorCode) +
                                    "Message: " + e.Message + " StackTrace: " + e.StackTrace,
                                    LogLevel.LoggerLevelLow);
            }
            catch (Exception e)
            {
                printError("Got Exception while send test DNS request to Nevada" +
                                    " Message: " + e.Message + " StackTrace: " + e.StackTrace,
                                    LogLevel.LoggerLevelLow);
            }
            return rv;
        }
        internal static int SendExternalProbe2NevadaHTTP(string probeUrl, WebProxy proxy = null, String localProxyIpV4 = "", bool skipCertValidation = false, String alternativeIp = "")
        {
            String oldHost = "";
            // A null proxy falls back to the system default proxy, which both checkProxy and the
            // request then use.
            IWebProxy probeProxy = proxy ?? WebRequest.DefaultWebProxy;
            // UriBuilder lets the host be swapped while the scheme, port and path stay as given.
            UriBuilder nevadaUri = new UriBuilder(probeUrl);
            if (!checkProxy(probeProxy, localProxyIpV4, nevadaUri.Uri))
            {
                //IP Resolution failed
                if (alternativeIp == "")
                {
                    printError("dns_hosts_v4 from config was empty", LogLevel.LoggerLevelLow);
                    return (int)FailureCodesToClient.NoDnsHosts;
                }
                //Assign it to URI host and set to old one to HTTP_HOST
                oldHost = nevadaUri.Host;
                nevadaUri.Host = alternativeIp;
            }
            return actualProbe(nevadaUri.Uri, probeProxy, skipCertValidation, oldHost);
        }
    }
}
