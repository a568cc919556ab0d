/*
 * Reads probe settings from config.json and user.json, checks them for the requested probe type,
 * and hands the probe to SendCmdProbe. The probe goes out as DNS, as direct HTTP, or as HTTP
 * through one of two proxies. Settings are gathered first, then validated in a fixed order, and
 * only then is a probe sent. Missing or bad settings, and any exception raised along the way, come
 * back as FailureCodesToClient integers after being logged through Print, so callers get a code
 * rather than an exception.
 */
using ConfigLib;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DnsClient;
using DnsClient.Protocol;
using PrintLog;
using System.Runtime.CompilerServices;

namespace SynetorExCmd
{
    class SendCmdHelperFunctions
    {
        /// <summary>
        /// Returns a probe result code, or a FailureCodesToClient value when settings are missing
        /// or invalid; any exception while reading settings maps to ExceptionReadingConfig.
        /// </summary>
        internal static int SendExternalProbe2Nevada(ProbeType probeType)
        {
            // Returned as -1 when probeType matches none of the switch cases.
            int ret = -1;
            string transparentProbeAddress = "";
            int proxyPort = -1;
            // Nothing in this method changes this, so every HTTP probe is passed false.
            bool skipCertValidation = false;
            string nameServer = "";
            try
            {
                SynetorConfig synetorConfig = new SynetorConfig("config.json", "user.json");
                string localProxyIpV4 = synetorConfig.ReadLocalProxyIpV4();
                Print.Info("localProxyIpV4: " + localProxyIpV4);

                // A missing key and an empty value give different codes: NoProbeUrl here,
                // EmptyProbeUrl in the later check.
                var urlTemp = synetorConfig.ReadValueFromJson("ex_proxyProbeUrl");
                string probeUrl = "";
                if (urlTemp != null)
                {
                    probeUrl = Convert.ToString(urlTemp);
                }
                else
                {
                    Print.Error("ProbeURL is missing from config");
                    return (int)FailureCodesToClient.NoProbeUrl;
                }

                if (probeType == ProbeType.ProbeTypeHttpNExt)
                {
                    var nextTemp = synetorConfig.ReadValueFromJson("ex_TransparentCaptureProbeAddress");
                    if (nextTemp != null)
                    {
                        transparentProbeAddress = Convert.ToString(nextTemp);
                    }
                    else
                    {
                        Print.Error("ex_TransparentCaptureProbeAddress is missing from config");
                        return (int)FailureCodesToClient.NoTransparentCaptureProbeAddress;
                    }
                }

                // Only the SYNETOR HTTP probe goes through the local proxy port, so other types never
                // read it and proxyPort stays -1.
                if (probeType == ProbeType.ProbeTypeHttpSynetor)
                {
                    var portTemp = synetorConfig.ReadValueFromJson("httpProxyPort");
                    if (portTemp != null)
                    {
                        // A non-numeric value such as "abc" makes Convert.ToInt32 throw. The catch
                        // below then returns ExceptionReadingConfig rather than BadProxyPort.
                        proxyPort = Convert.ToInt32(portTemp);
                    }
                    else
                    {
                        Print.Error("httpProxyPort is missing from config");
                        return (int)FailureCodesToClient.NoProxyPort;
                    }
                }

                // Only the first entry of dns_hosts_v4 is passed on. A missing key leaves
                // nameServer as an empty string, and the probe goes ahead without an error.
                if (probeType != ProbeType.ProbeTypeDns)
                {
                    dynamic nsTemp = synetorConfig.ReadValueFromJson("dns_hosts_v4");
                    if (nsTemp != null)
                    {
                        nameServer = Convert.ToString(nsTemp[0]);
                    } 
                }

                // Checks are ordered: empty URL wins over an empty transparent address, and the
                // port range is checked only for the SYNETOR type.
                if (probeUrl == "")
                {
                    Print.Error("Empty ProbeURL in config");
                    return (int)FailureCodesToClient.EmptyProbeUrl;
                }
                else if (probeType == ProbeType.ProbeTypeHttpNExt && transparentProbeAddress == "")
                {
                    Print.Error("Empty Transparent Probe Address in config");
                    return (int)FailureCodesToClient.EmptyTransparentCaptureProbeAddress;
                }
                else if (probeType == ProbeType.ProbeTypeHttpSynetor)
                {
                    // A configured 0 or 70000 fails here with BadProxyPort, while 8080 passes. A
                    // port of -1 can only reach this check if the config holds -1, because a
                    // missing key already returned NoProxyPort.
                    if (proxyPort < 1 || proxyPort > 65535)
                    {
                        Print.Error(String.Format("Bad proxy port: {0}", proxyPort));
                        return (int)FailureCodesToClient.BadProxyPort;
                    }
                }

                switch (probeType)
                {
                    case ProbeType.ProbeTypeDns:
                        // The DNS probe gets only the URL; the local address and name server are
                        // not passed.
                        ret = SendCmdProbe.SendExternalProbe2NevadaDns(probeUrl);
                        break;

                    case ProbeType.ProbeTypeHttpSystem:
                        // Passes no proxy object, unlike the two HTTP cases below.
                        ret = SendCmdProbe.SendExternalProbe2NevadaHttp(probeUrl, null, localProxyIpV4, skipCertValidation, nameServer);
                        break;

                    case ProbeType.ProbeTypeHttpSynetor:
                        // The local proxy IPv4 address serves both as the proxy host, with the
                        // configured port, and as the local address argument.
                        ret = SendCmdProbe.SendExternalProbe2NevadaHttp(probeUrl, new WebProxy(localProxyIpV4, proxyPort), localProxyIpV4, skipCertValidation, nameServer);
                        break;

                    case ProbeType.ProbeTypeHttpNExt:
                        // Here the whole transparent address string is given to WebProxy, so that
                        // string supplies the proxy host and any port.
                        ret = SendCmdProbe.SendExternalProbe2NevadaHttp(probeUrl, new WebProxy(transparentProbeAddress), localProxyIpV4, skipCertValidation, nameServer);
                        break;

                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by the probe calls in the switch, so those
                // calls return ExceptionReadingConfig as well.
                Print.Error("Exception reading config file: " + ex.Message);
                return (int)FailureCodesToClient.ExceptionReadingConfig;
            }

            return ret;
        }
    }
}
