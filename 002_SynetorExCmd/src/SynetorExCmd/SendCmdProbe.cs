/*
 * Sends test probes and reports each outcome as an integer code. The HTTP probe logs whether a
 * proxy applies; when none does, it sends the request to a caller-supplied alternative IP with the
 * original host name in the Host header. The DNS probe queries every configured name server in
 * parallel for A and AAAA records and succeeds on the first address returned. The two certificate
 * callbacks are also used by MultiUser: one accepts only certificates with no policy errors, the
 * other accepts every certificate. HTTP results are status codes or socket/native error numbers,
 * and other failures map to FailureCodesToClient values.
 */
using PrintLog;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;


namespace SynetorExCmd
{
    class SendCmdProbe
    {
        /// <summary>
        /// Logs the full certificate details, then accepts the certificate only when the platform
        /// reported no SSL policy errors.
        /// </summary>
        internal static bool OnCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            PrintLog.Print.Debug("Certificate details: " + certificate.ToString(true));
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Accepts the certificate regardless of the errors reported. It is chosen only when a skip
        /// flag is set.
        /// </summary>
        internal static bool OnCertificateValidationStub(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            PrintLog.Print.Debug("OnCertificateValidationStub - ignoring certificate validation");
            return true;
        }

        // return value: true if proxy is detected
        // display the configuration to the user
        static bool CheckProxy(IWebProxy proxy, string localProxyIpV4, Uri probe)
        {
            bool ret = false;
            Uri proxyUrl = proxy.GetProxy(probe);
            if (proxyUrl != null && !proxy.IsBypassed(probe))
            {
                Print.Info(string.Format("Sent test to Nevada: proxy set to {0}:{1} ", proxyUrl.Host, proxyUrl.Port) +
                            (proxyUrl.Host == localProxyIpV4 ? "(Synetor proxy)" : ""));
                ret = true;
            }
            else
            {
                Print.Info("Sent test to Nevada: without proxy");
            }
            return ret;
        }
        
        /// <summary>
        /// Resolves a host name by querying every configured name server separately, for both A and
        /// AAAA, all at the same time. Throws when none of the queries yields an address; otherwise
        /// returns the first address collected as a string in URI host form.
        /// </summary>
        static string ResolveHost(string url)
        {
            DnsClient.LookupClientOptions options = new DnsClient.LookupClientOptions()
            {
                UseRandomNameServer = false, //Disabled by default. When true - choose a random name server from the NameServers collection
                UseCache = false,            //Disabled by default. When true - use internal cache. When false - add a header indicating that caching is disabled
                Retries = 0,                 //The amount of retries when encountering transient issues. (No retries by default)
                Timeout = TimeSpan.FromSeconds(1)
            };
            DnsClient.LookupClient dns = new DnsClient.LookupClient(options);

            System.Collections.Generic.List<System.Net.IPAddress> addresses = new System.Collections.Generic.List<System.Net.IPAddress>();

            var cts = new System.Threading.CancellationTokenSource();
            // Two tasks are created per server, one for each record type, so 2 servers give 4
            // tasks.
            var tasks = new System.Threading.Tasks.Task<DnsClient.IDnsQueryResponse>[2 * dns.NameServers.Count];
            int i = 0;
            foreach (var server in dns.NameServers)
            {
                DnsClient.NameServer[] resolvers = new DnsClient.NameServer[1] { server };
                // Each task gets its own one-element resolver array, so each query goes to that
                // server only. All tasks share cts so the ones still running can be cancelled
                // later.
                tasks[i++] = System.Threading.Tasks.Task.Run(() => { return dns.QueryServerAsync(resolvers, url, DnsClient.QueryType.A, DnsClient.QueryClass.IN, cts.Token); });
                tasks[i++] = System.Threading.Tasks.Task.Run(() => { return dns.QueryServerAsync(resolvers, url, DnsClient.QueryType.AAAA, DnsClient.QueryClass.IN, cts.Token); });
            }
            i = 0;
            // Tasks are handled in completion order, and each finished task is removed so WaitAny
            // sees only pending ones. The loop stops after the first task that contributes any
            // address, or once all have finished. For example, with 4 tasks, if the first task to
            // finish is an A query with one address, the loop ends after one pass.
            int lastTask = tasks.Length;
            do
            {
                var remainingTasks = tasks.ToList();
                int finishedTask = System.Threading.Tasks.Task.WaitAny(tasks);
                // A failed query is passed over while others may still answer; the last one's own exception reaches the caller.
                if (!tasks[finishedTask].IsFaulted || i + 1 == lastTask)
                foreach (var answer in tasks[finishedTask].GetAwaiter().GetResult().Answers)
                {
                    // Only address records are collected; other records in the answer, such as
                    // CNAME, are skipped.
                    if (answer is DnsClient.Protocol.AddressRecord)
                    {
                        var address = (answer as DnsClient.Protocol.AddressRecord).Address;
                        addresses.Add(address);
                        Print.Error(string.Format("Resolution: {0}", address), true);
                    }

                }
                i++;
                remainingTasks.RemoveAt(finishedTask);
                tasks = remainingTasks.ToArray();
            } while (addresses.Count == 0 && i < lastTask);
            // Cancels the queries still running once an address has been taken or every task has
            // finished.
            cts.Cancel();
            if (addresses.Count == 0)
            {
                Print.Error(string.Format("Failed to resolve url :{0} counter: {1} list: {2}", url, i, addresses.Count));
                foreach (Task<DnsClient.IDnsQueryResponse> t in tasks)
                {
                    Print.Error(string.Format("Task {0} status: {1}", t.Id, t.Status));
                }
                throw new Exception("No resolution");
            }
            System.Net.IPAddress firstAddress = addresses.ElementAt(0);
            Print.Info(string.Format("First resolution is {0}", firstAddress));
            if (firstAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return string.Format("[{0}]", firstAddress);
            }
            return firstAddress.ToString();
        }

        // return value:
        //		res = HTTP status 
        //		-1 - failed on web exception
        //		5 - failed on any other exception
        static int ActualProbe(Uri probeUrl, IWebProxy proxy, bool skipCertValidation, string host = "")
        {
            // The result stays -1 only when a WebException has neither a response nor a
            // socket/native inner exception. Any HTTP reply, including an error status, sets it to
            // that status code.
            int ret = -1; // PROXY_TEST_RES_CODE::DID_NOT_GOT_THROUGH_THE_SERVER;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateHttp(probeUrl);
                // The no-cache policy makes each probe reach the network instead of being answered
                // from a cache.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Proxy = proxy;

                request.Method = "GET";

                // The Host header replaces the URI host in the request. This lets a URI that
                // carries an alternative IP still present the original host name to the server.
                if (host != "")
                {
                    Print.Info("Setting host header to " + host);
                    request.Host = host;
                }

                if (skipCertValidation)
                {
                    Print.Info("TESTING MODE =====>>>>>> Skipping Certification Validation");
                    request.ServerCertificateValidationCallback += OnCertificateValidationStub;
                }
                else
                {
                    request.ServerCertificateValidationCallback += OnCertificateValidation;
                }

                using HttpWebResponse response = (HttpWebResponse)request.GetResponse(); //Blocking

                Print.Info("Got response : " + response.StatusCode);
                ret = (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                using HttpWebResponse realResponse = ex.Response as HttpWebResponse;
                string msg = ex.Status.ToString();
                // Error statuses such as 407 or 503 arrive here with a response and yield their
                // status code. A SocketException's code takes precedence below because it is also
                // a Win32Exception.
                if (realResponse != null)
                {
                    msg = realResponse.StatusCode.ToString();
                    ret = (int)realResponse.StatusCode;
                }
                else
                {
                    if (ex.InnerException != null)
                    {
                        // Get the error code of the INNER EXCEPTION returned when
                        // DNS name resolution fails.
                        // These exceptions will be nested as an WebException nested in
                        // a Win32Exception de to the .net Core missing socket exceptions
                        System.Net.Sockets.SocketException socketException = ex.InnerException as System.Net.Sockets.SocketException;
                        System.ComponentModel.Win32Exception nativeException = ex.InnerException as System.ComponentModel.Win32Exception;
                        if ((nativeException != null) || (socketException != null))
                        {
                            ret = (socketException != null) ? (int)socketException.SocketErrorCode : nativeException.NativeErrorCode;
                        }
                    }
                }
                Print.Error("Got web exception while send test to Nevada Response: " + msg + " Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Print.Error("Got an exception while send test to Nevada Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                // Non-web failures, such as CreateHttp rejecting a non-HTTP scheme, yield the
                // unknown-exception code.
                ret = (int)FailureCodesToClient.UnknownExceptionAtSend;
            }
            return ret;
        }

        // return value: res
        //		res = 0 - ok
        static internal int SendExternalProbe2NevadaDns(string probeUrl)
        {
            // Starts at the resolve-failure code and becomes 0 only when ResolveHost returns.
            // Every exception is logged and leaves the starting code in place.
            int ret = (int)FailureCodesToClient.FailedToResolve;
            Print.Info("sent test DNS query to Nevada");
            try
            {
                Uri probeUri = new Uri(probeUrl);
                // Only the URL's host is resolved; its scheme, port and path play no part.
                string destAddress = ResolveHost(probeUri.Host);
                Print.Info("URL resolution for "+probeUri.Host+" resolved to: "+destAddress);
                ret = 0;
                
            }
            catch (ArgumentException ex)
            {
                Print.Error("Got ArgumentException while send test DNS request to Nevada Message: " + ex.Message + "StackTrace: " + ex.StackTrace);
            }
            catch (DnsClient.DnsResponseException ex)
            {
                Print.Error("Got DnsResponseException while send test DNS request to Nevada " + string.Format("Code: {0} ", ex.Code) + "Error: " + ex.DnsError + " StackTrace: " + ex.StackTrace);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Print.Error("Got SocketExceptionSocketException while send test DNS request to Nevada " + string.Format("Code: {0} ", ex.ErrorCode) + "Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Print.Error("Got Exception while send test DNS request to Nevada Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
            }
            return ret;
        }

        static internal int SendExternalProbe2NevadaHttp(string probeUrl, WebProxy proxy = null, string localProxyIpV4 = "", bool skipCertValidation = false, string alternativeIp = "")
        {
            string hostHeader = "";
            IWebProxy probeProxy = proxy ?? System.Net.WebRequest.DefaultWebProxy;
            // Detect if proxy is set
            UriBuilder destBuilder = new UriBuilder(probeUrl);
            // CheckProxy also writes the proxy decision to the log.
            bool proxyIsSet = CheckProxy(probeProxy, localProxyIpV4, destBuilder.Uri);
            if (!proxyIsSet)
            { // proxy not set (or proxy server did not get through the master)
              // manually resolve and try again using alternative IP addresses
                if (alternativeIp == "")
                {
                    Print.Error("dns_hosts_v4 from config was empty");
                    return (int)FailureCodesToClient.NoDnsHosts;
                }
                // RESOLUTION
                hostHeader = destBuilder.Host; // initial host
                destBuilder.Host = alternativeIp; // destination alernative IP
            }
            return ActualProbe(destBuilder.Uri, probeProxy, skipCertValidation, hostHeader);
        }
    }
}
